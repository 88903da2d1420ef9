using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IXVEVO.VELLANEX.Bios.PublicWmi.Models
{
    /// <summary>
    /// A BIOS setting of type enumeration. BIOS Current Value by get{}will return null if 
    /// one of the enumerations's values contains a comma.
    /// </summary>
    public sealed class BiosEnumerationSetting : BiosSetting
    {
        /// <summary>
        /// List of possible enumeration values.
        /// </summary>
        private List<string> _possibleValues = new List<string>();

        /// <summary>
        /// Leaves storage null, so Value reads null and a Value assignment stores an empty string
        /// until CurrentValueFormatted is set.
        /// </summary>
        internal BiosEnumerationSetting()
            : base()
        {

        }

        public BiosEnumerationSetting(bool active, string name, BiosSettingAccessModeType settingAccessType, BiosSettingVisibilityType visibility, string category, uint sequence, bool requiresPhysicalPresence, List<string> prerequisites, uint? min, uint? max, string currentValue, List<string> possibleValues) :
            base(active, name, settingAccessType, visibility, category, sequence, requiresPhysicalPresence, prerequisites, min, max)
        {
            this.Value = currentValue;
            this.PossibleValues = possibleValues;

            // Replaces what the Value setter stored, so storage holds currentValue exactly as
            // passed. Value reads it as the formatted list and returns null if no entry starts
            // with '*'.
            _valueStorage = currentValue;
        }

        /// <summary>
        /// The current value of this setting is being represented as a string.
        /// Cannot contain comma delimiter as part of the value. It will return null in that case.
        /// </summary>
        public string Value
        {
            /// <summary>
            /// Gets the 'current value' from the 'current value formatted' representation
            /// </summary>
            get
            {
                if (_valueStorage == null)
                {
                    return null;
                }
                // For example, "Disabled,*Enabled" yields "Enabled". A current value that contains
                // a comma is split, so only its first fragment comes back: "Off,*A,B" yields "A".
                foreach (string option in (_valueStorage as string).Split(','))
                {
                    if (option.StartsWith("*"))
                    {
                        // TrimStart removes every leading '*', not just one.
                        return option.TrimStart('*');
                    }
                }
                return null;
            }
            set
            {
                var result = new StringBuilder();
                // Rebuilds only when storage already exists. On null storage, an empty string is
                // stored.
                if (_valueStorage != null)
                {
                    // Entries are written in PossibleValues order, with '*' before each one equal
                    // to value (ordinal, case-sensitive). {"Off","On"} with "On" gives "Off,*On".
                    // A value not in the list leaves no '*', so Value then reads null.
                    foreach (string possibleValue in this.PossibleValues)
                    {
                        if (possibleValue == value)
                        {
                            result.Append(",*" + possibleValue);
                        }
                        else
                        {
                            result.Append("," + possibleValue);
                        }
                    }
                }
                //remove leading "," in result value
                _valueStorage = result.ToString().TrimStart(',');
            }
        }

        /// <summary>
        /// Formatted representation of the current value stored in BIOS
        /// Will return a list of possible values but prepend '*' to the current value.
        /// </summary>
        public string CurrentValueFormatted
        {
            get
            {
                return _valueStorage as string;
            }
            set
            {
                _valueStorage = value;
            }
        }

        public override BiosSettingType Type
        {
            get { return BiosSettingType.Enumeration; }
        }

        /// <summary>
        /// A list of strings of the possible enumaration values. This list will always
        /// contain the current value.
        /// </summary>
        public List<string> PossibleValues
        {
            get
            {
                return _possibleValues;
            }
            // Storage is not touched here; the new list is used on the next Value assignment.
            internal set
            {
                _possibleValues = value;
            }
        }

    }
}

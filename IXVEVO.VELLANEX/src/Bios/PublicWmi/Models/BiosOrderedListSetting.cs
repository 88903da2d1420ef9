using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IXVEVO.VELLANEX.Bios.PublicWmi.Models
{
    /// <summary>
    /// A BIOS setting of type ordered list.
    /// </summary>
    public sealed class BiosOrderedListSetting : BiosSetting
    {
        /// <summary>
        /// List of possible values for the orderedlist. Will always contain the current value.
        /// </summary>
        private List<string> _possibleValues = new List<string>();

        internal BiosOrderedListSetting()
            : base()
        {

        }

        public BiosOrderedListSetting(bool active, string name, BiosSettingAccessModeType settingAccessType, BiosSettingVisibilityType visibility, string category, uint sequence, bool requiresPhysicalPresence, List<string> prerequisites, uint? min, uint? max, List<string> currentValue) :
            base(active, name, settingAccessType, visibility, category, sequence, requiresPhysicalPresence, prerequisites, min, max)
        {
            this.Value = currentValue;

            _valueStorage = string.Join(",", currentValue);
        }

        /// <summary>
        /// The current value of this setting is being represented as a list of strings.
        /// Cannot contain comma delimiter as part of the value.
        /// </summary>
        public List<string> Value
        {
            // Splits the comma-joined text in stored order: "HDD,USB,NIC" gives
            // ["HDD","USB","NIC"]. Each call returns a new list, so editing it does not change the
            // setting.
            get
            {
                if (_valueStorage == null)
                {
                    return null;
                }
                return (_valueStorage as string).Split(',').ToList();
            }
            set
            {
                var result = new StringBuilder();
                // Joins the assigned entries in their order: {"A","B"} gives "A,B". An empty
                // list stores an empty string, which Value reads back as one empty entry.
                foreach (string possibleValue in value)
                {
                    result.Append("," + possibleValue);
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
            // Raw comma-joined text, in the form the Value setter stores.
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
            get { return BiosSettingType.List; }
        }

        /// <summary>
        /// Read-only list of strings of the possible ordered list values. This list will always
        /// contain the current value
        /// </summary>
        public List<string> PossibleValues
        {
            // There is no setter, so this is the list created with the instance. Callers change it
            // only by editing the returned reference.
            get
            {
                return _possibleValues;
            }
        }
    }
}

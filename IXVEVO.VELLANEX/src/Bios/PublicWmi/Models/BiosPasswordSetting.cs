using System;
using System.Collections.Generic;

namespace IXVEVO.VELLANEX.Bios.PublicWmi.Models
{
    /// <summary>
    /// Represents a single BIOS password.  Can be used to set, change, or clear the password.
    /// </summary>
    public sealed class BiosPasswordSetting : BiosSetting
    {
        /// <summary>
        /// The list of encoding types supported by the system BIOS.
        /// </summary>
        private List<string> _encodings = new List<string>();

        /// <summary>
        /// The constructor used to populate BiosPasswords with WMI data.  Should not be used
        /// directly by clients.
        /// </summary>
        internal BiosPasswordSetting()
            : base()
        {

        }

        public BiosPasswordSetting(bool active, string name, BiosSettingAccessModeType settingAccessType, BiosSettingVisibilityType visibility, string category, uint sequence, bool requiresPhysicalPresence, List<string> prerequisites, uint? min, uint? max, string currentValue) :
            base(active, name, BiosSettingAccessModeType.WriteOnly, visibility, category, sequence, requiresPhysicalPresence, prerequisites, min, max) //password setting wmi get not supported. always write-only
        {
            // The length limits apply here, so an out-of-range currentValue makes the constructor
            // throw. Unlike the other settings, storage is written only through this setter.
            this.Value = currentValue;
        }

        /// <summary>
        /// The current value of the BIOS password.
        /// </summary>
        public string Value
        {
            // Internal, so the password text is readable only inside this assembly.
            internal get
            {
                return _valueStorage as string;
            }
            set
            {
                // Limits count UTF-16 characters via Length: with Max 8, "password" passes and
                // nine characters throw. A null value throws NullReferenceException when Min or
                // Max has a value, and skips both checks when neither does.
                if (Max.HasValue)
                {
                    if (value.Length > Max.Value)
                    {
                        throw new System.ArgumentOutOfRangeException("Value length is larger than max");
                    }
                }

                if (Min.HasValue)
                {
                    if (value.Length < Min.Value)
                    {
                        throw new System.ArgumentOutOfRangeException("Value length is smaller than min");
                    }
                }

                // Reached only after both checks pass, so a rejected value leaves the previous one
                // in place.
                _valueStorage = value;
            }
        }

        public override BiosSettingType Type
        {
            get { return BiosSettingType.Password; }
        }

        /// <summary>
        /// The list of encoding types supported by the system BIOS.
        /// </summary>
        public List<string> Encodings
        {
            get
            {
                return _encodings;
            }
            internal set
            {
                _encodings = value;
            }
        }

        /// <summary>
        /// Specifies whether a BIOS password is set.
        /// </summary>
        public bool IsSet
        {
            get;
            // Assigned only inside this assembly; setting Value does not change it.
            internal set;
        }
    }
}

/*
 * Holds a text BIOS setting as a string in the base class's shared storage. A length outside the
 * optional Min and Max bounds is only logged at verbose level, and the value is still stored.
 */
using System;
using System.Collections.Generic;
using IXVEVO.VELLANEX.Logger;

namespace IXVEVO.VELLANEX.Bios.PublicWmi.Models
{
    public sealed class BiosStringSetting : BiosSetting
    {
        internal BiosStringSetting()
            : base()
        {

        }

        public BiosStringSetting(bool active, string name, BiosSettingAccessModeType settingAccessType, BiosSettingVisibilityType visibility, string category, uint sequence, bool requiresPhysicalPresence, List<string> prerequisites, uint? min, uint? max, string currentValue) :
            base(active, name, settingAccessType, visibility, category, sequence, requiresPhysicalPresence, prerequisites, min, max)
        {
            // Because this goes through the setter, an out-of-range initial value is logged
            // instead of throwing.
            this.Value = currentValue;

            _valueStorage = currentValue;
        }

        /// <summary>
        /// Current value of setting that is of String type. Lengths outside the Min-Max range are logged.
        /// </summary>
        public string Value
        {
            get
            {
                return _valueStorage as string;
            }
            set
            {
                if (Max.HasValue)
                {
                    // Length counts UTF-16 chars, so with a Max of 4 the five-char value "abcde"
                    // logs a message and is still kept.
                    if (value.Length > Max.Value)
                    {
                        HpLogger.Log.Verbose("Setting '{0}': length of value '{1}' is larger than max: {2}", Name, value, Max.Value);
                    }
                }

                if (Min.HasValue)
                {
                    if (value.Length < Min.Value)
                    {
                        HpLogger.Log.Verbose("Setting '{0}': length of value '{1}' is smaller than min: {2}", Name, value, Min.Value);
                    }
                }

                // The value is stored whatever the checks found, so Value may lie outside Min and
                // Max.
                _valueStorage = value;
            }
        }

        public override BiosSettingType Type
        {
            get { return BiosSettingType.String; }
        }
    }
}

/*
 * Holds an integer BIOS setting. The value is boxed in the base class's shared storage, and every
 * assignment checks it against the optional Min and Max bounds, including the assignment made by
 * the public constructor.
 */
using System;
using System.Collections.Generic;

namespace IXVEVO.VELLANEX.Bios.PublicWmi.Models
{
    public sealed class BiosNumericSetting : BiosSetting
    {
        internal BiosNumericSetting()
            : base()
        {
        }

        public BiosNumericSetting(bool active, string name, BiosSettingAccessModeType settingAccessType, BiosSettingVisibilityType visibility, string category, uint sequence, bool requiresPhysicalPresence, List<string> prerequisites, uint? min, uint? max, int currentValue) :
            base(active, name, settingAccessType, visibility, category, sequence, requiresPhysicalPresence, prerequisites, min, max)
        {
            // The setter runs the bound checks here, so an out-of-range currentValue makes
            // construction throw ArgumentOutOfRangeException.
            this.Value = currentValue;

            _valueStorage = currentValue;
        }

        /// <summary>
        /// Value of settings that are numerical. Values within Min-Max range.
        /// </summary>
        public int Value
        {
            get
            {
                // The getter expects the storage to hold a boxed int, which the setter and the
                // constructor put there.
                return (int)_valueStorage;
            }
            set
            {
                if (Max.HasValue)
                {
                    if (value > Max.Value)
                    {
                        throw new System.ArgumentOutOfRangeException("Value is larger than max");
                    }
                }

                // The int value and the uint bound both widen to long before comparing, so a value
                // of -1 against a Min of 0 fails this check rather than wrapping around.
                if (Min.HasValue)
                {
                    if (value < Min.Value)
                    {
                        throw new System.ArgumentOutOfRangeException("Value is smaller than min");
                    }
                }
                _valueStorage = value;
            }
        }

        public override BiosSettingType Type
        {
            get { return BiosSettingType.Integer; }
        }
    }
}

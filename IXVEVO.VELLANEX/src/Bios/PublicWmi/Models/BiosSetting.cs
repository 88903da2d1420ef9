using System;
using System.Collections.Generic;

namespace IXVEVO.VELLANEX.Bios.PublicWmi.Models
{
    /// <summary>
    /// Represents an abstract BIOS setting.  Should not be instantiated directly by the client.
    /// </summary>
    public abstract class BiosSetting
    {
        /// <summary>
        /// A shared slot that each subclass types itself: a string for enumeration, password and
        /// string settings, a boxed int for numeric. It stays null after the parameterless
        /// constructor.
        /// </summary>
        protected object _valueStorage;

        public abstract BiosSettingType Type
        {
            get;
        }

        /// <summary>
        /// Every property keeps its default. Min and Max are null, so length and range checks are
        /// skipped.
        /// </summary>
        internal BiosSetting()
        {

        }

        /// <summary>
        /// Constructs a BiosSetting using the given data.  This should not be called directly by the
        /// client, as BiosSettingManager takes care of all of the details.
        /// </summary>
        internal BiosSetting(bool active, string name, BiosSettingAccessModeType settingAccessType, BiosSettingVisibilityType visibility, string category, uint sequence, bool requiresPhysicalPresence, List<string> prerequisites, uint? min, uint? max)
        {
            // Runs before the subclass constructor body, so Min and Max are already set when
            // subclasses validate their initial Value.
            this.Active = active;
            this.Name = name;
            this.Access = settingAccessType;
            this.Visibility = visibility;
            this.Category = category;
            this.Sequence = sequence;
            this.RequiresPhysicalPresence = requiresPhysicalPresence;
            // Stored by reference; a null list stays null.
            this.Prerequisites = prerequisites;
            // Min and Max limit length for password and string settings and the value itself for
            // numeric settings. Enumeration and ordered list settings never read them. Null skips
            // the check.
            this.Min = min;
            this.Max = max;
        }

        public bool Active
        {
            get;
            internal set;
        }

        /// <summary>
        /// Name of this setting.  This is a 'human-readable' description of the setting usually
        /// longer than the internal name.
        /// </summary>
        public string Name
        {
            get;
            internal set;
        }

        public BiosSettingAccessModeType Access
        {
            get;
            internal set;
        }

        /// <summary>
        /// Visibility of setting. Richer than Active. Apps will show/hide according to state.
        /// </summary>
        public BiosSettingVisibilityType Visibility
        {
            get;
            internal set;
        }

        /// <summary>
        /// Category of this setting.
        /// </summary>
        public string Category
        {
            get;
            internal set;
        }

        /// <summary>
        /// Sequence indicates relative order of attribute within a category. To be used for ordering settings in a category.
        /// Zero means no ordering.
        /// </summary>
        public uint Sequence
        {
            get;
            internal set;
        }

        /// <summary>
        /// If this setting requires Physical Presence interaction
        /// </summary>
        public bool RequiresPhysicalPresence
        {
            get;
            internal set;
        }

        /// <summary>
        /// Prerequisites of this setting.
        /// </summary>
        public List<string> Prerequisites
        {
            get;
            internal set;
        }

        /// <summary>
        /// Max bytes text/password can be set to.
        /// Null means undocumented and hence safe to pass through.
        /// </summary>
        public uint? Max
        {
            get;
            internal set;
        }


        /// <summary>
        /// Min bytes text/password can be set to.
        /// Null means undocumented and hence safe to pass through.
        /// </summary>
        public uint? Min
        {
            get;
            internal set;
        }
    }
}

/*
 * Carries one option of a group: its grouped registry keys, description, level, group name and a
 * Selected value.
 */
using System.Collections.Generic;

namespace IXVEVO.VELLANEX.Watcher
{
    public class OptionItem
    {
        public List<GroupedRegistryKeyItem> GroupedRegistryKeys { get; set; }

        public string Description { get; set; }

        public int Level { get; set; }

        public string GroupName { get; set; }
        public int Selected { get; set; }
    }
}

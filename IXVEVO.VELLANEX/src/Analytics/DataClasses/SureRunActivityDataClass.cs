/*
 * Defines the activity analytics record. On top of the base event id it carries a type, name and
 * level plus two optional parameters, each a varchar(64) column. It reports its Id and Name from
 * its own DataClassInfo attribute.
 */
using IXVEVO.Analytics.DataClass;

namespace IXVEVO.VELLANEX.Analytics.DataClasses
{
    [DataClassInfo(Name = "IXVEVO Sure Run Activity", Version = "1.0", Id = "10.48")]
    public class SureRunActivityDataClass : SureRunBaseDataClass
    {
        [DataClassFieldInfo("2", Type = "varchar(64)", Name = "eventtype", Nullable = false)]
        public string Type { get; set; }

        [DataClassFieldInfo("3", Type = "varchar(64)", Name = "eventname", Nullable = false)]
        public string Name { get; set; }

        [DataClassFieldInfo("4", Type = "varchar(64)", Name = "eventpar1", Nullable = false)]
        public string Level { get; set; }

        [DataClassFieldInfo("5", Type = "varchar(64)", Name = "eventpar2", Nullable = true)]
        public string Parameter1 { get; set; }

        [DataClassFieldInfo("6", Type = "varchar(64)", Name = "eventpar3", Nullable = true)]
        public string Parameter2 { get; set; }

        /// <summary>
        /// Reads the Id from this class's attribute, "10.48" with the value declared above.
        /// </summary>
        public override string GetDataClassId()
        {
            return GetProperty(typeof(SureRunActivityDataClass), "Id");
        }

        public override string GetDataClassName()
        {
            return GetProperty(typeof(SureRunActivityDataClass), "Name");
        }
    }
}

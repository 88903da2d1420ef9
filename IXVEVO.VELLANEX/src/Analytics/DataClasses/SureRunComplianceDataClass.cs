/*
 * Defines the compliance analytics record filled by AnalyticsComplianceHelper. On top of the base
 * event id it holds a type, name and level plus four optional parameters, each stored in a
 * varchar(64) column.
 */
using IXVEVO.Analytics.DataClass;

namespace IXVEVO.VELLANEX.Analytics.DataClasses
{
    [DataClassInfo(Name = "IXVEVO Sure Run Compliance", Version = "1.0", Id = "10.49")]
    public class SureRunComplianceDataClass : SureRunBaseDataClass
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
        /// Parameter3 and Parameter4 let SetParameters take up to four strings for this record,
        /// against two for the activity record.
        /// </summary>
        [DataClassFieldInfo("7", Type = "varchar(64)", Name = "eventpar4", Nullable = true)]
        public string Parameter3 { get; set; }

        [DataClassFieldInfo("8", Type = "varchar(64)", Name = "eventpar5", Nullable = true)]
        public string Parameter4 { get; set; }

        /// <summary>
        /// Passes typeof(SureRunComplianceDataClass), so the Id, "10.49", and the Name come from
        /// this class's attribute even when called on a subclass instance.
        /// </summary>
        public override string GetDataClassId()
        {
            return GetProperty(typeof(SureRunComplianceDataClass), "Id");
        }

        public override string GetDataClassName()
        {
            return GetProperty(typeof(SureRunComplianceDataClass), "Name");
        }
    }
}

/*
 * Entity mapped to tbl_EMDS_MetadataAnalysis_CDP holding the settings and validation results of
 * one prioritization for a task detail. It pairs count and value fields for unrated, unknown and
 * off-scale results, and keeps record, field and rule counts, the source connection type and
 * string, the input table and its update time, and the display field. It carries the same
 * VersionID, IsCurrent and IsDeleted flags as its sibling metadata entities.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_MetadataAnalysis_CDP")]

    public class MetadataCDP
    {
        public Guid Id { get; set; }
        public string PrioritizationName { get; set; }
        public int ValidationUnratedCount { get; set; }
        public int ValidationUnrated { get; set; }
        public int ValidationUnknownCount { get; set; }
        public int ValidationUnknown { get; set; }
        public int ValidationOffScaleCount { get; set; }
        public int ValidationOffScale { get; set; }
        public int RecordCount { get; set; }
        public int OffScaleCount { get; set; }
        public int UnratedCount { get; set; }
        public int FieldsCount { get; set; }
        public int NumberOfRules { get; set; }
        public string PADatabaseConnectionType { get; set; }
        public string PADatabaseConnectionString { get; set; }
        public string OriginalInputTableName { get; set; }
        public DateTime InputTableUpdated { get; set; }
        public string DisplayField { get; set; }
        public string Symbology { get; set; }
        public string Comments { get; set; }
        public string Misc { get; set; }
        public int VersionID { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsDeleted { get; set; }
        public TaskDetails TaskDetail { get; set; }
        public Guid TaskDetailId { get; set; }
    }

}

/*
 * Entity mapped to tbl_EMDS_MetadataAnalysis_NW naming the influence table, influence rank table
 * and rank summary table produced for one task detail, with symbology, comments and the shared
 * version and delete flags.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_MetadataAnalysis_NW")]

    public class MetadataNW
    {
        public Guid Id { get; set; }
        public string InfluenceTableName { get; set; }
        public string InfluenceRankTableName { get; set; }
        public string InfluenceRankSummaryTableName { get; set; }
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

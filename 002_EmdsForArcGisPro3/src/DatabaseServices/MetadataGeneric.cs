/*
 * Entity mapped to tbl_EMDS_MetadataAnalysis_Generic recording a named step with its details and
 * description for one task detail, plus the shared comment, version and delete fields.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_MetadataAnalysis_Generic")]
    public class MetadataGeneric
    {
        public Guid Id { get; set; }
        public string StepName { get; set; }
        public string StepDetails { get; set; }
        public string StepDescription { get; set; }
        public string Comments { get; set; }
        public string Misc { get; set; }
        public int VersionID { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsDeleted { get; set; }
        public TaskDetails TaskDetail { get; set; }

        public Guid TaskDetailId { get; set; }
    }
}

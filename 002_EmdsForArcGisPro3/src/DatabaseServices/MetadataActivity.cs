/*
 * Entity mapped to tbl_EMDS_MetadataActivities recording one activity run: who created and
 * executed it, start and end times, input and output parameters, and version flags. WorkflowId and
 * Workflow tie it to a MetadataWorkflow, whose MetadataActivities list holds the other side of
 * that link.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_MetadataActivities")]
    public class MetadataActivity
    {

        public Guid Id { get; set; }
        public string ActivityName { get; set; }
        public Guid SourceActivityID { get; set; }
        public string CreationUserNames { get; set; }
        public DateTime CreationDateTime { get; set; }
        public string InputParameters { get; set; }
        public string OutputParameters { get; set; }
        public string ExecutionUserName { get; set; }
        public DateTime ExecutionStartDateTime { get; set; }
        public DateTime ExecutionEndDateTime { get; set; }
        public Guid ParentActivityId { get; set; }
        public string Comments { get; set; }
        public string Misc { get; set; }
        public int VersionID { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsDeleted { get; set; }
        public MetadataWorkflow Workflow { get; set; }
        public Guid WorkflowId { get; set; }
    }
}

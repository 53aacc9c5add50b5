/*
 * Entity mapped to tbl_EMDS_MetadataWorkflows describing a workflow run: its engine and library,
 * the workflow file bytes, users and times, parameters, map and scenario flags, and version flags.
 * It belongs to one task detail and owns a list of MetadataActivity rows, each of which points
 * back through WorkflowId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_MetadataWorkflows")]
    public class MetadataWorkflow
    {

        /// <summary>
        /// Starts with an empty activity list, so callers can add activities to a new workflow
        /// without a null check.
        /// </summary>
        public MetadataWorkflow()
        {
            MetadataActivities = new List<MetadataActivity>();
        }
        public Guid Id { get; set; }
        public string CreationUserNames { get; set; }
        public DateTime CreationDateTime { get; set; }
        public string ExecutionUserName { get; set; }
        public DateTime ExecutionStartDateTime { get; set; }
        public DateTime ExecutionEndDateTime { get; set; }
        public string WorkflowName { get; set; }
        public string WorkflowEngine { get; set; }
        public string WorkflowLibraryName { get; set; }
        public string InputParameters { get; set; }
        public string OutputParameters { get; set; }
        public byte[] WorkflowFile { get; set; }
        public Guid ParentWorkflowID { get; set; }
        public bool IsDisplayedOnMap { get; set; }

        public bool IsScenario { get; set; }

        public string Comments { get; set; }
        public string Misc { get; set; }
        public int VersionID { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsDeleted { get; set; }
        public TaskDetails TaskDetail { get; set; }
        public Guid TaskDetailId { get; set; }

        public List<MetadataActivity> MetadataActivities { get; set;}


    }
}

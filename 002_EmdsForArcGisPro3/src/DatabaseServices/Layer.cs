/*
 * Entity Framework entity mapped to tblEMDS_ProjectLayer, linking a named layer in a project to
 * one task detail through TaskDetailId and the TaskDetail navigation.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tblEMDS_ProjectLayer")]
    public class Layer

    {

        public Guid Id { get; set; }

        public Guid ProjectId { get; set; }
        public string LayerName { get; set; }
        public bool IsTask { get; set; }
        public bool IsAssessment { get; set; }
        public Guid TaskDetailId { get; set; }
        public TaskDetails TaskDetail { get; set;}

    }
}

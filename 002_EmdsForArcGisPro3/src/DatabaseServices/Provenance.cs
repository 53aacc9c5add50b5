/*
 * Entity mapped to tbl_EMDS_Provenances recording where a project's results came from. It keeps
 * the workflow task list, the original input services, tables and rasters, and the final output
 * services, tables and rasters, each with database types and connection strings held as strings.
 * It belongs to one Project and one SpatialReference and owns a list of task details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_Provenances")]
    public class Provenance
    {

        /// <summary>
        /// The task detail list starts empty, so a new provenance can take tasks before it is
        /// saved.
        /// </summary>
        public Provenance()
        {
            TaskDetails = new List<TaskDetails>();
        }

        public Guid Id { get; set; }


        public string ProvenanceName { get; set; }


        public string CreationUserNames { get; set; }

        /// <summary>
        /// CreationDateTime is stored as datetime; ModificationDate has no column type set.
        /// </summary>
        [Column(TypeName = "datetime")]
        public DateTime CreationDateTime { get; set; }


        public string ModificationUserName { get; set; }

        public DateTime ModificationDate { get; set; }

        public string WorkflowTaskList { get; set; }

        public string OriginalInputWebServices { get; set; }

        public string OriginalInputTablesDBTypes { get; set; }



        public string OriginalInputTablesDBConnectionStrings { get; set; }

        public string OriginalInputTablesNames { get; set; }

        public string OriginalInputRasterTablesNames { get; set; }

        public string OriginalInputRasterFileNames { get; set; }

        public string FinalOutputWebServices { get; set; }

        public string FinalOutputTablesDBTypes { get; set; }

        public string FinalOutputTablesDBConnectionStrings { get; set; }

        public string FinalOutputTablesNames { get; set; }

        public string FinalOutputRasterTablesNames { get; set; }

        public string FinalOutputRasterFileNames { get; set; }

        public string Symbology { get; set; }

        public string Comments { get; set; }

        public string Misc { get; set; }

        public int VersionID { get; set; }

        public bool IsCurrent { get; set; }

        public bool IsDeleted { get; set; }

        #region Relationships

        public Project Project { get; set; }
        public Guid ProjectId { get; set; }

        public SpatialReference SpatialReference { get; set; }
        /// <summary>
        /// SpatialReferenceId is a non-nullable Guid, so every provenance must point at a spatial
        /// reference.
        /// </summary>
        public Guid SpatialReferenceId { get; set; }

        public List<TaskDetails> TaskDetails { get; set; }
        #endregion
    }
}

/*
 * Entity mapped to tbl_EMDS_Projects, the root record of a project. It holds the names, creating
 * version and users, the geodatabase type, name and connection string, the map document, the
 * workspace paths, the saved project tree and map table of contents as text, and version flags. It
 * owns lists of spatial references, provenances, layer symbologies and table lookups, each of
 * which points back through ProjectId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_Projects")]
    public class Project
    {
        /// <summary>
        /// All four relationship lists start empty, so a new project can be filled in before saving
        /// without null checks.
        /// </summary>
        public Project()
        {
            SpatialReferences = new List<SpatialReference>();
            Provenances = new List<Provenance>();
       
            LayerSymbologies = new List<LayerSymbology>();
            ProjectTableLookups = new List<ProjectTableLookup>();

        }

        public Guid Id { get; set; }
        public string ProjectName { get; set; }

        public string CreatedByEMDSVersion { get; set; }
        public string CreationUserNames { get; set; }
        /// <summary>
        /// Only CreationDateTime is pinned to a datetime column type; ModificationDate is left to
        /// the provider's default mapping.
        /// </summary>
        [Column(TypeName = "datetime")]
        public DateTime CreationDateTime { get; set; }
        public string ModificationUserName { get; set; }
        public DateTime ModificationDate { get; set; }
        public string BaseLayerNames { get; set; }
        public string BaseLayerNameSources { get; set; }
        public string Symbology { get; set; }
        public string GeoDatabaseType { get; set; }
        public string GeoDatabaseName { get; set; }
        public string GeoDatabaseConnectionString { get; set; }
        public string MapDocumentName { get; set; }
        public string WorkspacePaths { get; set;}


        public string EMDSDatabaseName { get; set; }
        public string EMDSRasterFileNames { get; set; }

        public string Comments { get; set; }
        public string Misc { get; set; }
        public int VersionID { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsDeleted { get; set; }

        public string XMLProjectTree { get; set; }

        public string MapTableOfContent { get; set; }


        #region Relationships


        /// <summary>
        /// Spatial references for a project.
        /// </summary>
        public List<SpatialReference> SpatialReferences { get; set; }

        public List<Provenance> Provenances { get; set; }

        public List<LayerSymbology> LayerSymbologies { get; set; }

        public List<ProjectTableLookup> ProjectTableLookups { get; set; }

        #endregion
    }
}

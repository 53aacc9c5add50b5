/*
 * Entity mapped to tbl_EMDS_SpatialReferences describing the overlay a project is analysed on. It
 * keeps the overlay layer or raster overlay file, the original source services, tables and rasters
 * with their database types and connection strings, the layer list, symbology and version flags.
 * It belongs to one Project and lists the provenances that refer to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_SpatialReferences")]
    public class SpatialReference
    {
        /// <summary>
        /// Provenances starts empty, matching Provenance.SpatialReference on the other side of the
        /// link.
        /// </summary>
        public SpatialReference()
        {
            Provenances = new List<Provenance>();
            
            
        }
        public Guid Id { get; set; }

        public string SpatialReferenceName { get; set; }

        public string CreationUserNames { get; set; }

        [Column(TypeName = "datetime")]
        public DateTime CreationDateTime { get; set; }

        public string ModificationUserName { get; set; }

        public DateTime ModificationDate { get; set; }


        public string OverlayLayerName { get; set; }

        public string RasterOverlayFileName { get; set; }


        public string OriginalSourceWebServices { get; set; }


        public string OriginalSourceTablesDBTypes { get; set; }


        public string OriginalSourceTablesDBConnectionStrings { get; set; }


        public string OriginalSourceTablesNames { get; set; }


        public string OriginalSourceRasterFileNames { get; set; }


        public string OriginalSourceRasterTableNames { get; set; }


        public string Layers { get; set; }

        public string Symbology { get; set; }

        public string Comments { get; set; }

        public string Misc { get; set; }

        public int VersionID { get; set; }

        public bool IsCurrent { get; set; }

        public bool IsDeleted { get; set; }
        #region Relationships

        public Project Project { get; set; }
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Inverse side of Provenance.SpatialReferenceId; a provenance joins this list by setting
        /// that id.
        /// </summary>
        public List<Provenance> Provenances { get; set; }


        #endregion
    }
}

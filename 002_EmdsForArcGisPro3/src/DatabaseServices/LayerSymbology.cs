/*
 * Entity mapped to tbl_EMDS_LayerSymbologies that stores a layer's serialized bytes in an image
 * column, keyed by a layer name of at most 255 characters and owned by a Project.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EmdsForArcGisPro3.DatabaseServices
{
    [Table("tbl_EMDS_LayerSymbologies")]
    public class LayerSymbology
    {
        
        public Guid Id { get; set; }
        [StringLength(255)]
        public string LayerName { get; set; }
        [Column(TypeName = "image")]
        public byte[] LayerSerialized { get; set; }
        public Project Project { get; set; }
        public Guid ProjectId { get; set; }
    }
}

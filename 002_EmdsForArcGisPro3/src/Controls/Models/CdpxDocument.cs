using System.Collections.Generic;
using System.Xml.Serialization;

namespace EmdsForArcGisPro3.Controls.Models
{
    /// <summary>
    /// The hierarchy of a CDP model file (.cdpx): its levels and its blocks.
    /// </summary>
    [XmlRoot("CDP")]
    public class CdpxDocument
    {
        [XmlElement("HLevels")]
        public HLevels Levels { get; set; }

        [XmlElement("HBlocks")]
        public HBlocks Blocks { get; set; }
    }

    public class HLevels
    {
        [XmlElement("HLevelsCount")]
        public int HLevelsCount { get; set; }

        [XmlElement("StoreHLevel")]
        public List<StoreHLevel> LevelList { get; set; }
    }
}

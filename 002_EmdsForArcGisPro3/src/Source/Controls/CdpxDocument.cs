using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EmdsForArcGisPro3.Controls.Models;

namespace EmdsForArcGisPro3.Controls.Models
{
    /// <summary>
    /// A CDP model file (root CDP): its levels and its blocks, in the layout of _PLAN.cs.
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

namespace EmdsForArcGisPro3.Controls.Services
{
    public static class CdpxParser
    {
        /// <summary>
        /// Reads a CDP model file and links each block to its child and parent blocks by HBlockID.
        /// </summary>
        public static CdpxDocument LoadFromFile(string filePath) => Link(Read<CdpxDocument>(filePath));

        internal static T Read<T>(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        internal static T Link<T>(T document) where T : CdpxDocument
        {
            Dictionary<int, HBlock> byId = document.Blocks.BlockList.ToDictionary(b => b.BlockID);
            foreach (HBlock block in document.Blocks.BlockList)
                foreach (Descendant descendant in block.Descendants?.DescendantList ?? new List<Descendant>())
                    if (byId.TryGetValue(descendant.ChildHBIndex, out HBlock child))
                    {
                        block.ChildBlocks.Add(child);
                        child.ParentBlocks.Add(block);
                    }
            return document;
        }
    }
}

namespace EmdsForArcGisPro3.Controls
{
    [XmlRoot("CDP")]
    public class CdpxFormat : CdpxDocument
    {
        [XmlIgnore]
        public HLevels HLevels => Levels;

        public static CdpxFormat LoadFromXml(string fileName) => Services.CdpxParser.Link(Services.CdpxParser.Read<CdpxFormat>(fileName));
    }
}

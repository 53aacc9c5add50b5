using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EmdsForArcGisPro3.Controls.Models;

namespace EmdsForArcGisPro3.Controls.Services
{
    public static class CdpxParser
    {
        /// <summary>
        /// Reads a .cdpx file and joins each block to its child and parent blocks (the HBIndex of a descendant or parent is its HBlockID).
        /// </summary>
        public static CdpxDocument LoadFromFile(string filePath)
        {
            CdpxDocument document;
            using (var stream = File.OpenRead(filePath))
                document = (CdpxDocument)new XmlSerializer(typeof(CdpxDocument)).Deserialize(stream);

            var blocks = document.Blocks.BlockList.ToDictionary(b => b.BlockID);
            foreach (var block in document.Blocks.BlockList)
            {
                if (block.Descendants?.DescendantList != null)
                    block.ChildBlocks = block.Descendants.DescendantList.Where(d => blocks.ContainsKey(d.ChildHBIndex)).Select(d => blocks[d.ChildHBIndex]).ToList();
                if (block.Parents?.ParentList != null)
                    block.ParentBlocks = block.Parents.ParentList.Where(p => blocks.ContainsKey(p.ParentHBIndex)).Select(p => blocks[p.ParentHBIndex]).ToList();
            }
            return document;
        }
    }
}

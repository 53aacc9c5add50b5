/*
 * Maps an XML hierarchy description onto classes read and written by System.Xml.Serialization.
 * StoreHLevel holds a level's counter, name, block count, vertical position bounds and a
 * rectangle. HBlocks pairs a count with a flat list of HBlock entries, and each HBlock carries a
 * Cell position plus optional Descendant and Parent lists that hold integer index fields. The
 * strings in the XmlElement attributes, not the property names, must match the element names in
 * the XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EmdsForArcGisPro3.Controls.Models
{
    public class StoreHLevel
    {
        /// <summary>
        /// The value comes from the element HLevelsCounter, not Counter.
        /// </summary>
        [XmlElement("HLevelsCounter")]
        public int Counter { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("BlockCount")]
        public int BlockCount { get; set; }

        [XmlElement("MinVerticalPos")]
        public int MinVerticalPos { get; set; }

        [XmlElement("MaxVerticalPos")]
        public int MaxVerticalPos { get; set; }

        /// <summary>
        /// Nullable, so it stays null when no cdpRECT element is present.
        /// </summary>
        [XmlElement("cdpRECT")]
        public CdpRect? Rectangle { get; set; }
    }

    public class CdpRect
    {
        [XmlElement("left")]
        public int Left { get; set; }

        [XmlElement("top")]
        public int Top { get; set; }

        [XmlElement("right")]
        public int Right { get; set; }

        [XmlElement("bottom")]
        public int Bottom { get; set; }
    }

    public class HBlocks
    {
        /// <summary>
        /// Count is read separately from BlockList, and nothing here keeps the two equal.
        /// </summary>
        [XmlElement("HBlockCount")]
        public int Count { get; set; }

        /// <summary>
        /// XmlElement on a list makes each item a sibling HBlock element with no wrapping element
        /// around them.
        /// </summary>
        [XmlElement("HBlock")]
        public List<HBlock> BlockList { get; set; }
    }

    public class HBlock
    {
        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("HBlockID")]
        public int BlockID { get; set; }

        [XmlElement("Note")]
        public string? Note { get; set; }

        [XmlElement("Cell")]
        public Cell Cell { get; set; }

        [XmlElement("ChildCount")]
        public int ChildCount { get; set; }

        /// <summary>
        /// Null when the block has no Descendants element.
        /// </summary>
        [XmlElement("Descendants")]
        public Descendants? Descendants { get; set; }

        [XmlElement("ParentCount")]
        public int ParentCount { get; set; }

        [XmlElement("Parents")]
        public Parents? Parents { get; set; }

        /// <summary>
        /// The serializer skips XmlIgnore members, so after loading they hold only their
        /// initializers: empty lists here and 0 for RenderX and RenderY.
        /// </summary>
        [XmlIgnore]
        public List<HBlock> ChildBlocks { get; set; } = new();

        [XmlIgnore]
        public List<HBlock> ParentBlocks { get; set; } = new();

        [XmlIgnore]
        public double RenderX { get; set; }

        [XmlIgnore]
        public double RenderY { get; set; }
    }

    public class Cell
    {
        [XmlElement("Level")]
        public int Level { get; set; }

        [XmlElement("VerticalPos")]
        public int VerticalPos { get; set; }
    }

    public class Descendants
    {
        [XmlElement("Descendant")]
        public List<Descendant> DescendantList { get; set; }
    }

    public class Descendant
    {
        [XmlElement("ChildCounter")]
        public int ChildCounter { get; set; }

        [XmlElement("ChildHBIndex")]
        public int ChildHBIndex { get; set; }

        [XmlElement("RawWeights")]
        public double RawWeights { get; set; }

        [XmlElement("PVector")]
        public double PVector { get; set; }
    }

    public class Parents
    {
        [XmlElement("Parent")]
        public List<Parent> ParentList { get; set; }
    }

    public class Parent
    {
        [XmlElement("ParentCounter")]
        public int ParentCounter { get; set; }

        [XmlElement("ParentHBIndex")]
        public int ParentHBIndex { get; set; }
    }
}

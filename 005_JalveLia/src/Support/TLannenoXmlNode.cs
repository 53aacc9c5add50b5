/*
 * Builds XML text in memory as a tree: AddElement and AddComment append children in call order,
 * and reading AsWideString writes this node's header lines and then walks the tree through Emit,
 * indenting each level by Indent spaces.
 */
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace JalveLia.XML
{
    /// <summary>
    /// A small XML writer: a tree of named elements with text, comments and document header lines.
    /// </summary>
    public class TLannenoXmlNode
    {
        private readonly TLannenoXmlNode fParent;
        private readonly List<TLannenoXmlNode> fChildren = new List<TLannenoXmlNode>();
        private readonly List<string> fHeaders = new List<string>();
        private string fText = "";
        private bool fIsComment;

        public TLannenoXmlNode(TLannenoXmlNode parent)
        {
            fParent = parent;
            // A child copies its parent's indent width when it is made, so changing the root's
            // Indent later does not reach children already added; a root starts at 2.
            Indent = parent?.Indent ?? 2;
        }

        public string Name { get; set; } = "";

        public int Indent { get; set; }

        /// <summary>
        /// Headers added to a child are written only when that child's own AsWideString is read,
        /// since Emit does not write them.
        /// </summary>
        public string AsWideString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (string h in fHeaders)
                    sb.AppendLine(h);
                Emit(sb, 0);
                return sb.ToString();
            }
        }

        public void AddHeader(string line)
        {
            fHeaders.Add(line);
        }

        public void AddComment(string text)
        {
            fChildren.Add(new TLannenoXmlNode(this) { fText = text, fIsComment = true });
        }

        public TLannenoXmlNode AddElement(string name, string value)
        {
            TLannenoXmlNode node = new TLannenoXmlNode(this) { Name = name, fText = value ?? "" };
            fChildren.Add(node);
            return node;
        }

        private void Emit(StringBuilder sb, int level)
        {
            string pad = new string(' ', level * Indent);
            if (fIsComment)
            {
                sb.Append(pad).Append("<!--").Append(fText).AppendLine("-->");
                return;
            }

            sb.Append(pad).Append('<').Append(Name).Append('>');
            if (fChildren.Count == 0)
            {
                // A leaf closes on its own line, e.g. element b with value x at level 1 and indent
                // 2 gives two spaces then <b>x</b>.
                sb.Append(SecurityElement.Escape(fText)).Append("</").Append(Name).AppendLine(">");
                return;
            }

            sb.AppendLine(SecurityElement.Escape(fText));
            foreach (TLannenoXmlNode child in fChildren)
                child.Emit(sb, level + 1);
            sb.Append(pad).Append("</").Append(Name).AppendLine(">");
        }
    }
}

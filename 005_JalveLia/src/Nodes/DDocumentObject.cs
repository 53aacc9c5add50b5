/*
 * Holds a node's name, hint, hyperlink and a list of keyed rich-text documents, and calls Changed
 * after name, hint and document edits so subclasses can react. SetDoc replaces any document with
 * the same key and then appends the new one, so keys stay unique while documents arrive through
 * SetDoc. ReadBin does not check keys. WriteBin and ReadBin use one layout: version 1, hint,
 * hyperlink, document count, then key, flags, language, title and text for each document. The name
 * is not part of that layout.
 */
using System.Collections.Generic;
using System.IO;
using JalveLia.Lists;
using JalveLia.TranslatedText;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /**
     *  class DDocumentObject
     *
     *  A node that carries a name, a hint, a hyperlink and documents (the knowledge base itself,
     *  its meta data and its topics).
     */
    public class DDocumentObject : DNode
    {
        protected string fDocName = "";
        protected string fHint = "";
        protected string fHyperLink = "";
        /// <summary>
        /// Documents in insertion order; GetDoc indexes this list directly.
        /// </summary>
        protected TLannenoObjectList<TLannenoTranslatedRtfDocItem> fDocs = new TLannenoObjectList<TLannenoTranslatedRtfDocItem>();

        /// <summary>
        /// Hook run after SetDoc, SetName and SetHint have stored their change; it does nothing
        /// here and subclasses override it.
        /// </summary>
        public virtual void Changed(NW_ChangeType typeChange)
        {
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__DOCOBJ;
        }

        /// <summary>
        /// Each document is stored under its key, overwriting any entry aList already has for that
        /// key.
        /// </summary>
        public virtual void CollectDocNames(SortedDictionary<string, object> aList)
        {
            foreach (TLannenoTranslatedRtfDocItem doc in fDocs)
                aList[doc.Key] = doc;
        }

        public int DocCount()
        {
            return fDocs.Count;
        }

        public TLannenoTranslatedRtfDocItem GetDoc(int index)
        {
            return fDocs[index];
        }

        /// <summary>
        /// Adds or replaces the document under the given key.
        /// </summary>
        public void SetDoc(string key, string title, string text, string lang, object flags)
        {
            // Removing before adding moves a replaced document to the end of the list, so the
            // GetDoc indices of documents after it drop by one.
            fDocs.RemoveAll(d => d.Key == key);
            // Flags keep only a boxed int; null or any other type gives 0, as for the null that
            // the legacy reader passes.
            TLannenoTranslatedRtfDocItem doc = new TLannenoTranslatedRtfDocItem { Key = key, Lang = lang, Flags = flags is int f ? f : 0 };
            doc.Translated.Title = title;
            doc.Translated.Text = text;
            fDocs.Add(doc);
            Changed(NW_ChangeType.changed_docs);
        }

        public virtual string GetDisplayName()
        {
            return GetName();
        }

        public override string GetName()
        {
            return fDocName;
        }

        public virtual void SetName(string aName)
        {
            fDocName = aName;
            Changed(NW_ChangeType.changed_name);
        }

        public override string GetHint()
        {
            return fHint;
        }

        public void SetHint(string aHint)
        {
            // A null hint is stored as "", so GetHint never returns null. The change is reported
            // as changed_docs, not changed_name.
            fHint = aHint ?? "";
            Changed(NW_ChangeType.changed_docs);
        }

        public string GetHyperLink()
        {
            return fHyperLink;
        }

        public bool HasHyperLink()
        {
            // An empty string counts as no link.
            return fHyperLink.Length > 0;
        }

        protected virtual DKnowledgeBase GetItsKnowledgeBase()
        {
            return null;
        }

        public override void ReadBin(Stream stream)
        {
            stream.ReadVersion(1, "DDocumentObject.ReadBin");
            fHint = stream.ReadString();
            fHyperLink = stream.ReadString();
            // Clearing first makes a read replace the document list instead of appending to it.
            fDocs.Clear();
            int n = stream.ReadInt();
            for (int i = 0; i < n; i++)
            {
                // Initializers run in written order, so key, flags and language are read in the
                // order WriteBin writes them.
                TLannenoTranslatedRtfDocItem doc = new TLannenoTranslatedRtfDocItem { Key = stream.ReadString(), Flags = stream.ReadInt(), Lang = stream.ReadString() };
                doc.Translated.Title = stream.ReadString();
                doc.Translated.Text = stream.ReadString();
                fDocs.Add(doc);
            }
        }

        public override void WriteBin(ref Stream stream)
        {
            // The version written here is the 1 that ReadBin passes to ReadVersion.
            stream.WriteInt(1);
            stream.WriteString(fHint);
            stream.WriteString(fHyperLink);
            stream.WriteInt(fDocs.Count);
            foreach (TLannenoTranslatedRtfDocItem doc in fDocs)
            {
                stream.WriteString(doc.Key);
                stream.WriteInt(doc.Flags);
                stream.WriteString(doc.Lang);
                stream.WriteString(doc.Translated.Title);
                stream.WriteString(doc.Translated.Text);
            }
        }
    }
}

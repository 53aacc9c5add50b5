using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using NWEng_dotNET_core.JalveLia.Stream;

namespace JalveLia.RuntimeDatabase
{
    /// <summary>
    /// Source of a tag returned by a tag database lookup.
    /// </summary>
    public enum TLannenoTagSourceType
    {
        /// <summary>
        /// Tag not found, default tag returned.
        /// </summary>
        stNotFound = 0,
        /// <summary>
        /// Actual tag.
        /// </summary>
        stDefault = 1,
        /// <summary>
        /// Default language override tag.
        /// </summary>
        stDefaultLangOverride = 2,
        /// <summary>
        /// Language override tag.
        /// </summary>
        stOverride = 3
    }

    /// <summary>
    /// Set of object instances of a given tag descendant class.
    /// </summary>
    public abstract class TLannenoTagDatabase
    {
        /// <summary>
        /// Modified flag.
        /// </summary>
        public bool dirty;

        /// <summary>
        /// Tag name to actual (non-override) tag. Values are stored as Object and read back with
        /// 'as', so an entry that is not a TLannenoTagInfo reads as null.
        /// </summary>
        protected SortedDictionary<string, Object> fDefaults;

        /// <summary>
        /// Default tag info (returned if not overridden).
        /// </summary>
        protected TLannenoTagInfo fDefaultTag;

        /// <summary>
        /// Language identifier-tag name pairs.
        /// </summary>
        protected SortedDictionary<string, Object> fOverrides;

        /// <summary>
        /// Data bound to this directory (e.g. NW document node).
        /// </summary>
        public Object node;

        /// <summary>
        /// Tag Descendant constructor.
        /// </summary>
        /// <returns>New tag of specific type.</returns>
        public abstract TLannenoTagInfo NewTag();

        /// <summary>
        /// Constructor.
        /// </summary>
        public TLannenoTagDatabase()
        {
            // NewTag is virtual and called from the base constructor, so a descendant's override
            // runs before the descendant's own constructor body and must not depend on anything
            // that body sets.
            fDefaultTag = NewTag();
            fDefaults = new SortedDictionary<string, Object>();
            fOverrides = new SortedDictionary<string, Object>();
            dirty = false;
        }

        /// <summary>
        /// Clear tags.
        /// </summary>
        protected void Clear()
        {
            fOverrides.Clear();
            fDefaults.Clear();
        }

        /// <summary>
        /// Unmodified tag can be assigned a new tag object.
        /// </summary>
        /// <param name="tag">Tag name.</param>
        /// <returns>Tag info with the specified name.</returns>
        protected TLannenoTagInfo GetDefaultTagToSet(string tag)
        {
            // Creates and registers a blank tag the first time a name is requested, so the caller
            // can fill it in place. Later calls for the same name return that same object.
            if (!fDefaults.ContainsKey(tag))
            {
                TLannenoTagInfo t = NewTag();
                fDefaults.Add(tag, t);
                return t;
            }
            return fDefaults[tag] as TLannenoTagInfo;
        }

        /// <summary>
        /// Get tag matching criteria, or actual tag.
        /// </summary>
        /// <param name="tag">Tag name.</param>
        /// <param name="lang">Language identifier or "" for default overrides after default language overrides.</param>
        /// <param name="source">Type of tag source (not found, default, default+language override or actual tag).</param>
        /// <returns>Tag info with the specified name.</returns>
        public TLannenoTagInfo GetTag(string tag, string lang, ref TLannenoTagSourceType source)
        {
            TLannenoTagInfo t;
            // language override tags
            if (fOverrides.Count > 0)
            {
                if (!string.IsNullOrEmpty(lang))
                {
                    t = GetTagFromList(tag, GetTagList(lang));
                    if (t != null)
                    {
                        source = TLannenoTagSourceType.stOverride;
                        return t;
                    }
                }
                // default language override tags
                t = GetTagFromList(tag, GetTagList(""));
                if (t != null)
                {
                    source = TLannenoTagSourceType.stDefaultLangOverride;
                    return t;
                }
            }
            // actual tag
            t = GetTagFromList(tag, fDefaults);
            if (t != null)
            {
                source = TLannenoTagSourceType.stDefault;
                return t;
            }
            // not found
            t = fDefaultTag;
            source = TLannenoTagSourceType.stNotFound;
            return t;
        }

        /// <summary>
        /// Get tag from specific list.
        /// </summary>
        /// <param name="tag">Tag name.</param>
        /// <param name="tagList">List to lookup in.</param>
        /// <returns>Tag, if found.  nil otherwise.</returns>
        protected static TLannenoTagInfo GetTagFromList(string tag, SortedDictionary<string, Object> tagList)
        {
            TLannenoTagInfo t = null;
            // A null list (language not present) yields null instead of throwing. A null tag name
            // still throws in TryGetValue.
            if (tagList != null && tagList.TryGetValue(tag, out Object o)) t = o as TLannenoTagInfo;
            return t;
        }

        /// <summary>
        /// Get list of tags matching language criterion.
        /// </summary>
        /// <param name="lang">Language identifier or "" for first pair of tags in overrides.</param>
        /// <returns>List of tags select by override language criterion.</returns>
        protected SortedDictionary<string, Object> GetTagList(string lang)
        {
            if (fOverrides.Count == 0) return null;
            // Null or "" selects the entry with the smallest key under the default string
            // comparer, not a language marked as default.
            if (string.IsNullOrEmpty(lang))
            {
                // default language
                SortedDictionary<string, Object> d = fOverrides.First().Value as SortedDictionary<string, Object>;
                return d;
            }
            SortedDictionary<string, Object> t;
            // specific language
            if (!fOverrides.ContainsKey(lang))
            {
                t = null;
            }
            else
            {
                SortedDictionary<string, object> d = fOverrides[lang] as SortedDictionary<string, Object>;
                t = d;
            }
            return t;
        }

        /// <summary>
        /// Load tag info from stream.
        /// </summary>
        /// <param name="stream">Stream to load tag info from.</param>
        public void LoadFromStream(System.IO.Stream stream)
        {
            // Stream layout: int count, then that many (name, tag payload). Then int language
            // count, each with a language string, an int count and that many (name, tag payload).
            // Loading merges into the current content: names are added or replaced, never removed.
            // A count of zero or less reads nothing more for that section.
            int i;
            string lang;
            TLannenoTagInfo ti;
            SortedDictionary<string, Object> tl;

            // Read default tag list
            int c = stream.ReadInt();
            for (i = 1; i <= c; i++)
            {
                lang = stream.ReadString();
                ti = NewTag();
                ti.LoadFromStream(stream);
                if (!fDefaults.ContainsKey(lang))
                    fDefaults.Add(lang, ti);
                else
                    fDefaults[lang] = ti;
            }

            // Read language override tag lists
            c = stream.ReadInt();
            for (i = 1; i <= c; i++)
            {
                lang = stream.ReadString();
                if (fOverrides.ContainsKey(lang))
                {
                    tl = fOverrides[lang] as SortedDictionary<string, Object>;
                }
                else
                {
                    tl = new SortedDictionary<string, Object>();
                    fOverrides.Add(lang, tl);
                }

                int n = stream.ReadInt();
                for (int j = 1; j <= n; j++)
                {
                    // 'lang' is reused here to hold the tag name inside the language list.
                    lang = stream.ReadString();
                    ti = NewTag();
                    ti.LoadFromStream(stream);
                    if (!tl.ContainsKey(lang))
                        tl.Add(lang, ti);
                    else
                        tl[lang] = ti;
                }
            }
        }

        /// <summary>
        /// Save tag info to stream.
        /// </summary>
        /// <param name="stream">Stream to store tag info in.</param>
        public void SaveToStream(ref System.IO.Stream stream)
        {
            // Writes exactly the layout LoadFromStream reads, in each dictionary's sorted key
            // order.
            int c = fDefaults.Count;
            stream.WriteInt(c);
            // Count is decremented because the loop bound is inclusive. A count of 0 gives -1 and
            // no iterations.
            c--;
            for (int i = 0; i <= c; i++)
            {
                var entry = fDefaults.ElementAt(i);
                stream.WriteString(entry.Key);
                (entry.Value as TLannenoTagInfo).SaveToStream(stream);
            }

            c = fOverrides.Count;
            stream.WriteInt(c);
            c = c - 1;
            for (int i = 0; i <= c; i++)
            {
                var entry = fOverrides.ElementAt(i);
                stream.WriteString(entry.Key);
                var tl = entry.Value as SortedDictionary<string, Object>;
                int n = tl.Count;
                stream.WriteInt(n);
                n--;
                for (int j = 0; j <= n; j++)
                {
                    var entry2 = tl.ElementAt(j);
                    stream.WriteString(entry2.Key);
                    (entry2.Value as TLannenoTagInfo).SaveToStream(stream);
                }
            }
        }

        /// <summary>
        /// Get size of tag collection.
        /// </summary>
        /// <returns>Size description.</returns>
        public string Status()
        {
            // Shape is the default count followed by one ":count" per override language in sorted
            // order. For example, 3 tags with overrides of 2 and 5 gives "{3:2:5}". An empty
            // database gives "{}".
            string t = "{";
            if (fDefaults.Count > 0 || fOverrides.Count > 0)
            {
                t += DotNetHelpers.SysUtils.IntToStr(fDefaults.Count);
                int c = fOverrides.Count - 1;
                for (int i = 0; i <= c; i++)
                {
                    var entry = fOverrides.ElementAt(i);
                    t += ":" + DotNetHelpers.SysUtils.IntToStr((entry.Value as SortedDictionary<string, Object>).Count);
                }
            }
            return t + "}";
        }
    }
    
    /// <summary>
    /// Tag properties (Descendants have contextual intepretation/use of Data).
    /// </summary>
    public abstract class TLannenoTagInfo
    {
        /// <summary>
        /// Starts as "" in the constructor so it is never null before a load.
        /// </summary>
        protected string fHint;

        /// <summary>
        /// Load tag info from stream.
        /// </summary>
        /// <param name="stream">Stream to load tag info from.</param>
        public abstract void LoadFromStream(System.IO.Stream stream);

        /// <summary>
        /// Save tag info to stream.
        /// </summary>
        /// <param name="stream">Stream to store tag info in.</param>
        public abstract void SaveToStream(System.IO.Stream stream);

        public TLannenoTagInfo()
        {
            fHint = "";
        }

        /// <summary>
        /// Hint text (optional).
        /// </summary>
        public string Hint
        {
            get { return fHint; }
            set { fHint = value; }
        }
    }

    /// <summary>
    /// Named groups of TLannenoTagList. The constructors only forward to Dictionary.
    /// </summary>
    public class TLannenoTagListGroup<T> : Dictionary<string, TLannenoTagList<T>>
    {
        public TLannenoTagListGroup(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public TLannenoTagListGroup(IDictionary<string, TLannenoTagList<T>> dictionary, IEqualityComparer<string> comparer) : base(dictionary, comparer)
        {
        }

        public TLannenoTagListGroup(IDictionary<string, TLannenoTagList<T>> dictionary) : base(dictionary)
        {
        }

        public TLannenoTagListGroup(int capacity, IEqualityComparer<string> comparer) : base(capacity, comparer)
        {
        }

        public TLannenoTagListGroup(IEqualityComparer<string> comparer) : base(comparer)
        {
        }

        public TLannenoTagListGroup(int capacity) : base(capacity)
        {
        }

        public TLannenoTagListGroup()
        {
        }
    }

    /// <summary>
    /// String-keyed map of T. The constructors only forward to Dictionary.
    /// </summary>
    public class TLannenoTagList<T> : Dictionary<string, T>
    {
        public TLannenoTagList(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public TLannenoTagList(IDictionary<string, T> dictionary, IEqualityComparer<string> comparer) : base(dictionary, comparer)
        {
        }

        public TLannenoTagList(IDictionary<string, T> dictionary) : base(dictionary)
        {
        }

        public TLannenoTagList(int capacity, IEqualityComparer<string> comparer) : base(capacity, comparer)
        {
        }

        public TLannenoTagList(IEqualityComparer<string> comparer) : base(comparer)
        {
        }

        public TLannenoTagList(int capacity) : base(capacity)
        {
        }

        public TLannenoTagList()
        {
        }
    }

    public class TLannenoTextTagDatabase : TLannenoTagDatabase
    {
        /// <summary>
        /// Tag Descendant constructor.
        /// </summary>
        /// <returns>New tag of specific type.</returns>
        public override TLannenoTagInfo NewTag()
        {
            return new TLannenoTextTagInfo();
        }

        /// <summary>
        /// Get text for a given tag and language.
        /// </summary>
        /// <param name="tag">Tag name.</param>
        /// <param name="lang">Language identifier or "" for first pair of tags in overrides.</param>
        /// <returns>Tag text.</returns>
        public string TagText(string tag, string lang)
        {
            TLannenoTagSourceType k = TLannenoTagSourceType.stNotFound;
            // The tag source is discarded. An unknown name returns the fallback tag's Text, which
            // is "" unless that shared object was changed.
            var t = (GetTag(tag, lang, ref k) as TLannenoTextTagInfo).Text;
            return t;
        }
    }

    public class TLannenoTextTagInfo : TLannenoTagInfo
    {
        public TLannenoTextTagInfo()
        {
            Text = "";
        }

        /// <summary>
        /// Text value.
        /// </summary>
        public string Text { get; set; }

        public override void LoadFromStream(System.IO.Stream stream)
        {
            // Read order (hint, then text) must match SaveToStream.
            fHint = stream.ReadString();
            Text = stream.ReadString();
        }

        public override void SaveToStream(System.IO.Stream stream)
        {
            stream.WriteString(fHint);
            stream.WriteString(Text);
        }
    }
}

/*
 * Holds one language's translations in a SortedDictionary keyed by source text, with the language
 * code, name, culture and text direction fixed at construction. Entries come from key=value lines,
 * given as keys of a dictionary or loaded from a file. SplitKeyValuePair parses them with comments
 * stripped, and their printf-style placeholders are renumbered for composite formatting. Translate
 * replaces its argument in place when a translation exists.
 */
using System.Collections.Generic;
using System.Globalization;
using JalveLia.Lists;
using JalveLia.String;

namespace JalveLia.Translation {

    public class TLanguageDictionary {

        private readonly SortedDictionary<string, object> fDictionary;
        public CultureInfo CultureInfo { get; }
        public FlowDirection FlowDirection { get; }
        public string LangCode { get; }
        public string LanguageName { get; }

        public TLanguageDictionary(string aLangCode, string aLangName, CultureInfo aCultureInfo, FlowDirection aFlowDirection) {
            LangCode = aLangCode;
            LanguageName = aLangName;
            CultureInfo = aCultureInfo;
            FlowDirection = aFlowDirection;
            fDictionary = new SortedDictionary<string, object>();
        }

        private void AddTranslation(string keyValuePair) {

            if (!TLannenoStringUtils.SplitKeyValuePair(keyValuePair, out var s, out var v, true)) { return; }

            // https://learn.microsoft.com/en-us/dotnet/api/system.string.format
            v = v.Replace("%d", "%s");
            // %d and %f are first turned into %s so that every placeholder is numbered by a single
            // left-to-right pass; e.g. "%d of %s" becomes "{0} of {1}".
            v = v.Replace("%f", "%s");
            int i = 0;
            while(true) {
                int j = v.IndexOf("%s");
                if (j <= -1) { break; }
                v = v.Remove(j, 2);
                v = v.Insert(j, "{"+i.ToString()+"}");
                i++;
            }

            // A key seen again overwrites the earlier translation.
            if (fDictionary.ContainsKey(s)) { fDictionary[s] = v; }
            else                 { fDictionary.Add(s, v); }
        }

        public void AddTranslations(SortedDictionary<string, object> list) {
            foreach(var kvp in list) {
                // Only each entry's key is parsed as a key=value line; the entry values are
                // ignored.
                AddTranslation(kvp.Key);
            }
        }

        public void AddTranslations(string fn) {
            var sl = new SortedDictionary<string, object>();
            sl.LoadFromFile(fn);
            AddTranslations(sl);
        }

        public bool Translate(ref string s) {
            // When no translation exists, s is left unchanged and false is returned.
            var result = fDictionary.ContainsKey(s);
            if (result) { s = fDictionary[s] as string; }
            return result;
        }
    }

}

using System.Collections.Generic;
using System.IO;
using NWEng_dotNET_core.JalveLia.Stream;

namespace JalveLia.TranslatedText
{
    /// <summary>
    /// A text held in several languages; the first language entered is the default.
    /// </summary>
    public class TranslatedInformation
    {
        private readonly List<KeyValuePair<string, string>> fTexts = new List<KeyValuePair<string, string>>();

        public static string CurrentLanguage { get; set; } = "en";

        public string GetTranslated()
        {
            foreach (KeyValuePair<string, string> t in fTexts)
                if (t.Key == CurrentLanguage)
                    return t.Value;
            return fTexts.Count > 0 ? fTexts[0].Value : "";
        }

        public static TranslatedInformation LoadFromStream(Stream stream)
        {
            TranslatedInformation result = new TranslatedInformation();
            int n = stream.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string lang = stream.ReadString();
                result.fTexts.Add(new KeyValuePair<string, string>(lang, stream.ReadString()));
            }
            return result;
        }

        public static void SaveToStream(TranslatedInformation info, Stream stream)
        {
            stream.WriteInt(info.fTexts.Count);
            foreach (KeyValuePair<string, string> t in info.fTexts)
            {
                stream.WriteString(t.Key);
                stream.WriteString(t.Value);
            }
        }
    }

    /// <summary>
    /// A document: its title and (rich) text.
    /// </summary>
    public class TLannenoTranslatedRtfDoc
    {
        public string Title { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// A document attached to a topic or a knowledge base. Flags: 0 public, 1 development, 2 private.
    /// </summary>
    public class TLannenoTranslatedRtfDocItem
    {
        public string Key { get; set; }
        public int Flags { get; set; }
        public string Lang { get; set; }
        public TLannenoTranslatedRtfDoc Translated { get; set; } = new TLannenoTranslatedRtfDoc();
    }
}

/*
 * Keeps an ini file in memory as a sorted map from section name to a section map of key to value.
 * It loads from disk when the file exists and writes back through UpdateFile. Reads find the
 * section, case-insensitively unless CaseSensitive is set, and convert the stored text with
 * TLannenoMathUtils. They fall back to the caller's default when the section, key or parse fails.
 * Writes go through WriteString, which creates sections on demand and, with AutoSave on, rewrites
 * the whole file after each change.
 */
using JalveLia.DotNetHelpers;
using JalveLia.Math;
using System.Text;

namespace JalveLia.IniFiles;

public class TLannenoMemIniFile
{

    private readonly SortedDictionary<string, object> fSections = new();
    private bool fAutoSave;
    private bool fCaseSensitive;
    private Encoding fEncoding;
    private string fFilename;

    #region Constructor and Properties

    /// <summary>
    /// Loading uses ReadAllLines' own encoding detection. Saving uses UTF-16 unless the second
    /// constructor sets another encoding.
    /// </summary>
    public TLannenoMemIniFile(string fn = "")
    {
        HungryRead = false;
        fEncoding = Encoding.Unicode;
        fCaseSensitive = false;
        Filename = fn;
        if (System.IO.File.Exists(fn)) SetLines(System.IO.File.ReadAllLines(fn));
    }

    /// <summary>
    /// Clears what the base constructor loaded and rereads the file with the given encoding.
    /// </summary>
    public TLannenoMemIniFile(string fn, Encoding encoding) : this(fn)
    {        fEncoding = encoding;
        fSections.Clear();
        if (System.IO.File.Exists(fn)) SetLines(System.IO.File.ReadAllLines(fn, fEncoding));
    }

    public string AsString { get => GetAsString(); set { } }
    public bool AutoSave { get => fAutoSave; set => SetAutoSave(value); }
    public bool CaseSensitive { get => fCaseSensitive; set => SetCaseSensitive(value); }
    public string Filename { get => fFilename; set => SetFilename(value); }
    public bool HungryRead { get; set; }


    public TLannenoMemIniFileSection Section(string sectionName)
    {
       return AddSection(sectionName);
    }

    public TLannenoMemIniFileSection AddSection(string sectionName)
    {
        // With the default case-insensitive lookup, "Main" and "MAIN" share one section. A new
        // section is stored under the name exactly as given.
        var lSection = GetSection(sectionName);
        if (lSection == null)
        {
            lSection = new TLannenoMemIniFileSection(this);
            fSections.Add(sectionName, lSection);
        }
        return lSection;
    }
    public void DeleteKey(string sectionName, string name)
    {
        var lSection = GetSection(sectionName);
        if (lSection != null)
            if (lSection.ContainsKey(name))
                lSection.Remove(name);
    }

    private string? GetAsString()
    {
        string s;
        var sl = new List<string>();
        try
        {
            GetStrings(ref sl);
            // Lines are joined with commas, giving for example "[A],x=1".
            s = string.Join(",", sl);
        }
        finally
        {
            sl.Clear();
        }
        return s;

    }

    private TLannenoMemIniFileSection? GetSection(string sectionName)
    {
        TLannenoMemIniFileSection? result = null;

        // Scans every key and switches to the stored spelling. If several keys differ only by
        // case, the first in sort order is used.
        if (!fCaseSensitive)
            foreach (var lKey in fSections.Keys)
                if (string.Equals(lKey, sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    sectionName = lKey;
                    break;
                }

        if (fSections.ContainsKey(sectionName))
           result = fSections[sectionName] as TLannenoMemIniFileSection;

        return result;
    }

    public void GetStrings(ref List<string> sl)
    {
        foreach (var lItem in fSections)
        {
            var lSection = lItem.Value as TLannenoMemIniFileSection;
            // Empty sections are skipped, so they disappear from the saved file.
            if (lSection.Count > 0)
            {
                sl.Add("[" + lItem.Key + "]");

                foreach (var lValue in lSection)
                {
                    sl.Add(lValue.Key + "=" + lValue.Value);
                }
            }
        }
    }

    public bool ReadBool(string sectionName, string name, bool defaultValue)
    {
        double intV = 0;

        // "true"/"yes" and "false"/"no" match in any case. Numbers come next, where any non-zero
        // value is true. Empty text or a missing key gives defaultValue.
        string stringV = ReadString(sectionName, name, "").ToLower();
        if (stringV == "")
            return defaultValue;
        if (stringV == "true"|| stringV == "yes")
            return true;
        if (stringV == "false" || stringV == "no")
            return false;

        bool result;
        if (TLannenoMathUtils.LannenoVal(stringV, ref intV))
            result = intV != 0;
        else
            result = bool.TryParse(stringV, out result);

        return result;
    }
    public double ReadDateTime(string sectionName, string name, double defaultValue)
    {
        return ReadFloat(sectionName, name, defaultValue);
    }

    public double ReadFloat(string sectionName, string name, double defaultValue)
    {
 
        double intV = 0;

        // ReadString's "" fallback makes a missing key fail the parse, which yields defaultValue.
        // Example: "2,5" parses as 2.5.
        var result = TLannenoMathUtils.LannenoVal(ReadString(sectionName, name, ""), ref intV) ? intV : defaultValue;


        return result;
    }

    public int ReadInteger(string sectionName, string name, int defaultValue)
    {
        int intV = 0;

        var result = TLannenoMathUtils.LannenoVal(ReadString(sectionName, name, ""), ref intV) ? intV : defaultValue;
        return result;
    }

    public void ReadSection(string sectionName, SortedDictionary<string, object> sl)
    {
        var lSection = GetSection(sectionName);

        // Entries are copied with Add, which throws if sl already holds one of the keys.
        if (lSection != null)
            foreach (var lItem in lSection)
                sl.Add(lItem.Key, lItem.Value);
    }

    public void ReadSections(SortedDictionary<string, object> sl)
    {
        foreach (var lItem in fSections)
            sl.Add(lItem.Key, lItem.Value);
    }

    public void ReadSectionValues(string sectionName, SortedDictionary<string, object> sl)
    {
        var lSection = GetSection(sectionName);

        if (lSection != null)
            foreach (var lItem in lSection)
                sl.Add(lItem.Key, lItem.Value);
    }

    public string ReadString(string sectionName, string name, string defaultValue)
    {
        string result = defaultValue;

        var lSection = GetSection(sectionName);
        if (lSection == null)
            result = defaultValue;
        else
            result = lSection.TryGetValue(name, out var value) ? value.ToString() : defaultValue;

        return result;
    }


    private void SetAutoSave(bool value)
    {
        fAutoSave = value;
        // Turning AutoSave on saves at once, so the file matches memory from then on.
        if (fAutoSave)
            UpdateFile();
    }

    private void SetCaseSensitive(bool value)
    {
        fCaseSensitive = value;
    }

    private void SetFilename(string fn)
    {
        fFilename = fn;
    }

    // sl: section name -> its values, as ReadSections gives them
    public void SetStrings(SortedDictionary<string, object> sl)
    {
        // Replaces all content. Each entry's value must be a string-keyed dictionary or the cast
        // throws. With AutoSave on, every key written rewrites the file.
        fSections.Clear();
        foreach (var lItem in sl)
            foreach (var lValue in (IDictionary<string, object>)lItem.Value)
                WriteString(lItem.Key, lValue.Key, lValue.Value.ToString());
    }

    private void SetLines(string[] lines)
    {
        var sectionName = "";
        foreach (var line in lines)
        {
            // "[Name]" starts a section. Other lines split at the first '=', so "a=b=c" stores key
            // "a" with value "b=c". Keys before any header go to the section named "". Lines are
            // not trimmed.
            if (line.StartsWith("[") && line.EndsWith("]"))
                sectionName = line[1..^1];
            else if (line.Contains('='))
                AddSection(sectionName)[line[..line.IndexOf('=')]] = line[(line.IndexOf('=') + 1)..];
        }
    }

    public void UpdateFile()
    {
        // A file with no name stays in memory only.
        if (string.IsNullOrEmpty(fFilename)) return;
        var sl = new List<string>();
        GetStrings(ref sl);
        System.IO.File.WriteAllLines(fFilename, sl, fEncoding);
    }

    #endregion

    #region Write Methods

    public void WriteBool(string sectionName, string name, bool value)
    {
        // Bools are stored as 0 or 1, which ReadBool reads back through its numeric branch.
        if (!value)
            WriteString(sectionName, name, "0");
        else
            WriteString(sectionName, name, "1");
    }

    public void WriteDateTime(string sectionName, string name, double value)
    {
        WriteFloat(sectionName, name, value);
    }

    public void WriteFloat(string sectionName, string name, double value)
    {
        WriteString(sectionName, name, SysUtils.FloatToStr(value));
    }

    public void WriteInteger(string sectionName, string name, int value)
    {
        WriteString(sectionName, name, SysUtils.IntToStr(value));
    }

    public void WriteString(string sectionName, string name, string value)
    {
       // AddSection creates the section if it is missing, and the indexer adds or overwrites the
       // key.
       var lSection = AddSection(sectionName);
       lSection[name] = value;

        if (fAutoSave)
            UpdateFile();
    }

    #endregion

}

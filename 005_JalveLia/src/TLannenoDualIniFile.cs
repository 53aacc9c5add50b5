/*
 * Layers two in-memory ini files so that an override file's settings win over a default file's.
 * Each typed read first reads the default file with the caller's default as fallback, then passes
 * that result as the fallback to the override file. The default file's value therefore shows only
 * when the override lacks the key. Writes go to the override file, or to the default file when
 * both names match. A value equal to its default removes the key instead of being stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveLia.IniFiles;

internal class TLannenoDualIniFile
{
    protected TLannenoMemIniFile fDefaultIniFile;
    protected TLannenoMemIniFile fOverrideIniFile;
    private readonly bool fSameFileForBoth;

    public TLannenoDualIniFile(string defaultFn, string overrideFN)
    {
        fDefaultIniFile = new TLannenoMemIniFile(defaultFn);
        fOverrideIniFile = new TLannenoMemIniFile(overrideFN);

        // An empty default name is never treated as shared, so two unnamed files stay separate.
        fSameFileForBoth = defaultFn != "" && defaultFn == overrideFN;
        // Turning AutoSave on writes the file at once. Unnamed files keep it off. When both names
        // match, only the default object autosaves, so just one of the two objects writes that
        // path.
        fDefaultIniFile.AutoSave = defaultFn != "" ;
        fOverrideIniFile.AutoSave = !fSameFileForBoth && overrideFN != "";
    }

    public TLannenoMemIniFile DefaultIniFile { get => fDefaultIniFile; }
    public bool HungryRead { set => SetHungryRead(value); }
    public TLannenoMemIniFile OverrideIniFile { get => fOverrideIniFile; }

    public virtual bool ReadBool(string sectionName, string Ident, bool Default)
    {

        // Example: the default file has Flag=1 and the override lacks Flag. The first read gives
        // true, and the override read returns it as its fallback. An override Flag=0 would give
        // false instead.
        var lBool = fDefaultIniFile.ReadBool(sectionName, Ident, Default);

        return fOverrideIniFile.ReadBool(sectionName, Ident, lBool);
    }

    public virtual double ReadDateTime(string sectionName, string Ident, double Default)
    {
        double lDouble = fDefaultIniFile.ReadDateTime(sectionName, Ident, Default);

        return fOverrideIniFile.ReadDateTime(sectionName, Ident, lDouble);
    }

    public virtual double ReadFloat(string sectionName, string Ident, double Default)
    {
        double lDouble = fDefaultIniFile.ReadFloat(sectionName, Ident, Default);

        return fOverrideIniFile.ReadFloat(sectionName, Ident, lDouble);
    }

    public virtual int ReadInteger(string sectionName, string Ident, int Default)
    {
        int lInt = fDefaultIniFile.ReadInteger(sectionName, Ident, Default);

        return fOverrideIniFile.ReadInteger(sectionName, Ident, lInt);
    }

    public void ReadSection(string sectionName, SortedDictionary<string, object> sl)
    {

        // No merging happens here. The count of sl after the override read decides whether the
        // default file is read at all, so sl should be empty on entry.
        fOverrideIniFile.ReadSection(sectionName, sl);
        if (sl.Count == 0)
            fDefaultIniFile.ReadSection(sectionName, sl);
    }


    public void ReadSectionValues(string sectionName, SortedDictionary<string, object> sl, bool merged)
    {
        // With merged set, keys found only in the default file are added to what the override
        // gave. For keys present in both, the override value is kept.
        fOverrideIniFile.ReadSectionValues(sectionName, sl);
        if (sl.Count == 0)
        {
            fDefaultIniFile.ReadSectionValues(sectionName, sl);
        }
        else if (merged)
        {
            // Temporary map for the default file's section, emptied in the finally block once its
            // keys are merged.
            var vSl = new SortedDictionary<string, object>();
            try
            {
                fDefaultIniFile.ReadSectionValues(sectionName, vSl);

                foreach (var lItem in vSl)
                {
                    string s = lItem.Key;
                    if (s.Contains('='))
                    {
                        if (!sl.ContainsKey(s))
                            sl.Add(s, lItem.Value);
                    }
                    else if (!sl.ContainsKey(s))
                    {
                        sl.Add(s, lItem.Value);
                    }
                }
            }
            finally
            {
                vSl.Clear();
            }
        }
    }

    public virtual string ReadString(string sectionName, string Ident, string Default)
    {
        string lString = fDefaultIniFile.ReadString(sectionName, Ident, Default);

        return fOverrideIniFile.ReadString(sectionName, Ident, lString);
    }

    /// <summary>
    /// Passes the same HungryRead flag to both files.
    /// </summary>
    protected void SetHungryRead(bool aValue)
    {
        fDefaultIniFile.HungryRead = aValue;
        fOverrideIniFile.HungryRead = aValue;
    }

    public virtual void WriteBool(string sectionName, string Ident, bool Value, bool Default)
    {
        // With one shared file, writes go through the default object, the only one of the two with
        // autosave on in that case.
        if (fSameFileForBoth)
        {
            // A value equal to Default deletes the key. Later reads then fall back to the default
            // file's value or to the caller's default.
            if (!(Value == Default))
                fDefaultIniFile.WriteBool(sectionName, Ident, Value);
            else
                fDefaultIniFile.DeleteKey(sectionName, Ident);
        }
        else if (!(Value == Default))
        {
            fOverrideIniFile.WriteBool(sectionName, Ident, Value);
        }
        else
        {
            fOverrideIniFile.DeleteKey(sectionName, Ident);
        }
    }

    /// <summary>
    /// Same pattern as WriteBool. Doubles are compared with ==, so only an exactly equal value
    /// removes the key.
    /// </summary>
    public virtual void WriteDateTime(string sectionName, string Ident, double Value, double Default)
    {
        if (fSameFileForBoth)
        {
            if (!(Value == Default))
                fDefaultIniFile.WriteDateTime(sectionName, Ident, Value);
            else
                fDefaultIniFile.DeleteKey(sectionName, Ident);
        }
        else if (!(Value == Default))
        {
            fOverrideIniFile.WriteDateTime(sectionName, Ident, Value);
        }
        else
        {
            fOverrideIniFile.DeleteKey(sectionName, Ident);
        }
    }

    public virtual void WriteFloat(string sectionName, string Ident, double Value, double Default)
    {
        if (fSameFileForBoth)
        {
            if (!(Value == Default))
                fDefaultIniFile.WriteFloat(sectionName, Ident, Value);
            else
                fDefaultIniFile.DeleteKey(sectionName, Ident);
        }
        else if (!(Value == Default))
        {
            fOverrideIniFile.WriteFloat(sectionName, Ident, Value);
        }
        else
        {
            fOverrideIniFile.DeleteKey(sectionName, Ident);
        }
    }

    public virtual void WriteInteger(string sectionName, string Ident, int Value, int Default)
    {
        if (fSameFileForBoth)
        {
            if (!(Value == Default))
                fDefaultIniFile.WriteInteger(sectionName, Ident, Value);
            else
                fDefaultIniFile.DeleteKey(sectionName, Ident);
        }
        else if (!(Value == Default))
        {
            fOverrideIniFile.WriteInteger(sectionName, Ident, Value);
        }
        else
        {
            fOverrideIniFile.DeleteKey(sectionName, Ident);
        }
    }

    /// <summary>
    /// Strings compare ordinally and case-sensitively, and "" differs from null.
    /// </summary>
    public virtual void WriteString(string sectionName, string Ident, string Value, string Default)
    {
        if (fSameFileForBoth)
        {
            if (Value != Default)
                fDefaultIniFile.WriteString(sectionName, Ident, Value);
            else
                fDefaultIniFile.DeleteKey(sectionName, Ident);
        }
        else if (Value != Default)
        {
            fOverrideIniFile.WriteString(sectionName, Ident, Value);
        }
        else
        {
            fOverrideIniFile.DeleteKey(sectionName, Ident);
        }
    }
}

/*
 * Holds one ini section as a sorted map from key to stored value. TLannenoMemIniFile creates one
 * per section name, passing itself as owner, and reads and writes entries through the dictionary
 * indexer and enumeration. The typed Read methods convert the text from ReadString with
 * TLannenoMathUtils and use the default when parsing fails. The typed Write methods format their
 * value as text for WriteString, with bools as 0 and 1.
 */
using JalveLia.DotNetHelpers;
using JalveLia.Math;
using System.Collections.Generic;

namespace JalveLia.IniFiles;

public class TLannenoMemIniFileSection : SortedDictionary<string, object>
{
    /// <summary>
    /// Owning ini file, set once by the constructor.
    /// </summary>
    private TLannenoMemIniFile fIni;

    public TLannenoMemIniFileSection(TLannenoMemIniFile ini)
    {
        fIni = ini;
    }

    public static bool ReadBool(string name, bool defaultValue)
    {
        double intV = 0;

        var result = TLannenoMathUtils.LannenoVal(ReadString(name, ""), ref intV) ? intV != 0 : defaultValue;

        return result;
    }

    public double ReadDateTime(string name, double defaultValue)
    {
        return ReadFloat(name, defaultValue);

    }

    public static double ReadFloat(string name, double defaultValue)
    {
        
        double intV = 0;

        var result = TLannenoMathUtils.LannenoVal(ReadString(name, ""), ref intV) ? intV : defaultValue;

        return result;
    }

    public static int ReadInteger(string name, int defaultValue)
    {

        int intV = 0;

        var result = TLannenoMathUtils.LannenoVal(ReadString(name, ""), ref intV) ? intV : defaultValue;

        return result;
    }

    public static string ReadString(string name, string defaultValue)
    {
        return defaultValue;
    }

    public static void WriteBool(string name, bool value)
    {
        if (!value)
            WriteString(name, "0");
        else
            WriteString(name, "1");
    }

    public void WriteDateTime(string name, double value)
    {
        WriteFloat(name, value);
    }

    public static void WriteFloat(string name, double value)
    {
        WriteString(name, SysUtils.FloatToStr(value));
    }

    public static void WriteInteger(string name, int value)
    {
        WriteString(name, SysUtils.IntToStr(value));
    }

    public static void WriteString(string name, string value)
    {
    }
}

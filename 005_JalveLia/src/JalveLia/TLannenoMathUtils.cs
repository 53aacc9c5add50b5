/*
 * Parses text into ushort, int or double and returns false instead of throwing on bad input.
 * Integers use the invariant format. Doubles try the current culture first, then a comma-decimal
 * culture if the text holds a comma, then a dot-decimal culture if it holds a dot, so "1,5" and
 * "1.5" can both give 1.5.
 */
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace JalveLia.Math;

internal class TLannenoMathUtils
{
    /// <summary>
    /// Fixed cultures for the fallback double parses: en-US writes decimals with a dot, fr-FR with
    /// a comma.
    /// </summary>
    private static readonly CultureInfo fDotFormatSettings;
    private static readonly CultureInfo fCommaFormatSettings;

    static TLannenoMathUtils()
    {
        fDotFormatSettings = CultureInfo.CreateSpecificCulture("en-US");
        fCommaFormatSettings = CultureInfo.CreateSpecificCulture("fr-FR");
    }

    public static bool LannenoVal(string s, ref ushort V)
    {
        if (string.IsNullOrEmpty(s))
            return false;

        var lRes = ushort.TryParse(s, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out V);

        return lRes;
    }

    public static bool LannenoVal(string s, ref int V)
    {
        int dV;

        if (string.IsNullOrEmpty(s))
            return false;

        var lRes = int.TryParse(s, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out dV);

        V = dV;

        return lRes;
    }

    public static bool LannenoVal(string s, ref double V)
    {
        double dV;

        if (string.IsNullOrEmpty(s))
            return false;

        var lRes = double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out dV);
        if (!lRes && s.Contains(','))
            lRes = double.TryParse(s, NumberStyles.Any, fCommaFormatSettings, out dV);
        if (!lRes && s.Contains('.'))
            lRes = double.TryParse(s, NumberStyles.Any, fDotFormatSettings, out dV);

        // dV holds the result of the last parse tried, which is 0 when every try failed.
        V = dV;

        return lRes;
    }

    public static bool IsValidDouble(string s)
    {
        double d = 0;
        return TLannenoMathUtils.LannenoVal(s, ref d);
    }

    /// <summary>
    /// The upper bound is exclusive, so Random(10) gives 0 to 9. A fresh generator is made on each
    /// call.
    /// </summary>
    public static int Random(int x)
    {
        return new Random().Next(0, x);
    }

    /// <summary>
    /// Empty or unparseable text gives 0.
    /// </summary>
    public static double StrToFloat([NotNull] string s)
    {
        double d = 0;
        TLannenoMathUtils.LannenoVal(s, ref d);
        return d;
    }
}

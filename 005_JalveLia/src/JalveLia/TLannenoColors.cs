/*
 * Static helpers that convert System.Drawing.Color values to and from ARGB integers, "#rrggbb"
 * HTML strings and "$bbggrr" strings, build fully opaque named colors, and interpolate channels
 * linearly between two colors. Every color produced goes through EncodeColor, so alpha is always
 * 255.
 */
using System;
using System.Drawing;
using JalveLia.DotNetHelpers;
using JalveLia.Math;

namespace JalveLia.Colors
{
  public class TLannenoColors
  {
    /// <summary>
    /// Packs the channels as AARRGGBB; an alpha of 128 or more sets the sign bit, so an opaque
    /// color yields a negative int.
    /// </summary>
    public static int LannenoColorToARGB(Color c)
    {
      int v = (c.A << 24) |
              (c.R << 16) |
              (c.G << 8) |
              c.B;

      return v;
    }

    /// <summary>
    /// Alpha is dropped; each channel becomes two hex digits.
    /// </summary>
    public static string LannenoColorToHtmlColor(Color aColor)
    {
      return "#" +
          SysUtils.IntToHex(aColor.R, 2) +
          SysUtils.IntToHex(aColor.G, 2) +
          SysUtils.IntToHex(aColor.B, 2);
    }

    /// <summary>
    /// Writes blue, green, then red, the reverse of the HTML order; StringToLannenoColor reads this
    /// layout back.
    /// </summary>
    public static string LannenoColorToString(Color c)
    {
      byte r = 0, g = 0, b = 0;
      DecodeColor(c, ref r, ref g, ref b);
      return "$" +
          SysUtils.IntToHex(b, 2) +
          SysUtils.IntToHex(g, 2) +
          SysUtils.IntToHex(r, 2);
    }

    public static Color Black()
    {
      return EncodeColor(0, 0, 0);
    }

    public static Color Blue()
    {
      return EncodeColor(0, 0, 255);
    }

    public static void DecodeColor(Color color, ref byte r, ref byte g, ref byte b)
    {
      r = color.R;
      g = color.G;
      b = color.B;
    }

    public static Color EncodeColor(byte r, byte g, byte b)
    {
      Color wColor = Color.FromArgb(255, r, g, b);

      return wColor;
    }

    public static Color GetColorOnRamp(double x, Color c0, Color c1, double min = 0, double max = 1)
    {
      return GetColorOnRamp_(x, c0, c1, min, max);
    }

    /// <summary>
    /// The two tests force x into [min, max]. When max &lt;= min, both fire and x ends as max,
    /// which then maps to 1 unless min == max gives 0.5. Each channel moves from c0 toward c1 by
    /// the rounded fraction: x = 0.25 from black to white gives 255 * 0.25 = 63.75, rounded to 64.
    /// </summary>
    private static Color GetColorOnRamp_(double x, Color c0, Color c1, double min, double max)
    {
      byte r0 = 0, g0 = 0, b0 = 0;
      byte r1 = 0, g1 = 0, b1 = 0;

      if (x < min || max <= min || x > min && min > max) x = min;
      if (x > max || max <= min || x < max && min > max) x = max;

      if (min == max)
        x = 0.5;
      else
        x = (x - min) / (max - min);

      DecodeColor(c0, ref r0, ref g0, ref b0);
      DecodeColor(c1, ref r1, ref g1, ref b1);

      byte r = (byte)(r0 + Convert.ToInt32(System.Math.Round((r1 - r0) * x)));
      byte g = (byte)(g0 + Convert.ToInt32(System.Math.Round((g1 - g0) * x)));
      byte b = (byte)(b0 + Convert.ToInt32(System.Math.Round((b1 - b0) * x)));

      return EncodeColor(r, g, b);
    }

    public static Color Green()
    {
      return EncodeColor(0, 255, 0);
    }

    public static byte HexToByte(string s)
    {
      byte result = Convert.ToByte(s, 16);

      return result;
    }

    /// <summary>
    /// A leading '#' is optional and case is ignored. Three digits are doubled ("abc" becomes aa,
    /// bb, cc). Any length other than 3 or 6 gives black, and a non-hex digit throws
    /// FormatException.
    /// </summary>
    public static Color HtmlColorToLannenoColor(string aColor)
    {
      byte r, g, b;

      string s = aColor.Trim().ToLower();
      if (s.StartsWith("#")) s = s[1..];

      if (s.Length == 3)
      {
        r = HexToByte(s.Substring(0, 1) + s.Substring(0, 1));
        g = HexToByte(s.Substring(1, 1) + s.Substring(1, 1));
        b = HexToByte(s.Substring(2, 1) + s.Substring(2, 1));
      }
      else if (s.Length == 6)
      {
        r = HexToByte(s.Substring(0, 1) + s.Substring(1, 1));
        g = HexToByte(s.Substring(2, 1) + s.Substring(3, 1));
        b = HexToByte(s.Substring(4, 1) + s.Substring(5, 1));
      }
      else
      {
        r = 0x00;
        g = 0x00;
        b = 0x00;
      }

      return EncodeColor(r, g, b);
    }

    public static Color LightBlue()
    {
      return EncodeColor(0xc0, 0xc0, 0xff);
    }

    public static Color Orange()
    {
      return EncodeColor(0xff, 0x80, 0x00);
    }

    /// <summary>
    /// Fills the whole array in place with c0 first, c1 last and evenly spaced steps between them;
    /// a null or empty array is left untouched. With a single element the second assignment
    /// overwrites it with c1.
    /// </summary>
    public static void RampColors(Color c0, Color c1, ref Color[] colors)
    {
      byte r0 = 0, g0 = 0, b0 = 0;
      byte r1 = 0, g1 = 0, b1 = 0;

      Color[] tmp = colors;
      int n = tmp is null ? 0 : tmp.Length;
      if (n < 1) return;

      DecodeColor(c0, ref r0, ref g0, ref b0);
      DecodeColor(c1, ref r1, ref g1, ref b1);

      colors[0] = c0;
      colors[n - 1] = c1;

      for (int i = 1, _ = n - 2; i <= _; i++)
      {
        // The step fraction is i/(n-1): for n = 5 the inner entries sit at 0.25, 0.5 and 0.75.
        double x = (double)i / (n - 1);
        byte r = (byte)(r0 + Convert.ToInt32(System.Math.Round((r1 - r0) * x)));
        byte g = (byte)(g0 + Convert.ToInt32(System.Math.Round((g1 - g0) * x)));
        byte b = (byte)(b0 + Convert.ToInt32(System.Math.Round((b1 - b0) * x)));
        colors[i] = EncodeColor(r, g, b);
      }
    }

    public static Color Red()
    {
      return EncodeColor(255, 0, 0);
    }

    public static int HexToInt(string hex)
    {
      int result = Convert.ToInt32(hex, 16);

      return result;
    }

    /// <summary>
    /// A "$" string of 7 or 9 characters is read from its end as red, green, then blue, so the two
    /// extra characters of the 9-character form are ignored. Other text is handed to LannenoVal,
    /// and black is returned when that call returns false.
    /// </summary>
    public static Color StringToLannenoColor(string s)
    {
      byte r, g, b;
      int t = 0;

      int n = s?.Length ?? 0;

      if (s.StartsWith("$") && (n == 7 || n == 9))
      {
        r = Convert.ToByte(HexToInt(s.Substring(n - 2, 2)));
        g = Convert.ToByte(HexToInt(s.Substring(n - 4, 2)));
        b = Convert.ToByte(HexToInt(s.Substring(n - 6, 2)));
      }
      else if (TLannenoMathUtils.LannenoVal(s, ref t) == false)
      {
        r = 0x00;
        g = 0x00;
        b = 0x00;
      }
      else
      {
        // The low byte of the parsed integer is red, the next byte green, and the third byte blue.
        r = (byte)((t) & 0xff);
        g = (byte)((t >> 8) & 0xff);
        b = (byte)((t >> 16) & 0xff);
      }

      return EncodeColor(r, g, b);
    }

    public static Color White()
    {
      return EncodeColor(255, 255, 255);
    }

    public static Color Yellow()
    {
      return EncodeColor(255, 255, 0);
    }
  }
}

/*
 * Implements Delphi runtime routines on .NET for ported code. Dates are OLE automation doubles, so
 * 0 is 1899-12-30 at midnight and 1.5 is 1899-12-31 at noon. Most methods wrap one .NET call;
 * Format and StringReplace carry their own logic. Display conversions use the current culture,
 * while IntToStr and StrToInt use the invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace JalveLia.DotNetHelpers
{
    /// <summary>
    /// Delphi-style run-time helpers. Dates are doubles (days since 1899-12-30, as OLE automation dates).
    /// </summary>
    public static class SysUtils
    {
        public enum TReplaceFlags
        {
            rfReplaceAll = 1,
            rfIgnoreCase = 2
        }

        public static string ChangeFileExt(string fileName, string extension)
        {
            // An empty or null extension is passed as null, which removes the existing extension
            // together with its dot.
            return Path.ChangeExtension(fileName, string.IsNullOrEmpty(extension) ? null : extension);
        }

        public static string DateTimeToStr(double dateTime)
        {
            return DateTime.FromOADate(dateTime).ToString(CultureInfo.CurrentCulture);
        }

        public static void DateTimeToString(ref string result, string format, double dateTime)
        {
            result = DateTime.FromOADate(dateTime).ToString(format, CultureInfo.CurrentCulture);
        }

        public static string DateToStr(double dateTime)
        {
            return DateTime.FromOADate(dateTime).ToShortDateString();
        }

        public static bool DirectoryExists(string directory)
        {
            return Directory.Exists(directory);
        }

        public static string ExpandUNCFileName(string fileName)
        {
            return Path.GetFullPath(fileName);
        }

        public static string ExtractFileExt(string fileName)
        {
            return Path.GetExtension(fileName);
        }

        public static string ExtractFileName(string fileName)
        {
            return Path.GetFileName(fileName);
        }

        public static string ExtractFilePath(string fileName)
        {
            // Splits at the last backslash, slash or colon and keeps that delimiter:
            // "C:\dir\file.txt" gives "C:\dir\", "C:file" gives "C:", and a name with no delimiter
            // gives "".
            int i = fileName.LastIndexOfAny(new[] { '\\', '/', ':' });
            return i < 0 ? "" : fileName.Substring(0, i + 1);
        }

        /// <summary>
        /// Delphi Format: each %[width][.precision]d|e|f|g|n|m|s|x takes the next argument; %% is a percent sign.
        /// </summary>
        public static string Format(string format, double[] args)
        {
            // The argument index is shared across all matches, so each specifier consumes the next
            // argument, and any beyond the end of args read as 0. Regex groups: 1 is the
            // left-justify minus, 2 the width, 3 the precision, 4 the kind.
            int next = 0;
            return Regex.Replace(format ?? "", @"%(-?)(\d*)(?:\.(\d+))?([defgnmsx%])", m =>
            {
                // Only lowercase kinds match the pattern. A "%%" match returns "%" without using
                // an argument.
                char kind = char.ToLowerInvariant(m.Groups[4].Value[0]);
                if (kind == '%')
                    return "%";
                double x = next < args.Length ? args[next++] : 0;
                string prec = m.Groups[3].Value;
                // For example, Format("%5.1f|%-4d|%%", {3.14159, 7}) gives "  3.1|7   |%". 'd'
                // rounds with Math.Round, which rounds halves to even (2.5 gives "2"). 'e'
                // defaults to 15 digits and 'f' and 'n' to 2. 's' and 'g' use the default double
                // text.
                string s = kind switch
                {
                    'd' => System.Math.Round(x).ToString("F0", CultureInfo.CurrentCulture),
                    'x' => ((long)System.Math.Round(x)).ToString("X", CultureInfo.CurrentCulture),
                    'e' => x.ToString("E" + (prec.Length > 0 ? prec : "15"), CultureInfo.CurrentCulture),
                    'f' => x.ToString("F" + (prec.Length > 0 ? prec : "2"), CultureInfo.CurrentCulture),
                    'n' => x.ToString("N" + (prec.Length > 0 ? prec : "2"), CultureInfo.CurrentCulture),
                    'm' => x.ToString("C" + prec, CultureInfo.CurrentCulture),
                    _ => x.ToString(CultureInfo.CurrentCulture)
                };
                int width = m.Groups[2].Value.Length > 0 ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                // Width is a minimum: longer text is never cut. A leading minus pads on the right.
                return m.Groups[1].Value == "-" ? s.PadRight(width) : s.PadLeft(width);
            });
        }

        public static bool FileExists(string fileName)
        {
            return System.IO.File.Exists(fileName);
        }

        public static string FloatToStr(double value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        public static bool ForceDirectories(string directory)
        {
            // Creates every missing parent directory, and succeeds if the directory already
            // exists.
            return Directory.CreateDirectory(directory).Exists;
        }

        public static string GetEnvironmentVariable(string name)
        {
            // A variable that is not set gives "" instead of null.
            return Environment.GetEnvironmentVariable(name) ?? "";
        }

        public static string IncludeTrailingPathDelimiter(string path)
        {
            // Only Path.DirectorySeparatorChar counts, so on Windows a path ending in "/" gets a
            // backslash added.
            return path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
        }

        public static string IntToHex(int value, int digits)
        {
            // digits is a minimum width with leading zeros: IntToHex(255, 4) gives "00FF", and -1
            // gives "FFFFFFFF".
            return value.ToString("X" + digits);
        }

        public static string IntToStr(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static double Now()
        {
            return DateTime.Now.ToOADate();
        }

        public static bool SameText(string s1, string s2)
        {
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        public static double StrToFloatDef(string s, double defaultValue)
        {
            // Parses with the current culture, so under a comma-decimal culture "1,5" is 1.5. Text
            // that does not parse yields defaultValue.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double x) ? x : defaultValue;
        }

        public static int StrToInt(string s)
        {
            // Surrounding whitespace is trimmed and the invariant culture is used. Any other text
            // that is not a number throws.
            return int.Parse(s.Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces the first occurrence of oldPattern, or all of them when flags holds rfReplaceAll (1); rfIgnoreCase (2) ignores case.
        /// </summary>
        public static string StringReplace(string s, string oldPattern, string newPattern, int flags)
        {
            // An empty source or an empty pattern returns s unchanged.
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(oldPattern))
                return s;

            // Flag bits: StringReplace("aAa", "a", "b", 2) gives "bAa" (first match only, case
            // ignored), and flags 3 gives "bbb".
            StringComparison cmp = (flags & (int)TReplaceFlags.rfIgnoreCase) != 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if ((flags & (int)TReplaceFlags.rfReplaceAll) != 0)
                return s.Replace(oldPattern, newPattern, cmp);

            int i = s.IndexOf(oldPattern, cmp);
            return i < 0 ? s : s.Substring(0, i) + newPattern + s.Substring(i + oldPattern.Length);
        }
    }

    /// <summary>
    /// Delphi-style date helpers; dates are doubles.
    /// </summary>
    public static class DateUtils
    {
        /// <summary>
        /// Each component is narrowed to ushort; all fit, since the largest is the year.
        /// </summary>
        public static void DecodeDateTime(double value, out ushort year, out ushort month, out ushort day, out ushort hour, out ushort minute, out ushort second, out ushort milliSecond)
        {
            DateTime d = DateTime.FromOADate(value);
            year = (ushort)d.Year;
            month = (ushort)d.Month;
            day = (ushort)d.Day;
            hour = (ushort)d.Hour;
            minute = (ushort)d.Minute;
            second = (ushort)d.Second;
            milliSecond = (ushort)d.Millisecond;
        }

        public static double EncodeDateTime(ushort year, ushort month, ushort day, ushort hour, ushort minute, ushort second, ushort milliSecond)
        {
            // Out-of-range components make the DateTime constructor throw.
            return new DateTime(year, month, day, hour, minute, second, milliSecond).ToOADate();
        }

        public static double Today()
        {
            // Today's date at midnight, so the fraction is 0.
            return DateTime.Today.ToOADate();
        }
    }
}

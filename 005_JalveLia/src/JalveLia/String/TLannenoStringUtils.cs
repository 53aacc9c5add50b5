/*
 * Static string helpers cover number formatting (significant digits, binary fractions, feet and
 * inches), escaping and HTML encoding, substring search, separator tokenizing, key=value parsing,
 * hex conversion and some text-file round trips through SortedDictionary helpers from
 * JalveLia.Lists. Most methods stand alone. ParseVersionString builds on Tokenize, and
 * SplitKeyValuePair and StripKeyValueQuotes build on StripQuotes. Tokenize2 relies on
 * NextSeparator to skip a separator inside a quoted span. Public methods with default arguments
 * forward to private underscore variants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using JalveLia.DotNetHelpers;
using JalveLia.FileStream;
using JalveLia.Lists;
using JalveLia.Math;

namespace JalveLia.String {
	public static class	TLannenoStringUtils {

		public static string LannenoStr(double x, int significantDigits = 3) {
			return LannenoStr_(x, significantDigits);
		}
		private static string LannenoStr_(double x, int significantDigits) {
			if (x == 0.0) { return "0"; }

			// p is ceil(log10|x|), so magnitudes above 1e-5 and up to 1e6 take the fixed-point
			// branch. Example x=1234.5678: p=4 and x rounds to 1234.568, which is not whole, so
			// d=4-3=1 and the result is "1234.6". Example x=0.01234: p=-1 and x rounds to 0.012,
			// so d=1+3=4 and the result is "0.0120".
			var p = Convert.ToInt32(System.Math.Ceiling(System.Math.Log10(System.Math.Abs(x))));
			string result;
			if (p is <= 6 and >= -4) {
				x = System.Math.Round(x, significantDigits);
				int d;
				// ReSharper disable once CompareOfFloatsByEqualityOperator
				if (System.Math.Round(x) != x){
					d = p <= 0 ? -p + significantDigits : p - significantDigits;
					if (d < 0) { d = 0; }
				} else { d = 0; }
				result = x.ToString("F"+d.ToString());
			}else {
				// Other magnitudes use a custom format of "0." followed by significantDigits '#'
				// characters and "e". A significantDigits above 32 makes Substring throw.
				result = x.ToString("0."+"################################".Substring(0, significantDigits)+"e");
			}
			return result;
		}

		public static string ConvertToBiDi(string s) {
			char		c;
			string		word = "";
			int			wlen, i, j;
			bool		breakChars;
			
			var len = s.Length;
			// sbResult starts as a copy of s and is filled from its right end leftwards. revIdx is
			// the next free slot, each break character takes one slot, and each collected word is
			// copied in its own order into the slots ending at revIdx.
			var revIdx = len - 1;
			var sbInput = new StringBuilder(s);
			var sbResult = new StringBuilder(s);
			for (i = 0; i < len; i ++) {
				c = sbInput[i];
				breakChars = (char.IsPunctuation(c) || char.IsSeparator(c)) && (word.Length == 0);

				if (!breakChars) {
					word += new string(c, 1);
					continue;
				}

				wlen = word.Length;
				if (wlen > 0) {
					// ReSharper disable once TooWideLocalVariableScope
					for (j = 0; j < wlen; j++) { sbResult[revIdx - wlen + j + 1] = word[j]; }
					revIdx -= wlen;
					word = "";
				}

				sbResult[revIdx] = c;
				revIdx --;
			}

			// A word still being collected when the input ends is flushed into the leftmost
			// remaining slots.
			wlen = word.Length;
			if (wlen <= 0) { return sbResult.ToString(); }

			for (j = 0; j < wlen; j++) { sbResult[revIdx - wlen + j + 1] = word[j]; }
			revIdx -= wlen;
			// ReSharper disable once RedundantAssignment
			word = "";

			return sbResult.ToString();
		}

		public static string DecimalToFractionStr(double x, int maxDenominator = 64) {
			return DecimalToFractionStr_(x, maxDenominator);
		}
		private static string DecimalToFractionStr_(double x, int maxDenominator) {
			string result = null;

			// Values below 1 are raised to 1 so that the divisions below never divide by zero.
			if (maxDenominator < 1) { maxDenominator = 1; }

			var negative = x < 0.0;
			var ax = System.Math.Abs(x);

			var p = System.Math.Floor(ax);
			var f = ax - p;

			// f is first snapped to the nearest multiple of 1/maxDenominator. The loop then looks
			// for the smallest power-of-two denominator d that represents f exactly, stopping once
			// d reaches or passes maxDenominator. Example x=-2.3 with 64: p=2 and f=0.3 snaps to
			// 19/64; no smaller power of two fits, so d=64, n=19 and the result is "-2 19/64".
			f = System.Math.Round(f * maxDenominator) / maxDenominator;

			var d = 1;
			while (d < maxDenominator) {
				// ReSharper disable once CompareOfFloatsByEqualityOperator
				if (System.Math.Round(f * d) / d == f) { break;}
				d *= 2;
			}

			var n = Convert.ToInt32(System.Math.Round(f * d));
			if (negative) { result = "-"; }
			// With no whole part the result is just the fraction. When the fraction rounds to
			// nothing the result is "0", and the '-' set above is dropped.
			if (p <= 0) {
				result = n <= 0 ? "0" : result + n + "/" + d;
			} else {
				result += p;
				if (n > 0) { result = result + " " + n + "/" + d; }
			}
			return result;
		}

		public static string DimStr(double x, int rounding) {

			string	sFraction = null;
			var inches	= 0;
			// rounding chooses how x, in inches, becomes whole inches: -1 floors, 0 rounds to
			// nearest, 1 takes the ceiling, and 2 floors and keeps the remainder as the nearest
			// quarter. Any other value leaves inches at 0 and sFraction null.
			switch (rounding) {
				case -1:
					inches = Convert.ToInt32(System.Math.Floor(x));
					break;
				case 0:
					inches = Convert.ToInt32(System.Math.Round(x));
					break;
				case 1:
					inches = Convert.ToInt32(System.Math.Ceiling(x));
					break;
				case 2: {
					inches = Convert.ToInt32(System.Math.Floor(x));
					// Example x=27.8: inches=27 and fraction=round(3.2)=3, giving "¾". A remainder
					// that rounds to four quarters, as for 27.9, carries into the next whole inch.
					var fraction = Convert.ToInt32(System.Math.Round((x - inches) * 4));
					switch (fraction) {
						case 0:
							sFraction = "";
							break;
						case 1:
							sFraction = "¼";
							break;
						case 2:
							sFraction = "½";
							break;
						case 3:
							sFraction = "¾";
							break;
						case 4:
							sFraction = "";
							inches += 1;
							break;
					}

					break;
				}
			}

			// Integer division and remainder split the total into feet and an inch count under 12,
			// so 27 inches becomes feet 2 and inches 3.
			var feet = inches / 12;
			inches %= 12;
			return SysUtils.IntToStr(feet) + "\" " + SysUtils.IntToStr(inches) + sFraction + "\"";
		}

        public static string? FileToCommaText(string fn) {
            string? result = null;
            // Returns null when the file does not exist. Otherwise the loaded entries are joined
            // with commas by UnTokenize.
            if (!SysUtils.FileExists(fn)) { return result; }
            var sl = new SortedDictionary<string, object>();
            try {
	            sl.LoadFromFile(fn);
	            result = UnTokenize(sl, ",");
            }
            finally {
            	sl.Clear();
            }
            return result;
        }

        public static string FixSpecialChars(string inStr) {
	        var result = "";
	        if (inStr != null) {
		        // Tab, double quote, LF, CR and backslash each become a two-character backslash
		        // escape, and every other character is copied as is; a tab, for instance, becomes
		        // '\' followed by 't'. A null input gives an empty string.
		        for (var i = 0; i < inStr.Length; i++) {
			        string m;
			        var c = inStr[i];
			        if (c == '\t') { m = @"\t"; }
			        else if (c == '"') { m = @"\"""; }
			        else if (c == '"') { m = @"\"""; }
			        else if (c == '\n') { m = @"\n"; }
			        else if (c == '\r') { m = @"\r"; }
			        else { m = c == '\\' ? @"\\" : new string(c, 1); }

			        result += m;
		        }
	        }
	        return result;
        }

        public static int FullTextSearch(
            SortedDictionary<string, object>	itxtFile,
            SortedDictionary<string, object>	keywords,
            bool								doinOr) {
	                
			int weight = 0, score = 0;
			int lenint = keywords.Count - 1;
			int i = 0;
			while	(i <= lenint) {
				foreach (var kvp in itxtFile) {
					if (!TLannenoMathUtils.LannenoVal(kvp.Key, ref weight)) { weight = 0; }
					if (doinOr || weight != 0) {
						score += weight;
						i++;
						continue;
					}
					i = lenint + 1;
					score = 0;
					break;
				}
				while (i <= lenint) { i+=1; }
			}
			return score;
        }

        public static string GetTextFileContents(string fn) {
	        var result = "";
	        var sl = new SortedDictionary<string, object>();
	        try {
		        sl.LoadFromFile(fn);
		        // Returns the value of the first entry after loading; First throws if the
		        // dictionary is still empty.
		        result = sl.First().Value.ToString();
		    }
		    finally {
		    	sl.Clear();
		    }
		    return result;
        }

		public static int HexToInt(string hex) {
			var result = 0;
			var l = hex?.Length ?? 0;
			if (l != 9) {
				var p = 1;
				// Digits are read from the right, and the place value p is multiplied by 16 at
				// each step. Letters map as c-'A'+10, so only uppercase A to F give 10 to 15.
				// Example "1F": 15*1 + 1*16 = 31. A null string gives 0.
				for (var i = l - 1; i >= 0; i--) {
					var c = hex[i];
					result = c is >= '0' and <= '9'
						? result + p * (c - '0')
						: result + p * (c - 'A' + 10);
					p *= 16;
				}
			}
			return result;
		}

		public static string HtmlDecode(string s) {
            var result =	SysUtils.StringReplace(s, "&#39;", "\"", 1);
            result =		SysUtils.StringReplace(result, "&quot;", "\"", 1);
            result =		SysUtils.StringReplace(result, "&gt;", ">", 1);
            result =		SysUtils.StringReplace(result, "&lt;", "<", 1);
            // &amp; is decoded last so that an escaped sequence such as "&amp;lt;" comes out as
            // "&lt;" rather than "<".
            return			SysUtils.StringReplace(result, "&amp;", "&", 1);
        }

        public static string HtmlEncode(string s, bool convertLFs = false) {
            return HtmlEncode_(s, convertLFs);
        }
        private static string HtmlEncode_(string s, bool convertLFs) {

        	var result = s;
        	// & is escaped first so that the '&' of entities added by the later replacements is
        	// not escaped again.
        	result = SysUtils.StringReplace(result, "&", "&amp;", 1);
            result = SysUtils.StringReplace(result, "<", "&lt;", 1);
            result = SysUtils.StringReplace(result, ">", "&gt;", 1);
            result = SysUtils.StringReplace(result, "\"", "&quot;", 1);
            result = SysUtils.StringReplace(result, "\"", "&#39;", 1);
            // CR is removed before LF is expanded, so a CRLF pair yields a single "<br />" break.
            if (convertLFs) { result = SysUtils.StringReplace(result, "\r", "", 1); }
            if (convertLFs) { result = SysUtils.StringReplace(result, "\n", "<br />\n", 1); }
            return result;
        }

		public static string HtmlPart(string s) {
			string result;
			// The search runs on a lowercased copy, so the tag matches in any case. The kept
			// prefix runs one character past "</html>", clamped to the string's end, and "" comes
			// back when there is no tag. PostHtmlPart cuts at the same point, so HtmlPart(s) +
			// PostHtmlPart(s) equals s.
			var p = s.ToLower().IndexOf("</html>", StringComparison.Ordinal);
			result = p <= -1 ? "" : s.Substring(0, System.Math.Min(p + "</html>".Length + 1, s.Length));
			return result;
		}
		public static string IntToHex(int n, int nChars) {

			char	c;
			var result = "";
			var	len = nChars - 1;
			// Exactly nChars uppercase digits are produced, lowest first, each prepended to the
			// result, so leading zeros pad and higher digits are cut. Example n=255, nChars=4
			// gives "00FF"; n=0x1234, nChars=2 gives "34"; nChars of 0 or less gives "".
			for (var i = 0	; i <= len; i++) {
				var	m = n % 16;
				c = (char)(m > 9 ? m - 10 + 'A' : m + '0');
				result = new string(c, 1) + result;
				n /= 16;
			}
			return result;
		}
		public static bool KeywordSearch(
			SortedDictionary<string, object>	kwdFile, 
			SortedDictionary<string, object>	keywords, 
			bool								doinOr) {
	                
			bool	result  = false;
			var lenInt	= keywords.Count - 1;
			var i		= 0;
			while (i <= lenInt) {
				foreach (var kvp in kwdFile) {
					result = kwdFile.ContainsKey(kvp.Key);
					if ((!result && doinOr) || (result && !doinOr)) {
						i+=1;
						continue;
					}
					break;
				}
				while (i <= lenInt) { i+=1; }
			}
			return result;
		}

		public static void ParseVersionString(string version, ref int revMajor, ref int revMinor, ref int revTrivial) {
            // All three outputs are zeroed first so that parts missing from the string stay 0,
            // e.g. "4.2" gives 4, 2, 0. Parts after the third are ignored.
            revMajor = 0;
            revMinor = 0;
            revTrivial = 0;
            var revisionNumbers = new List<string>();
            try {
	            var nRev = Tokenize(revisionNumbers, ".", version);
	            if (nRev <= 0) { return; }
	            TLannenoMathUtils.LannenoVal(revisionNumbers[0], ref revMajor);
	            if (nRev <= 1) { return; }
	            TLannenoMathUtils.LannenoVal(revisionNumbers[1], ref revMinor);
	            if (nRev <= 2) { return; }
	            TLannenoMathUtils.LannenoVal(revisionNumbers[2], ref revTrivial);
            }
            finally {
            	revisionNumbers.Clear();
            }
		}

		public static int PosEx(string subStr, string s, int startPos = 0) {
			return PosEx_(subStr, s, startPos);
		}
		public static int PosEx(char subStr, string s, int startPos = 0) {
			return PosEx_(subStr, s, startPos);
		}
		/// <summary>
		/// Returns the zero-based index of the first occurrence at or after startPos, or -1. sLen
		/// counts the possible start positions, so the inner compare never reads past s. Example:
		/// "ab" in "xxab" gives sLen=3 and a match at 2.
		/// </summary>
		private static int PosEx_(string subStr, string s, int startPos) {
			if (string.IsNullOrEmpty(subStr) || string.IsNullOrEmpty(s)) { return -1; }
			var len = subStr.Length;
			if (len < 1) { return -1; }
			var sLen = s.Length - len + 1;
			if (startPos > sLen) { return -1; }

			var c0 = subStr[0];
			// ReSharper disable once TooWideLocalVariableScope
			for	(var i = startPos; i < sLen; i++) {
				if (s[i] != c0) { continue; }
				var v = true;
				// ReSharper disable once TooWideLocalVariableScope
				for (var k = 1; k < len; k++) {
					v &= s[i+k] == subStr[k];
					if (v) { continue; }
					break;
				}
				if (v) { return i; }
			}
			return -1;
		}
		/// <summary>
		/// The char overload keeps the same contract. A startPos equal to s.Length returns -1
		/// through the empty loop.
		/// </summary>
		private static int PosEx_(char subStr, string s, int startPos) {
			if (string.IsNullOrEmpty(s)) { return -1; }
			var sLen = s.Length;
			if (startPos > sLen) { return -1; }

			// ReSharper disable once TooWideLocalVariableScope
			for	(var i = startPos; i < sLen; i++) {
				if (s[i] != subStr) { continue; }
				return i;
			}
			return -1;
		}

		public static string PostHtmlPart(string s) {
			string result;
			int p = s.ToLower().IndexOf("</html>", StringComparison.Ordinal);
			if (p > -1) {
				result = s[System.Math.Min(p + "</html>".Length + 1, s.Length)..];
			} else { result = s; }
			return result;
		}

		public static void SetTextFileContents(string fn, string s) {
			// The whole text is stored as a single entry, with s as both key and value, for
			// SaveToFile to write.
			var sl = new SortedDictionary<string, object> { { s, s } };
			// ReSharper disable once TooWideLocalVariableScope
			try {
				sl.SaveToFile(fn);
			} finally {
				sl.Clear();
			}
		}

		public static bool SplitKeyValuePair(string s, out string key, out string value, bool StripComments) {

			key = null;
			value = null;
			var result = true;

			var s0 = s;
			// With StripComments the line is cut at the first ';' and then at the first "//", even
			// when these sit inside quotes.
			if (StripComments) {
				if (s0.Contains(';')) { s0 = s0[..s0.IndexOf(";", StringComparison.Ordinal)]; }
				if (s0.Contains("//")) { s0 = s0[..s0.IndexOf("//", StringComparison.Ordinal)]; }
			}
			s0 = s0.Trim();

			if (!s0.Contains('=')) { return false; }
			// The split is at the first '=', so any later '=' stays in the value, and both sides
			// are trimmed and unquoted. Example 'name = "a=b" ; note' gives key name and value
			// a=b. There is no '=' in that case only when the outs stay null and false is
			// returned; an empty key also returns false.
			var i = s0.IndexOf("=", StringComparison.Ordinal);
			key = StripQuotes(s0[..i].Trim());
			value = StripQuotes(s0[(i+1)..].Trim());
			if ((key?.Length ?? 0) <= 0) { result = false; }
			return result;

		}

		public static string StripHtmlTags(string s) {
			var level = 0;
			var result = "";
			if (s != null) {
				// level counts '<' minus '>', so nested brackets are handled. Characters are kept
				// only at level 0, and the brackets themselves never are. Null gives "".
				for (var i = 0; i < s.Length; i++) {
					var c = s[i];
					switch (c) {
						case '<':
							level++; break;
						case '>':
							level--; break;
						default:
							if (level == 0) { result += new string(c, 1); }
							break;
					}
				}
			}
			return result;
		}

		public static string StripKeyValueQuotes(string s) {
			string result;
			if (!s.Contains('=')) {
				result = StripQuotes(s.Trim());
			} else {

				// Comments are not stripped here, and the pair is rebuilt with no spaces around
				// '=', e.g. 'a = "b"' becomes a=b.
				SplitKeyValuePair(s, out var name, out var val, false);
				result = name + "=" + val;
			}
			return result;
		}

		public static string StripQuotes(string s) {

			// Only one pair of enclosing double quotes is removed, after trimming. Strings shorter
			// than two characters come back trimmed and otherwise unchanged.
			var ss = s.Trim();
			var l = ss?.Length ?? 0;
			if (l < 2) { return ss; }
			if (ss.StartsWith("\"") && ss.EndsWith("\"") || ss.StartsWith("\"") && ss.EndsWith("\""))
				ss = ss.Substring(1, l - 2);
			return ss;
			
		}

		public static void TextToWordList(string s, List<string> list) {

			list.Clear();
			
			// Splits on whitespace and the listed punctuation, drops empty pieces and lowercases
			// the rest, e.g. "Hello, World!" gives hello and world.
			var wl = s.Split("\r\n\t !@#$%^&*()-_=+{}[]\\|:;\"<>,.?/~`“”‘’«»".ToCharArray());
			if (wl == null) { return; }
			foreach (var w0 in wl) {
				var w = w0.Trim();
				if ((w?.Length ?? 0) > 0) { list.Add(w.ToLower()); }
			}
		}
		/// <summary>
		/// Clears sl and adds each piece between separators. Empty pieces are kept and at least one
		/// entry is always added, so "1..3" with "." gives "1", "", "3", and "" gives one empty
		/// entry. The next piece starts one character after each match, so a longer separator
		/// leaves its other characters at the start of the following piece.
		/// </summary>
		public static int Tokenize(this List<string> sl, string separator, string s) {

			sl.Clear();
			var p = -1;
			do {
				var pn = s.IndexOf(separator, p + 1, StringComparison.Ordinal);
				if (pn <= -1) { sl.Add(s[(p + 1)..]); }
				else		  { sl.Add(s.Substring(p + 1, pn - p - 1)); }
				p = pn;
			} while (p >= 0);
			return sl.Count;
		}
		/// <summary>
		/// When a double quote comes before the first separator and has a closing quote, the search
		/// restarts after that closing quote, so a separator inside the quoted span is skipped.
		/// Example '"abc;123";"def;456"' with ";": the ';' at 4 lies between the quotes at 0 and 8,
		/// so 9 is returned.
		/// </summary>
		public static int NextSeparator(ref string ss, string separator) {
			int separatorLocation = ss.IndexOf(separator, StringComparison.Ordinal);
			// "abc;123";"def;456";"xyz;999"
			var s0Location = ss.IndexOf("\"", StringComparison.Ordinal);
			if (s0Location < separatorLocation) {
				var s1S0Location = ss.IndexOf("\"", s0Location+1, StringComparison.Ordinal);
				if (s1S0Location > s0Location) {
					separatorLocation = ss.IndexOf(separator, s1S0Location+1, StringComparison.Ordinal);
				}
			}
			return separatorLocation;
		}
		/// <summary>
		/// Quotes stay in the pieces, and one character is dropped after each separator. Unlike
		/// Tokenize, an empty string yields no entries. A trailing separator yields a final empty
		/// entry, e.g. "a;" gives "a" and "".
		/// </summary>
		public static int Tokenize2(this List<string> sl, string separator, string s)
		{
			string ss = s;
			sl.Clear();
			int p = NextSeparator(ref ss, separator);
			while (p > -1) {
				sl.Add(ss.Substring(0, p));
				ss = ss[(p + 1)..];
				p = NextSeparator(ref ss, separator);
			}
			if (sl.Count > 0 || (ss.Length!=0)) { sl.Add(ss); }
			return sl.Count;
		}
		public static string UnTokenize(SortedDictionary<string, object> sl, string separator) {

			string resultStr = null;
			// An empty sl leaves the result null.
			if (sl.Count > 0) { resultStr = sl.First().Key; }
			// ReSharper disable once TooWideLocalVariableScope
			int	i;
			// ReSharper disable once TooWideLocalVariableScope
			var L = sl.Count - 1;
			i = 1;
			while (i <= L) {
				foreach (var s in sl) { resultStr = resultStr + separator + s.Value; i+=1; }
			}
			return resultStr;
		}
		public static string URLDecode(string s) => HttpUtility.UrlDecode(s, Encoding.UTF8);

		public static string URLEncode(string s) => HttpUtility.UrlEncode(s, Encoding.UTF8);

		public static string Utf8StreamToString(Stream stream) {
			// The buffer is sized from stream.Length, so the stream must support Length. The bytes
			// are decoded as UTF-8.
			var len = stream.Length;

			var bytes = new byte[len];
			stream.Read(bytes, 0, (int)len);

			var str = Encoding.UTF8.GetString(bytes, 0, (int)len);
			
			return str;
		}

		public static void SaveAsUTF8(SortedDictionary<string, object> sl, string fn) {
			// FileMode.Create replaces any existing file. Each entry is written as a "key;value"
			// line in key order, and StreamWriter's default encoding is UTF-8.
			using var file = new System.IO.FileStream(fn, FileMode.Create); 
			using TextWriter writer = new StreamWriter(file);
			foreach (var kvp in sl) { writer.WriteLine($"{kvp.Key};{kvp.Value}"); }
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NetWeaver2.Engine
{
    /**
     *  class DLegacyStream
     *
     *  Tokenizer (and writer) of the NetWeaver 1 text script (.nw): a parenthesised keyword script,
     *  "(keyword arg arg (keyword ...) ...)", whose keywords are the NW_LegacyCodes.  Strings are quoted
     *  with double quotes (a doubled quote stands for one); ';' starts a comment to the end of the line.
     *  Keywords are the code names in lower case ("and", "curve") or, for the first codes, operator
     *  symbols ("+", "<=").  FindKeyWord() moves to the next "(keyword" and gives its code (_END for a
     *  ")", _BOGUS at the end); ReadMore() reads the next atom into ReadBuffer (empty at a parenthesis).
     */
    public class DLegacyStream
    {
        [ThreadStatic]
        public static DKnowledgeBase currKnowledgeBase;

        private readonly string fText = "";
        private readonly TextWriter fWriter;
        private int fPos;
        private int fDepth;

        public DLegacyStream(string text)
        {
            fText = text ?? "";
            LineNumber = 1;
        }

        public DLegacyStream(TextWriter writer)
        {
            fWriter = writer;
        }

        public int FileVersion { get; set; }

        public int LineNumber { get; private set; }

        public string ReadBuffer { get; private set; } = "";

        /// <summary>
        /// Proxies read before the topics they name exist; reconciled at the end of the read.
        /// </summary>
        public List<DNode> Hangers { get; } = new List<DNode>();

        public long Size
        {
            get { return fText.Length; }
        }

        public long Position
        {
            get { return fPos; }
        }

        private void SkipBlanks()
        {
            while (fPos < fText.Length)
            {
                char c = fText[fPos];
                if (c == ';')
                {
                    while (fPos < fText.Length && fText[fPos] != '\n')
                        fPos++;
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (c == '\n')
                        LineNumber++;
                    fPos++;
                }
                else
                    return;
            }
        }

        /// <summary>
        /// The next character that is not blank, without consuming it ('\0' at the end).
        /// </summary>
        public char PeekChar()
        {
            SkipBlanks();
            return fPos < fText.Length ? fText[fPos] : '\0';
        }

        /// <summary>
        /// Moves past the next "(keyword" and returns its code; a ")" gives _END, the end of the text _BOGUS.
        /// Atoms met on the way are skipped.  Unbalanced parentheses and unknown keywords fail with the line number.
        /// </summary>
        public NW_LegacyCodes FindKeyWord()
        {
            while (true)
            {
                char c = PeekChar();
                if (c == '\0')
                {
                    if (fDepth > 0)
                        throw new FormatException("Unbalanced parentheses: ')' missing at the end, line " + LineNumber);
                    ReadBuffer = "";
                    return NW_LegacyCodes._BOGUS;
                }
                if (c == ')')
                {
                    if (fDepth == 0)
                        throw new FormatException("Unbalanced parentheses: ')' without '(' at line " + LineNumber);
                    fPos++;
                    fDepth--;
                    ReadBuffer = "";
                    return NW_LegacyCodes._END;
                }
                if (c == '(')
                {
                    fPos++;
                    fDepth++;
                    string word = ReadAtom(false);
                    NW_LegacyCodes code = KeyWordCode(word);
                    if (code == NW_LegacyCodes._BOGUS)
                        throw new FormatException("Unknown keyword '" + word + "' at line " + LineNumber);
                    ReadMore();
                    return code;
                }
                ReadAtom(true);
            }
        }

        private static readonly string[] fSymbols = { "<>", "*", "+", "-", "/", "<", "<=", "=", "==", ">", ">=" };
        private static readonly NW_LegacyCodes[] fSymbolCodes =
        {
            NW_LegacyCodes._NEQ, NW_LegacyCodes._MULT, NW_LegacyCodes._ADD, NW_LegacyCodes._SUB, NW_LegacyCodes._DIV,
            NW_LegacyCodes._LT, NW_LegacyCodes._LE, NW_LegacyCodes._EQ, NW_LegacyCodes._EQQ, NW_LegacyCodes._GT, NW_LegacyCodes._GE
        };

        /// <summary>
        /// The code of a keyword (a word or an operator symbol); _BOGUS when there is none.
        /// </summary>
        public static NW_LegacyCodes KeyWordCode(string word)
        {
            int i = Array.IndexOf(fSymbols, word);
            if (i >= 0)
                return fSymbolCodes[i];
            if (word.Length > 0 && char.IsLetter(word[0]) && Enum.TryParse("_" + word.ToUpperInvariant(), out NW_LegacyCodes code)
                && code > NW_LegacyCodes._END && code < NW_LegacyCodes._ZFILLER1)
                return code;
            return NW_LegacyCodes._BOGUS;
        }

        /// <summary>
        /// The keyword written for a code.
        /// </summary>
        public static string KeyWord(NW_LegacyCodes code)
        {
            int i = Array.IndexOf(fSymbolCodes, code);
            return i >= 0 ? fSymbols[i] : code.ToString().Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Reads the next atom (word, number or quoted string) into ReadBuffer; at a parenthesis it reads nothing.
        /// </summary>
        public void ReadMore()
        {
            char c = PeekChar();
            Quoted = c == '"';
            ReadBuffer = c == '(' || c == ')' || c == '\0' ? "" : ReadAtom(true);
        }

        /// <summary>
        /// True when the atom in ReadBuffer was a quoted string.
        /// </summary>
        public bool Quoted { get; private set; }

        private string ReadAtom(bool allowQuoted)
        {
            SkipBlanks();
            StringBuilder sb = new StringBuilder();
            if (allowQuoted && fPos < fText.Length && fText[fPos] == '"')
            {
                fPos++;
                while (true)
                {
                    if (fPos >= fText.Length)
                        throw new FormatException("Unterminated string at line " + LineNumber);
                    char q = fText[fPos++];
                    if (q == '"')
                    {
                        if (fPos < fText.Length && fText[fPos] == '"')
                            fPos++;
                        else
                            break;
                    }
                    if (q == '\n')
                        LineNumber++;
                    sb.Append(q);
                }
                return sb.ToString();
            }

            while (fPos < fText.Length && !char.IsWhiteSpace(fText[fPos]) && fText[fPos] != '(' && fText[fPos] != ')')
                sb.Append(fText[fPos++]);
            return sb.ToString();
        }

        /// <summary>
        /// Reads up to and including the ")" that closes the current item, skipping what is inside.
        /// </summary>
        public void SkipToEnd()
        {
            int depth = 0;
            while (true)
            {
                if (FindKeyWord() != NW_LegacyCodes._END)
                    depth++;
                else if (depth-- == 0)
                    return;
            }
        }

        public void WriteString(string s)
        {
            fWriter.Write(s);
        }

        public void WriteEOL()
        {
            fWriter.WriteLine();
        }

        public static string Quote(string s)
        {
            return "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}

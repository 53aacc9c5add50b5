/*
 * Static helpers that build Prolog-style text by plain concatenation: backquoted strings,
 * single-quoted atoms, bracketed lists and functor terms, all built on arglist.
 */
using System.Collections.Generic;

namespace EmdsForArcGisPro3.Engines
{
    public static class prolog
    {
        public static string str(string p) { return "`" + p + "`"; }

        public static string atom(string p) { return "'" + p + "'"; }

        public static string lst(string p) { return "[" + p + "]"; }

        public static string lst(List<string> args) { return lst(arglist(args)); }

        /// <summary>
        /// Joins with ", ", so {"a","b","c"} gives "a, b, c". An empty list throws because args[0]
        /// is read first.
        /// </summary>
        public static string arglist(List<string> args)
        {
            string r = args[0];
            for (int i = 1; i < args.Count; i++)
                r += ", " + args[i];
            return r;
        }

        public static string term(string functor, List<string> args)
        {
            return functor + "(" + arglist(args) + ")";
        }
    }
}

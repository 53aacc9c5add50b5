/*
 * Computes the Levenshtein edit distance, the least number of single-character inserts, deletes
 * and substitutions that turn one string into another, by filling a full dynamic-programming
 * table. MinOfThree picks the cheapest step for each cell. TLannenoLevenshteinDistanceResults
 * pairs a distance with a match ratio.
 */
using System;
using System.Collections.Generic;
using JalveLia.DotNetHelpers;

namespace JalveLia.String {

	internal class TLevenshteinDistance {

		/// <summary>
		/// A null string counts as empty, so the distance is then the other string's length. d[i,
		/// j] holds the distance between the first i characters of sBase and the first j characters
		/// of sTest. The comparison is case-sensitive; e.g. "kitten" and "sitting" give 3.
		/// </summary>
		public static int LevenshteinDistance(string sBase, string sTest) {
			int lenBase = sBase?.Length ?? 0;
			int lenTest = sTest?.Length ?? 0;
			if (lenBase == 0) { return lenTest; }
			if (lenTest == 0) { return lenBase; }
			var d = new int[lenBase + 1, lenTest + 1];
			// Row 0 and column 0 hold the cost of deleting or inserting every character up to that
			// point.
			for (int i = 0, iEnd = lenBase; i <= iEnd; i++)  { d[i, 0] = i; }
			for (int j = 0, jEnd = lenTest; j <= jEnd; j++)  { d[0, j] = j; }
			for (int i = 1, iEnd = lenBase; i <= iEnd; i++) {
				for (int j = 1, jEnd = lenTest; j <= jEnd; j++) {
					var m = sBase[i - 1] == sTest[j - 1] ? 0 : 1;
					// The three candidates are a delete from sBase, an insert from sTest, and a
					// substitution, which costs nothing when the characters match.
					d[i, j] = MinOfThree(d[i - 1, j] + 1, d[i, j - 1] + 1, d[i - 1, j - 1] + m);
				}
			}
			return d[lenBase, lenTest];
		}

		/// <summary>
		/// Returns the smallest of the three values, preferring the earliest on ties.
		/// </summary>
		public static int MinOfThree(int i0, int i1, int i2) {
			var result = i0;
			if (i1	< result) { result = i1; }
			if (i2	< result) { result = i2; }
			return result;
		}
		#region Match String Lists
		public static void MatchStringLists(
			SortedDictionary<string, object>	matchtargets,
			SortedDictionary<string, object>	matchcandidates,
			SortedDictionary<string, object>	matches,
			double								matchRatioThreshold,
			bool								caseSensitive			= false) {
		}
		
		public static bool NextMatchStringList(
			int								nTargets,
			// ReSharper disable once UnusedParameter.Local
			SortedDictionary<string, object>	matchtargets,
			int								nCandidates,
			int[,]							lds,
			// ReSharper disable once UnusedParameter.Local
			SortedDictionary<string, object>	matchcandidates,
			// ReSharper disable once UnusedParameter.Local
			double							matchRatioThreshold, 
			ref int							cTarget, 
			ref int							cCandidate, 
			ref double						cMatchRatio) {
			
			return true;
		}
		#endregion
		#region Order String Lists
		public static void OrderStringList(
			string							matchtarget,
			SortedDictionary<string, object>	matchcandidates,
			SortedDictionary<string, object>	orderedcandidates,
			// ReSharper disable once UnusedParameter.Local
			double							matchRatioThreshold,
			// ReSharper disable once UnusedParameter.Local
			bool								caseSensitive			= false) {
		}

		public static bool NextMatchOrderedStringList(
			int								nCandidates,
			SortedDictionary<string, object>	matchcandidates,
			// ReSharper disable once UnusedParameter.Local
			SortedDictionary<string, object>	orderedcandidates,
			// ReSharper disable once UnusedParameter.Local
			int[]							lds,
			int								lenTarget,
			double							matchRatioThreshold, 
			ref int							cCandidate, 
			ref double						cMatchRatio) {

			return true;
		}
		#endregion
	}


	internal class TLannenoLevenshteinDistanceResults
	{
		public int LevenshteinDistance { get; set; }
		public double MatchRatio { get; set; }
	}
}

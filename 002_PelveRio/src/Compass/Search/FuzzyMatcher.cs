/*
 * Scores a lowercased query against a catalog action as an in-order subsequence. Match tries the
 * lowercased title first and adds 1000 on a hit. Failing that, it falls back to the search blob
 * with no bonus and returns title match positions only for title hits. Subseq scans left to right,
 * taking the earliest occurrence of each query character, and rewards consecutive runs, word
 * starts and short texts.
 */
using System;
using System.Collections.Generic;
using PelveRio.Compass.Catalog;

namespace PelveRio.Compass.Search
{
    /// <summary>
    /// Case-insensitive ordered subsequence matcher with boosts for word starts and runs.
    /// Title matches always rank above matches found only in the search blob.
    /// </summary>
    internal static class FuzzyMatcher
    {
        /// <summary>
        /// An empty query matches any non-null action with score 0 and null indices.
        /// </summary>
        public static bool Match(string queryLower, CompassAction a, out int score, out List<int> titleMatchIdx)
        {
            score = 0;
            titleMatchIdx = null;
            if (a == null) return false;
            if (string.IsNullOrEmpty(queryLower))
            {
                score = 0;
                return true;
            }

            int ts;
            List<int> tidx;
            if (Subseq(queryLower, a.TitleLower, out ts, out tidx))
            {
                score = ts + 1000;
                titleMatchIdx = tidx;
                return true;
            }

            int ss;
            List<int> unused;
            if (Subseq(queryLower, a.SearchBlob, out ss, out unused))
            {
                score = ss;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matching is exact character equality, so both strings must already share case. The
        /// greedy earliest match is not searched for a better alignment.
        /// </summary>
        private static bool Subseq(string q, string hay, out int score, out List<int> idx)
        {
            score = 0;
            idx = null;
            if (string.IsNullOrEmpty(q)) return true;
            if (string.IsNullOrEmpty(hay)) return false;

            var matches = new List<int>(q.Length);
            int qi = 0;
            // The value -2 keeps position 0 from counting as the continuation of a run.
            int lastMatchPos = -2;
            int runLen = 0;
            for (int i = 0; i < hay.Length && qi < q.Length; i++)
            {
                if (hay[i] != q[qi]) continue;
                matches.Add(i);

                int sc = 1;
                // For example, "ab" in "abc": 'a' at 0 scores 1+10=11, and 'b' at 1 continues the
                // run, scoring 1+3=4. The length bonus 12-(1/4)=12 gives 27 in total.
                if (i == lastMatchPos + 1) { runLen++; sc += runLen * 3; }
                else runLen = 0;

                // Word-start bonus: +10 at the text start and +7 after a non-alphanumeric
                // character.
                if (i == 0) sc += 10;
                else if (!IsAlnum(hay[i - 1])) sc += 7;

                score += sc;
                lastMatchPos = i;
                qi++;
            }
            // A partial match counts as no match.
            if (qi < q.Length) { score = 0; return false; }

            // The bonus drops by 1 for every 4 extra characters and floors at 0. For example, a
            // 2-character query in a 50-character text gets 12-12=0.
            score += Math.Max(0, 12 - (hay.Length - q.Length) / 4);
            idx = matches;
            return true;
        }

        /// <summary>
        /// Only ASCII letters and digits count, so an accented letter is treated as a word break.
        /// </summary>
        private static bool IsAlnum(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z');
        }
    }
}

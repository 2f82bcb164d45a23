using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using System;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Small shared helpers used by the parameter tools (list / set / image) so they all agree on
    /// how a parameter is named and how its value is formatted.
    /// </summary>
    internal static class ParamUtil
    {
        /// <summary>
        /// Rank an element's actual parameter names against an agent-supplied (possibly
        /// mis-cased or mis-transcribed) name, for the "Did you mean..." error — a bare
        /// "not found" leaves the agent to guess, burning rounds on re-listing names it made
        /// up. Closest first: the smallest Levenshtein distance (case-insensitive), then the
        /// longest shared prefix, keeping only genuinely close candidates (small distance or a
        /// shared prefix).
        /// </summary>
        public static System.Collections.Generic.List<string> RankSimilarNames(
            System.Collections.Generic.IEnumerable<string> candidates, string wanted, int max = 6)
        {
            // A null candidate set yields an empty list rather than throwing, so callers can
            // always render "Did you mean" with zero entries.
            if (candidates == null) return new System.Collections.Generic.List<string>();
            // Both sides are lower-cased before comparing, so "Mark" and "mark" have distance 0; a
            // null wanted name compares as empty.
            string w = (wanted ?? "").ToLowerInvariant();
            // Keeps a candidate if its distance is at most max(4, wanted length / 3) or it shares
            // at least 4 leading characters. For a 15-character name the distance limit is 5; for
            // a 6-character name it stays 4.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.ThenByDescending(
                        System.Linq.Enumerable.OrderBy(
                            System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Select(
                                    System.Linq.Enumerable.Distinct(
                                        System.Linq.Enumerable.Where(candidates, n => !string.IsNullOrEmpty(n)),
                                        System.StringComparer.Ordinal),
                                    // (name, edit distance, shared-prefix length)
                                    n => new { n, d = EditDistance(n.ToLowerInvariant(), w), pre = CommonPrefix(n.ToLowerInvariant(), w) }),
                                x => x.d <= System.Math.Max(4, w.Length / 3) || x.pre >= 4),
                            x => x.d),
                        x => x.pre),
                    max),
                x => x.n));
        }

        /// <summary>Adds the parameter names of the element and of its type to <paramref name="into"/>.</summary>
        public static void CollectParameterNames(Element el, Document doc, System.Collections.Generic.HashSet<string> into)
        {
            // Names accumulate into the caller's set, so repeated calls across elements build one
            // union without clearing it.
            if (el == null || into == null) return;
            AddNames(el, into);
            try
            {
                ElementId typeId = el.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    // The type lookup is skipped when doc is null; only the instance names are
                    // added then.
                    Element type = doc?.GetElement(typeId);
                    if (type != null) AddNames(type, into);
                }
            }
            catch { }
        }

        private static void AddNames(Element el, System.Collections.Generic.HashSet<string> into)
        {
            try
            {
                // Any failure while enumerating drops the remaining names of this element but
                // keeps those already added.
                foreach (Parameter p in el.Parameters)
                {
                    string name = p?.Definition?.Name;
                    if (!string.IsNullOrEmpty(name)) into.Add(name);
                }
            }
            catch { }
        }

        private static int CommonPrefix(string a, string b)
        {
            int n = System.Math.Min(a.Length, b.Length), i = 0;
            while (i < n && a[i] == b[i]) i++;
            return i;
        }

        public static int EditDistance(string a, string b)
        {
            // Either side empty means the distance is the other side's length, e.g. ("", "abc")
            // gives 3.
            if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
            if (string.IsNullOrEmpty(b)) return a.Length;
            // Two rolling rows replace the full matrix, so memory is proportional to b's length
            // only.
            int[] prev = new int[b.Length + 1], cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    cur[j] = System.Math.Min(System.Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }
                // After the swap prev holds the row just computed, which is why the result is read
                // from prev rather than cur.
                var t = prev; prev = cur; cur = t;
            }
            return prev[b.Length];
        }

        /// <summary>
        /// The element's parameter names, from BOTH its own parameters (instance) and its type's
        /// (type-level parameters live on the type and are inherited by the element). Distinct,
        /// sorted; pass writableOnly to restrict to settable ones.
        /// </summary>
        public static System.Collections.Generic.List<string> ListParameterNames(
            Element element, Document doc, bool writableOnly)
        {
            // The case-insensitive sorted set merges names that differ only in case; the first
            // spelling added (the instance one) is kept.
            var names = new System.Collections.Generic.SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (element == null) return System.Linq.Enumerable.ToList(names);

            // Instance parameters go in before type parameters, so an instance spelling wins over
            // a type spelling of the same name.
            CollectInto(element, writableOnly, names);
            try
            {
                ElementId typeId = element.GetTypeId();
                if (doc != null && typeId != null && typeId != ElementId.InvalidElementId)
                {
                    Element type = doc.GetElement(typeId);
                    if (type != null) CollectInto(type, writableOnly, names);
                }
            }
            catch { }

            return System.Linq.Enumerable.ToList(names);
        }

        private static void CollectInto(Element host, bool writableOnly, System.Collections.Generic.SortedSet<string> sink)
        {
            try
            {
                foreach (Parameter p in host.Parameters)
                {
                    // The per-parameter try lets one unreadable parameter be skipped without
                    // losing the rest.
                    try
                    {
                        if (writableOnly && p.IsReadOnly) continue;
                        string name = p.Definition?.Name;
                        if (!string.IsNullOrWhiteSpace(name)) sink.Add(name);
                    }
                    catch { }
                }
            }
            catch { }
        }


        /// <summary>Human-readable value of a parameter — formatted value when available, else raw.</summary>
        public static string ReadDisplayValue(Parameter p)
        {
            if (p == null) return null;
            // An empty formatted string falls through to the raw value rather than being returned.
            try { string s = p.AsValueString(); if (!string.IsNullOrEmpty(s)) return s; } catch { }
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString();
                    case StorageType.Integer: return p.AsInteger().ToString();
                    // Invariant culture with up to six decimals, so 2.5 prints as "2.5" on every
                    // locale and trailing zeros are dropped.
                    case StorageType.Double: return p.AsDouble().ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
                    case StorageType.ElementId: return IdUtil.ToLong(p.AsElementId()).ToString();
                }
            }
            catch { }
            // Reached for unsupported storage types or when reading throws.
            return null;
        }
    }
}

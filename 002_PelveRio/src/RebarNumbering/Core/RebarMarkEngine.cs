/*
 * Collects rebar in the chosen scope, builds a signature for each with RebarSignature.Build, and
 * records rebars with no signature or an empty coarse key as skipped. The remaining rebars are
 * sorted into a fixed order and placed into assignment buckets. In each bucket a rebar joins the
 * first group whose representative matches it by RebarSignature.SamePosition within the length
 * tolerance; otherwise it starts a new group. Each bucket's groups are then ordered, given marks
 * (either renumbered from the start or keeping existing marks and filling gaps) and turned into
 * one RebarMarkRow each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.RebarNumbering.Models;

namespace PelveRio.RebarNumbering.Core
{
    /// <summary>
    /// Rebar mark numbering: collects the rebars in scope, groups identical ones per assignment bucket
    /// and assigns one mark per group.
    /// </summary>
    public static class RebarMarkEngine
    {
        /// <summary>
        /// Returned by Scan. TotalRebarElements counts every collected rebar, including skipped
        /// ones, so it equals SkippedCount plus the number of rebars placed into groups.
        /// </summary>
        public class ScanResult
        {
            public int TotalRebarElements;
            public int GroupCount;
            public int BucketCount;   // distinct assignment buckets containing rebar
            public int SkippedCount;  // rebar with an unusable/degenerate signature
            public List<RebarMarkRow> Rows = new List<RebarMarkRow>();
            public List<long> SkippedIds = new List<long>();
        }

        /// <summary>
        /// Accumulates the rebars matched together in one bucket. Info and RepId come from the
        /// first rebar that created the group, and later matches are compared only against that
        /// Info. MinId starts at long.MaxValue so the first member always replaces it.
        /// </summary>
        private class Group
        {
            public RebarSignature.Info Info;
            public long RepId;
            public string Mark;
            public string Assignment;
            public int PositionCount;
            public int BarCount;
            public double TotalLengthMm;
            public long MinId = long.MaxValue;
            public List<long> ElementIds = new List<long>();
        }

        /// <summary>
        /// A rebar that passed the signature check, held so that all of them can be sorted before
        /// any grouping happens.
        /// </summary>
        private class Pending
        {
            public long Id;
            public RebarSignature.Info Info;
            public string Bucket;
        }

        /// <summary>Collect all normal rebars in scope, group by signature, assign stable marks in memory and build rows.</summary>
        public static ScanResult Scan(UIDocument uidoc, RebarNumberingOptions opt)
        {
            var res = new ScanResult();
            // Without a document the result is empty, with every count at zero.
            if (uidoc == null || uidoc.Document == null) return res;
            if (opt == null) opt = new RebarNumberingOptions();
            var doc = uidoc.Document;

            var all = CollectInScope(uidoc, opt.Scope);
            res.TotalRebarElements = all.Count;

            // A zero or negative tolerance falls back to 5 mm, the same value as the options
            // default.
            double tolMm = opt.LengthToleranceMm > 0 ? opt.LengthToleranceMm : 5.0;

            var buckets = new Dictionary<string, List<Group>>(StringComparer.Ordinal);
            var pending = new List<Pending>(all.Count);
            foreach (var rb in all)
            {
                var info = RebarSignature.Build(rb, doc, tolMm);
                if (info == null || string.IsNullOrEmpty(info.CoarseKey))
                {
                    res.SkippedCount++;
                    res.SkippedIds.Add(IdUtil.ToLong(rb.Id));
                    continue;
                }

                // With Basis None every rebar shares this one bucket. Otherwise the key is the
                // trimmed assignment text, and rebars without one share the empty-string bucket.
                string bucketKey = "Whole Project";
                if (opt.Basis != AssignmentBasis.None)
                    bucketKey = ReadAssignment(rb) ?? string.Empty;

                pending.Add(new Pending { Id = IdUtil.ToLong(rb.Id), Info = info, Bucket = bucketKey });
            }

            // Stable order independent of the collector order.
            pending.Sort((a, b) =>
            {
                // Sorting before grouping makes the shortest single length (then shortest min
                // length, then lowest id) the representative of each group. It also decides which
                // group a borderline rebar joins, because matching takes the first hit. Ids are
                // unique, so the order never depends on the collector.
                int c = a.Info.SingleLengthMm.CompareTo(b.Info.SingleLengthMm);
                if (c != 0) return c;
                c = a.Info.MinLengthMm.CompareTo(b.Info.MinLengthMm);
                if (c != 0) return c;
                return a.Id.CompareTo(b.Id);
            });

            foreach (var p in pending)
            {
                if (!buckets.TryGetValue(p.Bucket, out var groups))
                {
                    groups = new List<Group>();
                    buckets[p.Bucket] = groups;
                }

                Group grp = null;
                // Linear first-match search. A rebar is compared with each group's representative
                // only, not with every member already in the group.
                for (int k = 0; k < groups.Count; k++)
                {
                    if (RebarSignature.SamePosition(p.Info, groups[k].Info, tolMm))
                    {
                        grp = groups[k];
                        break;
                    }
                }
                if (grp == null)
                {
                    grp = new Group { Info = p.Info, RepId = p.Id, Assignment = p.Bucket };
                    groups.Add(grp);
                }

                grp.ElementIds.Add(p.Id);
                if (p.Id < grp.MinId) grp.MinId = p.Id;
                grp.PositionCount++;
                // A rebar reporting zero or a negative bar count still adds one bar. A set of 6
                // bars adds 6.
                grp.BarCount += p.Info.BarsPerElement <= 0 ? 1 : p.Info.BarsPerElement;
                grp.TotalLengthMm += p.Info.ElementTotalLengthMm;
            }

            res.BucketCount = buckets.Count;

            // Buckets are emitted in ordinal key order, so the empty-string bucket comes first
            // when present.
            foreach (var key in buckets.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                // ElementId order numbers groups by their lowest member id. The other order uses
                // diameter, then single length, then the signature text as an ordinal tie-break.
                var ordered = opt.Order == NumberingOrder.ElementId
                    ? buckets[key].OrderBy(g => g.MinId).ToList()
                    : buckets[key].OrderBy(g => g.Info.DiameterMm)
                                  .ThenBy(g => g.Info.SingleLengthMm)
                                  .ThenBy(g => g.Info.Signature, StringComparer.Ordinal)
                                  .ToList();

                // Numbering restarts at StartNumber for every bucket, so different buckets can
                // produce the same mark.
                AssignMarksForBucket(doc, ordered, opt);

                foreach (var g in ordered)
                {
                    // The "0.#" format gives "Ø12" for 12 and "Ø12.5" for 12.5. ElementIds is the
                    // group's own list, assigned by reference.
                    res.Rows.Add(new RebarMarkRow
                    {
                        Assignment = key,
                        Mark = g.Mark,
                        Diameter = g.Info.DiameterMm > 0 ? "Ø" + g.Info.DiameterMm.ToString("0.#", CultureInfo.InvariantCulture) : "—",
                        Shape = string.IsNullOrEmpty(g.Info.ShapeName) ? "—" : g.Info.ShapeName,
                        SingleLengthMm = g.Info.SingleLengthMm,
                        MinLengthMm = g.Info.MinLengthMm,
                        MaxLengthMm = g.Info.MaxLengthMm,
                        BarCount = g.BarCount,
                        PositionCount = g.PositionCount,
                        TotalLengthM = g.TotalLengthMm / 1000.0,
                        Signature = g.Info.Signature,
                        ElementIds = g.ElementIds
                    });
                    res.GroupCount++;
                }
            }

            return res;
        }

        /// <summary>Segment length rounding of the document's reinforcement settings in mm, 0 when unavailable.</summary>
        public static double GetRevitRoundingMm(Document doc)
        {
            try
            {
                // A raw value below 1.0 is treated as internal feet and converted, so 0.0164 ft
                // becomes about 5 mm. A value of 1.0 or more is taken as millimetres already.
                // Results outside 0.5–500 mm, and any exception, give 0.
                double raw = ReinforcementSettings.GetReinforcementSettings(doc).GetRebarRoundingManager().ApplicableSegmentLengthRounding;
                double mm = raw < 1.0 ? UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Millimeters) : raw;
                if (mm >= 0.5 && mm <= 500.0) return mm;
            }
            catch
            {
            }
            return 0.0;
        }

        public static List<Rebar> CollectInScope(UIDocument uidoc, RebarScope scope)
        {
            var doc = uidoc.Document;
            FilteredElementCollector collector;
            // The active view limits the result to rebar the view-scoped collector returns. With
            // no active view the list is empty.
            if (scope == RebarScope.ActiveView)
            {
                var view = uidoc.ActiveView;
                if (view == null) return new List<Rebar>();
                collector = new FilteredElementCollector(doc, view.Id);
            }
            else if (scope == RebarScope.CurrentSelection)
            {
                var ids = uidoc.Selection.GetElementIds();
                // An empty selection yields an empty list rather than falling through to the whole
                // document.
                if (ids == null || ids.Count == 0) return new List<Rebar>();
                collector = new FilteredElementCollector(doc, ids);
            }
            else
            {
                collector = new FilteredElementCollector(doc);
            }

            // Keeps only Rebar instances of the rebar category, which excludes element types and
            // other rebar classes.
            return collector.OfCategory(BuiltInCategory.OST_Rebar)
                            .OfClass(typeof(Rebar))
                            .WhereElementIsNotElementType()
                            .Cast<Rebar>()
                            .ToList();
        }

        /// <summary>
        /// Returns the trimmed text of the string parameter, so " A " and "A" land in the same
        /// bucket. A missing parameter, a non-string parameter, blank text or an exception all give
        /// the empty string.
        /// </summary>
        private static string ReadAssignment(Element rb)
        {
            try
            {
                var p = rb.LookupParameter("RN_RebarAssignment");
                if (p != null && p.StorageType == StorageType.String)
                {
                    var s = p.AsString();
                    return string.IsNullOrWhiteSpace(s) ? string.Empty : s.Trim();
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        private static void AssignMarksForBucket(Document doc, List<Group> groups, RebarNumberingOptions opt)
        {
            // A zero or negative increment becomes 1.
            int step = opt.Increment <= 0 ? 1 : opt.Increment;

            // The enum's default value renumbers every group. For example, StartNumber 1 with
            // Increment 2 gives 1, 3, 5 in the bucket's order.
            if (opt.Mode == default(NumberingMode))
            {
                int n = opt.StartNumber;
                foreach (var g in groups)
                {
                    g.Mark = BuildMark(doc, g, opt, n);
                    n += step;
                }
                return;
            }

            // Keep existing marks and fill the remaining groups with unused numbers.
            var used = new HashSet<int>();
            foreach (var g in groups)
            {
                // Only the representative's current mark is read, and a non-blank mark is kept
                // exactly as it is. Its last digit run is reserved whatever the prefix, so "B4"
                // reserves 4.
                g.Mark = ReadCurrentMark(doc, g.RepId, opt.Storage);
                if (!string.IsNullOrWhiteSpace(g.Mark) && TryExtractNumber(g.Mark, out int existing))
                    used.Add(existing);
            }

            int next = opt.StartNumber;
            foreach (var g in groups)
            {
                // Example: with marks "A2", "" and "", start 1 and step 1, the blank groups get 1
                // and then 3, because 2 is reserved. A reserved number that the step skips over
                // never blocks anything.
                if (!string.IsNullOrWhiteSpace(g.Mark)) continue;
                while (used.Contains(next)) next += step;
                g.Mark = BuildMark(doc, g, opt, next);
                used.Add(next);
                next += step;
            }
        }

        /// <summary>
        /// Example: Prefix "{Partition}-", MinDigits 3 and n 7 give the representative's Partition
        /// value followed by "-007". A null prefix or suffix adds nothing.
        /// </summary>
        private static string BuildMark(Document doc, Group g, RebarNumberingOptions opt, int n)
            => ResolveTokens(opt.Prefix, doc, g.RepId) + opt.FormatNumber(n) + ResolveTokens(opt.Suffix, doc, g.RepId);

        /// <summary>Replaces {ParameterName} tokens with the parameter values of the representative element.</summary>
        private static string ResolveTokens(string template, Document doc, long repId)
        {
            if (string.IsNullOrEmpty(template)) return string.Empty;
            // A template with no '{' is returned as is, without looking up the element.
            if (template.IndexOf('{') < 0) return template;

            Element elem = null;
            try
            {
                // If the lookup fails, elem stays null; every token then resolves to empty while
                // the literal text is kept.
                elem = doc.GetElement(IdUtil.FromLong(repId));
            }
            catch
            {
            }

            var sb = new StringBuilder(template.Length + 8);
            int i = 0;
            while (i < template.Length)
            {
                char ch = template[i];
                if (ch == '{')
                {
                    // The search starts after the '{', so a missing '}' makes the '{' and the rest
                    // of the template literal. "{}" resolves to an empty name and so to empty
                    // text. In "{a{b}" the name is "a{b".
                    int close = template.IndexOf('}', i + 1);
                    if (close > i)
                    {
                        string name = template.Substring(i + 1, close - i - 1).Trim();
                        sb.Append(ReadParamString(elem, name));
                        i = close + 1;
                        continue;
                    }
                }
                sb.Append(ch);
                i++;
            }
            return sb.ToString();
        }

        private static string ReadParamString(Element e, string name)
        {
            if (e == null || string.IsNullOrEmpty(name)) return string.Empty;
            try
            {
                var p = e.LookupParameter(name);
                if (p == null) return string.Empty;
                // Strings are returned raw and integers in invariant form. Doubles use the display
                // string, falling back to the raw internal value. Any other storage type uses the
                // display string or empty.
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.AsString() ?? string.Empty;
                    case StorageType.Integer:
                        return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.Double:
                        return p.AsValueString() ?? p.AsDouble().ToString(CultureInfo.InvariantCulture);
                    default:
                        return p.AsValueString() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ReadCurrentMark(Document doc, long repId, MarkStorage storage)
        {
            try
            {
                var elem = doc.GetElement(IdUtil.FromLong(repId));
                if (elem == null) return null;
                // The SharedParameter option reads "RN_RebarMark" by name; any other option reads
                // the built-in Mark. Null returns make the caller treat the group as unmarked and
                // give it a new number.
                var p = storage == MarkStorage.SharedParameter
                    ? elem.LookupParameter("RN_RebarMark")
                    : elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                return p != null && p.StorageType == StorageType.String ? p.AsString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Reads the last run of digits in a mark as its number.</summary>
        private static bool TryExtractNumber(string mark, out int value)
        {
            value = 0;
            if (string.IsNullOrEmpty(mark)) return false;

            int end = -1;
            int start = -1;
            // Scans from the end and stops at the first non-digit before the last digit run. So
            // "A12-3" gives 3, "B07x" gives 7, and "AB" gives false.
            for (int i = mark.Length - 1; i >= 0; i--)
            {
                if (char.IsDigit(mark[i]))
                {
                    if (end < 0) end = i;
                    start = i;
                }
                else if (end >= 0)
                {
                    break;
                }
            }
            if (end < 0) return false;

            // A digit run too long for int fails the parse, so that mark is kept but its number is
            // not reserved.
            return int.TryParse(mark.Substring(start, end - start + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}

/*
 * Turns a Revit rebar element into an Info record of comparable facts, and decides whether two
 * records describe the same bar position. Build reads type, diameter, hook types, lengths and
 * shape ids, fills missing lengths from the others, and composes CoarseKey from type, diameter and
 * sorted hooks, plus a Signature that adds the single length and any length range. SamePosition
 * compares two records within a millimetre tolerance. It uses the centerline segment lengths from
 * ReliableGeomSegs when both records have them, and otherwise the shape id set. Centerline curves
 * are read through reflection, and the method lookups are cached in static fields after the first
 * use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelveRio.Core.Utils;

namespace PelveRio.RebarNumbering.Core
{
    internal static class RebarSignature
    {

        #region Signature record / builder / 位置語義比對

        /// <summary>
        /// Lengths are in millimetres; the three length fields hold effective values after
        /// fallback, and GeomSegs is null when no sampled bar position gave a centerline in range.
        /// </summary>
        public class Info
        {
            public string   Signature;
            public string   CoarseKey;
            public string   ShapeKey;
            public long     Hook0;
            public long     Hook1;
            public double   DiameterMm;
            public string   ShapeName;

            public double   SingleLengthMm;
            public double   MinLengthMm;
            public double   MaxLengthMm;
            public double[] GeomSegs;

            public int      BarsPerElement;
            public double   ElementTotalLengthMm;
        }

        /// <summary>
        /// Slack added on both sides of the min-max length window when choosing which bar
        /// position's centerline to trust.
        /// </summary>
        private const double GeomBandMm = 600.0;
        private const int    GeomMaxSample = 12;

        /// <summary>
        /// Cached results of looking up the two GetCenterlineCurves overloads; either stays null
        /// when the loaded Rebar type has no public method with that parameter list.
        /// </summary>
        private static System.Reflection.MethodInfo _mi5;
        private static System.Reflection.MethodInfo _mi4;
        private static bool _miResolved;

        public static Info Build(Rebar rb, Document doc, double tolMm)
        {
            if (rb == null || doc == null) return null;
            // Any exception while reading the element makes Build return null rather than a
            // partial record.
            try
            {
                ElementId barTypeId = rb.GetTypeId();
                double diaMm = GetDiameterMm(doc, barTypeId);
                string shapeName = ResolveShapeNameSafe(rb, doc);

                // A hook read that throws becomes InvalidElementId before conversion, so a failed
                // end and an end without a hook give the same value.
                long h0 = IdUtil.ToLong(SafeGetHookTypeId(rb, 0));
                long h1 = IdUtil.ToLong(SafeGetHookTypeId(rb, 1));

                int    barsPerE = GetBarsPerElement(rb);
                double singleMm = GetSingleLengthMm(rb);
                double maxMm    = GetLenMm(rb, BuiltInParameter.REBAR_MAX_LENGTH);
                double minMm    = GetLenMm(rb, BuiltInParameter.REBAR_MIN_LENGTH);
                double totalMm  = GetLenMm(rb, BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH);

                // The effective single length prefers REBAR_ELEM_LENGTH, then total divided by bar
                // count, then max length; e.g. no single length and a total of 12000 mm over 4
                // bars gives 3000.
                double derivedSingle = (barsPerE > 0 && totalMm > 0) ? totalMm / barsPerE : 0;
                double effSingle     = (singleMm > 0) ? singleMm
                                       : (derivedSingle > 0 ? derivedSingle
                                       : (maxMm > 0 ? maxMm : 0));
                // A missing total is rebuilt from single length times bar count, e.g. 3000 × 4 =
                // 12000.
                if (totalMm <= 0) totalMm = effSingle * (barsPerE > 0 ? barsPerE : 1);
                // Missing min or max collapses to the effective single length, giving a zero-width
                // range.
                double effMin = (minMm > 0) ? minMm : effSingle;
                double effMax = (maxMm > 0) ? maxMm : effSingle;

                // Sorting the two hook ids makes the coarse key the same whichever end carries
                // which hook; e.g. hooks 5 and 0 give H0_5 either way round.
                long lo = Math.Min(h0, h1);
                long hi = Math.Max(h0, h1);

                // Diameter keeps up to two decimals in invariant format; e.g. type id 200,
                // diameter 16.0 and hooks 0 and 5 give T200|D16|H0_5.
                string coarse = "T" + IdUtil.ToLong(barTypeId).ToString()
                    + "|D" + diaMm.ToString("0.##", CultureInfo.InvariantCulture)
                    + "|H" + lo + "_" + hi;

                double[] geomSegs = ReliableGeomSegs(rb, effMin, effMax);
                string shapeKey = ShapeIdSet(rb);

                var sb = new StringBuilder(64);
                // Lengths are rounded to whole millimetres, and the range is appended only when
                // max exceeds min by more than 1 mm; e.g. single 3000, min 2800, max 3200 adds
                // |L3000[2800-3200].
                sb.Append(coarse).Append("|L").Append(effSingle.ToString("0", CultureInfo.InvariantCulture));
                if (effMax - effMin > 1.0)
                    sb.Append('[').Append(effMin.ToString("0", CultureInfo.InvariantCulture))
                      .Append('-').Append(effMax.ToString("0", CultureInfo.InvariantCulture)).Append(']');

                return new Info
                {
                    Signature = sb.ToString(),
                    CoarseKey = coarse,
                    ShapeKey = shapeKey,
                    Hook0 = h0, Hook1 = h1,
                    DiameterMm = diaMm,
                    ShapeName = shapeName,
                    SingleLengthMm = effSingle,
                    MinLengthMm = effMin, MaxLengthMm = effMax,
                    GeomSegs = geomSegs,
                    BarsPerElement = barsPerE,
                    ElementTotalLengthMm = totalMm,
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// 兩筋是否「同一位置的重複筋」。
        /// <para>這裡是 tolMm 真正生效的地方：長度須在 ±tolMm 內；鉤子
        /// <c>{min(h0,h1),max(h0,h1)}</c> 須相同。
        /// 折斷/彎筋 → 逐段比中心線長度，正著或反著對都成立（反著 = own[i] ≈ peer[n-1-i]）。</para>
        /// </summary>
        public static bool SamePosition(Info a, Info b, double tolMm)
        {
            if (a == null || b == null) return false;
            // A non-positive tolerance is replaced with 1 mm, so the comparisons never demand
            // exact floating-point equality.
            if (tolMm <= 0) tolMm = 1.0;

            // ① 編號基數（T|D|H）須相同
            if (!string.Equals(a.CoarseKey, b.CoarseKey, StringComparison.Ordinal)) return false;

            // ② 長度在 tol 內
            if (Math.Abs(a.MinLengthMm - b.MinLengthMm) > tolMm) return false;
            if (Math.Abs(a.MaxLengthMm - b.MaxLengthMm) > tolMm) return false;
            if (Math.Abs(a.SingleLengthMm - b.SingleLengthMm) > tolMm) return false;

            // ③ 鉤子：正著同 H0_H1 ，或方向顛倒時等於【反向自己那排】（兩端互換）。
            //    不再用「不分先後的集合」—— 那會讓互為顛倒的正著筋與反著筋被當重複筋。
            bool hooksFwd = (a.Hook0 == b.Hook0 && a.Hook1 == b.Hook1);
            bool hooksRev = (a.Hook0 == b.Hook1 && a.Hook1 == b.Hook0);
            if (!hooksFwd && !hooksRev) return false;

            // ④ 幾何
            if (a.GeomSegs == null || b.GeomSegs == null)
                return string.Equals(a.ShapeKey, b.ShapeKey, StringComparison.Ordinal);

            // 正著比正著、或 自己反著 比 反著（兩端互換）
            if (hooksFwd && GeomForward(a.GeomSegs, b.GeomSegs, tolMm)) return true;
            // Forward geometry is tried only when hooks match forward, and reversed geometry only
            // when they match reversed; a bar with the same hook at both ends passes both hook
            // tests and may match either way.
            if (hooksRev && GeomReversed(a.GeomSegs, b.GeomSegs, tolMm)) return true;
            return false;
        }

        // own[i] ≈ peer[i]（同向）
        private static bool GeomForward(double[] a, double[] b, double tolMm)
        {
            // Different segment counts never match; e.g. with tol 5, [1000, 300] against [1003,
            // 298] matches, while [1000, 300] against [300, 1000] fails here but passes
            // GeomReversed.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (Math.Abs(a[i] - b[i]) > tolMm) return false;
            return true;
        }

        // own[i] ≈ peer[n-1-i]（走線顛倒 = 反過來那排）
        private static bool GeomReversed(double[] a, double[] b, double tolMm)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (Math.Abs(a[i] - b[a.Length - 1 - i]) > tolMm) return false;
            return true;
        }

        #endregion

        #region Helpers

        private static double GetDiameterMm(Document doc, ElementId barTypeId)
        {
            var bt = doc.GetElement(barTypeId) as RebarBarType;
            // A missing bar type or a non-double diameter gives 0 mm, which then shows as D0 in
            // the coarse key.
            if (bt == null) return 0;
            Parameter p = bt.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
            if (p != null && p.StorageType == StorageType.Double)
                return ToMm(p.AsDouble());
            return 0;
        }

        private static string ShapeIdSet(Rebar rb)
        {
            try
            {
                IList<ElementId> ids = rb.GetAllRebarShapeIds();
                // Ids are sorted as strings and joined with '+', so the key does not depend on the
                // order Revit returns them; no ids or a failure give "0".
                if (ids == null || ids.Count == 0) return "0";
                var names = new SortedSet<string>(StringComparer.Ordinal);
                foreach (ElementId sid in ids) names.Add(IdUtil.ToLong(sid).ToString(CultureInfo.InvariantCulture));
                return string.Join("+", names);
            }
            catch { return "0"; }
        }

        private static string ResolveShapeNameSafe(Rebar rb, Document doc)
        {
            try
            {
                // The primary shape id is tried first; only if it yields no name are all the shape
                // ids of the set consulted.
                string n = ShapeNameOf(doc, rb.GetShapeId());
                if (n != null) return n;
            }
            catch { }
            try
            {
                IList<ElementId> ids = rb.GetAllRebarShapeIds();
                if (ids != null && ids.Count > 0)
                {
                    var set = new SortedSet<string>(StringComparer.Ordinal);
                    foreach (ElementId id in ids)
                    {
                        string nm = ShapeNameOf(doc, id);
                        if (!string.IsNullOrEmpty(nm)) set.Add(nm);
                    }
                    if (set.Count > 0)
                    {
                        string first = null;
                        foreach (string s in set) { first = s; break; }
                        // Names are sorted ordinally and the first is shown with a count of the
                        // rest; e.g. names A, B and C give "A +2".
                        return set.Count == 1 ? first : first + " +" + (set.Count - 1);
                    }
                }
            }
            catch { }
            return "—";
        }

        private static string ShapeNameOf(Document doc, ElementId shapeId)
        {
            if (shapeId == null || shapeId == ElementId.InvalidElementId) return null;
            var rs = doc.GetElement(shapeId) as RebarShape;
            if (rs == null) return null;
            // An empty name counts as no name, so the caller moves on to the next source.
            return string.IsNullOrEmpty(rs.Name) ? null : rs.Name;
        }

        private static ElementId SafeGetHookTypeId(Rebar rb, int end)
        {
            try { return rb.GetHookTypeId(end); }
            catch { return ElementId.InvalidElementId; }
        }

        private static double GetSingleLengthMm(Rebar rb)
        {
            Parameter p = rb.get_Parameter(BuiltInParameter.REBAR_ELEM_LENGTH);
            if (p != null && p.StorageType == StorageType.Double) return ToMm(p.AsDouble());
            return 0;
        }

        private static int GetBarsPerElement(Rebar rb)
        {
            Parameter p = rb.get_Parameter(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS);
            if (p != null && p.StorageType == StorageType.Integer)
            {
                int n = p.AsInteger();
                // A missing or non-positive count is treated as one bar, so Build can always
                // divide by the result.
                if (n > 0) return n;
            }
            return 1;
        }

        private static double[] ReliableGeomSegs(Rebar rb, double minMm, double maxMm)
        {
            // Bars in a set can differ in length, so positions are tried in order, up to
            // GeomMaxSample, and the first whose summed centerline length lies in the widened
            // window supplies the segments; e.g. min 2000 and max 2400 accept sums from 1400 to
            // 3000.
            int n = rb.NumberOfBarPositions;
            // A reported count below one still samples position 0.
            if (n < 1) n = 1;
            int stop = Math.Min(n, GeomMaxSample);
            double lo = minMm - GeomBandMm, hi = maxMm + GeomBandMm;
            for (int j = 0; j < stop; j++)
            {
                IList<Curve> single = GetCenterlineCurvesAt(rb, j);
                if (single == null || single.Count == 0) continue;
                double sum = 0;
                for (int k = 0; k < single.Count; k++) sum += ToMm(single[k].ApproximateLength);
                if (sum < lo || sum > hi) continue;
                double[] segs = new double[single.Count];
                for (int k = 0; k < single.Count; k++) segs[k] = ToMm(single[k].ApproximateLength);
                return segs;
            }
            return null;
        }

        private static IList<Curve> GetCenterlineCurvesAt(Rebar rb, int barIndex)
        {
            // Each lookup runs once and matches the exact parameter types; GetMethod returns null
            // when there is no such public overload.
            if (!_miResolved)
            {
                _mi5 = typeof(Rebar).GetMethod("GetCenterlineCurves",
                    new[] { typeof(bool), typeof(bool), typeof(bool),
                            typeof(MultiplanarOption), typeof(int) });
                _mi4 = typeof(Rebar).GetMethod("GetCenterlineCurves",
                    new[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
                _miResolved = true;
            }
            if (_mi5 != null)
            {
                try
                {
                    return (IList<Curve>)_mi5.Invoke(rb, new object[] { true, true, true,
                        MultiplanarOption.IncludeAllMultiplanarCurves, barIndex });
                }
                catch { }
            }
            // The four-bool overload takes no position argument, so it stands in only for position
            // 0; other positions get null when the five-argument call is missing or throws.
            if (barIndex == 0 && _mi4 != null)
            {
                try
                {
                    return (IList<Curve>)_mi4.Invoke(rb, new object[] { true, true, true, true });
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Revit stores lengths in internal feet; e.g. 1.0 converts to 304.8 mm.
        /// </summary>
        private static double ToMm(double internalFeet)
            => UnitUtils.ConvertFromInternalUnits(internalFeet, UnitTypeId.Millimeters);

        private static double GetLenMm(Rebar rb, BuiltInParameter bip)
        {
            Parameter p = rb.get_Parameter(bip);
            // A missing or non-double parameter gives 0, which Build treats as an absent length.
            if (p != null && p.StorageType == StorageType.Double) return ToMm(p.AsDouble());
            return 0;
        }

        #endregion
    }
}

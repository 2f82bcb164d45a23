/*
 * Aligns a chain of rebars to a fixed reference bar inside one Revit transaction. Each moving bar
 * is rotated parallel to the bar before it in the chain, slid onto that bar's axis, has its chosen
 * end snapped to that bar's chosen end, and is then pushed inward by the overlap length. The
 * overlap text is parsed first, either as millimetres or as a multiple of the reference bar
 * diameter, and all geometry comes from the longest straight centerline segment of each bar.
 * Results go back through OnAlignFinished as success with an "aligned|skipped" string, or failure
 * with a message.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Globalization;
using System.Reflection;

namespace PelveRio.Commands.Reinforcement
{
    public class RebarAlignHandler : IExternalEventHandler
    {
        private enum BarEnd { Start, End }

        private enum AlignEndOption { Auto, Start, End }

        public RebarAlignRequest Request { get; set; }
        public Action<bool, string> OnAlignFinished { get; set; }

        public string GetName() => "VELMETIX Tools — Rebar Align Handler";

        public void Execute(UIApplication app)
        {
            // A null request returns without invoking OnAlignFinished, so the caller gets no
            // result for that run.
            var req = Request; if (req == null) return;
            var doc = app.ActiveUIDocument.Document;
            try
            {
                // 1. Parse overlap
                if (!TryParseOverlapToFeet(req.OverlapText, doc, req.ReferenceBar, out double overlapFeet, out string parseError))
                {
                    OnAlignFinished?.Invoke(false, parseError); return;
                }

                var refEnd = req.RefBarEndIsStart ? BarEnd.Start : BarEnd.End;
                // MovingBarEndIndex is cast straight to the enum, so 0 means Auto, 1 Start and 2
                // End; any other number falls to the default case and uses the start.
                var alignOption = (AlignEndOption)req.MovingBarEndIndex;

                // 2. Chain movement loop
                int aligned = 0, skipped = 0;
                // prevBar starts as the reference bar and is replaced by each bar that gets
                // aligned, so each bar is measured against the one before it; a skipped bar never
                // becomes the reference, and the next bar uses the last aligned one.
                Rebar prevBar = req.ReferenceBar;

                // All moves share one transaction. A failed reference read rolls back every
                // earlier move, while a skip keeps whatever was already applied to that bar, such
                // as a rotation done before a failed re-read.
                using (var t = new Transaction(doc, "Rebar Overlap Align Chain"))
                {
                    t.Start();

                    foreach (var mBar in req.MovingBars)
                    {
                        // ── Validate Reference ──
                        if (!TryGetMainLine(prevBar, out Line refLine))
                        {
                            t.RollBack();
                            OnAlignFinished?.Invoke(false, $"Failed to read reference bar (ID: {GetIdValue(prevBar.Id)})."); return;
                        }

                        // ── Get Moving Line ──
                        if (!TryGetMainLine(mBar, out Line mLine))
                        {
                            // An unreadable moving bar is counted as skipped and left untouched.
                            skipped++; continue;
                        }

                        // ── 1) Rotate ──
                        XYZ dirRef = (refLine.GetEndPoint(1) - refLine.GetEndPoint(0)).Normalize();
                        XYZ dirMov = (mLine.GetEndPoint(1) - mLine.GetEndPoint(0)).Normalize();

                        // Compute the angle between the two lines (0 to 180 degrees)
                        double angleRad = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dirMov.DotProduct(dirRef))));

                        // Below 0.0001 rad the bar is treated as already pointing the same way as
                        // the reference and is not rotated.
                        if (angleRad > 0.0001)
                        {
                            // Rotation axis = cross product of the two lines
                            XYZ mMid = (mLine.GetEndPoint(0) + mLine.GetEndPoint(1)) * 0.5;
                            // Rotating by the angle about dirMov × dirRef turns dirMov onto
                            // dirRef, so the bar ends up pointing the same way as the reference,
                            // not just along the same line; the bounded axis spans 100 ft on each
                            // side of the bar midpoint.
                            XYZ axisVec = dirMov.CrossProduct(dirRef);
                            double axisLen = axisVec.GetLength();

                            // A near-zero cross product with a nonzero angle means the bars point
                            // in opposite directions, and the cross product gives no axis, so a
                            // perpendicular from AnyPerpendicular is used for a half turn.
                            if (axisLen > 1e-6)
                            {
                                axisVec = axisVec / axisLen;
                                Line axis = Line.CreateBound(mMid - axisVec * 100.0, mMid + axisVec * 100.0);
                                ElementTransformUtils.RotateElement(doc, mBar.Id, axis, angleRad);
                            }
                            else
                            {
                                // Opposite direction — rotate 180 degrees
                                XYZ perp = AnyPerpendicular(dirRef);
                                Line axis = Line.CreateBound(mMid - perp * 100.0, mMid + perp * 100.0);
                                ElementTransformUtils.RotateElement(doc, mBar.Id, axis, Math.PI);
                            }

                            // Re-read line after rotation
                            if (!TryGetMainLine(mBar, out mLine)) { skipped++; continue; }
                        }

                        // ── 2) Move to overlap axis ──
                        XYZ mMid2 = (mLine.GetEndPoint(0) + mLine.GetEndPoint(1)) * 0.5;
                        // The midpoint is projected onto the reference line extended past its
                        // ends, so the perpendicular move makes the two bars collinear.
                        XYZ onRef = ProjectPointOnLine(mMid2, refLine);
                        XYZ toAxis = onRef - mMid2;
                        if (toAxis.GetLength() > 1e-9)
                        {
                            ElementTransformUtils.MoveElement(doc, mBar.Id, toAxis);

                            // Read line again
                            if (!TryGetMainLine(mBar, out mLine)) { skipped++; continue; }
                        }

                        // ── 3) Pull along overlap ──
                        XYZ refStart = refLine.GetEndPoint(0);
                        XYZ refEndP = refLine.GetEndPoint(1);
                        XYZ refDir = (refEndP - refStart).Normalize();

                        // pullTarget points from the chosen reference end into the body of the
                        // reference bar: along refDir from the start, against it from the end.
                        XYZ refPoint;   // point on reference bar
                        XYZ pullTarget; // direction in which to pull
                        if (refEnd == BarEnd.Start)
                        {
                            refPoint = refStart;
                            pullTarget = refDir;
                        }
                        else
                        {
                            refPoint = refEndP;
                            pullTarget = -refDir;
                        }

                        // Both potential ends of the moving bar
                        XYZ mStart = mLine.GetEndPoint(0);
                        XYZ mEnd = mLine.GetEndPoint(1);

                        XYZ chosenEnd;
                        switch (alignOption)
                        {
                            // Auto compares distances after the bar has been made collinear; on a
                            // tie the start wins.
                            case AlignEndOption.Auto:
                                // Select the closer end first
                                chosenEnd = (mStart.DistanceTo(refPoint) <= mEnd.DistanceTo(refPoint)) ? mStart : mEnd;
                                break;
                            case AlignEndOption.Start:
                                chosenEnd = mStart;
                                break;
                            case AlignEndOption.End:
                                chosenEnd = mEnd;
                                break;
                            default:
                                chosenEnd = mStart;
                                break;
                        }

                        // First the chosen end lands exactly on refPoint, then the bar shifts
                        // overlapFeet toward the reference's interior. Example: with a reference
                        // from (0,0,0) to (10,0,0) ft, the Start end and 400 mm ≈ 1.312 ft, the
                        // chosen end goes to (0,0,0) and then to (1.312,0,0).
                        XYZ pullMove = refPoint - chosenEnd;
                        if (pullMove.GetLength() > 1e-9)
                            ElementTransformUtils.MoveElement(doc, mBar.Id, pullMove);

                        XYZ totalPull = pullTarget * overlapFeet;
                        if (totalPull.GetLength() > 1e-9)
                            ElementTransformUtils.MoveElement(doc, mBar.Id, totalPull);

                        aligned++;

                        // Move to next bar in the chain
                        prevBar = mBar;
                    }

                    t.Commit();
                }

                // The success text carries only the two counts, e.g. "3|1" for three aligned and
                // one skipped.
                OnAlignFinished?.Invoke(true, $"{aligned}|{skipped}");
            }
            catch (Exception ex)
            {
                // An exception from any step lands here with the transaction left uncommitted.
                OnAlignFinished?.Invoke(false, "Unexpected error: " + ex.Message);
            }
        }

        // ============================================================
        //  OVERLAP PARSER
        // ============================================================
        private static bool TryParseOverlapToFeet(string text, Document doc, Rebar refBar, out double feet, out string error)
        {
            // Accepts either "<n>d", a positive multiple of the reference bar diameter, or a
            // positive number of millimetres with an optional "mm". Numbers use the invariant
            // culture, so the decimal mark must be a dot, and the output is in Revit internal
            // feet.
            feet = 0; error = null;
            if (string.IsNullOrWhiteSpace(text)) { error = "Please enter an overlap value."; return false; }

            // Lowercasing lets "50D" and "400MM" match as well.
            string t = text.Trim().ToLowerInvariant();

            // "50d" pattern
            if (t.EndsWith("d"))
            {
                var numStr = t.Substring(0, t.Length - 1).Trim();
                if (!double.TryParse(numStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double mult) || mult <= 0)
                { error = "Invalid 'd' format. Example: 50d"; return false; }

                double dia = GetBarDiameterFeet(doc, refBar);
                if (dia <= 0) { error = "Could not read reference rebar diameter."; return false; }

                // Example: "50d" with a diameter of 0.05 ft gives 2.5 ft.
                feet = dia * mult;
                return true;
            }

            // Pure number → mm
            t = t.Replace("mm", "").Trim();
            // Every "mm" in the text was removed before parsing, so "400mm" and "400 mm" both
            // parse as 400; zero or negative values are rejected.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double val) || val <= 0)
            { error = "Invalid overlap value. Use mm (e.g. 400) or multiplier (e.g. 50d)."; return false; }

            // 400 mm becomes about 1.312 ft, the unit the later move calls use.
            feet = UnitUtils.ConvertToInternalUnits(val, UnitTypeId.Millimeters);
            return true;
        }

        private static double GetBarDiameterFeet(Document doc, Rebar rb)
        {
            // Finds the bar type through a reflected GetBarTypeId call, falling back to the
            // element type id, then reads the diameter from REBAR_BAR_DIAMETER or a reflected
            // BarDiameter property; 0 means nothing was found, which the parser reports as an
            // error.
            RebarBarType bt = null;
            try
            {
                var m = typeof(Rebar).GetMethod("GetBarTypeId", BindingFlags.Instance | BindingFlags.Public);
                if (m != null) bt = doc.GetElement((ElementId)m.Invoke(rb, null)) as RebarBarType;
            }
            catch { }

            if (bt == null) bt = doc.GetElement(rb.GetTypeId()) as RebarBarType;
            if (bt == null) return 0;

            var p = bt.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
            if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();

            try
            {
                var pi = typeof(RebarBarType).GetProperty("BarDiameter");
                if (pi != null && pi.PropertyType == typeof(double)) return (double)pi.GetValue(bt);
            }
            catch { }

            return 0;
        }

        // ============================================================
        //  GEOMETRY HELPERS
        // ============================================================
        private static bool TryGetMainLine(Rebar rb, out Line line)
        {
            // Only straight segments count, and the longest Line stands for the whole bar, so for
            // a bent bar the result is its longest straight leg; a bar with no Line returns false.
            line = null;
            var curves = GetCenterlineCurvesCompat(rb);
            if (curves == null || curves.Count == 0) return false;

            // Attempt to pick the longest Line among CenterlineCurves
            Line best = null;
            double bestLen = -1;
            foreach (var c in curves)
                if (c is Line ln && ln.Length > bestLen) { best = ln; bestLen = ln.Length; }

            if (best == null) return false;
            line = best;
            return true;
        }

        /// <summary>
        /// The overload is looked up by reflection, so whichever form the loaded Rebar type exposes
        /// is used. The four-flag form is tried first, then the five-argument form, which asks for
        /// all multiplanar curves of bar position index 0; null means neither call worked.
        /// </summary>
        private static System.Collections.Generic.IList<Curve> GetCenterlineCurvesCompat(Rebar rb)
        {
            // 4-parameter version
            var m4 = typeof(Rebar).GetMethod("GetCenterlineCurves",
                new[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
            if (m4 != null)
            {
                try { return (System.Collections.Generic.IList<Curve>)m4.Invoke(rb, new object[] { true, true, true, true }); }
                catch { }
            }
            // 5-parameter version
            var m5 = typeof(Rebar).GetMethod("GetCenterlineCurves",
                new[] { typeof(bool), typeof(bool), typeof(bool), typeof(MultiplanarOption), typeof(int) });
            if (m5 != null)
            {
                try
                {
                    return (System.Collections.Generic.IList<Curve>)m5.Invoke(rb,
                        new object[] { true, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0 });
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Projects onto the infinite line through the endpoints, so the result can fall beyond the
        /// segment; e.g. p = (5,3,0) on a line from (0,0,0) to (2,0,0) gives (5,0,0).
        /// </summary>
        private static XYZ ProjectPointOnLine(XYZ p, Line line)
        {
            XYZ a = line.GetEndPoint(0);
            XYZ u = (line.GetEndPoint(1) - a).Normalize();
            double t = (p - a).DotProduct(u);
            return a + u * t;
        }

        /// <summary>
        /// Crosses with Z unless u is parallel or antiparallel to Z, where that product would
        /// vanish, and then uses X instead; e.g. u = (1,0,0) gives (0,-1,0).
        /// </summary>
        private static XYZ AnyPerpendicular(XYZ u)
        {
            XYZ zAxis = XYZ.BasisZ;
            if (Math.Abs(Math.Abs(u.Normalize().DotProduct(zAxis)) - 1.0) < 1e-6) zAxis = XYZ.BasisX;
            return u.CrossProduct(zAxis).Normalize();
        }

        /// <summary>
        /// Reads the id through reflection, trying the long Value property before the int
        /// IntegerValue, and returns 0 if neither can be read; here it only feeds an error message.
        /// </summary>
        private static long GetIdValue(ElementId id)
        {
            try
            {
                var pv = typeof(ElementId).GetProperty("Value");
                if (pv != null) return (long)pv.GetValue(id);
            }
            catch { }
            try
            {
                var pi = typeof(ElementId).GetProperty("IntegerValue");
                if (pi != null) return (int)pi.GetValue(id);
            }
            catch { }
            return 0L;
        }
    }
}

/*
 * Labels each rebar in a chosen scope with the face of its host it lies on, and can write those
 * labels and colour the bars by them. Scan collects the bars through
 * RebarMarkEngine.CollectInScope and groups them by host. It measures each bar's centroid and main
 * direction from its centerline curves. Walls place bars against the wall normal and slabs or
 * footings against the host bounding box, giving a face and a cover. Within each host, the faced
 * bars are split into direction 1 or 2 by mean cover. The SideScanResult that Scan returns is the
 * state Apply, ColorBySide and ClearColors work from, so Scan has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.RebarNumbering.Models;

namespace PelveRio.RebarNumbering.Core
{
    /// <summary>
    /// Classifies every rebar of a view into a face of its host and writes
    /// <c>RN_RebarSide</c>.
    ///
    ///  - geometry comes from <c>Rebar.GetCenterlineCurves</c>, so Shape,
    ///    Arrayed and Standard bars all measure through one path, no type switching;
    ///  - hosts are grouped by <c>GetHostId</c>, walls keep their own
    ///    {Interior, Exterior} rule and slabs/footings derive {Top, Bottom}
    ///    per host from the geometry;
    ///  - the write sets only <c>RN_RebarSide</c>.
    /// </summary>
    public static class RebarSideEngine
    {
        // ---------------------------------------------------------------- scan

        public class SideRow
        {
            public string Label { get; set; }    // the RN_RebarSide value it would get
            public string Face { get; set; }
            public string Dir { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Ids of the bars that carry this row's label, read from AssignByElem when the rows
            /// are built.
            /// </summary>
            public List<long> ElementIds { get; set; } = new List<long>();
        }

        /// <summary>
        /// Output of Scan and the only input Apply and ColorBySide read; AllIds, AssignByElem and
        /// UnassignedIds together cover every scanned bar exactly once.
        /// </summary>
        public class SideScanResult
        {
            public int Total;
            public int Assigned;
            /// <summary>
            /// Derived from the id list, so it always matches UnassignedIds, which takes in both
            /// unfaced bars and whole groups whose host could not be classified.
            /// </summary>
            public int Unassigned { get { return UnassignedIds.Count; } }
            public List<SideRow> Rows = new List<SideRow>();
            public Dictionary<long, string> AssignByElem = new Dictionary<long, string>();
            public List<long> AllIds = new List<long>();        // scanned, in collection order
            public List<long> UnassignedIds = new List<long>();
        }

        /// <summary>Colours handed out in order, one per label or group.</summary>
        private static readonly byte[][] Palette = new byte[][]
        {
            new byte[]{0xE6,0x39,0x46}, new byte[]{0x2A,0x9D,0x8F}, new byte[]{0x26,0x6D,0xD3},
            new byte[]{0xF4,0xA2,0x61}, new byte[]{0x8A,0x5A,0xC2}, new byte[]{0x43,0xAA,0x8B},
            new byte[]{0xE9,0xC4,0x6A}, new byte[]{0xBC,0x4B,0x9C}, new byte[]{0x57,0x76,0x90},
            new byte[]{0xD6,0x2E,0x6B}
        };

        /// <summary>
        /// Scan the chosen scope. No writes, no transaction.
        /// </summary>
        public static SideScanResult Scan(UIDocument uidoc, RebarSideOptions opt)
        {
            var result = new SideScanResult();
            // A missing document gives an empty result with Total 0, which Apply then treats as
            // nothing to write.
            if (uidoc == null || uidoc.Document == null) return result;
            if (opt == null) opt = new RebarSideOptions();

            var doc = uidoc.Document;
            // Total counts every bar in scope, including those that later get no label.
            var rebars = RebarMarkEngine.CollectInScope(uidoc, opt.Scope);
            result.Total = rebars.Count;
            // AllIds keeps collection order; Apply and ClearColors walk this list, not just the
            // assigned ones.
            foreach (var rb in rebars) result.AllIds.Add(PelveRio.Core.Utils.IdUtil.ToLong(rb.Id));

            // Group by host; a rebar whose host is unplaced or no longer exists lands in its own
            // group and comes out unassigned.
            foreach (var grp in rebars.GroupBy(r => HostKey(r)))
            {
                var members = grp.ToList();
                // Every member of a group shares one host key, so the first member's host stands
                // for the whole group.
                var host = ResolveHost(doc, members[0]);
                var feats = ClassifyHost(doc, host, members, opt);
                // A null list means the host is missing or is neither a wall nor a slab-type
                // element; all its bars then stay out of AssignByElem and end up unassigned.
                if (feats == null) continue;

                // Assign labels: the face plus direction 1 (primary) or 2.
                var faced = feats.Where(f => f.OnFace).ToList();
                // If no bar in the group lies on a face, the primary/secondary split below has
                // nothing to work on.
                if (faced.Count == 0) continue;

                Func<Feat, bool> isPrimary;
                // All feats of a group come from one host, so the first faced bar tells whether
                // the wall rule or the slab rule applies.
                if (faced[0].IsWall)
                {
                    // Primary = vertical or horizontal, whichever has the smaller mean cover.
                    var vertMean = MeanCover(faced.Where(f => f.Vertical));
                    var horzMean = MeanCover(faced.Where(f => !f.Vertical));
                    // MeanCover returns double.MaxValue for an empty set, so if a wall has only
                    // vertical bars, vertMean <= MaxValue and every bar gets direction 1.
                    bool vertPrimary = vertMean <= horzMean;
                    isPrimary = f => f.Vertical == vertPrimary;
                }
                else
                {
                    // Primary = the direction whose mean cover is smaller (stacked from the
                    // face). The bar nearest the face gives the reference direction.
                    var refBar = faced.OrderBy(f => f.Cover).First();
                    // Angles are bearings in [0,180), so a bar and its reverse share one angle and
                    // AngleDiff treats them as parallel.
                    double refA = refBar.Angle;
                    // The reference bar always falls in the first set, so aMean is finite; bMean
                    // is MaxValue only when every faced bar runs near the reference direction.
                    var aMean = MeanCover(faced.Where(f => AngleDiff(f.Angle, refA) <= opt.PrimaryHalfAngleDeg));
                    var bMean = MeanCover(faced.Where(f => AngleDiff(f.Angle, refA) > opt.PrimaryHalfAngleDeg));
                    bool pPrimary = aMean <= bMean;
                    // Relational operators bind before equality, so this reads (diff <=
                    // half-angle) == pPrimary; bars in the primary set get true.
                    isPrimary = f => AngleDiff(f.Angle, refA) <= opt.PrimaryHalfAngleDeg == pPrimary;
                }

                foreach (var f in feats)
                {
                    if (!f.OnFace) continue;
                    // Example: a slab whose bars run at bearings 0 and 90, with mean covers 0.1
                    // and 0.2, marks the 0-degree bars as 1 and the 90-degree bars as 2.
                    int dir = isPrimary(f) ? 1 : 2;
                    string label = opt.LabelFor(f.Face, dir);
                    // An empty label from LabelFor leaves the bar unassigned, not blank, so Apply
                    // in overwrite mode clears its value.
                    if (string.IsNullOrEmpty(label)) continue;
                    result.AssignByElem[f.Id] = label;
                }
            }

            // A set makes the membership check per id constant time while UnassignedIds keeps the
            // AllIds order.
            var assignedIds = new HashSet<long>(result.AssignByElem.Keys);
            foreach (long id in result.AllIds)
                if (!assignedIds.Contains(id)) result.UnassignedIds.Add(id);
            // Ids are unique across groups, so Assigned plus Unassigned equals Total.
            result.Assigned = result.AssignByElem.Count;

            // Rows, in panel order.
            foreach (var g in result.AssignByElem
                                    .GroupBy(kv => kv.Value)
                                    .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Rows are sorted by label with ordinal comparison; ColorBySide hands out colours
                // by this order, so the same labels get the same colours each time.
                result.Rows.Add(new SideRow
                {
                    Label = g.Key,
                    Count = g.Count(),
                    ElementIds = g.Select(kv => kv.Key).ToList()
                });
            }
            // The unassigned row is added after the sort so it always comes last.
            if (result.UnassignedIds.Count > 0)
            {
                result.Rows.Add(new SideRow { Label = "(unassigned)", Count = result.UnassignedIds.Count,
                                              ElementIds = new List<long>(result.UnassignedIds) });
            }
            return result;
        }

        /// <summary>
        /// Per-member geometry. Returns null for a whole group that cannot be
        /// classified at all; a member with no centerline still gets a Feat with
        /// OnFace == false so its ElementId is never dropped.
        /// </summary>
        private static List<Feat> ClassifyHost(Document doc, Element host, List<Rebar> members, RebarSideOptions opt)
        {
            if (host == null) return null;
            long catId = host.Category != null ? PelveRio.Core.Utils.IdUtil.ToLong(host.Category.Id) : 0;
            // A host counts as a slab when it is a Floor or its category is floors or structural
            // foundations; everything else except walls is skipped.
            bool isSlabHost = host is Floor || catId == (long)BuiltInCategory.OST_Floors
                                             || catId == (long)BuiltInCategory.OST_StructuralFoundation;
            Wall wall = host as Wall;
            if (!isSlabHost && wall == null) return null;

            var feats = new List<Feat>();

            if (wall != null)
            {
                XYZ wo;
                try
                {
                    // Wall.Orientation is the wall's facing direction; the sign of every local
                    // normal below is aligned to it.
                    wo = wall.Orientation;
                    if (wo == null || wo.IsZeroLength()) return null;
                    wo = wo.Normalize();
                }
                catch { return null; }

                var lc = host.Location as LocationCurve;
                if (lc == null) return null;
                Curve wc = lc.Curve;
                bool flipN;
                try
                {
                    // Sampling at the midpoint of the raw parameter range fixes one sign for the
                    // whole wall; ComputeDerivatives is called with false, so the parameter is not
                    // normalised.
                    XYZ nMid = WallNormalAt(wc, 0.5 * (wc.GetEndParameter(0) + wc.GetEndParameter(1)));
                    if (nMid == null) return null;
                    // If the curve-derived normal points away from Orientation, every local normal
                    // is negated, so a positive offset always means the Orientation side.
                    flipN = nMid.DotProduct(wo) < 0;
                }
                catch { return null; }

                // A width that cannot be read stays 0, which turns off the outside-thickness check
                // and switches cover to the mid-plane distance.
                double halfWidth = 0;
                try { halfWidth = wall.WallType.Width / 2.0; } catch { }

                // Offset of the location line from the wall mid-plane, positive toward the exterior.
                double locOffset = 0;
                try
                {
                    // Without a compound structure or a location-line parameter, locOffset stays 0
                    // and the location line is taken as the mid-plane.
                    var cs = wall.WallType.GetCompoundStructure();
                    var kp = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                    if (cs != null && kp != null)
                        locOffset = cs.GetOffsetForLocationLine((WallLocationLine)kp.AsInteger())
                                    * Math.Sign(cs.GetOffsetForLocationLine(WallLocationLine.FinishFaceExterior));
                }
                catch { locOffset = 0; }

                foreach (var m in members)
                {
                    var f = new Feat { Id = PelveRio.Core.Utils.IdUtil.ToLong(m.Id), IsWall = true };
                    XYZ c, d;
                    // A bar with no usable centerline is still added, with OnFace false, so its id
                    // ends up unassigned and is not lost.
                    if (!RepGeom(m, out c, out d)) { feats.Add(f); continue; }

                    XYZ n = null, onLine = null;
                    try
                    {
                        // Projecting the centroid onto the location curve gives the nearest curve
                        // point and its parameter, so curved walls use the normal local to each
                        // bar.
                        var pr = wc.Project(c);
                        if (pr != null) { n = WallNormalAt(wc, pr.Parameter); onLine = pr.XYZ; }
                    }
                    catch { n = null; }
                    if (n == null || onLine == null) { feats.Add(f); continue; }
                    // Applies the sign found at the midpoint so that local normals agree with
                    // Orientation.
                    if (flipN) n = n.Negate();

                    // Running through the wall thickness (ties, links): no face.
                    if (Math.Abs(d.DotProduct(n)) > opt.PerpDot) { feats.Add(f); continue; }

                    // Example: half width 0.5, centroid 0.3 along n from the curve, locOffset 0,
                    // gives along 0.3, which is Exterior with cover 0.2.
                    double along = (c - onLine).DotProduct(n) + locOffset;   // signed offset from the wall mid-plane along the local wall normal

                    // Lying outside the wall thickness: not this wall's reinforcement.
                    if (halfWidth > 0 && Math.Abs(along) > halfWidth + 0.131) { feats.Add(f); continue; }

                    // A centroid exactly on the mid-plane (along == 0) counts as Interior
                    // unless the faces are swapped.
                    bool pos = along > 0;
                    // Swapping only flips the face; cover and the vertical flag are unchanged.
                    if (opt.SwapWallFaces) pos = !pos;
                    f.Face = pos ? RebarFace.Exterior : RebarFace.Interior;
                    // With no usable wall width the cover falls back to the distance from the
                    // mid-plane, so the walls still compare by relative depth.
                    f.Cover = halfWidth > 0 ? Math.Max(0, halfWidth - Math.Abs(along)) : Math.Abs(along);
                    // A direction counts as vertical when its Z component exceeds 0.7 in
                    // magnitude, e.g. (0, 0.6, 0.8) is vertical and (0.8, 0, 0.6) is not.
                    f.Vertical = Math.Abs(d.Z) > 0.7;
                    f.OnFace = true;
                    feats.Add(f);
                }
                return feats;
            }

            // Slab / footing host.
            var bb = host.get_BoundingBox(null);
            if (bb == null) return null;
            // The model bounding box (null view) gives the host's top and bottom levels; sloped or
            // stepped slabs are measured against these two flat levels only.
            double topZ = bb.Max.Z, botZ = bb.Min.Z;

            foreach (var m in members)
            {
                var f = new Feat { Id = PelveRio.Core.Utils.IdUtil.ToLong(m.Id), IsWall = false };
                XYZ c, d;
                // Same rule as for walls: no centerline means an unfaced Feat, not a dropped id.
                if (!RepGeom(m, out c, out d)) { feats.Add(f); continue; }

                // Steep bars (stirrups, verticals) cannot be placed on a face.
                if (Math.Abs(d.Z) > opt.PerpDot) { feats.Add(f); continue; }

                // Example: top 10, bottom 9, centroid Z 9.9 gives ocTop 0.1 and ocBot 0.9, so the
                // bar is Top with cover 0.1.
                double ocTop = topZ - c.Z;
                double ocBot = c.Z - botZ;
                // An exact tie between the two distances goes to Top.
                f.Face = ocTop <= ocBot ? RebarFace.Top : RebarFace.Bottom;
                // A centroid outside the box gives a negative distance, which is clamped to 0
                // cover.
                f.Cover = Math.Max(0, Math.Min(ocTop, ocBot));
                // Only slab bars get an angle; wall bars use the Vertical flag instead.
                f.Angle = Angle180(d);
                f.OnFace = true;
                feats.Add(f);
            }
            return feats;
        }

        /// <summary>Horizontal unit normal of a wall location curve at a parameter, or null.</summary>
        private static XYZ WallNormalAt(Curve crv, double t)
        {
            // BasisX of the derivatives is the first derivative, the tangent at t.
            XYZ tan = crv.ComputeDerivatives(t, false).BasisX;
            // Rotating the tangent a quarter turn in plan and dropping Z: a tangent (1,0,0) gives
            // the normal (0,1,0).
            XYZ n = new XYZ(-tan.Y, tan.X, 0);
            return n.IsZeroLength() ? null : n.Normalize();
        }

        private static double MeanCover(IEnumerable<Feat> g)
        {
            double sum = 0; int n = 0;
            foreach (var f in g) { sum += f.Cover; n++; }
            // Returning MaxValue for an empty set makes the other direction win every "<="
            // comparison in Scan.
            return n == 0 ? double.MaxValue : sum / n;
        }

        /// <summary>Smallest angle between two directions, both in [0,180).</summary>
        private static double AngleDiff(double a, double b)
        {
            // Example: a = 170, b = 10 gives 160, folded below to 20, the acute angle between the
            // two lines.
            double d = Math.Abs(a - b) % 180.0;
            // Folding past 90 keeps the result in [0,90], so the half-angle test compares line
            // directions, not bearings.
            if (d > 90) d = 180 - d;
            return d;
        }

        /// <summary>
        /// Per-bar measurement that only lives inside Scan; Cover is the distance to the nearer
        /// face, Angle is only set for slabs and Vertical only for walls.
        /// </summary>
        private class Feat
        {
            public long Id;
            public bool OnFace;
            public RebarFace Face;
            public double Cover;
            public double Angle;
            public bool Vertical;
            public bool IsWall;
        }

        // ---------------------------------------------------------------- write

        public class WriteResult
        {
            public int Written;
            public int Cleared;
            public int Skipped;
            public string Error;
            public bool ParamCreated;
            /// <summary>
            /// Ok depends only on Error, so a run that skips every element still counts as Ok.
            /// </summary>
            public bool Ok { get { return string.IsNullOrEmpty(Error); } }
        }

        /// <summary>Writes RN_RebarSide only — no other parameter is touched. One transaction.</summary>
        public static WriteResult Apply(Document doc, SideScanResult scan, RebarSideOptions opt)
        {
            var r = new WriteResult();
            // A null scan means Scan was not run; nothing is opened or changed.
            if (doc == null || scan == null) { r.Error = "Nothing to write — scan first."; return r; }

            // Binding is checked before EnsureSideParamEditable so ParamCreated can report whether
            // that call had to add the parameter.
            bool preBound = RebarMarkWriter.IsSideParamBound(doc);
            string perr;
            if (!RebarMarkWriter.EnsureSideParamEditable(doc, out perr))
            {
                r.Error = "Could not prepare RN_RebarSide: " + perr;
                return r;
            }
            r.ParamCreated = !preBound;

            try
            {
                using (var tx = new Transaction(doc, "VELMETIX Rebar Side"))
                {
                    tx.Start();
                    // Walking AllIds, not just AssignByElem, lets overwrite mode clear stale
                    // labels on bars that are now unassigned.
                    foreach (long id in scan.AllIds)
                    {
                        var e = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(id));
                        if (e == null) { r.Skipped++; continue; }
                        var p = e.LookupParameter("RN_RebarSide");
                        // Elements that are gone, or that lack a writable string RN_RebarSide, are
                        // counted as skipped and left alone.
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { r.Skipped++; continue; }

                        string label;
                        bool has = scan.AssignByElem.TryGetValue(id, out label);
                        // KeepExisting only fills empty values and never clears; other modes
                        // overwrite assigned bars and blank out unassigned ones that hold text.
                        if (opt.Mode == RebarSideMode.KeepExisting)
                        {
                            if (has && string.IsNullOrEmpty(p.AsString()))
                                if (p.Set(label)) r.Written++;
                        }
                        else
                        {
                            // Written and Cleared count only sets that Revit reports as
                            // successful.
                            if (has) { if (p.Set(label)) r.Written++; }
                            else if (!string.IsNullOrEmpty(p.AsString())) { if (p.Set(string.Empty)) r.Cleared++; }
                        }
                    }
                    // All writes commit together; if an exception leaves the using block before
                    // Commit, the transaction is disposed without committing and its changes are
                    // rolled back, and the message goes into Error.
                    tx.Commit();
                }
            }
            catch (Exception ex) { r.Error = ex.Message; }
            return r;
        }

        // ---------------------------------------------------------------- colours

        /// <summary>Per-element graphic override in the ACTIVE view only: one color per side.</summary>
        public static string ColorBySide(UIDocument uidoc, SideScanResult scan)
        {
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;
            // Returns a message string on failure and null on success, the same convention as the
            // other colour methods.
            if (view == null) return "Open a graphical view to colour the rebars.";
            try
            {
                var solidFill = SolidFillPattern(doc);
                using (var tx = new Transaction(doc, "VELMETIX Colour Rebar Sides"))
                {
                    tx.Start();
                    // Labels in a stable order → stable palette.
                    var labels = scan.Rows.Where(r => r.Label != "(unassigned)").Select(r => r.Label).Distinct().ToList();
                    var colorBy = new Dictionary<string, Color>(StringComparer.Ordinal);
                    // Labels come from Rows, already in ordinal order, so label i gets palette
                    // entry i mod the 10 entries; an 11th label reuses the first colour.
                    for (int i = 0; i < labels.Count; i++)
                    {
                        var p = Palette[i % Palette.Length];
                        colorBy[labels[i]] = new Color(p[0], p[1], p[2]);
                    }
                    Color neutral = new Color((byte)0xB4, (byte)0xB4, (byte)0xB4);

                    foreach (var kv in scan.AssignByElem)
                    {
                        var e = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(kv.Key));
                        if (e == null) continue;
                        Color c;
                        // Every assigned label is in colorBy, so this lookup only skips on a label
                        // that does not appear in the rows.
                        if (!colorBy.TryGetValue(kv.Value, out c)) continue;
                        view.SetElementOverrides(e.Id, MakeOverride(c, solidFill));
                    }
                    // Unassigned bars get the neutral colour so they stand out from the labelled
                    // ones.
                    foreach (long id in scan.UnassignedIds)
                    {
                        var e = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(id));
                        if (e == null) continue;
                        view.SetElementOverrides(e.Id, MakeOverride(neutral, solidFill));
                    }
                    tx.Commit();
                }
                return null;
            }
            catch (Exception ex) { return "Could not colour here — " + ex.Message; }
        }

        /// <summary>Clears the per-element overrides this tool put in the active view.</summary>
        public static string ClearColors(UIDocument uidoc, SideScanResult scan)
        {
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;
            // With no active view there is nothing to clear, which is reported as success.
            if (view == null) return null;
            try
            {
                // A default OverrideGraphicSettings resets every override of the element in this
                // view.
                var blank = new OverrideGraphicSettings();
                using (var tx = new Transaction(doc, "VELMETIX Clear Rebar Side Colours"))
                {
                    tx.Start();
                    // Without a usable scan, every rebar in the whole model is reset, so overrides
                    // left from an earlier scan are also removed.
                    var ids = (scan != null && scan.AllIds.Count > 0)
                        ? scan.AllIds
                        : RebarMarkEngine.CollectInScope(uidoc, Models.RebarScope.WholeModel).Select(x => PelveRio.Core.Utils.IdUtil.ToLong(x.Id)).ToList();
                    foreach (long id in ids)
                    {
                        var e = doc.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(id));
                        if (e == null) continue;
                        view.SetElementOverrides(e.Id, blank);
                    }
                    tx.Commit();
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // ---------------------------------------------------------------- groups

        /// <summary>Colour a list of element groups in the active view — one color per group, in order.</summary>
        public static string ColorGroups(UIDocument uidoc, IList<KeyValuePair<string, List<ElementId>>> groups)
        {
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;
            if (view == null) return "Open a graphical view to colour the rebars.";
            if (groups == null || groups.Count == 0) return "Nothing to colour.";
            try
            {
                var solidFill = SolidFillPattern(doc);
                using (var tx = new Transaction(doc, "VELMETIX Colour Rebar Marks"))
                {
                    tx.Start();
                    // Colour index follows list order, so the caller's group order decides the
                    // colours, repeating after the 10 palette entries.
                    for (int i = 0; i < groups.Count; i++)
                    {
                        // One override object is built per group and shared by all its elements.
                        var p = Palette[i % Palette.Length];
                        var ov = MakeOverride(new Color(p[0], p[1], p[2]), solidFill);
                        foreach (var id in groups[i].Value)
                        {
                            var e = doc.GetElement(id);
                            if (e == null) continue;
                            view.SetElementOverrides(e.Id, ov);
                        }
                    }
                    tx.Commit();
                }
                return null;
            }
            catch (Exception ex) { return "Could not colour here — " + ex.Message; }
        }

        private static OverrideGraphicSettings MakeOverride(Color c, ElementId solidFill)
        {
            var o = new OverrideGraphicSettings();
            o.SetProjectionLineColor(c);
            o.SetCutLineColor(c);
            // Line colours are always set; surface and cut fills are added only when a solid fill
            // pattern exists.
            if (solidFill != null && solidFill != ElementId.InvalidElementId)
            {
                o.SetSurfaceForegroundPatternId(solidFill);
                o.SetSurfaceForegroundPatternColor(c);
                o.SetCutForegroundPatternId(solidFill);
                o.SetCutForegroundPatternColor(c);
            }
            return o;
        }

        private static ElementId SolidFillPattern(Document doc)
        {
            try
            {
                // The first solid fill pattern found is used; any failure falls back to
                // InvalidElementId, and the overrides then only change line colours.
                var fp = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
                return fp != null ? fp.Id : ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        // ---------------------------------------------------------------- primitives

        private static string HostKey(Rebar rb)
        {
            try
            {
                var id = rb.GetHostId();
                // A null host id or a failing call both give "none", so all such bars fall into
                // one group that ResolveHost cannot resolve.
                return (id == null) ? "none" : id.ToString();
            }
            catch { return "none"; }
        }

        private static Element ResolveHost(Document doc, Rebar rb)
        {
            try
            {
                var id = rb.GetHostId();
                // An invalid host id resolves to null, so the group is reported as unassigned.
                if (id == null || id == ElementId.InvalidElementId) return null;
                return doc.GetElement(id);
            }
            catch { return null; }
        }

        /// <summary>Bar centroid and the direction of its longest centerline curve.</summary>
        private static bool RepGeom(Rebar rb, out XYZ centroid, out XYZ dir)
        {
            // The outputs get defaults first because out parameters must be set on every return
            // path, including false.
            centroid = XYZ.Zero; dir = XYZ.BasisX;
            IList<Curve> crvs = GetCenterlineCurves(rb);
            if (crvs == null || crvs.Count == 0) return false;

            XYZ acc = XYZ.Zero; int n = 0;
            Curve best = null;
            double bestLen = -1;
            foreach (var c in crvs)
            {
                if (c == null) continue;
                var p0 = c.GetEndPoint(0);
                var p1 = c.GetEndPoint(1);
                // The centroid averages curve endpoints, so a shared bend point counts once for
                // each curve that ends there.
                acc = acc.Add(p0).Add(p1); n += 2;
                double len = c.ApproximateLength;
                // Strict ">" keeps the first curve when lengths tie.
                if (len > bestLen) { bestLen = len; best = c; }
            }
            // A list holding only null curves gives n == 0 and is treated like a bar with no
            // geometry.
            if (n == 0 || best == null) return false;
            centroid = acc.Divide(n);

            var s = best.GetEndPoint(0);
            var t = best.GetEndPoint(1);
            // Direction is the chord of the longest curve, so for an arc it is the line between
            // its endpoints, not the tangent.
            var v = t - s;
            if (v.IsZeroLength()) return false;
            dir = v.Normalize();
            return true;
        }

        /// <summary>Bearing of a direction folded to [0,180).</summary>
        private static double Angle180(XYZ dir)
        {
            // Example: direction (0,-1,0) gives -90, which the next step folds to 90.
            double a = Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI;
            // Adding 180 maps the (-180,0) half onto its parallel bearing in (0,180).
            if (a < 0) a += 180.0;
            // Atan2 returns exactly 180 for (-1,0,0); this maps it to 0 so the result stays in
            // [0,180).
            if (a >= 180.0) a -= 180.0;
            return a;
        }

        // Reflection probe once, so a Revit version without the MultiplanarOption
        // overload still scans.
        private static MethodInfo _mi5, _mi4;
        /// <summary>
        /// The lookup runs on the first call only; these static fields then serve every later scan
        /// in the process.
        /// </summary>
        private static bool _resolved;

        private static IList<Curve> GetCenterlineCurves(Rebar rb)
        {
            if (!_resolved)
            {
                _mi5 = typeof(Rebar).GetMethod("GetCenterlineCurves",
                    new Type[] { typeof(bool), typeof(bool), typeof(bool), typeof(MultiplanarOption), typeof(int) });
                _mi4 = typeof(Rebar).GetMethod("GetCenterlineCurves",
                    new Type[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
                _resolved = true;
            }
            if (_mi5 != null)
            {
                // The five-argument overload is tried first; index 0 measures the first bar
                // position of a set, which then stands for the whole set.
                try { return (IList<Curve>)_mi5.Invoke(rb, new object[] { true, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0 }); }
                catch { }
            }
            // Tried when the five-argument overload is missing or its call throws.
            if (_mi4 != null)
            {
                try { return (IList<Curve>)_mi4.Invoke(rb, new object[] { true, true, true, true }); }
                catch { }
            }
            // Null makes RepGeom return false, so the bar ends up unassigned.
            return null;
        }
    }
}

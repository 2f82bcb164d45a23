/*
 * Runs clash checks between elements of the host model and elements of linked models, either one
 * picked pair (CheckPair) or one host element against a pool of linked candidates
 * (CheckOneToMany). Picked references are resolved into PoolElement records that carry the
 * element, its owning document and the transform into host coordinates. Each candidate pair then
 * goes through a broad phase that rejects bounding boxes not overlapping within the tolerance.
 * Pairs that pass get a narrow phase of solid Boolean intersections, where penetration is the
 * smallest extent of the largest intersection's box. Results are folded into a ClashCheckResult
 * holding outcome, message, hits and elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.InstantClash.Events;
using PelveRio.InstantClash.Models;

namespace PelveRio.InstantClash.Core
{
    /// <summary>
    /// Executes interference tests between a pair of picked
    /// elements under strict transform and filter contracts.
    /// </summary>
    internal static class ClashEngine
    {
        /// <summary>
        /// Checks one picked element against another.
        /// </summary>
        public static ClashCheckResult CheckPair(UIDocument uidoc,
                                                 PickedElement a,
                                                 PickedElement b,
                                                 double toleranceMm)
        {
            var result = new ClashCheckResult();
            // The stopwatch starts before validation so that every early return still reports a
            // duration.
            var sw = Stopwatch.StartNew();

            if (uidoc == null || a == null || b == null || a.IsEmpty || b.IsEmpty)
            {
                result.Outcome = ClashCheckOutcome.NotRun;
                result.Message = "Select both elements before running a check.";
                result.DurationMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }

            // Invariant — Element A must be host-model, Element B must be linked-model
            if (!string.IsNullOrEmpty(a.LinkInstanceUniqueId) || string.IsNullOrEmpty(b.LinkInstanceUniqueId))
            {
                // Host versus linked is decided only by whether LinkInstanceUniqueId is empty, so
                // a swapped pick is rejected here rather than resolved.
                result.Outcome = ClashCheckOutcome.NotRun;
                result.Message = "Element A must belong to the host model, and Element B to a linked model.";
                result.DurationMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }

            // A null from either resolver means the id no longer exists, or for B that the link
            // instance or its document is unavailable.
            PoolElement poolA = ResolveHostElement(uidoc, a);
            PoolElement poolB = ResolveLinkElement(uidoc, b);
            if (poolA == null || poolB == null)
            {
                result.Outcome = ClashCheckOutcome.NotRun;
                result.Message = "One of the elements could not be resolved. It may have been deleted.";
                result.DurationMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }

            View activeView = uidoc.ActiveView;

            // TestPair returns a hit only when depth reaches the tolerance; a shallower
            // intersection comes back through withinTolerance instead, e.g. tolerance 10 mm and
            // depth 6 mm gives WithinTolerance, depth 25 mm gives Clash.
            ClashHit hit = TestPair(poolA, poolB, toleranceMm, activeView,
                                    out ClashHit withinTolerance);
            if (hit != null)
            {
                result.Hits.Add(hit);
                result.Outcome = ClashCheckOutcome.Clash;
                result.Message = $"Interference detected — {hit.PenetrationMm:F1} mm of penetration.";
            }
            else if (withinTolerance != null)
            {
                result.Hits.Add(withinTolerance);
                result.Outcome = ClashCheckOutcome.WithinTolerance;
                result.Message = $"Within tolerance — {withinTolerance.PenetrationMm:F1} mm of penetration.";
            }
            else
            {
                // This branch also covers pairs where either element yields no solids, because
                // TestPair returns null with no out hit in that case too.
                result.Outcome = ClashCheckOutcome.Clear;
                result.Message = "No interference detected.";
            }

            result.DurationMs = sw.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>
        /// Checks one picked element against the elements in the given scope.
        /// </summary>
        public static ClashCheckResult CheckOneToMany(UIDocument uidoc,
                                                      PickedElement a,
                                                      OneToManyScope scope,
                                                      List<SelectedLinkElement> explicitSelection,
                                                      double toleranceMm)
        {
            var result = new ClashCheckResult();
            var sw = Stopwatch.StartNew();

            if (uidoc == null || a == null || a.IsEmpty)
            {
                result.Outcome = ClashCheckOutcome.NotRun;
                result.Message = "Select Element A before running a scan.";
                result.DurationMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }

            // Invariant — Element A must be host-model
            if (!string.IsNullOrEmpty(a.LinkInstanceUniqueId))
            {
                result.Outcome = ClashCheckOutcome.NotRun;
                result.Message = "Element A must belong to the host model.";
                result.DurationMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }

            // Unlike CheckPair, B's side comes from the scope, so only A is validated and resolved
            // here.
            PoolElement poolA = ResolveHostElement(uidoc, a);
            if (poolA == null)
            {
                result.Outcome = ClashCheckOutcome.NotRun;
                result.Message = "Element A could not be resolved. It may have been deleted.";
                result.DurationMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }

            View activeView = uidoc.ActiveView;
            // A's solids and box are computed once and reused for every candidate.
            List<Solid> solidsA = GeometryHelper.GetSolidsInHostCoords(poolA.Element, poolA.HostTransform, activeView);
            if (solidsA.Count == 0)
            {
                result.Outcome = ClashCheckOutcome.NotRun;
                result.Message = "Element A has no usable 3D geometry in the active view.";
                result.DurationMs = sw.Elapsed.TotalMilliseconds;
                return result;
            }
            BoundingBoxXYZ bbA = GeometryHelper.ComputeWorldBoundingBox(solidsA);
            // Tolerance is converted from millimetres to feet (1/304.8), the unit of the geometry,
            // e.g. 10 mm becomes about 0.0328 ft.
            double tolFt = toleranceMm * 0.0032808398950131233;

            // The pool is prefiltered with cheap element boxes; truncated reports whether the
            // candidate cap was hit.
            List<PoolElement> pool = BuildLinkTargetPool(uidoc, scope, explicitSelection, bbA, tolFt,
                                                         out bool truncated);

            foreach (PoolElement candidate in pool)
            {
                // Candidates without solids are skipped silently and never count as hits.
                List<Solid> solidsB = GeometryHelper.GetSolidsInHostCoords(candidate.Element, candidate.HostTransform, activeView);
                if (solidsB.Count == 0) continue;

                BoundingBoxXYZ bbB = GeometryHelper.ComputeWorldBoundingBox(solidsB);
                // This second overlap test uses the solid-derived box, which can be tighter than
                // the element box used while building the pool.
                if (!GeometryHelper.BoundingBoxOverlaps(bbA, bbB, tolFt)) continue;

                (Solid inter, double depthMm, double volMm3, BoundingBoxXYZ interBB) =
                    ComputeBestIntersection(solidsA, solidsB);
                // Unlike CheckPair, intersections shallower than the tolerance are dropped here
                // rather than reported as WithinTolerance.
                if (inter == null || depthMm < toleranceMm) continue;   // hard clashes only

                result.Hits.Add(BuildHit(poolA, candidate, depthMm, volMm3, interBB));
            }

            // Sorting by depth, deepest first, is what lets the message below read Hits[0] as the
            // deepest hit.
            result.Hits.Sort((x, y) => y.PenetrationMm.CompareTo(x.PenetrationMm));

            if (result.Hits.Count == 0)
            {
                result.Outcome = ClashCheckOutcome.Clear;
                result.Message = "No interferences detected in the selected scope.";
            }
            else
            {
                result.Outcome = ClashCheckOutcome.Clash;
                result.Message = $"{result.Hits.Count} interference{(result.Hits.Count == 1 ? "" : "s")} detected — deepest {result.Hits[0].PenetrationMm:F0} mm.";
            }
            if (truncated)
            {
                // The note is appended after the main message, so it also follows "No
                // interferences detected" when the cap cut the scan short.
                result.Message += $" (scan stopped at {MaxBroadPhaseCandidates:N0} candidates — narrow the scope for full coverage.)";
            }

            result.DurationMs = sw.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>
        /// Cap on pool size for whole-link scopes; the Selection path returns before this cap is
        /// ever checked.
        /// </summary>
        private const int MaxBroadPhaseCandidates = 60000;
        // ------------------------------------------------------------------
        // Target pool
        // ------------------------------------------------------------------

        private static List<PoolElement> BuildLinkTargetPool(UIDocument uidoc,
                                                             OneToManyScope scope,
                                                             List<SelectedLinkElement> explicitSelection,
                                                             BoundingBoxXYZ bbA,
                                                             double tolFt,
                                                             out bool truncated)
        {
            truncated = false;
            Document doc = uidoc.Document;
            var pool = new List<PoolElement>();

            // Selection scope takes the listed elements as they are: no bounding-box prefilter and
            // no cap apply on this path.
            if (scope == OneToManyScope.Selection)
            {
                // A null selection yields an empty pool, which the caller reports as Clear.
                if (explicitSelection == null) return pool;
                var seen = new HashSet<string>();
                var distinctSub = new List<SelectedLinkElement>();
                foreach (SelectedLinkElement s in explicitSelection)
                {
                    if (string.IsNullOrEmpty(s.LinkInstanceUniqueId)) continue;
                    // The key joins link unique id and element id, so the same element id picked
                    // in two different links stays distinct while repeats within one link are
                    // dropped.
                    string key = s.LinkInstanceUniqueId + ":" + s.ElementIdValue;
                    if (seen.Add(key)) distinctSub.Add(s);
                }
                // Grouping by link lets each link's document and transform be resolved once for
                // all its elements.
                foreach (var group in distinctSub.GroupBy(s => s.LinkInstanceUniqueId))
                {
                    // Entries whose link id no longer resolves to a RevitLinkInstance, or whose
                    // link document is not loaded, are skipped with all their elements.
                    if (!(doc.GetElement(group.Key) is RevitLinkInstance link)) continue;
                    Document linkedDoc = link.GetLinkDocument();
                    if (linkedDoc == null) continue;
                    Transform xform = link.GetTotalTransform();
                    foreach (SelectedLinkElement sub in group)
                    {
                        Element e = linkedDoc.GetElement(IdUtil.FromLong(sub.ElementIdValue));
                        if (e == null) continue;
                        pool.Add(new PoolElement
                        {
                            Element = e,
                            OwnerDocument = linkedDoc,
                            LinkInstance = link,
                            HostTransform = xform
                        });
                    }
                }
                return pool;
            }

            // Whole link model(s)
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                         .OfClass(typeof(RevitLinkInstance))
                         .Cast<RevitLinkInstance>())
            {
                // Every link instance in the host is scanned; instances whose document is not
                // loaded are skipped.
                Document linkedDoc = link.GetLinkDocument();
                if (linkedDoc == null) continue;
                // The total transform maps link coordinates into host coordinates and is stored on
                // each pool entry for geometry extraction.
                Transform xform = link.GetTotalTransform();

                // Only ActiveView scope builds a visibility set; null means no visibility
                // filtering for other scopes.
                HashSet<long> visibleIds = scope == OneToManyScope.ActiveView
                    ? GetLinkElementsVisibleInActiveView(uidoc, link, xform)
                    : null;

                foreach (Element e in new FilteredElementCollector(linkedDoc)
                             .WhereElementIsNotElementType()
                             .WhereElementIsViewIndependent())
                {
                    // Only model-category elements are kept; elements with no category are
                    // excluded.
                    if (e?.Category == null || e.Category.CategoryType != CategoryType.Model) continue;

                    if (visibleIds != null)
                    {
                        // The id is converted to long so it matches the keys stored by
                        // GetLinkElementsVisibleInActiveView.
                        long lid = ElementIdAccessor.AsLong(e.Id);
                        if (!visibleIds.Contains(lid)) continue;
                    }

                    // With no box for A there is no spatial prefilter and every model element
                    // becomes a candidate.
                    if (bbA != null)
                    {
                        BoundingBoxXYZ cheapBb;
                        // An element whose box is unavailable or throws is kept rather than
                        // filtered out, leaving the decision to the narrow phase.
                        try { cheapBb = e.get_BoundingBox(null); }
                        catch { cheapBb = null; }
                        if (cheapBb != null)
                        {
                            // The element box is in link coordinates, so it is moved into host
                            // coordinates before comparing with A's box.
                            BoundingBoxXYZ worldBb = TransformBox(cheapBb, xform);
                            if (!GeometryHelper.BoundingBoxOverlaps(worldBb, bbA, tolFt)) continue;
                        }
                    }

                    pool.Add(new PoolElement
                    {
                        Element = e,
                        OwnerDocument = linkedDoc,
                        LinkInstance = link,
                        HostTransform = xform
                    });

                    // The check follows the add, so a truncated pool holds exactly
                    // MaxBroadPhaseCandidates entries; the break here and the one after the inner
                    // loop stop both loops.
                    if (pool.Count >= MaxBroadPhaseCandidates)
                    {
                        truncated = true;
                        break;
                    }
                }
                if (truncated) break;
            }

            return pool;
        }

        private static HashSet<long> GetLinkElementsVisibleInActiveView(UIDocument uidoc,
                                                                        RevitLinkInstance link,
                                                                        Transform xform)
        {
            var visible = new HashSet<long>();
            View view = uidoc.ActiveView;
            // With no active view the set is empty, so in ActiveView scope every linked element is
            // then filtered out.
            if (view == null) return visible;

            // Volume of interest — a 3D view with an active section box; otherwise the
            // plan-region / crop box. Link geometry outside it is not displayed, so
            // clashing with it would be invisible to the user.
            BoundingBoxXYZ vol = null;
            // Any failure reading the section or crop box leaves vol null, and then every model
            // element with a box counts as visible.
            try
            {
                if (view is View3D v3 && v3.IsSectionBoxActive)
                {
                    BoundingBoxXYZ sb = v3.GetSectionBox();
                    // The box's own Transform carries its local coordinates into model space;
                    // TransformBox returns the axis-aligned envelope.
                    if (sb != null) vol = TransformBox(sb, sb.Transform);
                }
                else if (view.CropBoxActive)
                {
                    BoundingBoxXYZ cb = view.CropBox;
                    if (cb != null) vol = TransformBox(cb, cb.Transform);
                }
            }
            catch { vol = null; }

            // Keep model elements whose box lies inside the volume of interest.
            Document linkedDoc = link.GetLinkDocument();
            // The caller has already skipped links whose document is not loaded, so linkedDoc is
            // expected to be non-null here.
            foreach (Element e in new FilteredElementCollector(linkedDoc)
                         .WhereElementIsNotElementType()
                         .WhereElementIsViewIndependent())
            {
                if (e?.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                BoundingBoxXYZ bb;
                try { bb = e.get_BoundingBox(null); }
                catch { bb = null; }
                // Elements without a box are left out of the set, so in ActiveView scope they
                // never become candidates, unlike the pool's own prefilter, which keeps them.
                if (bb == null) continue;
                BoundingBoxXYZ wb = TransformBox(bb, xform);
                // Only spatial overlap with the volume is tested; view visibility settings such as
                // hidden categories or filters are not consulted.
                if (vol != null && !GeometryHelper.BoundingBoxOverlaps(wb, vol, 0.0)) continue;
                visible.Add(ElementIdAccessor.AsLong(e.Id));
            }
            return visible;
        }

        /// <summary>
        /// Transforms a view-aligned bounding box by <paramref name="xform"/> and
        /// returns its axis-aligned envelope.
        /// </summary>
        private static BoundingBoxXYZ TransformBox(BoundingBoxXYZ bb, Transform xform)
        {
            if (bb == null) return null;
            // A null or identity transform returns the input object itself rather than a new box.
            if (xform == null || xform.IsIdentity) return bb;
            // Transform all 8 corners of the box then re-axis-align.
            XYZ[] corners = new XYZ[] {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            };
            // Sentinels start inverted so the first corner sets both min and max on each axis.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (XYZ c in corners)
            {
                // The envelope can be larger than the source box under rotation, e.g. a 2×2 ft
                // square turned 45° gives an envelope about 2.83 ft wide.
                XYZ t = xform.OfPoint(c);
                if (t.X < minX) minX = t.X; if (t.X > maxX) maxX = t.X;
                if (t.Y < minY) minY = t.Y; if (t.Y > maxY) maxY = t.Y;
                if (t.Z < minZ) minZ = t.Z; if (t.Z > maxZ) maxZ = t.Z;
            }
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }

        // ------------------------------------------------------------------
        // Pair test
        // ------------------------------------------------------------------

        /// <summary>Test a single resolved pair under transforms.</summary>
        private static ClashHit TestPair(PoolElement a, PoolElement b,
                                         double toleranceMm,
                                         View view,
                                         out ClashHit withinTolerance)
        {
            // withinTolerance is set only when an intersection exists but is shallower than the
            // tolerance.
            withinTolerance = null;

            List<Solid> solidsA = GeometryHelper.GetSolidsInHostCoords(a.Element, a.HostTransform, view);
            List<Solid> solidsB = GeometryHelper.GetSolidsInHostCoords(b.Element, b.HostTransform, view);
            // A side without solids returns null with no tolerance hit, which the caller reports
            // as Clear.
            if (solidsA.Count == 0 || solidsB.Count == 0) return null;

            BoundingBoxXYZ bbA = GeometryHelper.ComputeWorldBoundingBox(solidsA);
            BoundingBoxXYZ bbB = GeometryHelper.ComputeWorldBoundingBox(solidsB);
            double tolFt = toleranceMm * 0.0032808398950131233;
            if (!GeometryHelper.BoundingBoxOverlaps(bbA, bbB, tolFt)) return null;

            (Solid inter, double depthMm, double volMm3, BoundingBoxXYZ interBB) =
                ComputeBestIntersection(solidsA, solidsB);
            // No intersection solid above the volume threshold means the boxes overlapped but the
            // solids did not.
            if (inter == null) return null;

            var hit = BuildHit(a, b, depthMm, volMm3, interBB);
            // A depth exactly equal to the tolerance counts as a clash, e.g. tolerance 5 mm and
            // depth 5 mm returns the hit.
            if (depthMm < toleranceMm)
            {
                withinTolerance = hit;
                return null;    // tolerance hits don't count as "Clash"
            }
            return hit;
        }

        private static (Solid best, double depthMm, double volMm3, BoundingBoxXYZ interBB)
            ComputeBestIntersection(List<Solid> solidsA, List<Solid> solidsB)
        {
            // Every solid of A is intersected with every solid of B, so the cost grows with the
            // product of the two solid counts.
            Solid best = null;
            foreach (Solid sa in solidsA)
                foreach (Solid sb in solidsB)
                {
                    Solid inter;
                    try
                    {
                        // A Boolean operation that throws only skips that one solid pair.
                        inter = BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, BooleanOperationsType.Intersect);
                    }
                    catch { continue; }
                    // Intersections below 1e-12 cubic feet are treated as touching, not as
                    // interference.
                    if (inter == null || inter.Volume < 1.0e-12) continue;
                    // Only the largest-volume intersection is kept, so depth and volume describe
                    // that single solid, not the sum over all pairs.
                    if (best == null || inter.Volume > best.Volume) best = inter;
                }

            if (best == null) return (null, 0, 0, null);

            BoundingBoxXYZ interBB = GeometryHelper.ComputeWorldBoundingBox(best);
            if (interBB == null) return (null, 0, 0, null);

            double dxF = interBB.Max.X - interBB.Min.X;
            double dyF = interBB.Max.Y - interBB.Min.Y;
            double dzF = interBB.Max.Z - interBB.Min.Z;
            // Depth is the smallest axis-aligned extent in feet times 304.8, e.g. an intersection
            // box of 0.5 × 0.1 × 2 ft gives 0.1 ft, or 30.48 mm.
            double depthMm = Math.Min(dxF, Math.Min(dyF, dzF)) * 304.8;
            // Volume in cubic feet is scaled by 304.8³ to cubic millimetres.
            double volMm3 = best.Volume * 2.8316846592000004e+07;
            return (best, depthMm, volMm3, interBB);
        }

        // ------------------------------------------------------------------
        // Resolution helpers
        // ------------------------------------------------------------------

        private static PoolElement ResolveHostElement(UIDocument uidoc, PickedElement picked)
        {
            Document doc = uidoc.Document;
            Element e = doc.GetElement(IdUtil.FromLong(picked.ElementIdValue));
            if (e == null) return null;
            // Host elements need no transform, so identity is stored for use in geometry
            // extraction.
            return new PoolElement
            {
                Element = e,
                OwnerDocument = doc,
                LinkInstance = null,
                HostTransform = Transform.Identity
            };
        }

        private static PoolElement ResolveLinkElement(UIDocument uidoc, PickedElement picked)
        {
            Document doc = uidoc.Document;
            if (string.IsNullOrEmpty(picked.LinkInstanceUniqueId)) return null;
            // The unique id is looked up in the host document; anything that is not a link
            // instance becomes null here.
            RevitLinkInstance link = doc.GetElement(picked.LinkInstanceUniqueId) as RevitLinkInstance;
            Document linkedDoc = link?.GetLinkDocument();
            if (link == null || linkedDoc == null) return null;

            Element e = linkedDoc.GetElement(IdUtil.FromLong(picked.ElementIdValue));
            if (e == null) return null;

            // The total transform places the linked element in host coordinates, matching how the
            // pool entries are built.
            Transform xform = link.GetTotalTransform();
            return new PoolElement
            {
                Element = e,
                OwnerDocument = linkedDoc,
                LinkInstance = link,
                HostTransform = xform
            };
        }

        private static ClashHit BuildHit(PoolElement a, PoolElement b, double depthMm, double volMm3, BoundingBoxXYZ interBB)
        {
            // The hit's centroid and stored box both come from the intersection's box, not from
            // either element.
            return new ClashHit
            {
                ElementAId = a.Element.Id,
                ElementALinkUniqueId = a.LinkInstanceUniqueId,
                ElementACategory = a.Element.Category?.Name ?? "",
                ElementAFamily = ResolveFamilyName(a.Element),
                ElementAType = ResolveTypeName(a.Element),
                ElementBId = b.Element.Id,
                ElementBLinkUniqueId = b.LinkInstanceUniqueId,
                ElementBCategory = b.Element.Category?.Name ?? "",
                ElementBFamily = ResolveFamilyName(b.Element),
                ElementBType = ResolveTypeName(b.Element),
                PenetrationMm = depthMm,
                IntersectionVolumeMm3 = volMm3,
                IntersectionCentroid = GeometryHelper.BoundingBoxCentroid(interBB),
                IntersectionBoundingBox = interBB
            };
        }

        private static string ResolveFamilyName(Element e)
        {
            try
            {
                // Family instances report their symbol's family name; other elements fall back to
                // their ElementType's FamilyName, and any failure yields an empty string.
                if (e is FamilyInstance fi)
                {
                    if (fi.Symbol?.Family != null) return fi.Symbol.Family.Name;
                }
                if (e.Document.GetElement(e.GetTypeId()) is ElementType et) return et.FamilyName ?? "";
                return "";
            }
            catch { return ""; }
        }

        private static string ResolveTypeName(Element e)
        {
            try
            {
                // The type name is preferred; the element's own name is used when no type resolves
                // or the lookup throws.
                if (e.Document.GetElement(e.GetTypeId()) is ElementType et) return et.Name ?? e?.Name ?? "";
                return e?.Name ?? "";
            }
            catch { return e?.Name ?? ""; }
        }
    }
}

/*
 * Collects an element's solids in host-model coordinates, applying a link transform when one is
 * given. Rebar-type elements get a view-based path, and other elements use a fine pass with a
 * coarse fallback. Axis-aligned boxes are then built from the tessellated edge points of those
 * solids. Those boxes feed a tolerant overlap test and a centre-point helper. Lengths are Revit
 * internal feet, and FeetToMm/MmToFeet convert at the edges.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelveRio.InstantClash.Core
{
    internal static class GeometryHelper
    {
        /// <summary>
        /// Solids at or below this volume in cubic feet are skipped as empty or degenerate.
        /// </summary>
        private const double MinVolumeFt3 = 1e-9;
        public const double FeetToMm = 304.8;
        /// <summary>
        /// 1 ft = 304.8 mm exactly, so 120 mm * MmToFeet is about 0.394 ft.
        /// </summary>
        public const double MmToFeet = 1.0 / 304.8;

        public static List<Solid> GetSolidsInHostCoords(Element elem, Transform linkTransform, View view = null)
        {
            var sink = new List<Solid>();
            if (elem == null) return sink;

            // Once a view is given and the element is a reinforcement type, that path's result is
            // returned even when empty, because TryGetReinforcementSolids returns true for all
            // such types.
            if (view != null && TryGetReinforcementSolids(elem, view, linkTransform, sink))
                return sink;

            var opts = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
            };

            try
            {
                var geo = elem.get_Geometry(opts);
                if (geo != null) CollectSolids(geo, sink, linkTransform);
            }
            catch { }

            // The coarse pass, which also includes non-visible objects, runs only when the fine
            // pass produced no solid or threw.
            if (sink.Count == 0)
            {
                try
                {
                    var opts2 = new Options
                    {
                        DetailLevel = ViewDetailLevel.Coarse,
                        ComputeReferences = false,
                        IncludeNonVisibleObjects = true,
                    };
                    var geo2 = elem.get_Geometry(opts2);
                    if (geo2 != null) CollectSolids(geo2, sink, linkTransform);
                }
                catch { }
            }

            return sink;
        }

        private static bool TryGetReinforcementSolids(Element elem, View view, Transform linkTransform, List<Solid> sink)
        {
            // Exact runtime type names are compared, so only these six types take the view-based
            // path and derived or other types do not.
            var name = elem.GetType().FullName ?? "";
            bool isReinf =
                name == "Autodesk.Revit.DB.Structure.Rebar" ||
                name == "Autodesk.Revit.DB.Structure.AreaReinforcement" ||
                name == "Autodesk.Revit.DB.Structure.PathReinforcement" ||
                name == "Autodesk.Revit.DB.Structure.RebarInSystem" ||
                name == "Autodesk.Revit.DB.Structure.FabricArea" ||
                name == "Autodesk.Revit.DB.Structure.FabricSheet";

            if (!isReinf) return false;

            // A given 3D view is used as is; otherwise the first non-template 3D view in the
            // element's document, falling back to the given view.
            View queryView = view is View3D ? view : (FindAny3DView(elem.Document) ?? view);

            try
            {
                // GetFullGeometryForView is looked up by reflection with a single View parameter.
                // When no such method is found, the get_Geometry fallback below supplies the
                // solids. An exception from Invoke goes to the outer catch, which skips that
                // fallback.
                var mi = elem.GetType().GetMethod("GetFullGeometryForView", new[] { typeof(View) });
                if (mi != null)
                {
                    var geo = mi.Invoke(elem, new object[] { queryView }) as GeometryElement;
                    if (geo != null) CollectSolids(geo, sink, linkTransform);
                }

                // FALLBACK: هرگاه 3D بی‌نتیجه ماند، با System.View ساده تلاش کن
                if (sink.Count == 0)
                {
                    try
                    {
                        var opts = new Options
                        {
                            DetailLevel = ViewDetailLevel.Fine,
                            ComputeReferences = false,
                            IncludeNonVisibleObjects = false,
                            View = queryView
                        };
                        var geo2 = elem.get_Geometry(opts);
                        if (geo2 != null) CollectSolids(geo2, sink, linkTransform);
                    }
                    catch { }
                }
            }
            catch { }

            // True for any reinforcement type, meaning "handled", whether or not solids were
            // found.
            return true;
        }

        private static View FindAny3DView(Document doc)
        {
            if (doc == null) return null;
            try
            {
                // Returns the first non-template 3D view in collector order.
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>())
                    if (!v.IsTemplate) return v;
            }
            catch { }
            return null;
        }

        private static void CollectSolids(GeometryElement geoElem, List<Solid> sink, Transform linkTransform)
        {
            foreach (var obj in geoElem)
            {
                if (obj is Solid solid)
                {
                    // Only solids with volume above MinVolumeFt3 and at least one face are kept.
                    if (solid.Volume > MinVolumeFt3 && solid.Faces.Size > 0)
                    {
                        try
                        {
                            // The solid is copied only for a non-identity transform; otherwise the
                            // original is added. A failed transform drops just that solid.
                            var transformed = (linkTransform != null && !linkTransform.IsIdentity)
                                ? SolidUtils.CreateTransformed(solid, linkTransform)
                                : solid;
                            sink.Add(transformed);
                        }
                        catch { }
                    }
                }
                else if (obj is GeometryInstance gi)
                {
                    // Instance geometry is already placed in its document's model coordinates, and
                    // recursion reaches nested instances, with linkTransform applied once at the
                    // leaf solids.
                    var instGeo = gi.GetInstanceGeometry();
                    if (instGeo != null) CollectSolids(instGeo, sink, linkTransform);
                }
            }
        }

        /// <summary>
        /// Extents come only from tessellated edge points: each edge is tessellated and the box
        /// takes the min and max of those points. Null for a null or faceless solid, or when no
        /// points were gathered.
        /// </summary>
        public static BoundingBoxXYZ ComputeWorldBoundingBox(Solid solid)
        {
            if (solid == null || solid.Faces.Size == 0) return null;

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (Edge edge in solid.Edges)
            {
                var curve = edge.AsCurve();
                if (curve == null) continue;
                IList<XYZ> pts = curve.Tessellate();
                if (pts == null) continue;

                foreach (var p in pts)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.Y > maxY) maxY = p.Y;
                    if (p.Z < minZ) minZ = p.Z;
                    if (p.Z > maxZ) maxZ = p.Z;
                }
            }

            // minX still at its seed means no point was seen.
            if (minX == double.MaxValue) return null;

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        /// <summary>
        /// Union of the per-solid boxes, skipping solids that give null; null when the list is
        /// empty or every solid gives null.
        /// </summary>
        public static BoundingBoxXYZ ComputeWorldBoundingBox(List<Solid> solids)
        {
            if (solids == null || solids.Count == 0) return null;

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (var s in solids)
            {
                var bb = ComputeWorldBoundingBox(s);
                if (bb == null) continue;

                if (bb.Min.X < minX) minX = bb.Min.X;
                if (bb.Max.X > maxX) maxX = bb.Max.X;
                if (bb.Min.Y < minY) minY = bb.Min.Y;
                if (bb.Max.Y > maxY) maxY = bb.Max.Y;
                if (bb.Min.Z < minZ) minZ = bb.Min.Z;
                if (bb.Max.Z > maxZ) maxZ = bb.Max.Z;
            }

            if (minX == double.MaxValue) return null;

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        /// <summary>
        /// Inclusive test with the tolerance widening every axis. Example: a.Max.X = 10, b.Min.X =
        /// 10.05, tolerance 0.1 gives 10 &gt;= 9.95, so the X test passes.
        /// </summary>
        public static bool BoundingBoxOverlaps(BoundingBoxXYZ a, BoundingBoxXYZ b, double toleranceFt)
        {
            if (a == null || b == null) return false;

            return a.Min.X <= b.Max.X + toleranceFt &&
                   a.Max.X >= b.Min.X - toleranceFt &&
                   a.Min.Y <= b.Max.Y + toleranceFt &&
                   a.Max.Y >= b.Min.Y - toleranceFt &&
                   a.Min.Z <= b.Max.Z + toleranceFt &&
                   a.Max.Z >= b.Min.Z - toleranceFt;
        }

        public static XYZ BoundingBoxCentroid(BoundingBoxXYZ bb)
        {
            // A null box maps to the origin rather than null.
            if (bb == null) return XYZ.Zero;
            return (bb.Min + bb.Max) * 0.5;
        }
    }
}

using System.Diagnostics;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Coordination.WallProfileCutter;

/// <summary>
/// Static helper that cuts rectangular openings into straight walls; every skip reason increments
/// exactly one counter in Summary. All lengths are in Revit internal feet.
/// </summary>
internal static class WallProfileCutterRunner
{
    /// <summary>Tolerance in feet for matching vertices to the footprint extremes and for the minimum opening size.</summary>
    private const double AxisAlignToleranceFt = 0.005;
    /// <summary>Minimum intersection volume (cu ft) to consider as a valid cut. Filters degenerate slivers.</summary>
    private const double MinIntersectVolumeFt3 = 0.00001;
    /// <summary>A cut profile is treated as rectangular if at least this fraction of boundary vertices
    /// lie on the bounding-box extremes in (U, V) — i.e. their U or V coordinate is at min or max.</summary>
    private const double RectangularityThreshold = 0.95; // 95%

    /// <summary>
    /// Counters for one Run call. WallsAnalyzed counts wall/source pairs, so a wall seen by two
    /// sources is counted twice, while WallsAffected counts distinct walls that received at least
    /// one opening.
    /// </summary>
    public class Summary
    {
        public int SourcesProcessed;
        public int WallsAnalyzed;
        public int WallsAffected;
        public int OpeningsCreated;
        public int SkippedNonRect;
        public int SkippedTooSmall;
        public int SkippedNoIntersect;
        public int SkippedCurvedWall;
        public int SkippedOther;
        public double ElapsedSeconds;
    }

    /// <summary>
    /// Cut host walls with each selected DirectShape/mass/generic solid.
    /// Walls whose cut footprint is a rectangle aligned with the wall's axis
    /// (Horizontal axis = wall direction, Vertical axis = wall's Z) are converted
    /// into wall openings of that footprint.
    /// </summary>
    public static Summary Run(Document doc, IList<Element> sources, View activeView)
    {
        var sw = Stopwatch.StartNew();
        var sum = new Summary();
        // Null or empty input returns an all-zero summary without starting any work;
        // ElapsedSeconds stays 0 in that case.
        if (doc == null || sources == null || sources.Count == 0) return sum;

        var opt = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Coarse
        };

        // Aggregate, across all sources, the set of affected walls (for WallsAffected counter).
        var affectedWallIds = new HashSet<long>();
        // Wall solids are cached across sources so a wall hit by several sources is tessellated
        // once; a null result is cached too, so later lookups of that wall skip straight to
        // SkippedOther.
        var wallSolidCache = new Dictionary<long, Solid>();

        foreach (var src in sources)
        {
            sum.SourcesProcessed++;
            var srcSolid = ExtractLargestSolid(src, opt);
            // Sources without a usable solid are still counted in SourcesProcessed but touch no
            // walls.
            if (srcSolid == null || srcSolid.Volume < MinIntersectVolumeFt3) continue;

            var srcBb = src.get_BoundingBox(null);
            if (srcBb == null) continue;

            // Candidate walls = walls whose bounding box overlaps the source.
            var bbFilter = new BoundingBoxIntersectsFilter(new Outline(srcBb.Min, srcBb.Max));
            // The cheap bounding-box filter runs before the exact solid-intersection filter, so
            // the costly test only sees walls already near the source.
            var solidFilter = new ElementIntersectsSolidFilter(srcSolid);

            // With an active view only walls visible in that view are candidates; pass null to
            // search the whole document.
            var collector = activeView != null
                ? new FilteredElementCollector(doc, activeView.Id).OfClass(typeof(Wall))
                : new FilteredElementCollector(doc).OfClass(typeof(Wall));
            var candidates = collector
                .WherePasses(bbFilter)
                .WherePasses(solidFilter)
                .Cast<Wall>()
                .ToList();

            // Build a merged clip solid covering the union of candidate wall regions.
            // This restricts the per-wall boolean intersect to the part of the source
            // that is actually near walls — never full task space.
            // We use a cheap bbox-extrusion (Z = wall Z range, XY = candidates bbox)
            // and intersect the source with it.
            var clippedSrc = ClipSourceToCandidatesBbox(srcSolid, candidates) ?? srcSolid;

            foreach (var wall in candidates)
            {
                sum.WallsAnalyzed++;
                try
                {
                    // Wall must be a straight Line (vertical or just straight). Skip curved walls.
                    var lc = wall.Location as LocationCurve;
                    // NewOpening with two corner points needs a straight wall axis, so arcs and
                    // other curves are skipped here.
                    if (lc == null || !(lc.Curve is Line wLine)) { sum.SkippedCurvedWall++; continue; }

                    long wid = wall.Id.ToLong();
                    if (!wallSolidCache.TryGetValue(wid, out var wSolid))
                    {
                        wSolid = ExtractLargestSolid(wall, opt);
                        wallSolidCache[wid] = wSolid;
                    }
                    if (wSolid == null) { sum.SkippedOther++; continue; }

                    // Boolean intersect wall ∩ clippedSrc to obtain the cut area
                    // (limited to wall ∩ source-region-near-walls).
                    Solid intersect;
                    try
                    {
                        // The boolean can throw on bad geometry; that failure is counted as
                        // SkippedOther rather than aborting the remaining walls.
                        intersect = BooleanOperationsUtils.ExecuteBooleanOperation(
                            wSolid, clippedSrc, BooleanOperationsType.Intersect);
                    }
                    catch { sum.SkippedOther++; continue; }

                    if (intersect == null || intersect.Volume < MinIntersectVolumeFt3)
                    {
                        sum.SkippedNoIntersect++;
                        continue;
                    }

                    // The wall's local frame is U along the location line from endpoint 0 and V
                    // along world Z; heights are therefore measured relative to the location
                    // line's elevation.
                    var wOrigin = wLine.GetEndPoint(0);
                    var wDir = (wLine.GetEndPoint(1) - wLine.GetEndPoint(0)).Normalize();

                    if (!ProjectToWallLocal(intersect, wOrigin, wDir,
                            out double tMin, out double tMax, out double zMin, out double zMax, out double rectFraction))
                    { sum.SkippedOther++; continue; }

                    // Rectangularity gate: at least 95% of vertices lie on the footprint's rectangle edges,
                    // i.e. the projected outline is (almost exactly) a rectangle.
                    if (rectFraction < RectangularityThreshold)
                    {
                        sum.SkippedNonRect++;
                        continue;
                    }

                    // Openings thinner than 0.005 ft (about 1.5 mm) in either direction are
                    // skipped as too small.
                    if (tMax - tMin < AxisAlignToleranceFt || zMax - zMin < AxisAlignToleranceFt)
                    { sum.SkippedTooSmall++; continue; }

                    // Build opening rectangle on the wall axis plane:
                    // start = wOrigin + wDir*tMin + Z*zMin
                    // end   = wOrigin + wDir*tMax + Z*zMax
                    var p0 = wOrigin + wDir.Multiply(tMin) + XYZ.BasisZ.Multiply(zMin);
                    var p1 = wOrigin + wDir.Multiply(tMax) + XYZ.BasisZ.Multiply(zMax);

                    try
                    {
                        // The rectangle spans tMin..tMax along the wall and zMin..zMax in height;
                        // e.g. tMin 2, tMax 5, zMin 3, zMax 7 gives a 3 ft by 4 ft opening
                        // starting 2 ft from the wall start.
                        var op = doc.Create.NewOpening(wall, p0, p1);
                        if (op != null)
                        {
                            sum.OpeningsCreated++;
                            affectedWallIds.Add(wid);
                        }
                        else sum.SkippedOther++;
                    }
                    catch { sum.SkippedOther++; }
                }
                catch { sum.SkippedOther++; }
            }
        }

        // The set holds distinct wall ids, so several openings in one wall still count as one
        // affected wall.
        sum.WallsAffected = affectedWallIds.Count;
        sw.Stop();
        sum.ElapsedSeconds = sw.Elapsed.TotalSeconds;
        return sum;
    }

    /// <summary>
    /// Build a clip solid = source ∩ extruded(candidates bbox cross-section along Z).
    /// Used to limit boolean intersections with walls (per-wall) to the small region
    /// of the source that overlaps the candidate walls — eliminating super-slow
    /// boolean computation against the full (potentially task-space-sized) source.
    /// Returns null if clipping fails (caller should fall back to using the unclipped source).
    /// </summary>
    private static Solid ClipSourceToCandidatesBbox(Solid src, IList<Wall> candidates)
    {
        // Null means no clipping; the caller then intersects each wall with the full source solid.
        if (src == null || candidates == null || candidates.Count == 0) return null;
        try
        {
            // 1) Union of candidate wall bounding boxes
            double unionMinX = double.MaxValue, unionMinY = double.MaxValue, unionMinZ = double.MaxValue;
            double unionMaxX = double.MinValue, unionMaxY = double.MinValue, unionMaxZ = double.MinValue;
            bool any = false;
            foreach (var w in candidates)
            {
                var bb = w.get_BoundingBox(null);
                if (bb == null) continue;
                if (bb.Min.X < unionMinX) unionMinX = bb.Min.X;
                if (bb.Min.Y < unionMinY) unionMinY = bb.Min.Y;
                if (bb.Min.Z < unionMinZ) unionMinZ = bb.Min.Z;
                if (bb.Max.X > unionMaxX) unionMaxX = bb.Max.X;
                if (bb.Max.Y > unionMaxY) unionMaxY = bb.Max.Y;
                if (bb.Max.Z > unionMaxZ) unionMaxZ = bb.Max.Z;
                any = true;
            }
            // None of the candidates had a bounding box, so there is nothing to clip against.
            if (!any) return null;

            // 1b) Pad the union bbox slightly so the clip keeps the source region around the wall faces.
            const double padXY = 0.5;     // ≈ 6 inch
            // 0.5 ft is exactly 6 inches; the padding keeps source material at the wall faces from
            // being trimmed by the clip box.
            const double padZ  = 0.5;     // = 6 inch
            unionMinX -= padXY; unionMinY -= padXY; unionMinZ -= padZ;
            unionMaxX += padXY; unionMaxY += padXY; unionMaxZ += padZ;

            double zExt = unionMaxZ - unionMinZ;
            // A near-zero height would make a degenerate extrusion, so clipping is abandoned.
            if (zExt < 1e-6) return null;

            // 2) Build cross-section rectangle on XY at z = unionMinZ, then extrude along Z.
            var p00 = new XYZ(unionMinX, unionMinY, unionMinZ);
            var p10 = new XYZ(unionMaxX, unionMinY, unionMinZ);
            var p11 = new XYZ(unionMaxX, unionMaxY, unionMinZ);
            var p01 = new XYZ(unionMinX, unionMaxY, unionMinZ);

            var loop = CurveLoop.Create(new List<Autodesk.Revit.DB.Curve>
            {
                Line.CreateBound(p00, p10),
                Line.CreateBound(p10, p11),
                Line.CreateBound(p11, p01),
                Line.CreateBound(p01, p00),
            });

            Solid clipBox;
            try
            {
                clipBox = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new[] { loop }, XYZ.BasisZ, zExt);
            }
            catch { return null; }
            if (clipBox == null) return null;

            // 3) Intersect src ∩ clipBox.
            Solid clipped;
            try
            {
                clipped = BooleanOperationsUtils.ExecuteBooleanOperation(src, clipBox, BooleanOperationsType.Intersect);
            }
            catch { return null; }

            // An empty or sliver clip result falls back to the unclipped source instead of
            // returning an empty solid.
            if (clipped == null || clipped.Volume < MinIntersectVolumeFt3) return null;
            return clipped;
        }
        catch { return null; }
    }

    /// <summary>Extract the largest Solid visible in the element's geometry, recursing into InstanceGeometry.</summary>
    private static Solid ExtractLargestSolid(Element e, Options opt)
    {
        Solid best = null;
        double bestVol = 0;
        try
        {
            var geo = e.get_Geometry(opt);
            if (geo == null) return null;
            foreach (var go in geo)
            {
                // Only the single largest solid is kept; smaller solids in the same element are
                // ignored, and any exception leaves whatever was found so far.
                if (go is Solid s && s.Volume > bestVol) { best = s; bestVol = s.Volume; continue; }
                if (go is GeometryInstance gi)
                {
                    foreach (var go2 in gi.GetInstanceGeometry())
                        if (go2 is Solid s2 && s2.Volume > bestVol) { best = s2; bestVol = s2.Volume; }
                }
            }
        }
        catch { }
        return best;
    }

    /// <summary>
    /// Project solid's edge endpoints onto wall's local frame:
    ///   t = (origin - wOrigin) · wDir       (along wall axis)
    ///   z = (origin - wOrigin) · Z          (height)
    /// Returns minT/maxT/minZ/maxZ in feet AND rectangularity fraction:
    /// fraction of projected endpoints whose t or z is at min or max (within epsilon),
    /// i.e. lie on the bounding-box edges → indicating the projected outline is a rectangle.
    /// </summary>
    private static bool ProjectToWallLocal(Solid solid, XYZ wOrigin, XYZ wDir,
        out double minU, out double maxU, out double minV, out double maxV, out double rectFraction)
    {
        // Starting at MaxValue and MinValue guarantees the first projected point sets both bounds.
        minU = double.MaxValue; maxU = double.MinValue;
        minV = double.MaxValue; maxV = double.MinValue;
        rectFraction = 0;
        var us = new List<double>(64);
        var vs = new List<double>(64);
        try
        {
            // 1) Solid edges: both endpoints of each edge, projected into UV space
            foreach (Edge edge in solid.Edges)
            {
                var c = edge.AsCurve();
                if (c == null) continue;
                var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
                // Projection is a dot product with the wall direction and world Z; the wall-normal
                // depth is discarded, so the result is the silhouette on the wall plane.
                double au = (a - wOrigin).DotProduct(wDir), av = (a - wOrigin).DotProduct(XYZ.BasisZ);
                double bu = (b - wOrigin).DotProduct(wDir), bv = (b - wOrigin).DotProduct(XYZ.BasisZ);
                us.Add(au); vs.Add(av); us.Add(bu); vs.Add(bv);
                if (au < minU) minU = au; if (au > maxU) maxU = au;
                if (bu < minU) minU = bu; if (bu > maxU) maxU = bu;
                if (av < minV) minV = av; if (av > maxV) maxV = av;
                if (bv < minV) minV = bv; if (bv > maxV) maxV = bv;
            }

            // 2) Compute fraction of vertices on the bounding-box perimeter (within ~0.005 ft tolerance).
            int total = us.Count;
            // No edges means no footprint; the caller counts this as SkippedOther.
            if (total == 0) return false;
            int onEdge = 0;
            bool cLL = false, cLH = false, cHL = false, cHH = false;
            for (int i = 0; i < total; i++)
            {
                double u = us[i], v = vs[i];
                bool uOn = Math.Abs(u - minU) < AxisAlignToleranceFt || Math.Abs(u - maxU) < AxisAlignToleranceFt;
                bool vOn = Math.Abs(v - minV) < AxisAlignToleranceFt || Math.Abs(v - maxV) < AxisAlignToleranceFt;
                // A point counts as on the rectangle if either coordinate lies within 0.005 ft of
                // a bound, so interior points lower the fraction; e.g. 19 of 20 endpoints on the
                // boundary gives 0.95, which just passes the threshold.
                if (uOn || vOn) onEdge++;
                bool uLo = Math.Abs(u - minU) < AxisAlignToleranceFt, uHi = Math.Abs(u - maxU) < AxisAlignToleranceFt;
                bool vLo = Math.Abs(v - minV) < AxisAlignToleranceFt, vHi = Math.Abs(v - maxV) < AxisAlignToleranceFt;
                if (uLo && vLo) cLL = true;
                if (uLo && vHi) cLH = true;
                if (uHi && vLo) cHL = true;
                if (uHi && vHi) cHH = true;
            }
            // All four bounding-box corners must carry a vertex for the outline to be a rectangle.
            rectFraction = (cLL && cLH && cHL && cHH) ? (double)onEdge / total : 0;

            return true;
        }
        catch { return false; }
    }
}

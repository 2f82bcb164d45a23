/*
 * Creates a linear dimension between two Revit elements inside one transaction and reports the
 * outcome as an anonymous object with an ok flag. Execute resolves the view and both elements,
 * then asks ResolveReference for a dimensionable Reference and a representative point for each
 * element. It builds the dimension line parallel to the segment between those points, shifted
 * sideways by offsetFeet. Each failure path returns ok = false with an error message rather than
 * throwing, and the whole body runs through RevitApiBridge.InvokeAsync under the name
 * "add_dimension".
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Annotations;

/// <summary>
/// Places a linear dimension between two element faces in a view. Both
/// ends must be References the Reference helper can resolve — walls,
/// grids, levels, and reference planes work directly; everything else
/// falls back to geometry extraction.
/// </summary>
internal static class AddDimensionTool
{
    [PilotTool("add_dimension",
        "Adds a linear dimension between two elements in a view. Works best for walls, grids, levels, and reference planes — anything else falls back to geometry-edge references and may fail. Dimension line auto-offsets from the elements; tweak with offsetFeet (default 3 ft).",
        ReadOnly = false,
        Category = "Annotations",
        Summary  = "Creates a linear dimension between two elements in a view.")]
    public static async Task<object?> Execute(
        [PilotParam("First element id (wall, grid, level, reference plane preferred).", Required = true)]
        long elementId1,
        [PilotParam("Second element id.", Required = true)]
        long elementId2,
        [PilotParam("Id of the view to place the dimension in. Default: 0 = active view.", Required=false)]
        long viewId = 0,
        [PilotParam("Distance from the elements at which to place the dimension line, in feet. Default: 3.", Required=false)]
        double offsetFeet = 3.0)
        => await RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return new { ok = false, error = "No active Revit document." };

            View? view;
            // Any viewId of zero or below selects the active view; a positive id that is not a
            // View returns an error instead of falling back.
            if (viewId > 0)
            {
                view = doc.GetElement(IdUtil.FromLong(viewId)) as View;
                if (view is null) return new { ok = false, error = $"View {viewId} not found." };
            }
            else
            {
                view = doc.ActiveView;
                if (view is null) return new { ok = false, error = "No active view." };
            }

            var el1 = doc.GetElement(IdUtil.FromLong(elementId1));
            var el2 = doc.GetElement(IdUtil.FromLong(elementId2));
            if (el1 is null) return new { ok = false, error = $"Element {elementId1} not found." };
            if (el2 is null) return new { ok = false, error = $"Element {elementId2} not found." };

            var (ref1, pt1) = ResolveReference(el1);
            var (ref2, pt2) = ResolveReference(el2);

            // Both ends must resolve; ResolveReference reports failure as a null reference paired
            // with a zero point.
            if (ref1 is null || ref2 is null)
                return new { ok = false, error = "Could not extract dimensionable references. Try walls, grids, levels, or reference planes." };

            // Direction: from element 1 to element 2
            var dir = (pt2 - pt1);
            // Two points closer than 1e-6 feet give no direction to normalize, so the call stops
            // before Normalize.
            if (dir.GetLength() < 1e-6)
                return new { ok = false, error = "References resolve to the same point." };

            dir = dir.Normalize();
            // Perpendicular (counterclockwise 90° rotation in XY; fallback to BasisY if result is degenerate)
            var perp = new XYZ(-dir.Y, dir.X, 0);
            // The XY rotation collapses to zero only when dir points straight along Z, as with two
            // levels whose points are (0,0,10) and (0,0,20); BasisY then shifts the line sideways
            // to (0,3,10)–(0,3,20) at the default offset.
            if (perp.GetLength() < 1e-9)
                perp = XYZ.BasisY;

            // mid is only reported back in the result; the dimension line itself is built from the
            // offset end points.
            var mid    = (pt1 + pt2) * 0.5;
            var offset = perp * offsetFeet;

            // Line passes through the element location points offset perpendicular
            var p1 = pt1 + offset;
            // Example: pt1 (0,0,0) and pt2 (10,0,0) give dir (1,0,0) and perp (0,1,0), so with the
            // default 3 ft the line runs from (0,3,0) to (10,3,0).
            var p2 = pt2 + offset;
            var dimLine = Line.CreateBound(p1, p2);

            var refs = new ReferenceArray();
            refs.Append(ref1);
            refs.Append(ref2);

            Dimension? dim;
            try
            {
                // If NewDimension throws, the transaction is disposed without Commit, so no change
                // is kept and the exception message becomes the error.
                using var t = new Transaction(doc, "Add dimension");
                t.Start();
                dim = doc.Create.NewDimension(view, dimLine, refs);
                t.Commit();
            }
            catch (Exception ex)
            {
                return new { ok = false, error = "Dimension creation failed: " + ex.Message };
            }

            if (dim is null) return new { ok = false, error = "NewDimension returned null." };

            // ValueString is read through SafeStr, so a failing read yields null instead of
            // discarding a result whose transaction has already committed.
            return new
            {
                ok = true,
                dimensionId = IdUtil.ToLong(dim.Id),
                viewId = IdUtil.ToLong(view.Id),
                viewName = view.Name,
                value = SafeStr(() => dim.ValueString),
                midpoint = new { x = mid.X, y = mid.Y, z = mid.Z },
                message = "Dimension placed in '" + view.Name + "'."
            };
        }, "add_dimension");


    // ─── Reference resolution ───────────────────────────────────────────────
    //
    // For walls/grids/levels/ref planes we can use the element's own Reference.
    // For everything else we fall back to the first face's reference and a
    // face-center XYZ.
    private static (Reference? reference, XYZ point) ResolveReference(Element el)
    {
        // Grid
        if (el is Grid grid)
        {
            // A grid whose Curve is null skips this branch and, matching no other type, ends in
            // the geometry fallback.
            var crv = grid.Curve;
            if (crv is not null)
            {
                var mid = (crv.GetEndPoint(0) + crv.GetEndPoint(1)) * 0.5;
                return (new Reference(grid), mid);
            }
        }

        // Level
        if (el is Level level)
        {
            var elev = level.Elevation;
            // Only the elevation carries information; X and Y are zero, so the direction between
            // two levels always lies along Z.
            return (new Reference(level), new XYZ(0, 0, elev));
        }

        // Reference plane
        if (el is ReferencePlane rp)
        {
            var line = Line.CreateBound(rp.BubbleEnd, rp.FreeEnd);
            var mid  = (rp.BubbleEnd + rp.FreeEnd) * 0.5;
            // The reference comes from GetReference, and the point is the midpoint of the bubble
            // and free ends.
            var rr   = rp.GetReference();
            return (rr, mid);
        }

        // Wall
        if (el is Wall wall && wall.Location is LocationCurve lc && lc.Curve is not null)
        {
            var mid = (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5;
            return (new Reference(wall), mid);
        }

        // Fallback: first face reference + face center point.
        try
        {
            // ComputeReferences must be on, or faces come back without references and the loop
            // below finds none.
            var opts = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
            var geom = el.get_Geometry(opts);
            if (geom is not null)
            {
                foreach (var obj in geom)
                {
                    if (obj is Solid solid && solid.Faces.Size > 0)
                    {
                        foreach (Face face in solid.Faces)
                        {
                            if (face.Reference is not null)
                            {
                                // The point is the face evaluated at the centre of its UV bounding
                                // box; for example, UV min (0,0) and max (4,2) give (2,1).
                                var bbUV = face.GetBoundingBox();
                                var midUV = (bbUV.Min + bbUV.Max) * 0.5;
                                var pt = face.Evaluate(midUV);
                                return (face.Reference, pt);
                            }
                        }
                    }
                }
            }
        }
        catch { }

        // Reached when no branch matches, no solid face has a reference, or geometry extraction
        // threw; Execute treats the null reference as failure.
        return (null, XYZ.Zero);
    }

    /// <summary>
    /// Runs f and turns any exception into null.
    /// </summary>
    private static string? SafeStr(Func<string?> f) { try { return f(); } catch { return null; } }
}

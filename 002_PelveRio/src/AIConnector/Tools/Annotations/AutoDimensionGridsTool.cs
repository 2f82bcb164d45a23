using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Annotations;

/// <summary>
/// <c>auto_dimension_grids</c> — adds chained dimensions across all grids in a plan view, one
/// dimension string per grid axis (horizontal grids along the left, vertical grids along the top).
/// </summary>
/// <remarks>
/// This tool is the grid-dimensioning counterpart of the QA tool <see cref="FindUntaggedElementsTool"/>.
///
/// <para><b>Algorithm.</b> Partition the visible grids by curve direction (horizontal vs vertical).
/// For each orientation, sort by perpendicular position and create one chained dimension offset
/// from the grid bounds (horizontal grids: at <c>bboxMin.X - offset</c>, left of the grids;
/// vertical grids: at <c>bboxMax.Y + offset</c>, above the grids).
/// Reports each axis separately in the result — if one axis fails the other still lands.</para>
///
/// <para><b>Curve direction.</b> A grid is horizontal if the |X| extent of its end-point vector is
/// greater than or equal to its |Y| extent; else vertical. Grids shorter than 1e-6 ft, curved or
/// multi-segment grids are skipped and reported per-grid in <c>skipped[]</c> so the user sees what
/// didn't get a dim.</para>
///
/// <para><b>Capping.</b> Each axis is hard-capped at <c>MaxGridsPerAxis</c> (200). If a cap fires,
/// the relevant axis dim is skipped and an error is surfaced for that axis.</para>
///
/// <para><b>View filter.</b> Plan views only — section / 3D views would need different reference
/// handling. Rejected up-front with a clear message when the active view is wrong.</para>
///
/// <para><b>Token.</b> Headless-callable — pure Revit-API + Doc.Create.NewDimension, no file I/O.</para>
/// </remarks>
internal static class AutoDimensionGridsTool
{
    /// <summary>Hard cap on grids per axis.</summary>
    private const int MaxGridsPerAxis = 200;

    /// <summary>Default offset distance of the dim line from the grid bounds, in feet.</summary>
    private const double DefaultOffsetFeet = 6.0;

    [PilotTool("auto_dimension_grids",
        "Adds chained dimensions across all grids in a plan view, one dim string per axis "
            + "(horizontal grids dimensioned together, vertical grids dimensioned together). Use "
            + "for 'gridlerine dimension koy', 'auto-dimension the grid'. Default places dim "
            + "linesDefaultOffsetFeet ft beyond the grid bounds. Only works in FloorPlan / "
            + "CeilingPlan / StructuralPlan views. Curved or multi-segment grids are skipped "
            + "(reported). Capped at 200 grids per axis.",
        ReadOnly = false, Category = "Annotations",
        Summary = "Auto-dimensions every grid in a plan view (one dim string per axis).")]
    public static async Task<object?> Execute(
        [PilotParam("Id of the view to dimension. Default: 0 = active view.", Required = false)]
        long viewId = 0,
        [PilotParam("Offset of the dim line from the grid bounds, in feet. Default: 6.", Required = false)]
        double offsetFeet = DefaultOffsetFeet,
        [PilotParam("If true, dimension horizontal-running grids. Default: true.", Required = false)]
        bool includeHorizontal = true,
        [PilotParam("If true, dimension vertical-running grids. Default: true.", Required = false)]
        bool includeVertical = true)
    {
        // A negative offset falls back to the default rather than flipping the dimension line
        // inside the grid bounds; zero is kept and puts the line right on the bounds.
        if (offsetFeet < 0) offsetFeet = DefaultOffsetFeet;

        // Everything below runs through the bridge because Revit API calls and transactions have
        // to happen on Revit's own API context, not on the caller's thread.
        return await RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null) return new { ok = false, error = "No active Revit document." };

            View? view;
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

            // Only ViewPlan passes, so section, elevation, 3D and drafting views are all turned
            // away here before any transaction is opened.
            if (view is not ViewPlan)
            {
                return new
                {
                    ok = false,
                    viewType = view.ViewType.ToString(),
                    error = "auto_dimension_grids only supports plan views "
                        + "(FloorPlan / CeilingPlan / StructuralPlan). Active view is '"
                        + view.Name + "' (" + view.ViewType.ToString() + ").",
                };
            }

            // The collector is scoped to the view, so only grids visible in it are dimensioned,
            // and hidden grids are left out of the bounds as well.
            List<Grid> grids = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Grid)).Cast<Grid>().ToList();

            if (grids.Count == 0)
            {
                return new { ok = true, dimensionCount = 0,
                    message = $"No grids visible in '{view.Name}'." };
            }

            // Partition by direction + enforce per-grid line-shape.
            var horizontal = new List<Grid>();
            var vertical = new List<Grid>();
            var skipped = new List<object>();
            foreach (Grid grid in grids)
            {
                Curve? curve = null;
                // A grid whose Curve getter throws is handled like one with no curve and reported
                // in skipped, so it does not abort the whole run.
                try { curve = grid.Curve; } catch { }

                // Only straight Line curves are kept; arcs and multi-segment grids have no single
                // direction to sort on and are skipped.
                if (curve is not Line line)
                {
                    skipped.Add(new
                    {
                        id = IdUtil.ToLong(grid.Id),
                        name = grid.Name,
                        reason = curve is null ? "Grid has no readable curve" : "Curved or multi-segment grid",
                    });
                    continue;
                }

                XYZ dir = line.GetEndPoint(1) - line.GetEndPoint(0);
                if (dir.GetLength() < 1e-6)
                {
                    skipped.Add(new { id = IdUtil.ToLong(grid.Id), name = grid.Name, reason = "Zero-length grid curve" });
                    continue;
                }

                // Ties go to horizontal, so an exact 45-degree grid lands in the horizontal chain.
                // For example, a direction of (10, 10) counts as horizontal, and (9.9, 10) counts
                // as vertical.
                if (Math.Abs(dir.X) >= Math.Abs(dir.Y)) horizontal.Add(grid);
                else vertical.Add(grid);
            }

            // The bounds include every line grid in the view, even those that are skipped or left
            // out by the include flags, so the offset is measured from the overall extent of the
            // grids.
            ComputeGridBounds(grids.Select(g => g.Curve).OfType<Line>().ToList(), out XYZ bboxMin, out XYZ bboxMax);

            int hDims = 0;
            int vDims = 0;
            string? hError = null;
            string? vError = null;
            long? hDimId = null;
            long? vDimId = null;

            // Both axes share one transaction, so a failure on one axis is kept in its error field
            // while the other axis's dimension is still committed.
            using (Transaction tx = new(doc, "Auto-dimension grids"))
            {
                tx.Start();

                // At least two references are needed for a dimension, so an axis with zero or one
                // grid creates nothing and reports no error either.
                if (includeHorizontal && horizontal.Count >= 2)
                {
                    if (horizontal.Count > MaxGridsPerAxis)
                    {
                        hError = $"Horizontal-grid count {horizontal.Count} exceeds cap ({MaxGridsPerAxis}).";
                    }
                    else
                    {
                        // Sort by perpendicular position (along Y) so the chain visually flows
                        // from one end to the other.
                        var sorted = horizontal
                            .Select(g => new { Grid = g, Y = ((Line)g.Curve).GetEndPoint(0).Y })
                            .OrderBy(x => x.Y).ToList();

                        // The dimension line runs vertically, offset to the left of the leftmost
                        // grid end. With bboxMin.X = 0 and an offset of 6, it sits at X = -6.
                        double dimX = bboxMin.X - offsetFeet;
                        double y0 = sorted.First().Y;
                        double y1 = sorted.Last().Y;
                        try
                        {
                            // Line.CreateBound throws when y0 and y1 are equal, which happens when
                            // every horizontal grid shares the same Y; the catch below reports it
                            // as this axis's error.
                            Line dimLine = Line.CreateBound(new XYZ(dimX, y0, 0), new XYZ(dimX, y1, 0));

                            var refs = new ReferenceArray();
                            foreach (var s in sorted) refs.Append(new Reference(s.Grid));

                            Dimension? dim = doc.Create.NewDimension(view, dimLine, refs);
                            if (dim is not null)
                            {
                                // The count is the number of grids referenced, not the number of
                                // dimensions; each axis produces at most one dimension element.
                                hDims = sorted.Count;
                                hDimId = IdUtil.ToLong(dim.Id);
                            }
                            else
                            {
                                hError = "NewDimension returned null.";
                            }
                        }
                        catch (Exception ex) { hError = "Horizontal dim failed: " + ex.Message; }
                    }
                }

                if (includeVertical && vertical.Count >= 2)
                {
                    if (vertical.Count > MaxGridsPerAxis)
                    {
                        vError = $"Vertical-grid count {vertical.Count} exceeds cap ({MaxGridsPerAxis}).";
                    }
                    else
                    {
                        var sorted = vertical
                            .Select(g => new { Grid = g, X = ((Line)g.Curve).GetEndPoint(0).X })
                            .OrderBy(x => x.X).ToList();

                        // The names are swapped here: dimX holds a Y coordinate and y0/y1 hold X
                        // coordinates. The line runs horizontally above the grids at bboxMax.Y
                        // plus the offset.
                        double dimX = bboxMax.Y + offsetFeet;
                        double y0 = sorted.First().X;
                        double y1 = sorted.Last().X;
                        try
                        {
                            // As on the horizontal axis, vertical grids that all share one X make
                            // this call throw, and the catch reports it.
                            Line dimLine = Line.CreateBound(new XYZ(y0, dimX, 0), new XYZ(y1, dimX, 0));

                            var refs = new ReferenceArray();
                            foreach (var s in sorted) refs.Append(new Reference(s.Grid));

                            Dimension? dim = doc.Create.NewDimension(view, dimLine, refs);
                            if (dim is not null)
                            {
                                vDims = sorted.Count;
                                vDimId = IdUtil.ToLong(dim.Id);
                            }
                            else
                            {
                                vError = "NewDimension returned null.";
                            }
                        }
                        catch (Exception ex) { vError = "Vertical dim failed: " + ex.Message; }
                    }
                }

                tx.Commit();
            }

            // ok is true when either axis produced a dimension. A view with fewer than two grids
            // on each axis returns ok = false with both errors left null.
            bool anyOk = hDims > 0 || vDims > 0;
            return new
            {
                ok = anyOk,
                viewId = IdUtil.ToLong(view.Id), viewName = view.Name,
                horizontalDimensionCount = hDims,
                verticalDimensionCount = vDims,
                horizontalDimensionId = hDimId,
                verticalDimensionId = vDimId,
                horizontalError = hError,
                verticalError = vError,
                skipped,
                message = anyOk
                    ? $"Created dimensions: {hDims} horizontal grid(s), {vDims} vertical grid(s)."
                    : "No dimensions created. See horizontalError / verticalError.",
            };
        }, "auto_dimension_grids");
    }

    /// <summary>Computes the XY bounding box of a list of <see cref="Line"/>s (zero when empty).</summary>
    private static void ComputeGridBounds(List<Line> lines, out XYZ min, out XYZ max)
    {
        // Returning zero bounds here only matters when no grid is a Line; in that case neither
        // axis has grids to dimension.
        if (lines is null || lines.Count == 0)
        {
            min = XYZ.Zero;
            max = XYZ.Zero;
            return;
        }

        // The maxima start at double.MinValue, which is the most negative double rather than the
        // smallest positive one, so any real coordinate replaces it.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (Line l in lines)
        {
            XYZ a = l.GetEndPoint(0);
            XYZ b = l.GetEndPoint(1);
            minX = Math.Min(minX, Math.Min(a.X, b.X));
            minY = Math.Min(minY, Math.Min(a.Y, b.Y));
            maxX = Math.Max(maxX, Math.Max(a.X, b.X));
            maxY = Math.Max(maxY, Math.Max(a.Y, b.Y));
        }

        min = new XYZ(minX, minY, 0);
        max = new XYZ(maxX, maxY, 0);
    }
}

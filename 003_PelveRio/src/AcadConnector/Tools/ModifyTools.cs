/*
 * Implements modify tools that take a handle list (or one handle), open the entities in one
 * transaction, apply a prebuilt Matrix3d or a clone, offset, explode, erase or property change,
 * then commit and return an anonymous object with ok and counters. Each handle is processed in its
 * own try, so one bad entry is counted as skipped instead of ending the batch, and the whole batch
 * commits together at the end. Validation failures return { ok = false, error } either before a
 * transaction starts or inside it before Commit, so nothing is written. Tools that create entities
 * append each one to the record from AcadToolHelpers.ModelSpace and register it with the
 * transaction before transforming it or reading its handle. The property and explode tools pass
 * through BulkChangeGate first and may return a read-only preview instead of changing anything.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools;

/// <summary>AutoCAD tools for modifying existing entities — move, copy, rotate, scale, mirror,
/// offset, arrays, erase, and property changes. All run on the main thread via
/// <see cref="AcadApiBridge.InvokeAsync"/> and are addressed by their database handle (hex
/// string), resolved with <see cref="AcadToolHelpers.ResolveHandle"/>.</summary>
internal static class ModifyTools
{
    /// <summary>Split a comma/semicolon/whitespace-separated handle list into trimmed, non-empty
    /// entries.</summary>
    private static List<string> SplitHandles(string? handles)
    {
        // Null, empty or all-whitespace input gives an empty list rather than null, so every
        // caller rejects the request by testing Count == 0.
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(handles)) return list;

        // Any mix of separators works, e.g. "2A1, 2A2;;2A3" becomes 2A1, 2A2 and 2A3, and
        // RemoveEmptyEntries drops the gaps left by doubled separators. Duplicates are kept, so a
        // handle listed twice is processed twice by the caller.
        var parts = handles.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            // Trim still strips whitespace characters that are not in the separator set, such as a
            // form feed, so an entry made only of those is not added.
            var t = p.Trim();
            if (t.Length > 0) list.Add(t);
        }
        return list;
    }

    /// <summary>
    /// Entities are transformed in place, so their handles do not change and the result reports
    /// counts rather than new handles.
    /// </summary>
    [PilotTool("move_entities",
        "Move (translate) one or more model-space entities by a displacement vector in drawing units. Entities are addressed by comma-separated hex handles. dz defaults to 0 for 2D drawings. Returns how many entities moved.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Translate entities by dx,dy,dz")]
    public static Task<object?> MoveEntities(
        [PilotParam("Comma-separated entity handles (hex), e.g. \"2A1,2A2\".")]
        string handles,
        [PilotParam("X displacement in drawing units.")] double dx,
        [PilotParam("Y displacement in drawing units.")] double dy,
        [PilotParam("Z displacement in drawing units (default 0).", Required = false)] double dz = 0)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            // The (object?) cast fixes the lambda's return type, so the later anonymous objects of
            // different shapes can all come back through the same delegate.
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };

            int moved = 0, skipped = 0;
            // One displacement matrix is built up front and reused for every entity; e.g. dx=5,
            // dy=-2 sends a point at (1,1,0) to (6,-1,0).
            var matrix = Matrix3d.Displacement(new Vector3d(dx, dy, dz));

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var h in list)
                {
                    // A malformed handle or an entity that rejects the transform only increments
                    // skipped here; the other entities in the batch still move.
                    try
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, h);
                        // A handle that resolves to nothing, or to an object that is not an
                        // Entity, counts as skipped rather than failing the call.
                        if (id.IsNull) { skipped++; continue; }
                        // ForWrite is needed because TransformBy changes the stored geometry.
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent == null) { skipped++; continue; }
                        ent.TransformBy(matrix);
                        moved++;
                    }
                    catch { skipped++; }
                }
                // Commit applies all moves together; ok is true even if every handle was skipped,
                // so callers must read moved and skipped.
                tr.Commit();
            }
            return new { ok = true, moved, skipped };
        });

    /// <summary>
    /// Unlike move, the sources are only read and the results are new objects, so the response
    /// lists the copies' handles.
    /// </summary>
    [PilotTool("copy_entities",
        "Copy one or more model-space entities by a displacement vector (drawing units), leaving the originals in place. Entities are addressed by comma-separated hex handles. dz defaults to 0. Returns the new copy handles.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Copy entities by dx,dy,dz")]
    public static Task<object?> CopyEntities(
        [PilotParam("Comma-separated entity handles (hex) to copy.")] string handles,
        [PilotParam("X displacement of the copies in drawing units.")] double dx,
        [PilotParam("Y displacement of the copies in drawing units.")] double dy,
        [PilotParam("Z displacement in drawing units (default 0).", Required = false)] double dz = 0)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };

            var newHandles = new List<string>();
            int skipped = 0;
            var matrix = Matrix3d.Displacement(new Vector3d(dx, dy, dz));

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The model-space record is opened for write once, before the loop, because every
                // clone is appended to it.
                var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                foreach (var h in list)
                {
                    try
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, h);
                        if (id.IsNull) { skipped++; continue; }
                        // The source is opened for read only; Clone makes an in-memory copy that
                        // is not yet part of the database.
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) { skipped++; continue; }

                        var clone = ent.Clone() as Entity;
                        if (clone == null) { skipped++; continue; }
                        // The clone is appended and registered with the transaction before it is
                        // transformed, so it has a database handle by the time that handle is
                        // read. It always lands in this model-space record, whatever record the
                        // source belonged to.
                        ms.AppendEntity(clone);
                        tr.AddNewlyCreatedDBObject(clone, true);
                        // Only the database-resident clone is displaced; the source keeps its
                        // position.
                        clone.TransformBy(matrix);
                        newHandles.Add(clone.Handle.ToString());
                    }
                    catch { skipped++; }
                }
                tr.Commit();
            }
            // copied is taken from the collected handles, so it always equals new_handles.Count.
            return new { ok = true, copied = newHandles.Count, skipped, new_handles = newHandles };
        });

    /// <summary>
    /// The rotation is applied in place, so the rotated entities keep their handles.
    /// </summary>
    [PilotTool("rotate_entities",
        "Rotate one or more model-space entities about a base point. The angle is in DEGREES (counter-clockwise positive) and is converted to radians internally; rotation is about the world Z axis. Entities are addressed by comma-separated hex handles. Returns how many entities rotated.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Rotate entities about a base point (degrees)")]
    public static Task<object?> RotateEntities(
        [PilotParam("Comma-separated entity handles (hex).")] string handles,
        [PilotParam("Base point X in drawing units.")] double baseX,
        [PilotParam("Base point Y in drawing units.")] double baseY,
        [PilotParam("Rotation angle in DEGREES (counter-clockwise positive).")] double angleDeg)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };

            int rotated = 0, skipped = 0;
            // Degrees become radians here, e.g. 90 becomes π/2 ≈ 1.5708; a negative angle turns
            // clockwise.
            double angleRad = angleDeg * Math.PI / 180.0;
            // The pivot is placed at Z = 0 on the world Z axis, so the axis is the vertical line
            // through (baseX, baseY) and an entity at any elevation keeps its Z.
            var matrix = Matrix3d.Rotation(angleRad, Vector3d.ZAxis, new Point3d(baseX, baseY, 0));

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var h in list)
                {
                    try
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, h);
                        if (id.IsNull) { skipped++; continue; }
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent == null) { skipped++; continue; }
                        ent.TransformBy(matrix);
                        rotated++;
                    }
                    catch { skipped++; }
                }
                tr.Commit();
            }
            // angleDeg is echoed back in degrees, exactly as the caller supplied it.
            return new { ok = true, rotated, skipped, angleDeg };
        });

    [PilotTool("scale_entities",
        "Uniformly scale one or more model-space entities about a base point by a factor (>0; e.g. 2.0 doubles, 0.5 halves). Entities are addressed by comma-separated hex handles. Returns how many entities scaled.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Uniformly scale entities about a base point")]
    public static Task<object?> ScaleEntities(
        [PilotParam("Comma-separated entity handles (hex).")] string handles,
        [PilotParam("Base point X in drawing units.")] double baseX,
        [PilotParam("Base point Y in drawing units.")] double baseY,
        [PilotParam("Uniform scale factor (>0). 2.0 = double size, 0.5 = half.")] double factor)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };
            // Only an exact zero is turned away, before any transaction starts, because a zero
            // factor would collapse all geometry onto the base point.
            if (factor == 0) return new { ok = false, error = "Scale factor must be non-zero." };

            int scaled = 0, skipped = 0;
            // Each point moves to base + factor·(point − base), with the base at Z = 0; e.g.
            // factor 2 about (10,0) sends (15,0) to (20,0).
            var matrix = Matrix3d.Scaling(factor, new Point3d(baseX, baseY, 0));

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var h in list)
                {
                    try
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, h);
                        if (id.IsNull) { skipped++; continue; }
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent == null) { skipped++; continue; }
                        ent.TransformBy(matrix);
                        scaled++;
                    }
                    catch { skipped++; }
                }
                tr.Commit();
            }
            return new { ok = true, scaled, skipped, factor };
        });

    /// <summary>
    /// The result reports only the handles of the new mirrored clones.
    /// </summary>
    [PilotTool("mirror_entities",
        "Mirror one or more model-space entities across a line defined by two points (x1,y1)-(x2,y2) in drawing units. By default the originals are kept and mirrored copies are added; set eraseSource=true to remove the originals. Entities are addressed by comma-separated hex handles. Returns the new mirrored-copy handles.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Mirror entities across a line")]
    public static Task<object?> MirrorEntities(
        [PilotParam("Comma-separated entity handles (hex).")] string handles,
        [PilotParam("Mirror line first point X.")] double x1,
        [PilotParam("Mirror line first point Y.")] double y1,
        [PilotParam("Mirror line second point X.")] double x2,
        [PilotParam("Mirror line second point Y.")] double y2,
        [PilotParam("If true, delete the original entities (default false = keep both).", Required = false)]
        bool eraseSource = false)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };

            var p1 = new Point3d(x1, y1, 0);
            var p2 = new Point3d(x2, y2, 0);
            // IsEqualTo compares using the default geometric tolerance, so nearly coincident
            // points are rejected as well, before a matrix or transaction exists.
            if (p1.IsEqualTo(p2)) return new { ok = false, error = "Mirror line endpoints must be different." };

            var newHandles = new List<string>();
            int skipped = 0;
            // The matrix reflects across the line through p1 and p2; e.g. the line (0,0)-(1,0)
            // maps (3,4) to (3,-4).
            var matrix = Matrix3d.Mirroring(new Line3d(p1, p2));

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                foreach (var h in list)
                {
                    try
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, h);
                        if (id.IsNull) { skipped++; continue; }
                        // The source is opened for read for cloning and is reopened for write only
                        // when it must be erased.
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) { skipped++; continue; }

                        var clone = ent.Clone() as Entity;
                        if (clone == null) { skipped++; continue; }
                        ms.AppendEntity(clone);
                        tr.AddNewlyCreatedDBObject(clone, true);
                        clone.TransformBy(matrix);
                        newHandles.Add(clone.Handle.ToString());

                        if (eraseSource)
                        {
                            // The original is erased only after its mirrored clone has been
                            // appended, so a failure while cloning leaves the original in place.
                            var original = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            original?.Erase();
                        }
                    }
                    catch { skipped++; }
                }
                tr.Commit();
            }
            // mirrored counts clones that received a handle, while erased_source echoes the flag
            // rather than counting erasures.
            return new
            {
                ok = true,
                mirrored = newHandles.Count,
                skipped,
                erased_source = eraseSource,
                new_handles = newHandles
            };
        });

    [PilotTool("offset_entities",
        "Offset a single curve (line, polyline, arc, circle, spline, ellipse) by a distance in drawing units, creating parallel copies. Sign of the distance selects the side. Fails if the addressed entity is not a curve. Entity is addressed by its hex handle. Returns the new offset-curve handles.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Offset a curve by a distance")]
    public static Task<object?> OffsetEntities(
        [PilotParam("Handle (hex) of a single curve to offset.")] string handle,
        [PilotParam("Offset distance in drawing units (sign chooses the side).")] double distance)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            // This tool takes exactly one handle and does not split the string, so a
            // comma-separated list reaches ResolveHandle as one value.
            if (string.IsNullOrWhiteSpace(handle))
                return (object?)new { ok = false, error = "No handle provided." };

            var newHandles = new List<string>();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var id = AcadToolHelpers.ResolveHandle(db, handle);
                // Returning from inside the using disposes the transaction without Commit, so
                // nothing is written for an unknown handle or a non-curve.
                if (id.IsNull) return new { ok = false, error = $"Handle not found: {handle}" };

                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                // The as Curve cast decides eligibility: lines, arcs, circles and polylines pass,
                // while text or block references come back null.
                if (curve == null) return new { ok = false, error = "Entity is not a curve; cannot offset." };

                DBObjectCollection offsets;
                try
                {
                    // GetOffsetCurves returns new objects outside the database, and an exception
                    // it throws is reported through its message instead of leaving the tool.
                    offsets = curve.GetOffsetCurves(distance);
                }
                catch (System.Exception ex)
                {
                    return new { ok = false, error = $"Offset failed: {ex.Message}" };
                }

                // The model-space record is opened for write only after the offset has succeeded.
                var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                foreach (var obj in offsets)
                {
                    // Non-entity results are ignored; each entity is appended and registered so
                    // that it receives a handle.
                    if (obj is not Entity e) continue;
                    ms.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                    newHandles.Add(e.Handle.ToString());
                }
                tr.Commit();
            }

            // An empty result still passes through Commit, which has nothing to add, and is
            // reported as ok = false.
            if (newHandles.Count == 0)
                return new { ok = false, error = "Offset produced no curves (distance may exceed the curve's radius)." };

            return new { ok = true, offset_count = newHandles.Count, new_handles = newHandles };
        });

    /// <summary>
    /// The source entities are left untouched, and each one is arrayed independently with the same
    /// grid.
    /// </summary>
    [PilotTool("array_rectangular",
        "Create a rectangular grid array of copies of one or more model-space entities. Fills 'rows' x 'cols' cells; the original occupies cell (0,0) and the remaining cells receive copies spaced by colSpacing (X, per column) and rowSpacing (Y, per row) in drawing units. Entities are addressed by comma-separated hex handles. Returns the number of copies created.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Rectangular array of entities")]
    public static Task<object?> ArrayRectangular(
        [PilotParam("Comma-separated entity handles (hex) to array.")] string handles,
        [PilotParam("Number of rows (>=1), along +Y.")] int rows,
        [PilotParam("Number of columns (>=1), along +X.")] int cols,
        [PilotParam("Spacing between rows in drawing units (+Y).")] double rowSpacing,
        [PilotParam("Spacing between columns in drawing units (+X).")] double colSpacing)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };
            if (rows < 1 || cols < 1) return (object?)new { ok = false, error = "rows and cols must both be >= 1." };

            // The limit is checked before the transaction opens. projected counts every cell
            // including the original; e.g. rows 3, cols 4 and 2 handles give 24, of which 22
            // become copies. The long arithmetic keeps a very large rows*cols from wrapping around
            // as an int.
            const long MaxCopies = 10000;
            long projected = (long)rows * cols * list.Count;
            if (projected > MaxCopies)
                return (object?)new { ok = false, error = $"Array too large: {projected} copies requested (rows*cols*handles) exceeds the {MaxCopies} limit. Reduce rows/cols or split the operation." };

            int copies = 0, skipped = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);

                foreach (var h in list)
                {
                    // An unresolved handle or a non-entity counts as one skipped source, however
                    // many cells the grid has.
                    var id = AcadToolHelpers.ResolveHandle(db, h);
                    if (id.IsNull) { skipped++; continue; }
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity src)
                    {
                        skipped++;
                        continue;
                    }

                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            if (r == 0 && c == 0) continue; // original cell
                            try
                            {
                                // A clone that comes back null is passed over without changing
                                // either counter.
                                var clone = src.Clone() as Entity;
                                if (clone == null) continue;
                                ms.AppendEntity(clone);
                                tr.AddNewlyCreatedDBObject(clone, true);
                                // Cell (r,c) is displaced by (c·colSpacing, r·rowSpacing); e.g.
                                // rowSpacing 5 and colSpacing 10 put cell (2,3) at (30,10) from
                                // the source. Negative spacings grow the grid toward −X or −Y.
                                var offset = new Vector3d(c * colSpacing, r * rowSpacing, 0);
                                clone.TransformBy(Matrix3d.Displacement(offset));
                                copies++;
                            }
                            catch { /* ignore a single bad copy */ }
                        }
                    }
                }
                tr.Commit();
            }

            // copies is totalled across all sources, while skipped counts sources, not individual
            // failed copies.
            return new { ok = true, copies, rows, cols, skipped };
        });

    [PilotTool("array_polar",
        "Create a POLAR (circular) array of copies of one or more model-space entities around a center point. 'count' is the TOTAL number of items including the original; they are spread over 'fillAngleDeg' (default 360 = full circle). With rotateItems=true each copy also rotates to face around the center (the usual look); false keeps every copy's original orientation. Entities are comma-separated hex handles. Returns how many copies were created.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Polar (circular) array of entities")]
    public static Task<object?> ArrayPolar(
        [PilotParam("Comma-separated entity handles (hex) to array.")] string handles,
        [PilotParam("Center of the array, X (drawing units).")] double centerX,
        [PilotParam("Center of the array, Y (drawing units).")] double centerY,
        [PilotParam("Total number of items INCLUDING the original (>=2).")] int count,
        [PilotParam("Total angle to fill in degrees. Default 360 (full circle).", Required = false)]
        double fillAngleDeg = 360,
        [PilotParam("Rotate each copy around the center (true) or keep its orientation (false). Default true.", Required = false)]
        bool rotateItems = true)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };
            // count includes the original, so count 2 yields one copy per source.
            if (count < 2) return (object?)new { ok = false, error = "count must be >= 2 (it includes the original)." };

            const long MaxCopies = 10000;
            // The cap counts only the copies, count−1 per source; e.g. count 6 with 3 handles
            // gives 15.
            long projected = (long)(count - 1) * list.Count;
            if (projected > MaxCopies)
                return (object?)new { ok = false, error = $"Array too large: {projected} copies exceeds the {MaxCopies} limit." };

            // For a full circle, spread evenly over the fill; otherwise inclusive of both ends.
            double step = Math.Abs(Math.Abs(fillAngleDeg) - 360.0) < 1e-6
                ? fillAngleDeg / count
                : fillAngleDeg / (count - 1);

            // With the step chosen above, a full 360 with count 4 gives 90°, placing copies at 90,
            // 180 and 270 with none on top of the original. A 180 fill with count 4 gives 60°, so
            // the last copy lands exactly at 180. −360 also counts as a full circle and turns
            // clockwise.
            var center = new Point3d(centerX, centerY, 0);
            int copies = 0, skipped = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);

                foreach (var h in list)
                {
                    var id = AcadToolHelpers.ResolveHandle(db, h);
                    if (id.IsNull) { skipped++; continue; }
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity src)
                    {
                        skipped++;
                        continue;
                    }

                    for (int i = 1; i < count; i++) // i=0 is the original
                    {
                        try
                        {
                            // The angle grows linearly with i and is converted to radians for the
                            // matrix.
                            double angle = i * step;
                            double rad = angle * Math.PI / 180.0;

                            var clone = src.Clone() as Entity;
                            if (clone == null) continue;
                            ms.AppendEntity(clone);
                            tr.AddNewlyCreatedDBObject(clone, true);

                            // Move the clone around the center by 'angle'.
                            clone.TransformBy(Matrix3d.Rotation(rad, Vector3d.ZAxis, center));

                            // When rotateItems==false, undo the rotation about the item's own
                            // center so every copy keeps its original orientation.
                            if (!rotateItems)
                            {
                                try
                                {
                                    // The extents are read after the orbit rotation, so the
                                    // counter-rotation pivots about the moved copy's bounding-box
                                    // centre and leaves it at its new place on the circle.
                                    var ext = clone.GeometricExtents;
                                    var itemCenter = new Point3d(
                                        (ext.MinPoint.X + ext.MaxPoint.X) / 2,
                                        (ext.MinPoint.Y + ext.MaxPoint.Y) / 2,
                                        0);
                                    // Rotations about parallel axes add their angles, so −rad
                                    // cancels the orientation change from the orbit step and
                                    // leaves only a translation.
                                    clone.TransformBy(Matrix3d.Rotation(-rad, Vector3d.ZAxis, itemCenter));
                                }
                                catch { /* items without extents stay as-is */ }
                            }
                            // A copy is still counted when its extents could not be read and it
                            // kept the rotated orientation.
                            copies++;
                        }
                        catch { /* ignore a single bad copy */ }
                    }
                }
                tr.Commit();
            }

            return new
            {
                ok = true,
                copies,
                count,
                fill_angle_deg = fillAngleDeg,
                rotate_items = rotateItems,
                skipped
            };
        });

    /// <summary>
    /// Erasure happens inside the transaction and only takes effect at Commit.
    /// </summary>
    [PilotTool("erase_entities",
        "DESTRUCTIVE: permanently erase one or more model-space entities addressed by comma-separated hex handles. You MUST pass confirm=true to proceed; confirm=false returns without deleting anything. Returns how many entities were erased.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Erase entities (requires confirm)")]
    public static Task<object?> EraseEntities(
        [PilotParam("Comma-separated entity handles (hex) to erase.")] string handles,
        [PilotParam("Safety switch: must be true to actually erase.", Required = true)]
        bool confirm)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            // The confirm check comes first, before the handles are even parsed, so confirm=false
            // never opens a transaction.
            if (!confirm)
                return (object?)new { ok = false, error = "Refused: pass confirm=true to erase entities. Nothing was deleted." };

            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };

            int erased = 0, skipped = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var h in list)
                {
                    try
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, h);
                        if (id.IsNull) { skipped++; continue; }
                        // ForWrite is needed because Erase modifies the entity.
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent == null) { skipped++; continue; }
                        ent.Erase();
                        erased++;
                    }
                    catch { skipped++; }
                }
                tr.Commit();
            }
            // ok is true even when every handle was skipped; erased gives the actual count.
            return new { ok = true, erased, skipped };
        });

    [PilotTool("change_entity_properties",
        "Change common properties of one or more entities addressed by comma-separated hex handles: move them to a layer (by name, must already exist) and/or set their color by AutoCAD Color Index (ACI 0-256). Leave 'layer' empty and colorIndex=-1 to skip either change. Returns how many entities were updated. At 25 entities or more the tool first returns a preview showing which layers they are currently on, and changes nothing; re-issue with confirm=true to apply.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Set entity layer and/or ACI color")]
    public static Task<object?> ChangeEntityProperties(
        [PilotParam("Comma-separated entity handles (hex).")] string handles,
        [PilotParam("Target layer name (must exist). Empty/omitted = leave layer unchanged.", Required = false)] string? layer = null,
        [PilotParam("AutoCAD Color Index 0-256. -1 (default) = leave color unchanged.", Required = false)] int colorIndex = -1,
        [PilotParam("Required to change 25 or more entities. Without it the tool returns a preview of their current layers and changes nothing.", Required = false)] bool confirm = false)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };

            // A whitespace-only layer name means no layer change, and any negative colorIndex, not
            // just −1, means no colour change.
            bool doLayer = !string.IsNullOrWhiteSpace(layer);
            bool doColor = colorIndex >= 0;
            if (!doLayer && !doColor)
                return new { ok = false, error = "Nothing to change: provide a layer and/or a colorIndex (0-256)." };
            // In AutoCAD, ACI 0 means ByBlock and 256 means ByLayer, which is why the upper bound
            // is 256 rather than 255.
            if (doColor && colorIndex > 256)
                return new { ok = false, error = "colorIndex must be within the ACI range 0-256." };

            // Bulk guard: preview before mutating large selections (see DrareRa.Safety.BulkChangeGate).
            if (DrareRa.Safety.BulkChangeGate.NeedsConfirmation(list.Count, confirm))
            {
                // The preview pass only reads: it collects the current layer of each resolvable
                // entity and drops failing handles, so the preview can hold fewer entries than
                // list.Count.
                var preview = new List<string>(list.Count);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var h in list)
                    {
                        try
                        {
                            var id = AcadToolHelpers.ResolveHandle(db, h);
                            if (id.IsNull) continue;
                            if (tr.GetObject(id, OpenMode.ForRead) is Entity pe) preview.Add(pe.Layer);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
                // what puts the pending change into words for the refusal, e.g. "set colour to ACI
                // 1" when only a colour was given.
                string what = doLayer && doColor
                    ? $"move to layer '{layer}' and set colour to ACI {colorIndex}"
                    : doLayer ? $"move to layer '{layer}'" : $"set colour to ACI {colorIndex}";
                // The gate's refusal object becomes the tool result; no entity has been opened for
                // write at this point.
                return DrareRa.Safety.BulkChangeGate.Refuse("change_entity_properties", list.Count, what, DrareRa.Safety.BulkChangeGate.Summarise(preview));
            }

            int changed = 0, skipped = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The layer is checked after the bulk gate, so a large request naming a missing
                // layer still gets the preview first.
                if (doLayer)
                {
                    // Layers are stored by name; setting Entity.Layer requires the layer to exist.
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (!lt.Has(layer))
                    {
                        // Returning here abandons the transaction before any entity is opened for
                        // write. The result carries the existing layer names and points the caller
                        // to list_layers.
                        return AcadNameSuggest.Miss("layer", layer,
                            AcadNameSuggest.SymbolTableNames(tr, lt), "list_layers");
                    }
                }

                // One Color instance is built outside the loop and assigned to every entity; the
                // (short) cast is exact because colorIndex is already limited to 0-256.
                Autodesk.AutoCAD.Colors.Color? newColor = null;
                if (doColor)
                    newColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)colorIndex);

                foreach (var h in list)
                {
                    try
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, h);
                        if (id.IsNull) { skipped++; continue; }
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent == null) { skipped++; continue; }
                        // The null-forgiving operators rely on doLayer and doColor having been
                        // validated above.
                        if (doLayer) ent.Layer = layer!;
                        if (doColor) ent.Color = newColor!;
                        changed++;
                    }
                    catch { skipped++; }
                }
                tr.Commit();
            }
            return new { ok = true, changed, skipped };
        });

    /// <summary>
    /// The pieces are new entities, but only their count is reported, not their handles.
    /// </summary>
    [PilotTool("explode_entities",
        "Explode one or more compound entities (block references, polylines, dimensions, regions, etc.) addressed by comma-separated hex handles into their constituent pieces, which are appended to model space. By default the originals are kept; set eraseSource=true to delete them. Returns the number of new pieces created.",
        ReadOnly = false,
        Category = "Modify",
        Summary = "Explode entities into their pieces")]
    public static Task<object?> ExplodeEntities(
        [PilotParam("Comma-separated entity handles (hex) to explode.")] string handles,
        [PilotParam("If true, delete the original entities after exploding (default false).", Required = false)]
        bool eraseSource = false,
        [PilotParam("Required to explode 25 or more entities. Without it the tool returns a preview of what would be exploded and changes nothing.", Required = false)] bool confirm = false)
        => AcadApiBridge.InvokeAsync(doc =>
        {
            var db = doc.Database;
            var list = SplitHandles(handles);
            if (list.Count == 0) return (object?)new { ok = false, error = "No handles provided." };

            // Bulk guard: preview before mutating large selections (see DrareRa.Safety.BulkChangeGate).
            if (DrareRa.Safety.BulkChangeGate.NeedsConfirmation(list.Count, confirm))
            {
                var preview = new List<string>(list.Count);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var h in list)
                    {
                        try
                        {
                            var id = AcadToolHelpers.ResolveHandle(db, h);
                            if (id.IsNull) continue;
                            // Here the preview lists entity type names, such as BlockReference or
                            // Polyline, rather than layers.
                            if (tr.GetObject(id, OpenMode.ForRead) is Entity pe) preview.Add(pe.GetType().Name);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
                // The refusal text depends on eraseSource, so the preview states whether the
                // originals would be deleted.
                return DrareRa.Safety.BulkChangeGate.Refuse("explode_entities", list.Count, eraseSource ? "explode these entities into their pieces AND delete the originals" : "explode these entities into their pieces, keeping the originals", DrareRa.Safety.BulkChangeGate.Summarise(preview));
            }

            int totalPieces = 0, skipped = 0, explodedCount = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);

                foreach (var h in list)
                {
                    try
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, h);
                        if (id.IsNull) { skipped++; continue; }
                        // Read access is enough because Explode does not modify the source; it
                        // fills the collection with new objects that are outside the database.
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent)
                        {
                            skipped++;
                            continue;
                        }

                        var collection = new DBObjectCollection();
                        try
                        {
                            ent.Explode(collection);
                        }
                        catch
                        {
                            // Not every entity explodes (e.g. some solids) — count as skipped.
                            skipped++;
                            continue;
                        }

                        // Only Entity pieces are appended and registered, and each one adds to
                        // totalPieces.
                        foreach (DBObject obj in collection)
                        {
                            if (obj is not Entity piece) continue;
                            ms.AppendEntity(piece);
                            tr.AddNewlyCreatedDBObject(piece, true);
                            totalPieces++;
                        }
                        // explodedCount counts every source whose Explode call succeeded, even one
                        // that produced no entity pieces.
                        explodedCount++;

                        if (eraseSource)
                        {
                            // UpgradeOpen is required because ent was opened for read, and the
                            // erase runs only after its pieces are already in model space.
                            ent.UpgradeOpen();
                            ent.Erase();
                        }
                    }
                    catch { skipped++; }
                }
                tr.Commit();
            }

            // exploded counts sources and new_entities counts the pieces added across all of them.
            return new
            {
                ok = true,
                exploded = explodedCount,
                new_entities = totalPieces,
                skipped,
                erased_source = eraseSource
            };
        });
}

/*
 * Exposes AutoCAD drawing tools that each hand a lambda to AcadApiBridge.InvokeAsync and, inside
 * it, follow the same sequence: validate inputs, open a transaction, open model space for write,
 * build the entity, apply database defaults, append it and register it with the transaction, read
 * its handle, commit, and return an anonymous result with a success flag. Bad input is reported as
 * success=false with a message rather than thrown. The polyline tool relies on TryParsePoints to
 * turn its vertex string into 2D points. The hatch tool is the only one that reads existing
 * entities: it resolves handles through AcadToolHelpers.ResolveHandle and catches failures during
 * hatch evaluation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools
{
    /// <summary>
    /// Entity-creation tools: polylines, circles, arcs, rectangles, ellipses, points and hatches.
    /// All geometry is expressed in drawing units; angles are in degrees.
    ///
    /// Every tool returns an entity id (handle hex) on success.
    /// </summary>
    internal static class DrawTools
    {
        // ----------------------------------------------------------------- create_polyline

        [PilotTool("create_polyline",
            "Create a lightweight (2D) polyline in model space from a list of vertices. Points are given as " +
            "\"x1,y1;x2,y2;x3,y3\" (semicolon between vertices, comma between X and Y), in drawing units. " +
            "Set closed=true to join the last vertex back to the first. Returns the new entity handle (hex).",
            ReadOnly = false, Category = "Draw",
            Summary = "Create a polyline from a vertex list")]
        public static Task<object> CreatePolyline(
            [PilotParam("Vertices as \"x1,y1;x2,y2;...\" (drawing units). At least 2 points.")] string points,
            [PilotParam("Close the polyline (join last vertex to first).")] bool closed = false)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;

                // Parsing runs before any transaction opens, so malformed input returns an error
                // without touching the database; for example "0,0;10,0;10,5" yields three points.
                if (!TryParsePoints(points, out var pts, out string parseErr))
                    return new { success = false, error = parseErr };
                // This check is separate from parsing because the parser skips empty vertices and
                // accepts a string made only of separators. For example, "0,0;;" parses to a
                // single point and ";;" to none, and both are rejected here.
                if (pts.Count < 2)
                    return new { success = false, error = "A polyline needs at least 2 vertices." };

                // Every path inside this block commits; disposing a transaction that was never
                // committed would abort it and discard the new entity.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Model space must be open for write, or AppendEntity cannot add the entity to
                    // it.
                    BlockTableRecord ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                    Polyline pl = new Polyline();
                    // Gives the entity the database's current layer, color, linetype and similar
                    // properties before it is added.
                    pl.SetDatabaseDefaults();
                    // Inserting at index i appends, so vertices keep their input order and each
                    // segment joins consecutive points.
                    for (int i = 0; i < pts.Count; i++)
                        pl.AddVertexAt(i, pts[i], 0.0, 0.0, 0.0);   // 0 width, 0 bulge for every segment
                    // Closing adds a final segment from the last vertex back to the first one.
                    if (closed) pl.Closed = true;

                    // The entity is appended to model space and then registered with the
                    // transaction so the transaction manages the new object.
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    // The handle is read after the append because an entity receives its database
                    // handle only once it is database-resident.
                    string id = pl.Handle.ToString();
                    tr.Commit();
                    // vertexCount is the number of parsed points, which excludes any empty
                    // vertices the parser skipped.
                    return new { success = true, handle = id, vertexCount = pts.Count, closed };
                }
            }, 30000);

        // ------------------------------------------------------------------ create_circle

        [PilotTool("create_circle",
            "Create a circle in model space on the XY plane. Center is (centerX, centerY, centerZ) and radius " +
            "is in drawing units. Returns the new entity handle (hex).",
            ReadOnly = false, Category = "Draw",
            Summary = "Create a circle")]
        public static Task<object> CreateCircle(
            [PilotParam("Center X (drawing units)")] double centerX,
            [PilotParam("Center Y (drawing units)")] double centerY,
            [PilotParam("Radius (drawing units, > 0)")] double radius,
            [PilotParam("Center Z (drawing units)")] double centerZ = 0.0)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;

                // Both zero and negative radii are rejected before a transaction starts.
                if (radius <= 0.0)
                    return new { success = false, error = "Radius must be greater than 0." };

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                    // Using the Z axis as the normal puts the circle in a plane parallel to XY at
                    // height centerZ.
                    Circle circle = new Circle(new Point3d(centerX, centerY, centerZ),
                                               Vector3d.ZAxis, radius);
                    circle.SetDatabaseDefaults();

                    ms.AppendEntity(circle);
                    tr.AddNewlyCreatedDBObject(circle, true);
                    string id = circle.Handle.ToString();
                    tr.Commit();
                    return new { success = true, handle = id };
                }
            }, 30000);

        // -------------------------------------------------------------------- create_arc

        [PilotTool("create_arc",
            "Create an arc in model space on the XY plane. Given the center, radius (drawing units) and " +
            "start/end angles in DEGREES measured counter-clockwise from the positive X axis. The arc is " +
            "drawn counter-clockwise from start to end. Returns the new entity handle (hex).",
            ReadOnly = false, Category = "Draw",
            Summary = "Create an arc")]
        public static Task<object> CreateArc(
            [PilotParam("Center X (drawing units)")] double centerX,
            [PilotParam("Center Y (drawing units)")] double centerY,
            [PilotParam("Radius (drawing units, > 0)")] double radius,
            [PilotParam("Start angle in DEGREES (CCW from +X)")] double startAngleDeg,
            [PilotParam("End angle in DEGREES (CCW from +X)")] double endAngleDeg)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;

                if (radius <= 0.0)
                    return new { success = false, error = "Radius must be greater than 0." };

                // The Arc ctor takes radians.
                double startRad = startAngleDeg * Math.PI / 180.0;
                // Converts degrees to radians, so 90 degrees becomes π/2 (about 1.5708).
                double endRad = endAngleDeg * Math.PI / 180.0;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                    // The center is fixed at Z = 0. The arc runs counter-clockwise from start to
                    // end, so start 0 and end 90 give a quarter arc, while start 90 and end 0 give
                    // a 270-degree arc.
                    Arc arc = new Arc(new Point3d(centerX, centerY, 0.0), radius, startRad, endRad);
                    arc.SetDatabaseDefaults();

                    ms.AppendEntity(arc);
                    tr.AddNewlyCreatedDBObject(arc, true);
                    string id = arc.Handle.ToString();
                    tr.Commit();
                    return new { success = true, handle = id };
                }
            }, 30000);

        // --------------------------------------------------------------- create_rectangle

        [PilotTool("create_rectangle",
            "Create an axis-aligned rectangle in model space as a closed 4-vertex polyline. Give two opposite " +
            "corners (x1,y1) and (x2,y2) in drawing units. Returns the new entity handle (hex).",
            ReadOnly = false, Category = "Draw",
            Summary = "Create a rectangle (closed polyline)")]
        public static Task<object> CreateRectangle(
            [PilotParam("First corner X (drawing units)")] double x1,
            [PilotParam("First corner Y (drawing units)")] double y1,
            [PilotParam("Opposite corner X (drawing units)")] double x2,
            [PilotParam("Opposite corner Y (drawing units)")] double y2)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;

                // Both spans must exceed 1e-9, so corners (0,0) and (5,0) fail because their Y
                // span is zero. The corners may be given in either order.
                if (Math.Abs(x2 - x1) < 1e-9 || Math.Abs(y2 - y1) < 1e-9)
                    return new { success = false, error = "The two corners must differ in both X and Y (zero-area rectangle)." };

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                    Polyline pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    // The four vertices walk the perimeter whichever corners are given, turning
                    // counter-clockwise when x2 > x1 and y2 > y1; for example (0,0), (4,0), (4,3),
                    // (0,3).
                    pl.AddVertexAt(0, new Point2d(x1, y1), 0.0, 0.0, 0.0);
                    pl.AddVertexAt(1, new Point2d(x2, y1), 0.0, 0.0, 0.0);
                    pl.AddVertexAt(2, new Point2d(x2, y2), 0.0, 0.0, 0.0);
                    pl.AddVertexAt(3, new Point2d(x1, y2), 0.0, 0.0, 0.0);
                    // Closing the polyline supplies the fourth edge, from (x1,y2) back to (x1,y1).
                    pl.Closed = true;

                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    string id = pl.Handle.ToString();
                    tr.Commit();
                    return new { success = true, handle = id };
                }
            }, 30000);

        // ------------------------------------------------------------------ create_ellipse

        [PilotTool("create_ellipse",
            "Create a full ellipse in model space on the XY plane. Center is (centerX, centerY). The major " +
            "axis is the vector (majorAxisX, majorAxisY) from the center to the major-axis endpoint (its length " +
            "is the major radius, drawing units). radiusRatio is minorRadius/majorRadius and must be in the " +
            "range (0, 1]. Returns the new entity handle (hex).",
            ReadOnly = false, Category = "Draw",
            Summary = "Create a full ellipse")]
        public static Task<object> CreateEllipse(
            [PilotParam("Center X (drawing units)")] double centerX,
            [PilotParam("Center Y (drawing units)")] double centerY,
            [PilotParam("Major-axis vector X component (from center; its length is the major radius)")] double majorAxisX,
            [PilotParam("Major-axis vector Y component (from center; its length is the major radius)")] double majorAxisY,
            [PilotParam("Minor/major radius ratio in (0, 1]")] double radiusRatio)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;

                // A ratio of 1 gives equal radii; with a major axis of (4,0) and a ratio of 0.5,
                // the major radius is 4 and the minor radius is 2.
                if (radiusRatio <= 0.0 || radiusRatio > 1.0)
                    return new { success = false, error = "radiusRatio must be in the range (0, 1]." };

                Vector3d majorAxis = new Vector3d(majorAxisX, majorAxisY, 0.0);
                // The vector's length is the major radius, so (3,4) gives a major radius of 5. A
                // near-zero vector is rejected before any entity is built.
                if (majorAxis.Length < 1e-9)
                    return new { success = false, error = "The major-axis vector must be non-zero." };

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                    // The parameter range 0 to 2π produces a closed, full ellipse rather than an
                    // elliptical arc.
                    Ellipse ell = new Ellipse(new Point3d(centerX, centerY, 0.0),
                                              Vector3d.ZAxis, majorAxis,
                                              radiusRatio, 0.0, 2.0 * Math.PI);
                    ell.SetDatabaseDefaults();

                    ms.AppendEntity(ell);
                    tr.AddNewlyCreatedDBObject(ell, true);
                    string id = ell.Handle.ToString();
                    tr.Commit();
                    return new { success = true, handle = id };
                }
            }, 30000);

        // ------------------------------------------------------------------- create_point

        [PilotTool("create_point",
            "Create a point (DBPoint) entity in model space at (x, y, z) in drawing units. " +
            "Returns the new entity handle (hex).",
            ReadOnly = false, Category = "Draw",
            Summary = "Create a point entity")]
        public static Task<object> CreatePoint(
            [PilotParam("X (drawing units)")] double x,
            [PilotParam("Y (drawing units)")] double y,
            [PilotParam("Z (drawing units)")] double z = 0.0)
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                    DBPoint pt = new DBPoint(new Point3d(x, y, z));
                    pt.SetDatabaseDefaults();

                    ms.AppendEntity(pt);
                    tr.AddNewlyCreatedDBObject(pt, true);
                    string id = pt.Handle.ToString();
                    tr.Commit();
                    return new { success = true, handle = id };
                }
            }, 30000);

        // ------------------------------------------------------------------- create_hatch

        [PilotTool("create_hatch",
            "Create a hatch fill bounded by one or more existing CLOSED entities (circles, closed polylines, " +
            "ellipses...). boundaryHandles is a comma-separated list of entity handles (hex); each is added as " +
            "its own boundary loop. patternName is a predefined AutoCAD hatch pattern name (default \"SOLID\"; " +
            "others like \"ANSI31\" require the pattern to exist). Boundaries MUST be closed or hatch evaluation " +
            "fails. Returns the new hatch handle (hex) or success=false with an error.",
            ReadOnly = false, Category = "Draw",
            Summary = "Create a hatch fill inside closed boundaries")]
        public static Task<object> CreateHatch(
            [PilotParam("Comma-separated boundary entity handles (hex); each must be a closed loop.")] string boundaryHandles,
            [PilotParam("Predefined hatch pattern name (e.g. SOLID, ANSI31).")] string patternName = "SOLID")
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;

                // An empty or blank handle list is rejected before a transaction opens.
                if (string.IsNullOrWhiteSpace(boundaryHandles))
                    return new { success = false, error = "No boundary handles provided." };
                // A blank pattern name falls back to SOLID instead of failing.
                if (string.IsNullOrWhiteSpace(patternName))
                    patternName = "SOLID";

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Resolve every comma-separated handle; skip ones that do not resolve.
                    var boundaries = new List<ObjectId>();
                    // Tokens are trimmed and blank ones skipped, so "1A2, ,3F" yields "1A2" and
                    // "3F". A handle that does not resolve is dropped silently, so boundaryCount
                    // can be lower than the number of handles given. Repeated handles are not
                    // removed.
                    foreach (string tok in boundaryHandles.Split(','))
                    {
                        string h = tok.Trim();
                        if (h.Length == 0) continue;
                        ObjectId id = AcadToolHelpers.ResolveHandle(db, h);
                        if (!id.IsNull) boundaries.Add(id);
                    }

                    // This return leaves the transaction uncommitted, but nothing has been written
                    // to the database yet.
                    if (boundaries.Count == 0)
                        return new { success = false, error = "None of the boundary handles resolved to entities in this drawing." };

                    try
                    {
                        BlockTableRecord ms = AcadToolHelpers.ModelSpace(tr, db, forWrite: true);
                        Hatch hatch = new Hatch();

                        // Add to the DB before AppendLoop so AppendLoop's ids are valid database objects.
                        ms.AppendEntity(hatch);
                        tr.AddNewlyCreatedDBObject(hatch, true);

                        // Defaults are applied after the hatch is registered, and the explicit
                        // normal and elevation set below then override them.
                        hatch.SetDatabaseDefaults();
                        // The Z-axis normal and zero elevation put the hatch plane on the XY
                        // plane.
                        hatch.Normal = Vector3d.ZAxis;
                        hatch.Elevation = 0.0;

                        // The pattern is applied as a predefined pattern; the same trimmed name is
                        // echoed in the result.
                        hatch.SetHatchPattern(HatchPatternType.PreDefined, patternName.Trim());
                        // Make the hatch associative.
                        hatch.Associative = true;

                        // One boundary loop per closed entity.
                        foreach (ObjectId boundary in boundaries)
                        {
                            // A fresh collection is built for each entity, so each boundary
                            // becomes its own Outermost loop rather than part of one combined
                            // loop.
                            var boundaryIds = new ObjectIdCollection();
                            boundaryIds.Add(boundary);
                            hatch.AppendLoop(HatchLoopTypes.Outermost, boundaryIds);
                        }

                        // Compute the fill now so the result is visible immediately.
                        hatch.EvaluateHatch(true);

                        // The handle is captured before Commit, since the hatch became
                        // database-resident when it was appended above.
                        string id = hatch.Handle.ToString();
                        // Commit is reached only if every AppendLoop call and the evaluation
                        // succeeded.
                        tr.Commit();
                        return new { success = true, handle = id, pattern = patternName.Trim(), boundaryCount = boundaries.Count };
                    }
                    catch (Exception ex)
                    {
                        // Evaluation failures (open boundaries, unknown pattern...) surface here.
                        return new
                        {
                            success = false,
                            error = "Hatch creation failed: " + ex.Message +
                                    " (boundaries must be closed loops such as circles or closed " +
                                    "polylines, and the pattern name must exist)."
                        };
                    }
                }
            }, 30000);

        // -------------------------------------------------------------- shared helpers

        /// <summary>
        /// Parses "x1,y1;x2,y2;..." into 2D points (XY plane); empty vertices are skipped.
        /// Returns false with a human message when the string is unusable.
        /// </summary>
        private static bool TryParsePoints(string s, out List<Point2d> pts, out string error)
        {
            // Both out values are assigned first so every return path leaves them set. On failure,
            // pts may still hold the vertices parsed before the bad one.
            pts = new List<Point2d>();
            error = null;

            // Only a null, empty or whitespace string fails here. A string of bare separators
            // passes and returns true with no points.
            if (string.IsNullOrWhiteSpace(s))
            {
                error = "No points provided.";
                return false;
            }

            // Semicolons separate vertices, so a trailing ";" only adds an empty entry, which the
            // loop skips.
            string[] vertices = s.Split(';');
            foreach (string raw in vertices)
            {
                string v = raw.Trim();
                if (v.Length == 0) continue;

                // A vertex needs exactly one comma. Both "1,5,2" and a bare "7" fail, and a comma
                // cannot be used as a decimal separator.
                string[] xy = v.Split(',');
                if (xy.Length != 2)
                {
                    error = "Each vertex must be \"x,y\" (got \"" + v + "\").";
                    return false;
                }

                // Parsing uses the invariant culture, so '.' is the decimal point whatever the
                // machine's locale. NumberStyles.Float allows a sign, surrounding whitespace and
                // an exponent, so "1e3" reads as 1000. Thousands separators are not allowed.
                if (!double.TryParse(xy[0].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double x) ||
                    !double.TryParse(xy[1].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double y))
                {
                    error = "Could not parse numbers in vertex \"" + v + "\".";
                    return false;
                }

                // Only X and Y are stored; the polyline built from these points carries no
                // per-vertex Z.
                pts.Add(new Point2d(x, y));
            }

            // True means every non-empty vertex parsed, but the caller must still check the count,
            // which can be zero or one.
            return true;
        }
    }
}

#if ACAD
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools
{
    /// <summary>
    /// AutoCAD dimension tools. Every dimension is anchored to measured geometry with a supplied
    /// dimension-line point, and uses the drawing's current dimension style via <c>Database.Dimstyle</c>.
    /// </summary>
    internal static class AutoCadDimensionTools
    {
        #region Linear

        [PilotTool("create_linear_dimension",
            "Create a HORIZONTAL or VERTICAL linear dimension between two points. (x1,y1) and (x2,y2) are the two points " +
            "being measured; (dimLineX,dimLineY) is a point the dimension line passes through (its offset from the measured " +
            "points). orientation is 'horizontal' (measures the X distance) or 'vertical' (measures the Y distance). Leave " +
            "text empty to show the measured value. Returns the hex handle.",
            ReadOnly = false, Category = "Annotate", Summary = "Create a horizontal/vertical linear dimension")]
        public static Task<object> CreateLinearDimension(
            [PilotParam("First measured point X (drawing units)")] double x1,
            [PilotParam("First measured point Y (drawing units)")] double y1,
            [PilotParam("Second measured point X (drawing units)")] double x2,
            [PilotParam("Second measured point Y (drawing units)")] double y2,
            [PilotParam("A point the dimension line passes through, X (sets the offset)")] double dimLineX,
            [PilotParam("A point the dimension line passes through, Y (sets the offset)")] double dimLineY,
            [PilotParam("'horizontal' or 'vertical'. Default 'horizontal'.", Required = false)] string orientation = "horizontal",
            [PilotParam("Text override; empty = the measured value.", Required = false)] string text = "")
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                double rotation = string.Equals(orientation, "vertical", StringComparison.OrdinalIgnoreCase)
                    ? Math.PI / 2 : 0;
                string handle;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = AcadToolHelpers.ModelSpace(tr, db, true);
                    var dim = new RotatedDimension(rotation,
                        new Point3d(x1, y1, 0), new Point3d(x2, y2, 0), new Point3d(dimLineX, dimLineY, 0),
                        text ?? "", db.Dimstyle);
                    dim.SetDatabaseDefaults();
                    ms.AppendEntity(dim);
                    tr.AddNewlyCreatedDBObject(dim, true);
                    handle = dim.Handle.ToString();
                    tr.Commit();
                }
                return (object)new
                {
                    success = true,
                    handle,
                    orientation = rotation == 0 ? "horizontal" : "vertical",
                };
            }, 30000);

        [PilotTool("create_aligned_dimension",
            "Create an ALIGNED linear dimension (measures the true, parallel distance between two points, at any angle). " +
            "(x1,y1) and (x2,y2) are the measured points; (dimLineX,dimLineY) sets the dimension line's offset. Leave " +
            "text empty for the measured value. Returns the hex handle.",
            ReadOnly = false, Category = "Annotate", Summary = "Create an aligned linear dimension")]
        public static Task<object> CreateAlignedDimension(
            [PilotParam("First measured point X")] double x1,
            [PilotParam("First measured point Y")] double y1,
            [PilotParam("Second measured point X")] double x2,
            [PilotParam("Second measured point Y")] double y2,
            [PilotParam("Dimension-line point X (sets the offset)")] double dimLineX,
            [PilotParam("Dimension-line point Y (sets the offset)")] double dimLineY,
            [PilotParam("Text override; empty = the measured value.", Required = false)] string text = "")
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                string handle;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = AcadToolHelpers.ModelSpace(tr, db, true);
                    var dim = new AlignedDimension(
                        new Point3d(x1, y1, 0), new Point3d(x2, y2, 0), new Point3d(dimLineX, dimLineY, 0),
                        text ?? "", db.Dimstyle);
                    dim.SetDatabaseDefaults();
                    ms.AppendEntity(dim);
                    tr.AddNewlyCreatedDBObject(dim, true);
                    handle = dim.Handle.ToString();
                    tr.Commit();
                }
                return (object)new { success = true, handle };
            }, 30000);

        #endregion

        #region Radial / Diametric

        [PilotTool("create_radial_dimension",
            "Create a RADIUS dimension on an existing circle or arc (give its hex handle). placementAngleDeg picks where " +
            "the leader points (degrees CCW from +X, default 45). Leave text empty for the measured radius. Returns the " +
            "hex handle.",
            ReadOnly = false, Category = "Annotate", Summary = "Dimension the radius of a circle/arc")]
        public static Task<object> CreateRadialDimension(
            [PilotParam("Hex handle of the circle or arc to dimension.")] string circleOrArcHandle,
            [PilotParam("Leader direction in degrees CCW from +X. Default 45.", Required = false)] double placementAngleDeg = 45,
            [PilotParam("Text override; empty = the measured radius.", Required = false)] string text = "")
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                using var tr = db.TransactionManager.StartTransaction();
                if (!TryResolveCircular(tr, db, circleOrArcHandle, out var center, out var radius, out string? err))
                    return (object)new { success = false, error = err };

                double rad = placementAngleDeg * Math.PI / 180.0;
                var chord = new Point3d(center.X + radius * Math.Cos(rad), center.Y + radius * Math.Sin(rad), center.Z);
                var ms = AcadToolHelpers.ModelSpace(tr, db, true);
                var dim = new RadialDimension(center, chord, radius * 0.4, text ?? "", db.Dimstyle);
                dim.SetDatabaseDefaults();
                ms.AppendEntity(dim);
                tr.AddNewlyCreatedDBObject(dim, true);
                string handle = dim.Handle.ToString();
                tr.Commit();
                return (object)new { success = true, handle, radius };
            }, 30000);

        [PilotTool("create_diametric_dimension",
            "Create a DIAMETER dimension across an existing circle or arc (give its hex handle). placementAngleDeg orients " +
            "the dimension line (degrees, default 45). Leave text empty for the measured diameter. Returns the hex handle.",
            ReadOnly = false, Category = "Annotate", Summary = "Dimension the diameter of a circle/arc")]
        public static Task<object> CreateDiametricDimension(
            [PilotParam("Hex handle of the circle or arc to dimension.")] string circleOrArcHandle,
            [PilotParam("Orientation of the diameter line in degrees. Default 45.", Required = false)] double placementAngleDeg = 45,
            [PilotParam("Text override; empty = the measured diameter.", Required = false)] string text = "")
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                using var tr = db.TransactionManager.StartTransaction();
                if (!TryResolveCircular(tr, db, circleOrArcHandle, out var center, out var radius, out string? err))
                    return (object)new { success = false, error = err };

                double rad = placementAngleDeg * Math.PI / 180.0;
                double dx = radius * Math.Cos(rad), dy = radius * Math.Sin(rad);
                var chordPoint = new Point3d(center.X + dx, center.Y + dy, center.Z);
                var farChordPoint = new Point3d(center.X - dx, center.Y - dy, center.Z);
                var ms = AcadToolHelpers.ModelSpace(tr, db, true);
                var dim = new DiametricDimension(chordPoint, farChordPoint, radius * 0.4, text ?? "", db.Dimstyle);
                dim.SetDatabaseDefaults();
                ms.AppendEntity(dim);
                tr.AddNewlyCreatedDBObject(dim, true);
                string handle = dim.Handle.ToString();
                tr.Commit();
                return (object)new { success = true, handle, diameter = radius * 2 };
            }, 30000);

        #endregion

        #region Angular

        [PilotTool("create_angular_dimension",
            "Create an ANGULAR dimension measuring the angle at a vertex between two rays. (vertexX,vertexY) is the corner; " +
            "(p1X,p1Y) and (p2X,p2Y) are points on the two rays. The dimension arc is auto-placed between the rays. Leave " +
            "text empty for the measured angle. Returns the hex handle.",
            ReadOnly = false, Category = "Annotate", Summary = "Create an angular dimension at a vertex")]
        public static Task<object> CreateAngularDimension(
            [PilotParam("Vertex (corner) X")] double vertexX,
            [PilotParam("Vertex (corner) Y")] double vertexY,
            [PilotParam("Point on the first ray, X")] double p1X,
            [PilotParam("Point on the first ray, Y")] double p1Y,
            [PilotParam("Point on the second ray, X")] double p2X,
            [PilotParam("Point on the second ray, Y")] double p2Y,
            [PilotParam("Text override; empty = the measured angle.", Required = false)] string text = "")
            => AcadApiBridge.InvokeAsync(doc =>
            {
                var db = doc.Database;
                var vertex = new Point3d(vertexX, vertexY, 0);
                var p1 = new Point3d(p1X, p1Y, 0);
                var p2 = new Point3d(p2X, p2Y, 0);

                var v1 = p1 - vertex;
                var v2 = p2 - vertex;
                if (v1.Length < 1e-9 || v2.Length < 1e-9)
                    return (object)new { success = false, error = "Ray points must not coincide with the vertex." };

                // Place the dimension arc between the two rays — pointing along the bisector, at a fraction
                // of the shorter ray's length.
                double offset = 0.6 * Math.Min(v1.Length, v2.Length);
                var bisector = v1.GetNormal() + v2.GetNormal();
                if (bisector.Length < 1e-9) bisector = v1.GetPerpendicularVector();
                var dimLine = vertex + bisector.GetNormal() * offset;

                string handle;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = AcadToolHelpers.ModelSpace(tr, db, true);
                    var dim = new Point3AngularDimension(vertex, p1, p2, dimLine, text ?? "", db.Dimstyle);
                    dim.SetDatabaseDefaults();
                    ms.AppendEntity(dim);
                    tr.AddNewlyCreatedDBObject(dim, true);
                    handle = dim.Handle.ToString();
                    tr.Commit();
                }
                return (object)new { success = true, handle };
            }, 30000);

        #endregion

        #region Shared helpers

        /// <summary>
        /// Resolves a hex handle to a <see cref="Circle"/> or <see cref="Arc"/> and returns its center and radius.
        /// </summary>
        private static bool TryResolveCircular(Transaction tr, Database db, string? handle,
                                               out Point3d center, out double radius, out string? error)
        {
            center = Point3d.Origin;
            radius = 0;
            error = null;

            if (string.IsNullOrWhiteSpace(handle))
            {
                error = "A circle/arc handle is required.";
                return false;
            }

            var id = AcadToolHelpers.ResolveHandle(db, handle);
            if (id.IsNull || id.IsErased)
            {
                error = $"No entity for handle '{handle}'.";
                return false;
            }

            var obj = tr.GetObject(id, OpenMode.ForRead);
            if (obj is Circle circle)      { center = circle.Center; radius = circle.Radius; return true; }
            if (obj is Arc arc)            { center = arc.Center;    radius = arc.Radius;     return true; }

            error = $"Handle '{handle}' is not a circle or arc.";
            return false;
        }

        #endregion
    }
}
#endif

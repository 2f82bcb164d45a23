/*
 * Three independent Revit tools for room work, each doing its document access inside a
 * RevitApiBridge.InvokeAsync delegate. Failures are returned as objects built by ToolError or by
 * the resolvers. CreateRoom resolves a level through ElementResolver and places a room at a point
 * in one transaction, optionally setting its name and number. CreateRoomSeparation resolves a view
 * through ViewTools and draws one boundary line on a sketch plane at that view's level elevation.
 * ExportRoomData reads every room with positive area without opening a transaction, using the
 * private Safe helper so that a property read which throws does not stop the export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>
/// Room workflow: place rooms, draw room-separation lines and export room data.
/// Revit internal feet throughout.
/// </summary>
internal static class RoomTools
{
    [PilotTool(
        "create_room",
        "Places a room at an XY point on a level (Revit internal feet). The point must fall inside an area enclosed by walls or room-separation lines, otherwise Revit can't create the room. Smart default: omitted level → lowest level. Optionally sets name and number. Use for 'add a room here'.",
        ReadOnly = false,
        Category = "VELMETIX",
        Summary = "Places a room at a point on a level.")]
    public static Task<object> CreateRoom(
        [PilotParam("X (feet).", Required = true)] double x,
        [PilotParam("Y (feet).", Required = true)] double y,
        [PilotParam("Level name. Default: lowest level.", Required = false)] string? levelName = null,
        [PilotParam("Optional room name.", Required = false)] string? name = null,
        [PilotParam("Optional room number.", Required = false)] string? number = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return ToolError.NoActiveDocument();

            // ResolveLevel returns either a level or an error object, and the error object is
            // passed back to the caller unchanged.
            var (level, levelErr) = ElementResolver.ResolveLevel(doc, levelName);
            if (levelErr is not null) return levelErr;

            Room? room;
            try
            {
                using var t = new Transaction(doc, "Create room");
                t.Start();
                room = doc.Create.NewRoom(level, new UV(x, y));
                // A null room is treated as a point outside any enclosure; the transaction is
                // rolled back explicitly so nothing from the attempt remains.
                if (room is null)
                {
                    t.RollBack();
                    return ToolError.Fail("Revit returned no room — the point is not inside an enclosed boundary.",
                        "Place the point inside walls/room-separation lines, or add a create_room_separation boundary first.");
                }
                // Name and number failures are only logged, so a room whose requested number is
                // rejected is still committed and reported as a success.
                if (!string.IsNullOrWhiteSpace(name))
                    try { room.Name = name.Trim(); } catch (Exception ex) { PilotLog.Warn($"create_room name: {ex.Message}"); }
                if (!string.IsNullOrWhiteSpace(number))
                    try { room.Number = number.Trim(); } catch (Exception ex) { PilotLog.Warn($"create_room number: {ex.Message}"); }
                t.Commit();
            }
            catch (Exception ex)
            {
                // The using-scoped transaction is disposed on the way out, so a room not yet
                // committed is rolled back.
                return ToolError.Fail("Room creation failed: " + ex.Message);
            }

            // The room details come from ElementResolver.Describe; this code adds only the level
            // name and coordinates in the summary.
            return new
            {
                success = true,
                room = ElementResolver.Describe(doc, room),
                summary = $"Created room on level '{level.Name}' at ({x:0.##}, {y:0.##})."
            };
        }, "create_room");
    }

    [PilotTool(
        "create_room_separation",
        "Draws a room-separation boundary line between two XY points (Revit internal feet) in a plan view. Use these to subdivide space for rooms where there are no physical walls. Defaults to the active view; pass viewName for another plan view. Use for 'add a room separator'.",
        ReadOnly = false,
        Category = "VELMETIX",
        Summary = "Draws a room-separation line in a plan view.")]
    public static Task<object> CreateRoomSeparation(
        [PilotParam("Start X (feet).", Required = true)] double startX,
        [PilotParam("Start Y (feet).", Required = true)] double startY,
        [PilotParam("End X (feet).", Required = true)] double endX,
        [PilotParam("End Y (feet).", Required = true)] double endY,
        [PilotParam("Plan view name. Default: active view.", Required = false)] string? viewName = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return ToolError.NoActiveDocument();

            // ResolveView reports problems through its out parameter, and a non-null error ends
            // the tool before any transaction starts.
            var view = ViewTools.ResolveView(doc, viewName, out var viewErr);
            if (viewErr is not null) return viewErr;

            // Use the view's level elevation so the boundary sits at the
            // right height; fall back to 0 for non-level-bound plan types.
            double z = 0;
            try
            {
                // Only plan views with a generating level move Z off 0; a floor plan for a level
                // at 12 ft puts both endpoints at Z = 12.
                if (view is ViewPlan vp && vp.GenLevel is Level lv) z = lv.Elevation;
            }
            catch { /* some view types don't expose GenLevel */ }

            var p1 = new XYZ(startX, startY, z);
            var p2 = new XYZ(endX, endY, z);
            // Checked before the transaction so a degenerate segment never reaches
            // Line.CreateBound.
            if ((p2 - p1).GetLength() < 1e-6)
                return ToolError.Fail("Start and end points are the same.");

            try
            {
                using var t = new Transaction(doc, "Create room separation");
                t.Start();
                // A new horizontal sketch plane is made at the same Z as the endpoints on each
                // call, so the line lies in it.
                var plane  = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z));
                var sketch = SketchPlane.Create(doc, plane);
                var crvs = new CurveArray();
                crvs.Append(Line.CreateBound(p1, p2));
                // Any exception from here on is turned into an error that names the view.
                doc.Create.NewRoomBoundaryLines(sketch, crvs, view);
                t.Commit();
            }
            catch (Exception ex)
            {
                return ToolError.Fail($"Room separation failed in view '{view.Name}': {ex.Message}",
                    "Room-separation lines need a plan view.");
            }

            // The echoed points hold only the caller's X and Y; the computed Z is not reported.
            return new
            {
                success = true,
                view = view.Name,
                start = new { x = startX, y = startY },
                end = new { x = endX, y = endY },
                summary = $"Created room-separation line in view '{view.Name}'."
            };
        }, "create_room_separation");
    }

    [PilotTool(
        "export_room_data",
        "Returns area, perimeter, volume, level and boundary-segment count for every placed room in the project. Read-only. Use for room schedules, area take-offs, 'list room areas'. Areas are in square feet, volumes in cubic feet (Revit internal units).",
        ReadOnly = true,
        Category = "Project",
        Summary = "Exports area/volume/boundary data for all placed rooms.")]
    public static Task<object> ExportRoomData(
        [PilotParam("Maximum rooms to return. Default 500.", Required = false)] int maxResults = 500)
    {
        // A non-positive limit falls back to 500 rather than returning an empty list.
        if (maxResults <= 0) maxResults = 500;

        return RevitApiBridge.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null) return ToolError.NoActiveDocument();

            var rooms = new List<object>();
            // WhereElementIsNotElementType keeps only room instances, which is what makes the Cast
            // to Room hold for each element.
            var all = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>();

            int total = 0;
            foreach (var r in all)
            {
                // Rooms with zero area, such as unplaced or unenclosed ones, are skipped and are
                // not counted in total.
                if (r.Area <= 0) continue;
                total++;
                // Once the limit is reached the loop keeps counting, so total covers every room
                // with positive area and truncated can be computed.
                if (rooms.Count >= maxResults) continue;

                int boundaryCount = 0;
                try
                {
                    // GetBoundarySegments returns one list per loop, so summing the counts gives
                    // all segments; an outer loop of 4 plus an inner loop of 4 gives 8.
                    var segs = r.GetBoundarySegments(new SpatialElementBoundaryOptions());
                    if (segs is not null)
                        boundaryCount = segs.Sum(loop => loop.Count);
                }
                catch { /* boundary access can fail on unplaced rooms */ }

                // Text properties go through Safe, so a failing read yields null instead of
                // dropping the room; numeric values are rounded to three decimals.
                rooms.Add(new
                {
                    roomId = IdUtil.ToLong(r.Id),
                    number = Safe(() => r.Number),
                    name = Safe(() => r.Name),
                    level = Safe(() => r.Level?.Name),
                    areaSqFt = Math.Round(r.Area, 3),
                    perimeterFt = Math.Round(r.Perimeter, 3),
                    volumeCuFt = Math.Round(r.Volume, 3),
                    boundarySegments = boundaryCount
                });
            }

            // With 620 positive-area rooms and the default limit, returned is 500 and truncated is
            // true.
            return new
            {
                success = true,
                totalPlacedRooms = total,
                returned = rooms.Count,
                truncated = total > rooms.Count,
                units = new { area = "ft^2", length = "ft", volume = "ft^3" },
                rooms
            };
        }, "export_room_data");
    }

    /// <summary>
    /// Returns null whenever the getter throws; ExportRoomData uses it for the room number, name
    /// and level name.
    /// </summary>
    private static string? Safe(Func<string?> f)
    {
        try { return f(); } catch { return null; }
    }
}

/*
 * Places one straight Revit wall from caller-supplied or defaulted inputs and reports the outcome
 * as an anonymous object. The height is normalized before the Revit call. The rest of the work
 * runs inside a delegate handed to RevitApiBridge.InvokeAsync: points are defaulted and checked, a
 * level and a wall type are resolved by name or by fallback, and the wall is created in one
 * transaction. Validation and creation failures come back as objects with success = false and an
 * error string rather than as exceptions, so callers read the result from the returned fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>
/// place_wall — create a straight wall between two XY points on a level.
/// Smart defaults: omitted level → lowest level; omitted wallType → first
/// basic type, else first available; omitted heightFeet → 10 ft. If all four
/// point args are 0, places a 5 ft wall along the +X axis from origin.
/// Heights are in Revit internal feet.
/// </summary>
internal static class PlaceWallTool
{
    /// <summary>
    /// Used both as the parameter default and as the replacement for a non-positive height, so a
    /// caller passing 0 or -3 still gets a 10 ft wall.
    /// </summary>
    private const double DefaultHeightFeet = 10.0;
    /// <summary>
    /// Length of the fallback wall drawn when all four coordinates are 0; it becomes x2, giving a
    /// wall from (0,0) to (5,0).
    /// </summary>
    private const double DefaultLengthFeet = 5.0;

    /// <summary>
    /// Every parameter has a default, so a call with no arguments produces a 5 ft wall, 10 ft high,
    /// on the lowest level.
    /// </summary>
    [PilotTool(
      "place_wall",
      "Creates a straight wall between two XY points on a level. Smart defaults: omitted level → first level; omitted wallType → first available type; omitted heightFeet → 10 ft (~3 m); if all four points are 0, places a 5 ft wall along the +X axis from origin. Coordinates and height are in Revit internal feet. Wraps the creation in a transaction (undoable). Use for 'create a 5m wall'.",
      ReadOnly = false,
      Category = "VELMETIX",
      Summary = "Creates a straight wall between two points with smart defaults.")]
    public static async Task<object> Execute(
        [PilotParam("Start X in feet. Default: 0.", Required = false)]                   double x1 = 0,
        [PilotParam("Start Y in feet. Default: 0.", Required = false)]                   double y1 = 0,
        [PilotParam("End X in feet. Default: 0 (with x2=y2=0 the tool falls back to a 5 ft wall along +X).", Required = false)] double x2 = 0,
        [PilotParam("End Y in feet. Default: 0.", Required = false)]                     double y2 = 0,
        [PilotParam("Wall height in feet (Revit internal). Default: 10 ft.", Required = false)] double heightFeet = DefaultHeightFeet,
        [PilotParam("Level name to host the wall. Default: lowest-elevation level.", Required = false)] string? levelName = null,
        [PilotParam("WallType name to use. Default: first available WallType.", Required = false)]      string? wallType  = null,
        [PilotParam("If true, the wall is flagged structural. Default: false (architectural).", Required = false)] bool structural = false)
    {
        // Normalized here, outside the Revit delegate, so the corrected value is the one the
        // closure uses and the one echoed in the result.
        if (heightFeet <= 0) heightFeet = DefaultHeightFeet;

        // All document reads and the transaction run inside this delegate, and the object it
        // returns becomes the tool result.
        return await RevitApiBridge.InvokeAsync(app =>
        {
            // ActiveUIDocument can be null when no project is open; the null-conditional turns
            // that into a null doc and an error result.
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null)
                return (object)new { success = false, error = "No active Revit document." };

            // ── Smart default: zero-arg demo path ────────────────────────────
            // If all four point components are exactly 0, the caller did not
            // specify any point — place a 5 ft wall along the +X axis from origin.
            if (x1 == 0 && y1 == 0 && x2 == 0 && y2 == 0)
            {
                // Only the end X moves. Partial input such as x1 = 3 with the rest 0 does not take
                // this path and draws from (3,0) to (0,0).
                x2 = DefaultLengthFeet;
                // y2 stays 0 → wall along +X.
            }

            // Both points sit at Z = 0; only their X and Y come from the caller.
            var start = new XYZ(x1, y1, 0);
            var end   = new XYZ(x2, y2, 0);

            // Guards Line.CreateBound against coincident points. Input such as x1 = x2 = 2 with
            // both Y at 0 ends here, because the demo default applies only when all four values
            // are 0.
            if (start.DistanceTo(end) < 1e-6)
                return (object)new { success = false, error = "Start and end points are the same — cannot create a zero-length wall." };

            // ── Resolve level ────────────────────────────────────────────────
            Level? level;
            // A null, empty or whitespace name means no level was asked for.
            if (string.IsNullOrWhiteSpace(levelName))
            {
                // The lowest elevation wins, so with levels at -10 ft and 0 ft the wall goes on
                // the -10 ft level.
                level = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .FirstOrDefault();
                if (level is null)
                    return (object)new { success = false, error = "Project has no levels — cannot place a wall." };
            }
            else
            {
                // The name match ignores case; if several levels differ only by case, the first
                // one the collector yields is used.
                level = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .FirstOrDefault(l => string.Equals(l.Name, levelName, StringComparison.OrdinalIgnoreCase));
                if (level is null)
                    return (object)new { success = false, error = $"Level '{levelName}' not found." };
            }

            // ── Resolve wall type ────────────────────────────────────────────
            WallType? type;
            if (string.IsNullOrWhiteSpace(wallType))
            {
                // Materialized to a list so it can be searched twice: first for a type whose Kind
                // is Basic, then for any type at all.
                var all = new FilteredElementCollector(doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .ToList();
                // Prefer a "Basic" generic wall; fall back to first.
                type = all.FirstOrDefault(t => t.Kind == WallKind.Basic) ?? all.FirstOrDefault();
                // Reached only when the project has no wall types of any kind.
                if (type is null)
                    return (object)new { success = false, error = "No wall types loaded in the project." };
            }
            else
            {
                // Uses the same case-insensitive, first-match rule as the level lookup.
                type = new FilteredElementCollector(doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .FirstOrDefault(t => string.Equals(t.Name, wallType, StringComparison.OrdinalIgnoreCase));
                if (type is null)
                    return (object)new { success = false, error = $"Wall type '{wallType}' not found." };
            }

            // ── Create the wall in a transaction ─────────────────────────────
            Wall? wall;
            // The offset is fixed at 0.0 and the flip flag at false; only the height and the
            // structural flag come from the caller.
            try
            {
                // The transaction is scoped with using, so an exception before Commit leaves it
                // unfinished and disposal rolls it back, leaving no partial wall.
                using var t = new Transaction(doc, "Place wall");
                t.Start();
                var line = Line.CreateBound(start, end);
                wall = Wall.Create(doc, line, type.Id, level.Id, heightFeet, 0.0, false, structural);
                t.Commit();
            }
            catch (Exception ex)
            {
                // Only the exception message is reported; the stack trace is not included.
                return (object)new
                {
                    success    = false,
                    error      = "Wall creation failed: " + ex.Message
                };
            }

            // The echoed start and end hold the defaulted values, so the demo path reports an end
            // of (5, 0, 0).
            return (object)new
            {
                success    = true,
                created    = true,
                wallId     = IdUtil.ToLong(wall.Id),
                start      = new { x = x1, y = y1, z = 0 },
                end        = new { x = x2, y = y2, z = 0 },
                heightFeet = heightFeet,
                levelName  = level.Name,
                wallType   = type.Name,
                structural = structural,
                summary    = $"Created wall '{type.Name}' from ({x1:0.##},{y1:0.##}) to ({x2:0.##},{y2:0.##}) on level '{level.Name}'."
            };
        }, "place_wall");
    }
}

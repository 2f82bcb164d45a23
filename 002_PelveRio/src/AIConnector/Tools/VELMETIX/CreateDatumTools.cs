/*
 * Two tools create datum elements in the active Revit document: a level at a given elevation and a
 * straight grid between two XY points. Each method passes its work and its tool name to
 * RevitApiBridge.InvokeAsync, checks for an open document, and then creates the element inside one
 * transaction, renaming it only if a name was given. It returns ElementResolver's description of
 * the element. A failed rename is only logged, so the element is still committed under the name
 * Revit assigned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.VELMETIX;

internal static class CreateDatumTools
{
    [PilotTool("create_level",
        "Creates a new level at the given elevation (Revit internal feet). Optionally names it. Use for 'add a level at 3m' (convert to feet first). Returns the new level id.",
        ReadOnly = false, Category = "VELMETIX", Summary = "Creates a level at an elevation.")]
    public static Task<object> CreateLevel(
        [PilotParam("Elevation in Revit internal feet.", Required = true)] double elevationFeet,
        [PilotParam("Optional name for the level.", Required = false)] string? name = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return ToolError.NoActiveDocument();

            // Level is declared outside the try so the result can read it after the transaction;
            // any exception from Level.Create or Commit reaches the outer catch, and disposing the
            // uncommitted transaction discards the change.
            Level level;
            try
            {
                using Transaction tx = new(doc, "Create level");
                tx.Start();
                level = Level.Create(doc, elevationFeet);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The name is trimmed first. It has its own catch, so a rejected name is
                    // logged and the new level is kept.
                    try { level.Name = name!.Trim(); }
                    catch (Exception renameEx) { PilotLog.Warn("create_level name: " + renameEx.Message); }
                }
                tx.Commit();
            }
            catch (Exception ex) { return ToolError.Fail("Level creation failed: " + ex.Message); }

            // The elevation is echoed with up to three decimals, so 9.84252 is shown as 9.843.
            // level.Name reports the name actually held after any rename attempt.
            return new { success = true, level = ElementResolver.Describe(doc, level), elevationFeet, message = $"Created level '{level.Name}' at {elevationFeet:0.###} ft." };
        }, "create_level");
    }

    [PilotTool("create_grid",
        "Creates a straight grid line between two XY points (Revit internal feet). Optionally names it (e.g. 'A', '1'). Use for 'add grid line A'. Returns the new grid id.",
        ReadOnly = false, Category = "VELMETIX", Summary = "Creates a straight grid line between two points.")]
    public static Task<object> CreateGrid(
        [PilotParam("Start X in feet.", Required = true)] double startX,
        [PilotParam("Start Y in feet.", Required = true)] double startY,
        [PilotParam("End X in feet.", Required = true)] double endX,
        [PilotParam("End Y in feet.", Required = true)] double endY,
        [PilotParam("Optional grid name (e.g. 'A', '1').", Required = false)] string? name = null)
    {
        return RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return ToolError.NoActiveDocument();

            XYZ p0 = new(startX, startY, 0), p1 = new(endX, endY, 0);
            // Both points lie at Z = 0, and points under 1e-6 ft apart cannot bound a line. For
            // example, (2,3) to (2,3) is refused before any transaction is opened.
            if ((p1 - p0).GetLength() < 1e-6)
                return ToolError.Fail("Start and end points are the same.", "Grid lines need two distinct points.");

            Grid grid;
            try
            {
                using Transaction tx = new(doc, "Create grid");
                tx.Start();
                grid = Grid.Create(doc, Line.CreateBound(p0, p1));
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The name is trimmed, so ' A ' becomes 'A'. A refused name is only logged,
                    // and the grid keeps the name Revit assigned.
                    try { grid.Name = name!.Trim(); }
                    catch (Exception renameEx) { PilotLog.Warn("create_grid name: " + renameEx.Message); }
                }
                tx.Commit();
            }
            catch (Exception ex) { return ToolError.Fail("Grid creation failed: " + ex.Message); }

            return new { success = true, grid = ElementResolver.Describe(doc, grid), start = new { x = startX, y = startY }, end = new { x = endX, y = endY }, message = $"Created grid '{grid.Name}'." };
        }, "create_grid");
    }
}

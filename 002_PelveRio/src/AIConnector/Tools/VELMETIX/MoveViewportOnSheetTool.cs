/*
 * Moves one sheet viewport to a new centre given in sheet feet, inside a single undoable
 * transaction, and reports the centre read back from the viewport. A missing document, an id that
 * is not a viewport, or a Revit exception each return a success=false object instead of throwing.
 */
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;
using System.Threading.Tasks;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    internal static class MoveViewportOnSheetTool
    {
        [PilotTool("move_viewport_on_sheet",
            "Moves a viewport (a view already placed on a sheet) to a new XY position on the sheet. Use for 'reposition the section on the sheet'. Coordinates in Revit internal feet, measured in the sheet's own space. Returns the viewport's new center.",
            ReadOnly = false, Category = "VELMETIX",
            Summary = "Moves a viewport to a new XY on its sheet.")]
        public static async Task<object> Execute(
            [PilotParam("Id of the viewport (not the view, not the sheet — the Viewport element that pairs them).", Required = true)] long viewportId,
            [PilotParam("New center X on the sheet, in feet.", Required = true)] double x,
            [PilotParam("New center Y on the sheet, in feet.", Required = true)] double y)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc is null) return (object)new { success = false, error = "No active Revit document." };

                var elem = doc.GetElement(IdUtil.FromLong(viewportId));
                // The id must resolve to the Viewport element itself; a view id or sheet id fails
                // this type test.
                if (!(elem is Viewport vp))
                    return new { success = false, message = $"Viewport with id {viewportId} not found." };

                // Only X and Y are meaningful on a sheet, so Z is fixed at 0.
                var newCenter = new XYZ(x, y, 0);

                try
                {
                    using var tx = new Transaction(doc, "Move viewport");
                    tx.Start();
                    vp.SetBoxCenter(newCenter);
                    tx.Commit();
                }
                catch (System.Exception ex)
                {
                    // A failed SetBoxCenter leaves the viewport unmoved, because the uncommitted
                    // transaction is discarded on disposal.
                    return new { success = false, message = "Move failed: " + ex.Message };
                }

                // The centre is read after commit, so the response shows the box's current
                // position rather than echoing x and y.
                var actual = vp.GetBoxCenter();
                return (object)new
                {
                    success = true,
                    viewportId,
                    center = new { x = actual.X, y = actual.Y },
                    message = $"Viewport moved to ({actual.X:0.##}, {actual.Y:0.##})."
                };
            }, "move_viewport_on_sheet");
        }
    }
}

/*
 * Turns an existing view into a viewport on a sheet at a given sheet-space point. The checks run
 * in order: active document, a sheet id that resolves to a ViewSheet, a view id that resolves to a
 * View, rejection of schedules, then Viewport.CanAddViewToSheet. Only after all of them pass is a
 * transaction opened to create the viewport. Every failure returns a success=false object whose
 * message names the cause.
 */
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;
using System.Threading.Tasks;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    /// <summary>
    /// Places an existing view (or schedule, or legend) onto a sheet as a viewport
    /// at a given XY. The agent's gateway to sheet creation — without this, sheets
    /// stay empty no matter how many are created by the upstream tool.
    /// </summary>
    /// <remarks>
    /// Viewport center is XY only; Z is always 0. Schedules can't be placed via this API
    /// — they use ScheduleSheetInstance — so the tool detects schedule type and
    /// returns a clear error pointing the agent at execute_revit_code.
    /// </remarks>
    internal static class PlaceViewOnSheetTool
    {
        [PilotTool("place_view_on_sheet",
            "Places a view onto a sheet as a viewport. Use for 'put this plan on sheet A101', 'drop the section on this sheet', etc. Coordinates are in Revit internal feet, measured from the sheet's origin (0,0 is the lower-left of the title block on a typical template). Omit x/y to drop at origin and nudge later. Returns the new viewport's id. Note: schedules need a different tool (ScheduleSheetInstance) — this tool errors clearly when the view is a schedule.",
            ReadOnly = false, Category = "VELMETIX",
            Summary = "Drops a view onto a sheet as a viewport at a given XY.")]
        public static async Task<object> Execute(
            [PilotParam("Id of the target sheet (a ViewSheet).", Required = true)] long sheetId,
            [PilotParam("Id of the view to place. Must not already be on another sheet.", Required = true)] long viewId,
            [PilotParam("X position on the sheet in feet. Default: 0 (sheet origin).", Required = false)] double x = 0,
            [PilotParam("Y position on the sheet in feet. Default: 0.", Required = false)] double y = 0)
        {
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc is null) return (object)new { success = false, error = "No active Revit document." };

                // The as-cast makes the id of a non-sheet element fail the same way as a missing
                // id.
                var sheet = doc.GetElement(IdUtil.FromLong(sheetId)) as ViewSheet;
                if (sheet is null)
                    return new { success = false, message = $"Sheet with id {sheetId} not found (or not a ViewSheet)." };

                var view = doc.GetElement(IdUtil.FromLong(viewId)) as View;
                if (view is null)
                    return new { success = false, message = $"View with id {viewId} not found." };

                // Schedules are rejected before the generic check, so the caller gets a specific
                // pointer to the other API instead of the vaguer placement message.
                if (view.ViewType == ViewType.Schedule)
                    return new
                    {
                        success = false,
                        message = "Schedules can't be placed via Viewport.Create — they need ScheduleSheetInstance. Use execute_revit_code with that API for now."
                    };

                // This asks Revit whether the pairing is allowed before any transaction starts;
                // the failure message covers a view already on another sheet and a view type that
                // can't be placed.
                if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    return new
                    {
                        success = false,
                        message = $"View '{view.Name}' can't be added to sheet '{sheet.SheetNumber}' — it's either already on another sheet or its type isn't placeable."
                    };

                Viewport vp;
                // The given x and y become the viewport centre with Z fixed at 0; with the
                // defaults the viewport is centred on the sheet origin.
                var center = new XYZ(x, y, 0);

                try
                {
                    using var tx = new Transaction(doc, "Place view on sheet");
                    tx.Start();
                    // Viewport.Create can still throw despite the earlier check; the catch returns
                    // the message, and disposal discards the open transaction.
                    vp = Viewport.Create(doc, sheet.Id, view.Id, center);
                    tx.Commit();
                }
                catch (System.Exception ex)
                {
                    return new { success = false, message = "Viewport creation failed: " + ex.Message };
                }

                return (object)new
                {
                    // The returned viewport id is the value move_viewport_on_sheet expects, so the
                    // two tools can be chained.
                    success = true,
                    viewportId = PelveRio.Core.Utils.IdUtil.ToLong(vp.Id),
                    sheetNumber = sheet.SheetNumber,
                    sheetName = sheet.Name,
                    viewName = view.Name,
                    center = new { x, y },
                    message = $"Placed view '{view.Name}' on sheet '{sheet.SheetNumber} - {sheet.Name}'."
                };
            }, "place_view_on_sheet");
        }
    }
}

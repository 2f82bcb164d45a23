/*
 * Duplicates an existing Revit view by id through RevitApiBridge.InvokeAsync, choosing the
 * ViewDuplicateOption from a loosely matched mode string. The source view is found and checked
 * with CanViewBeDuplicated before any transaction opens, so an unsupported mode returns a message
 * instead of reaching Duplicate. Duplication and the optional rename share one transaction. A
 * rename failure is logged, and the copy keeps the name Duplicate gave it.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>
/// MCP tool: duplicate a Revit view with one of three modes (geometry-only / with-detailing / as-dependent).
/// </summary>
internal static class DuplicateViewTool
{
    [PilotTool(
        "duplicate_view",
        "Duplicates a Revit view with one of three modes: 'Duplicate' (geometry only — default), 'WithDetailing' (geometry + annotations), " +
        "'AsDependent' (cropped child view). Use for 'copy this view', 'duplicate as dependent'. Returns the new view's id and name. Omit " +
        "newName to get '<source> Copy' automatically.",
        ReadOnly = false,
        Category = "VELMETIX",
        Summary = "Duplicates a view (geometry-only / with-detailing / as-dependent).")]
    public static async Task<object> Execute(
        [PilotParam("Id of the source view to duplicate.", Required = true)]
        long sourceViewId,
        [PilotParam("Mode: 'Duplicate' (default) | 'WithDetailing' | 'AsDependent'.", Required = false)]
        string mode = "Duplicate",
        [PilotParam("Name for the new view. Default: source name + ' Copy'.", Required = false)]
        string? newName = null)
    {
        return await RevitApiBridge.InvokeAsync(app =>
        {
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null) return new { success = false, message = "No active Revit document." };
            // The `as View` cast means an id that belongs to some other kind of element gets the
            // same not-found reply as an unknown id.
            View src = doc.GetElement(IdUtil.FromLong(sourceViewId)) as View;
            if (src == null) return new { success = false, message = $"View with id {sourceViewId} not found." };

            ViewDuplicateOption dupOption;
            // Null becomes "Duplicate", and case, underscores and spaces are removed, so
            // "With_Detailing" becomes "withdetailing" and "As Dependent" becomes "asdependent".
            string normalized2 = (mode ?? "Duplicate").Trim().ToLowerInvariant().Replace("_", "").Replace(" ", "");
            switch (normalized2)
            {
                // Each of these spellings, including the non-ASCII ones, selects the same option.
                case "withdetailing": case "detailing": case "detayli": case "detaylı":
                    dupOption = ViewDuplicateOption.WithDetailing; break;
                case "dependent": case "bagimli": case "bağımlı": case "asdependent":
                    dupOption = ViewDuplicateOption.AsDependent; break;
                // Any unrecognized mode silently falls back to a plain duplicate instead of
                // returning an error.
                default: dupOption = ViewDuplicateOption.Duplicate; break;
            }

            // Validate upfront so we can give a friendly "not supported" message instead of an InvalidOperationException.
            if (!src.CanViewBeDuplicated(dupOption))
                return new { success = false, message = $"View '{src.Name}' can't be duplicated with mode '{dupOption}'. Try a different mode." };

            ElementId newId;
            try
            {
                using (var tx = new Transaction(doc, "Duplicate view: " + src.Name))
                {
                    tx.Start();
                    newId = src.Duplicate(dupOption);
                    if (!string.IsNullOrWhiteSpace(newName))
                    {
                        // The new id is looked up as a View so it can be renamed before the
                        // transaction commits.
                        View? createdView = doc.GetElement(newId) as View;
                        if (createdView != null)
                        {
                            try { createdView.Name = newName!; }
                            catch (Exception renameEx) { PilotLog.Warn("duplicate_view: renaming to '" + newName + "' failed: " + renameEx.Message); }
                        }
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex) { return new { success = false, message = "Duplicate failed: " + ex.Message }; }

            // The view is read again after commit so the reply shows the name actually stored,
            // whether that is the requested name or Revit's own if the rename failed.
            View? newView = doc.GetElement(newId) as View;
            return new
            {
                success = true,
                newViewId = IdUtil.ToLong(newId),
                sourceName = src.Name,
                newName = newView?.Name,
                mode = dupOption.ToString(),
                message = $"Duplicated '{src.Name}' as '{newView?.Name}' ({dupOption})."
            };
        }, "duplicate_view");
    }
}

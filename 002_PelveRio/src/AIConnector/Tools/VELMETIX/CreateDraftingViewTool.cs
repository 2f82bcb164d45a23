/*
 * Creates a blank drafting view in the active document from the first view family type of the
 * Drafting family, then tries to apply the requested name and scale. Unlike the other creation
 * tools, it returns failures as plain success/message objects rather than through ToolError. The
 * result reports the view's name and scale as read back after the transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>create_drafting_view tool.</summary>
internal static class CreateDraftingViewTool
{
    [PilotTool("create_drafting_view",
        "Creates a blank Drafting view (2D, no model geometry). Use for 'create a drafting view called X', detail sketches and legend-like content. Returns the new view's id which can be placed on a sheet.",
        ReadOnly = false, Category = "VELMETIX", Summary = "Creates a blank 2D Drafting view.")]
    public static async Task<object> Execute(
        [PilotParam("Name for the drafting view (e.g. 'Detail - Slab Edge').", Required = true)] string viewName,
        [PilotParam("View scale denominator (e.g. 50 for 1:50). Default: 50.", Required = false)] int scale = 50)
    {
        // A zero or negative scale is replaced by 50 before the bridge call, so -5 produces a 1:50
        // view.
        if (scale <= 0) scale = 50;
        return await RevitApiBridge.InvokeAsync(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return new { success = false, message = "No active Revit document." };
            if (string.IsNullOrWhiteSpace(viewName)) return new { success = false, message = "View name is required." };

            // Find the Drafting view family type.
            ViewFamilyType? fType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);

            if (fType == null)
                return new { success = false, message = "No Drafting ViewFamilyType available in project." };

            ViewDrafting? newView;
            try
            {
                using Transaction tx = new Transaction(doc, "Create drafting view");
                tx.Start();
                newView = ViewDrafting.Create(doc, fType.Id);
                // Name and scale are set separately, so one failing does not stop the other. A
                // name failure is logged, a scale failure is ignored silently, and either way the
                // view is still committed.
                try { newView.Name = viewName; } catch (Exception nx) { PilotLog.Warn($"create_drafting_view: setting name '{viewName}' threw: {nx.Message}"); }
                try { newView.Scale = scale; } catch { }
                tx.Commit();
            }
            catch (Exception ex)
            {
                return new { success = false, message = "Drafting view creation failed: " + ex.Message };
            }

            // Name and Scale are read back from the view rather than taken from the arguments, so
            // a refused name or scale shows the value the view really holds.
            return new
            {
                success = true,
                viewId = IdUtil.ToLong(newView.Id),
                viewName = newView.Name,
                scale = newView.Scale,
                message = $"Created drafting view '{newView.Name}' at 1:{newView.Scale}."
            };
        }, "create_drafting_view");
    }
}

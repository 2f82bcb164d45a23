/*
 * Creates a callout view in a parent view from two corner points. It resolves the parent (explicit
 * id or active view), picks the first Detail ViewFamilyType, rejects coincident corners, and
 * creates the callout in one transaction. It returns the new view's id and name, or an ok=false
 * object at whichever step fails.
 */
using System;
using System.Linq;
using PelveRio.Core.Utils;
using PelveRio.AIConnector.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    /// <summary>
    /// Creates a callout in a parent view. ViewSection.CreateCallout(doc, parentViewId,
    /// viewFamilyTypeId, min, max) materialises a new view that only renders the region
    /// inside the rectangle. Use for "callout this area" requests.
    /// </summary>
    internal static class CreateCalloutTool
    {
        /// <summary>
        /// x1, y1, x2 and y2 are flagged Required in their attributes but default to 0 in the
        /// signature.
        /// </summary>
        [PilotTool("create_callout",
            "Creates a callout (zoomed sub-view) in a parent view between two corner points. Revit " +
            "generates a new view automatically for the callout's contents. Use for 'create a " +
            "callout here'. Coordinates are in feet, in the parent view's space. Returns the new " +
            "callout view's id.",
            ReadOnly = false,
            Category = "VELMETIX",
            Summary = "Creates a callout in a parent view, producing a new zoomed view.")]
        public static async System.Threading.Tasks.Task<object> Execute(
            [PilotParam("Id of the parent view that the callout sits in. Default: 0 = active view.")]
            long parentViewId = 0,
            [PilotParam("First corner X in feet, in parent view space.", Required = true)]
            double x1 = 0,
            [PilotParam("First corner Y in feet.", Required = true)]
            double y1 = 0,
            [PilotParam("Second corner X in feet (opposite corner).", Required = true)]
            double x2 = 0,
            [PilotParam("Second corner Y in feet.", Required = true)]
            double y2 = 0)
        {
            return await RevitApiBridge.InvokeAsync(application =>
            {
                var doc = application.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                View? parentView;
                // A parentViewId of 0 or below selects the active view. A non-View element id
                // fails through the as cast.
                if (parentViewId > 0)
                {
                    parentView = doc.GetElement(IdUtil.FromLong(parentViewId)) as View;
                    if (parentView == null)
                        return (object)new { ok = false, error = $"Parent view {parentViewId} not found." };
                }
                else
                {
                    parentView = doc.ActiveView;
                    if (parentView == null)
                        return (object)new { ok = false, error = "No active view." };
                }

                // Use the first Detail ViewFamilyType; if none is loaded we report an error.
                var detailFamilyType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.Detail);
                // With no Detail family type in the project, the tool stops before opening a
                // transaction.
                if (detailFamilyType == null)
                    return (object)new { ok = false, error = "No Detail ViewFamilyType available in project." };

                // The corners are passed to CreateCallout in the order given, with Z set to 0.
                // Nothing here reorders them, so (10,10) and (0,0) go in as min=(10,10) and
                // max=(0,0).
                var min = new XYZ(x1, y1, 0);
                var max = new XYZ(x2, y2, 0);
                // The check measures the distance between the two corners, so only corners within
                // 1E-6 feet of each other are rejected here.
                if (min.DistanceTo(max) < 1E-6)
                    return (object)new { ok = false, error = "Callout corner points are the same — pick a real rectangle." };

                View callout;
                try
                {
                    using var tx = new Transaction(doc, "Create callout");
                    tx.Start();
                    // The new callout view comes back from CreateCallout, and any exception from
                    // it or from Commit is reported below.
                    callout = ViewSection.CreateCallout(doc, parentView.Id, detailFamilyType.Id, min, max);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    return (object)new { ok = false, error = "Callout creation failed: " + ex.Message };
                }

                // The result gives the new callout's id and name together with the parent view's
                // name.
                return new
                {
                    ok = true,
                    calloutId = (long)IdUtil.ToLong(callout.Id),
                    calloutName = callout.Name,
                    parentView = parentView.Name,
                    message = $"Created callout '{callout.Name}' in '{parentView.Name}'."
                };
            }, "create_callout");
        }
    }
}

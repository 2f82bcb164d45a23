/*
 * Temporarily isolates a chosen set of elements in the active Revit view. The set comes from an
 * explicit id array, a stored subset, or a category. Checks that need no model access, such as
 * choosing the input mode and enforcing the id cap, run before any Revit work is queued.
 * Everything that touches the document runs in one RevitApiBridge.InvokeAsync callback: ids are
 * checked against the live document or collected per category from the view, then applied in a
 * single transaction. Setup errors return success=false, while view-level outcomes keep
 * success=true and use isolated to say whether visibility changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// isolate_in_view — polymorphic input. Three input modes:
    ///   - category="Walls" — isolate every wall visible in the active view
    ///   - elementIds=[…]   — literal id batch
    ///   - subsetId="set_…" — stored id list from a prior listing tool
    ///
    /// Calls View.IsolateElementsTemporary which is reset by the user via
    /// the View Control Bar's "Reset Temporary Hide/Isolate" button — or
    /// automatically when the view is closed. If the view doesn't support
    /// temporary isolation (legend, schedule body, etc) the tool returns a
    /// clear message instead of isolating.
    /// </summary>
    internal static class IsolateInViewTool
    {
        /// <summary>
        /// Upper bound on ids taken from elementIds or subsetId. Category mode has no cap, so a
        /// 6000-id subset is refused while a category that yields 6000 elements goes ahead.
        /// </summary>
        private const int MaxIdBatchSize = 5000;

        [PilotTool("isolate_in_view",
            "Temporarily isolates elements in the currently active Revit view — only the chosen set remains visible until the user clicks 'Reset Temporary Hide/Isolate' in the View Control Bar. Three input modes (Dana #5 polymorphic): pass `category` to isolate by category ('Walls', 'Doors'); OR pass `elementIds` to isolate a specific id list; OR pass `subsetId` from a prior listing tool. Aliases: 'columns' covers BOTH architectural and structural columns. View-only — closing the view or clicking reset restores visibility. Triggers: 'isolate columns', 'show only the elements I selected'.",
            ReadOnly = false, Category = "Project",
            Summary  = "Isolate elements in the active view temporarily (one-click reset).")]
        public static async Task<object> Execute(
            [PilotParam("Category name to isolate (e.g. 'Walls', 'Columns'). Use this OR elementIds/subsetId.", Required = false)]
            string? category = null,
            [PilotParam("Element ids to isolate. Use this OR category/subsetId.", Required = false)]
            long[]? elementIds = null,
            [PilotParam("Subset reference (e.g. 'set_a4f2b1c8') from a prior listing tool. Use this OR category/elementIds.", Required = false)]
            string? subsetId = null)
        {
            // Resolve id list from elementIds or subsetId, if supplied.
            List<long>? idListFromInput = null;
            // elementIds takes precedence: when it has entries, subsetId is ignored even if it is
            // also given.
            if (elementIds != null && elementIds.Length > 0)
            {
                idListFromInput = new List<long>(elementIds);
            }
            else if (!string.IsNullOrWhiteSpace(subsetId))
            {
                // A null result means the subset is unknown or expired and ends the call. An empty
                // list falls through to the guard below.
                idListFromInput = SubsetStore.Resolve(subsetId);
                if (idListFromInput == null)
                    return new { success = false, message = $"subset_id '{subsetId}' not found or expired. Re-query the source listing tool to get a fresh id." };
            }

            // After this guard, either the id list has entries or category is non-blank, which is
            // what lets the category branch use category! without a null check.
            if (string.IsNullOrWhiteSpace(category) && (idListFromInput == null || idListFromInput.Count == 0))
                return new { success = false, message = "Provide one of: category, elementIds, or subsetId." };

            // Checked before marshalling to the Revit thread, so an oversized batch is rejected
            // without touching the document.
            if (idListFromInput != null && idListFromInput.Count > MaxIdBatchSize)
                return new
                {
                    success = false,
                    attempted = idListFromInput.Count,
                    cap = MaxIdBatchSize,
                    message = $"Id batch {idListFromInput.Count} exceeds the {MaxIdBatchSize}-element cap. " +
                              "Use category mode or split the subset."
                };

            // From here on, all Revit API access runs in the callback passed to
            // RevitApiBridge.InvokeAsync, tagged with the tool name.
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, message = "No active Revit document." };
                var view = doc.ActiveView;
                if (view == null) return new { success = true, isolated = false, message = "No active view." };

                // Views such as legends or schedules fail this test. The response marks them
                // skipped rather than as an error, so the caller can treat it as a normal outcome.
                if (!view.CanUseTemporaryVisibilityModes())
                {
                    return new
                    {
                        success = true,
                        skipped = true,
                        isolated = false,
                        message = $"View '{view.Name}' ({view.ViewType}) does not support temporary isolation."
                    };
                }

                var ids = new List<ElementId>();
                List<string>? categoryNames = null;

                // Ids win over category when both are present. The category then only feeds the
                // transaction name and the echoed category field.
                if (idListFromInput != null && idListFromInput.Count > 0)
                {
                    int dropped = 0;
                    foreach (var rawId in idListFromInput)
                    {
                        // Ids that convert to null or InvalidElementId, or that no longer resolve
                        // to an element, are counted in dropped instead of failing the call.
                        // Duplicate ids are not removed.
                        var id = IdUtil.FromLong(rawId);
                        if (id == null || id == ElementId.InvalidElementId) { dropped++; continue; }
                        if (doc.GetElement(id) == null) { dropped++; continue; }
                        ids.Add(id);
                    }
                    // Partial drops are not reported on success; dropped appears only when no id
                    // survived.
                    if (ids.Count == 0)
                        return new
                        {
                            success = true,
                            isolated = false,
                            attempted = idListFromInput.Count,
                            dropped,
                            message = "None of the supplied ids resolved to live elements."
                        };
                }
                else
                {
                    // An alias can expand to several built-in categories, e.g. 'columns' covers
                    // both architectural and structural columns.
                    var bics = CategoryResolver.ResolveAliases(category!);
                    if (bics.Count == 0)
                        return new { success = true, isolated = false, message = $"Unknown category '{category}'." };

                    foreach (var bic in bics)
                    {
                        // Passing view.Id limits the collector to elements visible in the active
                        // view, so hidden or off-view elements of the category are never isolated.
                        var collected = new FilteredElementCollector(doc, view.Id)
                            .OfCategory(bic)
                            .WhereElementIsNotElementType();
                        foreach (var e in collected) ids.Add(e.Id);
                    }
                    // Records the resolved built-in category names so the response shows what an
                    // alias expanded to.
                    categoryNames = bics.Select(b => b.ToString()).ToList();

                    if (ids.Count == 0)
                        return new
                        {
                            success = true,
                            isolated = false,
                            elementCount = 0,
                            viewName = view.Name,
                            message = $"No '{category}' elements visible in this view — nothing to isolate."
                        };
                }

                try
                {
                    // Isolation is a view change that needs an open transaction. In id mode
                    // without a category, the transaction name falls back to 'selection'.
                    using var t = new Transaction(doc, $"Isolate {category ?? "selection"}");
                    t.Start();
                    view.IsolateElementsTemporary(ids);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // A rejected isolation keeps success=true with isolated=false, matching the
                    // other non-error outcomes above.
                    return new { success = true, isolated = false, message = $"Isolation failed: {ex.Message}" };
                }

                return new
                {
                    success = true,
                    isolated = true,
                    mode = idListFromInput != null ? "ids" : "category",
                    category,
                    appliedCategories = categoryNames,
                    elementCount = ids.Count,
                    viewName = view.Name,
                    message = "Isolated. Use the View Control Bar's 'Reset Temporary Hide/Isolate' to restore visibility."
                };
            }, "isolate_in_view");
        }
    }
}

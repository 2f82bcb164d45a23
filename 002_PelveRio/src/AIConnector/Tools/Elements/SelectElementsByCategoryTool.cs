/*
 * Turns one of three inputs into a list of element ids and makes that list the Revit UI selection.
 * The inputs are checked before RevitApiBridge.InvokeAsync is called: explicit ids come first,
 * then a subset reference, and a category is used only when neither gives ids. Inside the bridge
 * call, ids mode keeps only ids that resolve to existing elements and counts the rest as missing.
 * Category mode expands the name with CategoryResolver.ResolveAliases and collects non-type
 * elements for each resulting category. An empty result returns early and leaves the current
 * selection unchanged; otherwise the reply reports mode, scope and counts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Elements;

/// Selects all elements in a Revit category (Walls, Doors, Columns, …) in the active view
/// scope, or the whole project. Replaces the user's current selection.
static class SelectElementsByCategoryTool
{
    [PilotTool("select_elements_by_category",
        "Replaces the current Revit selection. Three input modes (Robin #5 polymorphic): pass `category` to select all of a category (Walls, Columns…); OR pass `elementIds` to select an explicit list; OR pass `subsetId` from a prior listing tool. Aliases: 'columns' selects BOTH architectural and structural columns. scopeToActiveView=true (category mode only) limits to elements visible in the current view. Triggers: 'select all walls', 'select these elements I queried'.",
        ReadOnly = false,
        Category = "Elements",
        Summary = "Sets Revit's selection (by category, id list, or subset reference).")]
    public static async Task<object> Execute(
        [PilotParam("Category name (e.g. 'Walls', 'Doors'). Use this OR elementIds/subsetId.", Required = false)]
        string? category = null,
        [PilotParam("Element ids to select. Use this OR category/subsetId.", Required = false)]
        long[]? elementIds = null,
        [PilotParam("Subset reference (e.g. 'set_a4f2b1c8') from a prior listing tool. Use this OR category/elementIds.", Required = false)]
        string? subsetId = null,
        [PilotParam("Category mode only: if true, limit to elements visible in the active view. Default: false.", Required = false)]
        bool scopeToActiveView = false)
    {
        List<long>? idListFromInput = null;
        // elementIds wins whenever it has at least one entry, and then subsetId is not read. An
        // empty array is treated as absent and falls through to subsetId.
        if (elementIds is { Length: > 0 })
        {
            idListFromInput = new List<long>(elementIds);
        }
        else if (!string.IsNullOrWhiteSpace(subsetId))
        {
            // A null from Resolve means the reference is unknown and becomes an error here. An
            // empty list is not null, so it passes this check and is handled by the next check.
            idListFromInput = SubsetStore.Resolve(subsetId);
            if (idListFromInput is null)
                return new { success = false, error = $"subset_id '{subsetId}' not found or expired. Re-query the source listing tool to get a fresh id." };
        }

        // This fails only when there is neither a category nor a non-empty id list. For example, a
        // subsetId that resolves to an empty list with no category lands here.
        if (string.IsNullOrWhiteSpace(category) && (idListFromInput is null || idListFromInput.Count == 0))
        {
            return new { success = false, error = "Provide one of: category, elementIds, or subsetId." };
        }

        return await RevitApiBridge.InvokeAsync(uiapp =>
        {
            UIDocument? uidoc = uiapp.ActiveUIDocument;
            Document? doc = uidoc?.Document;
            if (doc is null)
                return (object)new { success = false, error = "No active Revit document." };

            var ids = new List<ElementId>();
            List<string>? resolvedCategoryNames = null;
            int missingFromIdMode = 0;

            // Ids mode takes precedence, so a category passed together with usable ids is ignored.
            // An empty id list falls back to category mode.
            if (idListFromInput is { Count: > 0 })
            {
                foreach (long raw in idListFromInput)
                {
                    ElementId id = PelveRio.Core.Utils.IdUtil.FromLong(raw);
                    // Invalid ids and ids with no element both count as missing and are skipped.
                    // Duplicate input ids are added twice, so selectedCount counts them twice.
                    if (id == null || id == ElementId.InvalidElementId) { missingFromIdMode++; continue; }
                    Element? el = doc.GetElement(id);
                    if (el is null) { missingFromIdMode++; continue; }
                    ids.Add(id);
                }
            }
            else
            {
                // The null-forgiving operator holds because the earlier check guarantees a
                // non-blank category whenever there is no id list.
                IReadOnlyList<BuiltInCategory> builtIns = CategoryResolver.ResolveAliases(category!);
                // An unrecognised category is reported with success=true and selected=false, not
                // as an error, and the selection is not touched.
                if (builtIns.Count == 0)
                {
                    return new
                    {
                        success = true,
                        selected = false,
                        reason = $"Unknown category '{category}'. Try names like 'Walls', 'Doors', 'Columns', or OST_* identifiers."
                    };
                }

                foreach (BuiltInCategory bic in builtIns)
                {
                    // When scoping is requested but there is no active view, this falls back to
                    // collecting from the whole project.
                    var collector = scopeToActiveView && doc.ActiveView is not null
                        ? new FilteredElementCollector(doc, doc.ActiveView.Id)
                        : new FilteredElementCollector(doc);

                    // WhereElementIsNotElementType drops family and type definitions, so only
                    // placed instances are selected.
                    foreach (Element el in collector.OfCategory(bic).WhereElementIsNotElementType())
                    {
                        ids.Add(el.Id);
                    }
                }
                // The resolved names are filled in only in category mode and stay null in ids
                // mode.
                resolvedCategoryNames = builtIns.Select(b => b.ToString()).ToList();
            }

            // Returning here skips SetElementIds, which is what leaves the user's existing
            // selection in place.
            if (ids.Count == 0)
            {
                return (object)new
                {
                    success = true,
                    selected = false,
                    mode = idListFromInput is not null ? "ids" : "category",
                    selectedCount = 0,
                    missingCount = missingFromIdMode,
                    reason = idListFromInput is not null
                        ? "None of the supplied ids resolved to live elements — selection left unchanged."
                        : $"No '{category}' elements found in scope — selection left unchanged."
                };
            }

            try
            {
                // uidoc is non-null here because doc was read from it and checked against null.
                uidoc!.Selection.SetElementIds(ids);
            }
            catch (Exception ex)
            {
                // A refusal from Revit is reported as success=true with selected=false, which
                // matches the unknown-category case.
                return new { success = true, selected = false, reason = $"Could not change selection: {ex.Message}" };
            }

            return (object)new
            {
                success = true,
                selected = true,
                mode = idListFromInput is not null ? "ids" : "category",
                category = category,
                resolvedCategories = resolvedCategoryNames,
                scope = idListFromInput is not null ? "explicitIds" : (scopeToActiveView ? "activeView" : "wholeProject"),
                selectedCount = ids.Count,
                missingCount = missingFromIdMode
            };
        }, "select_elements_by_category");
    }
}

/*
 * Reports the view filters applied to the active view of the active document. Execute passes a
 * delegate to RevitApiBridge.InvokeAsync, which resolves the active view and calls GetFilters. For
 * each id that resolves to a ParameterFilterElement, the delegate reads the enabled and visibility
 * flags and the target category names. If GetFilters throws, the view is reported as not
 * supporting filters, with success=true and an empty list rather than an error. Per-filter read
 * failures fall back to true for the flags, and category problems only shorten that filter's
 * category list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project;

/// <summary>
/// Pilot read tool: lists view filters applied to the active Revit view.
/// Useful for "what filters are applied to this view", "filter'lar",
/// "bu view'da hangi filter aktif" etc. Returns empty list (not error)
/// for view types that can't have filters (schedules, sheets).
/// </summary>
internal static class GetViewFiltersTool
{
    [PilotTool(
        name: "get_view_filters",
        description:
            "Lists view filters applied to the currently active Revit view. " +
            "For each filter returns id, name, target categories, whether the " +
            "filter is enabled, and whether matched elements are visible or hidden. " +
            "Useful for 'what filters are applied here', 'bu view'da hangi filter aktif', " +
            "or debugging why certain elements aren't showing. Returns an empty list if " +
            "the view doesn't support filters (e.g. schedules, sheets).",
        ReadOnly = true,
        Category = "Project",
        Summary = "View filters on the active view: name, target categories, visibility / enabled state.")]
    public static async System.Threading.Tasks.Task<object> Execute()
    {
        System.Func<UIApplication, object> work = app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null)
            {
                return new { success = false, errorMessage = "No active Revit document." };
            }

            // A missing active view is still a success with supportsFilters=false; unlike the
            // later branches, this result carries no filters list or view name.
            View? view = doc.ActiveView;
            if (view is null)
            {
                return new { success = true, supportsFilters = false, message = "No active view." };
            }

            System.Collections.Generic.ICollection<ElementId> filterIds;
            try
            {
                // Any exception here is taken to mean the view type can't hold filters, so the
                // caller gets an empty list instead of a failure.
                filterIds = view.GetFilters();
            }
            catch (System.Exception)
            {
                // Some view types (schedules, sheets) throw — treat as "not applicable".
                return new
                {
                    success = true,
                    hasActiveView = true,
                    activeViewName = TrySafe(() => view.Name),
                    activeViewType = view.ViewType.ToString(),
                    supportsFilters = false,
                    filters = new System.Collections.Generic.List<object>(),
                    message = "This view type does not support view filters."
                };
            }

            var filterList = new System.Collections.Generic.List<object>();
            foreach (var fid in filterIds)
            {
                // Ids that don't resolve to a ParameterFilterElement are skipped, so filterCount
                // can be smaller than the number of ids GetFilters returned.
                var filterElem = doc.GetElement(fid) as ParameterFilterElement;
                if (filterElem is null) continue;

                // Visibility / enabled state per filter.
                bool isEnabled  = true;
                // Both flags start true and keep that value if their query throws, so a failed
                // read reports the filter as enabled and visible.
                bool isVisible  = true;
                try { isEnabled = view.GetIsFilterEnabled(fid); }         catch { /* default true */ }
                try { isVisible = view.GetFilterVisibility(fid); }        catch { /* default true */ }

                // Target categories the filter applies to.
                var cats = new System.Collections.Generic.List<string>();
                try
                {
                    // Category ids that resolve to no Category are dropped; if GetCategories
                    // throws partway, cats keeps the names added before the throw.
                    foreach (var catId in filterElem.GetCategories())
                    {
                        var cat = Category.GetCategory(doc, catId);
                        if (cat is not null) cats.Add(cat.Name);
                    }
                }
                catch { /* skip */ }

                filterList.Add(new
                {
                    filterId    = IdUtil.ToLong(filterElem.Id),
                    filterName  = TrySafe(() => filterElem.Name),
                    categories  = cats,
                    enabled     = isEnabled,
                    visible     = isVisible     // visible = elements MATCHING the filter are shown
                });
            }

            // filterCount counts only the filters that resolved, not every id on the view.
            return new
            {
                success         = true,
                hasActiveView   = true,
                activeViewName  = TrySafe(() => view.Name),
                activeViewType  = view.ViewType.ToString(),
                supportsFilters = true,
                filterCount     = filterList.Count,
                filters         = filterList
            };
        };

        // Official .NET API - use async dispatcher
        return await RevitApiBridge.InvokeAsync(work, "get_view_filters");
    }

    /// <summary>
    /// Returns "" when the value is null and null when reading it throws.
    /// </summary>
    private static string? TrySafe(System.Func<string?> f)
    {
        try { return f() ?? ""; } catch { return null; }
    }
}

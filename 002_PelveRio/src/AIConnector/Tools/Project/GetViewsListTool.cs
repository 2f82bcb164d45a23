using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project;

/// <summary>
/// Returns all views in the active Revit project (excluding templates).
/// Each view includes name, type, scale (for plans/sections), detail level,
/// associated level, and whether the view is placed on at least one sheet.
///
/// Read-only. Useful for any "list views", "what views do I have",
/// "hangi view'lar var" type questions.
///
/// Example prompts that should land here:
///   - "List all views"
///   - "Listele viewlar"
///   - "Hangi 3D view'lar var"
///   - "What section views exist"
///   - "view" (single word)
/// </summary>
internal static class GetViewsListTool
{
    /// <summary>
    /// Defaults to 200 and never exceeds 1000, the same limits the sheet list uses.
    /// </summary>
    private const int DefaultMax = 200;
    private const int HardCapMax = 1000;

    [PilotTool(
        name: "get_views_list",
        description:
            "Lists views in the active Revit project. Excludes view templates. " +
            "Optional 'viewTypeFilter' restricts to one type: 'FloorPlan', 'CeilingPlan', " +
            "'Elevation', 'Section', 'ThreeD', 'Schedule', 'AreaPlan', 'StructuralPlan', " +
            "'Detail', 'Legend', 'DraftingView'. Returns name, type, scale, detail level, " +
            "associated level, and whether each view is placed on a sheet. " +
            "Use for 'list views', 'what 3D views do I have', 'view.",
        ReadOnly = true,
        Category = "Project",
        Summary = "Project views with optional type filter (plan, section, 3D, schedule, etc.).")]
    public static async System.Threading.Tasks.Task<object> Execute(
        [PilotParam("Optional view type to filter by. Examples: 'FloorPlan', 'Section', 'ThreeD', 'Schedule'. Leave empty for all types.", Required = false)]
        string? viewTypeFilter = null,
        [PilotParam("Maximum number of views to return. Default: 200. Maximum: 1000.", Required = false)]
        int maxResults = DefaultMax)
    {
        if (maxResults <= 0) maxResults = DefaultMax;
        if (maxResults > HardCapMax) maxResults = HardCapMax;

        // Normalize the type filter (case-insensitive match to ViewType enum)
        ViewType? typeFilterParsed = null;
        if (!string.IsNullOrWhiteSpace(viewTypeFilter))
        {
            // Parsing ignores case and surrounding spaces, so "threed" matches ThreeD. Any
            // ViewType enum name is accepted, not just the values listed in the description.
            if (System.Enum.TryParse<ViewType>(viewTypeFilter.Trim(), ignoreCase: true, out var vt))
                typeFilterParsed = vt;
            else if (string.Equals(viewTypeFilter.Trim(), "StructuralPlan", System.StringComparison.OrdinalIgnoreCase))
                typeFilterParsed = ViewType.EngineeringPlan;
        }

        System.Func<UIApplication, object> work = app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null)
            {
                return new { success = false, errorMessage = "No active Revit document." };
            }

            // A filter that was given but does not parse is reported here, inside the API call,
            // with success=true and filterValid=false, so the model can correct itself.
            if (!string.IsNullOrWhiteSpace(viewTypeFilter) && typeFilterParsed is null)
            {
                return new
                {
                    success = true,
                    filterValid = false,
                    errorMessage =
                        $"Unknown viewTypeFilter '{viewTypeFilter}'. " +
                        $"Valid values: FloorPlan, CeilingPlan, Elevation, Section, " +
                        $"ThreeD, Schedule, AreaPlan, StructuralPlan, Detail, Legend, " +
                        $"DraftingView."
                };
            }

            // Build set of placed view IDs by scanning placed views on all sheets once.
            // Cheaper than per-view sheet-membership lookup.
            var placedViewIds = BuildPlacedViewIdSet(doc);

            // Collect all views, excluding templates.
            IEnumerable<View> viewsQuery = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v is not null && !v.IsTemplate)
                .Where(v => !typeFilterParsed.HasValue || v.ViewType == typeFilterParsed.Value);

            // This count and the sorted page below each enumerate the lazy query, which makes two
            // passes over the collector.
            int totalCount = viewsQuery.Count();

            // Sort by type then name (so e.g. all FloorPlans group together).
            var page = viewsQuery
                .OrderBy(v => GetViewTypeSortRank(v.ViewType))
                .ThenBy(v => v.Name, System.StringComparer.OrdinalIgnoreCase)
                .Take(maxResults)
                .ToList();

            var results = new List<object>(page.Count);
            foreach (View v in page)
            {
                long vidLong = IdUtil.ToLong(v.Id);
                // Compares ids as long values, the same form BuildPlacedViewIdSet stores them in.
                bool isPlaced = placedViewIds.Contains(vidLong);

                // 'associated level' is only meaningful for plans / ceiling plans.
                string? levelName = null;
                try
                {
                    // Only ViewPlan has GenLevel, so other views always report levelName as null.
                    if (v is ViewPlan vp && vp.GenLevel is not null)
                        levelName = vp.GenLevel.Name;
                }
                catch { /* ignore */ }

                results.Add(new
                {
                    viewId       = vidLong,
                    viewName     = TrySafe(() => v.Name),
                    viewType     = v.ViewType.ToString(),
                    scale        = TryInt(() => v.Scale, 0),
                    detailLevel  = TrySafe(() => v.DetailLevel.ToString()),
                    levelName    = levelName,
                    placedOnSheet = isPlaced
                });
            }

            return new
            {
                success          = true,
                filterValid      = true,
                viewTypeFilter   = typeFilterParsed?.ToString(),
                totalCount       = totalCount,
                returned         = results.Count,
                truncated        = totalCount > results.Count,
                views            = results
            };
        };

        // Official .NET API - use async dispatcher
        return await RevitApiBridge.InvokeAsync(work, "get_views_list");
    }

    // ------------------------------------------------------------------ //
    //  Helpers
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Returns the set of view IDs that are placed on at least one sheet.
    /// Iterates all sheets and asks each for its placed views — cheaper than
    /// per-view reverse lookup at scale.
    /// </summary>
    private static HashSet<long> BuildPlacedViewIdSet(Document doc)
    {
        // Any failure leaves the set short or empty, so placedOnSheet can report false for a view
        // that is in fact placed. A sheet that throws is skipped alone.
        var set = new HashSet<long>();
        try
        {
            foreach (var sheetElem in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                try
                {
                    var ids = sheetElem.GetAllPlacedViews();
                    if (ids is null) continue;
                    foreach (var vid in ids)
                        set.Add(IdUtil.ToLong(vid));
                }
                catch { /* skip this sheet on failure */ }
            }
        }
        catch { /* fall back to empty set */ }

        return set;
    }

    /// <summary>
    /// Sort key for ViewType so list output is grouped sensibly: plans first,
    /// then elevations, sections, details, 3D views, schedules, draftings, etc.
    /// </summary>
    private static int GetViewTypeSortRank(ViewType vt)
    {
        // Ranks only fix the display order; gaps or changes here affect nothing but the sorting.
        switch (vt)
        {
            case ViewType.FloorPlan:           return 1;
            case ViewType.CeilingPlan:         return 2;
            case ViewType.AreaPlan:            return 3;
            case ViewType.EngineeringPlan:     return 4;
            case ViewType.Elevation:           return 5;
            case ViewType.Section:             return 6;
            case ViewType.Detail:              return 7;
            case ViewType.ThreeD:              return 8;
            case ViewType.Schedule:            return 9;
            case ViewType.DraftingView:        return 10;
            case ViewType.Legend:              return 11;
            case ViewType.DrawingSheet:        return 12;
            default:                            return 99;
        }
    }

    private static string? TrySafe(System.Func<string?> accessor)
    {
        try { return accessor() ?? ""; }
        catch { return null; }
    }

    /// <summary>
    /// Returns defaultVal when the accessor throws, so one bad property cannot fail the whole list.
    /// </summary>
    private static int TryInt(System.Func<int> accessor, int defaultVal)
    {
        try { return accessor(); }
        catch { return defaultVal; }
    }
}

/*
 * Lists the active document's sheets, sorted case-insensitively by sheet number and capped at
 * maxResults. For each sheet it gives the placed-view count and up to ten of the placed view
 * names. Execute clamps maxResults before building the delegate, which RevitApiBridge.InvokeAsync
 * runs with the UIApplication. The delegate collects and sorts every sheet first, then takes one
 * page, so totalCount and truncated describe the whole project. When per-sheet reads fail, the
 * entry falls back: the placed-view count becomes 0, the name list is empty, and names or numbers
 * are null via TrySafe.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project;

/// <summary>
/// Returns all sheets in the active Revit project. Each entry includes
/// sheet number, name, number of placed views, and a brief listing of
/// which views are placed on it.
///
/// Read-only.
///
/// Example prompts that should land here:
///   - "Sheet listesi"
///   - "Kaç sheet var?"
///   - "What sheets exist?"
///   - "Hangi sheet'lerde hangi view'lar var?"
///   - "Sheet" (single word)
/// </summary>
internal static class GetSheetsListTool
{
    /// <summary>
    /// Zero or negative requests fall back to DefaultMax, and larger ones are cut to HardCapMax: 0
    /// becomes 200, 5000 becomes 1000, and 50 stays 50.
    /// </summary>
    private const int DefaultMax = 200;
    private const int HardCapMax = 1000;

    [PilotTool(
        name: "get_sheets_list",
        description:
            "Lists all sheets in the active Revit project, sorted by sheet number. " +
            "For each sheet returns number, name, count of placed views, " +
            "and a sample of placed view names. Use for 'list sheets', 'how many sheets', " +
            "'sheet, 'what's on sheet A-101'.",
        ReadOnly = true,
        Category = "Project",
        Summary = "All project sheets with number, name, and count of placed views.")]
    public static async System.Threading.Tasks.Task<object> Execute(
        [PilotParam("Maximum number of sheets to return. Default: 200. Maximum: 1000.", Required = false)]
        int maxResults = DefaultMax)
    {
        if (maxResults <= 0) maxResults = DefaultMax;
        if (maxResults > HardCapMax) maxResults = HardCapMax;

        System.Func<UIApplication, object> work = app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null)
            {
                return new { success = false, errorMessage = "No active Revit document." };
            }

            // The full list is built and sorted before Take, so the page holds the lowest sheet
            // numbers. Ordinal comparison goes character by character, so "A-101" sorts before
            // "A-2" because '1' < '2'.
            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber, System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            int totalCount = all.Count;
            // A project with no sheets is a success with empty=true, not an error.
            if (totalCount == 0)
            {
                return new
                {
                    success = true,
                    empty = true,
                    totalCount = 0,
                    sheets = new List<object>(),
                    message = "Project has no sheets yet."
                };
            }

            var results = new List<object>(System.Math.Min(totalCount, maxResults));
            foreach (ViewSheet sheet in all.Take(maxResults))
            {
                // Gather a few view names placed on the sheet (for context)
                var viewNames = new List<string>();
                // placedCount is the full number of placed views, even though at most ten names
                // are collected below.
                int placedCount = 0;
                try
                {
                    var placed = sheet.GetAllPlacedViews();
                    if (placed != null)
                    {
                        placedCount = placed.Count;
                        int shown = 0;
                        foreach (var vid in placed)
                        {
                            // shown counts ids examined, not names added, so an id that doesn't
                            // resolve to a View still uses one of the ten slots. For example, 12
                            // placed views with one unresolvable id among the first ten give 9
                            // names and placedViewCount 12.
                            if (shown >= 10) break;
                            if (doc.GetElement(vid) is View view)
                                viewNames.Add(view.Name);
                            shown++;
                        }
                    }
                }
                catch { /* placed-view API can be unavailable in some contexts */ }

                results.Add(new
                {
                    sheetId          = IdUtil.ToLong(sheet.Id),
                    sheetNumber      = TrySafe(() => sheet.SheetNumber),
                    sheetName        = TrySafe(() => sheet.Name),
                    placedViewCount  = placedCount,
                    sampleViewNames  = viewNames
                });
            }

            // truncated compares the full count with the page size: 350 sheets with maxResults 200
            // give returned 200 and truncated true.
            return new
            {
                success    = true,
                empty      = false,
                totalCount = totalCount,
                returned   = results.Count,
                truncated  = totalCount > results.Count,
                sheets     = results
            };
        };

        // Official .NET API - use async dispatcher
        return await RevitApiBridge.InvokeAsync(work, "get_sheets_list");
    }

    /// <summary>
    /// Gives "" for a null value and null when the accessor throws, matching the other tools'
    /// helpers.
    /// </summary>
    private static string? TrySafe(System.Func<string?> accessor)
    {
        try { return accessor() ?? ""; }
        catch { return null; }
    }
}

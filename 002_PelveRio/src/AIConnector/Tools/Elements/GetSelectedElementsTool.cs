using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    /// <summary>
    /// Returns a light summary of whatever the user currently has selected
    /// in the active Revit view. We avoid leaking the full parameter table
    /// per element (which can be enormous) — that's the job of the
    /// `get_element_parameters` tool. This one is for "what am I looking at?"
    /// questions.
    /// </summary>
    internal static class GetSelectedElementsTool
    {
        // Cap so a 5,000 element selection doesn't blow up the LLM context.
        private const int MaxDetailed = 75;

        // Above this, the tool hands the model a reusable subset_id instead
        // of making it copy the ids back into the chat.
        private const int SubsetThreshold = 10;

        [PilotTool(
            "get_selected_elements",
            "Returns the elements currently selected in Revit. For each selected element provides its id, name, category, family/type name, and host level. Does NOT include detailed parameters (use get_element_parameters for that). Call this when the user refers to 'this', 'these', 'selection', 'what I selected', or asks about specific elements they have highlighted.",
            ReadOnly = true, Category = "Elements",
            Summary = "Elements currently selected in Revit's UI.")]
        public static async Task<object> Execute()
        {
            Func<Autodesk.Revit.UI.UIApplication, object> work = app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc?.Document;
                // Null covers both no open UI document and no document behind it.
                if (doc == null) return new { ok = false, error = "No active Revit document." };

                var ids = uiDoc.Selection.GetElementIds();
                // An empty selection is a success with count 0 so the model asks the user to
                // select rather than treating it as a failure.
                if (ids == null || ids.Count == 0)
                {
                    return new
                    {
                        ok = true,
                        count = 0,
                        summary = "Nothing is currently selected. Ask the user to select elements in Revit first.",
                        elements = new List<object>()
                    };
                }

                var detailed = new List<object>();
                var allIds = new List<long>(ids.Count);
                int totalDataProcessed = 0;
                bool truncated = false;
                var categoryBreakdown = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (var elId in ids)
                {
                    var el = doc.GetElement(elId);
                    // Ids that no longer resolve to an element are skipped and are excluded from
                    // count, allIds and the category breakdown.
                    if (el == null) continue;
                    totalDataProcessed++;

                    // Collect EVERY id so the model can run a follow-up
                    // bulk operation (set_property, isolate, etc.) against
                    // the full selection without re-asking for ids.
                    allIds.Add(IdUtil.ToLong(el.Id));

                    // Quick category grouping so the model gets a count-by-category
                    // summary even if the user picked hundreds of elements.
                    var catName = el.Category?.Name ?? "(no category)";
                    // Counting happens before the detail cap so byCategory reflects the whole
                    // selection, not only the first 75.
                    if (!categoryBreakdown.TryGetValue(catName, out var c)) c = 0;
                    categoryBreakdown[catName] = c + 1;

                    // Past the cap the element is still counted and its id kept; only the detailed
                    // entry is dropped.
                    if (detailed.Count >= MaxDetailed) { truncated = true; continue; }

                    detailed.Add(new
                    {
                        id = IdUtil.ToLong(el.Id),
                        name = TrySafe(() => el.Name),
                        category = catName,
                        familyOrTypeName = TryGetFamilyName(doc, el),
                        typeName = TryGetTypeName(doc, el),
                        level = TryGetLevelName(doc, el)
                    });
                }

                // Store the selection as a reusable subset AFTER the count/type
                // statistics, with a fixed label.
                // Mirrors GetElementsByCategoryTool — same shape.
                string subsetId = null;
                // Selections of 10 or fewer elements get no subset_id, since their ids fit within
                // the 75 detailed entries.
                if (allIds.Count > SubsetThreshold)
                {
                    // A failure to store leaves all_ids null instead of failing the whole call,
                    // because the summary is still useful.
                    try { subsetId = SubsetStore.Store(allIds, "selection"); }
                    catch { subsetId = null; }
                }

                return new
                {
                    ok = true,
                    count = totalDataProcessed,
                    detailedReturned = detailed.Count,
                    truncated,
                    categoryCount = categoryBreakdown.Count,
                    byCategory = categoryBreakdown
                        .OrderByDescending(kv => kv.Value)
                        .Select(kv => new { category = kv.Key, count = kv.Value })
                        .ToList(),
                    // Above the threshold the model gets ONLY the reference —
                    // the whole point is token economy.
                    all_ids = subsetId == null ? null : new
                    {
                        subset_id = subsetId,
                        count = allIds.Count,
                        hint = "Pass this subset_id to bulk_set_parameter / delete_elements / "
                             + "isolate_in_view etc. to act on the ENTIRE selection, not just "
                             + "the listed sample."
                    },
                    note = truncated
                        ? $"{totalDataProcessed} elements selected; `elements` lists the first {MaxDetailed}. "
                          + "`byCategory` covers all of them."
                        : null,
                    elements = detailed
                };
            };
            return await RevitApiBridge.InvokeAsync(work, "get_selected_elements");
        }

        // ----------------------------------------------------narrow helpers ---

        private static string TrySafe(Func<string> accessor)
        {
            try { return accessor() ?? ""; }
            catch { return null; }
        }

        private static string TryGetFamilyName(Autodesk.Revit.DB.Document doc, Element el)
        {
            try
            {
                // Only family instances have a family name; system elements such as walls return
                // null here.
                if (el is FamilyInstance fi) return fi.Symbol?.Family?.Name;
            }
            catch { }
            return null;
        }

        private static string TryGetTypeName(Autodesk.Revit.DB.Document doc, Element el)
        {
            try
            {
                var typeId = el.GetTypeId();
                // Elements without a type report InvalidElementId and get a null typeName.
                if (typeId == null || typeId == Autodesk.Revit.DB.ElementId.InvalidElementId) return null;
                return doc.GetElement(typeId)?.Name;
            }
            catch { }
            return null;
        }

        private static string TryGetLevelName(Autodesk.Revit.DB.Document doc, Element el)
        {
            try
            {
                var levelParam = el.LevelId;
                if (levelParam == null || levelParam == Autodesk.Revit.DB.ElementId.InvalidElementId) return null;
                return (doc.GetElement(levelParam) as Autodesk.Revit.DB.Level)?.Name;
            }
            catch { }
            return null;
        }
    }
}

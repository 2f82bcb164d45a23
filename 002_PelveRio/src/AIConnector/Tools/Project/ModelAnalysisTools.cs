/*
 * Produces two read-only model reports, each computed in a single RevitApiBridge callback.
 * GetMaterialQuantities sums material volume and area over non-type elements, optionally within
 * one category, keyed by material name and sorted by volume. AnalyzeModelStatistics counts
 * non-type elements per category and adds class counts for views, sheets, levels and materials,
 * plus the warning count. Both take a result limit that falls back to its default when zero or
 * negative. Both skip per-element API failures, so one bad element does not abort the pass.
 * Count<T> and the warning lookup report -1 when the query itself throws, keeping failure distinct
 * from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// get_material_quantities + analyze_model_statistics — read-only lifecycle
    /// insights. Multi-pass aggregation is why the timeout is bumped to 90s.
    /// </summary>
    internal static class ModelAnalysisTools
    {
        [PilotTool("get_material_quantities",
            "Returns material take-off quantities (volume in ft³, area in ft²) aggregated by material across the model, optionally scoped to a category (e.g. 'Walls', 'Floors'). Read-only. Use for 'how much concrete', 'material quantities'.",
            ReadOnly = true, Category = "Project",
            Summary  = "Material take-off (volume/area) by material.")]
        public static Task<object> GetMaterialQuantities(
            [PilotParam("Category to scope to (e.g. 'Walls'). Omit for the whole model.", Required = false)] string? category = null,
            [PilotParam("Max materials to return. Default 100.", Required = false)] int maxMaterials = 100)
        {
            if (maxMaterials <= 0) maxMaterials = 100;

            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                FilteredElementCollector col;
                string scope;
                if (!string.IsNullOrWhiteSpace(category))
                {
                    var bic = CategoryResolver.Resolve(category);
                    // An unresolvable category ends the call with an error instead of silently
                    // widening to the whole model.
                    if (bic == BuiltInCategory.INVALID) return ToolError.CategoryNotFound(category);
                    col = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType();
                    scope = bic.ToString();
                }
                else
                {
                    col = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                    scope = "wholeModel";
                }

                // material name -> [volume ft³, area ft², element count]
                var totals = new Dictionary<string, double[]>();
                // contributors counts elements with at least one material id, even if every one of
                // those materials later adds zero volume and area.
                int contributors = 0;
                foreach (var el in col)
                {
                    ICollection<ElementId>? mats;
                    // Passing false excludes paint materials. Elements that throw here are skipped
                    // entirely.
                    try { mats = el.GetMaterialIds(false); }
                    catch { continue; }
                    if (mats == null || mats.Count == 0) continue;
                    contributors++;

                    foreach (var mid in mats)
                    {
                        double volume = 0, area = 0;
                        try { volume = el.GetMaterialVolume(mid); } catch { }
                        // Volume and area are read independently, so a failure on one still lets
                        // the other count. A material with neither value positive is skipped.
                        try { area = el.GetMaterialArea(mid, false); } catch { }
                        if (volume <= 0 && area <= 0) continue;

                        // Aggregation is by material name, so distinct materials sharing a name
                        // merge. Ids that do not resolve to a Material all pool under '<unknown>'.
                        string name = (doc.GetElement(mid) as Material)?.Name ?? "<unknown>";
                        if (!totals.TryGetValue(name, out var agg)) { agg = new double[3]; totals[name] = agg; }
                        agg[0] += volume;
                        agg[1] += area;
                        // Index 2 counts element-material pairs: one element adds 1 for each of
                        // its materials with a positive quantity.
                        agg[2] += 1;
                    }
                }

                // Ordering uses volume only, so materials with area but zero volume sort last and
                // are the first cut by maxMaterials.
                var results = totals
                    .OrderByDescending(kv => kv.Value[0])
                    .Take(maxMaterials)
                    .Select(kv => (object)new
                    {
                        material      = kv.Key,
                        volumeCubicFt = Math.Round(kv.Value[0], 3),
                        areaSquareFt  = Math.Round(kv.Value[1], 3),
                        elementCount  = (int)kv.Value[2]
                    })
                    .ToList();

                // clipped is true when more materials were found than returned; e.g. 150 found
                // with maxMaterials 100 gives returned 100 and clipped true.
                return new
                {
                    success          = true,
                    scope,
                    contributingElements = contributors,
                    materialsFound   = totals.Count,
                    returned         = results.Count,
                    clipped          = totals.Count > results.Count,
                    units            = new { volume = "ft^3", area = "ft^2" },
                    materials        = results
                };
            }, "get_material_quantities", System.TimeSpan.FromSeconds(90));
        }

        [PilotTool("analyze_model_statistics",
            "Returns overall model statistics: total model elements, counts by category (largest first), and counts of views, sheets, levels, warnings and materials. Read-only. Use for 'how big is this model', 'element counts'.",
            ReadOnly = true, Category = "Project",
            Summary  = "Overall model statistics and element counts by category.")]
        public static Task<object> AnalyzeModelStatistics(
            [PilotParam("Max categories to list. Default 40.", Required = false)] int maxCategories = 40)
        {
            if (maxCategories <= 0) maxCategories = 40;

            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                var byCategory = new Dictionary<string, int>();
                int total = 0;
                // Counts every element that is not an element type, which includes views and other
                // non-geometric elements, not only physical model elements.
                foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    total++;
                    string key;
                    try { key = el.Category?.Name ?? "<none>"; } catch { key = "<none>"; }
                    byCategory[key] = byCategory.TryGetValue(key, out var c) ? c + 1 : 1;
                }

                // categoriesFound reports all distinct keys, while only the largest maxCategories
                // are listed here.
                var top = byCategory
                    .OrderByDescending(kv => kv.Value)
                    .Take(maxCategories)
                    .Select(kv => (object)new { category = kv.Key, count = kv.Value })
                    .ToList();

                // OfClass matches subclasses, so sheets, which derive from View, are included in
                // views as well as being counted separately.
                int views   = Count<View>(doc);
                int sheets  = Count<ViewSheet>(doc);
                int levels  = Count<Level>(doc);
                int mats    = Count<Material>(doc);
                int warn;
                // -1 marks a failed warning query, distinct from a genuine zero.
                try { warn = doc.GetWarnings()?.Count ?? 0; } catch { warn = -1; }

                return new
                {
                    success          = true,
                    totalModelElements = total,
                    categoriesFound  = byCategory.Count,
                    views     = views,
                    sheets    = sheets,
                    levels    = levels,
                    materials = mats,
                    warnings  = warn,
                    topCategories    = top
                };
            }, "analyze_model_statistics", System.TimeSpan.FromSeconds(90));
        }

        private static int Count<T>(Document doc)
        {
            // GetElementCount counts without building an element list. Any exception from the
            // query yields -1.
            try { return new FilteredElementCollector(doc).OfClass(typeof(T)).GetElementCount(); }
            catch { return -1; }
        }
    }
}

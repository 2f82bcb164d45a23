/*
 * Lists the non-type elements of one Revit category, either across the whole document or only in
 * the active view, and returns a capped sample plus an optional reusable subset of ids. The
 * category text is resolved by ParseCategory. The work runs as a lambda inside
 * RevitApiBridge.InvokeAsync, where the collector is counted and then walked once. Each element
 * adds its id to a list capped at 5000, and only the first maxResults elements also get type and
 * level lookups. When more than 10 ids are gathered, they go to SubsetStore and the response
 * carries only the subset reference.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    /// <summary>
    /// Lists elements of a given Revit category, with capping and optional
    /// view-scope. The LLM names a category in human terms ("Walls",
    /// "Doors", "Structural Columns"); we map those to BuiltInCategory
    /// internally so the user never sees jargon.
    /// </summary>
    internal static class GetElementsByCategoryTool
    {
        /// <summary>
        /// Used both as the parameter default and as the fallback for zero or negative requests.
        /// </summary>
        private const int DefaultMax = 100;
        /// <summary>
        /// Upper bound on elements given full detail; requests above it are clamped, not rejected.
        /// </summary>
        private const int HardCapMax = 500;

        [PilotTool(
            "get_elements_by_category",
            @"Lists Revit elements in the specified category. Examples: 'Walls', 'Doors', 'Windows', 'Floors', 'Structural Columns', 'Structural Framing', 'Pipes', 'Ducts', 'Rooms'. OST_* names also work. Returns id+name+type+level for the first maxResults elements PLUS an `all_ids` block carrying a subset_id when the total exceeds 10 — pass subset_id to follow-up tools (delete_elements, bulk_set_parameter, isolate_in_view) instead of re-listing the ids. Use scopeToActiveView=true to limit to the current view. Triggers: 'list all doors', 'show columns on level 2'.",
            ReadOnly = true, Category = "Elements",
            Summary = "Lists elements in a Revit category (Walls, Doors, Columns, etc.).")]
        public static async Task<object> Execute(
            [PilotParam("Category name. English Revit names (e.g. 'Walls', 'Doors') or OST_* identifiers.", Required = true)]
            string category,

            [PilotParam("If true, limit to elements visible in the current view. If false, search whole project. Default: false.", Required = false)]
            bool scopeToActiveView = false,

            [PilotParam("Maximum number of elements to return. Default: 100. Maximum allowed: 500.", Required = false)]
            int maxResults = DefaultMax)
        {
            // Clamping happens before any Revit work, e.g. maxResults 0 or -5 becomes 100 and 800
            // becomes 500.
            if (maxResults <= 0) maxResults = DefaultMax;
            if (maxResults > HardCapMax) maxResults = HardCapMax;

            // All document access happens inside this lambda; the string names the call for the
            // bridge.
            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                // An empty, whitespace-only or unrecognised name gives INVALID and ends the call
                // with a category-not-found error before any collector is built.
                var bic = ParseCategory(category);
                if (bic == BuiltInCategory.INVALID)
                {
                    return ToolError.CategoryNotFound(category);
                }

                FilteredElementCollector collector;
                // If scoping is requested but there is no active view, this falls back to the
                // whole document rather than failing.
                if (scopeToActiveView && doc.ActiveView != null)
                {
                    collector = new FilteredElementCollector(doc, doc.ActiveView.Id);
                }
                else
                {
                    collector = new FilteredElementCollector(doc);
                }
                // Excluding element types leaves only placed instances, so type definitions in the
                // category are not counted or listed.
                collector = collector
                    .OfCategory(bic)
                    .WhereElementIsNotElementType();

                // The full count is taken before sampling, so total_count and truncated reflect
                // every match even though at most maxResults are detailed.
                int total = collector.GetElementCount();
                var sample = new List<object>(Math.Min(total, maxResults));
                // Capacity follows the same 5000 cap that limits how many ids the subset can
                // carry.
                var allIds = new List<long>(Math.Min(total, 5000));
                int returned = 0;

                foreach (var el in collector)
                {
                    long id = IdUtil.ToLong(el.Id);
                    // Ids are gathered before the maxResults check, so the subset covers up to
                    // 5000 elements even when only 100 are listed.
                    if (allIds.Count < 5000) allIds.Add(id);
                    // Past the sample cap the loop still runs, only to finish collecting ids.
                    if (returned >= maxResults) continue;

                    string typeName = null;
                    string levelName = null;
                    // Each lookup has its own catch, so an element whose type or level cannot be
                    // read is still listed, with a null field.
                    try
                    {
                        typeName = doc.GetElement(el.GetTypeId())?.Name;
                    }
                    catch { /* type may not exist for some elements */ }

                    try
                    {
                        var levelId = el.LevelId;
                        // Elements without a level carry InvalidElementId; those, and ids that do
                        // not resolve to a Level, leave levelName null.
                        if (levelId != null && levelId != ElementId.InvalidElementId)
                        {
                            levelName = (doc.GetElement(levelId) as Level)?.Name;
                        }
                    }
                    catch { /* level lookup may fail on hosted elements */ }

                    sample.Add(new
                    {
                        id,
                        name = TrySafe(() => el.Name),
                        typeName,
                        level = levelName
                    });
                    returned++;
                }

                // A subset is only made for more than 10 ids; at 10 or fewer the model gets the
                // ids inline in elements and all_ids is null.
                var subsetRef = allIds.Count > 10
                    ? new
                    {
                        subset_id = SubsetStore.Store(allIds,
                            bic.ToString() + (scopeToActiveView ? " in active view" : "")),
                        count = allIds.Count,
                        hint = "Pass subset_id to delete_elements / bulk_set_parameter / isolate_in_view / resolve_subset instead of repeating the id list."
                    }
                    : (object)null;

                // truncated compares the full count with the sample size, e.g. 250 matches with
                // maxResults 100 gives truncated true and returned_count 100.
                return new
                {
                    ok = true,
                    found = true,
                    category,                                   // what the model asked for
                    revitCategory = bic.ToString(),             // what we matched
                    scope = scopeToActiveView ? "activeView" : "wholeProject",
                    total_count = total,
                    returned_count = sample.Count,
                    truncated = total > sample.Count,
                    elements = sample,
                    all_ids = subsetRef,
                };
            }, "get_elements_by_category");
        }

        /// <summary>
        /// Maps a human category name to a BuiltInCategory. Two strategies:
        /// (1) accept canonical OST_* names directly via Enum.Parse;
        /// (2) accept Revit's English plural names ("Walls", "Doors", ...)
        /// and map by lookup table. The latter is what end users say.
        /// </summary>
        private static BuiltInCategory ParseCategory(string input)
        {
            // Null, empty and whitespace-only input map to INVALID, which the caller reports as
            // not found.
            if (string.IsNullOrWhiteSpace(input)) return BuiltInCategory.INVALID;
            var trimmed = input.Trim();

            // Strategy 1: OST_* identifier directly.
            if (Enum.TryParse<BuiltInCategory>(trimmed, true, out var direct))
                return direct;
            // Second attempt prefixes OST_ and removes spaces, e.g. "Structural Columns" becomes
            // "OST_StructuralColumns"; ignoreCase lets "walls" match too. It is skipped when the
            // text already starts with OST_ and the first parse failed.
            if (!trimmed.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse<BuiltInCategory>("OST_" + trimmed.Replace(" ", ""), true, out var withOst))
                return withOst;

            // Strategy 2: English plural name lookup.
            switch (trimmed.ToLowerInvariant())
            {
                case "walls": return BuiltInCategory.OST_Walls;
                case "doors": return BuiltInCategory.OST_Doors;
                case "windows": return BuiltInCategory.OST_Windows;
                case "floors": return BuiltInCategory.OST_Floors;
                case "ceilings": return BuiltInCategory.OST_Ceilings;
                case "roofs": return BuiltInCategory.OST_Roofs;
                case "stairs": return BuiltInCategory.OST_Stairs;
                case "railings": return BuiltInCategory.OST_StairsRailing;
                case "rooms": return BuiltInCategory.OST_Rooms;
                case "areas": return BuiltInCategory.OST_Areas;
                case "columns": return BuiltInCategory.OST_Columns;
                case "structural columns": return BuiltInCategory.OST_StructuralColumns;
                case "structural framing": return BuiltInCategory.OST_StructuralFraming;
                case "structural foundations": return BuiltInCategory.OST_StructuralFoundation;
                case "rebar":
                case "structural rebar": return BuiltInCategory.OST_Rebar;
                case "pipes": return BuiltInCategory.OST_PipeCurves;
                case "ducts": return BuiltInCategory.OST_DuctCurves;
                case "cable trays": return BuiltInCategory.OST_CableTray;
                case "conduits": return BuiltInCategory.OST_Conduit;
                case "lighting fixtures": return BuiltInCategory.OST_LightingFixtures;
                case "electrical equipment": return BuiltInCategory.OST_ElectricalEquipment;
                case "mechanical equipment": return BuiltInCategory.OST_MechanicalEquipment;
                case "plumbing fixtures": return BuiltInCategory.OST_PlumbingFixtures;
                case "furniture": return BuiltInCategory.OST_Furniture;
                case "casework": return BuiltInCategory.OST_Casework;
                case "generic models": return BuiltInCategory.OST_GenericModel;
                case "specialty equipment": return BuiltInCategory.OST_SpecialityEquipment;
                case "topography": return BuiltInCategory.OST_Topography;
                case "site": return BuiltInCategory.OST_Site;
                case "grids": return BuiltInCategory.OST_Grids;
                case "levels": return BuiltInCategory.OST_Levels;
                case "sheets": return BuiltInCategory.OST_Sheets;
                case "views": return BuiltInCategory.OST_Views;
                // The table is only reached when neither parse succeeds, so an entry matters only
                // for names whose prefixed form is not an enum member; anything else is INVALID.
                default: return BuiltInCategory.INVALID;
            }
        }

        // Mirror of GetSelectedElementsTool.TrySafe — keeps the per-element
        // catch local so a single corrupt element doesn't break the whole list.
        private static string TrySafe(Func<string> accessor)
        {
            // A null property becomes "" while a thrown exception gives null, so the output
            // distinguishes an empty name from one that could not be read.
            try { return accessor() ?? ""; }
            catch { return null; }
        }
    }
}

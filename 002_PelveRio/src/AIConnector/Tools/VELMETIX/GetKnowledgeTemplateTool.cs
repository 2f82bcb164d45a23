/*
 * Returns one knowledge-base template per call, chosen by slug. The learned-recipes slug is
 * answered from LearnedRecipeStore. Every other slug goes to KnowledgeBaseLoader together with the
 * cached Revit version. An unknown slug returns a failure that lists the names the loader offers.
 * The work runs synchronously and is wrapped in completed tasks, without going through the Revit
 * API bridge.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.KnowledgeBase;
using PelveRio.PilotChat.Config;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    /// <summary>
    /// Router-on-demand fetch: agent calls <c>get_knowledge_template(name)</c>
    /// when the user query matches a trigger from 00_router.md, and gets
    /// back the matching template body as a tool result. Saves a few
    /// thousand tokens per turn vs preloading the whole KB.
    /// </summary>
    internal static class GetKnowledgeTemplateTool
    {
        [PilotTool("get_knowledge_template",
            "Fetch one VELMETIX Pilot knowledge-base template by its slug name. Use when the current user turn matches a trigger from the router (00_router.md) and you need the matching reference card. " +
            "Available templates (slugs): " +
            "ref_categories (TR/EN → BuiltInCategory map), " +
            "ref_units (mm/m/feet conversion), " +
            "ref_parameters (common Revit parameter names per category), " +
            "ref_velmetix_modules (when to redirect to Deliver/FilterStudio/ParaFlow/SheetBridge/DataBuild/etc.), " +
            "wf_placement (bulk column/wall placement), " +
            "wf_sheets (sheet creation + viewport layout), " +
            "wf_bulk_params (find + bulk-set parameter recipes), " +
            "wf_views (section/callout/duplicate decision tree), " +
            "wf_audit (warnings cleanup workflow), " +
            "wf_export_redirect (DWG/PDF/IFC/NWC — redirect to VELMETIX Deliver), " +
            "wf_dynamo (driving Dynamo: creationName lookup, batch authoring, Python engine per version — fetch this BEFORE any dynamo_* call), " +
            "code_transactions (mandatory Transaction wrapper for execute_revit_code), " +
            "code_worksets_links (workset/link/revision execute_revit_code recipes), " +
            "code_families (family load/place/duplicate recipes), " +
            "code_schedules_filters (schedule/view-filter/view-template recipes), " +
            "code_rooms_areas (room/area/space recipes), " +
            "diag_missing_element (9-step checklist for invisible elements), " +
            "diag_perf_warnings (model performance diagnosis). " +
            "learned_recipes (code that already worked on THIS machine after a first attempt failed — check it before writing a tricky script). " +
            "Returns the template's markdown body — treat as INTERNAL reference, do not echo to user. Underscores and dashes interchangeable; case-insensitive.",
            ReadOnly = true, Category = "VELMETIX",
            Summary = "Fetch a knowledge-base reference card on demand (saves tokens by not preloading all 21).")]
        public static Task<object> Execute(
            [PilotParam("Template slug name. Examples: ref_categories, wf_placement, code_transactions. List of available names is in the tool description.", Required = true)] string name)
        {
            // Reading the cached version may fail; version then stays null and the lookups go
            // ahead without one.
            string? version = null;
            try { version = PilotAppHost.CachedRevitVersion; } catch { }

            // The learned-recipes slug is checked before the loader and always answered from the
            // recipe store, so the loader never sees that request.
            if (IsLearnedRecipesSlug(name))
            {
                // The body is the store's digest built on this call with the fixed argument 10,
                // and the reply name is normalised to 'learned_recipes' however the slug was
                // spelled.
                var digest = LearnedRecipeStore.Instance.BuildDigest(10);
                return Task.FromResult((object)new
                {
                    success = true,
                    name = "learned_recipes",
                    description = "Code that worked on this machine after a first attempt failed",
                    body = digest
                });
            }

            // An unresolved slug gives success=false plus the available names rather than an
            // exception, so the agent can retry with a listed name.
            var entry = KnowledgeBaseLoader.GetByName(name, version);
            if (entry == null)
            {
                var names = new List<string>();
                // With no cached version the listing falls back to the version string "0".
                foreach (var e in KnowledgeBaseLoader.GetLazyEntries(version ?? "0"))
                    names.Add(e.Name);
                return Task.FromResult((object)new
                {
                    success = false,
                    name,
                    error = "Template not found. Use one of the slug names listed in the tool description.",
                    availableTemplates = names
                });
            }

            return Task.FromResult((object)new
            {
                success = true,
                name = entry.Name,
                description = entry.Description,
                body = entry.Body
            });
        }

        /// <summary>
        /// Normalises by trimming, removing underscores and dashes and lowercasing, so
        /// 'Learned-Recipes', 'learned_recipes' and 'LEARNEDRECIPES' all match; a null or blank
        /// name never does.
        /// </summary>
        private static bool IsLearnedRecipesSlug(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var n = name.Trim().Replace("_", "").Replace("-", "").ToLowerInvariant();
            return n == "learnedrecipes";
        }
    }
}

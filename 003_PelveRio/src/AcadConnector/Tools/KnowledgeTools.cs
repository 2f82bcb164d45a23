/*
 * Answers a tool request for one knowledge-base reference card, given by slug. The mode is set
 * from whether the Civil host is available. A learned-recipes slug is answered first, from a
 * digest of the local recipe store. Any other slug goes to the loader with that mode. On a miss,
 * the names of the lazy entries come back so the caller can retry. Every path returns an anonymous
 * object in an already-completed task, so no work actually runs asynchronously.
 */
using System.Threading.Tasks;
using PelveRio.AcadConnector.Core;
using PelveRio.AIConnector.KnowledgeBase;

namespace PelveRio.AcadConnector.Tools
{
    internal static class KnowledgeTools
    {
        [PilotTool("get_knowledge_template",
            "Fetch one VELMETIX Pilot knowledge-base template by its slug name. Use when the " +
            "current user turn matches a trigger from the router and you need the matching " +
            "reference card. Slugs: code_acad_api (globals, transaction pattern, iteration, " +
            "traps — fetch before the FIRST code call and before any mutating one), " +
            "code_civil_api (VERIFIED Civil 3D members, DXF filters, and the members that " +
            "do NOT exist), wf_sections (sample lines and section views: layout, overlap, " +
            "moving), wf_layers (layer states, isolate, merge and what breaks), wf_blocks " +
            "(block definitions vs references, attributes in bulk, xrefs), wf_layouts " +
            "(layouts, viewports, scales, plotting to PDF), wf_dynamo (driving Dynamo for " +
            "Civil 3D — mandatory before any dynamo_* call), diag_perf (empty-looking or " +
            "slow drawings — what to check first), ref_units (INSUNITS, stations, scale, " +
            "how to report lengths). learned_recipes (code that already worked on THIS " +
            "machine after a first attempt failed — check it before writing a tricky " +
            "script). Returns the template's markdown body — INTERNAL reference, do not " +
            "echo it to the user. Underscores and dashes interchangeable; case-insensitive.",
            ReadOnly = true,
            Category = "Context",
            Summary = "Fetch a knowledge-base reference card on demand")]
        public static Task<object> GetKnowledgeTemplate(
            [PilotParam("Template slug, e.g. code_civil_api or wf_sections.", Required = true)] string name)
        {
            string mode = null;
            // If the availability probe throws, the catch swallows it and mode stays null, which
            // is passed to the loader unchanged.
            try { mode = CivilHost.IsCivilAvailable ? "civil" : "acad"; } catch { }

            // Synthetic entry generated locally from this machine's learned recipes.
            if (IsLearnedRecipesSlug(name))
            {
                // This check runs before the loader lookup, so a learned-recipes slug never
                // reaches the loader, whatever the mode.
                var digest = PelveRio.PilotChat.Config.LearnedRecipeStore.Instance.BuildDigest(10);
                return Task.FromResult<object>(new
                {
                    found = true,
                    name = "learned_recipes",
                    description = "Code that worked on this machine after a first attempt failed",
                    body = digest
                });
            }

            var entry = KnowledgeBaseLoader.GetByName(name, mode);
            if (entry == null)
            {
                // The lazy entries are listed for the same mode as the failed lookup, so the names
                // offered match that mode.
                var available = KnowledgeBaseLoader.GetLazyEntries(mode);
                var names = new System.Collections.Generic.List<string>();
                foreach (var e in available) names.Add(e.Name);

                return Task.FromResult<object>(new
                {
                    found = false,
                    name = name,
                    message = "Template not found. Use one of the slugs listed in the tool " +
                              "description.",
                    availableLazy = names
                });
            }

            // The entry's own Name is returned rather than the requested string, so a request like
            // "WF-Sections" may come back under the name stored in the knowledge base.
            return Task.FromResult<object>(new
            {
                found = true,
                name = entry.Name,
                description = entry.Description,
                body = entry.Body
            });
        }

        /// <summary>
        /// Null or blank input returns false before Trim is reached.
        /// </summary>
        static bool IsLearnedRecipesSlug(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // For example, " Learned-Recipes " trims to "Learned-Recipes", loses the dash to give
            // "LearnedRecipes", then lowercases to "learnedrecipes" and matches. Because every
            // separator is removed, "learned__recipes" and "learnedrecipes" match too.
            var slug = name.Trim().Replace("_", "").Replace("-", "").ToLowerInvariant();
            return slug == "learnedrecipes";
        }
    }
}

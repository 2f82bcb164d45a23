/*
 * Replaces the set of categories a named project parameter is bound to. Execute checks its
 * arguments first. Then, inside one RevitApiBridge callback, it finds the parameter by a
 * case-insensitive name match on ProjectParamService.GetAllProjectParameters. Each requested name
 * becomes category ids through CategoryResolver aliases and is sorted into resolved, unresolved
 * and not-bindable lists. The deduplicated ids go to ProjectParamService.AssignCategories inside a
 * single transaction, and its return value decides success. The unresolved and cantBind lists are
 * echoed in the no-bindable and result responses so the caller sees which inputs were ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// rebind_parameter_categories — changes WHICH CATEGORIES an existing
    /// parameter is bound to (Revit "Edit Parameter → Categories"):
    /// FireRating from Walls to Doors, AreaCode from Spaces to Rooms, a shared
    /// parameter added to Pipes. Wraps ProjectParamService.AssignCategories —
    /// authoritative re-bind, so the categories passed in become the
    /// parameter's complete binding.
    /// </summary>
    internal static class RebindParameterCategoriesTool
    {
        [PilotTool("rebind_parameter_categories",
            "Changes which categories an existing parameter is bound to. " +
            "The categories you pass become the parameter's complete binding (missing ones added, others removed). " +
            "Use for 'Drawing Code'u Sheets yerine Views, 'add Walls to the FireRating parameter binding', 'rebind this parameter to doors and windows'. " +
            "Note: Revit can't bind one parameter across different discipline groups (Model vs Annotation) at once. " +
            "Transaction-wrapped, Ctrl+Z undoable.",
            ReadOnly = false, Category = "Project",
            Summary  = "Rebinds a parameter to a new set of categories (authoritative replace).")]
        public static async Task<object> Execute(
            [PilotParam("Parameter name (exact, as in list_project_parameters).", Required = true)]
            string parameterName,
            [PilotParam("The complete set of category names to bind to (English or TR aliases). This REPLACES the current binding.", Required = true)]
            string[] categories)
        {
            // Both arguments are checked before any Revit work is queued.
            if (string.IsNullOrWhiteSpace(parameterName))
                return new { success = false, message = "parameterName is required." };
            if (categories == null || categories.Length == 0)
                return new { success = false, message = "At least one category is required (this replaces the full binding)." };

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, message = "No active Revit document." };

                List<ParameterEntry> entries;
                try { entries = ProjectParamService.GetAllProjectParameters(doc); }
                catch (Exception ex) { return new { success = false, message = "Could not read parameters: " + ex.Message }; }

                // The requested name is trimmed and compared ignoring case. If several parameters
                // differ only in case, the first match wins.
                var entry = entries.FirstOrDefault(p =>
                    string.Equals(p.Name, parameterName.Trim(), StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    return new { success = false, message = $"Parameter '{parameterName}' not found. Use list_project_parameters." };

                // Resolve category names → Category ids.
                var bicIds = new List<ElementId>();
                var resolved = new List<string>();
                var unresolved = new List<string>();
                var cantBind = new List<string>();

                foreach (var raw in categories)
                {
                    // Blank entries are skipped without being reported as unresolved.
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var bicList = CategoryResolver.ResolveAliases(raw);
                    if (bicList == null || bicList.Count == 0) { unresolved.Add(raw); continue; }
                    foreach (var bic in bicList)
                    {
                        Category? cat = null;
                        // A category that GetCategory cannot return for this document is dropped
                        // without a trace, appearing in neither unresolved nor cantBind.
                        try { cat = Category.GetCategory(doc, bic); } catch { }
                        if (cat == null) continue;
                        // cantBind may list the same name more than once if two inputs reach that
                        // category.
                        if (!cat.AllowsBoundParameters) { cantBind.Add(cat.Name); continue; }
                        // Deduplicates by id, so overlapping aliases or repeated names send each
                        // category only once.
                        if (!bicIds.Contains(cat.Id))
                        {
                            bicIds.Add(cat.Id);
                            resolved.Add(cat.Name);
                        }
                    }
                }

                // An empty id list never reaches AssignCategories. The response carries unresolved
                // and cantBind to show why nothing matched.
                if (bicIds.Count == 0)
                    return new { success = false, message = "None of the requested categories are bindable here.", unresolved, cantBind };

                int applied;
                try
                {
                    using (var t = new Transaction(doc, "Rebind parameter categories"))
                    {
                        t.Start();
                        // AssignCategories receives a one-entry list and returns a count. The
                        // transaction is committed even when that count is 0.
                        applied = ProjectParamService.AssignCategories(
                            doc, new List<ParameterEntry> { entry }, bicIds, out var warnings);
                        t.Commit();

                        // success follows applied > 0, so a rebind that changes nothing reports
                        // failure, along with the service's warnings or a generic explanation.
                        return new
                        {
                            success = applied > 0,
                            parameterName = entry.Name,
                            requestedCategories = resolved,
                            requestedCount = resolved.Count,
                            updated = applied,
                            warnings,
                            unresolved,
                            cantBind,
                            message = applied <= 0
                                ? "No change applied — " + (warnings != null && warnings.Count > 0 ? string.Join("; ", warnings) : "the parameter may already be bound exactly to these categories, or Revit refused the rebind.")
                                : $"Rebound '{entry.Name}' to {resolved.Count} categor{(resolved.Count == 1 ? "y" : "ies")}. Undo with Ctrl+Z."
                        };
                    }
                }
                catch (Exception ex)
                {
                    // An exception before Commit leaves the started transaction to be rolled back
                    // on dispose, so no partial rebinding remains.
                    return new { success = false, message = "Rebind transaction failed: " + ex.Message };
                }
            }, "rebind_parameter_categories");
        }
    }
}

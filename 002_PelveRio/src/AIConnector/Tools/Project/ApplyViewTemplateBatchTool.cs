/*
 * Applies one named view template to a batch of views inside a single Revit transaction and
 * returns an anonymous result object that describes each view's outcome. Arguments are checked and
 * the scope is settled before the bridged call: non-empty viewIds win, then a resolved subset,
 * then a parsed ViewType filter. Inside the RevitApiBridge callback the template is looked up and
 * the targets are resolved and capped. Only then is the transaction opened, so every early return
 * leaves the document untouched. Error paths return ok = false with an error string instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Apply a view template to many views in a single transaction. Scope is
    /// polymorphic: pass <c>viewIds</c> (explicit list), a subsetId from a
    /// prior listing tool, or a viewTypeFilter (e.g. "FloorPlan"). Skips
    /// views whose types don't accept the template. Reports per-view
    /// outcome plus aggregate counts so the AI can summarise.
    /// </summary>
    internal static class ApplyViewTemplateBatchTool
    {
        /// <summary>
        /// Upper bound on resolved target views. It is checked before the transaction starts, so an
        /// oversized scope changes nothing.
        /// </summary>
        private const int MaxBatchSize = 500;

        /// <summary>
        /// Registers the method as a tool that is not read-only. The assistant reads this attribute
        /// text when it picks the tool and its arguments.
        /// </summary>
        [PilotTool(
            "apply_view_template_batch",
            "Applies a view template to many views in one transaction. " +
            "Scope is polymorphic: pass `viewIds`, a `subsetId`, OR " +
            "`viewTypeFilter` (e.g. 'FloorPlan') — at least one is required. " +
            "Templates incompatible with a view's type are skipped and " +
            "reported, not errored. Use for 'apply X template to these " +
            "views', 'fix the section formatting'. Capped at" +
            "MaxBatchSize (500) views per call.",
            ReadOnly = false,
            Category = "Project",
            Summary = "Bulk-applies a view template to a chosen set of views.")]
        public static async Task<object> Execute(
            [PilotParam("Name of the view template to apply (case-insensitive, exact match).",
                Required = true)]
            string templateName,
            [PilotParam("View ids to receive the template. Use this OR subsetId OR viewTypeFilter.",
                Required = false)]
            long[] viewIds = null,
            [PilotParam("Subset reference from a prior listing tool. Use this OR viewIds OR viewTypeFilter.",
                Required = false)]
            string subsetId = null,
            [PilotParam("View type filter (e.g. 'FloorPlan', 'CeilingPlan', 'Section', 'Elevation', 'ThreeD'). Scopes to ALL views of that type project-wide.",
                Required = false)]
            string viewTypeFilter = null)
        {
            if (string.IsNullOrWhiteSpace(templateName))
                return new { ok = false, error = "templateName is required." };

            // Resolve explicit ids. Precedence: viewIds > subset > filter.
            List<long> explicitIds = null;
            // An empty viewIds array counts as absent, so the call falls through to subsetId.
            if (viewIds != null && viewIds.Length > 0)
                explicitIds = new List<long>(viewIds);
            else if (!string.IsNullOrWhiteSpace(subsetId))
            {
                // A null result means the subset id is unknown. An empty list is kept, and if a
                // filter was also given, the call falls back to that filter below.
                explicitIds = SubsetStore.Resolve(subsetId);
                if (explicitIds == null)
                    return new { ok = false, error = $"subset_id '{subsetId}' not found or expired." };
            }

            var hasFilter = !string.IsNullOrWhiteSpace(viewTypeFilter);
            // Reached with no usable ids and no filter, for example viewIds = [] and no subsetId.
            // Stopping here keeps the filter branch below from running with a null filter.
            if ((explicitIds == null || explicitIds.Count == 0) && !hasFilter)
            {
                return new
                {
                    ok = false,
                    error = "Provide one of: viewIds, subsetId, or viewTypeFilter. Refusing to apply to every view in the project.",
                };
            }

            ViewType? parsedFilter = null;
            if (hasFilter)
            {
                // The filter is parsed even when ids take precedence, so a name that fails to
                // parse, such as 'Floorplans', fails the call even though it would have been
                // ignored.
                if (Enum.TryParse<ViewType>(viewTypeFilter.Trim(), ignoreCase: true, out var vt))
                    parsedFilter = vt;
                else
                    return new { ok = false, error = $"Unknown viewTypeFilter '{viewTypeFilter}'." };
            }

            return await RevitApiBridge.InvokeAsync<object>(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // Without an open document nothing can be resolved, so the call ends before any
                // lookup.
                if (doc == null) return new { ok = false, error = "No active Revit document." };

                // Look up target template once.
                var template = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>()
                    .FirstOrDefault(v =>
                        v.IsTemplate &&
                        string.Equals(v.Name, templateName, StringComparison.OrdinalIgnoreCase));
                // If several templates share the name up to case, the first one collected is used.
                // If none match, up to 15 template names are returned so the assistant can retry
                // with a real name.
                if (template == null)
                {
                    var avail = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.View))
                        .Cast<Autodesk.Revit.DB.View>()
                        .Where(v => v.IsTemplate)
                        .Select(v => v.Name)
                        .Take(15)
                        .ToList();
                    return new
                    {
                        ok = false,
                        error = $"View template '{templateName}' not found.",
                        availableTemplates = avail,
                    };
                }

                // Resolve target views.
                List<Autodesk.Revit.DB.View> targets;
                if (explicitIds != null && explicitIds.Count > 0)
                {
                    // Ids keep their given order and are not de-duplicated, so a view listed twice
                    // counts twice toward the cap and appears twice in the results.
                    targets = new List<Autodesk.Revit.DB.View>(explicitIds.Count);
                    var missingIds = new List<long>();
                    foreach (var id in explicitIds)
                    {
                        var el = doc.GetElement(IdUtil.FromLong(id));
                        // Templates are kept out of the targets, as are ids that resolve to no
                        // element or to a non-view; all of those land in missingIds.
                        if (el is Autodesk.Revit.DB.View v && !v.IsTemplate)
                            targets.Add(v);
                        else
                            missingIds.Add(id); // skip non-views, don't error
                    }
                    // missingIds is returned only here, when nothing survived. When at least one
                    // target remains, the skipped ids are not reported.
                    if (targets.Count == 0)
                    {
                        return new
                        {
                            ok = false,
                            error = "None of the supplied ids are non-template views.",
                            missingOrNonView = missingIds,
                        };
                    }
                }
                else
                {
                    // Reached only when explicitIds is empty, which the earlier check allows only
                    // with a filter, so parsedFilter has a value here.
                    targets = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.View))
                        .Cast<Autodesk.Revit.DB.View>()
                        .Where(v => !v.IsTemplate && v.ViewType == parsedFilter!.Value)
                        .ToList();
                    // An empty filter match is reported as ok = true with applied = 0. On the
                    // explicit-id path, having no valid target is an error instead.
                    if (targets.Count == 0)
                    {
                        return new
                        {
                            ok = true,
                            templateId = IdUtil.ToLong(template.Id),
                            templateName = template.Name,
                            applied = 0,
                            note = $"No views matched viewTypeFilter '{viewTypeFilter}'.",
                        };
                    }
                }

                if (targets.Count > MaxBatchSize)
                {
                    return new
                    {
                        ok = false,
                        batchSize = targets.Count,
                        cap = MaxBatchSize,
                        error = $"Batch size {targets.Count} exceeds the {MaxBatchSize}-view cap. Narrow scope (viewIds / subsetId / different viewTypeFilter).",
                    };
                }

                // Apply, partitioning successes and skips.
                var succeeded = new List<object>();
                var failed = new List<object>();

                // One transaction wraps the whole batch, so the change is a single undo step, as
                // the returned note tells the user.
                using (var t = new Transaction(doc, $"Apply view template: {template.Name}"))
                {
                    t.Start();
                    foreach (var v in targets)
                    {
                        // The per-view try/catch stops one failing view from aborting the rest;
                        // that view's exception message is recorded instead.
                        try
                        {
                            // Pre-validate the template is applicable to this view type.
                            if (!v.IsValidViewTemplate(template.Id))
                            {
                                // IsValidViewTemplate is checked first, so incompatible view types
                                // are reported as skips without attempting the assignment.
                                failed.Add(new
                                {
                                    id = IdUtil.ToLong(v.Id),
                                    name = v.Name,
                                    viewType = v.ViewType.ToString(),
                                    reason = $"Template '{template.Name}' is not valid for this view type.",
                                });
                                continue;
                            }
                            // The prior template id is captured before it is overwritten. It is
                            // null when the view had none (InvalidElementId), and it gives the
                            // caller what it needs to restore the old state.
                            long? originalTemplateId = (v.ViewTemplateId != null && v.ViewTemplateId != ElementId.InvalidElementId)
                                ? (long?)IdUtil.ToLong(v.ViewTemplateId)
                                : null;
                            v.ViewTemplateId = template.Id;
                            succeeded.Add(new
                            {
                                id = IdUtil.ToLong(v.Id),
                                name = v.Name,
                                viewType = v.ViewType.ToString(),
                                previousTemplateId = originalTemplateId,
                            });
                        }
                        catch (Exception ex)
                        {
                            failed.Add(new
                            {
                                id = IdUtil.ToLong(v.Id),
                                name = v.Name,
                                viewType = v.ViewType.ToString(),
                                reason = ex.Message,
                            });
                        }
                    }
                    // The commit runs even if every view failed. In that case nothing was changed
                    // inside the transaction and the result carries ok = false.
                    t.Commit();
                }

                // ok is true when at least one view took the template. For example, 10 targets
                // with 3 incompatible give applied = 7, failed = 3 and ok = true.
                return new
                {
                    ok = succeeded.Count > 0,
                    templateId = IdUtil.ToLong(template.Id),
                    templateName = template.Name,
                    requested = targets.Count,
                    applied = succeeded.Count,
                    failed = failed.Count,
                    succeeded,
                    failedDetails = failed,
                    note = failed.Count == 0
                        ? $"Applied '{template.Name}' to {succeeded.Count} view(s). Undo with Ctrl+Z."
                        : $"Applied to {succeeded.Count} view(s); {failed.Count} incompatible/failed (see 'failed').",
                };
            }, "apply_view_template_batch");
        }
    }
}

/*
 * Deletes project parameters by name. The requested names are trimmed into a set that ignores case
 * and matched against ProjectParamService.GetAllProjectParameters. The matched entries go to
 * ProjectParamService.DeleteProjectParameters in one committed transaction. Any entries the
 * service returns as still failed get one more attempt in a second transaction, and the counts and
 * lists of both passes are merged into a single result.
 */
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Deletes project parameters, reusing ProjectParamService.DeleteProjectParameters,
    /// with one retry pass for the parameters that could not be removed.
    /// </summary>
    internal static class DeleteProjectParameterTool
    {
        [PilotTool("delete_project_parameter",
            "Deletes project/shared parameters by name. Pass one or more parameter names. Use " +
            "for 'delete the Drawing Code parameter', 'remove the FireRating parameter', 'delete " +
            "these custom parameters'. Matches list_project_parameters output. WARNING: deleting " +
            "a parameter that schedules or view filters reference will break those — the result " +
            "reports which names couldn't be removed and why. Wrapped in a transaction (Ctrl+Z " +
            "undoable).",
            ReadOnly = false, Category = "Project",
            Summary = "Deletes project/shared parameters by name (transaction, undoable).")]
        public static async Task<object> Execute(
            [PilotParam("Parameter names to delete (exact, case-insensitive). e.g. ['Drawing Code', 'FireRating'].",
                Required = true)] string[] parameterNames)
        {
            // The input is checked before any call into Revit.
            if (parameterNames == null || parameterNames.Length == 0)
                return new { ok = false, error = "At least one parameter name is required." };

            // The set removes blanks and duplicates that differ only in case or surrounding
            // spaces, so ["FireRating", "firerating ", " "] becomes one name.
            var wanted = new HashSet<string>(
                parameterNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // This catches input made only of blank names, which passed the length check above.
            if (wanted.Count == 0)
                return new { ok = false, error = "No non-empty parameter names supplied." };

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return (object)new { ok = false, error = "No active Revit document." };

                List<ParameterEntry> projectParams;
                try
                {
                    // A failure to read the parameters ends the call before any transaction is
                    // opened.
                    projectParams = ProjectParamService.GetAllProjectParameters(doc);
                }
                catch (Exception ex)
                {
                    return (object)new { ok = false, error = "Could not read project parameters: " + ex.Message };
                }

                // Matching uses the set's case-insensitive comparer against each parameter's name.
                var targets = projectParams.Where(p => wanted.Contains(p.Name)).ToList();

                // Each requested name with no matching parameter is reported back in the spelling
                // that was first kept in the set.
                var notFound = wanted.Where(w => targets.All(t =>
                    !string.Equals(t.Name, w, StringComparison.OrdinalIgnoreCase))).ToList();

                // With no matches, no transaction is opened and the result lists the unmatched
                // names.
                if (targets.Count == 0)
                {
                    return (object)new
                    {
                        ok       = false,
                        notFound = notFound,
                        message  = "None of the supplied names matched a project parameter. " +
                                   "Use list_project_parameters to see exact names."
                    };
                }

                // All four values are filled from the service's out parameters. The result uses
                // retryApplied as the list of deleted names and failed as the reasons.
                int deleted;
                var failed = new List<string>();
                var retryApplied = new List<ParameterEntry>();
                var stillFailed = new List<ParameterEntry>();

                try
                {
                    using (var tx = new Transaction(doc, "Delete project parameter(s)"))
                    {
                        tx.Start();
                        deleted = ProjectParamService.DeleteProjectParameters(
                            doc, targets, out failed, out retryApplied, out stillFailed);
                        // The first pass is committed whatever its outcome. If the retry below
                        // throws, the caller receives an error while the first-pass deletions stay
                        // in the document.
                        tx.Commit();
                    }

                    // The retry runs only when the first pass left entries in stillFailed. It is
                    // its own transaction and works on the document after the first pass's
                    // deletions.
                    if (stillFailed.Count > 0)
                    {
                        // Retry the parameters that could not be removed on the first pass.
                        using var retryTx = new Transaction(doc, "Delete project parameter(s) — retry");
                        retryTx.Start();
                        var deleted2 = ProjectParamService.DeleteProjectParameters(
                            doc, stillFailed, out var failed2, out var retryApplied2, out var stillFailed2);
                        retryTx.Commit();
                        // The merge adds the counts and appends the deleted and failure lists.
                        // stillFailed is replaced, so it ends up holding only the entries that
                        // failed both passes. For example, 5 targets with 3 deleted first and 1 on
                        // retry give deletedCount 4 and one still-failed name.
                        deleted += deleted2;
                        retryApplied.AddRange(retryApplied2);
                        failed.AddRange(failed2);
                        stillFailed = stillFailed2;
                    }
                }
                catch (Exception ex)
                {
                    return (object)new { ok = false, error = "Delete transaction failed: " + ex.Message };
                }

                return (object)new
                {
                    // ok is true when at least one parameter was deleted, even if others remain.
                    // requestedCount counts matched parameters, not the names supplied, and names
                    // that matched nothing are reported under notProjectParams.
                    ok               = deleted > 0,
                    requestedCount   = targets.Count,
                    deletedCount     = deleted,
                    deleted          = retryApplied.Select(s => s.Name).ToList(),
                    stillFailed      = stillFailed.Select(s => s.Name).ToList(),
                    notProjectParams = notFound,
                    reason           = failed,
                    message          = deleted > 0
                        ? $"Deleted {deleted} parameter(s)." +
                          (stillFailed.Count > 0 ? $" {stillFailed.Count} could not be removed (likely referenced by schedules/filters)." : "") +
                          " Undo with Ctrl+Z."
                        : "No parameters were deleted — see errors. They may be referenced by schedules/filters or be system parameters.",
                };
            }, "delete_project_parameter");
        }
    }
}

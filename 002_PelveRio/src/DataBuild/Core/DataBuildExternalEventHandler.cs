/*
 * Runs parameter operations on the active Revit document when an external event fires, taking
 * every input and callback from one shared DataBuildRequest. Execute chooses a path from the
 * request type: family documents try the family-editor routines first, and everything else goes to
 * the project-parameter routines. Each routine opens its own transaction, calls a parameter
 * service, reports progress and ends by calling Finish. Finish sets a flag that Execute's finally
 * block checks, so a request that ends without any report still gets a failure report. After each
 * run the request type is reset to None if no new type was set during the run, so the same request
 * is not run again on the next raise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core
{
 
    /// <summary>
    /// Holds one request object for its whole life and reads whatever the caller has placed in it
    /// at the moment Execute runs.
    /// </summary>
    public class DataBuildExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Shared with the caller and also changed here: Type is reset, result lists are replaced,
        /// and LocalFinishedCallback is cleared after use.
        /// </summary>
        private readonly DataBuildRequest _req;
        /// <summary>
        /// Set by Finish and read in the finally block of Execute to tell whether an outcome was
        /// already reported during this run.
        /// </summary>
        private bool _finishCalled = false;

        public DataBuildExternalEventHandler(DataBuildRequest req)
        {
            _req = req;
        }

        public string GetName() => "DataBuild External Event Handler";

        public void Execute(UIApplication app)
        {
            // Cleared at the start of each run because the same handler instance serves every
            // raise of the event.
            _finishCalled = false;
            // Captured before the try block so that finally can compare it with the current Type
            // and reset only the request that was actually handled.
            var type = _req?.Type ?? DataBuildRequestType.None;
            try
            {
                // With no request there are no callbacks to call, so the flag is set only to keep
                // finally from trying to report.
                if (_req == null) { _finishCalled = true; return; }
                if (type == DataBuildRequestType.None)
                {
                    Finish(false, "Empty request — nothing to do.");
                    return;
                }

                // Null when no document is open in the UI, because of the null-conditional access.
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) { Finish(false, "No active document."); return; }

                // Família aberta? Usa o caminho de Family Editor (sem categorias,
                // sem bindings; parâmetros são próprios da família).
                if (doc.IsFamilyDocument && TryExecuteFamilyRequest(doc, type))
                    return;

                // Reached for project documents, and also for family documents whose request type
                // has no family branch, such as ApplySharedParameterFile.
                switch (type)
                {
                    case DataBuildRequestType.CreateProjectParameter:
                        DoCreateParameter(doc);
                        break;

                    case DataBuildRequestType.CreateProjectParametersBatch:
                        DoCreateParametersBatch(doc);
                        break;

                    case DataBuildRequestType.DeleteProjectParameter:
                        DoDeleteParameters(doc);
                        break;

                    case DataBuildRequestType.UpdateParameterBindings:
                        DoUpdateBindings(doc);
                        break;

                    case DataBuildRequestType.AssignCategoriesToParameters:
                        DoAssignCategories(doc);
                        break;

                    case DataBuildRequestType.ApplySharedParameterFile:
                        DoApplySharedParams(doc, app);
                        break;

                    default:
                        Finish(false, "Unknown request type.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The inner try keeps an exception thrown by a callback from escaping the handler.
                try { Finish(false, $"Error: {ex.Message}"); } catch { }
            }
            finally
            {
                // Covers any path that ended without calling Finish, so the caller always hears of
                // a failed run.
                if (!_finishCalled)
                {
                    try { Finish(false, "Operation ended unexpectedly."); } catch { }
                }
                // Desarma o request (capturado em variável `type` no início).
                if (_req != null && _req.Type == type)
                {
                    // If the caller set a new type during this run, it differs from the captured
                    // value and is left in place for the next raise.
                    _req.Type = DataBuildRequestType.None;
                }
            }
        }

       
        /// <summary>
        /// Returns true when the request was handled here, including the category-assignment case,
        /// which is refused with a message. Returning false sends Execute on to the project switch.
        /// </summary>
        private bool TryExecuteFamilyRequest(Document doc, DataBuildRequestType type)
        {
            switch (type)
            {
                case DataBuildRequestType.CreateProjectParameter:
                    DoCreateFamilyParameter(doc);
                    return true;

                case DataBuildRequestType.CreateProjectParametersBatch:
                    DoCreateFamilyParametersBatch(doc);
                    return true;

                case DataBuildRequestType.DeleteProjectParameter:
                    DoDeleteFamilyParameters(doc);
                    return true;

                case DataBuildRequestType.UpdateParameterBindings:
                    DoUpdateFamilyParameters(doc);
                    return true;

                case DataBuildRequestType.AssignCategoriesToParameters:
                    Finish(false, "Category assignment does not exist in the Family Editor — a family parameter belongs to the family, not to categories.");
                    return true;

                default:
                    return false;
            }
        }

        private void DoCreateFamilyParameter(Document doc)
        {
            _req.ReportProgress.Invoke(10, "Creating family parameter...");
            var newParam = _req.ParameterToCreate;
            if (newParam == null) { Finish(false, "No parameter data."); return; }

            // On failure the transaction is rolled back, so nothing from the attempt stays in the
            // family.
            using (var tx = new Transaction(doc, "DataBuild — Create Family Parameter"))
            {
                tx.Start();
                if (FamilyParamService.CreateFamilyParameter(doc, newParam, out string error))
                {
                    tx.Commit();
                    _req.ReportProgress.Invoke(100, "Done.");
                    Finish(true, $"Family parameter '{newParam.Name}' created.");
                }
                else
                {
                    tx.RollBack();
                    Finish(false, error ?? "Failed to create the family parameter.");
                }
            }
        }

        private void DoCreateFamilyParametersBatch(Document doc)
        {
            var toCreate = _req.ParametersToCreate;
            if (toCreate == null || toCreate.Count == 0) { Finish(false, "Nothing to create."); return; }

            int created = 0;
            var errors = new List<string>();
            using (var tx = new Transaction(doc, "DataBuild — Create Family Parameters"))
            {
                tx.Start();
                int idx = 0;
                foreach (var entry in toCreate)
                {
                    // Progress runs from 10 toward 90. For example, with 3 entries the reported
                    // values are 10, 36 and 63, because 80 × 1 / 3 is truncated to 26.
                    _req.ReportProgress.Invoke(10 + (int)(80.0 * idx++ / toCreate.Count), $"Creating {entry?.Name ?? "?"}...");
                    if (FamilyParamService.CreateFamilyParameter(doc, entry, out string err))
                        created++;
                    else
                        errors.Add($"{entry?.Name ?? "?"} ({err})");
                }
                // Committed even when some entries fail, so the parameters that were created are
                // kept. The result counts as success when at least one was created.
                tx.Commit();
            }
            _req.ReportProgress.Invoke(100, "Done.");
            Finish(created > 0, errors.Count == 0
                ? $"{created} family parameter(s) created."
                : $"{created} created, {errors.Count} failed: {string.Join(", ", errors)}");
        }

        private void DoDeleteFamilyParameters(Document doc)
        {
            var toDelete = _req.ParametersToDelete;
            if (toDelete == null || toDelete.Count == 0) { Finish(false, "Nothing to delete."); return; }

            _req.ReportProgress.Invoke(10, "Deleting family parameters...");
            string msg;
            int removed;
            using (var tx = new Transaction(doc, "DataBuild — Delete Family Parameters"))
            {
                tx.Start();
                // The service returns both the count of removed parameters and the message shown
                // to the user. The transaction is committed whatever the count is.
                removed = FamilyParamService.DeleteFamilyParameters(doc, toDelete, out msg);
                tx.Commit();
            }
            _req.ReportProgress.Invoke(100, "Done.");
            Finish(removed > 0, msg);
        }

        private void DoUpdateFamilyParameters(Document doc)
        {
            var toUpdate = _req.ParametersToUpdate;
            if (toUpdate == null || toUpdate.Count == 0) { Finish(false, "Nothing to update."); return; }

            _req.ReportProgress.Invoke(10, "Applying family parameter changes...");
            string msg;
            int updated;
            using (var tx = new Transaction(doc, "DataBuild — Update Family Parameters"))
            {
                tx.Start();
                // As with deletion, the update count decides success and the service's message is
                // passed on as it stands.
                updated = FamilyParamService.UpdateFamilyParameters(doc, toUpdate, out msg);
                tx.Commit();
            }
            _req.ReportProgress.Invoke(100, "Done.");
            Finish(updated > 0, msg);
        }

        private void DoCreateParameter(Document doc)
        {
            _req.ReportProgress.Invoke(10, "Creating parameter...");

            var newParam = _req.ParameterToCreate;
            if (newParam == null) { Finish(false, "No parameter data."); return; }

            using (var tx = new Transaction(doc, "DataBuild — Create Parameter"))
            {
                tx.Start();
                // The single parameter is bound to TargetCategoryIds from the request. A failure
                // rolls back the whole transaction.
                if (ProjectParamService.CreateProjectParameter(doc, newParam, _req.TargetCategoryIds, out string error))
                {
                    tx.Commit();
                    _req.ReportProgress.Invoke(100, "Done.");
                    Finish(true, $"Parameter '{newParam.Name}' created successfully.");
                }
                else
                {
                    tx.RollBack();
                    Finish(false, error ?? "Failed to create parameter.");
                    // The error goes both to the finish callbacks and to a message box, in that
                    // order.
                    _req.ShowMessage.Invoke("DataBuild", error ?? "Failed to create parameter.");
                }
            }
        }

        private void DoCreateParametersBatch(Document doc)
        {
            var toCreate = _req.ParametersToCreate;
            if (toCreate == null || toCreate.Count == 0) { Finish(false, "Nothing to create."); return; }

            _req.ReportProgress.Invoke(10, $"Creating {toCreate.Count} parameter(s)...");

            using (var tx = new Transaction(doc, "DataBuild — Batch Create Parameters"))
            {
                tx.Start();
                // The service fills errors and failedCreation with the entries it could not
                // create, all inside this one transaction.
                int created = ProjectParamService.CreateProjectParametersBatch(
                    doc, toCreate, _req.TargetCategoryIds,
                    out List<string> errors, out List<ParameterEntry> failedCreation);

                // One success is enough to commit. If nothing was created the transaction is
                // rolled back and no partial state is kept.
                if (created > 0)
                {
                    tx.Commit();
                    _req.ReportProgress.Invoke(100, "Done.");
                    string msg = $"Created {created} of {toCreate.Count} parameter(s)";
                    if (errors?.Count > 0) msg += $" ({errors.Count} error(s) — see status).";
                    else msg += ".";
                    // The request's create list is replaced by the failed entries, so after the
                    // run it holds only what still needs creating.
                    _req.ParametersToCreate = failedCreation;
                    // Counts as success only when every entry was created. For example, 5 of 6
                    // gives false, even though the 5 were committed.
                    Finish(created == toCreate.Count, msg);
                }
                else
                {
                    tx.RollBack();
                    // Only the first error is shown when nothing could be created.
                    string msg = errors?.Count > 0 ? errors[0] : "Failed to create any parameters.";
                    Finish(false, msg);
                }
            }
        }

        /// <summary>
        /// Deletes in repeated passes of up to 10, each pass in its own committed transaction. Each
        /// pass retries only the entries the previous pass left, and the loop stops early when a
        /// pass removes nothing.
        /// </summary>
        private void DoDeleteParameters(Document doc)
        {
            var toDelete = _req.ParametersToDelete;
            if (toDelete == null || toDelete.Count == 0) { Finish(false, "Nothing to delete."); return; }

            var failed = new List<ParameterEntry>();
            var remaining = new List<ParameterEntry>(toDelete);
            int totalDeleted = 0;
            const int maxPasses = 10;

            int pass = 0;
            List<string> passErrors = new List<string>();
            while (remaining.Count > 0 && pass < maxPasses)
            {
                pass++;
                // Progress follows how many entries have already left the remaining list. For
                // example, with 10 requested and 4 remaining it reports 10 + 48 = 58.
                _req.ReportProgress.Invoke(10 + (int)(80.0 * (toDelete.Count - remaining.Count) / Math.Max(1, toDelete.Count)),
                    $"Deleting (pass {pass}, {remaining.Count} remaining)...");

                using (var tx = new Transaction(doc, $"DataBuild — Delete Parameters (pass {pass})"))
                {
                    tx.Start();
                    // Returns the number removed this pass, the errors, the entries it reports as
                    // removed and the entries left for the next pass.
                    int n = ProjectParamService.DeleteProjectParameters(
                        doc, remaining, out List<string> errors,
                        out List<ParameterEntry> removedThisPass,
                        out List<ParameterEntry> remainingNext);
                    tx.Commit();

                    // Collects the removedThisPass entries from every pass. This list later
                    // replaces ParametersToDelete on the request.
                    failed.AddRange(removedThisPass);
                    totalDeleted += n;

                    // A pass that removes nothing ends the loop, because further passes over the
                    // same entries would not change anything. That pass's errors are kept for the
                    // message.
                    if (n == 0)
                    {
                        passErrors = errors;
                        break;
                    }

                    // The next pass works only on what this pass left behind.
                    remaining = remainingNext;
                    passErrors = errors;
                }
            }

            _req.ReportProgress.Invoke(100, "Done.");
            _req.ParametersToDelete = failed;

            string msgToUi = $"Removed {totalDeleted} of {toDelete.Count} parameter(s)";
            // The pass count is mentioned only when more than one pass ran.
            if (pass > 1) msgToUi += $" (in {pass} passes)";
            msgToUi += ".";
            // Only the errors of the last pass are shown, and at most 10 of them.
            if (passErrors.Count > 0)
                msgToUi += $"\n\nErrors:\n{string.Join("\n", passErrors.Take(10))}";

            Finish(totalDeleted > 0, msgToUi);
            // The message box appears only when errors exist, after the finish callbacks have run.
            if (passErrors.Count > 0)
            {
                _req.ShowMessage.Invoke("DataBuild — Delete error", msgToUi);
            }
        }

        private void DoAssignCategories(Document doc)
        {
            var toAssign = _req.ParametersToAssign;
            var targetCats = _req.TargetCategoryIds;
            if (toAssign == null || toAssign.Count == 0) { Finish(false, "No parameters selected."); return; }
            // Both a parameter list and a category list must be non-empty, because assignment
            // binds the one to the other.
            if (targetCats == null || targetCats.Count == 0) { Finish(false, "No categories selected."); return; }

            _req.ReportProgress.Invoke(10, "Assigning categories...");

            using (var tx = new Transaction(doc, "DataBuild — Assign Categories"))
            {
                tx.Start();
                int updated = ProjectParamService.AssignCategories(doc, toAssign, targetCats, out List<string> errors);
                // Committed even when some rows fail, so the bindings that succeeded are kept.
                tx.Commit();

                _req.ReportProgress.Invoke(100, "Done.");

                bool ok = updated > 0;
                string msg;
                // Zero updates with no errors means the parameters already had those categories,
                // and this is reported as failure with an explanatory message.
                if (updated == 0)
                {
                    if (errors.Count > 0)
                        msg = $"No bindings were updated. {errors.Count} row(s) failed:\n" + string.Join("\n", errors.Take(10));
                    else
                        msg = "Selected parameters were already bound to those categories — nothing to change.";
                }
                else
                {
                    msg = $"Updated {updated} parameter(s) with {targetCats.Count} category binding(s).";
                    if (errors.Count > 0) msg += $"\n\nErrors on {errors.Count} row(s):\n" + string.Join("\n", errors.Take(10));
                }

                Finish(ok, msg);
            }
        }

        /// <summary>
        /// Every shared parameter is created from the same file path and category list.
        /// </summary>
        private void DoApplySharedParams(Document doc, UIApplication _app)
        {
            var sharedParams = _req.SharedParamsToAdd;
            if (sharedParams == null || sharedParams.Count == 0) { Finish(false, "No shared parameters to apply."); return; }
            if (string.IsNullOrWhiteSpace(_req.SharedParamFilePath)) { Finish(false, "No shared parameter file path."); return; }

            _req.ReportProgress.Invoke(10, "Applying shared parameters...");

            int applied = 0;
            var errors = new List<string>();
            using (var tx = new Transaction(doc, "DataBuild — Apply Shared Parameters"))
            {
                tx.Start();
                foreach (var sp in sharedParams)
                {
                    // Each parameter is added as an instance parameter grouped under "General". A
                    // failure is recorded and the loop goes on to the next one.
                    if (ProjectParamService.CreateSharedParameter(
                        doc, sp, _req.SharedParamFilePath, _req.TargetCategoryIds,
                        isInstance: true, groupUnder: "General", out string err))
                    {
                        applied++;
                    }
                    else
                    {
                        errors.Add($"{sp.Name}: {err}");
                    }
                }
                // The transaction is committed whatever the errors, and success means at least one
                // parameter was applied.
                tx.Commit();
            }

            _req.ReportProgress.Invoke(100, "Done.");
            string msg = $"Applied {applied} of {sharedParams.Count} shared parameter(s).";
            if (errors.Count > 0) msg += "\n\nErrors:\n" + string.Join("\n", errors.Take(10));
            Finish(applied > 0, msg);
        }

        /// <summary>
        /// Rebinds existing parameters as instance or type bindings while keeping the categories
        /// they already have. Parameters are found by walking the document's binding map.
        /// </summary>
        private void DoUpdateBindings(Document doc)
        {
            var toUpdate = _req.ParametersToUpdate;
            if (toUpdate == null || toUpdate.Count == 0) { Finish(false, "Nothing to update."); return; }

            _req.ReportProgress.Invoke(10, $"Updating {toUpdate.Count} parameter(s)...");

            int updated = 0;
            var errors = new List<string>();
            using (var tx = new Transaction(doc, "DataBuild — Update Parameter Bindings"))
            {
                tx.Start();
                foreach (var entry in toUpdate)
                {
                    try
                    {
                        string paramName = entry.Name;
                        // The whole binding map is scanned for each entry, and names are matched
                        // case-insensitively.
                        DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
                        iter.Reset();
                        while (iter.MoveNext())
                        {
                            Definition def = iter.Key;
                            if (def != null &&
                                string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Se o entry tem GUID, casa por ele (evita pegar outro param homônimo).
                                if (entry.Guid.HasValue)
                                {
                                    // The GUID is checked only for external (shared) definitions.
                                    // Other definitions with a matching name are accepted on the
                                    // name alone.
                                    if (def is ExternalDefinition ex && ex.GUID != entry.Guid.Value) continue;
                                }
                                // Entries whose binding is not an ElementBinding are skipped, and
                                // the search goes on.
                                if (iter.Current is not ElementBinding existBinding) continue;

                                var catSet = existBinding.Categories;
                                // The new binding reuses the existing category set, so only the
                                // instance or type kind changes.
                                ElementBinding newBinding = entry.IsInstance
                                    ? doc.Application.Create.NewInstanceBinding(catSet)
                                    : doc.Application.Create.NewTypeBinding(catSet);

                                ProjectParamService.SafeReInsertBinding(doc, def, newBinding, entry.GroupUnder);

                                updated++;
                                // Stops at the first matching definition, so each entry updates at
                                // most one binding.
                                break;
                            }
                        }
                    }
                    catch (Exception ex) { errors.Add($"{entry.Name}: {ex.Message}"); }
                }
                tx.Commit();
            }

            _req.ReportProgress.Invoke(100, "Done.");
            string msg = $"Updated {updated} of {toUpdate.Count} parameter(s).";
            // At most 5 errors are listed in the message.
            if (errors.Count > 0) msg += $"\n\nErrors:\n{string.Join("\n", errors.Take(5))}";
            Finish(updated > 0, msg);
        }

        // ─────────────────────────────────────────────────────────────
        // Finish
        // ─────────────────────────────────────────────────────────────

        private void Finish(bool success, string message)
        {
            // Setting the flag first tells Execute's finally block that an outcome was reported,
            // even if a callback then throws.
            _finishCalled = true;
            if (_req?.LocalFinishedCallback != null)
            {
                // A throw inside a callback is swallowed, so the remaining callback still runs.
                try { _req.LocalFinishedCallback(success, message); } catch { }
                // Cleared after use, so the local callback fires for one operation only.
                // OperationFinished stays set across runs.
                _req.LocalFinishedCallback = null;
            }
            if (_req?.OperationFinished != null)
            {
                try { _req.OperationFinished(success, message); } catch { }
            }
        }
    }
}

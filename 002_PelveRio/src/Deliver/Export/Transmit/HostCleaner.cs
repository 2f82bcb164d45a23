/*
 * Trims a saved host copy on disk. Apply returns early without opening anything when no trim is
 * enabled. Otherwise it opens the file detached with worksets kept and runs up to three trims in
 * fixed order, each in its own transaction: non-primary design options, then view filters and
 * templates, then purge. It saves back over the same path and closes the document in a finally
 * block. Each trim catches its own failures as warnings, so later trims still run; open and save
 * failures go to Errors. Purge first tries a reflection-bound GetUnusedElements and falls back to
 * a family sweep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// Optional Revit-side trims on the copy of the host BEFORE bundling. None of these
    /// modify the SAME document the user is working in — we open the file, prune, and save
    /// it back to the same path so the rest of the bundler can pick it up unchanged.
    /// </summary>
    public static class HostCleaner
    {
        public static CleanResult Apply(Application app, string hostBundlePath, TransmitOptions options)
        {
            var res = new CleanResult();
            options = options ?? new TransmitOptions();
            // A missing app or path returns an empty result with Ran false and no error.
            if (app == null || string.IsNullOrWhiteSpace(hostBundlePath)) return res;
            // With all three switches off, the file is never opened and Ran stays false.
            if (!options.PurgeUnused && !options.RemoveViewFiltersTemplates && !options.StripNonPrimaryDesignOptions)
            {
                return res;
            }
            ModelPath modelPath;
            try
            {
                modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(hostBundlePath);
            }
            catch (Exception ex)
            {
                res.Errors.Add("Cleanup: invalid host path — " + ex.Message);
                return res;
            }
            // Worksets are kept on open so a workshared copy can be saved back as central below.
            var openOpts = new OpenOptions { DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets };
            Document doc = null;
            try
            {
                doc = app.OpenDocumentFile(modelPath, openOpts);
            }
            catch (Exception ex)
            {
                res.Errors.Add("Cleanup: open failed — " + ex.Message);
                return res;
            }
            if (doc == null)
            {
                res.Errors.Add("Cleanup: open returned null.");
                return res;
            }
            // Ran is set as soon as the open succeeds, so it is true even when every trim or the
            // final save fails.
            res.Ran = true;
            try
            {
                // Purge runs last, so it sees the model after the design option and template
                // deletions.
                if (options.StripNonPrimaryDesignOptions)
                {
                    StripDesignOptions(doc, res);
                }
                if (options.RemoveViewFiltersTemplates)
                {
                    RemoveViewFiltersAndTemplates(doc, res);
                }
                if (options.PurgeUnused)
                {
                    PurgeUnusedElements(doc, res);
                }
                try
                {
                    // Writes over the same path the copy was opened from, as central when the
                    // document is workshared.
                    HostSaver.ClearReadOnly(hostBundlePath);
                    var saveOpts = new SaveAsOptions { OverwriteExistingFile = true };
                    if (doc.IsWorkshared)
                    {
                        saveOpts.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
                    }
                    doc.SaveAs(hostBundlePath, saveOpts);
                }
                catch (Exception ex)
                {
                    res.Errors.Add("Cleanup: final SaveAs failed — " + ex.Message);
                }
            }
            finally
            {
                // Close(false) drops anything not already written by the SaveAs above.
                try { doc.Close(false); } catch { }
            }
            return res;
        }

        private static void StripDesignOptions(Document doc, CleanResult res)
        {
            try
            {
                var nonPrimary = new FilteredElementCollector(doc)
                    .OfClass(typeof(DesignOption))
                    .Cast<DesignOption>()
                    .Where(o => !o.IsPrimary)
                    .ToList();
                // Nothing non-primary means no transaction is opened and the count stays 0.
                if (nonPrimary.Count == 0) return;
                var ids = nonPrimary.Select(o => o.Id).ToList();
                using (var t = new Transaction(doc, "VELMETIX Deliver — strip non-primary design options"))
                {
                    t.Start();
                    try
                    {
                        var deleted = doc.Delete(ids);
                        // Delete returns every deleted id, dependents included, so this count can
                        // exceed the number of design options.
                        res.DesignOptionsRemoved = deleted != null ? deleted.Count : 0;
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        res.Warnings.Add("Design option strip rolled back — " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                res.Warnings.Add("Design option strip threw — " + ex.Message);
            }
        }

        private static void RemoveViewFiltersAndTemplates(Document doc, CleanResult res)
        {
            try
            {
                // Collects every parameter filter in the model, whether or not any view uses it.
                var filters = new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterFilterElement))
                    .Select(e => e.Id)
                    .ToList();
                // Filters and templates use separate transactions, so a rolled-back template
                // delete leaves the committed filter deletion in place.
                if (filters.Count > 0)
                {
                    using (var t = new Transaction(doc, "VELMETIX Deliver — remove view filters"))
                    {
                        t.Start();
                        try
                        {
                            var deleted = doc.Delete(filters);
                            res.ViewFiltersRemoved = deleted != null ? deleted.Count : 0;
                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            t.RollBack();
                            res.Warnings.Add("View filter delete rolled back — " + ex.Message);
                        }
                    }
                }
                var views = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .ToList();
                // Templates are themselves views, so they come from the same collected list.
                var templateIds = views.Where(v => v.IsTemplate).Select(v => v.Id).ToList();
                if (templateIds.Count > 0)
                {
                    using (var t = new Transaction(doc, "VELMETIX Deliver — unassign + remove view templates"))
                    {
                        t.Start();
                        try
                        {
                            // Unassign template from any view that referenced it.
                            foreach (var view in views)
                            {
                                // Per-view failures are swallowed so one view cannot stop the
                                // loop; a template that refers to another template is cleared too.
                                try
                                {
                                    if (view.ViewTemplateId != ElementId.InvalidElementId && templateIds.Contains(view.ViewTemplateId))
                                    {
                                        view.ViewTemplateId = ElementId.InvalidElementId;
                                    }
                                }
                                catch { }
                            }
                            // The count comes from Delete and can include dependent elements.
                            var deleted = doc.Delete(templateIds);
                            res.ViewTemplatesRemoved = deleted != null ? deleted.Count : 0;
                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            t.RollBack();
                            res.Warnings.Add("View template delete rolled back — " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res.Warnings.Add("View filter/template removal threw — " + ex.Message);
            }
        }

        /// <summary>Creates a value suitable for the parameter of <c>GetUnusedElements</c> based on its declared type.</summary>
        private static object BuildEmptyArgForParam(Type paramType)
        {
            try
            {
                // If the parameter type accepts a HashSet of ElementId (such as an ISet or
                // ICollection of ElementId), an empty set is passed. Otherwise a concrete type
                // with a parameterless constructor is created. Null otherwise, which makes
                // TryReflectionPurge return -1.
                var set = new HashSet<ElementId>();
                if (paramType.IsInstanceOfType(set)) return set;
                if (!paramType.IsAbstract && !paramType.IsInterface)
                {
                    var ctor = paramType.GetConstructor(Type.EmptyTypes);
                    if (ctor != null) return ctor.Invoke(null);
                }
            }
            catch { }
            return null;
        }

        private static void PurgeUnusedElements(Document doc, CleanResult res)
        {
            try
            {
                // Only -1 triggers the sweep; a reflection purge that finds nothing returns 0 and
                // no sweep runs.
                int purged = TryReflectionPurge(doc, res);
                if (purged < 0)
                {
                    purged = ConservativeOrphanSweep(doc, res);
                }
                // Clamps to zero so a negative value is never stored.
                res.PurgedElements = Math.Max(0, purged);
            }
            catch (Exception ex)
            {
                res.Warnings.Add("Purge threw — " + ex.Message);
            }
        }

        /// <summary>Returns -1 when no reflection-driven purge is available.</summary>
        private static int TryReflectionPurge(Document doc, CleanResult res)
        {
            try
            {
                // Looks up any instance method named GetUnusedElements, public or not.
                var candidates = doc.GetType()
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Where(m => m.Name == "GetUnusedElements")
                    .ToList();
                if (candidates.Count == 0) return -1;
                // A one-parameter overload wins over a parameterless one; overloads with two or
                // more parameters are never chosen.
                var method = candidates.FirstOrDefault(m => m.GetParameters().Length == 1)
                          ?? candidates.FirstOrDefault(m => m.GetParameters().Length == 0);
                if (method == null) return -1;
                System.Collections.IEnumerable unused = null;
                var p = method.GetParameters();
                if (p.Length == 0)
                {
                    unused = method.Invoke(doc, null) as System.Collections.IEnumerable;
                }
                else
                {
                    var arg = BuildEmptyArgForParam(p[0].ParameterType);
                    if (arg == null) return -1;
                    unused = method.Invoke(doc, new object[] { arg }) as System.Collections.IEnumerable;
                }
                // A null or non-enumerable result counts as 0, not as unavailable, so no fallback
                // follows; items that are not ElementId are skipped.
                if (unused == null) return 0;
                var ids = new List<ElementId>();
                foreach (var obj in unused)
                {
                    if (obj is ElementId id) ids.Add(id);
                }
                if (ids.Count == 0) return 0;
                using (var t = new Transaction(doc, "VELMETIX Deliver — purge unused"))
                {
                    t.Start();
                    try
                    {
                        var deleted = doc.Delete(ids);
                        t.Commit();
                        return deleted == null ? 0 : deleted.Count;
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        res.Warnings.Add("Purge rolled back — " + ex.Message);
                        // A rolled-back purge returns -1, so the family sweep still runs
                        // afterwards.
                        return -1;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure also yields -1 and a warning.
                res.Warnings.Add("Reflection-bound purge unavailable — " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Conservative family cleanup. Deletes only families none of whose types is used by a
        /// placed instance or another element, such as a tag.
        /// </summary>
        private static int ConservativeOrphanSweep(Document doc, CleanResult res)
        {
            try
            {
                var families = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .ToList();
                // Tags and other non-instance users reference the type directly.
                var usedTypeIds = new HashSet<ElementId>(new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Select(e => e.GetTypeId()));
                var toDelete = new List<ElementId>();
                foreach (var fam in families)
                {
                    try
                    {
                        bool hasInstance = false;
                        // Profile families are used by sweeps rather than by placed instances.
                        var famCat = fam.FamilyCategory;
                        // Profile families are never deleted here.
                        if (famCat != null && famCat.Id == new ElementId(BuiltInCategory.OST_ProfileFamilies)) continue;
                        // A family with no types, or whose symbol lookups all return non-symbols,
                        // ends with hasInstance false and is queued for deletion.
                        var symbolIds = fam.GetFamilySymbolIds();
                        foreach (var sid in symbolIds)
                        {
                            var sym = doc.GetElement(sid) as FamilySymbol;
                            if (sym == null) continue;
                            var insts = new FilteredElementCollector(doc)
                                .WherePasses(new FamilyInstanceFilter(doc, sid))
                                .GetElementCount();
                            // Example: a family with types A and B, where only A is used by a tag,
                            // is kept; if neither is placed nor referenced, the whole family is
                            // deleted.
                            if (insts > 0 || usedTypeIds.Contains(sid))
                            {
                                hasInstance = true;
                                break;
                            }
                        }
                        if (!hasInstance)
                        {
                            toDelete.Add(fam.Id);
                        }
                    }
                    catch { }
                }
                if (toDelete.Count == 0) return 0;
                using (var t = new Transaction(doc, "VELMETIX Deliver — orphan family sweep"))
                {
                    t.Start();
                    try
                    {
                        var deleted = doc.Delete(toDelete);
                        t.Commit();
                        return deleted == null ? 0 : deleted.Count;
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        res.Warnings.Add("Orphan sweep rolled back — " + ex.Message);
                        // Unlike a failed reflection purge, a rolled-back sweep returns 0.
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                res.Warnings.Add("Orphan sweep threw — " + ex.Message);
                return 0;
            }
        }

        /// <summary>Result of a cleanup pass on the host copy.</summary>
        public class CleanResult
        {
            /// <summary>
            /// Ran is true once the host opened. The removal counts come from Delete and include
            /// dependent elements.
            /// </summary>
            public bool Ran { get; set; }
            public int DesignOptionsRemoved { get; set; }
            public int ViewFiltersRemoved { get; set; }
            public int ViewTemplatesRemoved { get; set; }
            public int PurgedElements { get; set; }
            public List<string> Warnings { get; } = new List<string>();
            public List<string> Errors { get; } = new List<string>();
        }
    }
}

/*
 * Builds the link inventory for a link-management screen and runs per-link actions on the rows the
 * user picks. Inventory first counts placed instances by their type id, then makes one row per
 * Revit, CAD and point-cloud link type, taking status and path from the external file reference
 * and falling back to the link type and its resource references. Reload and Unload go through
 * RunPerLink, which loops with cancellation checks and progress beats while a dialog handler is
 * hooked. ReloadFrom and AutoRepair call LoadFrom directly under the same handler. Remove,
 * SetAttachment and SetPathType make every edit in one transaction, and if the commit does not
 * succeed they report every link as failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelveRio.Deliver.Batch;

namespace PelveRio.LinkHub.Core
{
    /// <summary>
    /// Inventory and per-link actions used by the "Manage Links" screen.
    /// </summary>
    // ---------------------------------------------------------------------------------------
    // Reading: link TYPES are collected per kind; instance counts come from the instances,
    // joined on their type id. Load status and path come from the external file reference,
    // falling back to the link type and its resource references.
    //
    // Actions on link types:
    //    unload    → type.Unload(null)
    //    reload    → type.Reload()
    //    re-path   → type.LoadFrom(path, WorksetConfiguration)
    //    remove       → Document.Delete(typeId), in one transaction
    //    attachment   → RevitLinkType.AttachmentType, in one transaction
    //    path type    → RevitLinkType.PathType, in one transaction
    // ---------------------------------------------------------------------------------------
    internal static class LinkManageEngine
    {
        // ---------------------------------------------------------------- inventory
        public static List<ManagedLink> Inventory(Document doc)
        {
            // A null document gives an empty list, not null.
            List<ManagedLink> rows = new List<ManagedLink>();
            if (doc == null) return rows;

            // Instance counts keyed by the owning TYPE id — one pass, joined below.
            Dictionary<ElementId, int> instances = new Dictionary<ElementId, int>();
            // The three instance classes fill one shared dictionary keyed by type id, so the count
            // for a type is the sum over every class with instances of it. Example: two
            // RevitLinkInstance elements of type 101 leave instances[101] = 2, and NewRow later
            // copies that onto the row for element 101.
            CountInstances(doc, typeof(RevitLinkInstance), instances);
            CountInstances(doc, typeof(PointCloudInstance), instances);
            CountInstances(doc, typeof(ImportInstance), instances);

            // Revit / IFC links are both RevitLinkType; CAD links are CADLinkType.
            foreach (Element el in Collect(doc, typeof(RevitLinkType)))
            {
                // The cast is needed only to read AttachmentType below. The row itself is built
                // from the base Element.
                RevitLinkType lt = el as RevitLinkType;
                if (lt == null) continue;
                ManagedLink row = NewRow(doc, el, instances);
                // IsIfc is given the path NewRow has just filled, so the ".ifc.rvt" test only
                // works because NewRow runs first.
                row.Kind = IsIfc(doc, el, row.Path) ? ManagedLinkKind.IfcLink : ManagedLinkKind.RevitLink;
                // If this read fails, Attachment keeps its default and the row is still added.
                try { row.Attachment = lt.AttachmentType; } catch { }
                rows.Add(row);
            }
            // CAD rows get no attachment value, and their kind is set without any detection.
            foreach (Element el in Collect(doc, typeof(CADLinkType)))
            {
                ManagedLink row = NewRow(doc, el, instances);
                row.Kind = ManagedLinkKind.CadLink;
                rows.Add(row);
            }
            foreach (Element el in Collect(doc, typeof(PointCloudType)))
            {
                ManagedLink row = NewRow(doc, el, instances);
                row.Kind = ManagedLinkKind.PointCloud;
                rows.Add(row);
            }

            // Rows are sorted by KindText, then Name, both case-insensitive, so they group by kind
            // whatever order the collectors returned. LINQ OrderBy is stable, so rows that tie on
            // both keys keep collection order.
            return rows.OrderBy(r => r.KindText, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }

        /// <summary>
        /// Any collector failure yields an empty sequence, so an unreadable class only loses its
        /// own rows.
        /// </summary>
        private static IEnumerable<Element> Collect(Document doc, Type t)
        {
            // ToElements builds the list inside the try, so exceptions raised during collection
            // are caught here and not in the caller's foreach.
            try { return new FilteredElementCollector(doc).OfClass(t).ToElements(); }
            catch { return Enumerable.Empty<Element>(); }
        }

        /// <summary>
        /// Adds to the counts already in the dictionary and never clears them, which is what lets
        /// the three calls in Inventory accumulate.
        /// </summary>
        private static void CountInstances(Document doc, Type t, Dictionary<ElementId, int> counts)
        {
            try
            {
                // WhereElementIsNotElementType keeps the link types themselves out of the counts.
                // Only placed instances are tallied.
                foreach (Element inst in new FilteredElementCollector(doc)
                    .OfClass(t).WhereElementIsNotElementType())
                {
                    ElementId type = inst.GetTypeId();
                    // Instances with no valid type id are not counted anywhere.
                    if (type == null || type == ElementId.InvalidElementId) continue;
                    int c;
                    // When the key is new, TryGetValue leaves c at 0, so the first instance of a
                    // type writes 1.
                    counts.TryGetValue(type, out c);
                    counts[type] = c + 1;
                }
            }
            catch { /* a failed count just shows 0 */ }
        }

        /// <summary>
        /// Produces one row per type element. Every field that can fail is filled in its own try,
        /// so a partly readable link still shows up with whatever could be read.
        /// </summary>
        private static ManagedLink NewRow(Document doc, Element el, Dictionary<ElementId, int> counts)
        {
            // Id is set before anything that can throw, so every row at least identifies its
            // element.
            ManagedLink row = new ManagedLink { Id = el.Id };
            // A link with no readable name still gets a row — breakage must be visible.
            try { row.Name = el.Name ?? ""; } catch { /* unreadable name */ }
            // This covers both a throwing Name getter (Name keeps its prior value) and a name that
            // is empty or blank.
            if (string.IsNullOrWhiteSpace(row.Name)) row.Name = "(unreadable link)";
            int count;
            // The lookup uses the type's own id, which matches the keys CountInstances wrote. A
            // type with no placed instances keeps the default count.
            if (counts.TryGetValue(el.Id, out count)) row.InstanceCount = count;

            // Path + status from the external file reference, when there is one.
            ExternalFileReference efr = TryGetRef(doc, el.Id);
            // For elements that are not external file references, TryGetRef returns null, and
            // status and path come from the fallbacks below.
            if (efr != null)
            {
                try
                {
                    // HasStatus is set only after the call returns. If the call throws, HasStatus
                    // stays false and the link-type fallback below runs.
                    row.Status = efr.GetLinkedFileStatus();
                    row.HasStatus = true;
                }
                catch { /* informational — can be unavailable for some sources */ }
                // PathType and HasPathType are set together, so HasPathType is true only when the
                // value was actually read.
                try { row.PathType = efr.PathType; row.HasPathType = true; } catch { }
                try
                {
                    // The absolute path is converted to its user-visible form. A null ModelPath,
                    // or a null conversion result, leaves Path empty.
                    ModelPath mp = efr.GetAbsolutePath();
                    if (mp != null)
                        row.Path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp) ?? "";
                }
                catch { /* non-local model path — filled from the resource reference below */ }
            }

            // No status from the file reference — ask the link type itself.
            if (!row.HasStatus)
            {
                // Only Revit link types have this fallback. CAD and point-cloud rows without a
                // file reference keep HasStatus false.
                RevitLinkType lt = el as RevitLinkType;
                if (lt != null)
                {
                    try { row.Status = lt.GetLinkedFileStatus(); row.HasStatus = true; }
                    catch { /* unavailable for this source */ }
                }
            }

            // The resource-reference lookup runs only when the file-reference route left Path
            // empty.
            if (string.IsNullOrEmpty(row.Path))
                TryFillCloudPath(el, row);

            return row;
        }

        /// <summary>
        /// Resource-reference path fill for the sources that don't have an
        /// ExternalFileReference (cloud-hosted models and the like): the first resource
        /// reference with an in-session path wins.
        /// </summary>
        private static void TryFillCloudPath(Element el, ManagedLink row)
        {
            // The whole body is guarded, so any failure leaves the row with whatever path it
            // already had.
            try
            {
                RevitLinkType lt = el as RevitLinkType;
                // Non-Revit link types return without touching the row.
                if (lt == null) return;
                IDictionary<ExternalResourceType, ExternalResourceReference> refs =
                    lt.GetExternalResourceReferences();
                if (refs == null) return;
                foreach (KeyValuePair<ExternalResourceType, ExternalResourceReference> kv in refs)
                {
                    string p = null;
                    // A null reference, or an InSessionPath getter that throws, reads as empty,
                    // and that entry is skipped.
                    try { p = kv.Value != null ? kv.Value.InSessionPath : null; } catch { }
                    if (string.IsNullOrEmpty(p)) continue;
                    row.Path = p;
                    // IsCloud is decided only by the start of the in-session path, matched against
                    // two fixed prefixes without regard to case. Any other path leaves IsCloud
                    // false.
                    row.IsCloud = p.StartsWith("Autodesk Docs", StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith("BIM 360", StringComparison.OrdinalIgnoreCase);
                    // The first non-empty path wins. When several references have one, the
                    // dictionary's enumeration order decides which.
                    break;
                }
            }
            catch { /* informational */ }
        }


        /// <summary>
        /// Returns null both for elements that are not file references and on any exception.
        /// Callers treat null as "no file reference".
        /// </summary>
        private static ExternalFileReference TryGetRef(Document doc, ElementId id)
        {
            try
            {
                // The check runs before GetExternalFileReference, so ordinary non-reference
                // elements return null without relying on an exception.
                if (!ExternalFileUtils.IsExternalFileReference(doc, id)) return null;
                return ExternalFileUtils.GetExternalFileReference(doc, id);
            }
            catch { return null; }
        }

        /// <summary>
        /// IFC detection. IFC links are RevitLinkType too, so the type alone can't distinguish
        /// them — a ".ifc.rvt" path or an IFC external reference type does.
        /// </summary>
        private static bool IsIfc(Document doc, Element el, string path)
        {
            try
            {
                // The path test comes first and needs no model query. Example: a path ending in
                // "\site.IFC.rvt" returns true here because the comparison ignores case.
                if (!string.IsNullOrEmpty(path)
                    && path.EndsWith(".ifc.rvt", StringComparison.OrdinalIgnoreCase)) return true;
                ExternalFileReference efr = TryGetRef(doc, el.Id);
                // Without the suffix, the row counts as IFC only if the reference type's enum name
                // contains "IFC" in any case. A missing reference means not IFC.
                return efr != null
                    && efr.ExternalFileReferenceType.ToString()
                           .IndexOf("IFC", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------- actions

        public static ManageResult Reload(UIApplication uiapp, Document doc,
            IList<ManagedLink> links, Action<LinkProgress> progress, CancellationToken cancel)
        {
            // The lambda returns failure text. Describe gives null for a loaded result, and
            // RunPerLink counts null as Ok.
            return RunPerLink(uiapp, doc, links, progress, cancel, "Reloading",
                (row, lt, res) => { return Describe(lt.Reload()); });
        }

        /// <summary>Build a failure detail string from a LinkLoadResult, null when it loaded.</summary>
        private static string Describe(LinkLoadResult load)
        {
            // A null result is reported as a failure with its own message.
            if (load == null) return "Revit returned no load result.";
            try
            {
                // Any result whose name contains "Loaded" counts as success, and anything else is
                // reported with its name. If reading the result throws, null is returned and
                // RunPerLink counts the link as Ok.
                string s = load.LoadResult.ToString();
                return s.IndexOf("Loaded", StringComparison.OrdinalIgnoreCase) < 0
                    ? "Revit reported: " + s : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The unload lambda always returns null, so an unload that does not throw counts as Ok.
        /// Exceptions are caught and explained by RunPerLink.
        /// </summary>
        public static ManageResult Unload(UIApplication uiapp, Document doc,
            IList<ManagedLink> links, Action<LinkProgress> progress, CancellationToken cancel)
        {
            // Save-coordinates prompts are answered by the DialogBoxShowing hook; no callback.
            return RunPerLink(uiapp, doc, links, progress, cancel, "Unloading",
                (row, lt, res) => { lt.Unload(null); return null; });
        }

        /// <summary>
        /// Re-point ONE link at a newly chosen file and reload it there. Revit and IFC rows
        /// are supported; CAD links are refused.
        /// </summary>
        public static ManageResult ReloadFrom(UIApplication uiapp, Document doc,
            ManagedLink link, string newPath)
        {
            ManageResult res = new ManageResult();
            // A null document or link returns zero counts and no message.
            if (doc == null || link == null) return res;
            // This check comes before the file check, so a CAD row always reports the kind
            // problem, even when the path is also bad.
            if (!link.SupportsReload)
            {
                res.Failed++;
                res.Messages.Add(link.Name + " — only Revit and IFC links can be re-pointed.");
                return res;
            }
            // File.Exists admits only paths the file system can see. The path is then converted
            // with ConvertUserVisiblePathToModelPath.
            if (string.IsNullOrWhiteSpace(newPath) || !File.Exists(newPath))
            {
                res.Failed++;
                res.Messages.Add(link.Name + " — the chosen file doesn't exist.");
                return res;
            }
            // The handler is hooked after the validation returns, so those exits need no cleanup.
            // Every exit after this point, including the early returns inside the try, passes
            // through the finally that unhooks it.
            EventHandler<DialogBoxShowingEventArgs> h = Suppressor(uiapp);
            try
            {
                // The element is fetched again by Id because the row may be stale. A deleted link
                // fails with its own message.
                RevitLinkType lt = doc.GetElement(link.Id) as RevitLinkType;
                if (lt == null)
                {
                    res.Failed++;
                    res.Messages.Add(link.Name + " — link no longer in the model.");
                    return res;
                }
                // LoadFrom gets the converted path and an OpenLastViewed workset setting. Describe
                // turns any result other than a load into failure text.
                string load = Describe(lt.LoadFrom(
                    ModelPathUtils.ConvertUserVisiblePathToModelPath(newPath), RepointWorksets()));
                if (load != null)
                {
                    res.Failed++;
                    res.Messages.Add(link.Name + " — " + load);
                    return res;
                }
                res.Ok++;
            }
            catch (Exception ex)
            {
                // Any exception counts as one failure and shows the whole inner-exception chain
                // from Flatten.
                res.Failed++;
                res.Messages.Add(link.Name + " — " + Flatten(ex));
            }
            finally { Unsuppress(uiapp, h); }
            return res;
        }

        // Workset setting for a re-point: open the worksets last viewed.
        private static WorksetConfiguration RepointWorksets()
            => new WorksetConfiguration(WorksetConfigurationOption.OpenLastViewed);

        // ---------------------------------------------------------------- model-writing ops

        /// <summary>
        /// Remove the links IN ONE TRANSACTION via Document.Delete(ElementId). Deleting the
        /// link TYPE removes every instance with it.
        /// </summary>
        public static ManageResult Remove(Document doc, IList<ManagedLink> links)
        {
            ManageResult res = new ManageResult();
            // Null or empty input returns zero counts without opening a transaction.
            if (doc == null || links == null || links.Count == 0) return res;
            try
            {
                // All deletions share one transaction, so a failed commit undoes the deletions
                // that had succeeded.
                using (Transaction tx = new Transaction(doc, "LinkHub: remove links"))
                {
                    tx.Start();
                    foreach (ManagedLink link in links)
                    {
                        try
                        {
                            // already gone is a successful remove, not an error
                            if (doc.GetElement(link.Id) == null)
                            {
                                // An element that is already gone counts as removed, so running
                                // Remove twice on the same rows reports success both times.
                                res.Ok++;
                                continue;
                            }
                            // A per-link exception is caught inside the loop, so one failed delete
                            // neither stops the others nor aborts the transaction.
                            doc.Delete(link.Id);
                            res.Ok++;
                        }
                        catch (Exception ex) { res.Failed++; res.Messages.Add(link.Name + " — " + Flatten(ex)); }
                    }
                    // On a failed commit the per-link tallies are thrown away and every link
                    // counts as failed. Example: 5 links with 4 deleted and 1 failed become Ok =
                    // 0, Failed = 5. Messages already added are kept.
                    if (!CommitOk(tx, res, "Remove")) { res.Ok = 0; res.Failed = links.Count; }
                }
            }
            catch (Exception ex)
            {
                // Reached when the transaction cannot be created or started, or when disposing it
                // throws. The message is added alongside any counts already made.
                res.Failed++;
                res.Messages.Add("Couldn't start the removal: " + Flatten(ex));
            }
            return res;
        }

        /// <summary>
        /// Set the attachment type on the links' TYPES, in one transaction. Only Revit/IFC
        /// links are changed.
        /// </summary>
        public static ManageResult SetAttachment(Document doc, IList<ManagedLink> links, AttachmentType type)
        {
            // Same pattern as Remove: one transaction, per-link try, and a reset of the counts if
            // the commit does not succeed.
            ManageResult res = new ManageResult();
            if (doc == null || links == null || links.Count == 0) return res;
            try
            {
                using (Transaction tx = new Transaction(doc, "LinkHub: set attachment type"))
                {
                    tx.Start();
                    foreach (ManagedLink link in links)
                    {
                        try
                        {
                            // Rows whose SupportsReload is false fail here inside the loop. On a
                            // rollback they are counted again in links.Count.
                            if (!link.SupportsReload)
                            {
                                res.Failed++;
                                res.Messages.Add(link.Name + " — not a Revit/IFC link.");
                                continue;
                            }
                            RevitLinkType lt = doc.GetElement(link.Id) as RevitLinkType;
                            if (lt == null)
                            {
                                res.Failed++;
                                res.Messages.Add(link.Name + " — link no longer in the model.");
                                continue;
                            }
                            // Setting the value on the type changes every instance of that link.
                            lt.AttachmentType = type;
                            res.Ok++;
                        }
                        catch (Exception ex) { res.Failed++; res.Messages.Add(link.Name + " — " + Flatten(ex)); }
                    }
                    // The reset uses links.Count, which includes links that had already failed for
                    // their own reasons.
                    if (!CommitOk(tx, res, "Attachment change")) { res.Ok = 0; res.Failed = links.Count; }
                }
            }
            catch (Exception ex)
            {
                res.Failed++;
                res.Messages.Add("Couldn't start the change: " + Flatten(ex));
            }
            return res;
        }

        /// <summary>
        /// Set the path type on the LINK TYPE in one transaction. A link already on the
        /// requested path type counts as done.
        /// </summary>
        public static ManageResult SetPathType(Document doc, IList<ManagedLink> links, PathType type)
        {
            // Unlike SetAttachment, there is no SupportsReload check. A non-Revit row fails at the
            // RevitLinkType cast.
            ManageResult res = new ManageResult();
            if (doc == null || links == null || links.Count == 0) return res;
            try
            {
                using (Transaction tx = new Transaction(doc, "LinkHub: set path type"))
                {
                    tx.Start();
                    foreach (ManagedLink link in links)
                    {
                        try
                        {
                            RevitLinkType lt = doc.GetElement(link.Id) as RevitLinkType;
                            if (lt == null)
                            {
                                res.Failed++;
                                res.Messages.Add(link.Name + " — link no longer in the model.");
                                continue;
                            }
                            PathType cur;
                            // The current value is read first, so a link whose path type cannot be
                            // read is reported with a specific message instead of failing at the
                            // setter.
                            try { cur = lt.PathType; }
                            catch
                            {
                                // throws for a non-local source
                                res.Failed++;
                                res.Messages.Add(link.Name + " — this link has no stored path type (it isn't on a local drive or Revit Server).");
                                continue;
                            }
                            // A link already on the requested type counts as Ok without a write,
                            // which leaves the transaction with nothing to change for that link.
                            if (cur == type) { res.Ok++; continue; }
                            lt.PathType = type;
                            res.Ok++;
                        }
                        catch (Exception ex)
                        {
                            res.Failed++;
                            // Exceptions here go through ExplainManageException, not plain
                            // Flatten, so recognized messages become actionable text.
                            res.Messages.Add(link.Name + " — " + ExplainManageException(ex));
                        }
                    }
                    if (!CommitOk(tx, res, "Path type change")) { res.Ok = 0; res.Failed = links.Count; }
                }
            }
            catch (Exception ex)
            {
                res.Failed++;
                res.Messages.Add("Couldn't start the change: " + Flatten(ex));
            }
            return res;
        }

        /// <summary>
        /// Returns true only for TransactionStatus.Committed. Any other status, or a throw from
        /// Commit, adds a message and returns false, and the caller then resets its counts.
        /// </summary>
        private static bool CommitOk(Transaction t, ManageResult res, string what)
        {
            try
            {
                TransactionStatus st = t.Commit();
                if (st == TransactionStatus.Committed) return true;
                // The returned status name is included in the message.
                res.Messages.Add(what + " was rolled back by Revit (" + st + ") — nothing changed.");
                return false;
            }
            catch (Exception ex)
            {
                res.Messages.Add(what + " commit failed: " + Flatten(ex));
                return false;
            }
        }

        /// <summary>
        /// Auto-Repair. For each selected Revit/IFC link that reports as broken (or has no
        /// status at all), the search folder is enumerated once for an exact,
        /// case-insensitive file NAME match; a unique match is re-pointed via LoadFrom.
        /// Ambiguous (several hits) and missing (no hit) are reported, not guessed.
        /// </summary>
        public static ManageResult AutoRepair(UIApplication uiapp, Document doc,
            IList<ManagedLink> links, string folder, bool recursive,
            Action<LinkProgress> progress, CancellationToken cancel)
        {
            ManageResult res = new ManageResult();
            // A null document or list gives an empty result with no message, while a missing
            // folder is counted as one failure below.
            if (doc == null || links == null) return res;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                res.Failed++;
                res.Messages.Add("Search folder not found.");
                return res;
            }

            // One enumeration of .rvt and .ifc files, indexed by file NAME.
            Dictionary<string, List<string>> byName =
                new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // The recursive flag only chooses whether FilesUnder descends below the top folder.
            SearchOption opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Each pattern is enumerated on its own, and a failure for one pattern does not stop
            // the other.
            foreach (string pattern in new[] { "*.rvt", "*.ifc" })
            {
                try
                {
                    foreach (string p in FilesUnder(folder, pattern, opt))
                    {
                        // Keys are bare file names, so same-named files in different subfolders
                        // land in one bucket. Example: A\site.rvt and B\site.rvt give
                        // byName["site.rvt"] two paths, which later counts as ambiguous.
                        string n = Path.GetFileName(p);
                        List<string> bucket;
                        // The bucket is created and stored in the same statement, so later files
                        // with that name append to it.
                        if (!byName.TryGetValue(n, out bucket)) byName[n] = bucket = new List<string>();
                        bucket.Add(p);
                    }
                }
                catch { /* unreadable folder — nothing matches */ }
            }

            // A working link must POSITIVELY report as broken, or have no status to report;
            // deliberately unloaded links are left alone.
            List<ManagedLink> bad = links.Where(l => l != null && l.SupportsReload && (l.IsBroken || !l.HasStatus)).ToList();
            // If no selected row qualifies, the result has zero counts and one explanatory
            // message.
            if (bad.Count == 0)
            {
                res.Messages.Add("No broken links in the selection. Auto-Repair re-points links Revit reports as \"Not found\"; deliberately unloaded links are left alone.");
                return res;
            }

            // The handler stays hooked for the whole loop and is removed in the finally, even when
            // cancelled or when an exception escapes.
            EventHandler<DialogBoxShowingEventArgs> h = Suppressor(uiapp);
            try
            {
                for (int i = 0; i < bad.Count; i++)
                {
                    // Cancellation is checked only between links, so a link already being
                    // re-pointed finishes first. Cancelled tells the caller that later links were
                    // not tried.
                    if (cancel.IsCancellationRequested) { res.Cancelled = true; break; }
                    ManagedLink link = bad[i];
                    // The search step reuses the Creating phase, with "Searching…" as the detail.
                    if (progress != null)
                        progress(new LinkProgress { Index = i, Total = bad.Count, Name = link.Name,
                            Phase = LinkPhase.Creating, Detail = "Searching…" });
                    string file = "";
                    // Only the stored path's file name is matched. If extracting it throws, file
                    // stays empty and the link fails with "no stored file name".
                    try { file = Path.GetFileName(link.Path ?? ""); } catch { }
                    if (string.IsNullOrEmpty(file))
                    {
                        res.Failed++;
                        res.Messages.Add(link.Name + " — no stored file name to match.");
                        if (progress != null) progress(Beat(i, bad.Count, link.Name, LinkPhase.Failed, "no name"));
                        continue;
                    }
                    List<string> hits;
                    // The dictionary's case-insensitive comparer lets "Site.RVT" match "site.rvt".
                    // A name like "site.ifc.rvt" must match a file of exactly that name.
                    if (!byName.TryGetValue(file, out hits) || hits.Count == 0)
                    {
                        res.Failed++;
                        res.Messages.Add(link.Name + " — \"" + file + "\" not found in the search folder.");
                        if (progress != null) progress(Beat(i, bad.Count, link.Name, LinkPhase.Failed, "not found"));
                        continue;
                    }
                    // More than one hit is never guessed between. It counts as Failed, although
                    // the progress beat shows Warning.
                    if (hits.Count > 1)
                    {
                        res.Failed++;
                        res.Messages.Add(link.Name + " — " + hits.Count + " files named \"" + file + "\" found; too ambiguous to choose. Use Reload From… for this one.");
                        if (progress != null) progress(Beat(i, bad.Count, link.Name, LinkPhase.Warning, "ambiguous"));
                        continue;
                    }
                    string target = hits[0];
                    try
                    {
                        // The link type is fetched again by Id here because the row may be stale.
                        RevitLinkType lt = doc.GetElement(link.Id) as RevitLinkType;
                        if (lt == null)
                        {
                            res.Failed++;
                            res.Messages.Add(link.Name + " — link no longer in the model.");
                            continue;
                        }
                        if (progress != null) progress(Beat(i, bad.Count, link.Name, LinkPhase.Creating, "Re-pointing…"));
                        // The unique hit is loaded with the same OpenLastViewed workset setting
                        // that ReloadFrom uses.
                        string load = Describe(lt.LoadFrom(
                            ModelPathUtils.ConvertUserVisiblePathToModelPath(target), RepointWorksets()));
                        if (load != null)
                        {
                            res.Failed++;
                            res.Messages.Add(link.Name + " — " + load);
                            if (progress != null) progress(Beat(i, bad.Count, link.Name, LinkPhase.Failed, "failed"));
                            continue;
                        }
                        // A repair also adds a message naming the target path, so the result lists
                        // where each repaired link now points.
                        res.Ok++;
                        res.Messages.Add(link.Name + " → " + target);
                        if (progress != null) progress(Beat(i, bad.Count, link.Name, LinkPhase.Done, "repaired"));
                    }
                    catch (Exception ex)
                    {
                        res.Failed++;
                        res.Messages.Add(link.Name + " — " + Flatten(ex));
                        if (progress != null) progress(Beat(i, bad.Count, link.Name, LinkPhase.Failed, "failed"));
                    }
                }
            }
            finally { Unsuppress(uiapp, h); }
            return res;
        }

        // ---------------------------------------------------------------- shared engine

        private static ManageResult RunPerLink(UIApplication uiapp, Document doc,
            IList<ManagedLink> links, Action<LinkProgress> progress, CancellationToken cancel,
            string verb, Func<ManagedLink, RevitLinkType, ManageResult, string> action)
        {
            // This is the shared loop for Reload and Unload. The action decides per link, and
            // everything else (checks, counts, progress, exception mapping) is handled here.
            ManageResult res = new ManageResult();
            // A null document or list returns an empty result before any handler is hooked.
            if (doc == null || links == null) return res;
            // Null entries are dropped first, so the Total in progress beats excludes them.
            List<ManagedLink> all = links.Where(l => l != null).ToList();

            EventHandler<DialogBoxShowingEventArgs> h = Suppressor(uiapp);
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                    // Checked before each link. Links after the break are neither counted nor
                    // given a message.
                    if (cancel.IsCancellationRequested) { res.Cancelled = true; break; }
                    ManagedLink link = all[i];
                    // Every link gets an initial beat with the verb, then exactly one closing
                    // beat: skipped, missing, failed or done.
                    if (progress != null) progress(Beat(i, all.Count, link.Name, LinkPhase.Creating, verb + "…"));

                    // Only Revit and IFC links are supported — skip the rest and SAY so.
                    if (!link.SupportsReload)
                    {
                        res.Failed++;
                        res.Messages.Add(link.Name + " — only Revit and IFC links support this.");
                        if (progress != null) progress(Beat(i, all.Count, link.Name, LinkPhase.Warning, "skipped"));
                        continue;
                    }
                    try
                    {
                        RevitLinkType lt = doc.GetElement(link.Id) as RevitLinkType;
                        if (lt == null)
                        {
                            res.Failed++;
                            res.Messages.Add(link.Name + " — link no longer in the model.");
                            if (progress != null) progress(Beat(i, all.Count, link.Name, LinkPhase.Failed, "missing"));
                            continue;
                        }
                        // The action also gets the result object, but the two actions shown here
                        // ignore it and return only failure text.
                        string failure = action(link, lt, res);
                        if (failure != null)
                        {
                            res.Failed++;
                            res.Messages.Add(link.Name + " — " + failure);
                            if (progress != null) progress(Beat(i, all.Count, link.Name, LinkPhase.Failed, "failed"));
                        }
                        else
                        {
                            res.Ok++;
                            if (progress != null) progress(Beat(i, all.Count, link.Name, LinkPhase.Done, "done"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the lookup or the action are mapped to readable text.
                        // The loop then continues with the next link.
                        res.Failed++;
                        res.Messages.Add(link.Name + " — " + ExplainManageException(ex));
                        if (progress != null) progress(Beat(i, all.Count, link.Name, LinkPhase.Failed, "failed"));
                    }
                }
            }
            finally { Unsuppress(uiapp, h); }
            return res;
        }

        // Per-folder enumeration: a folder that can't be read is skipped, and the rest are still searched.
        internal static List<string> FilesUnder(string folder, string pattern, SearchOption opt)
        {
            // An explicit stack replaces a single recursive GetFiles. Listing files and listing
            // subfolders are guarded separately, so a folder whose files cannot be read may still
            // have its subfolders searched.
            List<string> found = new List<string>();
            Stack<string> dirs = new Stack<string>();
            dirs.Push(folder);
            while (dirs.Count > 0)
            {
                string d = dirs.Pop();
                try { found.AddRange(Directory.GetFiles(d, pattern)); } catch { }
                // With TopDirectoryOnly the loop ends after the root folder, because nothing else
                // is ever pushed.
                if (opt != SearchOption.AllDirectories) continue;
                // Using a stack makes the walk depth-first, so the order of found paths follows
                // the stack, not the directory tree.
                try { foreach (string s in Directory.GetDirectories(d)) dirs.Push(s); } catch { }
            }
            return found;
        }

        private static LinkProgress Beat(int i, int total, string name, LinkPhase phase, string detail)
        {
            // A null name becomes an empty string, matching the LinkProgress default.
            return new LinkProgress { Index = i, Total = total, Name = name ?? "", Phase = phase, Detail = detail };
        }

        // ---------------------------------------------------------------- error mapping

        /// <summary>
        /// Map the link-load APIs' characteristic failures to something the user can act on:
        /// a transaction held open elsewhere in the session, and a model that is already open
        /// as a project. Anything else is shown as the flattened exception.
        /// </summary>
        private static string ExplainManageException(Exception ex)
        {
            // A null exception gives an empty message. That falls through to Flatten, which
            // returns "unknown error".
            string msg = ex == null ? "" : (ex.Message ?? "");
            // Matching is on message text without regard to case, and the first test that matches
            // wins.
            if (msg.IndexOf("transaction phases", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Revit can't load links right now — something in this Revit session is holding a transaction open, which blocks every link load or reload (Revit's own Manage Links is affected too, not just LinkHub). Save your work and reopen the model — or restart Revit — then reload again.";
            // Either phrase selects the "open as a project" explanation.
            if (msg.IndexOf("already open", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("OpenAsHost", StringComparison.OrdinalIgnoreCase) >= 0)
                return "That model is open in Revit as a project, so it can't be loaded as a link. Close it (File ▸ Close) and reload.";
            // Unrecognized messages show the full exception chain.
            return Flatten(ex);
        }

        // Dialogs (e.g. save-coordinates prompts) must never hang a batch.
        private static EventHandler<DialogBoxShowingEventArgs> Suppressor(UIApplication uiapp)
        {
            // With no UI application no handler is made. Unsuppress accepts the null and does
            // nothing.
            if (uiapp == null) return null;
            EventHandler<DialogBoxShowingEventArgs> h =
                (s, e) => { try { e.OverrideResult(1); } catch { } };
            // If subscribing throws, null is returned, so the later Unsuppress will not try to
            // remove a handler that was never added.
            try { uiapp.DialogBoxShowing += h; } catch { return null; }
            return h;
        }

        private static void Unsuppress(UIApplication uiapp, EventHandler<DialogBoxShowingEventArgs> h)
        {
            // A null application or handler, as Suppressor can return, makes this a no-op.
            if (uiapp == null || h == null) return;
            try { uiapp.DialogBoxShowing -= h; } catch { }
        }

        private static string Flatten(Exception ex)
        {
            // Walks the InnerException chain from the outermost exception inward. Example: an
            // InvalidOperationException "x" wrapping an IOException "y" gives
            // "InvalidOperationException: x  ←  IOException: y".
            if (ex == null) return "unknown error";
            StringBuilder sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // The separator goes before every entry but the first, so a single exception has
                // none.
                if (sb.Length > 0) sb.Append("  ←  ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }
    }
}

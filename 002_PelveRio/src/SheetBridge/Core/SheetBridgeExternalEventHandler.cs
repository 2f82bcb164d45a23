/*
 * Drains a shared queue of BridgeRequest items on Revit's API thread and sends each one by type to
 * a handler that creates, re-renders, exports, deletes, persists, lists or refreshes links in the
 * active document. Each dequeued item is stored in Request before dispatch, and every handler
 * reads its target link, ids and callbacks from that property. Create and update paths commit
 * their transaction only after the render or export step and LinkStorage.Upsert both succeed;
 * otherwise they roll back and report through OnError. Export-mode work calls
 * ScheduleExportService.Export before any transaction is opened, then opens one only to persist
 * the row. Results go back through the request's callbacks: OnLinkCommitted, OnLinkDeleted,
 * OnStatus, OnSchedulesListed, OnStatusesRefreshed and OnError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Persistence;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Runs BridgeRequest items on Revit's main thread. The queue is a ConcurrentQueue
    /// passed into the constructor.
    /// </summary>
    public sealed class SheetBridgeExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// The caller that passes this queue to the constructor holds the same instance. If null is
        /// passed, a private empty queue is used instead, so Execute never finds anything to run.
        /// </summary>
        private readonly ConcurrentQueue<BridgeRequest> _queue;

        /// <summary>
        /// Holds the request being processed. Execute sets it just before each dispatch, and after
        /// the queue drains it still points at the last item.
        /// </summary>
        public BridgeRequest Request { get; private set; }

        public SheetBridgeExternalEventHandler(ConcurrentQueue<BridgeRequest> queue)
        {
            _queue = queue ?? new ConcurrentQueue<BridgeRequest>();
        }

        public string GetName() { return "PelveRio.SheetBridge.Handler"; }

        /// <summary>
        /// Revit calls this when the external event is raised. It drains every queued item in FIFO
        /// order, so several requests queued between raises are all handled in one call.
        /// </summary>
        public void Execute(UIApplication app)
        {
            BridgeRequest local;
            while (_queue.TryDequeue(out local))
            {
                // This must be assigned before ExecuteOne, because every handler reads its inputs
                // and callbacks from Request rather than taking a parameter.
                Request = local;
                ExecuteOne(app);
            }
        }

        private void ExecuteOne(UIApplication app)
        {
            // The log line is written before the null and None check, so skipped requests are
            // logged too.
            SheetBridgeLog.Write("Handler.Execute", "type=" + (Request?.Type));

            // A null or None request is skipped without invoking any callback.
            if (Request == null || Request.Type == BridgeRequestType.None)
                return;

            Document doc;
            // Any exception while reading the active document is treated the same as having no
            // open document.
            try { doc = app?.ActiveUIDocument?.Document; }
            catch { doc = null; }

            if (doc == null)
            {
                SheetBridgeLog.Write("Handler.Execute", "no active document");
                Request.OnError?.Invoke("SheetBridge", "No active Revit document.");
                return;
            }

            // Exceptions that escape a handler land in the catch below and are reported as
            // "Unexpected error". Request types not listed in the switch do nothing.
            try
            {
                switch (Request.Type)
                {
                    case BridgeRequestType.CreateLink: HandleCreate(doc); break;
                    case BridgeRequestType.UpdateLink: HandleUpdate(doc); break;
                    case BridgeRequestType.DeleteLink: HandleDelete(doc); break;
                    case BridgeRequestType.UpdateMany: HandleUpdateMany(doc); break;
                    case BridgeRequestType.DeleteMany: HandleDeleteMany(doc); break;
                    case BridgeRequestType.ExportSchedule: HandleExportSchedule(doc); break;
                    case BridgeRequestType.RefreshStatuses: HandleRefreshStatuses(doc); break;
                    case BridgeRequestType.ActivateView: HandleActivateView(app); break;
                    case BridgeRequestType.ListSchedules: HandleListSchedules(doc); break;
                    case BridgeRequestType.PersistLink: HandlePersistLink(doc); break;
                }
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("Handler.Execute", ex);
                Request.OnError?.Invoke("SheetBridge", "Unexpected error: " + ex.Message);
            }
        }

        /// <summary>
        /// Recompute each link's status from live data and hand the result back to the UI.
        /// This runs inside a Revit ExternalEvent, so reading the model is safe here.
        /// </summary>
        private void HandleRefreshStatuses(Document doc)
        {
            try
            {
                // The links are materialised into one list, so the instances passed to
                // SyncEngine.RefreshStatuses are the same ones handed to OnStatusesRefreshed.
                List<BridgeLink> links = LinkStorage.LoadAll(doc).ToList();
                SyncEngine.RefreshStatuses(links, doc);
                Request.OnStatusesRefreshed?.Invoke(links);
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("Handler.HandleRefreshStatuses", ex);
                Request.OnError?.Invoke("SheetBridge", "Refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Enumerate schedule the user can pick from. Returned reference-only — no element is
        /// retained.
        /// </summary>
        private void HandleListSchedules(Document doc)
        {
            try
            {
                List<ScheduleRef> refs = new List<ScheduleRef>();
                // View templates and title-block revision schedules are excluded, and the rest are
                // ordered by name before being converted.
                foreach (ViewSchedule s in new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule)
                    .OrderBy(s => s.Name))
                {
                    // Only the name and the id (converted to a long by IdUtil) are carried, so the
                    // caller can refer back to the schedule by id later.
                    refs.Add(new ScheduleRef
                    {
                        Name = s.Name,
                        ScheduleId = IdUtil.ToLong(s.Id),
                    });
                }
                Request.OnSchedulesListed?.Invoke(refs);
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("Handler.HandleListSchedules", ex);
                Request.OnError?.Invoke("SheetBridge", "Could not list schedules: " + ex.Message);
            }
        }

        /// <summary>
        /// Persist a link straight away, without exporting or re-rendering anything. Only the
        /// stored row is touched; a failed save is rolled back.
        /// </summary>
        private void HandlePersistLink(Document doc)
        {
            // A null target link returns without invoking any callback.
            BridgeLink link = Request.TargetLink;
            if (link == null) return;

            using (Transaction tx = new Transaction(doc, "SheetBridge — save link setting"))
            {
                tx.Start();
                try
                {
                    // The transaction commits only when Upsert returns true. A false result rolls
                    // back and reports through OnError.
                    if (LinkStorage.Upsert(doc, link)) tx.Commit();
                    else
                    {
                        SheetBridgeLog.Write("Handler.HandlePersistLink",
                            "LinkStorage.Upsert FAILED for id=" + link.Id + " — rolling back");
                        tx.RollBack();
                        Request.OnError?.Invoke("SheetBridge",
                            "Could not save that setting into the project. See sheetbridge.log for details.");
                    }
                }
                catch (Exception ex)
                {
                    // An exception here rolls back and is logged; no callback is invoked for it.
                    if (tx.HasStarted()) { try { tx.RollBack(); } catch { } }
                    SheetBridgeLog.Exception("Handler.HandlePersistLink", ex);
                }
            }
        }

        private void HandleActivateView(UIApplication app)
        {
            try
            {
                // This takes the UIApplication rather than a Document because setting ActiveView
                // needs the UIDocument.
                UIDocument ui = app?.ActiveUIDocument;
                BridgeLink link = Request.TargetLink;
                if (ui == null || link == null) return;
                // ViewId is stored as a long and converted back. A null or invalid id, a missing
                // element or an element that is not a View each end the request silently.
                ElementId vid = IdUtil.FromLong(link.ViewId);
                if (vid == null || vid == ElementId.InvalidElementId) return;
                View v = ui.Document.GetElement(vid) as View;
                if (v == null) return;
                // This assignment can throw InvalidOperationException, which the first catch logs
                // as a temporary refusal instead of as an exception.
                ui.ActiveView = v;
                SheetBridgeLog.Write("Handler.HandleActivateView", "activated " + v.Name);
            }
            catch (InvalidOperationException ioex)
            {
                // Revit can refuse ActiveView changes at times. It is only a navigation
                // nicety, so it is logged and otherwise ignored.
                SheetBridgeLog.Write("Handler.HandleActivateView",
                    "ActiveView setter temporarily disabled: " + ioex.Message);
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("Handler.HandleActivateView", ex);
            }
        }

        private void HandleExportSchedule(Document doc)
        {
            BridgeLink link = Request.TargetLink;
            if (link == null) { Request.OnError?.Invoke("SheetBridge", "No link supplied for ExportSchedule."); return; }

            string error;
            // The file is written before any transaction starts. If the export fails, the stored
            // link row is left untouched.
            bool ok = ScheduleExportService.Export(doc, link, out error);
            // The export service's error text is passed through as is; a null error falls back to
            // a generic message.
            if (!ok) { Request.OnError?.Invoke("SheetBridge", error ?? "Export failed."); return; }

            // No view is created for Export, but the BridgeLink is persisted in the project
            // so the schedule link survives a restart.
            using (Transaction tx = new Transaction(doc, "SheetBridge — record export"))
            {
                tx.Start();
                try
                {
                    // If persisting fails after the file was written, the rollback undoes only the
                    // row change; the written file stays on disk.
                    if (!LinkStorage.Upsert(doc, link))
                    {
                        SheetBridgeLog.Write("Handler.HandleExportSchedule", "LinkStorage.Upsert FAILED");
                        tx.RollBack();
                        Request.OnError?.Invoke("SheetBridge",
                            "The Excel file was written, but the link could not be saved into the project — it will not reappear next session. See sheetbridge.log for details.");
                        return;
                    }
                    tx.Commit();

                    // Callbacks fire only after Commit, so the caller is never told about a row
                    // that was rolled back.
                    Request.OnLinkCommitted?.Invoke(link);
                    Request.OnStatus?.Invoke("Exported: " + link.ViewName);
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted()) { try { tx.RollBack(); } catch { } }
                    Request.OnError?.Invoke("SheetBridge", ex.Message);
                }
            }
        }

        private void HandleCreate(Document doc)
        {
            BridgeLink link = Request.TargetLink;
            if (link == null)
            {
                SheetBridgeLog.Write("Handler.HandleCreate", "no link supplied");
                Request.OnError?.Invoke("SheetBridge", "No link supplied for CreateLink.");
                return;
            }
            SheetBridgeLog.Write("Handler.HandleCreate",
                "starting — source=" + link.Source + " path=" + link.SourcePath
                + " kind=" + link.ViewKind + " mode=" + link.Mode);

            // Render and persist share one transaction, so a failure in either step rolls back
            // both.
            using (Transaction tx = new Transaction(doc, "SheetBridge — create view"))
            {
                tx.Start();
                try
                {
                    string error, warn;
                    // error describes a failure. warn is non-fatal and, when the call succeeds, is
                    // appended to the status text.
                    bool ok = ImportEngine.CreateAndRender(doc, link, out error, out warn);
                    if (!ok)
                    {
                        SheetBridgeLog.Write("Handler.HandleCreate", "ImportEngine FAIL: " + error);
                        tx.RollBack();
                        Request.OnError?.Invoke("SheetBridge", error ?? "Create failed.");
                        return;
                    }

                    // This runs inside the same transaction as the render, so a false result also
                    // discards the newly created view.
                    if (!LinkStorage.Upsert(doc, link))
                    {
                        SheetBridgeLog.Write("Handler.HandleCreate", "LinkStorage.Upsert FAILED — rolling back");
                        tx.RollBack();
                        Request.OnError?.Invoke("SheetBridge",
                            "The view was created but the link could not be saved into the project, " +
                            "so the change was rolled back. See sheetbridge.log for details.");
                        return;
                    }
                    tx.Commit();
                    SheetBridgeLog.Write("Handler.HandleCreate",
                        "committed view=" + link.ViewName + " viewId=" + link.ViewId);

                    Request.OnLinkCommitted?.Invoke(link);
                    // Example: with ViewName "Doors" and warn "2 rows skipped", the status reads
                    // "Added: Doors — 2 rows skipped"; a null or empty warn gives "Added: Doors".
                    Request.OnStatus?.Invoke(string.IsNullOrEmpty(warn)
                        ? "Added: " + link.ViewName
                        : "Added: " + link.ViewName + " — " + warn);
                }
                catch (Exception ex)
                {
                    SheetBridgeLog.Exception("Handler.HandleCreate", ex);
                    if (tx.HasStarted()) { try { tx.RollBack(); } catch { } }
                    Request.OnError?.Invoke("SheetBridge", ex.Message);
                }
            }
        }

        private void HandleUpdate(Document doc)
        {
            BridgeLink link = Request.TargetLink;
            if (link == null) { Request.OnError?.Invoke("SheetBridge", "No link supplied for UpdateLink."); return; }

            // Export-mode links are re-exported to their file instead of re-rendered. This branch
            // always returns before the view-update transaction below.
            if (link.Mode == BridgeMode.Export)
            {
                string error;
                bool ok = ScheduleExportService.Export(doc, link, out error);
                if (!ok) { Request.OnError?.Invoke("SheetBridge", error ?? "Export failed."); return; }

                // Refresh the stored row so the worksheet can show when the file was last written.
                using (Transaction tx = new Transaction(doc, "SheetBridge — record export"))
                {
                    tx.Start();
                    try
                    {
                        // This follows the same persist-after-export pattern as
                        // HandleExportSchedule: a failed row save does not undo the file write.
                        if (!LinkStorage.Upsert(doc, link))
                        {
                            SheetBridgeLog.Write("Handler.HandleUpdate.Export", "LinkStorage.Upsert FAILED");
                            tx.RollBack();
                            Request.OnError?.Invoke("SheetBridge",
                                "The Excel file was written, but the link could not be saved into the project. See sheetbridge.log for details.");
                            return;
                        }
                        tx.Commit();
                        Request.OnLinkCommitted?.Invoke(link);
                        Request.OnStatus?.Invoke("Exported: " + link.ViewName);
                    }
                    catch (Exception ex)
                    {
                        if (tx.HasStarted()) { try { tx.RollBack(); } catch { } }
                        Request.OnError?.Invoke("SheetBridge", ex.Message);
                    }
                }
                return;
            }

            // For non-export links, the re-render and the persist share one transaction, so a
            // failed Upsert also discards the re-render.
            using (Transaction tx = new Transaction(doc, "SheetBridge — update view"))
            {
                tx.Start();
                try
                {
                    string error;
                    bool ok = ImportEngine.UpdateRender(doc, link, out error);
                    if (!ok) { tx.RollBack(); Request.OnError?.Invoke("SheetBridge", error ?? "Update failed."); return; }

                    if (!LinkStorage.Upsert(doc, link))
                    {
                        SheetBridgeLog.Write("Handler.HandleUpdate", "LinkStorage.Upsert FAILED — rolling back");
                        tx.RollBack();
                        Request.OnError?.Invoke("SheetBridge",
                            "The view was re-rendered but the link could not be saved, so the " +
                            "change was rolled back. See sheetbridge.log for details.");
                        return;
                    }
                    tx.Commit();

                    Request.OnLinkCommitted?.Invoke(link);
                    Request.OnStatus?.Invoke("Updated: " + link.ViewName);
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted()) { try { tx.RollBack(); } catch { } }
                    Request.OnError?.Invoke("SheetBridge", ex.Message);
                }
            }
        }

        private void HandleDelete(Document doc)
        {
            // Deletion is keyed by id, and the stored link is looked up fresh from LinkStorage
            // rather than taken from the request.
            string id = Request.TargetLinkId;
            if (string.IsNullOrEmpty(id)) { Request.OnError?.Invoke("SheetBridge", "No link id supplied for DeleteLink."); return; }

            BridgeLink link = LinkStorage.LoadAll(doc).FirstOrDefault(l => l.Id == id);
            // An unknown id still invokes OnLinkDeleted, so the caller can drop its row. Nothing
            // in the model changes and no status is sent.
            if (link == null)
            {
                // Already gone — just clean up the caller.
                Request.OnLinkDeleted?.Invoke(id);
                return;
            }

            using (Transaction tx = new Transaction(doc, "SheetBridge — delete view"))
            {
                tx.Start();
                try
                {
                    // Remove the rendered view if one exists.
                    ElementId viewId = IdUtil.FromLong(link.ViewId);
                    // A null or invalid id, or one that no longer resolves to an element, is
                    // skipped, and a failing Delete is swallowed. Either way the stored row is
                    // still removed below.
                    if (viewId != null && viewId != ElementId.InvalidElementId)
                    {
                        Element v = doc.GetElement(viewId);
                        if (v != null) { try { doc.Delete(v.Id); } catch { /* may already be gone */ } }
                    }
                    LinkStorage.Remove(doc, id);
                    tx.Commit();

                    // Cache and snapshot cleanup runs only after Commit, so a rolled-back delete
                    // keeps both.
                    DocumentRasterCache.ClearLinkCache(id);
                    SnapshotService.ClearLink(id);
                    Request.OnLinkDeleted?.Invoke(id);
                    Request.OnStatus?.Invoke("Deleted: " + link.ViewName);
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted()) { try { tx.RollBack(); } catch { } }
                    Request.OnError?.Invoke("SheetBridge", ex.Message);
                }
            }
        }

        private void HandleDeleteMany(Document doc)
        {
            // A null or empty id list returns without invoking any callback.
            if (Request.TargetLinkIds == null || Request.TargetLinkIds.Count == 0) return;
            // Stored links are loaded once, and each requested id is matched against this list.
            IList<BridgeLink> all = LinkStorage.LoadAll(doc);
            int removed = 0, failed = 0;
            // All deletions share one transaction, so an exception part-way through rolls back
            // every model change. Cache clears, snapshot clears and OnLinkDeleted calls already
            // made for earlier ids stay done.
            using (Transaction tx = new Transaction(doc, "SheetBridge — delete views"))
            {
                tx.Start();
                try
                {
                    foreach (string id in Request.TargetLinkIds)
                    {
                        BridgeLink link = all.FirstOrDefault(l => l.Id == id);
                        // An id with no stored link is reported to the caller as deleted and
                        // counted in failed rather than removed. The status line reports only
                        // removed.
                        if (link == null) { Request.OnLinkDeleted?.Invoke(id); failed++; continue; }

                        ElementId viewId = IdUtil.FromLong(link.ViewId);
                        if (viewId != null && viewId != ElementId.InvalidElementId)
                        {
                            Element v = doc.GetElement(viewId);
                            if (v != null) { try { doc.Delete(v.Id); } catch { /* already gone */ } }
                        }
                        LinkStorage.Remove(doc, id);

                        DocumentRasterCache.ClearLinkCache(id);
                        SnapshotService.ClearLink(id);
                        Request.OnLinkDeleted?.Invoke(id);
                        removed++;
                    }
                    tx.Commit();

                    Request.OnStatus?.Invoke($"Removed {removed} row(s).");
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted()) { try { tx.RollBack(); } catch { } }
                    Request.OnError?.Invoke("SheetBridge", ex.Message);
                }
            }
        }

        private void HandleUpdateMany(Document doc)
        {
            if (Request.TargetLinkIds == null || Request.TargetLinkIds.Count == 0) return;

            IList<BridgeLink> all = LinkStorage.LoadAll(doc);
            int ok = 0, failed = 0;

            // Ids with no stored link are dropped here without being counted. A duplicated id
            // yields the same link instance twice.
            List<BridgeLink> targets = Request.TargetLinkIds
                .Select(id => all.FirstOrDefault(l => l.Id == id))
                .Where(l => l != null)
                .ToList();
            // Targets are split by Mode: Export links write files, and all other links re-render
            // views.
            List<BridgeLink> exportLinks = targets.Where(l => l.Mode == BridgeMode.Export).ToList();
            List<BridgeLink> viewLinks = targets.Where(l => l.Mode != BridgeMode.Export).ToList();

            // Phase 1: export schedules outside any Revit transaction.
            List<BridgeLink> exportedOk = new List<BridgeLink>(exportLinks.Count);
            // Phase 1 runs with no transaction open. Each successful export counts toward ok
            // straight away, and failed exports are left out of the persistence step.
            foreach (BridgeLink l in exportLinks)
            {
                string scheduleError;
                if (ScheduleExportService.Export(doc, l, out scheduleError)) { exportedOk.Add(l); ok++; }
                else { failed++; }
            }

            // Phase 2: view renders stay in one transaction. Export links join afterwards solely
            // to persist their refreshed row, which is suppressed when the file was not written.
            if (exportedOk.Count > 0 || viewLinks.Count > 0)
            {
                // Collects every link whose row was saved, whether view or export, so
                // OnLinkCommitted fires only after the transaction commits.
                List<BridgeLink> exportCommitted = new List<BridgeLink>();
                using (Transaction tx = new Transaction(doc, "SheetBridge — update views"))
                {
                    tx.Start();
                    try
                    {
                        foreach (BridgeLink link in viewLinks)
                        {
                            string error;
                            bool single = ImportEngine.UpdateRender(doc, link, out error);
                            // A view link counts as ok only when both the render and the Upsert
                            // succeed.
                            if (single && LinkStorage.Upsert(doc, link)) { ok++; exportCommitted.Add(link); }
                            else { failed++; }
                        }
                        foreach (BridgeLink link in exportedOk)
                        {
                            if (LinkStorage.Upsert(doc, link))
                                exportCommitted.Add(link);
                            else
                            {
                                // Reverses the ok counted in phase 1. Example: if two export links
                                // give one success and one failure, then ok=1 and failed=1; if the
                                // exported one then fails Upsert, ok=0 and failed=2.
                                ok--;
                                failed++;
                            }
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // An exception rolls back every render and row in this batch and returns
                        // without OnLinkCommitted or a status. Files written in phase 1 stay
                        // written.
                        if (tx.HasStarted()) { try { tx.RollBack(); } catch { } }
                        Request.OnError?.Invoke("SheetBridge", ex.Message);
                        return;
                    }
                }

                foreach (BridgeLink l in exportCommitted) Request.OnLinkCommitted?.Invoke(l);
                // Example: with three view targets found and one render failing, the status reads
                // "Updated 2, failed 1."
                Request.OnStatus?.Invoke($"Updated {ok}, failed {failed}.");
            }
        }
    }
}

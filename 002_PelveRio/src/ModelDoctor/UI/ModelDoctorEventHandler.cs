/*
 * Queues one pending request at a time from a modeless window and runs it later on the Revit
 * thread when Execute is called. Each Request method takes the lock, answers any still-pending
 * callback with an empty result, then overwrites the shared request fields. Execute copies those
 * fields under the same lock, marks the slot empty, and does the model work outside the lock.
 * Results go back to the UI thread through Post, which queues the callback on the caller's
 * Dispatcher. Fix requests apply the change and then rescan, and element and fix requests check
 * the document's project key first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;
using PelveRio.ModelDoctor.Fixes;
using PelveRio.ModelDoctor.History;
using PelveRio.ModelDoctor.Warnings;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Message bridge between the modeless window and the Revit API. IsolateElementsTemporary,
    /// SetElementIds and the Model Doctor scan must run inside IExternalEventHandler.Execute, never
    /// on the window's UI thread. The UI queues a request here and raises this event; Execute builds
    /// the ScanContext, does the Revit work, then marshals the result back via the UI Dispatcher.
    /// </summary>
    public sealed class ModelDoctorEventHandler : IExternalEventHandler
    {
        // Both values are read inside Execute(), when the request actually runs. When
        // ExpectedProjectKey is set, element requests and fixes only run if the active
        // document's project key matches it.
        public volatile nint OwnerHwnd = IntPtr.Zero;
        public volatile string ExpectedProjectKey;

        /// <summary>
        /// Guards every request field below, so a Request call and the snapshot in Execute never
        /// see a half-written request.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// The request that runs on the next Execute; None means nothing is queued or the last
        /// request already ran.
        /// </summary>
        private MdRequestKind _kind;
        /// <summary>
        /// Shared by Select and Isolate; other request kinds leave whatever list was stored last.
        /// </summary>
        private List<long> _ids;
        // Per-request result callbacks. A new request replaces an older pending one;
        // ReleasePending answers the replaced callback with an empty result.
        private Dispatcher _uiDispatcher;
        private Action<ScanResult> _onRescan;
        /// <summary>
        /// Only read for Rescan, and reset to false each time Execute takes its snapshot, so a
        /// later full rescan does not inherit quick mode.
        /// </summary>
        private bool _quickScan;
        /// <summary>
        /// Shared by Fix and PreviewFix, so a preview request replaces a queued fix and the
        /// reverse.
        /// </summary>
        private IFixAction _fix;
        private Action<FixOutcome> _onFix;
        private Action<WarningAnalysis> _onAnalyze;
        /// <summary>
        /// Shared by ApplyWarningFixes and ApplyFixAll.
        /// </summary>
        private List<string> _warningKeys;
        private Diagnostic _previewDiag;
        private Action<FixPreview> _onPreview;

        // Answers the pending callback of the kind that might still be in flight when a new
        // request clobbers this handler's fields.
        private void ReleasePending()
        {
            // Callers hold _lock. The callbacks are copied before the fields are nulled so the
            // replaced one can still be answered. _kind is not cleared here because every caller
            // sets it straight afterwards.
            Dispatcher disp = _uiDispatcher;
            Action<ScanResult> onScan = _onRescan;
            Action<FixOutcome> onFix = _onFix;
            Action<WarningAnalysis> onAnalyze = _onAnalyze;
            Action<FixPreview> onPreview = _onPreview;
            _onRescan = null; _onFix = null; _onAnalyze = null; _onPreview = null;
            // After Execute has run, _kind is None, so an already answered callback is not
            // answered a second time. Element-only kinds such as Select or Isolate have no
            // callback and fall through the switch.
            if (_kind == MdRequestKind.None || disp == null) return;
            switch (_kind)
            {
                // A null ScanResult tells the waiting caller its scan was replaced and will not
                // run.
                case MdRequestKind.Rescan:          Post(disp, onScan, (ScanResult)null); break;
                case MdRequestKind.Fix:
                case MdRequestKind.ApplyWarningFixes:
                case MdRequestKind.ApplyFixAll:     Post(disp, onFix, (FixOutcome)null); break;
                case MdRequestKind.AnalyzeWarnings:
                case MdRequestKind.AnalyzeFixAll:   Post(disp, onAnalyze, (WarningAnalysis)null); break;
                case MdRequestKind.PreviewFix:      Post(disp, onPreview, (FixPreview)null); break;
            }
        }

        /// <summary>
        /// quick is stored for the next Execute and passed on as the scan's quick flag and its
        /// progress title.
        /// </summary>
        public void RequestRescan(Dispatcher dispatcher, Action<ScanResult> onDone, bool quick = false)
        {
            lock (_lock)
            {
                ReleasePending();
                _kind = MdRequestKind.Rescan; _uiDispatcher = dispatcher; _onRescan = onDone; _quickScan = quick;
            }
        }

        /// <summary>
        /// These three requests need no callback. The dispatcher from an earlier request may stay
        /// stored, but ReleasePending has already nulled every callback, so nothing is posted for
        /// them.
        /// </summary>
        public void RequestSelect(List<long> ids) { lock (_lock) { ReleasePending(); _kind = MdRequestKind.Select; _ids = ids; } }
        public void RequestIsolate(List<long> ids) { lock (_lock) { ReleasePending(); _kind = MdRequestKind.Isolate; _ids = ids; } }
        public void RequestResetIsolate() { lock (_lock) { ReleasePending(); _kind = MdRequestKind.ResetIsolate; } }

        public void RequestFix(IFixAction fix, Dispatcher dispatcher, Action<FixOutcome> onDone)
        {
            // The fix object is kept until the next request or ReleaseCallbacks replaces it, even
            // after it has run.
            lock (_lock) { ReleasePending(); _kind = MdRequestKind.Fix; _fix = fix; _uiDispatcher = dispatcher; _onFix = onDone; }
        }

        public void RequestPreviewFix(IFixAction fix, Diagnostic diag, Dispatcher dispatcher, Action<FixPreview> onDone)
        {
            lock (_lock)
            {
                ReleasePending();
                // diag is only used to build the preview. A later Fix request does not read it.
                _kind = MdRequestKind.PreviewFix; _fix = fix; _previewDiag = diag; _uiDispatcher = dispatcher; _onPreview = onDone;
            }
        }

        /// <summary>
        /// These two only open other windows on the Revit thread and return nothing to the caller.
        /// </summary>
        public void RequestOpenAudit() { lock (_lock) { ReleasePending(); _kind = MdRequestKind.OpenAudit; } }
        public void RequestOpenDuplicateManager() { lock (_lock) { ReleasePending(); _kind = MdRequestKind.OpenDuplicateManager; } }

        public void RequestAnalyzeWarnings(Dispatcher dispatcher, Action<WarningAnalysis> onDone)
        {
            lock (_lock) { ReleasePending(); _kind = MdRequestKind.AnalyzeWarnings; _uiDispatcher = dispatcher; _onAnalyze = onDone; }
        }

        public void RequestApplyWarningFixes(List<string> keys, Dispatcher dispatcher, Action<FixOutcome> onDone)
        {
            // keys picks which analysed warning groups WarningFixEngine.Apply works on. The list
            // is stored as given, not copied.
            lock (_lock) { ReleasePending(); _kind = MdRequestKind.ApplyWarningFixes; _warningKeys = keys; _uiDispatcher = dispatcher; _onFix = onDone; }
        }

        public void RequestAnalyzeFixAll(Dispatcher dispatcher, Action<WarningAnalysis> onDone)
        {
            lock (_lock) { ReleasePending(); _kind = MdRequestKind.AnalyzeFixAll; _uiDispatcher = dispatcher; _onAnalyze = onDone; }
        }

        public void RequestApplyFixAll(List<string> keys, Dispatcher dispatcher, Action<FixOutcome> onDone)
        {
            // Runs like ApplyWarningFixes, but the keys go to FixAllEngine.Apply instead.
            lock (_lock) { ReleasePending(); _kind = MdRequestKind.ApplyFixAll; _warningKeys = keys; _uiDispatcher = dispatcher; _onFix = onDone; }
        }

        /// <summary>
        /// Drops every stored callback and reference so a new Execute can never fire into a window,
        /// context or element list the UI has finished with.
        /// </summary>
        public void ReleaseCallbacks()
        {
            lock (_lock)
            {
                // Unlike ReleasePending, this does not answer any pending callback; the pending
                // request is dropped without an answer.
                _kind = MdRequestKind.None;
                _uiDispatcher = null; _onRescan = null; _onFix = null; _onAnalyze = null; _onPreview = null;
                _fix = null; _ids = null; _warningKeys = null; _previewDiag = null;
            }
        }

        /// <summary>
        /// Returns a fixed display name for this external event.
        /// </summary>
        public string GetName() { return "VELMETIX Model Doctor"; }

        public void Execute(UIApplication app)
        {
            MdRequestKind kind;
            List<long> ids;
            Dispatcher uiDispatcher;
            Action<ScanResult> onRescan;
            IFixAction fix;
            Action<FixOutcome> onFix;
            Action<WarningAnalysis> onAnalyze;
            List<string> warningKeys;
            Diagnostic previewDiag;
            Action<FixPreview> onPreview;
            bool quickScan;
            // Everything is copied under the lock so a Request made while this Execute is running
            // cannot change the request that is running now; the new request waits for the next
            // Execute.
            lock (_lock)
            {
                kind = _kind;
                ids = _ids;
                uiDispatcher = _uiDispatcher;
                onRescan = _onRescan;
                fix = _fix;
                onFix = _onFix;
                onAnalyze = _onAnalyze;
                warningKeys = _warningKeys;
                previewDiag = _previewDiag;
                onPreview = _onPreview;
                quickScan = _quickScan;
                _quickScan = false;
                _kind = MdRequestKind.None; // executed once; clear so a stale kind can't re-run
            }

            try
            {
                UIDocument uidoc = app?.ActiveUIDocument;
                Document doc = uidoc?.Document;
                // The progress windows are owned by the tool window when its handle is set,
                // otherwise by Revit's main window, otherwise by no window.
                nint owner = OwnerHwnd != IntPtr.Zero ? OwnerHwnd : (app?.MainWindowHandle ?? IntPtr.Zero);
                string currentKey = ModelDoctorHistory.ProjectKeyFor(doc);
                // An empty expected key lets every document pass. The comparison ignores case, so
                // an expected key "ABC" matches a current key "abc".
                bool keyOk = string.IsNullOrEmpty(ExpectedProjectKey) || string.Equals(ExpectedProjectKey, currentKey, StringComparison.OrdinalIgnoreCase);
                switch (kind)
                {
                    case MdRequestKind.Rescan:
                        // With no open document the caller still gets an answer: a null result
                        // instead of a scan.
                        Post(uiDispatcher, onRescan, doc != null ? MdScanProgress.Run(BuildCtx(uidoc, doc), owner, quickScan ? "Quick scan" : "Scanning model", quick: quickScan) : null);
                        break;
                    case MdRequestKind.Select:
                        // A failed key check does nothing, so ids from one project's scan are
                        // never applied to another open project.
                        if (doc != null && keyOk) SelectIds(uidoc, doc, ids);
                        break;
                    case MdRequestKind.Isolate:
                        if (doc != null && keyOk) IsolateIds(uidoc, doc, ids);
                        break;
                    case MdRequestKind.ResetIsolate:
                        // Not limited by the project key, since clearing a temporary isolate in
                        // any view does no harm to element ids.
                        if (doc != null) ResetIsolate(doc);
                        break;
                    case MdRequestKind.PreviewFix:
                        // When the document, fix or key check fails, the preview callback still
                        // gets null, so the window is not left waiting.
                        Post(uiDispatcher, onPreview, (doc != null && fix != null && keyOk) ? BuildPreview(uidoc, doc, fix, previewDiag, owner) : null);
                        break;
                    case MdRequestKind.Fix:
                        Post(uiDispatcher, onFix, (doc != null && fix != null && keyOk) ? RunFix(uidoc, doc, fix, owner) : null);
                        break;
                    case MdRequestKind.OpenAudit:
                        if (doc != null)
                        {
                            // Launch errors are swallowed so a failed open cannot reach the catch
                            // below, which only answers callback-based kinds.
                            try { DataBuild.DataBuildCommand.ShowAtAudit(app); } catch { }
                        }
                        break;
                    case MdRequestKind.OpenDuplicateManager:
                        if (doc != null)
                        {
                            try { DuplicateManagerWindow.Launch(app, owner); } catch { }
                        }
                        break;
                    case MdRequestKind.AnalyzeWarnings:
                        // This kind answers with an empty WarningAnalysis rather than null when no
                        // document is open, matching the catch path below.
                        Post(uiDispatcher, onAnalyze, doc != null ? AnalyzeWarningsWithProgress(doc, owner) : new WarningAnalysis());
                        break;
                    case MdRequestKind.ApplyWarningFixes:
                        Post(uiDispatcher, onFix, (doc != null && keyOk) ? RunWarningFixes(uidoc, doc, warningKeys, owner) : null);
                        break;
                    case MdRequestKind.AnalyzeFixAll:
                        // Analysis for Fix All does not check the project key; only applying its
                        // fixes does.
                        Post(uiDispatcher, onAnalyze, doc != null ? FixAllEngine.Analyze(doc, uidoc, owner) : new WarningAnalysis());
                        break;
                    case MdRequestKind.ApplyFixAll:
                        Post(uiDispatcher, onFix, (doc != null && keyOk) ? RunFixAll(uidoc, doc, warningKeys, owner) : null);
                        break;
                }
            }
            catch
            {
                // Route an empty result back exactly once, to the stashed callback of whichever kind
                // was running, so no caller is left waiting when its request threw.
                try
                {
                    // kind is the snapshot, so this answers the request that threw, not one queued
                    // while it was running.
                    switch (kind)
                    {
                        case MdRequestKind.Rescan: Post(uiDispatcher, onRescan, (ScanResult)null); break;
                        case MdRequestKind.Fix:
                        case MdRequestKind.ApplyWarningFixes:
                        case MdRequestKind.ApplyFixAll: Post(uiDispatcher, onFix, (FixOutcome)null); break;
                        case MdRequestKind.AnalyzeWarnings:
                        case MdRequestKind.AnalyzeFixAll: Post(uiDispatcher, onAnalyze, new WarningAnalysis()); break;
                        case MdRequestKind.PreviewFix: Post(uiDispatcher, onPreview, (FixPreview)null); break;
                    }
                }
                catch { }
            }
        }

        private static void Post<T>(Dispatcher disp, Action<T> cb, T arg)
        {
            // Kinds without a callback, or requests whose callbacks ReleaseCallbacks has cleared,
            // are skipped here without a post.
            if (cb != null && disp != null)
            {
                // BeginInvoke queues the callback on the UI thread and returns at once, so Revit's
                // thread never waits on the window. Errors while queueing, for example from a
                // dispatcher that is shutting down, are dropped.
                try { disp.BeginInvoke(cb, arg); } catch { }
            }
        }

        /// <summary>
        /// Builds the preview for a fix. A fix that supports a live probe is run on the Revit
        /// thread against the same context shape the apply path uses; when the probe yields
        /// nothing or throws, the fix's own preview is used instead.
        /// </summary>
        private static FixPreview BuildPreview(UIDocument uidoc, Document doc, IFixAction fix, Diagnostic diag, nint ownerHwnd)
        {
            // Fixes without the probe interface go straight to their own preview, with no progress
            // window.
            IFixPreviewProbe probe = fix as IFixPreviewProbe;
            if (probe == null)
            {
                try { return fix.BuildPreview(diag); } catch { return null; }
            }
            FixPreview preview = MdScanProgress.RunSteps(ownerHwnd, "Checking what will change",
                new[] { new MdProgressStep("__preview", "Working out the exact target set") },
                "steps",
                (win, token) =>
                {
                    if (win != null) win.BeginStep("__preview", "Reading the model...");
                    FixPreview p = null;
                    // A fresh whole-model context is built here, so the probe sees the same scope
                    // that RunFix later passes to Apply.
                    try { p = probe.BuildLivePreview(diag, BuildCtx(uidoc, doc)); } catch { }
                    // The step shows the affected count, for example "7 affected", or "failed"
                    // when the probe threw or returned null.
                    if (win != null) win.EndStep("__preview", p != null ? MdStepState.Done : MdStepState.Failed,
                        p != null ? p.AffectedCount + " affected" : "failed");
                    return p;
                });
            if (preview != null) return preview;
            // Reached when the probe returned null, so a fix that cannot probe live still gets its
            // own preview.
            try { return fix.BuildPreview(diag); } catch { return null; }
        }

        // Step key for the fix's own result in the shared progress panel.
        private const string FixStepKey = "__fix";

        /// <summary>
        /// Applies a fix through the shared progress panel so the rescan that follows it is
        /// visible instead of looking like a freeze. RunWorkThenScan keeps the panel open across
        /// both phases.
        /// </summary>
        private static FixOutcome RunFix(UIDocument uidoc, Document doc, IFixAction fix, nint ownerHwnd)
        {
            // The same context goes to fix.Apply and to the rescan that RunWorkThenScan does after
            // the work step.
            ScanContext ctx = BuildCtx(uidoc, doc);
            MdWorkScanResult<FixResult> run = MdScanProgress.RunWorkThenScan<FixResult>(
                ownerHwnd, "Applying fix",
                new[] { new MdProgressStep(FixStepKey, "Applying: " + fix.Title) },
                (win, token) =>
                {
                    if (win != null) win.BeginStep(FixStepKey, "Working on the model...");
                    FixResult fr;
                    try { fr = fix.Apply(ctx); }
                    catch (Exception ex)
                    {
                        // On an exception the step is closed here and PublishFix is skipped, so
                        // the step is never closed twice. The failed result carries the exception
                        // message.
                        if (win != null) win.EndStep(FixStepKey, MdStepState.Failed, "failed");
                        return new FixResult { Success = false, Message = "Fix failed: " + ex.Message };
                    }
                    PublishFix(win, fr);
                    try
                    {
                        // Only successful fixes are logged. A logging error is swallowed so it
                        // cannot turn a fix that worked into a failure.
                        if (fr != null && fr.Success) FixAuditLog.Append(doc.Title, fix.Title, fr.AffectedCount);
                    }
                    catch { }
                    return fr;
                }, ctx);
            // Result is the work step's FixResult; Rescan is the scan that RunWorkThenScan ran
            // after it.
            return new FixOutcome { Result = run.Work, Rescan = run.Rescan };
        }

        /// <summary>
        /// Same apply-then-rescan flow for Fix Warnings, limited to the warning keys the user
        /// selected.
        /// </summary>
        private static FixOutcome RunWarningFixes(UIDocument uidoc, Document doc, List<string> keys, nint ownerHwnd)
        {
            ScanContext ctx = BuildCtx(uidoc, doc);
            MdWorkScanResult<FixResult> run = MdScanProgress.RunWorkThenScan<FixResult>(
                ownerHwnd, "Fixing warnings",
                new[] { new MdProgressStep(FixStepKey, "Applying warning fixes") },
                (win, token) =>
                {
                    if (win != null) win.BeginStep(FixStepKey, "Resolving warnings...");
                    FixResult fr;
                    // keys come from the earlier AnalyzeWarnings answer; this path does not check
                    // them against the current warnings.
                    try { fr = WarningFixEngine.Apply(doc, keys); }
                    catch (Exception ex)
                    {
                        if (win != null) win.EndStep(FixStepKey, MdStepState.Failed, "failed");
                        return new FixResult { Success = false, Message = "Fix failed: " + ex.Message };
                    }
                    PublishFix(win, fr);
                    try
                    {
                        // Logged under a fixed title instead of a fix title, since one run can
                        // cover many warning types.
                        if (fr != null && fr.Success) FixAuditLog.Append(doc.Title, "Fix warnings", fr.AffectedCount);
                    }
                    catch { }
                    return fr;
                }, ctx);
            return new FixOutcome { Result = run.Work, Rescan = run.Rescan };
        }

        /// <summary>
        /// Fix All: runs inside Execute on the Revit thread, uses MdScanProgress's step-capable
        /// progress dialog, and stamps the fix audit log.
        /// </summary>
        private static FixOutcome RunFixAll(UIDocument uidoc, Document doc, List<string> keys, nint ownerHwnd)
        {
            ScanContext ctx = BuildCtx(uidoc, doc);
            MdWorkScanResult<FixResult> run = MdScanProgress.RunWorkThenScan<FixResult>(
                ownerHwnd, "Applying fixes",
                new[] { new MdProgressStep(FixStepKey, "Applying selected fixes") },
                (win, token) =>
                {
                    if (win != null) win.BeginStep(FixStepKey, "Running the fix batch...");
                    FixResult fr;
                    // Unlike the other two fix paths, the engine also gets the progress window, so
                    // it can report progress of its own during the batch.
                    try { fr = FixAllEngine.Apply(doc, keys, uidoc, win); }
                    catch (Exception ex)
                    {
                        if (win != null) win.EndStep(FixStepKey, MdStepState.Failed, "failed");
                        return new FixResult { Success = false, Message = "Fix all failed: " + ex.Message };
                    }
                    PublishFix(win, fr);
                    try
                    {
                        // Logged under a fixed title, with the affected count the engine reports.
                        if (fr != null && fr.Success) FixAuditLog.Append(doc.Title, "Fix all safe", fr.AffectedCount);
                    }
                    catch { }
                    return fr;
                }, ctx);
            return new FixOutcome { Result = run.Work, Rescan = run.Rescan };
        }

        /// <summary>
        /// Runs the warning analysis pass on the Revit thread inside a modal progress window that
        /// reports per-warning progress and can be cancelled; a cancelled pass is shown as skipped.
        /// </summary>
        private static WarningAnalysis AnalyzeWarningsWithProgress(Document doc, nint ownerHwnd)
        {
            return MdScanProgress.RunSteps(ownerHwnd, "Checking warnings",
                new[] { new MdProgressStep("__warn", "Matching warnings to fixes") },
                "steps",
                (win, token) =>
                {
                    if (win != null) win.BeginStep("__warn", "Reading model warnings...");
                    // The token comes from the progress window, so the user can cancel the
                    // analysis; a cancelled pass comes back with Cancelled set.
                    WarningAnalysis wa = WarningFixEngine.Analyze(doc,
                        (done, total) =>
                        {
                            // Each progress update is wrapped so a failed window update cannot
                            // stop the analysis, for example "Warning 40 of 120".
                            try { if (win != null) win.ReportItem("__warn", done, total, "Warning " + done + " of " + total); }
                            catch { }
                        }, token);
                    if (win != null)
                    {
                        // A cancelled pass is shown as skipped, not failed. Otherwise the step
                        // shows how many fixable types were found, counting 0 for a null result.
                        if (wa != null && wa.Cancelled) win.EndStep("__warn", MdStepState.Skipped, "cancelled");
                        else win.EndStep("__warn", MdStepState.Done, (wa != null ? wa.Options.Count : 0) + " fixable type(s)");
                    }
                    // A null result becomes an empty analysis, so the UI always gets an object
                    // from this path.
                    return wa ?? new WarningAnalysis();
                });
        }

        /// <summary>
        /// Surfaces a finished fix in the shared progress panel: done when nothing was skipped,
        /// a warning when some targets were skipped, failed when there is no result or the fix
        /// reported failure.
        /// </summary>
        private static void PublishFix(ScanProgressWindow win, FixResult fr)
        {
            if (win == null) return;
            // A null result and a reported failure both show "failed". The message is not shown in
            // the panel.
            if (fr == null) { win.EndStep(FixStepKey, MdStepState.Failed, "failed"); return; }
            if (!fr.Success) { win.EndStep(FixStepKey, MdStepState.Failed, "failed"); return; }
            // With AffectedCount 12 and SkippedCount 3 the detail reads "12 done, 3 skipped" and
            // the step state is Warning. With no skips it reads "12 done" and the state is Done.
            string detail = fr.AffectedCount + (fr.SkippedCount > 0 ? " done, " + fr.SkippedCount + " skipped" : " done");
            win.EndStep(FixStepKey, fr.SkippedCount > 0 ? MdStepState.Warning : MdStepState.Done, detail);
        }

        private static ScanContext BuildCtx(UIDocument uidoc, Document doc)
        {
            // Every context built here covers the whole model, whatever view is active. ActiveView
            // is read when the context is built, at Execute time.
            return new ScanContext
            {
                Doc = doc,
                UiDoc = uidoc,
                ActiveView = doc.ActiveView,
                Scope = ScanScope.WholeModel
            };
        }

        /// <summary>
        /// Translates diagnostic ids to element ids, skipping any that no longer exist. Stale ids
        /// are possible whenever the model changed between the scan and the click.
        /// </summary>
        private static List<ElementId> ToValidIds(Document doc, List<long> ids)
        {
            var result = new List<ElementId>();
            // A null list gives an empty result, which SelectIds and IsolateIds handle.
            if (ids == null) return result;
            foreach (long l in ids)
            {
                // Zero is skipped before conversion, since a diagnostic with no element uses it.
                if (l == 0) continue;
                ElementId id = IdUtil.FromLong(l);
                if (id == null || id == ElementId.InvalidElementId) continue;
                // Ids are kept in input order and duplicates are not removed. For [0, 123, 456]
                // with 456 deleted, the result is [123].
                try { if (doc.GetElement(id) != null) result.Add(id); } catch { }
            }
            return result;
        }

        private static void SelectIds(UIDocument uidoc, Document doc, List<long> ids)
        {
            var valid = ToValidIds(doc, ids);
            try
            {
                // Runs even when every id was stale, so the selection is then replaced by an empty
                // one.
                uidoc.Selection.SetElementIds(valid);
                uidoc.RefreshActiveView();
            }
            catch { }
        }

        private static void IsolateIds(UIDocument uidoc, Document doc, List<long> ids)
        {
            var valid = ToValidIds(doc, ids);
            // With no live ids, nothing is isolated and the current selection is left unchanged.
            if (valid.Count == 0) return;
            View view = doc.ActiveView;
            if (view == null) return;
            try
            {
                // Changing the temporary isolate needs an open transaction. Any error is swallowed
                // by the outer catch, so a failed isolate leaves the view unchanged and sets no
                // selection.
                using (Transaction tx = new Transaction(doc, "Model Doctor - Isolate"))
                {
                    tx.Start();
                    view.IsolateElementsTemporary(valid);
                    tx.Commit();
                }
                // Selection is set only after the commit, so the isolated elements also end up
                // selected.
                uidoc.Selection.SetElementIds(valid);
                uidoc.RefreshActiveView();
            }
            catch { }
        }

        private static void ResetIsolate(Document doc)
        {
            // Works on whatever view is active now, which may differ from the view that was
            // isolated.
            View view = doc?.ActiveView;
            if (view == null) return;
            try
            {
                using (Transaction tx = new Transaction(doc, "Model Doctor - Reset Isolate"))
                {
                    tx.Start();
                    // Only the temporary hide/isolate mode is turned off; other temporary view
                    // modes stay as they are.
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    tx.Commit();
                }
            }
            catch { }
        }
    }
}

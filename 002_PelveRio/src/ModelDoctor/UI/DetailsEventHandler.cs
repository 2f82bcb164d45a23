using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.Details;
using PelveRio.ModelDoctor.Fixes;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PelveRio.ModelDoctor.UI
{
    // Drives every Details action on Revit's API thread. All request state - request kind, check, ids and
    // callbacks - crosses the event boundary under one lock.
    public sealed class DetailsEventHandler : IExternalEventHandler
    {
        // The owning panel's HWND, captured on its dispatcher thread. Falls back to MainWindowHandle when unset.
        public volatile nint OwnerHwnd = IntPtr.Zero;
        private readonly object _lock = new object();
        private DtRequestKind _kind;
        private string _checkId, _actionKey;
        private List<long> _ids;
        private List<string> _names;
        private System.Windows.Threading.Dispatcher _disp;
        private Action<DetailTable> _onLoaded;
        private Action<DetailActionOutcome> _onActed;

        private const string StepLoad = "dt_load";
        private const string StepAct = "dt_act";

        // Only one kind can be pending at a time. If a second request arrives before the first was drained,
        // the first's callbacks would be overwritten while its Raise() is still considered live, which can
        // leave a busy panel with no callback to clear it (the panel hangs on "Working…" forever). Settle the
        // abandoned panel with a failure result before taking the new request. Called with _lock held.
        private void ReleasePending()
        {
            var d = _disp; var ol = _onLoaded; var oa = _onActed;
            _onLoaded = null; _onActed = null;
            // Callbacks are cleared even when nothing is posted, so a stale callback can never be
            // invoked later.
            if (_kind == DtRequestKind.None || d == null) return;
            if (_kind == DtRequestKind.Load) Post(d, ol, null);
            else if (_kind == DtRequestKind.Action) Post(d, oa, null);
        }

        public void RequestLoad(string checkId, System.Windows.Threading.Dispatcher disp, Action<DetailTable> onDone)
        {
            lock (_lock)
            {
                // Every Request method replaces the pending request: only the latest one is
                // executed.
                ReleasePending();
                _kind = DtRequestKind.Load; _checkId = checkId; _disp = disp; _onLoaded = onDone;
            }
        }

        public void RequestAction(string checkId, string actionKey, List<long> ids, List<string> names,
                                  System.Windows.Threading.Dispatcher disp, Action<DetailActionOutcome> onDone)
        {
            lock (_lock)
            {
                ReleasePending();
                _kind = DtRequestKind.Action; _checkId = checkId; _actionKey = actionKey;
                _ids = ids; _names = names; _disp = disp; _onActed = onDone;
            }
        }

        public void RequestSelect(List<long> ids)
        {
            // Select, Isolate and Zoom keep the caller's list without copying, so it must not be
            // changed until Execute runs.
            lock (_lock) { ReleasePending(); _kind = DtRequestKind.Select; _ids = ids; }
        }
        public void RequestIsolate(List<long> ids)
        {
            lock (_lock) { ReleasePending(); _kind = DtRequestKind.Isolate; _ids = ids; }
        }
        public void RequestZoom(List<long> ids)
        {
            lock (_lock) { ReleasePending(); _kind = DtRequestKind.Zoom; _ids = ids; }
        }
        public void RequestResetIsolate()
        {
            lock (_lock) { ReleasePending(); _kind = DtRequestKind.ResetIsolate; }
        }
        public void RequestNativePurge()
        {
            lock (_lock) { ReleasePending(); _kind = DtRequestKind.NativePurge; }
        }

        // Called from Window.Unloaded. Drops any pending request together with its callbacks so a result can
        // never marshal into a dead dispatcher.
        public void ReleaseCallbacks()
        {
            lock (_lock)
            {
                _kind = DtRequestKind.None;
                _disp = null; _onLoaded = null; _onActed = null;
                _ids = null; _names = null; _checkId = null; _actionKey = null;
            }
        }

        public string GetName() { return "VELMETIX Model Doctor Details"; }

        public void Execute(UIApplication app)
        {
            DtRequestKind kind; string checkId, actionKey;
            List<long> ids; List<string> names;
            System.Windows.Threading.Dispatcher disp;
            Action<DetailTable> onLoaded; Action<DetailActionOutcome> onActed;
            lock (_lock)
            {
                // State is snapshotted and kind reset under the lock, so the Revit work below runs
                // unlocked and a request arriving meanwhile is kept for the next Execute rather
                // than lost.
                kind = _kind; checkId = _checkId; actionKey = _actionKey; ids = _ids; names = _names;
                disp = _disp; onLoaded = _onLoaded; onActed = _onActed;
                _kind = DtRequestKind.None;
            }
            try
            {
                UIDocument uidoc = app != null ? app.ActiveUIDocument : null;
                Autodesk.Revit.DB.Document doc = uidoc != null ? uidoc.Document : null;
                // The panel's own window is preferred as progress-window owner; the Revit main
                // window is the fallback.
                nint hwnd = OwnerHwnd != IntPtr.Zero ? OwnerHwnd : (app != null ? app.MainWindowHandle : IntPtr.Zero);
                switch (kind)
                {
                    case DtRequestKind.Load:
                        // With no open document the callback still fires with null so the panel
                        // leaves its busy state.
                        Post(disp, onLoaded, doc != null ? LoadWithProgress(uidoc, doc, checkId, hwnd) : null);
                        break;
                    case DtRequestKind.Action:
                        Post(disp, onActed, doc != null ? ActWithProgress(uidoc, doc, checkId, actionKey, ids, names, hwnd) : null);
                        break;
                    case DtRequestKind.Select:
                        if (doc != null) RevitSelectionUtil.Select(uidoc, doc, ids);
                        break;
                    case DtRequestKind.Isolate:
                        if (doc != null) RevitSelectionUtil.Isolate(uidoc, doc, ids);
                        break;
                    case DtRequestKind.Zoom:
                        if (doc != null) Zoom(uidoc, doc, ids);
                        break;
                    case DtRequestKind.ResetIsolate:
                        if (doc != null) RevitSelectionUtil.ResetIsolate(doc);
                        break;
                    case DtRequestKind.NativePurge:
                        if (app != null)
                        {
                            var cmd = RevitCommandId.LookupPostableCommandId(PostableCommand.PurgeUnused);
                            // Purge is posted, not run: Revit runs its own command after this
                            // handler returns, and only when posting is allowed.
                            if (cmd != null && app.CanPostCommand(cmd)) app.PostCommand(cmd);   // Revit's own Purge Unused
                        }
                        break;
                }
            }
            catch
            {
                // A failing request must still settle its panel, or it would sit on "Working…" until closed.
                try
                {
                    if (kind == DtRequestKind.Load) Post(disp, onLoaded, null);
                    else if (kind == DtRequestKind.Action) Post(disp, onActed, null);
                }
                catch { }
            }
        }

        // Runs the provider's Build inside a single-step progress window. The provider emits a
        // Progress(done, total) for the row loop; we surface it as the step's detail text.
        private static DetailTable LoadWithProgress(UIDocument uidoc, Autodesk.Revit.DB.Document doc, string checkId, nint hwnd)
        {
            var provider = DetailRegistry.For(checkId);
            if (provider == null) return null;
            return ModelDoctor.UI.MdScanProgress.RunSteps(hwnd, "Loading details",
                new[] { new MdProgressStep(StepLoad, "Reading the model") }, "steps",
                (win, token) =>
                {
                    if (win != null) win.BeginStep(StepLoad, "Starting...");
                    var ctx = new DetailContext
                    {
                        Doc = doc, UiDoc = uidoc, ActiveView = SafeActiveView(doc), Token = token,
                        // Provider's per-row progress comes in as a (done, total) pair.
                        Progress = (done, total) => { try { if (win != null) win.ReportItem(StepLoad, done, total, done + " of " + total); } catch { } },
                    };
                    DetailTable t;
                    // Cancellation and errors come back as a table flagged Cancelled or carrying
                    // ErrorMessage, not as null, so the panel can show why.
                    try { t = provider.Build(ctx); }
                    catch (OperationCanceledException) { t = new DetailTable { CheckId = checkId, Cancelled = true }; }
                    catch (Exception ex) { t = new DetailTable { CheckId = checkId, ErrorMessage = ex.Message }; }
                    if (win != null)
                    {
                        // The order of checks decides the label: a cancelled table that also has
                        // an error shows as cancelled.
                        if (t == null) win.EndStep(StepLoad, MdStepState.Failed, "failed");
                        else if (t.Cancelled) win.EndStep(StepLoad, MdStepState.Skipped, "cancelled");
                        else if (t.HasError) win.EndStep(StepLoad, MdStepState.Failed, "error");
                        else if (!t.Supported) win.EndStep(StepLoad, MdStepState.Skipped, "n/a");
                        else win.EndStep(StepLoad, MdStepState.Done, t.Rows.Count + " rows");
                    }
                    return t;
                });
        }

        // Wraps the action + a follow-up Load in a progress window. Two steps: the action and the reload
        // (with per-row progress). Once the action returns, step 1 is stamped and step 2 lights up.
        private static DetailActionOutcome ActWithProgress(UIDocument uidoc, Autodesk.Revit.DB.Document doc, string checkId,
            string actionKey, List<long> ids, List<string> names, nint hwnd)
        {
            // A null provider still lets the action run; only the reload step is skipped and
            // Reloaded stays null.
            var provider = DetailRegistry.For(checkId);
            return ModelDoctor.UI.MdScanProgress.RunSteps(hwnd, "Applying to the checked rows",
                new[]
                {
                    new MdProgressStep(StepAct, "Applying"),
                    new MdProgressStep(StepLoad, "Refreshing the list"),
                }, "steps",
                (win, token) =>
                {
                    // Mark the outer step running BEFORE the engine runs, so the window is never empty.
                    if (win != null) win.BeginStep(StepAct, (ids != null ? ids.Count : 0) + " row(s)...");
                    DetailActionResult r;
                    try { r = DetailActionEngine.Apply(uidoc, doc, checkId, actionKey, ids, names); }
                    catch (Exception ex) { r = new DetailActionResult { Message = "Failed: " + ex.Message }; }
                    // A result with Success false, or an exception turned into a result, marks the
                    // step Failed but still goes on to reload.
                    if (win != null) win.EndStep(StepAct, r != null && r.Success ? MdStepState.Done : MdStepState.Failed,
                        r != null ? (r.Affected + " done") : "failed");

                    DetailTable re = null;
                    if (provider != null)
                    {
                        if (win != null) win.BeginStep(StepLoad, "Re-reading the model...");
                        var ctx = new DetailContext
                        {
                            Doc = doc, UiDoc = uidoc, ActiveView = SafeActiveView(doc), Token = System.Threading.CancellationToken.None,
                            Progress = (done, total) => { try { if (win != null) win.ReportItem(StepLoad, done, total, done + " of " + total); } catch { } },
                        };
                        // A failing reload is swallowed and the step is still marked Done with
                        // "-", so the action's outcome is never lost.
                        try { re = provider.Build(ctx); } catch { }
                        if (win != null) win.EndStep(StepLoad, MdStepState.Done, re != null ? (re.Rows.Count + " rows") : "-");
                    }
                    return new DetailActionOutcome { Result = r, Reloaded = re };
                });
        }

        private static Autodesk.Revit.DB.View SafeActiveView(Autodesk.Revit.DB.Document doc)
        { try { return doc.ActiveView; } catch { return null; } }

        // Select + frame the given element ids. Used by the popup's Zoom button. Filters out elements that
        // don't exist (deleted, link-borne) before handing the collection to Revit's ShowElements.
        private static void Zoom(UIDocument uidoc, Autodesk.Revit.DB.Document doc, List<long> ids)
        {
            if (uidoc == null || ids == null) return;
            var elems = new List<Autodesk.Revit.DB.ElementId>();
            foreach (var l in ids)
            {
                // Zero ids and ids that resolve to nothing are skipped, so ShowElements only gets
                // elements present in this document.
                if (l == 0L) continue;
                Autodesk.Revit.DB.ElementId e = global::PelveRio.Core.Utils.IdUtil.FromLong(l);
                if (e == null || e == Autodesk.Revit.DB.ElementId.InvalidElementId) continue;
                try { if (doc.GetElement(e) != null) elems.Add(e); } catch { }
            }
            // Nothing is selected or shown when no id survives, leaving the current selection
            // untouched.
            if (elems.Count == 0) return;
            try { uidoc.Selection.SetElementIds(elems); uidoc.ShowElements(elems); } catch { }
        }
        private static void Post<T>(System.Windows.Threading.Dispatcher disp, Action<T> cb, T arg)
        {
            // The callback is posted asynchronously to the panel's dispatcher; a missing callback
            // or dispatcher drops the result silently.
            if (cb != null && disp != null) { try { disp.BeginInvoke(cb, arg); } catch { } }
        }
    }

    public sealed class DetailActionOutcome
    {
        public DetailActionResult Result { get; set; }
        public DetailTable Reloaded { get; set; }
    }

    // Outcome of the duplicate-groups pass: a message plus the groups.
    public sealed class DupApplyResult
    {
        public string Message { get; set; }
        public System.Collections.Generic.List<PelveRio.ModelDoctor.Fixes.DupGroup> Groups { get; set; }
    }
}

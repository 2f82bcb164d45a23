/*
 * Carries Warning Explorer requests from the WPF window to Revit's API thread. Each Request method
 * records one pending request under a lock. Execute later takes and clears that request, then runs
 * the matching Revit work. Analyze and ApplyFixes results go back through the caller's Dispatcher
 * as asynchronous callbacks. Select, Isolate and ResetIsolate only act on the model and return
 * nothing. Analyze and apply work runs inside a progress window, and an apply always finishes with
 * a fresh warning read so the window can redraw.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.Fixes;
using PelveRio.ModelDoctor.Warnings;

namespace PelveRio.ModelDoctor.UI
{
    // Runs Warning Explorer Revit work on Revit's API thread.
    // Analyze - re-reads and groups warnings, sends the groups back to the WPF window.
    // Select  - selects the checked warnings' elements in the model.
    // Apply   - runs the checked fix recipes, then re-reads so the window shows the result.
    public sealed class WarningExplorerEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Only one request is held at a time. A second Request call before Execute runs overwrites
        /// the kind and its arguments, so the latest request wins. Fields a kind does not set keep
        /// their old values, but Execute only reads the ones for its kind.
        /// </summary>
        private WeRequestKind _kind = WeRequestKind.None;
        private List<long> _ids;
        private List<string> _keys;
        private Dispatcher _disp;
        private Action<List<WarningTypeGroup>> _onAnalyze;
        private Action<WeApplyResult> _onApplied;
        // Visible step keys.
        private const string StepGroup = "we_group";
        /// <summary>
        /// Step keys must match between the declared progress steps and the BeginStep, ReportItem
        /// and EndStep calls. StepGroup is reused by both the analyze and the apply windows.
        /// </summary>
        private const string StepApply = "we_apply";

        /// <summary>
        /// Set from the WPF side and read on the API thread, hence volatile. When it is zero,
        /// Execute falls back to Revit's main window handle as the progress window owner.
        /// </summary>
        public volatile System.IntPtr OwnerHwnd = System.IntPtr.Zero;
        private readonly object _lock = new object();


        public void RequestAnalyze(Dispatcher disp, Action<List<WarningTypeGroup>> onDone)
        {
            // The dispatcher and callback are stored together so the result can be posted back to
            // the thread that asked for it.
            lock (_lock) { _kind = WeRequestKind.Analyze; _disp = disp; _onAnalyze = onDone; }
        }

        public void RequestSelect(List<long> ids)
        {
            lock (_lock) { _kind = WeRequestKind.Select; _ids = ids; }
        }

        public void RequestIsolate(List<long> ids)
        {
            lock (_lock) { _kind = WeRequestKind.Isolate; _ids = ids; }
        }

        public void RequestResetIsolate()
        {
            lock (_lock) { _kind = WeRequestKind.ResetIsolate; }
        }

        public void RequestApplyFixes(List<string> keys, Dispatcher disp, Action<WeApplyResult> onDone)
        {
            lock (_lock) { _kind = WeRequestKind.ApplyFixes; _keys = keys; _disp = disp; _onApplied = onDone; }
        }

        /// <summary>
        /// Revit uses this name to identify the external event handler.
        /// </summary>
        public string GetName() { return "VELMETIX Warning Explorer"; }

        public void Execute(UIApplication app)
        {
            WeRequestKind kind;
            List<long> ids;
            List<string> keys;
            Dispatcher disp;
            Action<List<WarningTypeGroup>> onAnalyze;
            Action<WeApplyResult> onApplied;

            // The request is copied and _kind is reset inside the lock. A request arriving during
            // the long Revit work below is therefore kept for the next Execute rather than lost or
            // run twice.
            lock (_lock)
            {
                kind = _kind;
                ids = _ids;
                keys = _keys;
                disp = _disp;
                onAnalyze = _onAnalyze;
                onApplied = _onApplied;
                _kind = WeRequestKind.None;
            }

            try
            {
                UIDocument uidoc = (app != null) ? app.ActiveUIDocument : null;
                Document doc = (uidoc != null) ? uidoc.Document : null;
                System.IntPtr owner = (OwnerHwnd != System.IntPtr.Zero) ? OwnerHwnd
                    : (app != null ? app.MainWindowHandle : System.IntPtr.Zero);

                if (kind == WeRequestKind.Analyze)
                {
                    // Without an active document, an empty list is posted instead of null. The
                    // window then sees "no warnings" rather than a failure.
                    List<WarningTypeGroup> groups = (doc != null) ? AnalyzeWithProgress(doc, owner) : new List<WarningTypeGroup>();
                    Post(disp, onAnalyze, groups);
                    return;
                }

                if (kind == WeRequestKind.Select)
                {
                    if (doc != null)
                    {
                        RevitSelectionUtil.Select(uidoc, doc, ids);
                    }
                    return;
                }

                if (kind == WeRequestKind.Isolate)
                {
                    if (doc != null)
                    {
                        RevitSelectionUtil.Isolate(uidoc, doc, ids);
                    }
                    return;
                }

                if (kind == WeRequestKind.ResetIsolate)
                {
                    if (doc != null)
                    {
                        RevitSelectionUtil.ResetIsolate(doc);
                    }
                    return;
                }

                if (kind == WeRequestKind.ApplyFixes)
                {
                    if (doc != null)
                    {
                        WeApplyResult result = ApplyWithProgress(doc, keys, owner);
                        Post(disp, onApplied, result);
                    }
                    else
                    {
                        // A null result tells the window that the apply did not run because there
                        // was no open document.
                        Post(disp, onApplied, (WeApplyResult)null);
                    }
                    return;
                }
            }
            catch
            {
                // On any exception, only the kinds that have a waiting callback are answered, each
                // with null. Errors raised while posting are swallowed so Execute never throws
                // back into Revit.
                try
                {
                    if (kind == WeRequestKind.Analyze)
                    {
                        Post(disp, onAnalyze, (List<WarningTypeGroup>)null);
                    }
                    else if (kind == WeRequestKind.ApplyFixes)
                    {
                        Post(disp, onApplied, (WeApplyResult)null);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Does nothing unless both the dispatcher and the callback are set. BeginInvoke queues the
        /// callback without waiting, so Execute returns before the window handles the result.
        /// </summary>
        private static void Post<T>(Dispatcher disp, Action<T> cb, T arg)
        {
            if (cb != null && disp != null)
            {
                try { disp.BeginInvoke(cb, arg); } catch { }
            }
        }

        // Analyze the model's warnings with a progress window (grouping).
        private static List<WarningTypeGroup> AnalyzeWithProgress(Document doc, System.IntPtr hwnd)
        {
            return MdScanProgress.RunSteps(hwnd, "Reading warnings", new MdProgressStep[]
            {
                new MdProgressStep(StepGroup, "Grouping warnings")
            }, "steps", delegate (ScanProgressWindow win, System.Threading.CancellationToken token)
            {
                if (win != null) win.BeginStep(StepGroup, "Reading model warnings...");
                List<WarningTypeGroup> groups = WarningExplorerEngine.Analyze(doc, delegate (int done, int total)
                {
                    try { if (win != null) win.ReportItem(StepGroup, done, total, "Warning " + done + " of " + total); }
                    catch { }
                }, token);
                if (win != null)
                {
                    // A null group list is treated as a cancelled read through the token, so the
                    // step is marked skipped and null is returned to the caller.
                    if (groups == null) win.EndStep(StepGroup, MdStepState.Skipped, "cancelled");
                    else win.EndStep(StepGroup, MdStepState.Done, groups.Count + " type(s)");
                }
                return groups;
            });
        }

        // Apply fixes with a progress window, then re-read.
        private static WeApplyResult ApplyWithProgress(Document doc, List<string> keys, System.IntPtr hwnd)
        {
            return MdScanProgress.RunSteps(hwnd, "Fixing warnings", new MdProgressStep[]
            {
                new MdProgressStep(StepApply, "Applying warning fixes"),
                new MdProgressStep(StepGroup, "Re-reading warnings")
            }, "steps", delegate (ScanProgressWindow win, System.Threading.CancellationToken token)
            {
                if (win != null) win.BeginStep(StepApply, "Resolving warnings...");
                FixResult applied = WarningFixEngine.Apply(doc, keys);
                // The audit entry is written only for a successful fix. A logging failure is
                // swallowed so it cannot stop the re-read that follows.
                try
                {
                    if (applied != null && applied.Success)
                    {
                        FixAuditLog.Append(doc.Title, "Warning Explorer fix", applied.AffectedCount);
                    }
                }
                catch
                {
                }
                if (win != null) win.EndStep(StepApply, (applied != null && applied.Success) ? MdStepState.Done : MdStepState.Failed,
                    (applied != null && applied.Success) ? applied.AffectedCount + " fixed" : "failed");

                if (win != null) win.BeginStep(StepGroup, "Re-reading model warnings...");
                // The re-read gets a default token, so it cannot be cancelled. Whatever the fix
                // outcome, the window receives current groups. A null list is shown as 0 types.
                List<WarningTypeGroup> groups = WarningExplorerEngine.Analyze(doc, delegate (int done, int total)
                {
                    try { if (win != null) win.ReportItem(StepGroup, done, total, "Warning " + done + " of " + total); }
                    catch { }
                }, default(System.Threading.CancellationToken));
                if (win != null) win.EndStep(StepGroup, MdStepState.Done, (groups != null ? groups.Count : 0) + " type(s)");

                // The fix message and the refreshed groups travel together, so a single callback
                // can both report the outcome and redraw the list.
                WeApplyResult result = new WeApplyResult();
                result.Message = (applied != null) ? applied.Message : null;
                result.Groups = groups;
                return result;
            });
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PelveRio.ModelDoctor.Core;
using PelveRio.ModelDoctor.UI;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Result of <see cref="MdScanProgress.RunWorkThenScan{T}"/>: the work's own result and the fresh re-scan.
    /// </summary>
    internal sealed class MdWorkScanResult<T>
    {
        public T Work;
        public ScanResult Rescan;
    }

    internal static class MdScanProgress
    {
        /// <summary>
        /// This is a reserved step key; the leading underscores keep it apart from check ids.
        /// </summary>
        public const string FixStepKey = "__fix";

        /// <summary>
        /// The step list for a scan engine, in run order. Throws nothing - a missing engine just produces no steps.
        /// </summary>
        public static List<MdProgressStep> PlanFor(ScanEngine engine)
        {
            var steps = new List<MdProgressStep>();
            if (engine == null || engine.Checks == null) return steps;
            foreach (var c in engine.Checks)
            {
                // Null checks are skipped, so the row count can be lower than Checks.Count.
                if (c == null) continue;
                steps.Add(new MdProgressStep(c.Id, c.Title));
            }
            return steps;
        }

        /// <summary>
        /// Publish one finished Diagnostic as a step state: Skipped (not supported) / Failed (has an error) / Done (clean) / Warning or Done (found issues, by severity).
        /// Static so a caller that does its own scan gets the same step behaviour as <see cref="Run(ScanEngine, ScanContext, IntPtr, string, bool)"/>.
        /// </summary>
        public static void Publish(ScanProgressWindow win, Diagnostic d)
        {
            if (win == null || d == null) return;
            MdStepState state; string detail;
            // The order matters: unsupported beats error, and error beats the count, so a failed
            // check is never reported as clean.
            if (!d.Supported) { state = MdStepState.Skipped; detail = "n/a"; }
            else if (d.HasError) { state = MdStepState.Failed; detail = "error"; }
            else if (d.Count <= 0) { state = MdStepState.Done; detail = "clean"; }
            else { state = (d.Severity == DiagnosticSeverity.Error || d.Severity == DiagnosticSeverity.Warning) ? MdStepState.Warning : MdStepState.Done; detail = d.Count + (d.Count == 1 ? " issue" : " issues"); }
            win.EndStep(d.Id, state, detail);
        }

        /// <summary>
        /// Run a scan on the default ScanEngine under a progress window. <paramref name="banner"/> overrides the "Scanning model" heading; <paramref name="recordHistory"/> decides whether the run lands in the scan history; <paramref name="quick"/> picks the quick engine.
        /// </summary>
        public static ScanResult Run(ScanContext ctx, IntPtr ownerHwnd, string banner = "Scanning model", bool recordHistory = true, bool quick = false)
            => Run(ScanEngine.CreateDefault(quick), ctx, ownerHwnd, banner, recordHistory);

        /// <summary>
        /// The same lifecycle, but running a caller-supplied engine.
        /// </summary>
        public static ScanResult Run(ScanEngine engine, ScanContext ctx, IntPtr ownerHwnd, string banner = "Scanning model", bool recordHistory = true)
        {
            // A null engine falls back to the full engine, not the quick one.
            if (engine == null) engine = ScanEngine.CreateDefault(false);

            // The window is closed in the finally below rather than at the call site.
            ScanProgressWindow win = null;
            var cts = new CancellationTokenSource();
            // The window runs on its own thread so it keeps repainting while this thread is busy
            // scanning. Cancel in that window triggers cts.
            try { win = ScanProgressWindow.ShowOnSeparateThread(ownerHwnd, cts, banner, PlanFor(engine), "checks"); }
            catch { /* UI unavailable - the scan runs without the window */ }
            // The "finished in Xms" trace line shows whether the scan body returned.
            var sw = Stopwatch.StartNew();
            try
            {
                return RunOn(engine, ctx, win, cts.Token, recordHistory);
            }
            finally
            {
                sw.Stop();
                // This is written even when the scan throws, so the trace always shows that the
                // body returned or unwound.
                MdProgressTrace.Write("scan work finished in " + sw.ElapsedMilliseconds + " ms");
                // The window is closed before the source is disposed, so the window never signals
                // a disposed source.
                try { if (win != null) win.RequestClose(); } catch { }
                try { cts.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Run a scan on an already-open progress window (no own-window start, no own-window cleanup); a caller that has no window hands in null. Every check publishes its step state through the hooks; the callbacks tolerate a null/closed window.
        /// </summary>
        public static ScanResult RunOn(ScanEngine engine, ScanContext ctx, ScanProgressWindow win, CancellationToken token, bool recordHistory)
        {
            if (engine == null) engine = ScanEngine.CreateDefault(false);
            // The hooks swallow their own exceptions, so a UI failure can never abort the scan.
            return engine.Run(
                ctx,
                null,
                recordHistory,
                token,
                detail => { try { if (win != null) win.ReportDetail(detail); } catch { } },
                d => { try { if (win != null) Publish(win, d); } catch { } },
                c => { try { if (win != null && c != null) win.BeginStep(c.Id, "Running " + c.Title + "..."); } catch { } });
        }

        /// <summary>
        /// Run an interactive fix's own (modifying) work under a progress window, then re-scan the model - all inside one window.
        /// <paramref name="workSteps"/> are prepended to the scan's own check list as ordinary rows. <paramref name="work"/> runs on the calling thread with the window open and sees the window through its first parameter; throws propagate after the window is closed. Returns the work's result and the fresh ScanResult.
        /// </summary>
        public static MdWorkScanResult<T> RunWorkThenScan<T>(IntPtr ownerHwnd, string banner, IEnumerable<MdProgressStep> workSteps, Func<ScanProgressWindow, CancellationToken, T> work, ScanContext ctx)
        {
            var result = new MdWorkScanResult<T>();
            // Null work returns an empty result with both fields at their defaults and opens no
            // window.
            if (work == null) return result;
            var engine = ScanEngine.CreateDefault(false);
            var steps = new List<MdProgressStep>();
            // Work rows come first, then the check rows, which matches the run order of work
            // followed by the re-scan.
            if (workSteps != null) steps.AddRange(workSteps.Where(s => s != null));
            steps.AddRange(PlanFor(engine));

            ScanProgressWindow win = null;
            var cts = new CancellationTokenSource();
            // If the window fails to open, work receives a null window and has to tolerate that.
            try { win = ScanProgressWindow.ShowOnSeparateThread(ownerHwnd, cts, banner, steps, "steps"); }
            catch { /* UI unavailable - run without the overlay */ }
            try
            {
                // When work throws, the re-scan is skipped and the exception propagates after the
                // finally has closed the window.
                result.Work = work(win, cts.Token);
                // The window reads "Re-scanning model" for the re-scan.
                try { if (win != null) win.SetBanner("Re-scanning model"); } catch { }
                // The re-scan always records history and shares the same token, so cancelling
                // during the work also stops the re-scan.
                result.Rescan = RunOn(engine, ctx, win, cts.Token, true);
                return result;
            }
            finally
            {
                try { if (win != null) win.RequestClose(); } catch { }
                try { cts.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Run a caller-supplied piece of work under a progress window whose rows the caller owns - the row lifecycle (BeginStep / EndStep / ReportDetail) lives inside <paramref name="work"/>, and it never re-scans.
        /// <paramref name="steps"/> pre-seeds the rows in display order (pass null for a window that starts empty). The work runs on the calling thread; throws propagate after the window is closed.
        /// </summary>
        public static T RunSteps<T>(IntPtr ownerHwnd, string banner, IEnumerable<MdProgressStep> steps, string unitPlural, Func<ScanProgressWindow, CancellationToken, T> work)
        {
            // Null work returns default(T) without opening a window.
            if (work == null) return default(T);
            ScanProgressWindow win = null;
            var cts = new CancellationTokenSource();
            // A null steps list starts the window empty, and the unit label defaults to "steps".
            try { win = ScanProgressWindow.ShowOnSeparateThread(ownerHwnd, cts, banner, steps != null ? steps.ToList() : null, string.IsNullOrEmpty(unitPlural) ? "steps" : unitPlural); }
            catch { /* UI unavailable - the work still runs, undecorated */ }
            var sw = Stopwatch.StartNew();
            try { return work(win, cts.Token); }
            finally
            {
                sw.Stop();
                MdProgressTrace.Write("'" + banner + "' work finished in " + sw.ElapsedMilliseconds + " ms");
                try { if (win != null) win.RequestClose(); } catch { }
                try { cts.Dispose(); } catch { }
            }
        }
    }
}

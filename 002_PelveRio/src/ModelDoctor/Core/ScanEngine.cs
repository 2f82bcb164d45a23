using System;
using System.Collections.Generic;
using System.Linq;
using PelveRio.ModelDoctor.Config;

namespace PelveRio.ModelDoctor.Core
{
    // Runs every check in order on the Revit main thread (MVP: sequential, no threads).
    public sealed class ScanEngine
    {
        private readonly List<IDiagnosticCheck> _checks;

        public ScanEngine(IEnumerable<IDiagnosticCheck> checks)
        {
            // Null entries are removed so the run loop only sees real checks.
            _checks = checks != null
                ? checks.Where(c => c != null).ToList()
                : new List<IDiagnosticCheck>();
        }

        /// <summary>Count of checks skipped by quick mode (from the last <see cref="CreateDefault"/>).</summary>
        public int SkippedByQuick { get; private set; }

        public static ScanEngine CreateDefault(bool quick = false)
        {
            var settings = ModelDoctorSettings.Load();
            // Disabled checks never reach the engine, so they are absent from results, score and
            // history.
            var all = CheckCatalog.CreateAll().Where(c => settings.IsEnabled(c.Id)).ToList();   // only enabled checks
            if (!quick)
                return new ScanEngine(all);
            var skipped = all.Where(c => CheckCatalog.IsHeavy(c.Id)).ToList();
            var kept = all.Where(c => !CheckCatalog.IsHeavy(c.Id)).ToList();
            // SkippedByQuick counts only heavy checks that were also enabled.
            return new ScanEngine(kept) { SkippedByQuick = skipped.Count, IsQuick = true };
        }

        /// <summary>True when this engine was built for a quick/demo scan (skips heavy checks).</summary>
        public bool IsQuick { get; private set; }

        public IList<IDiagnosticCheck> Checks => _checks;

        /// <param name="progress">(done, total, checkTitle) before each check, on the main thread. May be null.</param>
        /// <param name="recordHistory">Append the trend snapshot when true (quick scans should pass false).</param>
        /// <param name="token">Stop requested (already honoured by the main-thread parts).</param>
        /// <param name="subProgress">Optional sink for in-check scan detail text (marshalled to main thread).</param>
        /// <param name="onCheckDone">Optional callback fired after each check completes, with that check's own result (marshalled to the UI thread to stream it live).</param>
        /// <param name="onCheckStart">Optional callback fired just before each check runs, with that check (marshalled to the UI thread to advance the progress window).</param>
        public ScanResult Run(ScanContext ctx, Action<int, int, string> progress = null, bool recordHistory = true,
                              System.Threading.CancellationToken token = default, Action<string> subProgress = null,
                              Action<Diagnostic> onCheckDone = null, Action<IDiagnosticCheck> onCheckStart = null)
        {
            var result = new ScanResult { IsQuick = IsQuick, SkippedCheckCount = SkippedByQuick };
            if (ctx != null) { ctx.Token = token; ctx.SubProgress = subProgress; }
            // Forced off for quick scans, whatever the caller passed.
            if (IsQuick) recordHistory = false;                 // never pollute the trend graph
            var total = _checks.Count;
            var n = 0;
            foreach (var check in _checks)
            {
                // Cancellation is only tested between checks. A check stops mid-run by throwing
                // OperationCanceledException.
                if (token.IsCancellationRequested)
                {
                    result.Cancelled = true;       // honour stop between checks (partial results kept)
                    break;
                }
                n++;
                if (progress != null)
                {
                    try { progress(n, total, check != null ? check.Title : ""); } catch { /* UI may not be wired */ }
                }
                if (onCheckStart != null)
                {
                    try { onCheckStart(check); } catch { /* UI may not be wired */ }
                }

                Diagnostic diag;
                try
                {
                    diag = check.Run(ctx);
                }
                catch (OperationCanceledException) { result.Cancelled = true; break; }
                catch (Exception ex)
                {
                    // A throwing check becomes an Info diagnostic with ErrorMessage set, and the
                    // scan continues with the next check.
                    diag = new Diagnostic
                    {
                        Id = check.Id,
                        Title = check.Title,
                        Severity = DiagnosticSeverity.Info,
                        ErrorMessage = ex.Message,
                        Description = "Check failed: " + ex.Message
                    };
                }

                // A check that returns null is dropped without notice.
                if (diag != null)
                {
                    result.Diagnostics.Add(diag);
                    if (onCheckDone != null)
                    {
                        try { onCheckDone(diag); } catch { /* UI may not be wired */ }
                    }
                }
            }

            if (result.Cancelled)
            {
                // Stopped mid-scan: keep the partial list (so the caller can apply it transiently if
                // it wants) but skip scoring/history - a partial score would be misleading.
                try { result.ProjectKey = PelveRio.ModelDoctor.History.ModelDoctorHistory.ProjectKeyFor(ctx?.Doc); } catch { }
                return result;
            }

            result.TotalIssues = result.Diagnostics
                .Where(d => d.Supported && !d.HasError && !d.ScoreExempt)
                .Sum(d => d.Count);
            // Counts checks, not items. A critical check with any hits adds 1.
            result.CriticalCount = result.Diagnostics.Count(d =>
                d.Supported && !d.HasError && d.Count > 0
                && d.Severity == DiagnosticSeverity.Critical);

            var hs = HealthScore.Evaluate(result.Diagnostics);          // score + per-check breakdown + worst-first lines
            result.Score = hs.Score;
            result.ScoreLines = hs.Lines;
            result.ScoreBasisCount = hs.ContributingChecks;

            try { result.ProjectTitle = ctx?.Doc != null ? ctx.Doc.Title : null; } catch { }
            try { result.ActiveViewName = ctx?.ActiveView != null ? ctx.ActiveView.Name : null; } catch { }
            try
            {
                var key = PelveRio.ModelDoctor.History.ModelDoctorHistory.ProjectKeyFor(ctx?.Doc);
                result.ProjectKey = key;
                // Read before Append, so this is the previous run's score, not this one.
                result.PreviousScore = PelveRio.ModelDoctor.History.ModelDoctorHistory.LastScore(key);
                if (recordHistory)
                {
                    var counts = new Dictionary<string, int>();
                    var checks = new List<PelveRio.ModelDoctor.History.CheckSnap>();
                    foreach (var d in result.Diagnostics)
                    {
                        if (d == null) continue;
                        // The count map keeps only usable results, while the snapshots below keep
                        // every diagnostic, including errored ones.
                        if (d.Supported && !d.HasError && !string.IsNullOrEmpty(d.Id))
                            counts[d.Id] = d.Count;
                        checks.Add(new PelveRio.ModelDoctor.History.CheckSnap
                        {
                            Id = d.Id, Title = d.Title, Count = d.Count, Severity = d.Severity.ToString(),
                            Supported = d.Supported, HasError = d.HasError, Description = d.Description
                        });
                    }
                    PelveRio.ModelDoctor.History.ModelDoctorHistory.Append(key, result.Score, result.TotalIssues, result.CriticalCount, counts, checks);
                }
            }
            catch { }

            return result;
        }
    }
}

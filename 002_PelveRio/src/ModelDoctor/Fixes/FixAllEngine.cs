using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.Core;
using PelveRio.ModelDoctor.Warnings;

namespace PelveRio.ModelDoctor.Fixes
{
    /// <summary>
    /// Shared brain for the "Fix All Safe" button: analyze the model, build the
    /// "what can be fixed" list (diagnostic fix-actions + warning rules), and apply the
    /// checked subset inside one Revit transaction group.
    /// </summary>
    internal static class FixAllEngine
    {
        /// <summary>
        /// Diagnostic scan (without the Dropzone checks) plus the warning analysis.
        /// Entries: "d:&lt;diagId&gt;" for registered diagnostic fix-actions,
        /// "w:&lt;WarnKey&gt;" for warning rules.
        /// </summary>
        /// <param name="ownerHwnd">
        /// HWND that owns the "Checking what can be fixed" progress window. Pass 0 for none.
        /// </param>
        public static WarningAnalysis Analyze(Document doc, UIDocument uidoc = null, IntPtr ownerHwnd = default)
        {
            if (doc == null) return new WarningAnalysis();

            /* The same checks as the Model Doctor scan, with the Dropzone checks excluded,
             * followed by the warning matching step on the same progress window. */
            ScanEngine engine = ScanEngine.CreateDefault(quick: false);
            var steps = UI.MdScanProgress.PlanFor(engine);
            // The warning-matching step is appended to the scan plan so both phases share one
            // progress window.
            steps.Add(new UI.MdProgressStep("__warnmatch", "Matching warnings to fixes" ));

            var combined = UI.MdScanProgress.RunSteps(ownerHwnd, "Checking what can be fixed" , steps, "steps" ,
                (win, token) =>
                {
                    WarningAnalysis analysis = new WarningAnalysis();

                    /* 1. The model scan. */
                    ScanContext ctx = new ScanContext { Doc = doc, UiDoc = uidoc, ActiveView = doc.ActiveView,
                        Scope = ScanScope.WholeModel };
                    ScanResult scan = null;
                    try { scan = UI.MdScanProgress.RunOn(engine, ctx, win, token, recordHistory: false); }
                    catch { }
                    // On cancel the options gathered so far are discarded; only the Cancelled flag
                    // is meaningful.
                    if (scan != null && scan.Cancelled) { analysis.Cancelled = true; return analysis; }

                    if (scan != null && scan.Diagnostics != null)
                    {
                        foreach (Diagnostic d in scan.Diagnostics)
                        {
                            IFixAction fix = FixRegistry.For(d.Id);
                            if (fix == null || !fix.IsAvailable(d)) continue;
                            bool destructive = false;
                            try
                            {
                                FixPreview pv = fix.BuildPreview(d);
                                destructive = pv != null && pv.IsDestructive;
                            }
                            catch { /* keep the optimistic default */ }
                            analysis.Options.Add(new WarningFixOption
                            {
                                Key = "d:" + d.Id,
                                DisplayName = fix.Title,
                                FixDescription = d.Count + " item(s)",
                                IsDestructive = destructive,
                                DefaultChecked = !destructive,
                                Count = d.Count
                            });
                        }
                    }

                    /* 2. Warning fix rules. */
                    if (win != null) win.BeginStep("__warnmatch", "Reading model warnings...");
                    WarningAnalysis wa = null;
                    try
                    {
                        // Progress reports are wrapped so a UI failure cannot abort the warning
                        // analysis.
                        wa = WarningFixEngine.Analyze(doc, (done, total) =>
                        {
                            try { if (win != null) win.ReportItem("__warnmatch", done, total, "Warning " + done + " of " + total); }
                            catch { }
                        }, token);
                    }
                    catch { }
                    if (wa != null && wa.Cancelled) { analysis.Cancelled = true; return analysis; }
                    if (wa != null && wa.Options != null)
                    {
                        foreach (WarningFixOption o in wa.Options)
                        {
                            analysis.Options.Add(new WarningFixOption
                            {
                                Key = "w:" + o.Key,
                                DisplayName = "Warnings: " + o.DisplayName,
                                FixDescription = o.FixDescription,
                                IsDestructive = o.IsDestructive,
                                DefaultChecked = o.DefaultChecked,
                                Count = o.Count
                            });
                        }
                    }
                    // The step is marked Done even when the warning analysis threw; then it shows
                    // 0.
                    if (win != null) win.EndStep("__warnmatch", UI.MdStepState.Done, (wa != null ? wa.Options.Count : 0) + " fixable type(s)");
                    return analysis;
                });

            // A null result from the progress runner becomes an empty analysis.
            return combined ?? new WarningAnalysis();
        }

        /// <summary>
        /// Apply the checked subset. ALL selected fixes run inside ONE TransactionGroup so
        /// Ctrl+Z reverts everything in a single press. Each fix is independent: one failing
        /// reports and continues. No re-scan inside - the caller rebuilds the list after.
        /// </summary>
        public static FixResult Apply(Document doc, List<string> selectedKeys, UIDocument uidoc,
            UI.ScanProgressWindow progress = null)
        {
            FixResult res = new FixResult();
            if (doc == null)
            {
                res.Message = "No active document.";
                return res;
            }

            // Duplicate keys collapse here, so each fix runs at most once.
            HashSet<string> chosen = new HashSet<string>(selectedKeys ?? new List<string>(),
                StringComparer.Ordinal);
            if (chosen.Count == 0)
            {
                res.Success = true;
                res.Message = "Nothing selected.";
                return res;
            }

            List<string> diagKeys = chosen.Where(k => k.StartsWith("d:" , StringComparison.Ordinal))
                                          .Select(k => k.Substring(2)).ToList();
            List<string> warnKeys = chosen.Where(k => k.StartsWith("w:" , StringComparison.Ordinal))
                                          .Select(k => k.Substring(2)).ToList();

            ScanContext ctx = new ScanContext { Doc = doc, UiDoc = uidoc, ActiveView = doc.ActiveView,
                Scope = ScanScope.WholeModel };

            int affected = 0;
            List<string> failed = new List<string>();
            try
            {
                // All warning keys run as one step, e.g. 3 diagnostics plus any warnings gives 4
                // steps.
                int totalSteps = diagKeys.Count + (warnKeys.Count > 0 ? 1 : 0);
                int done = 0;

                /* One TransactionGroup holds the per-fix transactions, so the whole batch is
                 * ONE item in the undo stack - a single Ctrl+Z reverts it.
                 * Assimilate() merges the group into that single entry. */
                using (TransactionGroup tg = new TransactionGroup(doc, "Model Doctor - Fix All Safe"))
                {
                    tg.Start();

                    foreach (string diagId in diagKeys)
                    {
                        IFixAction fix = FixRegistry.For(diagId);
                        // An id with no registered fix is skipped silently, not reported as
                        // failed.
                        if (fix == null) continue;
                        Beat(progress, done, totalSteps, fix.Title);

                        try
                        {
                            // A fix opening its own transaction inside the open group becomes part
                            // of the single undo entry.
                            FixResult r = fix.Apply(ctx);
                            // AffectedCount is added only for successes; a failed fix contributes
                            // nothing but its title.
                            if (r != null && r.Success) affected += r.AffectedCount;
                            else failed.Add(fix.Title);
                        }
                        catch { failed.Add(fix.Title); }
                        Beat(progress, ++done, totalSteps, fix.Title);
                    }

                    if (warnKeys.Count > 0)
                    {
                        Beat(progress, done, totalSteps, "Warning fixes");
                        try
                        {
                            // All warning keys go to one call, so a single failure marks every
                            // warning fix as not applied.
                            FixResult wr = WarningFixEngine.Apply(doc, warnKeys);
                            if (wr != null && wr.Success) affected += wr.AffectedCount;
                            else failed.Add("Warning fixes");
                        }
                        catch { failed.Add("Warning fixes"); }
                        Beat(progress, ++done, totalSteps, "Warning fixes");
                    }

                    // Reached only if no exception escaped; otherwise disposal rolls back every
                    // fix in the batch.
                    tg.Assimilate();
                }
            }
            catch (Exception ex)
            {
                res.Message = "Fix all failed: " + ex.Message;
                return res;
            }

            // Success is reported even when some fixes failed; those are listed in the message.
            res.Success = true;
            res.AffectedCount = affected;
            res.Message = "Fixed " + affected + " item(s)."
                + (failed.Count > 0 ? " Did not apply: " + string.Join(", " , failed) + "." : "");
            return res;
        }

        private static void Beat(UI.ScanProgressWindow win, int done, int total, string label)
        {
            if (win == null) return;
            try { win.ReportItem("__fix", done, total, label); }
            catch { }
        }
    }
}

/*
 * Turns one scan result into ready-to-bind state for the Model Doctor palette. The state covers
 * the score, its color band, the headline counts, the change against the previous scan, the
 * quick-scan note and one row per diagnostic. ModelDoctorViewModel.From maps the ScanResult and
 * calls DiagnosticVm.From for each diagnostic; Idle builds the placeholder state shown before any
 * scan. Both view-models set their values only inside their factories, and WPF reads them through
 * Visibility getters derived from those values. The raw ScanResult is kept so ToMarkdown can hand
 * it to ReportBuilder for export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using PelveRio.ModelDoctor.Core;
using CoreDiag = PelveRio.ModelDoctor.Core.Diagnostic;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// WPF view-model for the Model Doctor palette.
    /// </summary>
    public sealed class ModelDoctorViewModel
    {
        // ----- ชุดใหญ่: เลขคะแนน + แถบคะแนน -----
        public string ScoreText { get; private set; }       // "87"  หรือ "-" ถ้ายังไม่เคยสแกน
        /// <summary>
        /// Set in From from fixed thresholds on the score; Idle leaves it empty.
        /// </summary>
        public string ScoreBandLabel { get; private set; }  // "Healthy" / "Needs work" / "Critical"
        public Brush ScoreBrush { get; private set; }           // สีเดียวที่ใช้ซ้ำทั้งเลขและขอบแถบ

        /// <summary>
        /// Empty in the idle state; From always fills it, with wording that depends on the basis
        /// and issue counts.
        /// </summary>
        public string HeadlineText { get; private set; }    // "3 of 20 checks need attention  |  1 critical  |  107,292 issues"

        // Sub line beneath the headline: the project title, or "Model health scan" when there is none.
        public string SubtitleText { get; private set; }
        // Project title pulled out for the header card title (e.g. "House_Arch.rvt"). Null when the
        // scan had no usable name.
        public string ProjectTitle { get; private set; }
        // "+2 vs last scan" / "no change vs last scan" / "-1 vs last scan" (empty + Visibility = Collapsed if no comparison).
        public string ScoreDeltaText { get; private set; }
        /// <summary>
        /// Both delta properties stay null unless HasDelta is true; only From sets them.
        /// </summary>
        public Brush ScoreDeltaBrush { get; private set; }
        /// <summary>
        /// True only for a full (non-quick) scan that carries a previous score.
        /// </summary>
        public bool HasDelta { get; private set; }
        public Visibility ScoreDeltaVisibility
        {
            get { return HasDelta ? Visibility.Visible : Visibility.Collapsed; }
        }

        // ----- ชุดเล็ก: รายการตรวจแต่ละข้อ -----
        public List<DiagnosticVm> Diagnostics { get; private set; }

        // ----- หมายเหตุบอกว่าเป็นคะแนนย่อ (Quick scan) -----
        // Non-empty ⇒ the score came from a Quick scan (heavy checks skipped) and is NOT a full
        // health number.
        public string PartialNote { get; private set; }
        public Visibility PartialNoteVisibility
        {
            get { return string.IsNullOrEmpty(PartialNote) ? Visibility.Collapsed : Visibility.Visible; }
        }

        // ----- Score breakdown affordance -----
        // One-liner naming the checks with the biggest impact on the score.
        public string ScoreDragText { get; private set; }
        public Visibility ScoreDragVisibility
        {
            get { return string.IsNullOrEmpty(ScoreDragText) ? Visibility.Collapsed : Visibility.Visible; }
        }

        // ----- เก็บของ raw ไว้ใช้ตอน export / ใช้ใน code-behind -----
        internal ScanResult Raw { get; private set; }
        /// <summary>
        /// Never null after From or Idle: From falls back to an empty list when the result has
        /// none.
        /// </summary>
        internal List<HealthScoreLine> ScoreLines { get; private set; }  // score breakdown rows
        /// <summary>
        /// Zero when From receives a null result; Idle leaves both counts at zero.
        /// </summary>
        internal int TotalIssues { get; private set; }
        internal int CriticalCount { get; private set; }
        /// <summary>
        /// From falls back to DateTime.Now for a null result; Idle leaves the default DateTime.
        /// </summary>
        internal DateTime ScannedAt { get; private set; }
        /// <summary>
        /// Holds the result's ProjectKey, not its title.
        /// </summary>
        internal string ProjectPath { get; private set; }

        // ----- Empty state (no scan yet) -----
        // HasScan drives whether the main content or the idle content shows.
        public bool HasScan { get; private set; }
        /// <summary>
        /// ContentVisibility and IdleVisibility are always opposites, so exactly one of the two
        /// areas shows.
        /// </summary>
        public Visibility ContentVisibility { get { return HasScan ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility IdleVisibility { get { return HasScan ? Visibility.Collapsed : Visibility.Visible; } }

        /// <summary>
        /// Accepts a null result: it is treated as score 0 with no issues and empty lists, yet
        /// HasScan is still true, so the content area shows with a Critical band.
        /// </summary>
        public static ModelDoctorViewModel From(ScanResult r)
        {
            var vm = new ModelDoctorViewModel();
            vm.HasScan = true;
            vm.Raw = r;

            int score = r == null ? 0 : r.Score;
            vm.ScoreText = score.ToString();

            // สีเดียวที่ใช้ซ้ำทั้งเลขและแถบ
            if (score >= 80)
            {
                // Each band includes its lower edge: 80 and up is Healthy, 50 to 79 is Needs work,
                // and anything below 50 (including a null result's 0) is Critical.
                vm.ScoreBrush = Palette.Success;
                vm.ScoreBandLabel = "Healthy";
            }
            else if (score >= 50)
            {
                vm.ScoreBrush = Palette.Warning;
                vm.ScoreBandLabel = "Needs work";
            }
            else
            {
                vm.ScoreBrush = Palette.Danger;
                vm.ScoreBandLabel = "Critical";
            }

            int total = r == null ? 0 : r.TotalIssues;
            int critical = r == null ? 0 : r.CriticalCount;
            vm.TotalIssues = total;
            vm.CriticalCount = critical;

            vm.ScannedAt = r == null ? DateTime.Now : r.ScannedAt;
            vm.ProjectPath = r == null ? null : r.ProjectKey;

            // Score basis = the checks that counted toward the score.
            int basis = r == null ? 0 : r.ScoreBasisCount;
            // Counts only checks that could have affected the score and found something;
            // unsupported, errored, score-exempt and clean checks are left out.
            int issueChecks = r == null || r.Diagnostics == null ? 0
                : r.Diagnostics.Count(d => d != null && d.Supported && !d.HasError
                                           && !d.ScoreExempt && d.Count > 0);
            // With basis 20, 3 issue checks, 1 critical and 107292 issues, the result is "3 of 20
            // checks need attention | 1 critical | 107,292 issues". The critical part is dropped
            // at 0, "issue" stays singular at 1, and N0 uses the current culture's digit grouping.
            if (basis == 0)
                vm.HeadlineText = "No checks ran - enable some in Settings.";
            else if (issueChecks == 0)
                vm.HeadlineText = "All " + basis + " checks clean";
            else
                vm.HeadlineText = issueChecks + " of " + basis + " checks need attention"
                    + (critical > 0 ? "    |    " + critical + " critical" : "")
                    + "    |    " + total.ToString("N0") + " issue" + (total == 1 ? "" : "s");

            vm.ScoreLines = (r != null && r.ScoreLines != null) ? r.ScoreLines : new List<HealthScoreLine>();
            // Null when no line has a positive impact, which hides the breakdown line.
            vm.ScoreDragText = BuildDragText(vm.ScoreLines);

            string projectName = r == null ? null : r.ProjectTitle;
            // An empty title counts as missing here, but ProjectTitle below still keeps the raw
            // value, so it can be empty rather than null.
            vm.SubtitleText = string.IsNullOrEmpty(projectName) ? "Model health scan" : projectName;
            vm.ProjectTitle = projectName; // may be null

            // With SkippedCheckCount 1 the note reads "Quick scan - 1 heavy check skipped. …";
            // with 4 it reads "4 heavy checks".
            if (r != null && r.IsQuick)
            {
                vm.PartialNote = "Quick scan - " + r.SkippedCheckCount + " heavy check"
                    + (r.SkippedCheckCount == 1 ? "" : "s")
                    + " skipped. Score is partial and was not saved to history.";
            }

            // No delta is shown for quick scans, because their score is partial.
            if (r != null && !r.IsQuick && r.PreviousScore.HasValue)
            {
                // For a score of 85 against a previous 83 this gives "+2 vs last scan" in green;
                // 80 against 83 gives "-3 vs last scan" in red, since the negative int prints its
                // own sign.
                int delta = score - r.PreviousScore.Value;
                vm.HasDelta = true;
                if (delta > 0)
                {
                    vm.ScoreDeltaText = "+" + delta + " vs last scan";
                    vm.ScoreDeltaBrush = Palette.Success;
                }
                else if (delta < 0)
                {
                    vm.ScoreDeltaText = delta + " vs last scan";   // delta already carries the minus
                    vm.ScoreDeltaBrush = Palette.Danger;
                }
                else
                {
                    vm.ScoreDeltaText = "no change vs last scan";
                    vm.ScoreDeltaBrush = Palette.Muted;
                }
            }

            // Produces one row per diagnostic, in the result's order.
            vm.Diagnostics = r == null || r.Diagnostics == null
                ? new List<DiagnosticVm>()
                : r.Diagnostics.Select(DiagnosticVm.From).ToList();
            return vm;
        }

        // The score area's one-liner weighting; null when there's nothing to weight.
        private static string BuildDragText(List<HealthScoreLine> lines)
        {
            // Keeps list order and does not sort. For impacts 12, 0, 5, 3, 2 it skips the 0 and
            // stops after three names: "Biggest impact: A (+12) · C (+5) · D (+3)".
            if (lines == null) return null;
            var names = lines.Where(l => l != null && l.Impact > 0).Take(3).Select(l => l.Title + " (+" + l.Impact + ")").ToArray();
            return names.Length == 0 ? null : "Biggest impact: " + string.Join("  ·  ", names);
        }

        // Idle state — no scan yet.
        public static ModelDoctorViewModel Idle()
        {
            // Raw stays null, so ToMarkdown returns the placeholder report. PartialNote,
            // ScoreDragText and the delta are unset, so their rows collapse.
            return new ModelDoctorViewModel
            {
                HasScan = false,
                ScoreText = "-",
                ScoreBandLabel = "",
                ScoreBrush = Palette.Muted,
                HeadlineText = "",
                SubtitleText = "Model health scan",
                ScoreLines = new List<HealthScoreLine>(),
                Diagnostics = new List<DiagnosticVm>()
            };
        }

        public string ToMarkdown()
        {
            // Builds the report without a ReportMeta.
            return ToMarkdown(null);
        }

        internal string ToMarkdown(ReportMeta meta)
        {
            // Any scan result is exported by ReportBuilder; the fallback below runs only when Raw
            // is null, as in the idle state.
            if (Raw != null) return ReportBuilder.ToMarkdown(Raw, meta);
            // Defensive — keeps the method total if something calls it before a scan exists.
            var sb = new StringBuilder();
            sb.AppendLine("# Model Doctor Report");
            sb.AppendLine();
            sb.AppendLine("_Run a scan first._");
            return sb.ToString();
        }

    }

    /// <summary>
    /// One diagnostic row: its status badge and colors, the ids it can select, breakdown chips, and
    /// flags for each per-check button.
    /// </summary>
    public sealed class DiagnosticVm
    {
        public string Title { get; private set; }
        public string Description { get; private set; }
        public string CountText { get; private set; }
        public string SeverityLabel { get; private set; }
        public Brush DotBrush { get; private set; }
        public Brush BadgeBackground { get; private set; }
        public Brush BadgeForeground { get; private set; }

        // Selectable element ids (primary + related) — flat, no cluster mapping.
        public List<long> SelectableIds { get; private set; }

        // Action row (Select in Revit + Isolate) — only when there are ids to act on.
        public bool ShowActions { get; private set; }
        public Visibility ActionsVisibility
        {
            get { return ShowActions ? Visibility.Visible : Visibility.Collapsed; }
        }
        public string SelectLabel { get; private set; }
        public string IsolateLabel { get; private set; }
        // Non-empty when the row acts on fewer elements than it counted.
        public string SelectionNote { get; private set; }
        public Visibility SelectionNoteVisibility
        {
            get { return string.IsNullOrEmpty(SelectionNote) ? Visibility.Collapsed : Visibility.Visible; }
        }

        // Per-category breakdown chips.
        public List<BreakdownLineVm> BreakdownLines { get; private set; }
        public Visibility BreakdownVisibility
        {
            get { return BreakdownLines == null || BreakdownLines.Count == 0 ? Visibility.Collapsed : Visibility.Visible; }
        }

        // The raw finding this row was built from.
        internal CoreDiag Raw { get; private set; }
        // The diagnostic's own fix action (null = nothing offered). FixLabel is the per-check
        // button text.
        public bool CanFix { get; private set; }
        public string FixLabel { get; private set; }
        public Visibility FixVisibility
        {
            get { return CanFix ? Visibility.Visible : Visibility.Collapsed; }
        }

        // Explain shows whenever a row has issues.
        public bool HasIssues { get; private set; }
        public Visibility ExplainVisibility
        {
            get { return HasIssues ? Visibility.Visible : Visibility.Collapsed; }
        }

        // Per-check detail affordances.
        public bool CanOpenAudit { get; private set; }
        public Visibility AuditVisibility { get { return CanOpenAudit ? Visibility.Visible : Visibility.Collapsed; } }
        public bool CanFixWarnings { get; private set; }
        public Visibility WarningsFixVisibility { get { return CanFixWarnings ? Visibility.Visible : Visibility.Collapsed; } }
        public bool CanManageDuplicates { get; private set; }
        public Visibility ManageVisibility { get { return CanManageDuplicates ? Visibility.Visible : Visibility.Collapsed; } }

        // This check has a detail view registered.
        public bool CanShowDetails { get; private set; }
        public Visibility DetailsVisibility
        {
            get { return CanShowDetails ? Visibility.Visible : Visibility.Collapsed; }
        }

        // The whole action row hides when a row has nothing to offer (keeps clean rows quiet).
        public Visibility AnyActionVisibility
        {
            get
            {
                // CanOpenAudit, CanFixWarnings and CanManageDuplicates each need the same
                // conditions as HasIssues, so they are covered by this test.
                return (CanFix || ShowActions || HasIssues)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Picks the status in a fixed order: unsupported first, then error, then zero count, and
        /// only then severity. An unsupported check with a count still shows "n/a".
        /// </summary>
        public static DiagnosticVm From(CoreDiag d)
        {
            var vm = new DiagnosticVm();
            vm.Title = d.Title;
            vm.Description = d.Description;

            if (!d.Supported)
            {
                vm.CountText = "n/a";
                vm.SeverityLabel = "N/A";
                vm.DotBrush = Palette.Muted;
                vm.BadgeBackground = Palette.SurfaceMuted;
                vm.BadgeForeground = Palette.Muted;
            }
            else if (d.HasError)
            {
                vm.CountText = "error";
                vm.SeverityLabel = "Error";
                vm.DotBrush = Palette.Danger;
                vm.BadgeBackground = Palette.DangerTint;
                vm.BadgeForeground = Palette.Danger;
            }
            else if (d.Count == 0)
            {
                vm.CountText = "clean";
                vm.SeverityLabel = "Clean";
                vm.DotBrush = Palette.Success;
                vm.BadgeBackground = Palette.SuccessTint;
                vm.BadgeForeground = Palette.Success;
            }
            else
            {
                vm.CountText = d.Count.ToString();
                // Any severity not listed, including Info, falls to the neutral Info styling.
                switch (d.Severity)
                {
                    case DiagnosticSeverity.Critical:
                        vm.SeverityLabel = "Critical";
                        vm.DotBrush = Palette.Danger;
                        vm.BadgeBackground = Palette.DangerTint;
                        vm.BadgeForeground = Palette.Danger;
                        break;
                    case DiagnosticSeverity.Warning:
                        vm.SeverityLabel = "Warning";
                        vm.DotBrush = Palette.Warning;
                        vm.BadgeBackground = Palette.WarningTint;
                        vm.BadgeForeground = Palette.WarningText;
                        break;
                    case DiagnosticSeverity.Cleanup:
                        vm.SeverityLabel = "Cleanup";
                        vm.DotBrush = Palette.Brand;
                        vm.BadgeBackground = Palette.BrandSoft;
                        vm.BadgeForeground = Palette.Brand;
                        break;
                    default:
                        vm.SeverityLabel = "Info";
                        vm.DotBrush = Palette.Muted;
                        vm.BadgeBackground = Palette.SurfaceMuted;
                        vm.BadgeForeground = Palette.Muted;
                        break;
                }
            }

            // Collect every distinct element the check itself identified (primary + related),
            // in order.
            var ids = new List<long>();
            // An id of 0 is skipped as "no element". For items (5, [7, 5]) and (0, [7, 9]) the
            // list is 5, 7, 5, 7, 9, and Distinct keeps first occurrences: 5, 7, 9.
            if (d.Items != null)
            {
                foreach (var item in d.Items)
                {
                    if (item.PrimaryId != 0) ids.Add(item.PrimaryId);
                    if (item.RelatedIds != null)
                    {
                        foreach (var rid in item.RelatedIds)
                            if (rid != 0) ids.Add(rid);
                    }
                }
            }
            vm.SelectableIds = ids.Distinct().ToList();
            // Select/Isolate appear only for a supported, error-free check with issues and at
            // least one real element id.
            vm.ShowActions = d.Supported && !d.HasError && d.Count > 0 && vm.SelectableIds.Count > 0;

            // When fewer ids than the check's count are known, the labels say so.
            int acted = vm.SelectableIds.Count;
            // Partial means fewer ids than the count. For Count 1200 with 500 ids the buttons read
            // "Select first 500" and "Isolate first 500", with a note about the first 500 of 1200.
            // When ids equal or exceed the count, the plain labels stay.
            bool partial = vm.ShowActions && d.Items != null && acted > 0 && acted < d.Count;
            vm.SelectLabel = partial ? "Select first " + acted : "Select in Revit";
            vm.IsolateLabel = partial ? "Isolate first " + acted : "Isolate";
            vm.SelectionNote = partial
                ? "Select / Isolate act on the first " + acted + " of " + d.Count
                  + " - re-scan after fixing those."
                : null;

            vm.BreakdownLines = new List<BreakdownLineVm>();
            if (d.Breakdown != null)
            {
                // At most six chips are shown; with nine breakdown entries the row gets six chips
                // plus a "+ 3 more..." chip with an empty count.
                foreach (var b in d.Breakdown.Take(6))
                    vm.BreakdownLines.Add(new BreakdownLineVm
                    {
                        Label = Clip(b.Label, 40),
                        CountText = b.Count.ToString()
                    });
                if (d.Breakdown.Count > 6)
                    vm.BreakdownLines.Add(new BreakdownLineVm { Label = "+ " + (d.Breakdown.Count - 6) + " more...", CountText = "" });
            }

            vm.Raw = d;
            // The fix button needs both a registered action for this check id and the action's own
            // IsAvailable check on this diagnostic; FixLabel stays null otherwise.
            var action = PelveRio.ModelDoctor.Fixes.FixRegistry.For(d.Id);
            vm.CanFix = action != null && action.IsAvailable(d);
            vm.FixLabel = vm.CanFix ? action.ButtonText : null;

            vm.HasIssues = d.Supported && !d.HasError && d.Count > 0;
            // These three buttons are tied to specific check ids and show only when that check ran
            // cleanly and found issues.
            vm.CanOpenAudit = d.Id == "parameter_health" && d.Supported && !d.HasError && d.Count > 0;
            vm.CanFixWarnings = d.Id == "warnings" && d.Supported && !d.HasError && d.Count > 0;
            vm.CanManageDuplicates = d.Id == "duplicate_types" && d.Supported && !d.HasError && d.Count > 0;
            // Unlike the other flags, details can also open for an unsupported check, but never
            // for one that errored.
            vm.CanShowDetails = PelveRio.ModelDoctor.Details.DetailRegistry.Has(d.Id)
                && !d.HasError && (d.Count > 0 || !d.Supported);
            return vm;
        }

        private static string Clip(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The result keeps n - 1 characters and adds "...", so a 55-character label with n =
            // 40 becomes 39 characters plus "...". Labels of 40 characters or fewer, null and
            // empty pass through unchanged.
            return s.Length <= n ? s : s.Substring(0, n - 1) + "...";
        }

    }

    // Per-category breakdown chip line — plain POCO for the row's ItemsControl.
    public sealed class BreakdownLineVm
    {
        /// <summary>
        /// Public setters let From fill each chip with an object initializer.
        /// </summary>
        public string Label { get; set; }
        public string CountText { get; set; }
    }
}

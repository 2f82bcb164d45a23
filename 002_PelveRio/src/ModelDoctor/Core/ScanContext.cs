using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.ModelDoctor.Core
{
    // Everything a check needs about the scan run.
    public sealed class ScanContext
    {
        public Document Doc;
        public UIDocument UiDoc;          // present at scan time; null in pure unit tests
        public View ActiveView;
        public ScanScope Scope;
        /// <summary>
        /// Overwritten by ScanEngine.Run on every run, so a token set beforehand is replaced.
        /// </summary>
        public System.Threading.CancellationToken Token;     // cooperative stop
        /// <summary>
        /// Also overwritten by Run and may be null, so checks must null-test it before calling.
        /// </summary>
        public Action<string> SubProgress;                   // optional in-check progress text (main thread)
    }

    // One result block in the window: a headline count + optional itemized rows.
    public sealed class ScanResult
    {
        public int Score;
        /// <summary>
        /// Sum of Count over supported, non-errored, non-exempt diagnostics.
        /// </summary>
        public int TotalIssues;          // sum over supported, scored checks
        /// <summary>
        /// Unlike TotalIssues, this does not exclude score-exempt checks.
        /// </summary>
        public int CriticalCount;        // supported critical checks with a non-zero result
        public int ScoreBasisCount;      // checks that actually fed the score
        public bool IsQuick;             // ran in quick/demo mode (skipped heavy checks)
        public int SkippedCheckCount;    // checks skipped by quick mode
        public string ProjectTitle;        // for the report header
        public string ProjectKey;          // stable per-document history key
        public string ActiveViewName;
        public int? PreviousScore;         // last recorded score for this project (if any)
        public bool Cancelled;             // scan was stopped - partial; not applied to the view model
        /// <summary>
        /// Local time, taken when the object is created.
        /// </summary>
        public DateTime ScannedAt = DateTime.Now;
        public List<Diagnostic> Diagnostics = new List<Diagnostic>();
        public List<HealthScoreLine> ScoreLines = new List<HealthScoreLine>(); // why it's not 100, worst first
    }
}

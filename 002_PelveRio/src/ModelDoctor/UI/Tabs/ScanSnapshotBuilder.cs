using System.Collections.Generic;
using System.Linq;
using PelveRio.ModelDoctor.History;

namespace PelveRio.ModelDoctor.UI.Tabs
{
    public sealed class ScanSnapshotRow
    {
        public string Title { get; set; }
        public string CountText { get; set; }
        public string DeltaText { get; set; }
    }

    /// <summary>What the snapshot pane shows for one stored scan.</summary>
    public sealed class ScanSnapshot
    {
        public string Header { get; set; }
        public string Summary { get; set; }
        public List<ScanSnapshotRow> Rows { get; set; } = new List<ScanSnapshotRow>();
    }

    /// <summary>
    /// Turns a stored scan into the snapshot pane's rows; with a baseline each row also carries
    /// the change in count since that scan ("+3", "-12", "" when unchanged).
    /// </summary>
    public static class ScanSnapshotBuilder
    {
        public static ScanSnapshot From(HistoryEntry e) => From(e, null);

        public static ScanSnapshot From(HistoryEntry current, HistoryEntry baseline)
        {
            if (current == null) return new ScanSnapshot { Header = "No scan selected", Summary = "" };
            // The score delta in the header is shown even when it is zero, unlike the row deltas.
            var snap = new ScanSnapshot
            {
                Header = current.Ts + "  -  score " + current.Score
                    + (baseline != null ? " (" + Delta(current.Score - baseline.Score) + ")" : ""),
                Summary = current.Total + " issues  |  " + current.Critical + " critical",
            };
            foreach (CheckSnap c in current.Checks ?? new List<CheckSnap>())
            {
                string delta = "";
                if (baseline != null)
                {
                    // A check missing from the baseline counts as 0 there, so a new check with 5
                    // issues shows "+5".
                    int before = (baseline.Checks ?? new List<CheckSnap>()).FirstOrDefault(b => b.Id == c.Id)?.Count ?? 0;
                    delta = c.Count == before ? "" : Delta(c.Count - before);
                }
                // For the count text, unsupported takes precedence over error. The delta is still
                // computed from Count in both cases.
                snap.Rows.Add(new ScanSnapshotRow
                {
                    Title = c.Title,
                    CountText = !c.Supported ? "n/a" : c.HasError ? "error" : c.Count.ToString("N0"),
                    DeltaText = delta,
                });
            }
            return snap;
        }

        /// <summary>
        /// Only positive values need a sign added: 3 gives "+3", -12 gives "-12" and 0 gives "0".
        /// </summary>
        private static string Delta(int d) => d > 0 ? "+" + d : d.ToString();
    }
}

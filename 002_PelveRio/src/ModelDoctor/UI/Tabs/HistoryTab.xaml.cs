/*
 * Lists recent scans for a project as selectable rows and feeds the selected scan into the Detail
 * view. Load asks ModelDoctorHistory for 100 recent entries, turns each into a ScanRowVm, then
 * selects the first row so SelectionChanged fills the detail. With no rows it shows the
 * empty-state text and gives Detail a snapshot built from null.
 */
using PelveRio.ModelDoctor.History;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelveRio.ModelDoctor.UI.Tabs;

/// <summary>
/// Row model holding display strings and a score brush for one history entry; Entry keeps the
/// original for the detail view.
/// </summary>
public sealed class ScanRowVm
{
    public string WhenText { get; set; }
    public string SubText { get; set; }
    public string ScoreText { get; set; }
    public Brush ScoreBrush { get; set; }
    public HistoryEntry Entry { get; set; }
}

public partial class HistoryTab : UserControl
{
    public HistoryTab()
    {
        this.InitializeComponent();
    }

    public void Load(string projectKey)
    {
        List<HistoryEntry> recent = ModelDoctorHistory.Recent(projectKey, 100);
        List<ScanRowVm> rows = new List<ScanRowVm>();
        // Iterating backwards makes the last entry returned by Recent the top row.
        for (int i = recent.Count - 1; i >= 0; i--)
        {
            HistoryEntry h = recent[i];
            rows.Add(new ScanRowVm
            {
                Entry = h,
                WhenText = FormatWhen(h.Ts),
                SubText = h.Total + " issues, " + h.Critical + " critical",
                ScoreText = h.Score.ToString(),
                ScoreBrush = BrushForScore(h.Score)
            });
        }
        this.ScanList.ItemsSource = rows;
        this.TxtNoScans.Visibility = (rows.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
        if (rows.Count > 0)
            this.ScanList.SelectedIndex = 0;
        else
            this.Detail.SetData(ScanSnapshotBuilder.From(null));
    }

    private void ScanList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ScanRowVm vm = this.ScanList.SelectedItem as ScanRowVm;
        // A cleared selection passes null, so the detail shows the empty snapshot.
        this.Detail.SetData(ScanSnapshotBuilder.From((vm != null) ? vm.Entry : null));
    }

    private static Brush BrushForScore(int score)
    {
        // Score bands are 80 and above for success, 50 to 79 for warning and below 50 for danger;
        // for example, 65 gets Warning.
        if (score >= 80) return Palette.Success;
        if (score >= 50) return Palette.Warning;
        return Palette.Danger;
    }

    /// <summary>
    /// Falls back to the raw string, or to empty for null, when parsing fails.
    /// </summary>
    private static string FormatWhen(string ts)
    {
        try
        {
            DateTime dt = DateTime.Parse(ts);
            return dt.ToString("yyyy-MM-dd HH:mm");
        }
        catch { return ts ?? ""; }
    }
}

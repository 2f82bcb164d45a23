/*
 * Shows two saved model-check history entries side by side for one project key. Load fills both
 * pickers from up to 100 recent entries and selects the first two. Each later picker change
 * re-renders both views through Render, which builds a snapshot from the baseline alone and
 * another from the target with the baseline passed as well.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelveRio.ModelDoctor.History;

namespace PelveRio.ModelDoctor.UI.Tabs
{
    // Snapshot picker item for the Compare tab: date + time + score.
    public sealed class CompareSnapVm
    {
        public string Display { get; set; }           // "2026-07-15 14:32  -  score 81"
        public HistoryEntry Entry { get; set; }
    }

    public partial class CompareTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Guards Combo_Changed so Render runs only once both pickers hold their items and
        /// selections, and never while fewer than two entries exist.
        /// </summary>
        private bool _ready;

        public CompareTab()
        {
            InitializeComponent();
        }

        public void Load(string projectKey)
        {
            List<HistoryEntry> entries = ModelDoctorHistory.Recent(projectKey, 100);
            // With zero or one entry there is nothing to compare, so the columns are hidden, the
            // message is shown and both pickers are emptied.
            if (entries == null || entries.Count < 2)
            {
                _ready = false;
                ColumnsArea.Visibility = Visibility.Collapsed;
                TxtMessage.Visibility = Visibility.Visible;
                BaselineCombo.ItemsSource = null;
                TargetCombo.ItemsSource = null;
                return;
            }

            ColumnsArea.Visibility = Visibility.Visible;
            TxtMessage.Visibility = Visibility.Collapsed;

            // The pickers list the history entries in reverse order.
            List<CompareSnapVm> items = new List<CompareSnapVm>();
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                items.Add(new CompareSnapVm { Entry = entries[i], Display = Fmt(entries[i]) });
            }

            // Assigning ItemsSource and SelectedIndex raises selection changes. The flag stays
            // false until both pickers are set, so those events skip Render and the single call
            // below draws the final pair.
            _ready = false;
            TargetCombo.ItemsSource = items;
            BaselineCombo.ItemsSource = items;
            TargetCombo.SelectedIndex = 0;                      // newest
            BaselineCombo.SelectedIndex = 1;                    // previous scan
            _ready = true;
            Render();
        }

        private void Combo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_ready) Render();
        }

        private void Render()
        {
            CompareSnapVm baseVm = BaselineCombo.SelectedItem as CompareSnapVm;
            CompareSnapVm curVm = TargetCombo.SelectedItem as CompareSnapVm;
            if (baseVm == null || curVm == null) return;

            BaselineView.SetData(ScanSnapshotBuilder.From(baseVm.Entry));
            // The baseline entry is passed as a second argument only for the target view, so the
            // two sides are not built the same way.
            CurrentView.SetData(ScanSnapshotBuilder.From(curVm.Entry, baseVm.Entry));
        }

        // "2026-07-15 14:32  -  score 81"
        private static string Fmt(HistoryEntry e)
        {
            string when = e.Ts;
            try
            {
                System.DateTime dt;
                // If Ts cannot be parsed, the raw text is kept. A parsed value is shortened to
                // year-month-day hour:minute, and the score is appended after a dash.
                if (System.DateTime.TryParse(e.Ts, out dt)) when = dt.ToString("yyyy-MM-dd HH:mm");
            }
            catch { }
            return when + "  -  score " + e.Score;
        }
    }
}

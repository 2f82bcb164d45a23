/*
 * Shows a modeless window with one row per model name and moves each row through pending, working
 * and finished looks as progress reports arrive. ShowOnSeparateThread builds the window on its own
 * STA thread with its own dispatcher loop. Report and MarkAllDone may therefore be called from any
 * thread, and they pass their work to that dispatcher. Each report goes by index to a ModelRow,
 * whose Apply sets its state and text and raises change notifications for the bound properties.
 * The overall bar and footer count finished rows against the starting total. Cancel only signals
 * the attached token source, and the run stops on its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelveRio.Common.UI;
using PelveRio.LinkHub.Core;

namespace PelveRio.LinkHub.UI
{
    /// <summary>Modeless live list of models and their progress.</summary>
    public partial class LinkProgressWindow : Window
    {
        /// <summary>
        /// Holds one model's display state; exactly one Show* flag is true at a time, so the row
        /// template shows a single status look.
        /// </summary>
        public class ModelRow : INotifyPropertyChanged
        {
            public enum RowState { Pending, Active, Done, Warning, Failed }
            public string Name { get; }
            RowState _state;
            string _detail = "pending";

            public ModelRow(string name) { Name = name ?? ""; }

            /// <summary>
            /// Phases not listed in the switch leave state and text as they were but still raise
            /// notifications; Skipped maps to Warning, so a skipped model counts as finished and
            /// uses the warning look with the text "skipped".
            /// </summary>
            public void Apply(LinkProgress p)
            {
                switch (p.Phase)
                {
                    case LinkPhase.Resolving:
                    case LinkPhase.Creating:
                    case LinkPhase.Placing:
                        _state = RowState.Active;
                        _detail = string.IsNullOrEmpty(p.Detail) ? "working…" : p.Detail;
                        break;
                    case LinkPhase.Done:
                        _state = RowState.Done;
                        _detail = "linked";
                        break;
                    case LinkPhase.Warning:
                        _state = RowState.Warning;
                        _detail = string.IsNullOrEmpty(p.Detail) ? "warnings" : p.Detail;
                        break;
                    case LinkPhase.Failed:
                        _state = RowState.Failed;
                        _detail = string.IsNullOrEmpty(p.Detail) ? "failed" : p.Detail;
                        break;
                    case LinkPhase.Skipped:
                        _state = RowState.Warning;
                        _detail = "skipped";
                        break;
                }
                RaiseAll();
            }

            /// <summary>
            /// Done, Warning and Failed count as finished for the bar and footer; Pending and
            /// Active do not.
            /// </summary>
            public bool IsTerminal => _state == RowState.Done || _state == RowState.Warning || _state == RowState.Failed;
            public bool IsActive => _state == RowState.Active;

            public bool ShowPending => _state == RowState.Pending;
            public bool ShowActive => _state == RowState.Active;
            public bool ShowDone => _state == RowState.Done;
            public bool ShowWarning => _state == RowState.Warning;
            public bool ShowFailed => _state == RowState.Failed;

            public string StatusText => _detail;

            /// <summary>
            /// Raises change for every computed property at once, because they all derive from the
            /// two fields and Apply may change both.
            /// </summary>
            void RaiseAll()
            {
                foreach (var p in new[] { "IsTerminal", "IsActive", "ShowPending", "ShowActive", "ShowDone",
                    "ShowWarning", "ShowFailed", "StatusText" })
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        readonly ObservableCollection<ModelRow> _rows = new ObservableCollection<ModelRow>();
        readonly DispatcherTimer _elapsedTimer;
        CancellationTokenSource _cts;
        DateTime _startedUtc = DateTime.UtcNow;
        /// <summary>
        /// Fixed from the starting name list and used as the denominator for the bar and the
        /// footer.
        /// </summary>
        int _total;
        string _completeTitle = "Linking complete";

        public LinkProgressWindow(IList<string> modelNames, string bannerTitle = "Linking…",
            string completeTitle = "Linking complete")
        {
            InitializeComponent();
            _completeTitle = completeTitle ?? "Linking complete";
            if (!string.IsNullOrEmpty(bannerTitle)) TxtBannerTitle.Text = bannerTitle;
            _total = modelNames?.Count ?? 0;
            foreach (var n in modelNames ?? new List<string>()) _rows.Add(new ModelRow(n));
            RowsList.ItemsSource = _rows;

            // Ticks every 500 ms at Background priority, so the elapsed time keeps moving between
            // reports without competing with report handling.
            _elapsedTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
            _elapsedTimer.Tick += (s, e) => RefreshFooter();

            // The clock restarts on Loaded, so elapsed time counts from when the window appears
            // rather than from construction.
            Loaded += (s, e) => { _startedUtc = DateTime.UtcNow; _elapsedTimer.Start(); RefreshFooter(); };
            // Bring Revit's window back to the foreground when this window closes.
            Closing += (s, e) => { try { RevitWindowOwner.RestoreForeground(); } catch { } };
            Closed += (s, e) => { try { _elapsedTimer.Stop(); } catch { } };
        }

        /// <summary>Spawn a dedicated STA thread to host this window and return it once shown.</summary>
        public static LinkProgressWindow ShowOnSeparateThread(IList<string> modelNames, CancellationTokenSource cts,
            string bannerTitle = "Linking…", string completeTitle = "Linking complete")
        {
            // Assigned on the new thread and read here after the wait; if construction throws, or
            // the wait runs out first, the caller may get null.
            LinkProgressWindow win = null;
            using (var ready = new ManualResetEventSlim(false))
            {
                var thr = new Thread(() =>
                {
                    // Any failure still signals the event, so the caller does not wait out the
                    // full timeout.
                    try
                    {
                        win = new LinkProgressWindow(modelNames, bannerTitle, completeTitle);
                        win.AttachCancellation(cts);
                        win.Show();
                        ready.Set();
                        // Blocks this thread pumping messages for the window until RequestClose
                        // shuts the dispatcher down.
                        Dispatcher.Run();
                    }
                    catch { try { ready.Set(); } catch { } }
                });
                thr.SetApartmentState(ApartmentState.STA);
                // A background thread, so a window left open does not keep the process alive.
                thr.IsBackground = true;
                thr.Start();
                // Waits at most 4000 ms; the event is disposed when the using block ends.
                ready.Wait(4000);
            }
            return win;
        }

        /// <summary>
        /// Cancel is enabled only when a token source is supplied.
        /// </summary>
        public void AttachCancellation(CancellationTokenSource cts) { _cts = cts; BtnCancel.IsEnabled = cts != null; }

        // ---------- progress ----------

        public void Report(LinkProgress p)
        {
            if (p == null) return;
            try
            {
                // Calls from other threads are queued at Background priority and return at once,
                // so the caller never waits on the UI thread.
                if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => ReportCore(p))); return; }
                ReportCore(p);
            }
            catch { }
        }

        void ReportCore(LinkProgress p)
        {
            try
            {
                // The index is the position of the name in the list given to the constructor;
                // reports with an index outside that range are ignored.
                if (p.Index < 0 || p.Index >= _rows.Count) return;
                _rows[p.Index].Apply(p);
                RefreshOverall();
                RefreshFooter();
                // For example, Name "A.rvt" with Detail "placing" shows "A.rvt — placing"; with an
                // empty Detail only "A.rvt" shows.
                TxtDetail.Text = string.IsNullOrEmpty(p.Detail) ? p.Name : p.Name + " — " + p.Detail;
            }
            catch { }
        }

        /// <summary>Flip the banner to its terminal (“complete”) look so the user sees a clear
        /// finished state rather than mid-run text. Detail line clears; Cancel disables.</summary>
        public void MarkAllDone()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                { Dispatcher.BeginInvoke(new Action(MarkAllDone)); return; }
                TxtBannerTitle.Text = _completeTitle;
                TxtDetail.Text = "";
                BtnCancel.IsEnabled = false;
                // Row states are not changed here, so rows that never reached a finished state
                // keep the bar below 100.
                RefreshOverall();
                RefreshFooter();
            }
            catch { }
        }

        /// <summary>Dismiss this window and shut down its dedicated STA dispatcher.</summary>
        public void RequestClose()
        {
            try
            {
                // Close and shutdown run together on the window's own dispatcher; the shutdown
                // ends Dispatcher.Run and lets the hosting thread finish.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try { Close(); } catch { }
                    try { Dispatcher.InvokeShutdown(); } catch { }
                }));
            }
            catch { }
        }

        // ---------- buttons ----------

        void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try { _cts?.Cancel(); } catch { }
            BtnCancel.IsEnabled = false;
            BtnCancel.Content = "Cancelling…";
            TxtBannerTitle.Text = "Cancelling…";
            TxtDetail.Text = "Cancelling — a link that's already loading can't be interrupted; the run stops once the current model finishes.";
        }

        // ---------- helpers ----------

        void RefreshOverall()
        {
            var done = _rows.Count(r => r.IsTerminal);
            // For example, 3 finished rows out of 4 give 75; a total of 0 keeps the bar at 0
            // instead of dividing by zero.
            OverallBar.Value = _total > 0 ? Math.Min(100, ((double)done / _total) * 100) : 0;
        }

        void RefreshFooter()
        {
            try
            {
                var done = _rows.Count(r => r.IsTerminal);
                var elapsed = DateTime.UtcNow - _startedUtc;
                TxtFooter.Text = $"{done}/{_total} models · Elapsed {FormatElapsed(elapsed)}";
            }
            catch { }
        }

        /// <summary>
        /// For example, 3725 s gives "1h 02m 05s", 65 s gives "1m 05s" and 9 s gives "9s".
        /// </summary>
        static string FormatElapsed(TimeSpan t)
        {
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m {t.Seconds:00}s";
            if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds:00}s";
            return $"{t.Seconds}s";
        }
    }
}

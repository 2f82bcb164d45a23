using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Step-by-step progress for a scan or fix, on its own STA thread so it keeps painting while
    /// Revit's thread does the work. Every public member may be called from any thread.
    /// </summary>
    public partial class ScanProgressWindow : Window
    {
        private readonly ObservableCollection<string> _lines = new ObservableCollection<string>();
        private readonly List<string> _keys = new List<string>();
        private readonly string _unitPlural;
        private CancellationTokenSource _cts;

        public ScanProgressWindow(string banner, List<MdProgressStep> steps, string unitPlural)
        {
            InitializeComponent();
            _unitPlural = unitPlural ?? "";
            TxtBanner.Text = banner ?? "";
            // Keys and lines are parallel lists. Every line starts with a one-character mark and
            // two spaces, and EndStep relies on this when it strips the first three characters to
            // recover the title.
            foreach (var s in steps ?? new List<MdProgressStep>()) { _keys.Add(s.Key ?? ""); _lines.Add("…  " + s.Title); }
            StepsList.ItemsSource = _lines;
        }

        public static ScanProgressWindow ShowOnSeparateThread(IntPtr owner, CancellationTokenSource cts, string banner,
            List<MdProgressStep> steps, string unitPlural)
        {
            ScanProgressWindow win = null;
            using (var ready = new ManualResetEventSlim(false))
            {
                // The window gets its own STA thread with its own dispatcher loop, so it keeps
                // painting while the calling thread is busy.
                var thr = new Thread(() =>
                {
                    try
                    {
                        win = new ScanProgressWindow(banner, steps, unitPlural) { _cts = cts };
                        win.BtnCancel.IsEnabled = cts != null;
                        if (owner != IntPtr.Zero) new WindowInteropHelper(win).Owner = owner;
                        win.Show();
                        // The event is set only after Show, so a returned window is already
                        // visible. The catch below also sets it, so a failure does not leave the
                        // caller waiting the full timeout.
                        ready.Set();
                        Dispatcher.Run();
                    }
                    catch { try { ready.Set(); } catch { } }
                });
                thr.SetApartmentState(ApartmentState.STA);
                // Because this is a background thread, a progress window left open does not keep
                // the process alive.
                thr.IsBackground = true;
                thr.Start();
                // After at most 4 seconds the method returns whatever window exists at that
                // moment, which may be null.
                ready.Wait(4000);
            }
            return win;
        }

        private void Ui(Action a)
        {
            // Posts run at Background priority, and errors are swallowed so a call that comes
            // after the window is gone does not throw into the worker.
            try { Dispatcher.BeginInvoke(DispatcherPriority.Background, a); } catch { }
        }

        private void SetLine(string key, string text)
        {
            int i = _keys.IndexOf(key ?? "");
            // An unknown key appends a new line instead of failing.
            if (i < 0) { _keys.Add(key ?? ""); _lines.Add(text); }
            else _lines[i] = text;
        }

        public void BeginStep(string key, string text) => Ui(() => { SetLine(key, "▶  " + text); Bar.Value = 0; });

        public void EndStep(string key, MdStepState state, string detail) => Ui(() =>
        {
            int i = _keys.IndexOf(key ?? "");
            string title = i >= 0 ? _lines[i].Substring(3) : key;
            string mark = state == MdStepState.Done ? "✓" : state == MdStepState.Skipped ? "–" : state == MdStepState.Warning ? "!" : "✕";
            SetLine(key, mark + "  " + title + (string.IsNullOrEmpty(detail) ? "" : "  —  " + detail));
        });

        public void ReportDetail(string text) => Ui(() => TxtDetail.Text = text ?? "");

        public void ReportItem(string key, int done, int total, string label) => Ui(() =>
        {
            // The value is a fraction of the whole, so 30 of 120 gives 0.25; a zero total shows an
            // empty bar instead of dividing by zero.
            Bar.Value = total > 0 ? (double)done / total : 0;
            TxtDetail.Text = done + " / " + total + " " + _unitPlural + (string.IsNullOrEmpty(label) ? "" : "  —  " + label);
        });

        public void SetBanner(string text) => Ui(() => TxtBanner.Text = text ?? "");

        public void RequestClose() => Ui(() =>
        {
            try { Close(); } catch { }
            // Shutting down the dispatcher ends Dispatcher.Run, which lets the progress thread
            // exit.
            try { Dispatcher.InvokeShutdown(); } catch { }
        });

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // This only signals cancellation; the work stops the next time it checks the token.
            try { _cts?.Cancel(); } catch { }
            BtnCancel.IsEnabled = false;
        }
    }
}

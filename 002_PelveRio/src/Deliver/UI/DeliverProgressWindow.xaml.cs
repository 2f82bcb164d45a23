using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using PelveRio.Deliver.Export;

namespace PelveRio.Deliver.UI
{
    /// <summary>
    /// Progress of one export run, one line per planned format. It lives on its own STA thread so
    /// it keeps painting while Revit's thread is busy exporting.
    /// </summary>
    public partial class DeliverProgressWindow : Window
    {
        private readonly ObservableCollection<string> _lines = new ObservableCollection<string>();
        private readonly DeliverProgressPlan _plan;
        private CancellationTokenSource _cts;

        public DeliverProgressWindow(DeliverProgressPlan plan)
        {
            InitializeComponent();
            _plan = plan ?? new DeliverProgressPlan();
            foreach (var f in _plan.Formats) _lines.Add(f.Format + ": 0 / " + f.Total);
            FormatsList.ItemsSource = _lines;
        }

        public static DeliverProgressWindow ShowOnSeparateThread(DeliverProgressPlan plan, CancellationTokenSource cts, IntPtr owner)
        {
            DeliverProgressWindow win = null;
            using (var ready = new ManualResetEventSlim(false))
            {
                var thr = new Thread(() =>
                {
                    try
                    {
                        win = new DeliverProgressWindow(plan) { _cts = cts };
                        if (owner != IntPtr.Zero) new WindowInteropHelper(win).Owner = owner;
                        win.Show();
                        ready.Set();
                        Dispatcher.Run();
                    }
                    catch { try { ready.Set(); } catch { } }
                });
                thr.SetApartmentState(ApartmentState.STA);
                thr.IsBackground = true;
                thr.Start();
                ready.Wait(4000);
            }
            return win;
        }

        public void Report(DeliverProgress p)
        {
            if (p == null) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                int i = _plan.Formats.FindIndex(f => f.Format == p.Format);
                string line = p.Format + ": " + p.Done + " / " + p.Total + " — " + p.State;
                if (i >= 0) _lines[i] = line; else _lines.Add(line);
                TxtCurrent.Text = string.IsNullOrEmpty(p.Phase) ? p.CurrentItem : p.Phase + " " + p.CurrentItem;
            }));
        }

        public void RequestClose()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try { Close(); } catch { }
                try { Dispatcher.InvokeShutdown(); } catch { }
            }));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try { _cts?.Cancel(); } catch { }
            BtnCancel.IsEnabled = false;
        }
    }
}

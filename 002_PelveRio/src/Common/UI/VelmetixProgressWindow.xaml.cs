using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace PelveRio.Common.UI
{
    /// <summary>
    /// Progress window for long batch runs. It lives on its own STA thread, so it keeps painting
    /// while the Revit thread is busy in a transaction; Cancel trips the caller's token.
    /// </summary>
    public partial class VelmetixProgressWindow : Window
    {
        private readonly int _total;
        private readonly string _unit;
        private readonly CancellationTokenSource _cts;

        private VelmetixProgressWindow(string title, int total, string unit, CancellationTokenSource cts)
        {
            InitializeComponent();
            Title = title;
            _total = Math.Max(total, 0);
            _unit = unit ?? string.Empty;
            _cts = cts;
            Bar.Maximum = Math.Max(_total, 1);
            TxtCount.Text = $"0 / {_total:N0} {_unit}";
        }

        /// <summary>Opens the window on a new UI thread and returns once it is shown.</summary>
        public static VelmetixProgressWindow ShowOnSeparateThread(string title, int total, string unit, CancellationTokenSource cts)
        {
            VelmetixProgressWindow win = null;
            using (var ready = new ManualResetEventSlim(false))
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        win = new VelmetixProgressWindow(title, total, unit, cts);
                        win.Closed += (s, e) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                        win.Show();
                    }
                    finally { ready.Set(); }
                    Dispatcher.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.Wait();
            }
            return win;
        }

        /// <summary>Shows how many items are done; callable from any thread.</summary>
        public void Report(int done, string detail)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Bar.Value = Math.Min(done, Bar.Maximum);
                TxtCount.Text = $"{done:N0} / {_total:N0} {_unit}";
                TxtDetail.Text = detail ?? string.Empty;
            }));
        }

        /// <summary>Closes the window from any thread.</summary>
        public void RequestClose()
        {
            Dispatcher.BeginInvoke(new Action(Close));
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try { _cts?.Cancel(); } catch { }
            BtnCancel.IsEnabled = false;
            TxtDetail.Text = "Cancelling…";
        }
    }
}

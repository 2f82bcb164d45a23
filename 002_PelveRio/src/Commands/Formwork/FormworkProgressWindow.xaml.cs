using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// Small progress window shown while Formwork processes elements.
    /// </summary>
    public partial class FormworkProgressWindow : Window
    {
        private int _total;
        private int _current;
        // Target fill width for the determinate bar. Taken from the hosting panel's
        // actual width; 380 is the fallback before that is known.
        private double _fillMaxWidth = 380;

        public FormworkProgressWindow()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                if (ProgressFill.Parent is FrameworkElement host && host.ActualWidth > 1)
                    _fillMaxWidth = host.ActualWidth;
            };
        }

        /// <summary>Sets the total unit count so the progress bar can fill itself.
        /// Call before the loop starts; a total of 0 leaves the bar empty.</summary>
        public void SetTotal(int total)
        {
            // A negative total is clamped to 0, and the bar stays empty until SetTotal is called
            // again.
            _total   = total < 0 ? 0 : total;
            _current = 0;
            RefreshVisuals($"Initializing…", 0, _total);
        }

        /// <summary>Update after each unit of work.
        /// Updates percentage, bar fill, and the detail line.</summary>
        public void Report(int current, string? status = null, string? detail = null)
        {
            _current = current;
            RefreshVisuals(status, current, _total, detail);
        }

        public void SetStatus(string? status, string? detail = null)
        {
            RefreshVisuals(status, _current, _total, detail);
        }

        private void RefreshVisuals(string? status, int current, int total, string? detail = null)
        {
            if (!string.IsNullOrEmpty(status))
                TxtStatus.Text = status;

            if (detail != null)
                TxtDetail.Text = detail;
            else if (total > 0)
                TxtDetail.Text = $"{current} of {total}";

            // The fraction is clamped to 0..1, so if current goes past total the bar stays full.
            // For example, 3 of 12 gives 0.25, a 95 px fill at the 380 fallback, and the label
            // shows "25%".
            double frac = total > 0
                ? Math.Max(0.0, Math.Min(1.0, (double)current / total))
                : 0.0;

            // Re-resolve at use time too, in case Loaded has not fired yet.
            if (ProgressFill.Parent is FrameworkElement host && host.ActualWidth > 1)
                _fillMaxWidth = host.ActualWidth;

            ProgressFill.Width = _fillMaxWidth * frac;
            // The percentage is truncated, not rounded, so 99.9% shows as "99%" until the run is
            // complete.
            TxtPercent.Text = $"{(int)(frac * 100)}%";

            Pump();
        }

        /// <summary>Flushes WPF's dispatcher so the window repaints during
        /// long synchronous loops.</summary>
        private static void Pump()
        {
            // An empty Background-priority invoke makes the dispatcher finish the pending layout
            // and render work first. Without it, the window would not repaint until the caller's
            // loop returned.
            Dispatcher.CurrentDispatcher.Invoke(
                DispatcherPriority.Background,
                (Action)(() => { }));
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}

/*
 * Shows a short notification near the bottom-right corner of the work area. It closes itself after
 * AutoDismissSeconds unless UpdateBody restarts the countdown. Update Now raises UpdateRequested
 * and then closes. Every close made by the toast itself goes through SafeClose, which raises
 * Dismissed before closing, so UpdateRequested is followed by Dismissed.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace PelveRio.SheetBridge.UI.Toast
{
    public partial class ChangeToastWindow : Window
    {
        private const int AutoDismissSeconds = 12;
        private readonly DispatcherTimer _timer;

        public event EventHandler UpdateRequested;   // user clicked [Update Now]
        public event EventHandler Dismissed;         // raised whenever the toast closes itself

        public ChangeToastWindow(string body)
        {
            InitializeComponent();
            BodyText.Text = body ?? string.Empty;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(AutoDismissSeconds)
            };
            // The timer runs on the UI thread, so the Tick handler can close the window directly.
            _timer.Tick += (s, e) => { SafeClose(); };

            Loaded += (s, e) =>
            {
                // Positioning waits for Loaded, when ActualHeight holds the measured height; it
                // sits 16 units in from the right and bottom edges.
                PositionAtBottomRight();
                _timer.Start();
            };
            // Stopping the timer on close keeps a late Tick from calling Close again on a closed
            // window.
            Closed += (s, e) => { _timer.Stop(); };
        }

        public void UpdateBody(string body)
        {
            if (BodyText != null)
                BodyText.Text = body ?? string.Empty;
            // Reset the auto-dismiss timer on each update so the toast
            // stays visible while the user is mid-flow with multiple changes.
            _timer.Stop();
            _timer.Start();
        }

        private void PositionAtBottomRight()
        {
            try
            {
                var area = SystemParameters.WorkArea;
                Left = area.Right - Width - 16;
                Top = area.Bottom - ActualHeight - 16;
            }
            catch { }
        }

        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            UpdateRequested?.Invoke(this, EventArgs.Empty);
            SafeClose();
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            SafeClose();
        }

        /// <summary>
        /// Dismissed fires before Close, and exceptions from Close are swallowed, so handlers are
        /// notified even if closing fails.
        /// </summary>
        private void SafeClose()
        {
            Dismissed?.Invoke(this, EventArgs.Empty);
            try { Close(); } catch { }
        }
    }
}

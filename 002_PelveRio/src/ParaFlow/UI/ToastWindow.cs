using System;
using System.Windows;
using System.Windows.Input;

namespace PelveRio.ParaFlow.UI
{
    public partial class ToastWindow : Window
    {
        private string? _logFilePath;

        public string TitleText { get; }
        public string BodyText { get; }

        public ToastWindow(string title, string body)
            : this(title, body, null)
        {
        }

        // Extended constructor: pass a log file path to enable the "Open Log" button.
        public ToastWindow(string title, string body, string? logFilePath)
        {
            TitleText = title ?? "";
            BodyText = body ?? "";

            InitializeComponent();
            DataContext = this;

            // Prefer the explicit parameter; otherwise try to extract a path from the body text.
            _logFilePath = string.IsNullOrWhiteSpace(logFilePath)
                ? TryExtractLogPath(BodyText)
                : logFilePath;

            // Show the Open Log button only when the file actually exists.
            if (!string.IsNullOrWhiteSpace(_logFilePath) &&
                System.IO.File.Exists(_logFilePath))
            {
                BtnOpenLog.Visibility = Visibility.Visible;
                BtnOpenLog.ToolTip = _logFilePath;
            }

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Returns the first drive or UNC path ending in ".txt" on a single line, e.g. "See
        /// C:\Logs\run.txt for details" gives "C:\Logs\run.txt". Paths with other extensions are
        /// not found.
        /// </summary>
        private static string? TryExtractLogPath(string? body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;

            try
            {
                // Match Windows full paths ("C:\...\file.txt") and UNC paths ("\\host\share\...\file.txt").
                var m = System.Text.RegularExpressions.Regex.Match(body,
                    @"([A-Za-z]:\\[^\r\n]+?\.txt|\\\\[^\r\n]+?\.txt)");
                return m.Success ? m.Value.Trim() : null;
            }
            catch { return null; }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            // Checked again on click because the file may have been moved or deleted after the
            // window opened.
            if (string.IsNullOrWhiteSpace(_logFilePath) ||
                !System.IO.File.Exists(_logFilePath))
                return;

            try
            {
                // UseShellExecute opens the file with its associated program; without it
                // Process.Start would try to run the .txt file as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _logFilePath,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Notepad not registered / file locked / UNC blocked — leave the window open.
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => Close();
    }
}

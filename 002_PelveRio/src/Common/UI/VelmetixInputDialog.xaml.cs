using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PelveRio.Common.UI
{
    public partial class VelmetixInputDialog : Window
    {
        /// <summary>
        /// Set only by OK, so it stays null after a cancel.
        /// </summary>
        public string InputResult { get; private set; }

        private VelmetixInputDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Owns to a WPF <paramref name="owner"/> window when provided, else to a
        /// Win32 <paramref name="ownerHandle"/> HWND (e.g. Revit main window).
        /// Falls back to center-screen only if both are missing.
        /// Returns null if the user cancels.
        /// </summary>
        public static string Show(string windowTitle, string prompt, string defaultValue = "", Window owner = null, IntPtr ownerHandle = default)
        {
            var dlg = new VelmetixInputDialog();
            dlg.TxtTitle.Text = string.IsNullOrWhiteSpace(windowTitle) ? "VELMETIX Tools — Input" : windowTitle;
            dlg.TxtPrompt.Text = prompt ?? "";
            dlg.TxtInput.Text = defaultValue ?? "";

            // A WPF owner takes precedence over the HWND, and the two are never combined.
            if (owner != null)
            {
                dlg.Owner = owner;
            }
            else if (ownerHandle != IntPtr.Zero)
            {
                try { new WindowInteropHelper(dlg).Owner = ownerHandle; }
                catch { /* ignore — dialog still opens, just without parent */ }
            }
            else
            {
                // CenterOwner would have nothing to center on without an owner, so the dialog is
                // centered on screen.
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Focus and selection wait for Loaded so that typing replaces the default value at
            // once.
            dlg.Loaded += (s, e) =>
            {
                dlg.TxtInput.Focus();
                dlg.TxtInput.SelectAll();
            };

            // An empty string means OK on empty input. Null means the dialog was cancelled or
            // closed.
            return dlg.ShowDialog() == true ? dlg.InputResult : null;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            InputResult = TxtInput.Text;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

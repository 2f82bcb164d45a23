/*
 * Provides a themed modal message box with a custom title bar, an icon chosen from
 * DeliverDialogIcon, and one or two buttons. The private constructor forces callers through Show,
 * which has a single primary button and no result, or Confirm, which adds a cancel button and
 * returns the result. Each button sets the stored result and then closes the dialog.
 */
using System.Windows;
using System.Windows.Input;
using PelveRio.Common.Theme;

namespace PelveRio.Deliver.UI
{
    /// <summary>
    /// Themed modal dialog that replaces plain MessageBox.Show for Deliver UI.
    /// </summary>
    public partial class DeliverConfirmDialog : Window
    {
        /// <summary>
        /// Defaults to false, so closing the dialog any way other than through the primary button
        /// makes Confirm return false.
        /// </summary>
        private bool _result;

        // Private — use the static Show / Confirm helpers so that every caller
        // picks up the shared title bar and button styles automatically.
        private DeliverConfirmDialog()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Limited to the left button, because DragMove throws if the left mouse button is not
            // pressed.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        // ── Public factories ─────────────────────────────────────────────────

        /// <summary>Informational dialog with one accent button.</summary>
        public static void Show(
            string title,
            string message,
            string buttonText    = "OK",
            string windowTitle   = "Deliver",
            DeliverDialogIcon icon = DeliverDialogIcon.Info,
            Window owner         = null)
        {
            var dlg = new DeliverConfirmDialog();
            dlg.Setup(title, message, windowTitle, icon);
            // Show ignores the result. The button only closes the dialog.
            dlg.AddPrimaryButton(buttonText, result: true);
            if (owner != null) dlg.Owner = owner;
            // ShowDialog blocks until the dialog closes. An owner is set only when one is
            // supplied.
            dlg.ShowDialog();
        }

        /// <summary>Yes/No confirmation dialog. Returns true when the user confirms.</summary>
        public static bool Confirm(
            string title,
            string message,
            string confirmText  = "OK",
            string cancelText   = "Cancel",
            string windowTitle  = "Deliver",
            DeliverDialogIcon icon = DeliverDialogIcon.Question,
            Window owner        = null)
        {
            var dlg = new DeliverConfirmDialog();
            dlg.Setup(title, message, windowTitle, icon);
            // The cancel button is added first, so the confirm button comes after it in
            // ButtonPanel.
            dlg.AddSecondaryButton(cancelText);
            dlg.AddPrimaryButton(confirmText, result: true);
            if (owner != null) dlg.Owner = owner;
            dlg.ShowDialog();
            // This is true only when the confirm button was clicked. Escape, the cancel button and
            // any other close all leave it false.
            return dlg._result;
        }

        // ── Setup & button helpers ───────────────────────────────────────────

        private void Setup(string title, string message, string windowTitle, DeliverDialogIcon icon)
        {
            // A null or blank window title falls back to "Deliver". A null heading or message is
            // shown as empty text.
            WindowTitleText.Text = string.IsNullOrWhiteSpace(windowTitle) ? "Deliver" : windowTitle;
            TitleText.Text       = title   ?? "";
            MessageText.Text     = message ?? "";
            ApplyIcon(icon);
        }

        private void ApplyIcon(DeliverDialogIcon icon)
        {
            switch (icon)
            {
                case DeliverDialogIcon.Warning:
                    // Warning builds a new brush from the colour value. The other icons use the
                    // shared brushes.
                    IconBorder.Background = new System.Windows.Media.SolidColorBrush(VelmetixColors.Warning);
                    IconText.Text         = "!";
                    break;
                case DeliverDialogIcon.Error:
                    IconBorder.Background = VelmetixColors.DangerBrush;
                    IconText.Text         = "✕";
                    break;
                case DeliverDialogIcon.Success:
                    IconBorder.Background = VelmetixColors.SuccessBrush;
                    IconText.Text         = "✓";
                    break;
                case DeliverDialogIcon.Question:
                    IconBorder.Background = VelmetixColors.BrandBrush;
                    IconText.Text         = "?";
                    break;
                // Also catches any enum value not listed above.
                default: // Info
                    IconBorder.Background = VelmetixColors.BrandBrush;
                    IconText.Text         = "i";
                    break;
            }
        }

        private void AddPrimaryButton(string text, bool result)
        {
            // FindResource throws if the style key is not found in the dialog's resources.
            var btn = new System.Windows.Controls.Button
            {
                Content    = text ?? "OK",
                Style      = (Style)FindResource("DialogPrimaryBtn"),
                MinWidth   = 84,
                Margin     = new Thickness(6, 0, 0, 0),
                IsDefault  = true,
            };
            btn.Click += (_, _) => { _result = result; Close(); };
            ButtonPanel.Children.Add(btn);
        }

        private void AddSecondaryButton(string text)
        {
            var btn = new System.Windows.Controls.Button
            {
                Content    = text ?? "Cancel",
                Style      = (Style)FindResource("DialogSecondaryBtn"),
                MinWidth   = 84,
                Margin     = new Thickness(6, 0, 0, 0),
                IsCancel   = true,
            };
            btn.Click += (_, _) => { _result = false; Close(); };
            ButtonPanel.Children.Add(btn);
        }
    }
}

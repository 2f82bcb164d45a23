using System.Windows;
using System.Windows.Input;

namespace PelveRio.ParaFlow.UI
{
    /// <summary>
    /// Modal confirmation dialog centered on its owner window.
    ///
    /// Usage:
    ///   bool ok = ConfirmDialog.Ask(this, "Title", "Message body", "Yes, do it");
    ///   if (ok) { /* confirmed */ }
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        public enum Kind
        {
            /// <summary>Generic confirm — primary button.</summary>
            Question,
            /// <summary>Caution — primary button + warning icon.</summary>
            Warning,
            /// <summary>Destructive — danger button + trash icon.</summary>
            Danger
        }

        /// <summary>
        /// Text-only setup; owner and start location are set by Ask.
        /// </summary>
        public ConfirmDialog(string title, string message,
                             string confirmText = "Confirm",
                             string cancelText = "Cancel",
                             Kind kind = Kind.Question,
                             string windowTitle = "VELMETIX Tools — Confirm")
        {
            InitializeComponent();

            TxtWindowTitle.Text   = windowTitle;
            TxtTitle.Text         = title;
            TxtMessage.Text       = message;
            BtnConfirm.Content    = confirmText;
            BtnCancel.Content     = cancelText;

            switch (kind)
            {
                case Kind.Warning:
                    TxtIcon.Text = "⚠️"; // ⚠️
                    // Warning and Question share the primary button style and differ only by icon.
                    BtnConfirm.Style = (Style)FindResource("PrimaryBtn");
                    break;
                case Kind.Danger:
                    TxtIcon.Text = "🗑"; // 🗑
                    BtnConfirm.Style = (Style)FindResource("DangerBtn");
                    break;
                default:
                    TxtIcon.Text = "❓"; // ❓
                    BtnConfirm.Style = (Style)FindResource("PrimaryBtn");
                    break;
            }
        }

        /// <summary>
        /// Show a modal confirm dialog centered on the owner window.
        /// Returns true if the user clicked the confirm button, false otherwise.
        /// </summary>
        public static bool Ask(Window? owner, string title, string message,
                               string confirmText = "Confirm",
                               Kind kind = Kind.Question,
                               string windowTitle = "VELMETIX Tools — Confirm")
        {
            // Ask does not expose cancelText, so the cancel button always reads "Cancel" through
            // this path.
            var dlg = new ConfirmDialog(title, message, confirmText: confirmText, kind: kind,
                                         windowTitle: windowTitle);
            dlg.Owner = owner;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ShowDialog returns null if closed without a result, which counts as not confirmed.
            return dlg.ShowDialog() == true;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so dragging is done from the custom title strip.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

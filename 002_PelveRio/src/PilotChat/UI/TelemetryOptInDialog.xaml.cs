using System.Windows;
using System.Windows.Input;
using PelveRio.PilotChat.Theme;

namespace PelveRio.PilotChat.UI
{
    // F22: First-run opt-in modal for anonymous usage telemetry. Themed via
    // DynamicResource (ChatPaneBg / ContentBg / BodyText / Brand / ...) so
    // flipping theme is automatic.
    public partial class TelemetryOptInDialog : Window
    {
        public TelemetryOptInDialog()
        {
            // EnsureApplied covers the case where Initialize() was not reached.
            ThemeManager.EnsureApplied();
            // EnsureApplied runs before InitializeComponent so the DynamicResource brushes already
            // sit in Application.Resources when the XAML first resolves them.
            InitializeComponent();
            // In DialogsUseFixedLight mode seed the fixed light theme into this
            // dialog's own resource scope and skip the registration, so a
            // theme flip cannot re-tint the modal. Otherwise register the scope
            // so it follows the active theme.
            if (!ThemeManager.TryHoldDialogLight(Resources))
            {
                // Registration copies the active palette into this dialog's Resources at once and
                // keeps only a weak reference, so the open dialog is retinted on later theme
                // changes without being held alive.
                ThemeManager.RegisterScope(Resources);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws when the left button is no longer pressed, so the call is
                // guarded even after the button check.
                try { DragMove(); }
                catch { /* dialog can close mid-drag; nothing to recover */ }
            }
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog already closes it; Close
            // keeps the same outcome when the window was shown modelessly.
            DialogResult = true;
            Close();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar cross, the No thanks button and Escape (IsCancel) all end here, so
            // every dismissal reads as a decline.
            DialogResult = false;
            Close();
        }
    }
}

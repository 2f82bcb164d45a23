/*
 * Modal approval prompt for a code preview: Approve records the "don't ask again" checkbox and
 * sets DialogResult to true, Deny sets it to false, and both close the window. The title bar drags
 * the window, and a grip resizes it without going below its minimum size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelveRio.PilotChat.Theme;

namespace PelveRio.PilotChat.UI
{
    public partial class CodePreviewDialog : Window
    {
        private readonly string _code;
        public bool DontAskAgain { get; private set; }

        public CodePreviewDialog(string code)
        {
            // Theme resources are ensured before InitializeComponent builds the XAML.
            ThemeManager.EnsureApplied();
            InitializeComponent();
            // Windows don't inherit Resources from their Owner, so the dialog uses light tokens explicitly.
            if (!ThemeManager.TryHoldDialogLight(Resources))
                ThemeManager.RegisterScope(Resources);
            _code = code ?? "";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any exception from DragMove is swallowed.
            if (e.ChangedButton == MouseButton.Left) { try { DragMove(); } catch { } }
        }

        private void ApproveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The == true test treats a missing checkbox or an unset state as false.
            DontAskAgain = DontAskAgainCheckbox?.IsChecked == true;
            DialogResult = true;
            Close();
        }

        private void DenyBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Ignored while maximized. Each axis changes only if the new size stays at or above
            // its minimum, so a drag past MinWidth leaves Width unchanged instead of clamping it.
            if (WindowState == WindowState.Maximized) return;
            var nw = Width + e.HorizontalChange;
            var nh = Height + e.VerticalChange;
            if (nw >= MinWidth) Width = nw;
            if (nh >= MinHeight) Height = nh;
        }
    }
}

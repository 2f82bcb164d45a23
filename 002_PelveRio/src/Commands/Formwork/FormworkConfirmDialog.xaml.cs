/*
 * Shows a modal message window with either one button (Show) or two (Confirm). Both static entry
 * points build the window through BuildDialog, which fills the texts with null fallbacks, styles
 * the icon badge and can attach a native owner window. Each entry point then sets the button texts
 * and visibility and blocks in ShowDialog. The click handlers set IsConfirmed before closing, and
 * Confirm reads it once ShowDialog returns.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PelveRio.Commands.Formwork
{
    public partial class FormworkConfirmDialog : Window
    {
        public enum DialogIcon { Info, Warning, Error, Success }

        /// <summary>
        /// False by default, so closing the window any way other than the OK button makes Confirm
        /// return false.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// Private, so the window can only be created through BuildDialog from Show or Confirm.
        /// </summary>
        private FormworkConfirmDialog() { InitializeComponent(); }

        /// <summary>
        /// Shows the message with only the OK button. The Cancel button is collapsed and no result
        /// is returned.
        /// </summary>
        public static void Show(string header, string message,
                                string buttonText = "OK",
                                string windowTitle = "VELMETIX Tools",
                                DialogIcon icon = DialogIcon.Info,
                                System.IntPtr ownerHandle = default)
        {
            var dlg = BuildDialog(header, message, windowTitle, icon, ownerHandle);
            dlg.BtnOk.Content = buttonText ?? "OK";
            dlg.BtnCancel.Visibility = Visibility.Collapsed;
            dlg.ShowDialog();
        }

        public static bool Confirm(string header, string message,
                                   string confirmText = "Continue",
                                   string cancelText = "Cancel",
                                   string windowTitle = "VELMETIX Tools",
                                   DialogIcon icon = DialogIcon.Warning,
                                   System.IntPtr ownerHandle = default)
        {
            var dlg = BuildDialog(header, message, windowTitle, icon, ownerHandle);
            dlg.BtnOk.Content     = confirmText ?? "Continue";
            dlg.BtnCancel.Content = cancelText ?? "Cancel";
            dlg.BtnCancel.Visibility = Visibility.Visible;
            dlg.ShowDialog();
            return dlg.IsConfirmed;
        }

        /// <summary>
        /// Setup shared by Show and Confirm. The caller sets button text and visibility afterwards
        /// and then calls ShowDialog.
        /// </summary>
        private static FormworkConfirmDialog BuildDialog(string header, string message,
                                                        string windowTitle, DialogIcon icon,
                                                        System.IntPtr ownerHandle)
        {
            var dlg = new FormworkConfirmDialog();
            dlg.TxtTitle.Text   = windowTitle ?? "VELMETIX Tools";
            dlg.TxtHeader.Text  = header ?? "";
            dlg.TxtMessage.Text = message ?? "";
            dlg.ApplyIcon(icon);
            // A zero handle, the default, leaves the window without an owner. A non-zero one, such
            // as the Revit main window handle, becomes the native owner through
            // WindowInteropHelper.
            if (ownerHandle != System.IntPtr.Zero)
            {
                var interop = new WindowInteropHelper(dlg);
                interop.Owner = ownerHandle;
            }
            return dlg;
        }

        /// <summary>
        /// Info, or any other value, falls to the default case and keeps the glyph and colours from
        /// the markup. The other three cases replace the glyph, its colour and the background of
        /// the parent element, which the casts require to be a Border.
        /// </summary>
        private void ApplyIcon(DialogIcon icon)
        {
            switch (icon)
            {
                case DialogIcon.Warning:
                    TxtIcon.Text       = "!";
                    TxtIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                                            System.Windows.Media.Color.FromRgb(0xE8, 0xA4, 0x1C));
                    ((System.Windows.Controls.Border)TxtIcon.Parent).Background =
                        new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xFF, 0xF8, 0xE1));
                    break;
                case DialogIcon.Error:
                    TxtIcon.Text       = "✕";
                    TxtIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                                            System.Windows.Media.Color.FromRgb(0xD6, 0x45, 0x45));
                    ((System.Windows.Controls.Border)TxtIcon.Parent).Background =
                        new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xFD, 0xEC, 0xEC));
                    break;
                case DialogIcon.Success:
                    TxtIcon.Text       = "✓";
                    TxtIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                                            System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));
                    ((System.Windows.Controls.Border)TxtIcon.Parent).Background =
                        new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xEA, 0xF5, 0xEB));
                    break;
                default:
                    break;
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the button check.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            Close();
        }

        /// <summary>
        /// The close button counts as a refusal, the same as Cancel.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            Close();
        }
    }
}

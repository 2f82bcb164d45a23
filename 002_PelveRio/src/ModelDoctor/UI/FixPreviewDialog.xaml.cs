/*
 * Shows a FixPreview modally and reports whether the user accepted it. Confirm copies the
 * preview's title, summary, safety note, lines and button text into the controls, using defaults
 * for empty values, and then blocks on ShowDialog. Apply and Cancel set DialogResult, which
 * becomes the return value.
 */
using System.Windows;
using System.Windows.Input;
using PelveRio.ModelDoctor.Fixes;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Dialog-only preview of a <see cref="FixPreview"/> before the user commits, with a clear Cancel / Apply.
    /// </summary>
    public partial class FixPreviewDialog : Window
    {
        private FixPreviewDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the preview. Returns <c>true</c> when the user clicked the confirm button, <c>false</c> when they cancelled.
        /// </summary>
        public static bool Confirm(FixPreview preview, Window owner)
        {
            if (preview == null)
            {
                // A null preview counts as declined, and no window is shown.
                return false;
            }

            var win = new FixPreviewDialog();
            win.TxtTitle.Text = string.IsNullOrEmpty(preview.Title) ? "Fix" : preview.Title;
            win.TxtSummary.Text = preview.Summary ?? "";
            win.TxtSafety.Text = preview.SafetyNote ?? "";
            win.LinesList.ItemsSource = preview.Lines;
            win.BtnApply.Content = string.IsNullOrEmpty(preview.ApplyButtonText) ? "Apply" : preview.ApplyButtonText;

            if (preview.IsDestructive)
            {
                try
                {
                    // FindResource throws when the key is missing. The catch keeps the default
                    // button style so the dialog still opens.
                    win.BtnApply.Style = win.FindResource("VelmetixDangerButton") as System.Windows.Style;
                }
                catch
                {
                    // fall through to default style
                }
            }

            if (owner != null)
            {
                win.Owner = owner;
            }
            else
            {
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // ShowDialog returns a nullable bool. A window closed without Apply yields false, so
            // only Apply produces true.
            return win.ShowDialog() == true;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be pressed, so other buttons are filtered out.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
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

/*
 * Modal message and confirmation dialog built in code on top of its XAML layout. Show and Confirm
 * each create a fresh instance, fill in the texts and icon, add buttons to the button panel and
 * then block in ShowDialog. Confirm reads the private result flag after the window closes. That
 * flag is true only when the primary button was clicked. Colours and button styles are looked up
 * as resources by key during setup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelveRio.LinkHub.UI
{
    public partial class LinkHubDialog : Window
    {
        /// <summary>
        /// Stays false unless the primary button sets it, so closing the window any other way
        /// counts as a cancel.
        /// </summary>
        private bool _result;

        /// <summary>
        /// The private constructor means dialogs can only be created through Show and Confirm.
        /// </summary>
        private LinkHubDialog() { InitializeComponent(); }

        public static void Show(
            string title,
            string message,
            string buttonText = "OK",
            string windowTitle = "LinkHub",
            Deliver.UI.DeliverDialogIcon icon = Deliver.UI.DeliverDialogIcon.Info,
            Window owner = null)
        {
            var dlg = new LinkHubDialog();
            dlg.Setup(title, message, windowTitle, icon);
            // Show never reads the result, so the value passed here has no effect.
            dlg.AddPrimaryButton(buttonText, true);
            if (owner != null) dlg.Owner = owner;
            dlg.ShowDialog();
        }

        public static bool Confirm(
            string title,
            string message,
            string confirmText = "OK",
            string cancelText = "Cancel",
            string windowTitle = "LinkHub",
            Deliver.UI.DeliverDialogIcon icon = Deliver.UI.DeliverDialogIcon.Question,
            Window owner = null)
        {
            var dlg = new LinkHubDialog();
            dlg.Setup(title, message, windowTitle, icon);
            // The secondary button is added first, so the panel shows cancel and then confirm,
            // each with an 8-pixel left margin.
            dlg.AddSecondaryButton(cancelText);
            dlg.AddPrimaryButton(confirmText, true);
            if (owner != null) dlg.Owner = owner;
            dlg.ShowDialog();
            return dlg._result;
        }

        private void Setup(string title, string message, string windowTitle, Deliver.UI.DeliverDialogIcon icon)
        {
            // A blank window title falls back to "LinkHub", and a null title or message is shown
            // as empty text.
            WindowTitleText.Text = string.IsNullOrWhiteSpace(windowTitle) ? "LinkHub" : windowTitle;
            TitleText.Text = title ?? "";
            MessageText.Text = message ?? "";
            ApplyIcon(icon);
        }

        /// <summary>
        /// FindResource throws when the key is missing, so every brush and style key used here must
        /// exist in the window's resources.
        /// </summary>
        private Brush Res(string key) { return (Brush)FindResource(key); }

        private void ApplyIcon(Deliver.UI.DeliverDialogIcon icon)
        {
            Brush chipBack, fg;
            string glyph;
            // Any value other than the four named cases, including Info, gets the brand colours
            // and an "i" glyph.
            switch (icon)
            {
                case Deliver.UI.DeliverDialogIcon.Warning:  chipBack = Res("VelmetixWarningTint"); fg = Res("VelmetixWarning"); glyph = "!"; break;
                case Deliver.UI.DeliverDialogIcon.Error:    chipBack = Res("VelmetixDangerTint"); fg = Res("VelmetixDanger"); glyph = "✕"; break;
                case Deliver.UI.DeliverDialogIcon.Success:  chipBack = Res("VelmetixSuccessTint"); fg = Res("VelmetixSuccess"); glyph = "✓"; break;
                case Deliver.UI.DeliverDialogIcon.Question: chipBack = Res("VelmetixBrandSoft"); fg = Res("VelmetixBrand"); glyph = "?"; break;
                default:                                    chipBack = Res("VelmetixBrandSoft"); fg = Res("VelmetixBrand"); glyph = "i"; break;
            }
            IconChip.Background = chipBack;
            IconGlyph.Foreground = fg;
            IconGlyph.Text = glyph;
            // The side stripe uses the same colour as the glyph, so it matches the icon.
            Stripe.Background = fg;
        }

        private void AddPrimaryButton(string text, bool confirmValue)
        {
            // IsDefault lets Enter trigger the primary button.
            var b = new Button
            {
                Content = text ?? "OK",
                Style = (Style)FindResource("VelmetixPrimaryButton"),
                MinWidth = 84,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = true
            };
            b.Click += (s, e) => { _result = confirmValue; Close(); };
            ButtonPanel.Children.Add(b);
        }

        private void AddSecondaryButton(string text)
        {
            // IsCancel lets Escape trigger this button, which records false and closes the dialog.
            var b = new Button
            {
                Content = text ?? "Cancel",
                Style = (Style)FindResource("VelmetixSecondaryButton"),
                MinWidth = 84,
                Margin = new Thickness(8, 0, 0, 0),
                IsCancel = true
            };
            b.Click += (s, e) => { _result = false; Close(); };
            ButtonPanel.Children.Add(b);
        }

        private void Banner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so other buttons are ignored to avoid
            // an exception.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            _result = false;
            Close();
        }
    }
}

/*
 * Lets the user edit a private copy of InstantClashSettings and hands that copy back only when
 * Save is clicked. Hex text boxes, preset swatches and the colour picker all end up writing a
 * box's text, and that box's TextChanged handler validates the text, stores it and repaints the
 * preview borders. The marker size has a slider and a text box that update each other. The
 * _initialising and _sizeSync flags stop handlers from reacting to text or values that the code
 * itself sets. A caller reads Result after the window closes: it is null unless Save was used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelveRio.InstantClash.Core;

namespace PelveRio.InstantClash.UI
{
    // Settings window: colors + marker size. The marker-size slider <-> textbox
    // are bidirectionally synced.
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Holds the same instance as _working after Save, so later edits to it would show through;
        /// it stays null after Close or Cancel.
        /// </summary>
        public InstantClashSettings? Result { get; private set; }

        readonly InstantClashSettings _working;
        /// <summary>
        /// Starts true so that assigning the controls in the constructor, and again during Reset,
        /// does not fire the handlers into a half-filled state.
        /// </summary>
        bool _initialising = true;
        /// <summary>
        /// Set while one marker-size control writes the other, so the second control's handler
        /// returns at once instead of echoing back.
        /// </summary>
        bool _sizeSync = false;

        public SettingsWindow(InstantClashSettings current)
        {
            InitializeComponent();

            // Copies field by field so the caller's object is left unchanged until Save hands back
            // this new instance.
            _working = new InstantClashSettings
            {
                HostColorHex = current.HostColorHex,
                LinkColorHex = current.LinkColorHex,
                MarkerColorHex = current.MarkerColorHex,
                MaxMarkerSizeMm = current.MaxMarkerSizeMm
            };

            HostHexBox.Text = _working.HostColorHex;
            LinkHexBox.Text = _working.LinkColorHex;
            MarkerHexBox.Text = _working.MarkerColorHex;
            MarkerSizeSlider.Value = _working.MaxMarkerSizeMm;
            // The text box shows the size cut to a whole number, for example 150.8 shows as "150",
            // while _working keeps the full value.
            MarkerSizeBox.Text = ((int)_working.MaxMarkerSizeMm).ToString();

            RefreshSwatches();
            _initialising = false;
        }

        // ---------------------------------------------------------------
        // Marker size
        // ---------------------------------------------------------------
        private void MarkerSizeSlider_Changed(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (_initialising || _sizeSync) return;
            // Stores the exact slider value; only the text box display is truncated.
            _working.MaxMarkerSizeMm = e.NewValue;
            _sizeSync = true;
            MarkerSizeBox.Text = ((int)e.NewValue).ToString();
            _sizeSync = false;
        }

        private void MarkerSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_initialising || _sizeSync) return;
            if (!double.TryParse(MarkerSizeBox.Text,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v)) return;
            // Clamps to 40..300: typing "500" stores 300 and moves the slider, but the box keeps
            // showing "500" until it loses focus. Unparseable text has already returned above,
            // keeping the last good size.
            v = Math.Max(40, Math.Min(300, v));
            _working.MaxMarkerSizeMm = v;
            // The slider is left alone when it is within 0.5 of the typed value; for example,
            // 120.3 with the slider at 120 moves only _working. Moving it sets _sizeSync, which
            // stops the slider handler from overwriting text the user is still typing.
            if (Math.Abs(MarkerSizeSlider.Value - v) > 0.5)
            {
                _sizeSync = true;
                MarkerSizeSlider.Value = v;
                _sizeSync = false;
            }
        }

        private void MarkerSize_LostFocus(object sender, RoutedEventArgs e)
        {
            // Snap textbox back to slider value if user typed garbage
            _sizeSync = true;
            // Uses the stored value, so clamped or unparseable input is replaced by the size
            // actually kept. _sizeSync keeps this write from going through the parse and clamp
            // path again.
            MarkerSizeBox.Text = ((int)_working.MaxMarkerSizeMm).ToString();
            _sizeSync = false;
        }

        // ---------------------------------------------------------------
        // Window actions
        // ---------------------------------------------------------------
        private void TitleBar_MouseDown(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // DragMove throws if the left button is no longer down by the time it runs. The
                // exception is swallowed so a quick click does nothing.
                try { DragMove(); } catch { }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close and Cancel both throw away the edits in the same way.
            Result = null;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = null;
            Close();
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // With the flag set, every handler returns early, so _working is assigned directly
            // below and the swatches are repainted once at the end.
            _initialising = true;
            HostHexBox.Text = "#378ADD";
            LinkHexBox.Text = "#D85A30";
            MarkerHexBox.Text = "#FFC107";
            MarkerSizeSlider.Value = 120;
            MarkerSizeBox.Text = "120";
            _working.HostColorHex = "#378ADD";
            _working.LinkColorHex = "#D85A30";
            _working.MarkerColorHex = "#FFC107";
            _working.MaxMarkerSizeMm = 120;
            _initialising = false;
            RefreshSwatches();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Result = _working;
            Close();
        }

        // ---------------------------------------------------------------
        // Hex text boxes
        // ---------------------------------------------------------------
        private void HostHex_Changed(object sender, TextChangedEventArgs e)
        {
            if (_initialising) return;
            // Text that does not normalise, such as a half-typed "#AB1", leaves the last valid
            // colour in _working and in the preview.
            var text = NormalizeHex(HostHexBox.Text);
            if (text == null) return;
            _working.HostColorHex = text;
            RefreshSwatches();
        }

        private void LinkHex_Changed(object sender, TextChangedEventArgs e)
        {
            if (_initialising) return;
            var text = NormalizeHex(LinkHexBox.Text);
            if (text == null) return;
            _working.LinkColorHex = text;
            RefreshSwatches();
        }

        private void MarkerHex_Changed(object sender, TextChangedEventArgs e)
        {
            if (_initialising) return;
            var text = NormalizeHex(MarkerHexBox.Text);
            if (text == null) return;
            _working.MarkerColorHex = text;
            RefreshSwatches();
        }

        // ---------------------------------------------------------------
        // Preset swatch click
        // ---------------------------------------------------------------
        private void Swatch_Click(object sender, RoutedEventArgs e)
        {
            // Preset buttons carry their hex string in Tag; any other sender is ignored.
            if (sender is not Button b || b.Tag is not string hex) return;

            // Walk up to the enclosing card border, then put the hex
            // into the first TextBox inside it.
            var swatchBorder = b.Parent as FrameworkElement;
            // Starts from the button's logical parent and then climbs the visual tree until it
            // reaches a Border that IsCardBorder accepts. If no such Border is found the loop ends
            // with null and nothing happens.
            while (swatchBorder != null && !(swatchBorder is Border && IsCardBorder(swatchBorder as Border)))
                swatchBorder = System.Windows.Media.VisualTreeHelper
                    .GetParent(swatchBorder) as FrameworkElement;
            var card = swatchBorder as Border;

            if (card != null)
            {
                var tb = FindFirstTextBox(card);
                // Writing the text raises that box's TextChanged handler, which validates the
                // value, stores it and repaints the swatch.
                if (tb != null) tb.Text = hex;
            }
        }

        /// <summary>
        /// Each picker writes into its own text box, so picked colours take the same validation
        /// path as typed ones.
        /// </summary>
        private void BtnHostPick_Click(object sender, RoutedEventArgs e)
            => LaunchColorDialog(hex => HostHexBox.Text = hex);

        private void BtnLinkPick_Click(object sender, RoutedEventArgs e)
            => LaunchColorDialog(hex => LinkHexBox.Text = hex);

        private void BtnMarkerPick_Click(object sender, RoutedEventArgs e)
            => LaunchColorDialog(hex => MarkerHexBox.Text = hex);

        /// <summary>
        /// Shows the Windows Forms ColorDialog, resolved at runtime via
        /// reflection, and passes the picked colour on as a #RRGGBB string.
        /// </summary>
        private void LaunchColorDialog(Action<string> apply)
        {
            try
            {
                var wfAsm = System.Reflection.Assembly.Load("System.Windows.Forms");
                var ty = wfAsm.GetType("System.Windows.Forms.ColorDialog")!;
                var drawingColorType = wfAsm.GetType("System.Windows.Forms.DialogResult")!;

                var dlg = Activator.CreateInstance(ty)!;
                ty.GetProperty("FullOpen")?.SetValue(dlg, true);
                ty.GetProperty("AnyColor")?.SetValue(dlg, true);

                // Only a result whose name is "OK" is applied. A cancelled dialog changes nothing.
                var showMethod = ty.GetMethod("ShowDialog", Type.EmptyTypes)!;
                var r = showMethod.Invoke(dlg, null);
                if (r != null && r.ToString() == "OK")
                {
                    var colorProp = ty.GetProperty("Color")!;
                    var c = colorProp.GetValue(dlg)!;
                    // c is a System.Drawing.Color. We just need R/G/B integers.
                    var drawTy = c.GetType();
                    byte rb = (byte)drawTy.GetProperty("R")!.GetValue(c)!;
                    byte gb = (byte)drawTy.GetProperty("G")!.GetValue(c)!;
                    byte bb = (byte)drawTy.GetProperty("B")!.GetValue(c)!;
                    // Formats each channel as two uppercase hex digits; for example, R=255, G=16,
                    // B=0 gives "#FF1000".
                    var hex = $"#{rb:X2}{gb:X2}{bb:X2}";
                    apply(hex);
                }
            }
            catch
            {
                // Silently degrade — text box is still editable
            }
        }

        private bool IsCardBorder(Border? b)
        {
            // A card border wraps a StackPanel with a Grid containing label + TextBox.
            if (b?.Child is not StackPanel sp) return false;
            foreach (var child in sp.Children)
            {
                if (child is Grid g)
                {
                    foreach (var inner in g.Children)
                        if (inner is TextBox) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches depth-first in child order, so it returns the TextBox that comes first in the
        /// visual tree under root.
        /// </summary>
        private TextBox? FindFirstTextBox(DependencyObject root)
        {
            if (root == null) return null;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (c is TextBox t) return t;
                var found = FindFirstTextBox(c);
                if (found != null) return found;
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------
        private static string? NormalizeHex(string? text)
        {
            // Returns null for blank input so callers keep the previous colour.
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            // A missing "#" is added, so " abc123 " becomes "#ABC123". Three-digit and eight-digit
            // forms fail the length check below.
            if (!text.StartsWith("#")) text = "#" + text;
            if (text.Length != 7) return null;
            for (int i = 1; i < 7; i++)
            {
                var c = text[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return null;
            }
            // Uppercasing gives stored values one spelling whatever case was typed.
            return text.ToUpper();
        }

        /// <summary>
        /// Repaints from _working, not from the boxes, so it shows the last valid colour even while
        /// a box holds invalid text.
        /// </summary>
        private void RefreshSwatches()
        {
            TrySetSwatch(HostSwatch,   _working.HostColorHex);
            TrySetSwatch(LinkSwatch,   _working.LinkColorHex);
            TrySetSwatch(MarkerSwatch, _working.MarkerColorHex);
        }

        private static void TrySetSwatch(Border b, string hex)
        {
            try
            {
                var c = (System.Windows.Media.Color)
                    System.Windows.Media.ColorConverter.ConvertFromString(hex);
                b.Background = new System.Windows.Media.SolidColorBrush(c);
            }
            catch
            {
                // Any string that the WPF converter rejects shows as a gray swatch instead of
                // throwing.
                b.Background = System.Windows.Media.Brushes.Gray;
            }
        }
    }
}

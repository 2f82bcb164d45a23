/*
 * Shows a TableDiffResult as a grid with one tinted cell per column. Added, removed and changed
 * cells each get their own frozen background, and removed text is struck through. When there is no
 * diff or no changes, the no-changes message is shown and Apply is disabled. Apply only raises
 * ResyncRequested and closes, so the resync is up to whoever subscribes. The rest of the window
 * handles the custom title bar, the maximize glyph and a resize grip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelveRio.Common.UI;
using PelveRio.SheetBridge.Core;

namespace PelveRio.SheetBridge.UI.Dialogs
{
    public partial class DiffDialog : Window
    {
        /// <summary>
        /// These brushes are static and shared by every dialog instance; the static constructor
        /// freezes them.
        /// </summary>
        private static readonly Brush ChangedBg =
            new SolidColorBrush(Color.FromRgb(0xFF, 0xE9, 0xB8));
        private static readonly Brush AddedBg =
            new SolidColorBrush(Color.FromRgb(0xCD, 0xEB, 0xD0));
        private static readonly Brush RemovedBg =
            new SolidColorBrush(Color.FromRgb(0xF6, 0xCE, 0xCE));

        /// <summary>
        /// Raised only from Apply_Click. The dialog does no resync of its own and sets no
        /// DialogResult.
        /// </summary>
        public event EventHandler ResyncRequested;

        static DiffDialog()
        {
            ChangedBg.Freeze();
            AddedBg.Freeze();
            RemovedBg.Freeze();
        }

        public DiffDialog(string subject, TableDiffResult diff)
        {
            InitializeComponent();
            // A null subject shows "Source" and a null diff shows an empty summary.
            TxtSubject.Text = subject ?? "Source";
            TxtSummary.Text = diff?.Summary ?? string.Empty;

            // Both a null diff and a diff without changes end here, so BuildGrid never receives
            // null.
            if (diff == null || !diff.HasChanges)
            {
                TxtNoChanges.Visibility = Visibility.Visible;
                BtnApply.IsEnabled = false;
                return;
            }

            BuildGrid(diff);
        }

        private void BuildGrid(TableDiffResult diff)
        {
            // Determine max column count across rows for table sizing.
            int maxCols = 0;
            // Rows can have different lengths, so the grid is as wide as the longest row: rows
            // with 3 and 5 cells give 5 columns.
            foreach (var row in diff.Rows)
            {
                if (row.Cells.Count > maxCols) maxCols = row.Cells.Count;
            }
            // When every row is empty, no definitions or cells are added.
            if (maxCols == 0) return;

            for (int c = 0; c < maxCols; c++)
                DiffHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int r = 0; r < diff.Rows.Count; r++)
                DiffHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var border = (Brush)FindResource("VelmetixBorder");
            var textPrimary = (Brush)FindResource("VelmetixTextPrimary");
            var textMuted = (Brush)FindResource("VelmetixTextMuted");
            var fontFamily = (FontFamily)FindResource("VelmetixFontFamily");

            for (int r = 0; r < diff.Rows.Count; r++)
            {
                var row = diff.Rows[r];
                for (int c = 0; c < maxCols; c++)
                {
                    // Positions past the end of a shorter row become null and are drawn as blank
                    // transparent cells, so grid lines stay continuous.
                    DiffCell cell = c < row.Cells.Count ? row.Cells[c] : null;

                    Brush bg = Brushes.Transparent;
                    string text = string.Empty;
                    bool strikethrough = false;
                    string tooltip = null;

                    if (cell != null)
                    {
                        // Added and unchanged cells show NewText; Removed shows OldText struck
                        // through in muted color. Changed shows NewText and keeps the old value in
                        // a tooltip. Any kind not listed falls to default with no tint.
                        switch (cell.Kind)
                        {
                            case DiffKind.Added:
                                bg = AddedBg;
                                text = cell.NewText;
                                break;
                            case DiffKind.Removed:
                                bg = RemovedBg;
                                text = cell.OldText;
                                strikethrough = true;
                                break;
                            case DiffKind.Changed:
                                bg = ChangedBg;
                                text = cell.NewText;
                                // With OldText "12" the tooltip reads "was: 12". With an empty or
                                // null OldText it reads "(was empty)".
                                tooltip = string.IsNullOrEmpty(cell.OldText)
                                    ? "(was empty)"
                                    : "was: " + cell.OldText;
                                break;
                            default:
                                text = cell.NewText;
                                break;
                        }
                    }

                    var tb = new TextBlock
                    {
                        Text = text ?? string.Empty,
                        FontFamily = fontFamily,
                        FontSize = 11.5,
                        Foreground = cell != null && cell.Kind == DiffKind.Removed ? textMuted : textPrimary,
                        Margin = new Thickness(7, 3, 7, 3),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 240,
                    };
                    if (strikethrough) tb.TextDecorations = TextDecorations.Strikethrough;
                    if (tooltip != null) tb.ToolTip = tooltip;

                    // Right and bottom borders only, so adjacent cells share single lines.
                    var cellBorder = new Border
                    {
                        Background = bg,
                        BorderBrush = border,
                        BorderThickness = new Thickness(0, 0, 1, 1),
                        Child = tb,
                    };
                    Grid.SetRow(cellBorder, r);
                    Grid.SetColumn(cellBorder, c);
                    DiffHost.Children.Add(cellBorder);
                }
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            VelmetixTitleBarBehavior.HandleMouseDown(this, e);
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void BtnMaximize_Click(object sender, RoutedEventArgs e) { VelmetixTitleBarBehavior.ToggleMaximize(this); }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // The button is found by name at run time, and the handler returns early if it or its
            // template is not there yet.
            var btn = FindName("BtnMaximize") as Button;
            if (btn?.Template == null) return;
            var maxGlyph = btn.Template.FindName("MaximizeGlyph", btn) as System.Windows.Shapes.Path;
            var restoreGlyph = btn.Template.FindName("RestoreGlyph", btn) as System.Windows.Shapes.Path;
            if (maxGlyph == null || restoreGlyph == null) return;
            bool isMaximized = WindowState == WindowState.Maximized;
            maxGlyph.Visibility = isMaximized ? Visibility.Collapsed : Visibility.Visible;
            restoreGlyph.Visibility = isMaximized ? Visibility.Visible : Visibility.Collapsed;
            btn.ToolTip = isMaximized ? "Restore" : "Maximize";
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Subscribers run while the dialog is still open, before Close.
            ResyncRequested?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Resizing is ignored while maximized, because a size change would not show until the
            // window is restored.
            if (WindowState == WindowState.Maximized) return;
            double newW = Width + e.HorizontalChange;
            double newH = Height + e.VerticalChange;
            // Width and height are checked separately and a change below the minimum is dropped,
            // not clamped. With Width 600, MinWidth 500 and a change of -150, the width stays 600.
            if (newW >= MinWidth) Width = newW;
            if (newH >= MinHeight) Height = newH;
        }
    }
}

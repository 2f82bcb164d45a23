/*
 * Hosts an AddSourceViewModel as a dialog and carries out the view actions it asks for. When the
 * view model raises BrowseRequested, a file picker runs and the chosen path is written back to
 * FilePath. CloseRequested turns into the dialog result. Each change of the Preview property
 * rebuilds the preview area, either as one image or as a grid of styled cells. The three
 * subscriptions made in the constructor are removed on Closed, so the view model stops holding
 * delegates that point at this window.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PelveRio.Common.UI;
using PelveRio.SheetBridge.UI.ViewModels;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.UI.Dialogs
{
    public partial class AddSourceDialog : Window
    {
        /// <summary>
        /// Also serves as DataContext, so XAML bindings and these code-behind handlers read the
        /// same instance.
        /// </summary>
        private AddSourceViewModel _vm;

        public AddSourceDialog(AddSourceViewModel vm)
        {
            InitializeComponent();
            // A null view model is rejected before any event is subscribed, so the Closed handler
            // never has to unsubscribe from null.
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            DataContext = _vm;
            _vm.BrowseRequested += OnBrowseRequested;
            _vm.CloseRequested += OnCloseRequested;
            _vm.PropertyChanged += OnVmPropertyChanged;

            Closed += (s, e) =>
            {
                _vm.BrowseRequested -= OnBrowseRequested;
                _vm.CloseRequested -= OnCloseRequested;
                _vm.PropertyChanged -= OnVmPropertyChanged;
            };
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            VelmetixTitleBarBehavior.HandleMouseDown(this, e);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void BtnMaximize_Click(object sender, RoutedEventArgs e) { VelmetixTitleBarBehavior.ToggleMaximize(this); }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // The glyphs are named inside the button's control template, not in the window, so
            // they are looked up through Template.FindName with the button as templated parent. If
            // the button, its template or either glyph is missing, nothing changes.
            if (BtnMaximize == null) return;
            var template = BtnMaximize.Template;
            if (template == null) return;
            var maxGlyph = template.FindName("MaximizeGlyph", BtnMaximize) as System.Windows.Shapes.Path;
            var restoreGlyph = template.FindName("RestoreGlyph", BtnMaximize) as System.Windows.Shapes.Path;
            if (maxGlyph == null || restoreGlyph == null) return;
            bool isMaximized = WindowState == WindowState.Maximized;
            maxGlyph.Visibility = isMaximized ? Visibility.Collapsed : Visibility.Visible;
            restoreGlyph.Visibility = isMaximized ? Visibility.Visible : Visibility.Collapsed;
            BtnMaximize.ToolTip = isMaximized ? "Restore" : "Maximize";
        }

        private void OnBrowseRequested(object sender, EventArgs e)
        {
            // The first filter entry is the default and joins every supported extension. The last
            // entry lets the user pick any file.
            var dlg = new OpenFileDialog
            {
                Title = "Pick a source file",
                Filter =
                    "All supported (*.xlsx;*.xlsm;*.csv;*.tsv;*.docx;*.doc;*.docm;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif)|*.xlsx;*.xlsm;*.csv;*.tsv;*.docx;*.doc;*.docm;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif"
                    + "|Excel files (*.xlsx;*.xlsm)|*.xlsx;*.xlsm"
                    + "|CSV / TSV (*.csv;*.tsv)|*.csv;*.tsv"
                    + "|Word documents (*.docx;*.doc;*.docm)|*.docx;*.doc;*.docm"
                    + "|PDF (*.pdf)|*.pdf"
                    + "|Images (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif"
                    + "|All files (*.*)|*.*",
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, and only true means a file was picked. On cancel
            // FilePath keeps its old value.
            if (dlg.ShowDialog(this) == true)
            {
                _vm.FilePath = dlg.FileName;
            }
        }

        private void OnCloseRequested(object sender, bool ok)
        {
            // The bool supplied by the view model becomes the ShowDialog result seen by whoever
            // opened this dialog.
            DialogResult = ok;
            Close();
        }

        private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This is a plain string match against the name the view model raises. ViewModelBase
            // fills that name from the property itself, so it stays "Preview" unless the property
            // is renamed.
            if (e.PropertyName == "Preview")
            {
                RebuildPreview(_vm.Preview);
            }
        }

        private void RebuildPreview(PreviewData preview)
        {
            // ItemsSource must be cleared before Items.Clear, because WPF throws when Items is
            // changed while an ItemsSource is bound.
            PreviewHost.ItemsSource = null;
            PreviewHost.Items.Clear();
            // A null preview leaves the area empty.
            if (preview == null) return;

            // Image preview path: a single Image element fills the area.
            if (!string.IsNullOrEmpty(preview.ThumbnailImagePath)
                && File.Exists(preview.ThumbnailImagePath))
            {
                // If LoadBitmapDecoupled fails, Source is null and an empty Image is still added.
                // The table branch below is not tried.
                var img = new Image
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Source = LoadBitmapDecoupled(preview.ThumbnailImagePath)
                };
                PreviewHost.Items.Add(img);
                // An existing thumbnail file takes priority, so row data is ignored whenever an
                // image is shown.
                return;
            }

            // With no rows nothing is drawn, even if ColumnCount is non-zero.
            if (preview.RowCount == 0) return;

            var grid = new Grid();
            // Every column is a fixed 110 units wide and rows size to content, so 4 columns give a
            // 440-unit table whatever the text length; long text is trimmed with an ellipsis.
            for (int c = 0; c < preview.ColumnCount; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            for (int r = 0; r < preview.RowCount; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int r = 0; r < preview.RowCount; r++)
            {
                var row = preview.Cells[r];
                // Ragged rows are allowed: with ColumnCount 4 and a row of 2 cells, columns 2 and
                // 3 of that row stay blank, and cells beyond ColumnCount are not shown.
                for (int c = 0; c < preview.ColumnCount && c < row.Count; c++)
                {
                    var cell = row[c];
                    var border = BuildCellBorder(cell);
                    Grid.SetRow(border, r);
                    Grid.SetColumn(border, c);
                    grid.Children.Add(border);
                }
            }
            PreviewHost.Items.Add(grid);
        }

        /// <summary>
        /// Load a BitmapImage with CacheOption=OnLoad so the file handle is released
        /// as soon as the bitmap is decoded. Avoids locking the user's picked file.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage LoadBitmapDecoupled(string path)
        {
            // Any failure, such as a relative path that the Absolute Uri rejects or an unreadable
            // file, yields null instead of an exception.
            try
            {
                var b = new System.Windows.Media.Imaging.BitmapImage();
                b.BeginInit();
                b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                b.UriSource = new Uri(path, UriKind.Absolute);
                b.EndInit();
                // Freezing makes the decoded bitmap immutable, so it can be shared without change
                // notifications.
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        private System.Windows.Controls.Border BuildCellBorder(PreviewCell cell)
        {
            // Colors that are missing or cannot be parsed fall back to a transparent background
            // and the theme's primary text brush.
            Brush bg = TryParseBrush(cell.BackgroundHex) ?? Brushes.Transparent;
            Brush fg = TryParseBrush(cell.ForegroundHex) ?? (Brush)FindResource("VelmetixTextPrimary");

            var tb = new System.Windows.Controls.TextBlock
            {
                Text = cell.Text ?? string.Empty,
                Foreground = fg,
                FontWeight = cell.IsBold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 11,
                Margin = new System.Windows.Thickness(6, 2, 6, 2),
                FontFamily = (System.Windows.Media.FontFamily)FindResource("VelmetixFontFamily"),
                TextAlignment = cell.IsNumeric ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Left,
            };

            // Only the right and bottom edges are drawn, so neighbouring cells share one grid line
            // instead of doubling it.
            return new System.Windows.Controls.Border
            {
                Background = bg,
                BorderBrush = (Brush)FindResource("VelmetixBorder"),
                BorderThickness = new System.Windows.Thickness(0, 0, 1, 1),
                Child = tb,
                MinHeight = 22,
            };
        }

        private static Brush TryParseBrush(string hex)
        {
            // Null or empty returns null without creating a converter. Strings BrushConverter
            // can't read, for example "#GG", throw inside and are turned into null by the catch.
            if (string.IsNullOrEmpty(hex)) return null;
            try
            {
                var conv = new BrushConverter();
                return conv.ConvertFromString(hex) as Brush;
            }
            catch { return null; }
        }
    }
}

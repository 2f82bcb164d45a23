/*
 * Code-behind for the main bridge window. It creates the view model with dialog callbacks, asks
 * before closing while rows are still pending, and runs the custom title bar, resize grip and Open
 * menu. List selection changes are copied into each row's IsSelected flag and then drive the
 * inspector preview. The preview shows a cached render or image file directly, or reads an
 * Excel/CSV preview on a worker thread and paints a small grid back on the dispatcher. An
 * incrementing token lets only the newest preview request write to the preview host.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Sources;
using PelveRio.SheetBridge.UI.Dialogs;
using PelveRio.SheetBridge.UI.ViewModels;

namespace PelveRio.SheetBridge.UI
{
    public partial class SheetBridgeWindow : Window
    {
        /// <summary>
        /// Created in the constructor, also set as DataContext, and shut down from the Closed
        /// handler.
        /// </summary>
        private readonly SheetBridgeViewModel _vm;

        // Reentrancy guard for the ListBox ↔ row.IsSelected two-way sync (a per-row
        // property-changed handler would otherwise recurse).
        private bool _suppressSelectionSync;

        // Monotonic token so out-of-order off-thread preview reads can't overwrite a newer selection.
        private int _inspectorToken;

        // Shared readers for the inspector preview.
        private readonly ExcelSourceReader _excelReader = new ExcelSourceReader();
        /// <summary>
        /// Both readers are created once and reused for every preview read on the worker thread, so
        /// overlapping reads for quickly changed selections can use the same instance.
        /// </summary>
        private readonly CsvSourceReader _csvReader = new CsvSourceReader();

        public SheetBridgeWindow(UIApplication uiapp)
        {
            InitializeComponent();
            // The two callbacks let the view model open modal dialogs owned by this window without
            // knowing about the dialog types.
            _vm = new SheetBridgeViewModel(uiapp, ShowAddSourceDialog, ShowExportScheduleDialog, this);
            DataContext = _vm;
            // Closing may cancel the close, and Closed only fires when a close goes through, so a
            // cancelled close leaves the view model running.
            Closing += OnWindowClosing;
            Closed += (s, e) => _vm?.Shutdown();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // A missing view model counts as zero pending rows, so the window closes without a
            // prompt.
            var pending = _vm?.PendingCount ?? 0;
            if (pending == 0) return;

            IntPtr owner;
            // If the handle lookup throws, the dialog opens with no owner instead of failing the
            // close.
            try { owner = new WindowInteropHelper(this).Handle; } catch { owner = IntPtr.Zero; }

            bool discard = VelmetixConfirmDialog.Show(
                "SheetBridge — Unapplied Changes",
                $"Discard {pending} pending row(s)?",
                "These rows are staged in memory only. Closing the window throws them away. Use Apply to commit them to Revit first.",
                "Discard & Close",
                "Keep Working",
                VelmetixConfirmIntent.Warning,
                owner);

            // Choosing Keep Working cancels the close; choosing Discard lets it go on, and Closed
            // then calls Shutdown.
            if (!discard) e.Cancel = true;
        }

        private bool? ShowAddSourceDialog(AddSourceViewModel addVm)
        {
            // Setting Owner keeps the modal dialog tied to this window; ShowDialog blocks and
            // returns its true/false/null result to the view model.
            return new AddSourceDialog(addVm) { Owner = this }.ShowDialog();
        }

        private bool? ShowExportScheduleDialog(ExportScheduleViewModel exportVm)
        {
            return new ExportScheduleDialog(exportVm) { Owner = this }.ShowDialog();
        }

        // ── Custom chrome: draggable bar + own buttons + resize grip ──

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            VelmetixTitleBarBehavior.HandleMouseDown(this, e);
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            VelmetixTitleBarBehavior.ToggleMaximize(this);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>Swap glyph + tooltip when the window is maximized vs restored.</summary>
        private void Window_StateChanged(object sender, System.EventArgs e)
        {
            // StateChanged can fire before the button template is applied, so each lookup returns
            // early and leaves the glyphs as they are.
            if (BtnMaximize == null) return;
            var tpl = BtnMaximize.Template;
            if (tpl == null) return;
            // The glyphs are named inside the button's control template, so they must be found
            // through the template with the button as templated parent.
            if (!(tpl.FindName("MaximizeGlyph", BtnMaximize) is System.Windows.Shapes.Path maxGlyph)) return;
            if (!(tpl.FindName("RestoreGlyph", BtnMaximize) is System.Windows.Shapes.Path restoreGlyph)) return;

            bool isMaximized = WindowState == WindowState.Maximized;
            maxGlyph.Visibility = isMaximized ? Visibility.Collapsed : Visibility.Visible;
            restoreGlyph.Visibility = isMaximized ? Visibility.Visible : Visibility.Collapsed;
            BtnMaximize.ToolTip = isMaximized ? "Restore" : "Maximize";
        }

        private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Dragging the grip while maximized is ignored.
            if (WindowState == WindowState.Maximized) return;
            // Each axis is checked on its own: with MinWidth 600 and Width 620, a change of -40
            // gives 580, which is rejected, so Width stays 620 and is not clamped to 600.
            double newW = Width + e.HorizontalChange;
            double newH = Height + e.VerticalChange;
            if (newW >= MinWidth) Width = newW;
            if (newH >= MinHeight) Height = newH;
        }

        // ── Open button → popup menu ──
        // Click simply opens the ContextMenu (anchored at the button).

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            var menu = btn.ContextMenu;
            if (menu == null) return;
            menu.PlacementTarget = btn;
            // Top placement opens the menu above the button.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            // The popup is a top-level window, so it does NOT inherit DataContext.
            // Mirror the window's ViewModel so menu items can bind to it.
            menu.DataContext = DataContext;
            menu.IsOpen = true;
        }

        // ── Inspector preview: decoupled off-thread read → first-paint Image ──

        private void CardList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting IsSelected can feed back into the ListBox selection through binding and
            // raise this event again; the flag makes that nested call return at once.
            if (_suppressSelectionSync) return;
            _suppressSelectionSync = true;
            try
            {
                // Keep the materialized BridgeRowViewModel.IsSelected flags in step with the
                // ListBox selection.
                var listBox = (System.Windows.Controls.ListBox)sender;
                // A hash set keeps the membership check per item constant-time.
                var selected = new System.Collections.Generic.HashSet<object>(listBox.SelectedItems.Cast<object>());
                foreach (var item in listBox.Items)
                {
                    if (item is BridgeRowViewModel vm)
                    {
                        bool shouldSelect = selected.Contains(item);
                        // Writes only when the flag differs, to avoid extra change notifications.
                        if (vm.IsSelected != shouldSelect) vm.IsSelected = shouldSelect;
                    }
                }
            }
            finally
            {
                _suppressSelectionSync = false;
            }

            // Runs after the guard is cleared. In a multi-selection SelectedItem is a single item,
            // and anything that is not a row becomes null and shows "No preview".
            RefreshInspectorPreview(((System.Windows.Controls.ListBox)sender).SelectedItem as BridgeRowViewModel);
        }

        private void RefreshInspectorPreview(BridgeRowViewModel row)
        {
            if (InspectorPreviewHost == null) return;
            // The token is bumped before any early return, so a read still running for an earlier
            // row becomes stale even when the new row is shown at once.
            var token = ++_inspectorToken;

            if (row?.Link == null)
            {
                InspectorPreviewHost.Content = BuildPreviewNote("No preview");
                return;
            }

            try
            {
                var link = row.Link;

                // If there's a cached render PNG, show it directly (no re-render).
                string cachedPng = null;
                // Order of choice: render cache file first, then an image source file, then a
                // tabular read.
                if (!string.IsNullOrEmpty(link.RenderCachePath) && File.Exists(link.RenderCachePath))
                    cachedPng = link.RenderCachePath;
                else if (link.Source == SourceType.Image && !string.IsNullOrEmpty(link.SourcePath) && File.Exists(link.SourcePath))
                    cachedPng = link.SourcePath; // an image source itself is the picture

                if (cachedPng != null)
                {
                    // If the bitmap fails to load, the code falls through to the Excel/CSV branch
                    // or to "No preview".
                    var bmp = LoadBitmapDecoupled(cachedPng);
                    if (bmp != null)
                    {
                        InspectorPreviewHost.Content = new Image
                        {
                            Source = bmp,
                            Stretch = Stretch.Uniform,
                            StretchDirection = StretchDirection.DownOnly,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        };
                        return;
                    }
                }

                // Excel / CSV tabular preview via the per-kind preview reader off-thread.
                if (link.Source == SourceType.Excel || link.Source == SourceType.CSV)
                {
                    if (string.IsNullOrEmpty(link.SourcePath) || !File.Exists(link.SourcePath))
                    {
                        InspectorPreviewHost.Content = BuildPreviewNote("Source file missing");
                        return;
                    }

                    ISourceReader reader = link.Source == SourceType.Excel ? (ISourceReader)_excelReader : _csvReader;
                    // The lambda captures these local values, so the worker uses what the link
                    // held when the read began.
                    var path = link.SourcePath;
                    var ws = link.WorksheetName;
                    var rn = link.RegionName;
                    var region = link.Region;
                    InspectorPreviewHost.Content = BuildPreviewNote("Loading…");
                    StaWorker.Run(() =>
                    {
                        PreviewData captured = null;
                        // Any exception from the read becomes null, which is later shown as "No
                        // preview".
                        try { captured = reader.ReadPreview(path, ws, region, rn, 8, 4); }
                        catch { captured = null; }
                        // The result is handed back to the UI thread, where the preview elements
                        // are built and assigned.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // For example, selecting row A (token 1) then row B (token 2): when
                            // A's read finishes late, it sees 1 ≠ 2 and is dropped.
                            if (token != _inspectorToken || InspectorPreviewHost == null) return; // stale
                            if (captured == null || captured.RowCount == 0)
                                InspectorPreviewHost.Content = BuildPreviewNote("No preview");
                            else
                                InspectorPreviewHost.Content = BuildMiniGrid(captured);
                        }));
                    });
                    return;
                }

                InspectorPreviewHost.Content = BuildPreviewNote("No preview");
            }
            catch
            {
                // Covers failures in the synchronous part only; failures on the worker are handled
                // inside the lambda.
                InspectorPreviewHost.Content = BuildPreviewNote("Preview unavailable");
            }
        }

        private UIElement BuildPreviewNote(string text)
        {
            // A muted, centred note with vertical margin, so the preview area keeps some height
            // when empty.
            return new TextBlock
            {
                Text = text,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("VelmetixFontFamily"),
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("VelmetixTextMuted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 40)
            };
        }

        private UIElement BuildMiniGrid(PreviewData data)
        {
            var grid = new Grid();
            // The grid is capped at 4 columns and 8 rows whatever the preview holds; a 10×6
            // preview shows as 8×4.
            int cols = Math.Min(data.ColumnCount, 4);
            int rows = Math.Min(data.RowCount, 8);
            for (int c = 0; c < cols; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            for (int r = 0; r < rows; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var border = (System.Windows.Media.Brush)FindResource("VelmetixBorder");
            var fg = (System.Windows.Media.Brush)FindResource("VelmetixTextPrimary");

            for (int r = 0; r < rows; r++)
            {
                // A row with fewer cells than the column count leaves its trailing grid cells
                // empty.
                var cells = data.Cells[r];
                for (int c = 0; c < cols && c < cells.Count; c++)
                {
                    var cell = cells[c];
                    System.Windows.Media.Brush bg = System.Windows.Media.Brushes.Transparent;
                    if (!string.IsNullOrEmpty(cell.BackgroundHex))
                    {
                        // A colour string the converter cannot parse falls back to transparent
                        // instead of breaking the grid.
                        try { bg = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(cell.BackgroundHex); }
                        catch { bg = System.Windows.Media.Brushes.Transparent; }
                    }

                    var tb = new TextBlock
                    {
                        Text = cell.Text ?? string.Empty,
                        FontFamily = (System.Windows.Media.FontFamily)FindResource("VelmetixFontFamily"),
                        FontSize = 10.5,
                        FontWeight = cell.IsBold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                        Foreground = fg,
                        Margin = new Thickness(5, 2, 5, 2),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 130
                    };
                    var cellBorder = new Border
                    {
                        Background = bg,
                        BorderBrush = border,
                        BorderThickness = new Thickness(0, 0, 1, 1),
                        Child = tb
                    };
                    Grid.SetRow(cellBorder, r);
                    Grid.SetColumn(cellBorder, c);
                    grid.Children.Add(cellBorder);
                }
            }
            return grid;
        }

        // Decouple the PNG from the file handle immediately so the file isn't kept locked.
        private static BitmapImage LoadBitmapDecoupled(string path)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit and then releases the file handle.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // The image is decoded at 600 px wide, and its height is scaled to keep the aspect
                // ratio.
                bmp.DecodePixelWidth = 600; // cheap decode, plenty for the preview card
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                // Freezing makes the bitmap read-only and shareable across threads.
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                // Null tells the caller to fall back to the other preview paths.
                return null;
            }
        }
    }
}

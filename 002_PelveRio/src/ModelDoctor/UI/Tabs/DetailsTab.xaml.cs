using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.Core;
using PelveRio.ModelDoctor.Details;
using Microsoft.Win32;

namespace PelveRio.ModelDoctor.UI.Tabs
{
    /// <summary>
    /// The findings explorer.
    ///
    /// Layout: a check picker on the left, the selected check's rows in a grid on the
    /// right, and a toolbar above the grid for search / group / tick. Actions
    /// live in a bar under the grid because they change as the finding changes.
    ///
    /// Live exploration (search, sort, group) is deliberately free - none of it touches
    /// Revit, it just re-presents the captured rows. Only "Load" and the action buttons
    /// raise the external event, so the UI never stutters behind a wall of model reads.
    /// </summary>
    public partial class DetailsTab : UserControl
    {
        #region Wiring

        public event Action ModelChanged;

        private ExternalEvent _event;
        private DetailsEventHandler _handler;
        private DetailTable _table;
        private ListCollectionView _view;
        private string _pendingCheckId;
        private bool _busy;
        /// <summary>
        /// _ready stays false until Init runs and again after ReleaseRevitResources, and every
        /// Revit request checks it first.
        /// </summary>
        private bool _ready;

        // The ticks the user had when they pressed the tick cell. The grid's own
        // click-through can reset what is highlighted before anything else sees
        // the click, so the tick handler cannot read the grid afterwards.
        private List<DetailRow> _tickSnapshot;
        private bool _tickPropagating;

        private List<DetailRow> _rows = new List<DetailRow>();

        // Per-column filters, one VM per captured column, kept in column order.
        private readonly List<DetailColumnHeaderVm> _headers =
            new List<DetailColumnHeaderVm>();

        public DetailsTab()
        {
            InitializeComponent();
        }

        /// <summary>Called once from the window, on the UI thread.</summary>
        public void Init(UIApplication app)
        {
            // Creating the ExternalEvent has to happen on Revit's UI thread, which is why this is
            // done in Init and not in the constructor.
            _handler = new DetailsEventHandler();
            _event = ExternalEvent.Create(_handler);
            _ready = true;
        }

        internal void SetOwnerHwnd(IntPtr hwnd)
        {
            if (_handler != null) _handler.OwnerHwnd = hwnd;
        }

        internal void ReleaseRevitResources()
        {
            // Disposal can throw after Revit has started shutting down. The fields are cleared
            // regardless, so every later action returns early.
            try { if (_event != null) _event.Dispose(); } catch { }
            _event = null;
            _handler = null;
            _ready = false;
        }

        #endregion

        #region Population

        /// <summary>
        /// Called by the host after every scan. Rebuilds the check rail from whichever
        /// checks actually produce drill-down output; everything else is absent rather
        /// than inert.
        /// </summary>
        public void SetScan(ScanResult result)
        {
            // The selection is read before ItemsSource is replaced, because replacing the source
            // clears the ListBox selection.
            string keep = SelectedCheckId();
            var vms = new List<DetailCheckVm>();

            if (result != null && result.Diagnostics != null)
                foreach (var d in result.Diagnostics)
                {
                    if (d == null || !DetailRegistry.Has(d.Id)) continue;
                    vms.Add(BuildRailRow(d));
                }

            CheckList.ItemsSource = vms;

            if (vms.Count == 0)
            {
                ShowEmpty("Run a scan on the Overview tab, then pick a finding here to see every item behind it.");
                return;
            }

            // Keep the user where they were when "Refresh" is pressed after a fix.
            var sameAsBefore = vms.FirstOrDefault(x => x.CheckId == keep);
            // Setting SelectedItem raises SelectionChanged, and that event starts the load. No
            // explicit Load call is needed here.
            if (sameAsBefore != null)
                CheckList.SelectedItem = sameAsBefore;
            // Otherwise leave them on the start screen - loading is an explicit act.
        }

        private static DetailCheckVm BuildRailRow(Diagnostic d)
        {
            string count;
            Brush dot, badgeBg, badgeFg;

            // The order matters. An unsupported check shows "n/a" even if it also reports an error
            // or a zero count, and an error wins over "clean".
            if (!d.Supported)
            {
                count = "n/a"; dot = Palette.Muted; badgeBg = Palette.SurfaceMuted; badgeFg = Palette.Muted;
            }
            else if (d.HasError)
            {
                count = "error"; dot = Palette.Danger; badgeBg = Palette.DangerTint; badgeFg = Palette.Danger;
            }
            else if (d.Count == 0)
            {
                count = "clean"; dot = Palette.Success; badgeBg = Palette.SuccessTint; badgeFg = Palette.Success;
            }
            else
            {
                // This uses the current culture, so for example 1234 shows as "1,234" under an
                // English culture.
                count = d.Count.ToString("N0");
                switch (d.Severity)
                {
                    case DiagnosticSeverity.Critical: dot = Palette.Danger; badgeBg = Palette.DangerTint; badgeFg = Palette.Danger; break;
                    case DiagnosticSeverity.Warning: dot = Palette.Warning; badgeBg = Palette.WarningTint; badgeFg = Palette.WarningText; break;
                    case DiagnosticSeverity.Cleanup: dot = Palette.Brand; badgeBg = Palette.BrandSoft; badgeFg = Palette.Brand; break;
                    default: dot = Palette.Muted; badgeBg = Palette.SurfaceMuted; badgeFg = Palette.Muted; break;
                }
            }

            return new DetailCheckVm
            {
                CheckId = d.Id,
                Title = d.Title,
                CountText = count,
                DotBrush = dot,
                BadgeBackground = badgeBg,
                BadgeForeground = badgeFg,
            };
        }

        private string SelectedCheckId()
        {
            var vm = CheckList == null ? null : CheckList.SelectedItem as DetailCheckVm;
            return vm == null ? null : vm.CheckId;
        }

        /// <summary>
        /// Jumps here from the Overview's "Show details". Selecting the check in the
        /// rail is what loads it.
        /// </summary>
        public void ShowCheck(string checkId)
        {
            // This is remembered even when the rail has no items yet or lacks this id, in which
            // case the method returns without loading.
            _pendingCheckId = checkId;
            var src = CheckList.ItemsSource as List<DetailCheckVm>;
            if (src == null) return;

            var vm = src.FirstOrDefault(x => x.CheckId == checkId);
            if (vm == null) return;

            // Selection change is what normally triggers the load. If the check is
            // already selected, reloading it is what "take me there" should mean.
            if (CheckList.SelectedItem == vm)
                Load(checkId);
            else
                CheckList.SelectedItem = vm;
        }

        #endregion

        #region Loading

        private void CheckList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var id = SelectedCheckId();
            if (string.IsNullOrEmpty(id)) return;
            Load(id);
        }

        private void Load(string checkId)
        {
            if (!_ready || _event == null || _handler == null) return;
            // Only one request can be in flight at a time. A selection change made while a load or
            // action is running is dropped, not queued.
            if (_busy) return;

            _busy = true;
            ShowStatus("Loading...");
            // The request carries this tab's Dispatcher and the OnLoaded callback. The model read
            // itself runs only when Revit services the raised external event.
            _handler.RequestLoad(checkId, Dispatcher, OnLoaded);
            _event.Raise();
        }

        private void OnLoaded(DetailTable table)
        {
            // _busy is cleared before any early return, so a failed or cancelled load cannot lock
            // out later loads.
            _busy = false;

            if (table == null)
            {
                ShowStatus("Could not load this finding.");
                return;
            }
            if (table.Cancelled)
            {
                ShowStatus("Cancelled - the list was left as it was.");
                return;
            }

            Apply(table);
            ShowStatus("");
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            var id = SelectedCheckId();
            if (!string.IsNullOrEmpty(id)) Load(id);
        }

        /// <summary>
        /// (Re)builds the grid from a captured table. Rows do not have to carry every
        /// column, so cells are bound defensively - a missing key just shows blank.
        /// </summary>
        private void Apply(DetailTable table)
        {
            _table = table;
            _rows = table.Rows ?? new List<DetailRow>();
            // Each row's search text is fixed once per load, so FilterRow can match against it on
            // every keystroke without rebuilding it.
            foreach (var r in _rows) r.FreezeSearchBlob();

            TxtTitle.Text = string.IsNullOrEmpty(table.Title) ? "Details" : table.Title;
            TxtDescription.Text = table.Description ?? "";

            // An error takes priority over an unsupported table. Both paths clear the grid so rows
            // from a previous finding are not left on screen.
            if (table.HasError)
            {
                Toolbar.Visibility = Visibility.Collapsed;
                ActionBar.Visibility = Visibility.Collapsed;
                Grid.ItemsSource = null;
                ShowEmpty("This finding could not be read: " + table.ErrorMessage);
                return;
            }

            if (!table.Supported)
            {
                Toolbar.Visibility = Visibility.Collapsed;
                Grid.ItemsSource = null;

                // An unsupported table can still offer an honest remedy (pointing at
                // the place that already does the job). Show just those as the only
                // actions on the bar - there is no grid to act on.
                BuildCheckActions(table);
                GenericActions.Visibility = Visibility.Collapsed;
                ActionBar.Visibility = table.Actions.Count > 0
                    ? Visibility.Visible : Visibility.Collapsed;

                ShowEmpty(table.UnsupportedReason ?? "Not available in this context.");
                return;
            }

            BuildColumns(table);
            BuildGroupOptions(table);
            BuildCheckActions(table);

            // A fresh view is created on every Apply, so any earlier sort and grouping are dropped
            // along with the old rows.
            _view = new ListCollectionView(_rows);
            _view.Filter = FilterRow;
            Grid.ItemsSource = _view;

            Toolbar.Visibility = Visibility.Visible;
            ActionBar.Visibility = Visibility.Visible;
            GenericActions.Visibility = Visibility.Visible;
            TxtEmpty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_rows.Count == 0)
                TxtEmpty.Text = "Nothing to show - this finding is clean.";

            // Grouping runs after the view exists because ApplyGrouping does nothing while _view
            // is null.
            ApplyGrouping();
            UpdateCounts();
        }

        private void ShowEmpty(string text)
        {
            TxtEmpty.Text = text;
            TxtEmpty.Visibility = Visibility.Visible;
            UpdateCounts();
        }

        #endregion

        #region Grid construction

        private void BuildColumns(DetailTable table)
        {
            // The old header VMs are unhooked first, so filters from a previously loaded finding
            // can no longer refresh the new view.
            ResetColumnFilters();
            // Any half-finished tick gesture from the previous grid is discarded with its rows.
            _tickSnapshot = null;
            Grid.Columns.Clear();

            // The tick column first, then one text column per captured column.
            // TryFindResource degrades to the default look if the template is absent.
            Grid.Columns.Add(BuildTickColumn());

            _headers.Clear();
            var headerTemplate = TryFindResource("MdColumnHeaderTemplate") as DataTemplate;

            foreach (var col in table.Columns)
            {
                if (col == null || string.IsNullOrEmpty(col.Key)) continue;

                // One filter per column, fed the values this detail actually has.
                var headerVm = new DetailColumnHeaderVm(
                    col.Key, col.Header ?? col.Key,
                    _rows.Select(r => r[col.Key]));
                headerVm.FilterChanged += OnColumnFilterChanged;
                _headers.Add(headerVm);

                // Text via an indexer binding keeps one code path for every detail.
                var text = new DataGridTextColumn
                {
                    Header = headerVm,
                    HeaderTemplate = headerTemplate,
                    Binding = new Binding("[" + col.Key + "]") { Mode = BindingMode.OneWay },
                    IsReadOnly = true,
                    Width = col.Width > 0 ? new DataGridLength(col.Width) : new DataGridLength(1, DataGridLengthUnitType.Star),
                    MinWidth = col.Width > 0 ? Math.Max(70, col.Width * 0.7) : 180,
                    SortMemberPath = col.Key,
                };

                if (col.RightAlign)
                {
                    var style = new Style(typeof(TextBlock));
                    style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right));
                    text.ElementStyle = style;
                }

                Grid.Columns.Add(text);
            }
        }

        // One predicate for every column: a row must be allowed by all of them.
        private void OnColumnFilterChanged()
        {
            if (_view == null) return;
            _view.Refresh();
            UpdateCounts();
        }

        private void FilterSelectAll_Click(object sender, RoutedEventArgs e)
        {
            var headerVm = (sender as FrameworkElement)?.Tag as DetailColumnHeaderVm;
            if (headerVm != null) headerVm.SetAll(true);
        }

        private void FilterClear_Click(object sender, RoutedEventArgs e)
        {
            var headerVm = (sender as FrameworkElement)?.Tag as DetailColumnHeaderVm;
            if (headerVm != null) headerVm.SetAll(false);
        }

        #region Row ticks
        //
        // A click on a tick swallows the grid's own row highlight, so a highlight
        // cannot act on its own. Ticking a HIGHLIGHTED row mirrors that tick
        // onto every highlighted row; ticking one row outside the highlight
        // affects only it. `_tickSnapshot` is that highlight as it was when
        // the tick gesture started - the preview mouse-down fires before the
        // grid's click-through resets the selection, so the toggle handler
        // cannot read it back in a usable state.

        /// <summary>
        /// The tick column: a template column holding a CheckBox bound to the
        /// row's IsSelected, styled by "VelmetixGridCheckBox" where that style exists.
        /// </summary>
        private DataGridTemplateColumn BuildTickColumn()
        {
            var factory = new FrameworkElementFactory(typeof(CheckBox));
            factory.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                             HorizontalAlignment.Center);
            factory.SetValue(FrameworkElement.VerticalAlignmentProperty,
                             VerticalAlignment.Center);

            // Without the style the CheckBox keeps its default look, still fully functional.
            var themed = TryFindResource("VelmetixGridCheckBox") as Style;
            if (themed != null) factory.SetValue(FrameworkElement.StyleProperty, themed);

            factory.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });

            // The preview mouse-down comes BEFORE the grid's row-highlight machinery
            // runs, so this is the last moment the tick's "which rows are
            // highlighted" meaning is still readable.
            factory.AddHandler(PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(Tick_PreviewMouseDown));

            var toggled = new RoutedEventHandler(Tick_Toggled);
            factory.AddHandler(ToggleButton.CheckedEvent, toggled);
            factory.AddHandler(ToggleButton.UncheckedEvent, toggled);

            return new DataGridTemplateColumn
            {
                Header = "",
                Width = new DataGridLength(36),
                CanUserSort = false,
                CanUserResize = false,
                CellTemplate = new DataTemplate { VisualTree = factory },
            };
        }

        private void Tick_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // This is captured on every tick press, before the grid collapses its highlight to
                // the clicked row. Tick_Toggled reads it once and then clears it.
                _tickSnapshot = Grid.SelectedItems.OfType<DetailRow>().ToList();
            }
            catch { _tickSnapshot = null; }
        }

        private void Tick_Toggled(object sender, RoutedEventArgs e)
        {
            // Setting IsSelected on the other rows fires their own Checked/Unchecked events. This
            // guard stops those from re-entering the handler and mirroring again.
            if (_tickPropagating) return;

            var box = sender as CheckBox;
            var row = (box == null ? null : box.DataContext) as DetailRow;
            var snap = _tickSnapshot;
            // The snapshot is consumed here so that a later keyboard toggle, which has no
            // mouse-down, can never pick up a stale highlight from an earlier click.
            _tickSnapshot = null;

            // Mirror onto every row the user was selecting/highlighting when
            // the tick gesture began. Ticking a row OUTSIDE that set touches
            // only that row. A keyboard-driven toggle without a mouse-down
            // (no snapshot) behaves the same way.
            if (row != null && snap != null && snap.Count > 1 && snap.Contains(row))
            {
                bool v = row.IsSelected;
                _tickPropagating = true;
                try
                {
                    foreach (var r in snap) r.IsSelected = v;
                }
                finally { _tickPropagating = false; }

                // The grid's own click-through will collapse the highlight to
                // this row. Put it back after the grid has finished that move,
                // so the actions below keep acting on the multi-selection.
                Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        try
                        {
                            Grid.SelectedItems.Clear();
                            foreach (var r in snap) Grid.SelectedItems.Add(r);
                        }
                        catch { }
                    }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }

            UpdateCounts();
        }

        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (_view == null || e.Column == null) return;
            var key = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(key)) return;

            // Custom sort because the cell values are strings and should sort the way
            // a modeller reads them - natural number order, not lexicographic.
            e.Handled = true;

            // A column with no direction yet, or one sorted descending, becomes ascending. Only an
            // ascending column flips to descending, so the first click always sorts ascending.
            var dir = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            e.Column.SortDirection = dir;

            // Only one column is sorted at a time in this viewer.
            foreach (var c in Grid.Columns)
                if (!ReferenceEquals(c, e.Column)) c.SortDirection = null;

            // CustomSort replaces any SortDescriptions on the view. Grouping is still applied on
            // top of it.
            _view.CustomSort = new CellComparer(key, dir == ListSortDirection.Ascending);
            _view.Refresh();
            UpdateCounts();
        }

        #endregion

        #endregion

        #region Search / group / counts

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchHint != null)
                SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            if (_view == null) return;
            _view.Refresh();
            UpdateCounts();
        }

        private bool FilterRow(object o)
        {
            var r = o as DetailRow;
            if (r == null) return false;

            // Every column chooses its own set of allowed values - with nothing
            // deselected there is no Allowed set and every value passes, so an
            // unfiltered grid behaves exactly as it always did.
            for (int i = 0; i < _headers.Count; i++)
            {
                var allowed = _headers[i].Allowed;
                // A row must pass every column's allowed set. The search text is checked only
                // after all column filters pass.
                if (allowed != null && !allowed.Contains(r[_headers[i].Key])) return false;
            }

            var text = SearchBox == null ? "" : (SearchBox.Text ?? "").Trim();
            if (text.Length == 0) return true;

            // One pre-lower-cased blob instead of walking every cell of every row
            // on every keystroke - the search stays responsive on long findings.
            return r.SearchBlob != null && r.SearchBlob.IndexOf(
                text.ToLowerInvariant(), StringComparison.Ordinal) >= 0;
        }

        private void BuildGroupOptions(DetailTable table)
        {
            // The handler is detached while the options are swapped, so setting ItemsSource and
            // SelectedIndex does not regroup mid-build. Apply calls ApplyGrouping itself once the
            // view is ready.
            GroupBox.SelectionChanged -= GroupBox_SelectionChanged;

            var options = new List<string> { "(none)" };
            foreach (var k in table.GroupByKeys) if (!string.IsNullOrEmpty(k)) options.Add(k);

            GroupBox.ItemsSource = options;
            GroupBox.SelectedIndex = 0;
            // When the table declares no group keys, only "(none)" is left and the box is
            // disabled.
            GroupBox.IsEnabled = options.Count > 1;

            GroupBox.SelectionChanged += GroupBox_SelectionChanged;
        }

        private void GroupBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyGrouping();
        }

        private void ApplyGrouping()
        {
            if (_view == null) return;

            // Index 0 is the "(none)" entry, so only a real key groups.
            var key = GroupBox.SelectedIndex > 0 ? GroupBox.SelectedItem as string : null;

            _view.GroupDescriptions.Clear();
            if (string.IsNullOrEmpty(key))
            {
                Grid.GroupStyle.Clear();
                _view.Refresh();
                return;
            }

            // Every row's Group must be set before the description is added, because the view
            // groups on that property. Empty values are gathered under "(blank)" so that they stay
            // together as one group.
            foreach (var r in _rows)
            {
                var v = r[key];
                r.Group = string.IsNullOrEmpty(v) ? "(blank)" : v;
            }
            _view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));

            // The group style is added once and kept across regroupings. It is cleared only when
            // grouping is turned off.
            if (Grid.GroupStyle.Count == 0)
            {
                var style = TryFindResource("VelmetixDataGridGroupStyle") as GroupStyle;
                Grid.GroupStyle.Add(style ?? BuildDefaultGroupStyle());
            }

            _view.Refresh();
        }

        private static GroupStyle BuildDefaultGroupStyle()
        {
            var gs = new GroupStyle();
            var template = new DataTemplate();
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xF2, 0xF4, 0xF7)));
            border.SetValue(Border.PaddingProperty, new Thickness(8, 4, 8, 4));
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 2));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            text.SetValue(TextBlock.FontSizeProperty, 11.5);
            text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x02, 0x1E, 0x45)));
            border.AppendChild(text);
            template.VisualTree = border;
            gs.HeaderTemplate = template;
            return gs;
        }

        #endregion

        #region Selection

        private void CheckAll_Click(object sender, RoutedEventArgs e) { SetChecked(true); }
        private void CheckNone_Click(object sender, RoutedEventArgs e) { SetChecked(false); }

        private void ResetColumnFilters()
        {
            // Unsubscribing keeps the discarded VMs from holding this tab's handler alive and from
            // firing into it.
            foreach (var h in _headers) h.FilterChanged -= OnColumnFilterChanged;
            _headers.Clear();
        }

        private void SetChecked(bool on)
        {
            if (_view == null) return;
            // Only rows that pass the current filters and search are ticked or unticked. Hidden
            // rows keep their state.
            foreach (var o in _view)
            {
                var r = o as DetailRow;
                if (r != null) r.IsSelected = on;
            }
            UpdateCounts();
        }

        private List<DetailRow> CheckedRows() => _rows.Where(r => r.IsSelected).ToList();

        /// <summary>The rows an action applies to: ticked rows, or the highlighted row.</summary>
        private List<DetailRow> ActiveRows()
        {
            // Ticks take priority. The highlight is used only when nothing at all is ticked, even
            // if the ticked rows are currently filtered out.
            var ticked = CheckedRows();
            if (ticked.Count > 0) return ticked;
            return Grid.SelectedItems.OfType<DetailRow>().ToList();
        }

        private List<long> ActiveIds()
        {
            var ids = new List<long>();
            foreach (var r in ActiveRows())
                foreach (var id in r.Ids)
                    if (id != 0) ids.Add(id);
            // Rows can share elements, and zero ids are skipped, so the count reported to the user
            // is the number of distinct elements, not rows.
            return ids.Distinct().ToList();
        }

        private void UpdateCounts()
        {
            int shown = _view == null ? 0 : _view.Count;
            int total = _rows == null ? 0 : _rows.Count;
            // The ticked count spans all rows, so it can exceed the number shown while a filter is
            // active.
            int ticked = _rows == null ? 0 : _rows.Count(r => r.IsSelected);

            TxtCounts.Text = total == 0 ? ""
                : (shown == total ? total.ToString("N0") + " rows"
                                  : shown.ToString("N0") + " of " + total.ToString("N0") + " rows")
                  + (ticked > 0 ? "   ·   " + ticked.ToString("N0") + " ticked" : "");
        }

        #endregion

        #region Revit actions

        // Double-click a row to zoom/select it in Revit.
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click reuses Zoom, which returns silently when no row is active instead of
            // showing a hint.
            Zoom_Click(sender, null);
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            var ids = ActiveIds();
            if (ids.Count == 0) { ShowStatus("Tick or highlight some rows first."); return; }
            if (!_ready || _event == null) return;
            _handler.RequestSelect(ids);
            _event.Raise();
            ShowStatus(ids.Count + " element(s) selected in Revit.");
        }

        private void Isolate_Click(object sender, RoutedEventArgs e)
        {
            var ids = ActiveIds();
            if (ids.Count == 0) { ShowStatus("Tick or highlight some rows first."); return; }
            if (!_ready || _event == null) return;
            _handler.RequestIsolate(ids);
            _event.Raise();
            ShowStatus(ids.Count + " element(s) isolated.");
        }

        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            var ids = ActiveIds();
            if (ids.Count == 0) return;
            if (!_ready || _event == null) return;
            _handler.RequestZoom(ids);
            _event.Raise();
        }

        private void ResetIsolate_Click(object sender, RoutedEventArgs e)
        {
            if (!_ready || _event == null) return;
            _handler.RequestResetIsolate();
            _event.Raise();
            ShowStatus("Isolate reset.");
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // Export needs loaded rows. An unsupported or failed table has no view to write from.
            if (_table == null || _rows.Count == 0) { ShowStatus("Nothing to export."); return; }

            try
            {
                var dlg = new SaveFileDialog
                {
                    Title = "Export " + (_table.Title ?? "findings"),
                    Filter = "CSV file (*.csv)|*.csv",
                    DefaultExt = ".csv",
                    FileName = SuggestCsvName(),
                };
                if (dlg.ShowDialog() != true) return;

                // Export exactly what the grid is showing - the current filter and
                // sort - not the whole scan. That is the only way a filter is useful.
                var sb = new StringBuilder();
                // Header and cells come from the same column list in the same order, so the
                // columns line up even though rows may omit keys.
                sb.AppendLine(string.Join(",", _table.Columns.Select(c => Csv(c.Header)).ToArray()));
                foreach (var o in _view)
                {
                    var r = o as DetailRow;
                    if (r == null) continue;
                    sb.AppendLine(string.Join(",",
                        _table.Columns.Select(c => Csv(r[c.Key])).ToArray()));
                }

                // The UTF-8 byte order mark lets spreadsheet tools detect the encoding of
                // non-ASCII names.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                // The count reported is the visible view count, which matches the rows written.
                ShowStatus("Exported " + _view.Count + " row(s) to " + Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex)
            {
                ShowStatus("Export failed: " + ex.Message);
            }
        }

        private string SuggestCsvName()
        {
            var box = _table == null ? "findings" : _table.Title ?? "findings";
            foreach (var c in Path.GetInvalidFileNameChars()) box = box.Replace(c, '_');
            // This produces a name such as "ModelDoctor-<title>-yyyyMMdd-HHmm.csv", with
            // characters that are invalid in a file name replaced by '_'.
            return "ModelDoctor-" + box + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv";
        }

        private static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Line breaks become spaces so that each row stays on one physical line.
            var clean = s.Replace("\r", " ").Replace("\n", " ");
            // A semicolon also triggers quoting, so the file still splits correctly when opened
            // where ';' is the list separator. Embedded quotes are doubled.
            var needs = clean.IndexOf('"') >= 0 || clean.IndexOf(',') >= 0 || clean.IndexOf(';') >= 0;
            return needs ? "\"" + clean.Replace("\"", "\"\"") + "\"" : clean;
        }

        #endregion

        #region Checker actions (apply / purge / flag)

        /// <summary>
        /// One button for each action the table declares. Purely for display and routing -
        /// the transaction and the follow-up reload happen on the event-handler side,
        /// because that is where a Revit API call is legal.
        /// </summary>
        private void BuildCheckActions(DetailTable table)
        {
            CheckActions.Children.Clear();

            foreach (var a in table.Actions)
            {
                if (a == null) continue;

                var btn = new Button
                {
                    Content = a.Label,
                    Margin = new Thickness(8, 0, 0, 0),
                    Tag = a,
                    ToolTip = a.Tooltip,
                    Style = TryFindResource(a.IsDestructive ? "VelmetixDangerButton" : "VelmetixSecondaryButton") as Style,
                    MinWidth = 110,
                    Height = 28,
                };
                btn.Click += CheckAction_Click;
                CheckActions.Children.Add(btn);
            }
        }

        private void CheckAction_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var a = btn == null ? null : btn.Tag as DetailAction;
            if (a == null || _table == null) return;

            // These are navigation, not model work - no Revit call, no confirm.
            if (a.Key == "open_duplicate_manager" || a.Key == "open_warnings_tab"
                || a.Key == "open_databuild_audit")
            {
                if (NavigationRequested != null) NavigationRequested(a.Key);
                return;
            }

            // Ask Revit to open its own Purge Unused dialog; the purge itself is Revit's.
            if (a.Key == "open_native_purge")
            {
                if (!_ready || _event == null) return;
                _handler.RequestNativePurge();
                _event.Raise();
                ShowStatus("Opening Revit's Purge Unused dialog...");
                return;
            }

            // From here on the action reaches the model, so a running load or action blocks it.
            if (_busy) return;

            // Only ticked rows count here, unlike Select, Isolate and Zoom, which fall back to the
            // highlight.
            var rows = CheckedRows();
            if (a.NeedsSelection && rows.Count == 0)
            {
                ShowStatus("Tick the rows you want this to apply to.");
                return;
            }

            if (a.IsDestructive)
            {
                var owner = Window.GetWindow(this);
                // The dialog defaults to No, so pressing Enter does not run a destructive action.
                var ok = MessageBox.Show(owner,
                    a.Label + " will affect " + rows.Count + " ticked row(s).\n\n" + a.Tooltip + "\n\nContinue?",
                    "Model Doctor", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (ok != MessageBoxResult.Yes) return;
            }

            var ids = new List<long>();
            var values = new List<string>();
            foreach (var r in rows)
            {
                // A finding can yield several elements per row; the action needs one.
                ids.Add(r.Id != 0 ? r.Id : (r.Ids.Count > 0 ? r.Ids[0] : 0L));
                // The "Suggested" value is sent alongside each id in the same order, whether or
                // not this table has such a column.
                values.Add(r["Suggested"]);
            }

            _busy = true;
            ShowStatus("Working...");
            _handler.RequestAction(_table.CheckId, a.Key, ids, values, Dispatcher, OnActed);
            _event.Raise();
        }

        private void OnActed(DetailActionOutcome outcome)
        {
            _busy = false;

            if (outcome == null) { ShowStatus("The action did not complete."); return; }

            // A cancelled reload is ignored, leaving the current grid and its ticks in place.
            if (outcome.Reloaded != null && !outcome.Reloaded.Cancelled)
                Apply(outcome.Reloaded);

            ShowStatus(outcome.Result == null ? "Done." : outcome.Result.Message);

            // ModelChanged is raised only when the result says the model changed, so the host
            // rescans only after real edits.
            if (outcome.Result != null && outcome.Result.ModelChanged && ModelChanged != null)
                ModelChanged();
        }

        // Navigation asked for from inside the tab - the window owns the tab order,
        // so it listens and switches.
        public event Action<string> NavigationRequested;

        #endregion

        private void ShowStatus(string t)
        {
            // The guard allows for calls that arrive before the named XAML elements have been
            // created.
            if (TxtStatus == null) return;
            TxtStatus.Text = t ?? "";
            TxtStatus.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible;
        }

        // A modeller reads "1, 2, 10" as that string; sort it as 1, 2, 10 instead.
        private sealed class CellComparer : System.Collections.IComparer
        {
            private readonly string _key;
            private readonly int _sign;

            public CellComparer(string key, bool asc) { _key = key; _sign = asc ? 1 : -1; }

            public int Compare(object x, object y)
            {
                var a = x as DetailRow;
                var b = y as DetailRow;
                // Non-row items compare as equal, leaving their order to the sort.
                if (a == null || b == null) return 0;

                var va = a[_key] ?? "";
                var vb = b[_key] ?? "";

                double na, nb;
                // Both cells must parse as numbers to compare numerically. "9" sorts before "10",
                // but "10 mm" against "9" falls back to text order. With the invariant culture and
                // NumberStyles.Any, "1,000" parses as 1000.
                if (double.TryParse(va, NumberStyles.Any, CultureInfo.InvariantCulture, out na)
                    && double.TryParse(vb, NumberStyles.Any, CultureInfo.InvariantCulture, out nb))
                    return _sign * na.CompareTo(nb);

                // The text comparison ignores case, so "wall" and "Wall" sort together, in ordinal
                // order.
                return _sign * string.Compare(va, vb, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using PelveRio.DataBuild.Models;
using PelveRio.Common.UI;
using PelveRio.ParaFlow.UI;

namespace PelveRio.DataBuild.UI
{
    /// <summary>
    /// Parameter-checklist + group-assign window.
    /// Lets the user look at every parameter passed in and put them under
    /// export groups before the actual file is written.
    ///
    /// Layout: brand header, default-group banner, search+checkbox toolbar,
    /// type chip row, scrollable grid (checkbox · Name · Type · Group under)
    /// and a footer with "Export File" primary.
    /// </summary>
    public partial class SharedExportGroupWindow : Window
    {
        private readonly ExportMode _mode;

        // Quick toggle from the toolbar — Shows only checked rows.
        private bool _showOnlySelected;

        // Trigger a full filtered-view refresh after the user stops typing for
        // 140 ms — more responsive than waiting for multi-thousand-row scans.
        private DispatcherTimer? _searchTimer;

        private const string DefaultHint = "Click a Group cell to assign a group. Tick a few rows first and one change sets them all.";

        // ── Properties the caller can read after closing ──
        public System.Collections.ObjectModel.ObservableCollection<string> AvailableGroups { get; } = new();
        public ObservableCollection<ParameterEntry> Parameters { get; } = new();
        public ListCollectionView? ParamView { get; private set; }
        public string? SavePath { get; private set; }

        private string _searchText = string.Empty;

        // ── Constructor ──
        public SharedExportGroupWindow(List<ParameterEntry> parameters)
            : this(parameters, ExportMode.SharedParameterFile) { }

        public SharedExportGroupWindow(List<ParameterEntry> parameters, ExportMode mode)
        {
            InitializeComponent();
            DataContext = this;
            _mode = mode;

            // Pre-populate the union of every group currently in use.
            AvailableGroups.Add("Default Group");

            // People expect every parameter to start ticked: export everything,
            // carve out exclusions only when needed. The counter still exposes
            // how many ended up selected so trimming stays obvious.
            foreach (var p in parameters)
            {
                // Entries are fresh copies with GroupUnder reset to "Default Group" and ticked.
                // Edits in this dialog never touch the caller's objects.
                var entry = new ParameterEntry
                {
                    Guid = p.Guid,
                    Name = p.Name,
                    ParameterType = p.ParameterType,
                    GroupUnder = "Default Group",
                    Discipline = p.Discipline,
                    IsInstance = p.IsInstance,
                    IsShared = p.IsShared,
                    IsExisting = p.IsExisting,
                    CategoriesDisplay = p.CategoriesDisplay,
                    Visible = p.Visible,
                    UserModifiable = p.UserModifiable,
                    HideWhenNoValue = p.HideWhenNoValue,
                    Description = p.Description,
                    IsChecked = true
                };
                entry.PropertyChanged += OnParamPropertyChanged;
                Parameters.Add(entry);
            }

            // Build the type-chip set from the data BEFORE the filter is wired
            // — RebuildTypesFromParams wipes & repopulates _visibleTypes with every
            // chip enabled, matching the "show everything on open" contract.
            RebuildTypesFromParams();

            // Apply the filter on the collection view BEFORE wiring it into
            // the grid. Search input reaches the filter through _searchText,
            // set in TxtSearch_TextChanged.
            var pv = new ListCollectionView(Parameters);
            // The filter is set before the grid gets its ItemsSource, so the first render is
            // already filtered.
            pv.Filter = SearchFilter;
            ParamView = pv;
            ParamGrid.ItemsSource = ParamView;
            DefaultGroupCombo.ItemsSource = AvailableGroups;
            // Setting the index raises SelectionChanged. Every row is already on "Default Group"
            // at this point, so nothing moves.
            DefaultGroupCombo.SelectedIndex = 0;

            // This count is the full input size and is not updated by filtering.
            TxtParamCount.Text = parameters.Count + " parameter(s)";
            UpdateSelectedCount();
            UpdateEmptyState();

            // Title header — names the artefact being built.
            var modeLabel = (_mode == ExportMode.Excel) ? "Excel Workbook" : "Shared Parameter File";
            TxtTitle.Text = "Export — " + modeLabel;
            TxtExportBtn.Text = (_mode == ExportMode.Excel) ? "📊  Export File" : "📄  Export File";
        }

        // ══════════════════════════════════════════════════════════
        //  Default-group change — moves every row still on the
        //  default group to the newly picked one
        // ══════════════════════════════════════════════════════════
        private void DefaultGroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var picked = DefaultGroupCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(picked)) return;

            // The flag makes RowGroupCombo_SelectionChanged return early while the row combos
            // re-render from the new GroupUnder values, so the bulk move does not fan out again
            // row by row.
            _propagatingGroup = true;
            try
            {
                foreach (var p in Parameters)
                {
                    // Only rows still on "Default Group" (any casing) move. Rows the user already
                    // assigned keep their group.
                    if (string.Equals(p.GroupUnder, "Default Group", StringComparison.OrdinalIgnoreCase))
                        p.GroupUnder = picked;
                }
            }
            finally
            {
                _propagatingGroup = false;
            }
        }

        // ══════════════════════════════════════════════════════════
        //  Search filter + "Show only selected"
        // ══════════════════════════════════════════════════════════
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire before the constructor has built ParamView.
            if (ParamView is null) return;
            // The text is cached in _searchText because SearchFilter runs later, from the timer,
            // and reads only this field.
            _searchText = (sender as TextBox)?.Text ?? string.Empty;

            // The timer is created once and reused. Stop then Start restarts the 140 ms window on
            // every keystroke, so the view refreshes once after the last key. Five keys typed 50
            // ms apart give one refresh, 140 ms after the fifth.
            if (_searchTimer is null)
            {
                _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
                _searchTimer.Tick += (_, _) =>
                {
                    _searchTimer.Stop();
                    ParamView?.Refresh();
                    UpdateEmptyState();
                };
            }
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void ChkShowOnlySelected_Click(object sender, RoutedEventArgs e)
        {
            _showOnlySelected = ChkShowOnlySelected?.IsChecked == true;
            ParamView?.Refresh();
            UpdateEmptyState();
        }

        private void UpdateEmptyState()
        {
            // Named elements can still be null while InitializeComponent is running.
            if (EmptyState is null || ParamView is null) return;
            int visible = 0;
            // Enumeration stops at the first row that passes the filter. Only existence matters,
            // so a full count over thousands of rows is avoided.
            foreach (ParameterEntry _ in ParamView)
            {
                visible++;
                if (visible > 0) break;
            }
            // An empty input list shows no "no match" message; the message is only for a filter
            // that hides everything.
            EmptyState.Visibility = (Parameters.Count > 0 && visible == 0)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Combines search-string match with the type chips and the Only Checked toggle.
        private bool SearchFilter(object o)
        {
            if (o is not ParameterEntry p) return false;
            // The cheap ticked-state check runs before type and text matching.
            if (_showOnlySelected && !p.IsChecked) return false;

            // Type chip filter — when more than one type is visible we must
            // drop parameters whose type wasn't among the ticked chips.
            // The single-type case keeps chips hidden so nothing to exclude.
            if (_allTypes.Count > 1)
            {
                // A blank type maps to "Text", the same fallback RebuildTypesFromParams uses, so
                // those rows follow the "Text" chip.
                var pType = string.IsNullOrWhiteSpace(p.ParameterType)
                    ? "Text" : p.ParameterType;
                if (!_visibleTypes.Contains(pType)) return false;
            }

            // A whitespace-only query matches every row. Matching uses the raw ParameterType, not
            // the "Text" fallback.
            var q = _searchText?.Trim();
            if (string.IsNullOrEmpty(q)) return true;
            return (p.Name?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                || (p.ParameterType?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                || (p.GroupUnder?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ══════════════════════════════════════════════════════════
        //  Type chips — every distinct ParameterType in the list becomes a
        //  toggle button; un-ticking one hides that type across the grid.
        // ══════════════════════════════════════════════════════════
        /// <summary>
        /// Every distinct ParameterType in the current list, sorted
        /// label-ascending for a stable UX. Falls back to "Text" for
        /// parameters that came through without a type so the user always
        /// sees a chip they can hide.
        /// </summary>
        private List<string> _allTypes = new();
        /// <summary>
        /// Types currently allowed to render in the grid. Repopulated by
        /// RebuildTypesFromParams and SetAllTypeChips, toggled per chip.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _visibleTypes = new(StringComparer.OrdinalIgnoreCase);
        // Set while we propagate a single group change across many rows, so
        // the per-row fan-out below does not re-enter itself.
        private bool _propagatingGroup;

        private void RebuildTypesFromParams()
        {
            // Distinct types in stable order — OrdinalIgnoreCase semantics so
            // "Text" and "text" never split into two chips.
            _allTypes = Parameters
                .Select(p => string.IsNullOrWhiteSpace(p.ParameterType) ? "Text" : p.ParameterType)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Clearing first drops types no longer present and re-enables every chip, whatever was
            // toggled before.
            _visibleTypes.Clear();
            foreach (var t in _allTypes) _visibleTypes.Add(t);
            RebuildTypeChips();
        }

        private void BtnTypeAll_Click(object sender, RoutedEventArgs e) => SetAllTypeChips(true);
        private void BtnTypeNone_Click(object sender, RoutedEventArgs e) => SetAllTypeChips(false);

        private void SetAllTypeChips(bool on)
        {
            _visibleTypes.Clear();
            // With on false the set stays empty, which hides every row whenever there are two or
            // more types.
            if (on) foreach (var t in _allTypes) _visibleTypes.Add(t);
            ParamView?.Refresh();
            UpdateEmptyState();
            // Chips are rebuilt so each one picks up its active or muted style after the bulk
            // change.
            RebuildTypeChips();
        }

        /// <summary>
        /// Regenerate the chip buttons from <see cref="_allTypes"/>. Active chips
        /// use the VelmetixChipActive style; muted ones use the VelmetixChip style.
        /// When there are fewer than two distinct types the chip row
        /// hides itself — filtering a single type is pointless UI noise.
        /// </summary>
        private void RebuildTypeChips()
        {
            if (TypeChipPanel is null || TypeChipRow is null) return;

            TypeChipPanel.Children.Clear();
            // With fewer than two types, _allTypes.Count decides visibility here and in
            // SearchFilter, so the two stay consistent.
            if (_allTypes.Count <= 1)
            {
                TypeChipRow.Visibility = Visibility.Collapsed;
                return;
            }
            TypeChipRow.Visibility = Visibility.Visible;

            // TryFindResource returns null when a key is missing, and a null Style leaves the
            // button on its default look.
            var activeStyle = TryFindResource("VelmetixChipActive") as Style;
            var inactiveStyle = TryFindResource("VelmetixChip") as Style;

            foreach (var type in _allTypes)
            {
                // The lambda below keeps this chip's own type, so each button toggles only its own
                // entry.
                var capture = type;
                bool isOn = _visibleTypes.Contains(capture);

                var btn = new Button
                {
                    Content = capture,
                    Style = isOn ? activeStyle : inactiveStyle,
                    ToolTip = isOn
                        ? $"Click to hide \"{capture}\""
                        : $"Click to show \"{capture}\""
                };
                btn.Click += (_, _) =>
                {
                    // A click flips membership: a visible type is hidden and a hidden one is shown
                    // again.
                    if (_visibleTypes.Contains(capture)) _visibleTypes.Remove(capture);
                    else _visibleTypes.Add(capture);

                    bool newOn = _visibleTypes.Contains(capture);
                    btn.Style = newOn ? activeStyle : inactiveStyle;
                    btn.ToolTip = newOn
                        ? $"Click to hide \"{capture}\""
                        : $"Click to show \"{capture}\"";

                    // The label updates before the refresh so the count matches what the grid is
                    // about to show.
                    UpdateTypeChipLabel();
                    ParamView?.Refresh();
                    UpdateEmptyState();
                };
                TypeChipPanel.Children.Add(btn);
            }

            UpdateTypeChipLabel();
        }

        /// <summary>
        /// Refresh the "Type (n/total)" label of the chip row so
        /// operators see how many types the current chip state lets through
        /// without hovering every chip individually.
        /// </summary>
        private void UpdateTypeChipLabel()
        {
            if (TxtTypeChipLabel is null) return;
            // With 3 of 5 types visible the label reads "Type (3/5)". With all visible it reads
            // plain "Type".
            TxtTypeChipLabel.Text = _visibleTypes.Count == _allTypes.Count
                ? "Type"
                : $"Type ({_visibleTypes.Count}/{_allTypes.Count})";
        }

        // ══════════════════════════════════════════════════════════
        //  Per-row group editing — fan out across multi-selection
        // ══════════════════════════════════════════════════════════
        private void RowGroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-entry guard for rows changed by this method or by
            // DefaultGroupCombo_SelectionChanged.
            if (_propagatingGroup) return;
            // Programmatic re-renders fire SelectionChanged too; only act when
            // the user actually changed the value.
            if (sender is not ComboBox combo || !GridEditGuard.IsUserDriven(combo)) return;

            // The combo lives in the right-most column so its DataContext is
            // the exact ParameterEntry whose GroupUnder it controls.
            if (combo.DataContext is not ParameterEntry edited) return;
            // An empty or non-string selection is ignored, so a combo being cleared never blanks
            // GroupUnder across the batch.
            if (combo.SelectedItem is not string chosen || string.IsNullOrEmpty(chosen)) return;

            // Multi-row selection: applying the chosen group to every
            // selected row lets the operator pick once for the whole batch.
            var targets = ResolveGroupEditTargets(edited);
            // Null means no batch applies. The TwoWay SelectedItem binding has already set
            // GroupUnder on the edited row alone.
            if (targets is null) return;

            _propagatingGroup = true;
            try
            {
                int applied = 0;
                foreach (var p in targets)
                {
                    // Exact-match rows are skipped, so applied counts only real changes. The hint
                    // still reports targets.Count, including rows that were already on the group.
                    if (string.Equals(p.GroupUnder, chosen, StringComparison.Ordinal)) continue;
                    p.GroupUnder = chosen;
                    applied++;
                }
                // No hint appears when every target already had the chosen group.
                if (applied > 0)
                    FlashHint($"Group \"{chosen}\" applied to {targets.Count} selected rows.");
            }
            finally
            {
                _propagatingGroup = false;
            }
        }

        /// <summary>
        /// Pick which rows a group edit should fan out to. The grid's own
        /// multi-selection wins when it includes the edited row; otherwise,
        /// when the edited row is ticked and some but not all rows are
        /// checked, the edit goes to every checked row.
        /// </summary>
        private List<ParameterEntry>? ResolveGroupEditTargets(ParameterEntry edited)
        {
            var multiSelection = ParamGrid.SelectedItems.OfType<ParameterEntry>().ToList();
            // The grid selection counts only if it includes the edited row. Otherwise a combo
            // opened outside the selection would overwrite unrelated rows.
            if (multiSelection.Count > 1 && multiSelection.Contains(edited))
                return multiSelection;

            if (edited.IsChecked)
            {
                var checkedRows = Parameters.Where(p => p.IsChecked).ToList();
                // Fan out only when between two and all-but-one rows are ticked. With 100 rows and
                // 5 ticked, the edit goes to those 5. With all 100 ticked, as on open, this
                // returns null and only the edited row changes.
                if (checkedRows.Count > 1 && checkedRows.Count < Parameters.Count)
                    return checkedRows;
            }
            return null;
        }

        private void FlashHint(string text)
        {
            if (TxtFooterHint is null) return;
            TxtFooterHint.Text = text;
            TxtFooterHint.Foreground = TryFindResource("VelmetixBrand") as System.Windows.Media.Brush
                ?? TxtFooterHint.Foreground;
            // The timer is created lazily and restarted on each flash, so the hint reverts 3 s
            // after the latest message.
            if (_hintTimer is null)
            {
                _hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _hintTimer.Tick += (_, _) =>
                {
                    _hintTimer.Stop();
                    if (TxtFooterHint is null) return;
                    TxtFooterHint.Text = DefaultHint;
                    TxtFooterHint.Foreground = TryFindResource("VelmetixTextMuted") as System.Windows.Media.Brush
                        ?? TxtFooterHint.Foreground;
                };
            }
            _hintTimer.Stop();
            _hintTimer.Start();
        }
        private DispatcherTimer? _hintTimer;

        // ══════════════════════════════════════════════════════════
        //  Grid CheckBox handler
        // ══════════════════════════════════════════════════════════
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Only Click fires when the operator physically toggles; the
            // Select All / Select None buttons set IsChecked directly.
            var cb = sender as CheckBox;
            var entry = cb?.DataContext as ParameterEntry;
            if (cb is null || entry is null) return;

            // The binding has already toggled the box by the time Click fires, so IsChecked is the
            // new state.
            bool isChecked = cb.IsChecked == true;
            var selected = ParamGrid.SelectedItems.OfType<ParameterEntry>().ToList();

            // If the clicked row is one of the multi-selected rows, we treat
            // the click as intent to mirror state across every picked row.
            if (selected.Count > 1 && selected.Contains(entry))
            {
                // Rows already in the target state are skipped to avoid redundant PropertyChanged
                // notifications.
                foreach (var s in selected)
                    if (s.IsChecked != isChecked)
                        s.IsChecked = isChecked;
            }

            UpdateSelectedCount();

            // Refresh only when the filter depends on IsChecked. Otherwise the ticked row would
            // stay put anyway.
            if (_showOnlySelected)
            {
                ParamView?.Refresh();
                UpdateEmptyState();
            }

            // Prevent the DataGrid from treating the checkbox click as the
            // single-row auto-selector; we just handled the whole batch above.
            e.Handled = true;
        }

        // ══════════════════════════════════════════════════════════
        //  Toolbar buttons
        // ══════════════════════════════════════════════════════════
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Only rows passing the current filter are ticked; hidden rows keep their state.
            // ToList snapshots the view before IsChecked changes can alter it.
            foreach (var p in ParamView!.OfType<ParameterEntry>().ToList())
                p.IsChecked = true;
            UpdateSelectedCount();
            if (_showOnlySelected) { ParamView?.Refresh(); UpdateEmptyState(); }
        }

        private void BtnSelectNone_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as Select All: only visible rows are cleared.
            foreach (var p in ParamView!.OfType<ParameterEntry>().ToList())
                p.IsChecked = false;
            UpdateSelectedCount();
            if (_showOnlySelected) { ParamView?.Refresh(); UpdateEmptyState(); }
        }

        /// <summary>
        /// Every entry is subscribed in the constructor, so the counter follows IsChecked changes
        /// from any source.
        /// </summary>
        private void OnParamPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ParameterEntry.IsChecked))
                UpdateSelectedCount();
        }

        private void UpdateSelectedCount()
        {
            int count = Parameters.Count(p => p.IsChecked);
            if (TxtSelectedCount is not null)
                TxtSelectedCount.Text = $"{count} / {Parameters.Count} selected";
        }

        // ══════════════════════════════════════════════════════════
        //  Add group — opens the reused single-line text prompt
        // ══════════════════════════════════════════════════════════
        private void BtnAddGroup_Click(object sender, RoutedEventArgs e)
        {
            var input = new InputWindow("New Group", "Enter group name:", "");
            // Parents the prompt to the handle from RevitWindowOwner so it opens in front of the
            // host window.
            new WindowInteropHelper(input) { Owner = RevitWindowOwner.Handle };
            if (input.ShowDialog() != true) return;

            var name = input.InputResult?.Trim();
            // Blank names and exact duplicates are ignored. Contains is case-sensitive, so "Walls"
            // and "walls" can coexist.
            if (string.IsNullOrWhiteSpace(name) || AvailableGroups.Contains(name)) return;

            AvailableGroups.Add(name);
            // Selecting the new group triggers DefaultGroupCombo_SelectionChanged, which moves
            // rows still on "Default Group" into it.
            DefaultGroupCombo.SelectedItem = name;
        }

        // ══════════════════════════════════════════════════════════
        //  Export — validates the selection and picks the save path
        // ══════════════════════════════════════════════════════════
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // An export with nothing ticked stops here, before any file dialog opens.
            if (!Parameters.Any(p => p.IsChecked))
            {
                MessageBox.Show(this, "No parameters are selected. Tick at least one row to export.",
                    "VELMETIX Tools — Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveFileDialog dlg;
            if (_mode == ExportMode.Excel)
            {
                dlg = new SaveFileDialog
                {
                    Title = "Save Excel Workbook",
                    Filter = "Excel Workbook|*.xlsx",
                    FileName = "DataBuild_Parameters.xlsx",
                    DefaultExt = ".xlsx"
                };
            }
            else
            {
                dlg = new SaveFileDialog
                {
                    Title = "Save Shared Parameter File",
                    Filter = "Shared Parameter File|*.txt",
                    FileName = "SharedParameters.txt",
                    DefaultExt = ".txt"
                };
            }

            if (dlg.ShowDialog() != true) return;

            // SavePath is set only on a confirmed save. Read it together with DialogResult true.
            SavePath = dlg.FileName;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        // Bottom-right grip — grows/shrinks the borderless window, never below its minimum size.
        private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Resizing a maximized window is ignored.
            if (WindowState == WindowState.Maximized) return;

            double newWidth = Width + e.HorizontalChange;
            double newHeight = Height + e.VerticalChange;
            // Each axis is checked on its own, so a drag below MinHeight still applies the width
            // change.
            if (newWidth >= MinWidth) Width = newWidth;
            if (newHeight >= MinHeight) Height = newHeight;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Public accessor the caller peeks at the filtered + grouped result.
        /// Only includes rows the operator ticked.
        /// </summary>
        public List<ParameterEntry> GetParametersWithGroups()
            => Parameters.Where(p => p.IsChecked).ToList();
    }
}

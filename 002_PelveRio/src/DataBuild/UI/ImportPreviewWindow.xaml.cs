/*
 * Shows a preview dialog that loads parameter definitions from an Excel workbook or a
 * shared-parameter text file and lets the user choose which of them to import. Every loaded entry
 * is kept in a master list. The grid's collection is only the filtered view, which ApplyFilters
 * rebuilds from four things: the Group and Type chip sets, the debounced search text and the "show
 * only selected" flag. Each load method clears both lists, fills the master list, rebuilds the
 * chips and hooks each entry's IsChecked changes so the selection counter stays current. Import
 * copies the checked entries into SelectedParameters and closes the window with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.UI
{
    public partial class ImportPreviewWindow : Window
    {
        /// <summary>
        /// Master list of every loaded entry, whatever the filters. The selection counter and the
        /// final import both read from here, never from the filtered view.
        /// </summary>
        private readonly List<ParameterEntry> _allParams = new List<ParameterEntry>();

        /// <summary>
        /// Bound to the grid once in the constructor. ApplyFilters clears and refills this same
        /// instance rather than replacing it, so the binding stays valid.
        /// </summary>
        public ObservableCollection<ParameterEntry> Parameters { get; } = new ObservableCollection<ParameterEntry>();
        /// <summary>
        /// Filled only by BtnImport_Click, so it stays an empty list unless the dialog ended with
        /// DialogResult true.
        /// </summary>
        public List<ParameterEntry> SelectedParameters { get; private set; } = new List<ParameterEntry>();

        // Chips for Group and Type. Each holds the set of values currently
        // VISIBLE. Default state: everything visible, nothing hidden.
        private List<string> _allGroups = new List<string>();
        /// <summary>
        /// The set is case-insensitive, and RebuildGroupsFromParams also makes the values distinct
        /// ignoring case. "Walls" and "walls" therefore share one chip, and the filter finds either
        /// spelling in the set.
        /// </summary>
        private readonly HashSet<string> _visibleGroups =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private List<string> _allTypes = new List<string>();
        /// <summary>
        /// Same rule for types. A blank ParameterType is counted under "Text".
        /// </summary>
        private readonly HashSet<string> _visibleTypes =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // ── Debounced search ────────────────────────────────
        private DispatcherTimer _searchTimer;
        /// <summary>
        /// Last text captured from the search box. MatchesSearch reads it when the debounce timer
        /// fires.
        /// </summary>
        private string _searchText = string.Empty;
        /// <summary>
        /// Mirrors the "show only selected" checkbox. When true, ApplyFilters drops unchecked rows,
        /// so every handler that changes IsChecked must re-filter.
        /// </summary>
        private bool _showOnlySelected;

        public ImportPreviewWindow()
        {
            InitializeComponent();
            PreviewGrid.ItemsSource = Parameters;
        }

        /// <summary>
        /// Load parameters from an Excel file. Parsing runs synchronously.
        /// </summary>
        public void LoadFromExcel(string filePath)
        {
            TxtSource.Text = "Source:  " + filePath;

            // Both lists are cleared before parsing, so a failed load never leaves rows from the
            // previous file.
            _allParams.Clear();
            Parameters.Clear();

            try
            {
                var result = DataBuildExcelService.ImportParameters(filePath);

                // Entries are sorted by group, then name, ignoring case. ApplyFilters walks
                // _allParams in order, so the grid keeps this order after any filter change.
                foreach (var p in result.Parameters.OrderBy(x => x.GroupUnder, StringComparer.OrdinalIgnoreCase)
                                                   .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // Every imported entry starts out checked.
                    p.IsChecked = true;
                    _allParams.Add(p);
                    Parameters.Add(p);
                }

                // Must run after _allParams is filled, because the chip values are derived from
                // it.
                RebuildGroupsFromParams();

                SubscribeToParams();

                // Entries still load when the import reports errors; only the error count is
                // appended. Example: "12 parameter(s) · 3 group(s)  (2 errors)".
                SetInfoPill(
                    $"{Parameters.Count} parameter(s) · {_allGroups.Count} group(s)" +
                    (result.HasErrors ? $"  ({result.Errors.Count} errors)" : ""),
                    isError: false);

                TxtFooterInfo.Text = "Parameters will be staged — assign categories on the Assignment tab.";
            }
            catch (Exception ex)
            {
                // Any exception from parsing ends up in the red error pill, and the chip bar is
                // hidden.
                SetInfoPill("Error: " + ex.Message, isError: true);
                FilterChipBar.Visibility = Visibility.Collapsed;
            }
            // Runs on success and on failure. With nothing loaded the counter reads "0 / 0
            // selected" and Import is disabled.
            UpdateSelectedCount();
        }

        /// <summary>
        /// Load parameters from a Revit shared-parameter .txt file.
        /// </summary>
        public void LoadFromSharedParamFile(string filePath)
        {
            TxtSource.Text = "Source:  " + filePath;

            _allParams.Clear();
            Parameters.Clear();

            try
            {
                var spFile = SharedParamFileService.Load(filePath);

                foreach (var sp in spFile.Parameters
                    .OrderBy(x => x.Group, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.Name,  StringComparer.OrdinalIgnoreCase))
                {
                    // Each shared-parameter definition becomes a checked, shared, instance entry
                    // in the "Common" discipline. A blank group falls back to "Default Group", the
                    // same value the chips and the filter use.
                    var p = new ParameterEntry
                    {
                        Guid            = sp.Guid,
                        Name            = sp.Name,
                        ParameterType   = ProjectParamService.MapSPDataTypeToParamType(sp.DataType),
                        Discipline      = "Common",
                        GroupUnder      = string.IsNullOrWhiteSpace(sp.Group) ? "Default Group" : sp.Group,
                        IsInstance      = true,
                        IsShared        = true,
                        IsExisting      = false,
                        IsChecked       = true,
                        Visible         = sp.Visible,
                        UserModifiable  = sp.UserModifiable,
                        HideWhenNoValue = sp.HideWhenNoValue,
                        Description     = sp.Description
                    };
                    _allParams.Add(p);
                    Parameters.Add(p);
                }

                RebuildGroupsFromParams();

                SetInfoPill(
                    $"{Parameters.Count} shared parameter(s) · {_allGroups.Count} group(s)",
                    isError: false);

                TxtFooterInfo.Text = "Parameters will be staged — assign categories on the Assignment tab.";

                SubscribeToParams();
            }
            catch (Exception ex)
            {
                SetInfoPill("Error: " + ex.Message, isError: true);
                FilterChipBar.Visibility = Visibility.Collapsed;
            }
            UpdateSelectedCount();
        }

        // ── Info pill ───────────────────────────────────────

        private void SetInfoPill(string text, bool isError = false)
        {
            // Null text is stored as empty, and empty text collapses the pill.
            TxtInfo.Text = text ?? string.Empty;
            InfoPill.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // Errors use fixed red colors. Otherwise the brushes come from resources.
            // TryFindResource yields null when the key is missing, which leaves the brush unset.
            InfoPill.Background = isError
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(253, 236, 234))
                : (System.Windows.Media.Brush)TryFindResource("VelmetixBrandSoft");
            TxtInfo.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(183, 28, 28))
                : (System.Windows.Media.Brush)TryFindResource("VelmetixBrand");
        }

        // ── Group / Type chip filters ───────────────────────

        /// <summary>
        /// Rebuild both unique-value lists from the current parameter list.
        /// Default state: every value is visible. Clicking a chip toggles
        /// that value between hidden (removed from the visible set) and shown.
        /// </summary>
        private void RebuildGroupsFromParams()
        {
            // Blank groups become "Default Group". Values are made distinct ignoring case (the
            // first spelling wins) and then sorted with the default string comparer.
            _allGroups = _allParams
                .Select(p => string.IsNullOrWhiteSpace(p.GroupUnder) ? "Default Group" : p.GroupUnder)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g)
                .ToList();

            // Reset the visible-set so a fresh load starts with everything
            // shown. (Otherwise stale names from a previous import survive
            // and the chip set goes out of sync.)
            _visibleGroups.Clear();
            foreach (var g in _allGroups)
                _visibleGroups.Add(g);

            _allTypes = _allParams
                .Select(p => string.IsNullOrWhiteSpace(p.ParameterType) ? "Text" : p.ParameterType)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t)
                .ToList();

            _visibleTypes.Clear();
            foreach (var t in _allTypes)
                _visibleTypes.Add(t);

            // The bar visibility is decided first. Then each row is rebuilt from its freshly reset
            // set.
            UpdateFilterChipBarVisibility();
            RebuildGroupChips();
            RebuildTypeChips();
        }

        /// <summary>
        /// The All and None buttons for each chip row.
        /// </summary>
        private void BtnGroupAll_Click(object sender, RoutedEventArgs e) => SetAllGroupChips(true);
        private void BtnGroupNone_Click(object sender, RoutedEventArgs e) => SetAllGroupChips(false);
        private void BtnTypeAll_Click(object sender, RoutedEventArgs e) => SetAllTypeChips(true);
        private void BtnTypeNone_Click(object sender, RoutedEventArgs e) => SetAllTypeChips(false);

        private void SetAllGroupChips(bool on)
        {
            // With on=false the set is left empty. That hides every row whenever there is more
            // than one group; with a single group the filter ignores the set.
            _visibleGroups.Clear();
            if (on)
                foreach (var g in _allGroups)
                    _visibleGroups.Add(g);

            // The grid is filtered first, then every chip is restyled from the updated set.
            ApplyFilters();
            RebuildGroupChips();
        }

        private void SetAllTypeChips(bool on)
        {
            _visibleTypes.Clear();
            if (on)
                foreach (var t in _allTypes)
                    _visibleTypes.Add(t);

            ApplyFilters();
            RebuildTypeChips();
        }

        private void RebuildGroupChips()
        {
            RebuildChips(GroupChipPanel, GroupChipRow, _allGroups, _visibleGroups,
                         TxtGroupChipLabel, "Group");
        }

        private void RebuildTypeChips()
        {
            RebuildChips(TypeChipPanel, TypeChipRow, _allTypes, _visibleTypes,
                         TxtTypeChipLabel, "Type");
        }

        /// <summary>
        /// Builds one button per value. Each click handler holds the same HashSet that ApplyFilters
        /// reads, so toggling a chip changes the filter directly.
        /// </summary>
        private void RebuildChips(
            WrapPanel host, UIElement row,
            List<string> allItems, HashSet<string> visibleSet,
            TextBlock label, string baseLabel)
        {
            host.Children.Clear();

            // Skip the row entirely when there's nothing meaningful to filter.
            // (One group or Type — toggling it would just hide everything or
            // nothing.)
            if (allItems.Count <= 1)
            {
                row.Visibility = Visibility.Collapsed;
                return;
            }
            row.Visibility = Visibility.Visible;

            // Either style can be null if its resource is missing. The chip then falls back to the
            // default button look.
            var activeStyle = TryFindResource("VelmetixChipActive") as Style;
            var inactiveStyle = TryFindResource("VelmetixChip") as Style;

            foreach (var item in allItems)
            {
                // The value is captured per button, so each handler toggles its own item.
                string capture = item;
                bool active = visibleSet.Contains(capture);

                var btn = new Button
                {
                    Content = capture,
                    Style = active ? activeStyle : inactiveStyle,
                    ToolTip = active
                        ? $"Click to hide \"{capture}\""
                        : $"Click to show \"{capture}\""
                };

                // The click flips membership in the set. It then restyles only this button instead
                // of rebuilding the panel, refreshes the row label and re-filters.
                btn.Click += (s, e) =>
                {
                    if (visibleSet.Contains(capture))
                        visibleSet.Remove(capture);
                    else
                        visibleSet.Add(capture);

                    bool nowActive = visibleSet.Contains(capture);
                    btn.Style = nowActive ? activeStyle : inactiveStyle;
                    btn.ToolTip = nowActive
                        ? $"Click to hide \"{capture}\""
                        : $"Click to show \"{capture}\"";

                    UpdateChipRowSummary(allItems, visibleSet, label, baseLabel);
                    ApplyFilters();
                };

                host.Children.Add(btn);
            }

            UpdateChipRowSummary(allItems, visibleSet, label, baseLabel);
        }

        private static void UpdateChipRowSummary(
            List<string> allItems, HashSet<string> visibleSet,
            TextBlock label, string baseLabel)
        {
            int visible = visibleSet.Count;
            int total = allItems.Count;
            // The label shows a count only when something is hidden. Example: 2 of 5 groups
            // visible gives "Group (2/5)"; all 5 visible gives plain "Group".
            label.Text = (visible == total)
                ? baseLabel
                : $"{baseLabel} ({visible}/{total})";
        }

        private void UpdateFilterChipBarVisibility()
        {
            // The bar shows if either list has more than one value. Example: 1 group and 3 types
            // shows the bar, while RebuildChips collapses the Group row.
            FilterChipBar.Visibility = (_allGroups.Count > 1 || _allTypes.Count > 1)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // ── Search / filter core (with debounce) ────────────

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the event while PreviewGrid is still null, before the window's named elements
            // are connected.
            if (PreviewGrid == null) return;
            // Capture synchronously — sender may not be valid later.
            _searchText = (sender as TextBox)?.Text ?? string.Empty;

            // The timer is created once, on first use. Its tick stops it, so it fires once per
            // burst of typing.
            if (_searchTimer == null)
            {
                _searchTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(140)
                };
                _searchTimer.Tick += (s, args) =>
                {
                    _searchTimer.Stop();
                    ApplyFilters();
                };
            }
            // Stop then Start restarts the 140 ms interval on each keystroke. Typing "wall"
            // quickly therefore triggers a single ApplyFilters after the last key.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void ChkShowOnlySelected_Click(object sender, RoutedEventArgs e)
        {
            _showOnlySelected = ChkShowOnlySelected?.IsChecked == true;
            ApplyFilters();
        }

        private bool MatchesSearch(ParameterEntry p)
        {
            // The search is trimmed and matched as a case-insensitive substring of name, type or
            // group. It uses the raw values, not the "Default Group"/"Text" fallbacks.
            var search = _searchText?.Trim();
            if (string.IsNullOrEmpty(search)) return true;
            return (p.Name        != null && p.Name       .IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (p.ParameterType != null && p.ParameterType.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (p.GroupUnder   != null && p.GroupUnder  .IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void ApplyFilters()
        {
            // The view is rebuilt from scratch on every call. Order of checks: selection flag,
            // chips, then search.
            Parameters.Clear();

            foreach (var p in _allParams)
            {
                if (_showOnlySelected && !p.IsChecked) continue;

                // Uses the same fallbacks as RebuildGroupsFromParams, so an entry with a blank
                // value matches the chip that was built for it.
                string group = string.IsNullOrWhiteSpace(p.GroupUnder)   ? "Default Group" : p.GroupUnder;
                string type  = string.IsNullOrWhiteSpace(p.ParameterType) ? "Text"          : p.ParameterType;

                // Chip filter: hidden values are removed at the visibility-set
                // level, so the check here is just "is this group in the set?".
                // When the full group list has one entry, there's nothing to
                // filter — pass everything through.
                bool groupVisible = _allGroups.Count <= 1 || _visibleGroups.Contains(group);
                // With one value or none, the set is ignored and every entry passes.
                bool typeVisible = _allTypes.Count <= 1 || _visibleTypes.Contains(type);

                if (!groupVisible || !typeVisible) continue;
                if (!MatchesSearch(p)) continue;

                Parameters.Add(p);
            }

            // Counts over all entries, not just the visible ones.
            UpdateSelectedCount();

            // The empty-state message shows only when something is loaded but every row is
            // filtered out.
            if (EmptyState != null)
                EmptyState.Visibility = (_allParams.Count > 0 && Parameters.Count == 0)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        // ── Checkbox handling ───────────────────────────────

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose checkbox isn't bound to a ParameterEntry.
            if (sender is not CheckBox cb || cb.DataContext is not ParameterEntry p)
                return;

            bool newValue = cb.IsChecked == true;
            var multi = PreviewGrid.SelectedItems.OfType<ParameterEntry>().ToList();

            // Only propagate when the clicked row is part of a multi-selection.
            if (multi.Count > 1 && multi.Contains(p))
            {
                // Example: three rows selected, and one of them is unchecked, so all three become
                // unchecked. If the clicked row is not part of the selection, nothing else
                // changes. Entries already at the new value are skipped.
                foreach (var sel in multi)
                {
                    if (sel.IsChecked != newValue)
                        sel.IsChecked = newValue;
                }
            }

            UpdateSelectedCount();
            // Re-filters so rows unchecked here leave the view when only selected rows are shown.
            if (_showOnlySelected) ApplyFilters();
            e.Handled = true;  // consume the click; we already updated state
        }

        private void SubscribeToParam(ParameterEntry p)
        {
            // Removing the handler before adding it means repeated subscriptions for the same
            // entry never attach it twice.
            p.PropertyChanged -= OnParamPropertyChanged;
            p.PropertyChanged += OnParamPropertyChanged;
        }

        private void OnParamPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the counter current however IsChecked changes.
            if (e.PropertyName == nameof(ParameterEntry.IsChecked))
                UpdateSelectedCount();
        }

        private void SubscribeToParams()
        {
            foreach (var p in _allParams)
                SubscribeToParam(p);
        }

        private void UpdateSelectedCount()
        {
            int selected = _allParams.Count(p => p.IsChecked);
            TxtSelectedCount.Text = $"{selected} / {_allParams.Count} selected";
            // Import is enabled only while at least one entry is checked.
            BtnImport.IsEnabled = selected > 0;
        }

        /// <summary>
        /// Left empty.
        /// </summary>
        private void PreviewGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        // ── Select all / none ───────────────────────────────

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on rows visible now; hidden rows keep their state. Example: a search
            // narrows 20 rows to 4, and Select all checks only those 4.
            foreach (var p in Parameters) p.IsChecked = true;
            UpdateSelectedCount();
            if (_showOnlySelected) ApplyFilters();
        }

        private void BtnSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var p in Parameters) p.IsChecked = false;
            UpdateSelectedCount();
            if (_showOnlySelected) ApplyFilters();
        }

        // ── Import / Cancel ─────────────────────────────────

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // Reads _allParams, so checked entries hidden by the current filters are still
            // imported.
            SelectedParameters = _allParams.Where(p => p.IsChecked).ToList();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedParameters stays empty when the dialog is cancelled.
            DialogResult = false;
            Close();
        }

        // ── Title bar drag / close / resize ─────────────────

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the left button starts a window drag.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Resizing is ignored while maximized.
            if (WindowState == WindowState.Maximized) return;

            double newWidth = Width + e.HorizontalChange;
            double newHeight = Height + e.VerticalChange;

            // Each axis changes only if the result is not below its minimum; there is no clamping.
            // Example: with MinWidth 600 and Width 620, a drag of -30 gives 590, which is
            // rejected, so the width stays 620.
            if (newWidth >= MinWidth)
                Width = newWidth;
            if (newHeight >= MinHeight)
                Height = newHeight;
        }
    }
}

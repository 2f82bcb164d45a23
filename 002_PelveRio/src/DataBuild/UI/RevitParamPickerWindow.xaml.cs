/*
 * Shows a WPF dialog that lists every parameter of the active Revit project and lets the user
 * check a subset. Callers read that subset from SelectedParameters after the dialog closes with
 * DialogResult true. LoadFromRevit fills a master list, _allParams, and the ObservableCollection
 * Parameters that is bound to the grid. The group and type chips, the debounced search box and the
 * show-only-selected toggle all lead to ApplyFilters, which rebuilds Parameters from _allParams.
 * Checked state lives on the ParameterEntry objects themselves, so it survives filtering, and the
 * footer count and the Add button are always computed from _allParams.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using Autodesk.Revit.UI;

namespace PelveRio.DataBuild.UI
{
    public partial class RevitParamPickerWindow : Window
    {
        // ---- resize via the bottom-right grip ---------------------------
        private void ResizeGrip_DragDelta(object sender,
            System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                return;
            }

            double newWidth = this.Width + e.HorizontalChange;
            double newHeight = this.Height + e.VerticalChange;

            // Each axis is clamped on its own, so a drag that would go below the minimum on one
            // axis still applies on the other: Width 600, MinWidth 500 and HorizontalChange -150
            // give 450, so the width stays 600 while the height still changes.
            if (newWidth >= MinWidth)
            {
                this.Width = newWidth;
            }
            if (newHeight >= MinHeight)
            {
                this.Height = newHeight;
            }
        }

        /// <summary>
        /// This is the filtered view bound to PreviewGrid; ApplyFilters clears and refills it, so
        /// it is not the source of truth.
        /// </summary>
        public ObservableCollection<ParameterEntry> Parameters { get; }
            = new ObservableCollection<ParameterEntry>();

        /// <summary>
        /// Master list of every loaded parameter in group-then-name order; filtering, counts and
        /// the final result all read from here, so rows hidden by filters keep their checked state.
        /// </summary>
        private readonly List<ParameterEntry> _allParams = new List<ParameterEntry>();

        // Group chips (filled after LoadFromRevit runs)
        private List<string> _allGroups = new List<string>();
        /// <summary>
        /// Case-insensitive to match the Distinct in RebuildGroupsFromParams, so lookups with a
        /// different casing still find the chip's key.
        /// </summary>
        private readonly HashSet<string> _visibleGroups =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<string> _allTypes = new List<string>();
        private readonly HashSet<string> _visibleTypes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Latest search box text, read by MatchesSearch only when the debounce timer fires.
        /// </summary>
        private string _searchText = string.Empty;
        private bool _showOnlySelected;
        /// <summary>
        /// Created on the first keystroke and then reused for every later one.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _searchTimer;

        /// <summary>
        /// Stays empty unless Add is clicked.
        /// </summary>
        public List<ParameterEntry> SelectedParameters { get; private set; }
            = new List<ParameterEntry>();

        public RevitParamPickerWindow()
        {
            InitializeComponent();
            PreviewGrid.ItemsSource = Parameters;
        }

        /// <summary>
        /// Loads every parameter of the currently-open Revit project into
        /// the grid (sorted by group, then name), unchecked, so the user
        /// can pick a subset to add to the open Shared Parameter file.
        /// </summary>
        /// <param name="uiapp">Active Revit UIApplication. If null or no
        /// document is open the grid stays empty and the status line
        /// reflects the reason.</param>
        public void LoadFromRevit(UIApplication uiapp)
        {
            // A null uiapp, a missing UI document or a missing document all end up as doc == null.
            Autodesk.Revit.DB.Document doc = uiapp?.ActiveUIDocument?.Document;
            // Both lists are cleared first, so calling LoadFromRevit again replaces the rows
            // instead of appending to them.
            _allParams.Clear();
            Parameters.Clear();

            try
            {
                if (doc == null)
                {
                    TxtSource.Text = "Source:  no active Revit project";
                    SetInfoPill("Open a Revit project first.", isError: true);
                    FilterChipBar.Visibility = Visibility.Collapsed;
                    UpdateSelectedCount();
                    return;
                }

                TxtSource.Text = $"Source:  {doc.Title}  (active Revit project)";

                // Sorting happens only here; ApplyFilters walks _allParams in order, so the grid
                // keeps group-then-name order after any filtering.
                foreach (var p in ProjectParamService.GetAllProjectParameters(doc)
                             .OrderBy(x => x.GroupUnder, StringComparer.OrdinalIgnoreCase)
                             .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // Every entry starts unchecked, whatever state the service returned.
                    p.IsChecked = false;
                    _allParams.Add(p);
                    Parameters.Add(p);
                }

                // Must run after _allParams is filled, because the group and type chips are
                // derived from it.
                RebuildGroupsFromParams();
                // Lets IsChecked changes made through bindings refresh the footer count.
                SubscribeToParams();

                SetInfoPill($"{_allParams.Count} parameter(s) in project · {_allGroups.Count} group(s)");
                TxtFooterInfo.Text = "Selected parameters will be added to the open Shared Parameter file as new entries.";
            }
            catch (Exception ex)
            {
                // An exception here leaves any entries added before the failure in both lists, but
                // hides the chip bar.
                SetInfoPill($"Error: {ex.Message}", isError: true);
                FilterChipBar.Visibility = Visibility.Collapsed;
            }

            // Runs on both the success path and the exception path; the no-document path calls it
            // before returning.
            UpdateSelectedCount();
        }

        // ------------------------------ info pill ------------------------

        private void SetInfoPill(string text, bool isError = false)
        {
            // Null or empty text collapses the pill instead of showing an empty bubble.
            TxtInfo.Text = text ?? string.Empty;
            InfoPill.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Collapsed
                : Visibility.Visible;

            if (isError)
            {
                // Error colours are fixed values, while the normal state uses theme resources; a
                // missing resource makes TryFindResource return null, which leaves the pill
                // without a background brush.
                InfoPill.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFD, 0xEC, 0xEA));   // #FDECEA
                TxtInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xB7, 0x1C, 0x1C));   // #B71C1C
            }
            else
            {
                InfoPill.Background = (System.Windows.Media.Brush)TryFindResource("VelmetixBrandSoft");
                TxtInfo.Foreground = (System.Windows.Media.Brush)TryFindResource("VelmetixBrand");
            }
        }

        // ------------------------------ filter chips ----------------------

        private void RebuildGroupsFromParams()
        {
            // Blank group names map to "Default Group", the same key ApplyFilters computes; the
            // two mappings must stay identical or those rows would never match a chip.
            _allGroups = _allParams
                .Select(p => string.IsNullOrWhiteSpace(p.GroupUnder) ? "Default Group" : p.GroupUnder)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g)
                .ToList();

            // Every group starts visible, so a fresh load shows all rows.
            _visibleGroups.Clear();
            foreach (var g in _allGroups)
            {
                _visibleGroups.Add(g);
            }

            // Same derivation for types, with a blank type mapped to "Text" exactly as
            // ApplyFilters does.
            _allTypes = _allParams
                .Select(p => string.IsNullOrWhiteSpace(p.ParameterType) ? "Text" : p.ParameterType)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t)
                .ToList();

            _visibleTypes.Clear();
            foreach (var t in _allTypes)
            {
                _visibleTypes.Add(t);
            }

            UpdateFilterChipBarVisibility();
            RebuildGroupChips();
            RebuildTypeChips();
        }

        private void BtnGroupAll_Click(object sender, RoutedEventArgs e) => SetAllGroupChips(on: true);
        private void BtnGroupNone_Click(object sender, RoutedEventArgs e) => SetAllGroupChips(on: false);
        private void BtnTypeAll_Click(object sender, RoutedEventArgs e) => SetAllTypeChips(on: true);
        private void BtnTypeNone_Click(object sender, RoutedEventArgs e) => SetAllTypeChips(on: false);

        /// <summary>
        /// Replaces the visible set wholesale, filters, then redraws every chip so each chip's
        /// style matches the new set.
        /// </summary>
        private void SetAllGroupChips(bool on)
        {
            _visibleGroups.Clear();
            if (on)
            {
                foreach (var g in _allGroups) _visibleGroups.Add(g);
            }
            ApplyFilters();
            RebuildGroupChips();
        }

        private void SetAllTypeChips(bool on)
        {
            _visibleTypes.Clear();
            if (on)
            {
                foreach (var t in _allTypes) _visibleTypes.Add(t);
            }
            ApplyFilters();
            RebuildTypeChips();
        }

        private void RebuildGroupChips()
        {
            RebuildChips(
                host: GroupChipPanel,
                row: GroupChipRow,
                allItems: _allGroups,
                visibleSet: _visibleGroups,
                label: TxtGroupChipLabel,
                baseLabel: "Group");
        }

        private void RebuildTypeChips()
        {
            RebuildChips(
                host: TypeChipPanel,
                row: TypeChipRow,
                allItems: _allTypes,
                visibleSet: _visibleTypes,
                label: TxtTypeChipLabel,
                baseLabel: "Type");
        }

        /// <summary>
        /// Chips are rebuilt from scratch each time; with zero or one distinct value the row is
        /// hidden, and ApplyFilters ignores that axis in the same case.
        /// </summary>
        private void RebuildChips(WrapPanel host, UIElement row, List<string> allItems,
            HashSet<string> visibleSet, TextBlock label, string baseLabel)
        {
            host.Children.Clear();

            if (allItems.Count <= 1)
            {
                row.Visibility = Visibility.Collapsed;
                return;
            }

            row.Visibility = Visibility.Visible;

            // Resolve the chip styles once outside the loop so the closure
            // can capture them.
            var activeStyle = TryFindResource("VelmetixChipActive") as Style;
            var inactiveStyle = TryFindResource("VelmetixChip") as Style;

            foreach (var item in allItems)
            {
                string capture = item;
                // The chip's starting style and tooltip reflect whether the item is in the visible
                // set at build time.
                bool isOn = visibleSet.Contains(capture);

                var btn = new Button
                {
                    Content = capture,
                    Style = isOn ? activeStyle : inactiveStyle,
                    ToolTip = isOn ? $"Click to hide \"{capture}\"" : $"Click to show \"{capture}\""
                };

                // A click flips membership in the shared set, restyles only this button rather
                // than rebuilding the row, updates the label and refilters the grid.
                btn.Click += (s, args) =>
                {
                    if (visibleSet.Contains(capture))
                    {
                        visibleSet.Remove(capture);
                    }
                    else
                    {
                        visibleSet.Add(capture);
                    }

                    bool nowOn = visibleSet.Contains(capture);
                    btn.Style = nowOn ? activeStyle : inactiveStyle;
                    btn.ToolTip = nowOn
                        ? $"Click to hide \"{capture}\""
                        : $"Click to show \"{capture}\"";

                    UpdateChipRowSummary(allItems, visibleSet, label, baseLabel);
                    ApplyFilters();
                };

                host.Children.Add(btn);
            }

            UpdateChipRowSummary(allItems, visibleSet, label, baseLabel);
        }

        private static void UpdateChipRowSummary(List<string> allItems, HashSet<string> visibleSet,
            TextBlock label, string baseLabel)
        {
            // With 5 groups and 3 visible the label reads "Group (3/5)"; with all 5 visible it
            // reads just "Group".
            int visibleCount = visibleSet.Count;
            int total = allItems.Count;
            label.Text = visibleCount == total
                ? baseLabel
                : $"{baseLabel} ({visibleCount}/{total})";
        }

        private void UpdateFilterChipBarVisibility()
        {
            // The bar stays visible if either axis has more than one value, even if the other
            // axis's row is collapsed.
            FilterChipBar.Visibility = (_allGroups.Count > 1 || _allTypes.Count > 1)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // ------------------------------ filters -------------------------

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // XAML load may fire this before PreviewGrid is constructed.
            if (PreviewGrid == null)
            {
                return;
            }

            _searchText = (sender as TextBox)?.Text ?? string.Empty;

            // Debounce: each keystroke restarts a 140 ms timer, so typing "wall" quickly triggers
            // a single filter pass 140 ms after the last key.
            if (_searchTimer == null)
            {
                _searchTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(140)
                };
                _searchTimer.Tick += (s, args) =>
                {
                    // Stopping inside Tick makes the timer fire once per burst of typing instead
                    // of repeating.
                    _searchTimer.Stop();
                    ApplyFilters();
                };
            }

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
            // Whitespace-only input counts as no search; a null field gives a null comparison,
            // which is not >= 0, so it never matches.
            string raw = _searchText?.Trim();
            if (string.IsNullOrEmpty(raw))
            {
                return true;
            }

            // Case-insensitive substring match on name, type or group.
            if (p.Name?.IndexOf(raw, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (p.ParameterType?.IndexOf(raw, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (p.GroupUnder?.IndexOf(raw, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private void ApplyFilters()
        {
            Parameters.Clear();

            foreach (var p in _allParams)
            {
                // The show-only-selected test runs first, so unchecked rows are dropped before the
                // chip and search tests.
                if (_showOnlySelected && !p.IsChecked)
                {
                    continue;
                }

                string groupKey = string.IsNullOrWhiteSpace(p.GroupUnder) ? "Default Group" : p.GroupUnder;
                string typeKey = string.IsNullOrWhiteSpace(p.ParameterType) ? "Text" : p.ParameterType;

                // Skip the per-axis chip filter when the project only has
                // one value on that axis (no point filtering by it).
                bool groupOk = _allGroups.Count <= 1 || _visibleGroups.Contains(groupKey);
                bool typeOk = _allTypes.Count <= 1 || _visibleTypes.Contains(typeKey);

                if (groupOk && typeOk && MatchesSearch(p))
                {
                    Parameters.Add(p);
                }
            }

            UpdateSelectedCount();
            // The empty state only appears when the project has parameters but the filters hide
            // them all, not when the project itself is empty.
            if (EmptyState != null)
            {
                EmptyState.Visibility = (_allParams.Count > 0 && Parameters.Count == 0)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// If the clicked checkbox belongs to a multi-row grid selection, its new value is copied
        /// to every selected row; a click on a row outside the selection affects that row alone.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.DataContext is ParameterEntry clicked))
            {
                return;
            }

            bool newValue = cb.IsChecked == true;

            // Example: three rows are selected and the user unchecks one of them, so all three
            // become unchecked.
            var multi = PreviewGrid.SelectedItems.OfType<ParameterEntry>().ToList();
            if (multi.Count > 1 && multi.Contains(clicked))
            {
                foreach (var p in multi)
                {
                    if (p.IsChecked != newValue)
                    {
                        p.IsChecked = newValue;
                    }
                }
            }

            UpdateSelectedCount();
            // With show-only-selected on, the grid is refiltered so newly unchecked rows disappear
            // at once.
            if (_showOnlySelected)
            {
                ApplyFilters();
            }

            // Marks the routed click handled, so handlers further up the element tree don't
            // receive it.
            e.Handled = true;
        }

        private void SubscribeToParam(ParameterEntry p)
        {
            // Removing the handler before adding it keeps a repeated load from attaching it twice
            // to the same entry.
            p.PropertyChanged -= OnParamPropertyChanged;
            p.PropertyChanged += OnParamPropertyChanged;
        }

        private void OnParamPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ParameterEntry.IsChecked))
            {
                UpdateSelectedCount();
            }
        }

        private void SubscribeToParams()
        {
            foreach (var p in _allParams)
            {
                SubscribeToParam(p);
            }
        }

        private void UpdateSelectedCount()
        {
            // Counts over _allParams, not the filtered view, so checked rows hidden by filters
            // still count; Add is enabled only when at least one row is checked.
            int selected = _allParams.Count(p => p.IsChecked);
            TxtSelectedCount.Text = $"{selected} / {_allParams.Count} selected";
            BtnAdd.IsEnabled = selected > 0;
        }

        private void PreviewGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Only rows currently shown in the grid are checked, so active filters limit what
            // Select All touches.
            foreach (var p in Parameters)
            {
                p.IsChecked = true;
            }

            UpdateSelectedCount();
            if (_showOnlySelected)
            {
                ApplyFilters();
            }
        }

        private void BtnSelectNone_Click(object sender, RoutedEventArgs e)
        {
            // Like Select All, this leaves checked rows that the filters hide untouched.
            foreach (var p in Parameters)
            {
                p.IsChecked = false;
            }

            UpdateSelectedCount();
            if (_showOnlySelected)
            {
                ApplyFilters();
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // The result comes from _allParams, so it includes checked rows hidden by filters, in
            // group-then-name order.
            SelectedParameters = _allParams.Where(p => p.IsChecked).ToList();
            // A true DialogResult is what callers of ShowDialog receive when they read
            // SelectedParameters.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Lets the header bar drag the borderless dialog.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so other buttons are ignored.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The close button behaves exactly like Cancel, leaving SelectedParameters unchanged.
            DialogResult = false;
            Close();
        }
    }
}

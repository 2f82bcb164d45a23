/*
 * Scans the active Revit document for parameter usage and lets the user filter, inspect and act on
 * the results. A single external event handler serves two requests, a full scan and a
 * per-parameter element value load. The code chooses between them by setting the handler's
 * RequestType before calling Raise. Results come back through callbacks that are marshalled onto a
 * captured WPF dispatcher before they touch bound collections. Scan results fill Stats, which
 * StatsView filters by search text and four chip groups and sorts by health rank, then coverage.
 * Selecting a stat shows its element rows from a per-stat cache, loaded on demand when the details
 * panel is expanded. Host-supplied delegates pass checked stats to other tabs, select element ids
 * in Revit and supply data tab parameters that fill in missing metadata.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using Microsoft.Win32;

namespace PelveRio.DataBuild.UI.ViewModels
{
    public class AuditTabViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sentinel shown first in the element category list. While it is selected, the element
        /// view does no category filtering.
        /// </summary>
        private const string AllCategories = "All categories";

        private readonly UIApplication _uiapp;
        /// <summary>
        /// One handler instance is shared by scans and element loads. The work it does depends on
        /// RequestType at the moment the event is raised, so both paths set RequestType before
        /// calling Raise, and the load callback sets it back to Scan.
        /// </summary>
        private readonly AuditScanExternalEventHandler _scanHandler;
        private readonly ExternalEvent _scanEvent;
        /// <summary>
        /// Replaced on each scan. OnComplete reads its cancellation state to decide whether the
        /// results count as a complete, cached scan.
        /// </summary>
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// True only after a scan finished with no error and no cancellation. While it holds,
        /// RunScan(false) returns without scanning.
        /// </summary>
        private bool _cacheValid;
        private bool _isScanning;
        private double _scanProgressValue;
        private ParameterUsageStat _selectedStat;
        private bool _isLoadingElements;
        private bool _isElementsExpanded;
        /// <summary>
        /// Timer that restores the statistics summary after a delete report. It is null when no
        /// such timer is running.
        /// </summary>
        private DispatcherTimer _summaryRevertTimer;
        /// <summary>
        /// Value from a select-by-value request made before the selected stat's element rows were
        /// cached. It is consumed when those rows arrive.
        /// </summary>
        private string _pendingSelectValue;

        /// <summary>
        /// Element rows keyed by the stat they were loaded for. Cleared on every scan and by
        /// InvalidateCache, and trimmed by RemoveStatsByName.
        /// </summary>
        private readonly Dictionary<ParameterUsageStat, List<ElementValueRow>> _elementCache =
            new Dictionary<ParameterUsageStat, List<ElementValueRow>>();
        private string _scanProgressText = "";
        private string _elementCategoryFilter = AllCategories;
        private string _elementStatusFilter = "All";
        private string _elementSearchText = "";
        private string _searchText = "";
        private string _summary = "Ready.";

        public ListCollectionView StatsView { get; }
        public ListCollectionView ElementsView { get; }

        /// <summary>
        /// Assigned by the hosting view. Every use goes through a null check, so an unassigned
        /// delegate turns the matching action into a no-op.
        /// </summary>
        public Func<List<ParameterEntry>> GetDataTabParameters { get; set; }
        public Action<List<ParameterUsageStat>> NavigateToParametersForDelete { get; set; }
        public Action<List<ParameterUsageStat>> NavigateToAssignmentForBindings { get; set; }
        public Action<List<ElementId>> SelectInRevit { get; set; }

        public ObservableCollection<ParameterUsageStat> Stats { get; } = new ObservableCollection<ParameterUsageStat>();
        public ObservableCollection<ElementValueRow> ElementRows { get; } = new ObservableCollection<ElementValueRow>();
        public ObservableCollection<string> ElementCategoryOptions { get; } = new ObservableCollection<string> { AllCategories };
        public List<string> ElementStatusOptions { get; } = new List<string> { "All", "Filled", "Empty" };

        public ObservableCollection<FilterChip> HealthFilters { get; } = new ObservableCollection<FilterChip>();
        public ObservableCollection<FilterChip> CategoryFilters { get; } = new ObservableCollection<FilterChip>();
        public ObservableCollection<FilterChip> ScopeFilters { get; } = new ObservableCollection<FilterChip>();
        public ObservableCollection<FilterChip> CoverageFilters { get; } = new ObservableCollection<FilterChip>();

        /// <summary>
        /// Wires both collection views, builds the fixed health, scope and coverage chip groups and
        /// creates the commands. All chips start checked, so no row is hidden at first. Category
        /// chips are built later from scan results.
        /// </summary>
        public AuditTabViewModel(UIApplication uiapp)
        {
            _uiapp = uiapp;
            _scanHandler = new AuditScanExternalEventHandler();
            _scanEvent = ExternalEvent.Create(_scanHandler);

            StatsView = (ListCollectionView)CollectionViewSource.GetDefaultView(Stats);
            StatsView.Filter = FilterPredicate;
            // Puts the least healthy parameters first; see CoverageAscComparer.
            StatsView.CustomSort = new CoverageAscComparer();

            foreach (string name in new[] { "Orphan", "Underused", "Inconsistent", "Healthy" })
            {
                FilterChip chip = new FilterChip { Name = name, IsChecked = true };
                HookFilterChip(chip, "HealthFilterDisplay", "HasActiveHealthFilter");
                HealthFilters.Add(chip);
            }
            foreach (string name in new[] { "Instance", "Type" })
            {
                FilterChip chip = new FilterChip { Name = name, IsChecked = true };
                HookFilterChip(chip, null, "HasActiveScopeFilter");
                ScopeFilters.Add(chip);
            }
            // These names must equal the strings returned by CoverageBucketOf, because
            // FilterPredicate compares bucket and chip by name.
            foreach (string name in new[] { "—", "0%", "1-29%", "30-79%", "80-99%", "100%" })
            {
                FilterChip chip = new FilterChip { Name = name, IsChecked = true };
                HookFilterChip(chip, null, "HasActiveCoverageFilter");
                CoverageFilters.Add(chip);
            }

            ColumnFilterSelectAllCommand = new RelayCommand(p => SetColumnFilter(p as string, true), null);
            ColumnFilterClearCommand = new RelayCommand(p => SetColumnFilter(p as string, false), null);

            ElementsView = (ListCollectionView)CollectionViewSource.GetDefaultView(ElementRows);
            ElementsView.Filter = ElementFilterPredicate;

            // The scan button forces a rescan even while the cached results are valid.
            ScanCommand = new RelayCommand(_ => RunScan(true), null);
            CancelScanCommand = new RelayCommand(_ => CancelScan(), _ => IsScanning);
            // Both bulk commands need at least one checked stat, including stats hidden by
            // filters. Code that changes checks re-queries them explicitly, because IsChecked
            // changes on stats are not observed here.
            BulkDeleteCommand = new RelayCommand(_ => BulkDelete(), _ => Stats.Any(s => s.IsChecked));
            BulkManageBindingsCommand = new RelayCommand(_ => BulkManageBindings(), _ => Stats.Any(s => s.IsChecked));
            SelectInRevitCommand = new RelayCommand(_ => SelectAllInRevitForCurrent(), _ => SelectedStat != null);
            SelectEmptyInRevitCommand = new RelayCommand(_ => SelectEmptyInRevitForCurrent(),
                _ => SelectedStat != null && SelectedStat.EmptyElements > 0);
            SelectFilledInRevitCommand = new RelayCommand(_ => SelectFilledInRevitForCurrent(),
                _ => SelectedStat != null && SelectedStat.FilledElements > 0);

            // Checks only the rows that pass the current filters; hidden rows keep their state.
            // The dependent commands are then re-queried by hand.
            SelectAllVisibleCommand = new RelayCommand(_ =>
            {
                foreach (ParameterUsageStat stat in StatsView.Cast<ParameterUsageStat>())
                {
                    if (!stat.IsChecked)
                        stat.IsChecked = true;
                }
                BulkDeleteCommand.RaiseCanExecuteChanged();
                BulkManageBindingsCommand.RaiseCanExecuteChanged();
                ClearChecksCommand.RaiseCanExecuteChanged();
            }, null);

            ClearChecksCommand = new RelayCommand(_ =>
            {
                // Iterates a snapshot of the filtered view, so only visible rows are unchecked.
                foreach (ParameterUsageStat stat in StatsView.Cast<ParameterUsageStat>().ToList())
                {
                    if (stat.IsChecked)
                        stat.IsChecked = false;
                }
                BulkDeleteCommand.RaiseCanExecuteChanged();
                BulkManageBindingsCommand.RaiseCanExecuteChanged();
                ClearChecksCommand.RaiseCanExecuteChanged();
            }, _ => Stats.Any(s => s.IsChecked));

            // Expects a CategoryUsage as the command parameter; any other argument does nothing.
            SelectCategoryAllInRevitCommand = new RelayCommand(arg =>
            {
                if (!(arg is CategoryUsage usage)) return;
                SelectInRevit?.Invoke(usage.AllElementIds);
            }, null);

            SelectCategoryEmptyInRevitCommand = new RelayCommand(arg =>
            {
                if (!(arg is CategoryUsage usage)) return;
                SelectInRevit?.Invoke(usage.EmptyElementIds);
            }, null);

            LoadElementsCommand = new RelayCommand(_ => LoadElementsForSelected(),
                _ => SelectedStat != null && !IsLoadingElements);

            SelectElementInRevitCommand = new RelayCommand(arg =>
            {
                if (!(arg is ElementValueRow row) || row.ElementId == null) return;
                SelectInRevit?.Invoke(new List<ElementId> { row.ElementId });
            }, null);

            CopyElementIdCommand = new RelayCommand(arg =>
            {
                if (!(arg is ElementValueRow row)) return;
                // Clipboard.SetText can throw when another process holds the clipboard. Such
                // failures are swallowed, so the command never surfaces an error.
                try
                {
                    System.Windows.Clipboard.SetText(row.IdDisplay);
                }
                catch
                {
                }
            }, null);

            CopyElementValueCommand = new RelayCommand(arg =>
            {
                if (!(arg is ElementValueRow row)) return;
                try
                {
                    // Empty rows copy an empty string whatever Value holds, and a filled row with
                    // a null Value also copies an empty string.
                    string text = row.IsFilled ? (row.Value ?? "") : "";
                    System.Windows.Clipboard.SetText(text);
                }
                catch
                {
                }
            }, null);

            // Disabled during a scan and while nothing has been scanned. The IsScanning setter
            // re-queries it.
            ExportExcelCommand = new RelayCommand(_ => ExportToExcel(), _ => Stats.Count > 0 && !IsScanning);

            // Selects every element of the current stat whose filled value equals the argument.
            // The element rows are loaded first when they are not cached.
            SelectByValueCommand = new RelayCommand(arg =>
            {
                string value = arg as string;
                if (value == null || SelectedStat == null) return;
                SelectByValueCore(value);
            }, arg => SelectedStat != null && arg is string);
        }

        /// <summary>
        /// The setter re-queries the cancel and export commands, whose CanExecute depends on this
        /// flag.
        /// </summary>
        public bool IsScanning
        {
            get => _isScanning;
            private set
            {
                if (_isScanning == value) return;
                _isScanning = value;
                OnPropertyChanged("IsScanning");
                CancelScanCommand?.RaiseCanExecuteChanged();
                ExportExcelCommand?.RaiseCanExecuteChanged();
            }
        }

        public string ScanProgressText
        {
            get => _scanProgressText;
            private set
            {
                if (_scanProgressText == value) return;
                _scanProgressText = value;
                OnPropertyChanged("ScanProgressText");
            }
        }

        public double ScanProgressValue
        {
            get => _scanProgressValue;
            private set
            {
                // Changes under half a percentage point are dropped to limit UI notifications. For
                // example, 10.0 to 10.3 is ignored, while 10.0 to 10.6 is raised.
                if (Math.Abs(_scanProgressValue - value) < 0.5) return;
                _scanProgressValue = value;
                OnPropertyChanged("ScanProgressValue");
            }
        }

        /// <summary>
        /// Compared by reference, so assigning the same object again does nothing. A change
        /// re-queries the selection-dependent commands and rebuilds the element rows from the
        /// cache, which also resets the element filters.
        /// </summary>
        public ParameterUsageStat SelectedStat
        {
            get => _selectedStat;
            set
            {
                if (ReferenceEquals(_selectedStat, value)) return;
                _selectedStat = value;
                OnPropertyChanged("SelectedStat");
                SelectInRevitCommand?.RaiseCanExecuteChanged();
                SelectEmptyInRevitCommand?.RaiseCanExecuteChanged();
                SelectFilledInRevitCommand?.RaiseCanExecuteChanged();
                LoadElementsCommand?.RaiseCanExecuteChanged();
                ApplyElementCacheToView();
            }
        }

        public bool IsLoadingElements
        {
            get => _isLoadingElements;
            private set
            {
                if (_isLoadingElements == value) return;
                _isLoadingElements = value;
                OnPropertyChanged("IsLoadingElements");
                LoadElementsCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Expanding the panel while a selected stat has no cached rows starts a load. Collapsing
        /// the panel never discards the cache.
        /// </summary>
        public bool IsElementsExpanded
        {
            get => _isElementsExpanded;
            set
            {
                if (_isElementsExpanded == value) return;
                _isElementsExpanded = value;
                OnPropertyChanged("IsElementsExpanded");
                if (_isElementsExpanded && SelectedStat != null && !_elementCache.ContainsKey(SelectedStat))
                    LoadElementsForSelected();
            }
        }

        /// <summary>
        /// Each of the three element filter setters refreshes ElementsView and re-announces
        /// ElementsCountDisplay, because the visible count depends on the filters.
        /// </summary>
        public string ElementCategoryFilter
        {
            get => _elementCategoryFilter;
            set
            {
                if (_elementCategoryFilter == value) return;
                _elementCategoryFilter = value;
                OnPropertyChanged("ElementCategoryFilter");
                ElementsView?.Refresh();
                OnPropertyChanged("ElementsCountDisplay");
            }
        }

        public string ElementStatusFilter
        {
            get => _elementStatusFilter;
            set
            {
                if (_elementStatusFilter == value) return;
                _elementStatusFilter = value;
                OnPropertyChanged("ElementStatusFilter");
                ElementsView?.Refresh();
                OnPropertyChanged("ElementsCountDisplay");
            }
        }

        public string ElementSearchText
        {
            get => _elementSearchText;
            set
            {
                if (_elementSearchText == value) return;
                _elementSearchText = value;
                OnPropertyChanged("ElementSearchText");
                ElementsView?.Refresh();
                OnPropertyChanged("ElementsCountDisplay");
            }
        }

        /// <summary>
        /// Example: 120 rows with 45 passing the filters shows '45 of 120 elements'. When all rows
        /// pass it shows '120 elements', and with no rows it is an empty string.
        /// </summary>
        public string ElementsCountDisplay
        {
            get
            {
                if (ElementRows == null) return "";
                int total = ElementRows.Count;
                if (total == 0) return "";
                int visible = ElementsView != null ? ElementsView.Count : total;
                if (visible == total)
                    return total + " elements";
                return visible + " of " + total + " elements";
            }
        }

        /// <summary>
        /// A row must pass all three element filters. Category is matched by case-insensitive name
        /// unless the sentinel is chosen. Status must be Filled or Empty unless 'All' is chosen.
        /// The search text must appear, case-insensitively, in the type name, value or id display.
        /// </summary>
        private bool ElementFilterPredicate(object obj)
        {
            if (!(obj is ElementValueRow row)) return false;

            if (_elementCategoryFilter != AllCategories
                && !string.Equals(row.CategoryName, _elementCategoryFilter, StringComparison.OrdinalIgnoreCase))
                return false;
            if (_elementStatusFilter == "Filled" && !row.IsFilled) return false;
            if (_elementStatusFilter == "Empty" && row.IsFilled) return false;

            if (!string.IsNullOrEmpty(_elementSearchText))
            {
                bool matched = false;
                if (row.TypeName != null && row.TypeName.IndexOf(_elementSearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                    matched = true;
                else if (row.Value != null && row.Value.IndexOf(_elementSearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                    matched = true;
                else if (row.IdDisplay != null && row.IdDisplay.IndexOf(_elementSearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                    matched = true;
                if (!matched) return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the filter backing fields directly rather than through the setters, so the view
        /// is not refreshed once per filter; each reset is still announced to the bindings. This
        /// runs on every selection change, so a new stat always starts with cleared element
        /// filters.
        /// </summary>
        private void ApplyElementCacheToView()
        {
            ElementRows.Clear();
            ElementCategoryOptions.Clear();
            ElementCategoryOptions.Add(AllCategories);
            _elementCategoryFilter = AllCategories;
            OnPropertyChanged("ElementCategoryFilter");
            _elementStatusFilter = "All";
            OnPropertyChanged("ElementStatusFilter");
            _elementSearchText = "";
            OnPropertyChanged("ElementSearchText");

            if (SelectedStat == null) return;

            // For an uncached stat the rows stay empty, and a load starts only when the panel is
            // expanded.
            if (!_elementCache.TryGetValue(SelectedStat, out List<ElementValueRow> rows))
            {
                if (_isElementsExpanded)
                    LoadElementsForSelected();
                return;
            }

            foreach (ElementValueRow row in rows)
                ElementRows.Add(row);

            // Category options are de-duplicated case-insensitively, sorted and placed after the
            // sentinel. Rows without a category add no option.
            SortedSet<string> categories = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ElementValueRow row in rows)
            {
                if (!string.IsNullOrEmpty(row.CategoryName))
                    categories.Add(row.CategoryName);
            }
            foreach (string category in categories)
                ElementCategoryOptions.Add(category);

            ElementsView?.Refresh();
            OnPropertyChanged("ElementsCountDisplay");
        }

        /// <summary>
        /// Snapshots SelectedStat so the callback can tell whether the user moved on while the
        /// request was pending. Only one load runs at a time: IsLoadingElements blocks re-entry
        /// until the callback's finally block clears it.
        /// </summary>
        private void LoadElementsForSelected()
        {
            ParameterUsageStat stat = SelectedStat;
            if (stat == null || IsLoadingElements) return;

            IsLoadingElements = true;
            // The calling thread's dispatcher is captured so the callback can queue its work there
            // with BeginInvoke, keeping changes to bound collections on the UI thread.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            _scanHandler.RequestType = AuditRequestType.LoadElementValues;
            _scanHandler.ElementsForStat = stat;
            _scanHandler.OnElementsLoaded = (forStat, rows, error) =>
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Rows are cached only on success, so a failed load runs again the next
                        // time the stat is selected with the panel open.
                        if (error == null && rows != null && forStat != null)
                            _elementCache[forStat] = rows;
                        // If the user has selected another stat meanwhile, the view is left alone;
                        // the rows still go into the cache for later.
                        if (ReferenceEquals(forStat, SelectedStat))
                            ApplyElementCacheToView();
                        // A queued select-by-value runs only against rows for the stat that is
                        // still selected.
                        if (ReferenceEquals(forStat, SelectedStat) && _pendingSelectValue != null && rows != null)
                        {
                            ApplySelectByValue(rows, _pendingSelectValue);
                            _pendingSelectValue = null;
                        }
                    }
                    finally
                    {
                        // Resets the shared handler to Scan even if applying the rows threw, so a
                        // later scan raise is not treated as an element load.
                        IsLoadingElements = false;
                        _scanHandler.RequestType = AuditRequestType.Scan;
                        _scanHandler.ElementsForStat = null;
                        // If the selection changed during the load and the panel is open, the new
                        // selection's rows are fetched next. Example: select A, then B before A's
                        // rows arrive; A is cached, then B loads.
                        if (_isElementsExpanded && SelectedStat != null
                            && !ReferenceEquals(SelectedStat, forStat)
                            && !_elementCache.ContainsKey(SelectedStat))
                        {
                            LoadElementsForSelected();
                        }
                    }
                }));
            };
            _scanEvent.Raise();
        }

        /// <summary>
        /// Matched against Name only, as a case-insensitive substring. A stat with a null Name is
        /// hidden while any search text is set.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged("SearchText");
                StatsView.Refresh();
                UpdateSummary();
            }
        }

        /// <summary>
        /// A chip group counts as active only when some but not all of its chips are checked. This
        /// mirrors FilterPredicate, where none checked and all checked both leave the column
        /// unfiltered.
        /// </summary>
        public bool HasActiveScopeFilter => IsPartiallyChecked(ScopeFilters);
        public bool HasActiveHealthFilter => IsPartiallyChecked(HealthFilters);
        public bool HasActiveCategoryFilter => IsPartiallyChecked(CategoryFilters);
        public bool HasActiveCoverageFilter => IsPartiallyChecked(CoverageFilters);

        private static bool IsPartiallyChecked(IList<FilterChip> chips)
        {
            int total = chips.Count;
            if (total == 0) return false;
            int checkedCount = 0;
            for (int i = 0; i < total; i++)
            {
                if (chips[i].IsChecked)
                    checkedCount++;
            }
            // Example: 2 of 4 health chips checked gives true; 0 or 4 checked gives false.
            return checkedCount > 0 && checkedCount < total;
        }

        public RelayCommand ColumnFilterSelectAllCommand { get; }
        public RelayCommand ColumnFilterClearCommand { get; }

        /// <summary>
        /// Sets a whole chip group at once. Each chip's SuppressCheckedNotify flag is raised around
        /// its assignment. The property notifications, one view refresh and one summary update
        /// follow after the loop. Unknown keys do nothing.
        /// </summary>
        private void SetColumnFilter(string key, bool isChecked)
        {
            ObservableCollection<FilterChip> chips = GetColumnFilterChips(key);
            if (chips == null) return;

            for (int i = 0; i < chips.Count; i++)
            {
                FilterChip chip = chips[i];
                chip.SuppressCheckedNotify = true;
                try
                {
                    chip.IsChecked = isChecked;
                }
                finally
                {
                    chip.SuppressCheckedNotify = false;
                }
            }

            // Scope and coverage have no display-text property, so only their active flags are
            // announced.
            switch (key)
            {
                case "Scope":
                    OnPropertyChanged("HasActiveScopeFilter");
                    break;
                case "Health":
                    OnPropertyChanged("HasActiveHealthFilter");
                    OnPropertyChanged("HealthFilterDisplay");
                    break;
                case "Category":
                    OnPropertyChanged("HasActiveCategoryFilter");
                    OnPropertyChanged("CategoryFilterDisplay");
                    break;
                case "Coverage":
                    OnPropertyChanged("HasActiveCoverageFilter");
                    break;
            }
            StatsView?.Refresh();
            UpdateSummary();
        }

        private ObservableCollection<FilterChip> GetColumnFilterChips(string key)
        {
            switch (key)
            {
                case "Scope": return ScopeFilters;
                case "Health": return HealthFilters;
                case "Category": return CategoryFilters;
                case "Coverage": return CoverageFilters;
                default: return null;
            }
        }

        public string HealthFilterDisplay => BuildFilterDisplay(HealthFilters, "Health");
        public string CategoryFilterDisplay => BuildFilterDisplay(CategoryFilters, "Category");

        /// <summary>
        /// Example with four health chips: only Orphan checked gives 'Health: Orphan'. Two checked
        /// gives 'Health: 2 selected'. None or all four checked gives 'Health: All'.
        /// </summary>
        private static string BuildFilterDisplay(IEnumerable<FilterChip> chips, string label)
        {
            int total = 0;
            int checkedCount = 0;
            FilterChip lastChecked = null;
            foreach (FilterChip chip in chips)
            {
                total++;
                if (chip.IsChecked)
                {
                    checkedCount++;
                    lastChecked = chip;
                }
            }
            if (checkedCount == 0 || checkedCount == total)
                return label + ": All";
            if (checkedCount == 1)
                return label + ": " + lastChecked?.Name;
            return label + ": " + checkedCount + " selected";
        }

        /// <summary>
        /// The chip callback announces the group's display and active properties when they are
        /// given, then refreshes StatsView and the summary. A null or empty property name is
        /// skipped.
        /// </summary>
        private void HookFilterChip(FilterChip chip, string displayProperty, string activeProperty)
        {
            chip.OnCheckedChanged = () =>
            {
                if (!string.IsNullOrEmpty(displayProperty))
                    OnPropertyChanged(displayProperty);
                if (!string.IsNullOrEmpty(activeProperty))
                    OnPropertyChanged(activeProperty);
                StatsView?.Refresh();
                UpdateSummary();
            };
        }

        /// <summary>
        /// A stat must pass the name search and every chip group. A group filters only when
        /// partially checked; with none or all of its chips checked, it lets every stat through.
        /// </summary>
        private bool FilterPredicate(object obj)
        {
            if (!(obj is ParameterUsageStat stat)) return false;

            if (!string.IsNullOrEmpty(_searchText))
            {
                if (stat.Name == null || stat.Name.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }

            int scopeCount = ScopeFilters.Count;
            if (scopeCount > 0)
            {
                int scopeChecked = 0;
                for (int i = 0; i < scopeCount; i++)
                {
                    if (ScopeFilters[i].IsChecked)
                        scopeChecked++;
                }
                if (scopeChecked > 0 && scopeChecked < scopeCount)
                {
                    bool scopeMatch = false;
                    // A null scope label is compared as an empty string and so matches no chip.
                    string scope = stat.ScopeLabel ?? string.Empty;
                    for (int i = 0; i < scopeCount; i++)
                    {
                        if (ScopeFilters[i].IsChecked
                            && string.Equals(ScopeFilters[i].Name, scope, StringComparison.OrdinalIgnoreCase))
                        {
                            scopeMatch = true;
                            break;
                        }
                    }
                    if (!scopeMatch) return false;
                }
            }

            int healthCount = HealthFilters.Count;
            int healthChecked = 0;
            for (int i = 0; i < healthCount; i++)
            {
                if (HealthFilters[i].IsChecked)
                    healthChecked++;
            }
            if (healthCount > 0 && healthChecked > 0 && healthChecked < healthCount)
            {
                bool healthMatch = false;
                for (int i = 0; i < healthCount; i++)
                {
                    FilterChip chip = HealthFilters[i];
                    if (!chip.IsChecked) continue;
                    if (string.Equals(chip.Name, stat.HealthLevel, StringComparison.OrdinalIgnoreCase))
                    {
                        healthMatch = true;
                        break;
                    }
                    // The Orphan chip also admits stats whose health is Unbound, the same grouping
                    // UpdateSummary uses for its orphan count.
                    if (chip.Name == "Orphan" && stat.HealthLevel == "Unbound")
                    {
                        healthMatch = true;
                        break;
                    }
                }
                if (!healthMatch) return false;
            }

            int coverageCount = CoverageFilters.Count;
            int coverageChecked = 0;
            for (int i = 0; i < coverageCount; i++)
            {
                if (CoverageFilters[i].IsChecked)
                    coverageChecked++;
            }
            if (coverageCount > 0 && coverageChecked > 0 && coverageChecked < coverageCount)
            {
                string bucket = CoverageBucketOf(stat);
                bool coverageMatch = false;
                for (int i = 0; i < coverageCount; i++)
                {
                    FilterChip chip = CoverageFilters[i];
                    if (chip.IsChecked && string.Equals(chip.Name, bucket, StringComparison.OrdinalIgnoreCase))
                    {
                        coverageMatch = true;
                        break;
                    }
                }
                if (!coverageMatch) return false;
            }

            int categoryCount = CategoryFilters.Count;
            int categoryChecked = 0;
            for (int i = 0; i < categoryCount; i++)
            {
                if (CategoryFilters[i].IsChecked)
                    categoryChecked++;
            }
            // A stat with a null ByCategory passes the category filter. Otherwise it passes when
            // any of its categories matches a checked chip.
            if (categoryCount > 0 && categoryChecked > 0 && categoryChecked < categoryCount && stat.ByCategory != null)
            {
                bool categoryMatch = false;
                foreach (CategoryUsage usage in stat.ByCategory)
                {
                    for (int i = 0; i < categoryCount; i++)
                    {
                        if (CategoryFilters[i].IsChecked
                            && string.Equals(CategoryFilters[i].Name, usage.CategoryName, StringComparison.OrdinalIgnoreCase))
                        {
                            categoryMatch = true;
                            break;
                        }
                    }
                    if (categoryMatch) break;
                }
                if (!categoryMatch) return false;
            }

            return true;
        }

        /// <summary>
        /// Maps coverage onto the coverage chip names. A stat with no elements gives '—' whatever
        /// its coverage. Otherwise 0 gives '0%', 29.5 gives '1-29%', 79.9 gives '30-79%', 99.9
        /// gives '80-99%', and 100 or more gives '100%'.
        /// </summary>
        private static string CoverageBucketOf(ParameterUsageStat stat)
        {
            if (stat.TotalElements == 0) return "—";
            double coverage = stat.Coverage;
            if (coverage == 0d) return "0%";
            if (coverage < 30d) return "1-29%";
            if (coverage < 80d) return "30-79%";
            if (coverage < 100d) return "80-99%";
            return "100%";
        }

        /// <summary>
        /// Rebuilds the category chips from the categories in the current Stats, keeping the user's
        /// unchecked choices by name. Example: 'Walls' unchecked before a rescan stays unchecked,
        /// while a newly seen 'Doors' arrives checked. On the first build every chip is checked.
        /// </summary>
        private void RefreshCategoryFilters()
        {
            HashSet<string> @unchecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hadChips = CategoryFilters.Count > 0;
            foreach (FilterChip chip in CategoryFilters)
            {
                if (!chip.IsChecked)
                    @unchecked.Add(chip.Name);
            }

            SortedSet<string> categories = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ParameterUsageStat stat in Stats)
            {
                if (stat.ByCategory == null) continue;
                foreach (CategoryUsage usage in stat.ByCategory)
                {
                    if (!string.IsNullOrEmpty(usage.CategoryName))
                        categories.Add(usage.CategoryName);
                }
            }

            // New chips are hooked so that later toggles refresh the view. The display text is
            // announced once after the rebuild.
            CategoryFilters.Clear();
            foreach (string category in categories)
            {
                FilterChip chip = new FilterChip { Name = category, IsChecked = !hadChips || !@unchecked.Contains(category) };
                HookFilterChip(chip, "CategoryFilterDisplay", "HasActiveCategoryFilter");
                CategoryFilters.Add(chip);
            }
            OnPropertyChanged("CategoryFilterDisplay");
        }

        public string Summary
        {
            get => _summary;
            private set
            {
                if (_summary == value) return;
                _summary = value;
                OnPropertyChanged("Summary");
            }
        }

        /// <summary>
        /// Counts run over all stats, not only those passing the filters, and Unbound stats are
        /// counted as orphans.
        /// </summary>
        private void UpdateSummary()
        {
            int total = Stats.Count;
            int orphan = Stats.Count(s => s.HealthLevel == "Orphan" || s.HealthLevel == "Unbound");
            int underused = Stats.Count(s => s.HealthLevel == "Underused");
            int inconsistent = Stats.Count(s => s.HealthLevel == "Inconsistent");
            int healthy = Stats.Count(s => s.HealthLevel == "Healthy");
            int referenced = Stats.Count(s => s.HasReferences);
            Summary = total + " parameters · " + orphan + " orphan · " + underused + " underused · "
                + inconsistent + " inconsistent · " + healthy + " healthy · " + referenced + " referenced";
        }

        public RelayCommand ScanCommand { get; }
        public RelayCommand CancelScanCommand { get; }
        public RelayCommand BulkDeleteCommand { get; }
        public RelayCommand BulkManageBindingsCommand { get; }
        public RelayCommand SelectInRevitCommand { get; }
        public RelayCommand SelectEmptyInRevitCommand { get; }
        public RelayCommand SelectFilledInRevitCommand { get; }
        public RelayCommand SelectAllVisibleCommand { get; }
        public RelayCommand ClearChecksCommand { get; }
        public RelayCommand SelectCategoryAllInRevitCommand { get; }
        public RelayCommand SelectCategoryEmptyInRevitCommand { get; }
        public RelayCommand LoadElementsCommand { get; }
        public RelayCommand SelectElementInRevitCommand { get; }
        public RelayCommand CopyElementIdCommand { get; }
        public RelayCommand CopyElementValueCommand { get; }
        public RelayCommand ExportExcelCommand { get; }
        public RelayCommand SelectByValueCommand { get; }

        /// <summary>
        /// Called when the tab is shown. It requests a non-forced scan when the cache is invalid or
        /// nothing is listed, but RunScan still returns early while a scan runs or while the cache
        /// is valid.
        /// </summary>
        public void OnActivated()
        {
            if (!_cacheValid || Stats.Count == 0)
                RunScan(false);
        }

        /// <summary>
        /// Marks the results stale without rescanning; the next OnActivated or forced scan rebuilds
        /// them. Cached element rows are dropped at once.
        /// </summary>
        public void InvalidateCache()
        {
            _cacheValid = false;
            _elementCache.Clear();
        }

        /// <summary>
        /// Example: requested 5 and deleted 3 gives the partial message with 2 not removed; deleted
        /// 0 gives the failure message. The message reverts to the statistics summary when the
        /// timer fires.
        /// </summary>
        public void ReportDeleteOutcome(int requested, int actuallyDeleted)
        {
            int failed = requested - actuallyDeleted;
            if (actuallyDeleted == 0)
                Summary = "✗ Delete failed — 0 of " + requested + " parameter(s) removed (see error dialog).";
            else if (failed > 0)
                Summary = "✓ Deleted " + actuallyDeleted + " of " + requested + " parameter(s) — " + failed + " could not be removed (see error dialog).";
            else
                Summary = "✓ Deleted " + actuallyDeleted + " parameter(s).";
            StartSummaryAutoRevertTimer();
        }

        /// <summary>
        /// Stops and drops any earlier timer, so only the latest message gets its six-second
        /// display. The tick handler stops the timer before restoring the summary, so it fires
        /// once.
        /// </summary>
        private void StartSummaryAutoRevertTimer()
        {
            if (_summaryRevertTimer != null)
            {
                _summaryRevertTimer.Stop();
                _summaryRevertTimer = null;
            }
            _summaryRevertTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _summaryRevertTimer.Tick += (s, e) =>
            {
                if (_summaryRevertTimer != null)
                {
                    _summaryRevertTimer.Stop();
                    _summaryRevertTimer = null;
                }
                UpdateSummary();
            };
            _summaryRevertTimer.Start();
        }

        /// <summary>
        /// Drops stats by case-insensitive name, together with their cached element rows. Stats are
        /// removed back to front so the indexes stay valid. Clearing a removed selection resets the
        /// element panel through the SelectedStat setter.
        /// </summary>
        public void RemoveStatsByName(IEnumerable<string> names)
        {
            if (names == null) return;
            HashSet<string> nameSet = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            if (nameSet.Count == 0) return;

            foreach (ParameterUsageStat stat in _elementCache.Keys.Where(s => s != null && nameSet.Contains(s.Name)).ToList())
                _elementCache.Remove(stat);

            for (int i = Stats.Count - 1; i >= 0; i--)
            {
                if (Stats[i] != null && nameSet.Contains(Stats[i].Name))
                    Stats.RemoveAt(i);
            }

            if (SelectedStat != null && nameSet.Contains(SelectedStat.Name))
                SelectedStat = null;

            RefreshCategoryFilters();
            StatsView?.Refresh();
            UpdateSummary();
        }

        /// <summary>
        /// Starts an asynchronous scan through the external event. It skips when a scan is already
        /// running, when cached results are valid and force is false, or when no document is open,
        /// which is reported in the summary.
        /// </summary>
        public void RunScan(bool force)
        {
            if (IsScanning) return;
            if (_cacheValid && !force) return;
            if (_uiapp?.ActiveUIDocument?.Document == null)
            {
                Summary = "No active Revit document.";
                return;
            }

            IsScanning = true;
            ScanProgressText = "Starting scan...";
            ScanProgressValue = 0d;
            // Disposes and replaces the previous token source. The handler gets the new token, so
            // CancelScan can stop this scan.
            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();
            _scanHandler.CancelToken = _scanCts.Token;
            _scanHandler.RequestType = AuditRequestType.Scan;
            // Element rows from an earlier scan may no longer match the document, so the element
            // cache and panel are cleared up front.
            _elementCache.Clear();
            ElementRows.Clear();
            OnPropertyChanged("ElementsCountDisplay");

            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // Progress is pushed synchronously to the UI at ContextIdle priority, and dispatcher
            // failures are swallowed. Example: Current 37 of Total 200 sets the value to 18.5; a
            // zero Total updates only the text.
            _scanHandler.OnProgress = p =>
            {
                try
                {
                    dispatcher.Invoke(new Action(() =>
                    {
                        ScanProgressText = p.Message;
                        if (p.Total > 0)
                            ScanProgressValue = p.Current * 100d / p.Total;
                    }), DispatcherPriority.ContextIdle);
                }
                catch
                {
                }
            };
            // Queued on the UI thread. Stats are replaced even after an error or a cancellation,
            // so partial results are shown. The category chips, view and summary are rebuilt from
            // them.
            _scanHandler.OnComplete = (result, error) =>
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    Stats.Clear();
                    if (result != null)
                    {
                        foreach (ParameterUsageStat stat in result)
                            Stats.Add(stat);
                    }
                    EnrichFromDataTab();
                    RefreshCategoryFilters();
                    StatsView.Refresh();
                    UpdateSummary();

                    bool cancelled = _scanCts != null && _scanCts.IsCancellationRequested;
                    // Only a complete, error-free scan is cached. After a cancelled or failed scan
                    // the cache stays invalid, so the next activation scans again.
                    _cacheValid = error == null && !cancelled;
                    IsScanning = false;
                    ScanProgressValue = 100d;
                    ScanProgressText = cancelled
                        ? "Cancelled — " + Stats.Count + " parameter(s) scanned before stop."
                        : error == null
                            ? "Scanned " + Stats.Count + " parameter(s)."
                            : "Scan error: " + error;
                    // Stats were replaced, so the clear command's CanExecute is re-queried.
                    ClearChecksCommand?.RaiseCanExecuteChanged();
                }));
            };
            _scanEvent.Raise();
        }

        /// <summary>
        /// Only signals the token; the scan ends and clears IsScanning through OnComplete. Cancel
        /// on a disposed source throws, and that is ignored.
        /// </summary>
        private void CancelScan()
        {
            try
            {
                _scanCts?.Cancel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills metadata the scan left empty from the data tab's entries, matched by
        /// case-insensitive name; for duplicate names the first entry wins. Existing values are
        /// kept, except IsShared, which becomes true if either side has it set. A failure stops
        /// enrichment and leaves the stats as updated so far.
        /// </summary>
        private void EnrichFromDataTab()
        {
            if (GetDataTabParameters == null) return;
            try
            {
                List<ParameterEntry> entries = GetDataTabParameters();
                if (entries == null) return;

                Dictionary<string, ParameterEntry> byName = entries
                    .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                foreach (ParameterUsageStat stat in Stats)
                {
                    if (!byName.TryGetValue(stat.Name ?? "", out ParameterEntry entry)) continue;
                    if (string.IsNullOrEmpty(stat.Discipline))
                        stat.Discipline = entry.Discipline;
                    if (string.IsNullOrEmpty(stat.ParameterType))
                        stat.ParameterType = entry.ParameterType;
                    if (string.IsNullOrEmpty(stat.GroupUnder))
                        stat.GroupUnder = entry.GroupUnder;
                    if (!stat.Guid.HasValue && entry.Guid.HasValue)
                        stat.Guid = entry.Guid;
                    stat.IsShared = stat.IsShared || entry.IsShared;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passes every checked stat to the host, including stats hidden by the filters; no
        /// deletion happens in this method.
        /// </summary>
        private void BulkDelete()
        {
            List<ParameterUsageStat> checkedStats = Stats.Where(s => s.IsChecked).ToList();
            if (checkedStats.Count == 0) return;
            NavigateToParametersForDelete?.Invoke(checkedStats);
        }

        /// <summary>
        /// Like BulkDelete, forwards every checked stat to the host, here for binding management.
        /// </summary>
        private void BulkManageBindings()
        {
            List<ParameterUsageStat> checkedStats = Stats.Where(s => s.IsChecked).ToList();
            if (checkedStats.Count == 0) return;
            NavigateToAssignmentForBindings?.Invoke(checkedStats);
        }

        /// <summary>
        /// Gathers the element ids from every category usage of the selected stat and reports the
        /// count in the summary.
        /// </summary>
        private void SelectAllInRevitForCurrent()
        {
            if (SelectedStat == null) return;
            List<ElementId> ids = new List<ElementId>();
            foreach (CategoryUsage usage in SelectedStat.ByCategory)
                ids.AddRange(usage.AllElementIds);
            SelectInRevit?.Invoke(ids);
            Summary = ids.Count > 0
                ? "Selected " + ids.Count + " element(s) in Revit for '" + SelectedStat.Name + "'."
                : "'" + SelectedStat.Name + "' is bound to 0 elements — nothing to select.";
        }

        private void SelectEmptyInRevitForCurrent()
        {
            if (SelectedStat == null) return;
            List<ElementId> ids = new List<ElementId>();
            foreach (CategoryUsage usage in SelectedStat.ByCategory)
                ids.AddRange(usage.EmptyElementIds);
            SelectInRevit?.Invoke(ids);
            Summary = ids.Count > 0
                ? "Selected " + ids.Count + " empty element(s) in Revit for '" + SelectedStat.Name + "'."
                : "'" + SelectedStat.Name + "' has no empty elements — nothing to select.";
        }

        /// <summary>
        /// Filled elements are the stat's elements minus its empty ones, computed per category; a
        /// category without an id list adds none. Example: ids 1, 2, 3 with 2 empty selects 1 and
        /// 3.
        /// </summary>
        private void SelectFilledInRevitForCurrent()
        {
            if (SelectedStat == null) return;
            List<ElementId> ids = new List<ElementId>();
            foreach (CategoryUsage usage in SelectedStat.ByCategory)
            {
                if (usage.AllElementIds == null) continue;
                HashSet<ElementId> empty = usage.EmptyElementIds != null
                    ? new HashSet<ElementId>(usage.EmptyElementIds)
                    : new HashSet<ElementId>();
                foreach (ElementId id in usage.AllElementIds)
                {
                    if (!empty.Contains(id))
                        ids.Add(id);
                }
            }
            SelectInRevit?.Invoke(ids);
            Summary = ids.Count > 0
                ? "Selected " + ids.Count + " filled element(s) in Revit for '" + SelectedStat.Name + "'."
                : "'" + SelectedStat.Name + "' has no filled elements — nothing to select.";
        }

        /// <summary>
        /// With cached rows the selection happens at once. Otherwise the value is parked in
        /// _pendingSelectValue and a load starts. When the panel is closed, the load starts through
        /// the IsElementsExpanded setter; when it is open, it starts directly. The load callback
        /// then performs the selection.
        /// </summary>
        private void SelectByValueCore(string targetValue)
        {
            if (SelectedStat == null) return;
            if (_elementCache.TryGetValue(SelectedStat, out List<ElementValueRow> rows))
            {
                ApplySelectByValue(rows, targetValue);
                return;
            }
            _pendingSelectValue = targetValue;
            if (!_isElementsExpanded)
            {
                IsElementsExpanded = true;
                return;
            }
            LoadElementsForSelected();
        }

        /// <summary>
        /// Matches only filled rows whose value equals the target exactly, with case and whitespace
        /// significant. An empty match list is still passed to SelectInRevit and reported as no
        /// match.
        /// </summary>
        private void ApplySelectByValue(List<ElementValueRow> rows, string targetValue)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (ElementValueRow row in rows)
            {
                if (row != null && row.IsFilled && string.Equals(row.Value, targetValue, StringComparison.Ordinal))
                    ids.Add(row.ElementId);
            }
            SelectInRevit?.Invoke(ids);
            Summary = ids.Count > 0
                ? "Selected " + ids.Count + " element(s) with value '" + targetValue + "'."
                : "No elements found with value '" + targetValue + "'.";
        }

        /// <summary>
        /// Exports the rows in StatsView's current filter and order, passing the total stat count
        /// alongside. Cancelling the dialog does nothing, and any exception becomes a summary
        /// message.
        /// </summary>
        private void ExportToExcel()
        {
            try
            {
                Document document = _uiapp?.ActiveUIDocument?.Document;
                // Used when no document is open or when its title is empty or cannot be read.
                string projectName = "(unsaved)";
                if (document != null)
                {
                    try
                    {
                        string title = document.Title;
                        if (!string.IsNullOrEmpty(title))
                            projectName = System.IO.Path.GetFileNameWithoutExtension(title);
                    }
                    catch
                    {
                    }
                }

                SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = "Export Audit to Excel",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    FileName = "Audit_" + SanitizeFileName(projectName) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".xlsx",
                    AddExtension = true,
                    OverwritePrompt = true
                };
                if (!dialog.ShowDialog().GetValueOrDefault()) return;

                // Takes the filtered, sorted view rather than Stats, so hidden parameters are left
                // out of the export.
                List<ParameterUsageStat> rows = StatsView.Cast<ParameterUsageStat>().ToList();
                AuditExcelExporter.Export(rows, dialog.FileName, projectName, Stats.Count);
                Summary = "Exported " + rows.Count + " row(s) to " + dialog.FileName;

                // Opening goes through the shell, so the application associated with the file type
                // is used. If opening fails, the export is kept and the error is reported.
                if (DataBuildConfirmDialog.Show("Open the exported file?", dialog.FileName, "Open", "VELMETIX Tools — Export Complete", "📂"))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        Summary = "Saved but couldn't open: " + ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                Summary = "Export failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with an underscore; for example,
        /// 'A/B:C' becomes 'A_B_C'. Null or empty input yields 'Project'.
        /// </summary>
        private static string SanitizeFileName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Project";
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                    chars[i] = '_';
            }
            return new string(chars);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string n)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Orders stats by health rank, with Unbound first and unknown levels last, then by
        /// ascending coverage within a rank. Example: an Orphan at 90% sorts before an Underused at
        /// 10%, and two Healthy stats at 40% and 90% keep that order. Non-stat items compare as
        /// equal.
        /// </summary>
        private class CoverageAscComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                ParameterUsageStat left = x as ParameterUsageStat;
                ParameterUsageStat right = y as ParameterUsageStat;
                if (left == null || right == null) return 0;
                int leftRank = HealthRank(left.HealthLevel);
                int rightRank = HealthRank(right.HealthLevel);
                if (leftRank != rightRank)
                    return leftRank.CompareTo(rightRank);
                return left.Coverage.CompareTo(right.Coverage);
            }

            private static int HealthRank(string health)
            {
                switch (health)
                {
                    case "Unbound": return 0;
                    case "Orphan": return 1;
                    case "Underused": return 2;
                    case "Inconsistent": return 3;
                    case "Healthy": return 4;
                    default: return 5;
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.FilterStudio.Core;
using PelveRio.FilterStudio.Models;

namespace PelveRio.FilterStudio.ViewModels
{
    /// <summary>
    /// Backs the smart-select tab. Category ticks drive a parameter rescan, and a parameter choice
    /// drives a value rescan. Search, Isolate and Save Set only store a request on the handler,
    /// which does the model work.
    /// </summary>
    public class SmartSelectVM : INotifyPropertyChanged
    {
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly StudioHandler _handler;

        // recursion guard for ComboBox two-way bindings
        private bool _ignoreFilterLogic = false;

        /// <summary>
        /// Hook for the active dialog window's HWND. Used as the parent for
        /// FsProgress and as the modal parent for VelmetixInputDialog so neither pops up
        /// behind the Revit main window.
        /// </summary>
        public System.Func<System.IntPtr> OwnerHwndProvider { get; set; }

        /// <summary>
        /// Runs a blocking scan. Large scans are shown in a progress window parented
        /// on the owner HWND so they can be cancelled; small ones run directly.
        /// </summary>
        private T RunScan<T>(string banner, string step, IList<CategoryWrapper> cats, System.Func<System.Threading.CancellationToken, T> work)
        {
            // Provider failures are swallowed so a scan still runs; with no owner window the
            // progress path is skipped and the work runs inline.
            System.IntPtr owner = System.IntPtr.Zero;
            try { if (OwnerHwndProvider != null) owner = OwnerHwndProvider(); } catch { }
            int est = 0;
            // The estimate is capped at 15000, so the count stops once the threshold is reached.
            // If estimating throws, est stays 0 and the scan runs directly without a progress
            // window.
            try { est = SelectionEngine.EstimateElementCount(_doc, _uidoc, SelectedScope, cats, 15000); } catch { }
            // Both conditions must hold for the progress window: a real owner HWND and more than
            // 15000 estimated elements. Exactly 15000 still runs inline with
            // CancellationToken.None, so the work cannot be cancelled.
            if (owner == System.IntPtr.Zero || est <= 15000)
                return work(System.Threading.CancellationToken.None);
            return FsProgress.Run(owner, banner, step, work);
        }

        public ObservableCollection<CategoryWrapper> Categories { get; } = new ObservableCollection<CategoryWrapper>();
        public ObservableCollection<ParameterWrapper> Parameters { get; } = new ObservableCollection<ParameterWrapper>();

        // The backing lists must stay non-null. Initial inline initialisation
        // guarantees this even if a control event fires before
        // ResetParametersAndValues() runs.
        private List<CategoryWrapper> _allCategories = new List<CategoryWrapper>();
        private List<ParameterWrapper> _allParameters = new List<ParameterWrapper>();
        private List<string> _allValues = new List<string>();

        public ObservableCollection<string> FilteredValues { get; } = new ObservableCollection<string>();

        // Persisted rule rows; BuildEffectiveRules adds the current editor row
        // when the user hits Search / Isolate / Save As Set.
        public ObservableCollection<FilterRuleRow> Rules { get; } = new ObservableCollection<FilterRuleRow>();

        // Combinator over the whole rule list. Default true (AND).
        private bool _matchAll = true;

        public SmartSelectVM(Document doc, UIDocument uidoc, StudioHandler handler)
        {
            _doc = doc;
            _uidoc = uidoc;
            _handler = handler;

            // Init Operators
            Operators = new ObservableCollection<string> { "Equals", "Does Not Equal", "Contains", "Does Not Contain", "Starts With", "Is Greater Than", "Is Less Than", "Is Greater or Equal", "Is Less or Equal", "In List", "Has Value", "Has No Value" };
            SelectedOperator = "Equals";

            SearchCommand   = new RelayCommand(ExecuteSearch);
            IsolateCommand  = new RelayCommand(ExecuteIsolate);
            SaveSetCommand  = new RelayCommand(ExecuteSaveSet);
            AddRuleCommand  = new RelayCommand(ExecuteAddRule,    CanAddRule);
            RemoveRuleCommand = new RelayCommand(ExecuteRemoveRule);

            _selectedScope = SearchScope.ActiveView;
            RefreshAllData();
        }

        // --- Scope & Link ---

        private SearchScope _selectedScope;
        public SearchScope SelectedScope
        {
            get => _selectedScope;
            set
            {
                // The equality check matters because every real change triggers Refresh(), which
                // rescans categories, parameters and values.
                if (_selectedScope == value) return;
                _selectedScope = value;
                OnPropertyChanged(nameof(SelectedScope));

                // Notify helpers for RadioButtons
                OnPropertyChanged(nameof(IsActiveView));
                OnPropertyChanged(nameof(IsWholeModel));
                OnPropertyChanged(nameof(IsCurrentSelection));

                // Refresh keeps ticked categories and the editor triplet by name, so a scope
                // switch does not wipe the user's rule.
                Refresh(); // Always refresh when scope changes
            }
        }

        private bool _includeLinks;
        public bool IncludeLinks
        {
            get => _includeLinks;
            set
            {
                if (_includeLinks != value)
                {
                    _includeLinks = value;
                    OnPropertyChanged(nameof(IncludeLinks));
                    Refresh();
                }
            }
        }

        public bool IsActiveView
        {
            get => SelectedScope == SearchScope.ActiveView;
            // Only a true value changes scope. The radio button being cleared writes false, and
            // ignoring it stops the scope from flipping back.
            set { if (value) SelectedScope = SearchScope.ActiveView; }
        }

        public bool IsWholeModel
        {
            get => SelectedScope == SearchScope.Document;
            set { if (value) SelectedScope = SearchScope.Document; }
        }

        public bool IsCurrentSelection
        {
            get => SelectedScope == SearchScope.CurrentSelection;
            set { if (value) SelectedScope = SearchScope.CurrentSelection; }
        }

        // --- Search ---

        private string _searchCatText;
        public string SearchCatText
        {
            get => _searchCatText;
            set
            {
                _searchCatText = value;
                OnPropertyChanged(nameof(SearchCatText));
                FilterCategoryList();
            }
        }

        private string _searchParamText;
        public string SearchParamText
        {
            get => _searchParamText;
            set
            {
                _searchParamText = value;
                OnPropertyChanged(nameof(SearchParamText));
                FilterParameterList();
            }
        }

        // --- Parameter & Operator ---

        private ParameterWrapper _selectedParameter;
        public ParameterWrapper SelectedParameter
        {
            get => _selectedParameter;
            set
            {
                if (_selectedParameter == value) return;
                _selectedParameter = value;
                OnPropertyChanged(nameof(SelectedParameter));

                // Clearing SearchValue under the guard skips FilterValueList against the old
                // parameter's values, which are cleared just below anyway.
                _ignoreFilterLogic = true;
                SearchValue = "";
                SelectedValue = null;
                _ignoreFilterLogic = false;

                _allValues.Clear();
                FilteredValues.Clear();

                if (_selectedParameter != null)
                {
                    // Runs a possibly long scan on every parameter change, including the reset to
                    // null from ResetParametersAndValues. The null check avoids a scan in that
                    // case.
                    LoadValues();
                }
            }
        }

        public ObservableCollection<string> Operators { get; }

        private string _selectedOperator;
        public string SelectedOperator
        {
            get => _selectedOperator;
            set
            {
                if (_selectedOperator == value) return;
                _selectedOperator = value;
                OnPropertyChanged(nameof(SelectedOperator));
                OnPropertyChanged(nameof(IsValueEditable));
            }
        }

        /// <summary>
        /// The strings here must match the entries in Operators exactly. Renaming either list entry
        /// without this check breaks value-less rules.
        /// </summary>
        public bool IsValueEditable => SelectedOperator != "Has Value" && SelectedOperator != "Has No Value";

        // --- Value ---

        private string _selectedValue;
        public string SelectedValue
        {
            get => _selectedValue;
            set
            {
                _selectedValue = value;
                OnPropertyChanged(nameof(SelectedValue));
                // Picking a value copies it into the editable text under the guard, so the
                // dropdown keeps the full list instead of narrowing to the picked item. A null or
                // empty pick leaves the typed text alone.
                if (!string.IsNullOrEmpty(_selectedValue))
                {
                    _ignoreFilterLogic = true;
                    SearchValue = _selectedValue;
                    _ignoreFilterLogic = false;
                }
            }
        }

        private string _searchValue;
        public string SearchValue
        {
            get => _searchValue;
            set
            {
                if (_searchValue != value)
                {
                    _searchValue = value;
                    OnPropertyChanged(nameof(SearchValue));
                    if (!_ignoreFilterLogic)
                        FilterValueList();
                }
            }
        }

        // --- Commands ---

        public ICommand SearchCommand { get; }
        public ICommand IsolateCommand { get; }
        public ICommand SaveSetCommand { get; }
        public ICommand AddRuleCommand { get; }
        public ICommand RemoveRuleCommand { get; }

        // --- Multi-rule state ---
        //
        // The current "live" Parameter+Operator+Value triplet is treated as an
        // additional implicit row at evaluation time, so the user can Search
        // without hitting Add Rule. To avoid double-counting if the user has added
        // the same triplet as a chip, we de-dupe by Parameter+Operator+Value
        // when projecting rules at command time.

        /// <summary>True = AND across rules (default). False = OR.</summary>
        public bool MatchAll
        {
            get => _matchAll;
            set
            {
                if (_matchAll == value) return;
                _matchAll = value;
                OnPropertyChanged(nameof(MatchAll));
                OnPropertyChanged(nameof(MatchAny));
            }
        }

        public bool MatchAny
        {
            get => !_matchAll;
            set { if (value) MatchAll = false; }
        }

        /// <summary>XAML visibility helper — show the rule chip band only when there's at least one chip.</summary>
        public bool HasRules => Rules.Count > 0;

        /// <summary>
        /// Builds the ordered list of FilterRuleRows for the next Search / Isolate /
        /// Save As Set: all persisted chips, followed by the current editor row (if
        /// complete) unless it duplicates a chip.
        /// </summary>
        public List<FilterRuleRow> BuildEffectiveRules()
        {
            var effective = new List<FilterRuleRow>(Rules);

            var current = CurrentRowAsRule();
            // Duplicates are matched on parameter name, operator and ordinal value, with null
            // treated as "". So "abc" and "ABC" count as two distinct rules.
            if (current != null && !effective.Any(r =>
                    r.Parameter?.Name == current.Parameter?.Name &&
                    r.Operator == current.Operator &&
                    string.Equals(r.Value ?? "", current.Value ?? "", System.StringComparison.Ordinal)))
            {
                effective.Add(current);
            }

            return effective;
        }

        /// <summary>The current Parameter/Operator/Value editor as a clone-of-row, or null if the triplet is incomplete.</summary>
        private FilterRuleRow CurrentRowAsRule()
        {
            // Both this and CanAddRule must agree on when a row is complete, or Add Rule could be
            // enabled while producing no row.
            if (SelectedParameter == null || string.IsNullOrEmpty(SelectedOperator)) return null;

            // Has Value / Has No Value don't need a value string
            bool valueOk = SelectedOperator == "Has Value" || SelectedOperator == "Has No Value"
                          || !string.IsNullOrWhiteSpace(SearchValue);
            if (!valueOk) return null;

            return new FilterRuleRow
            {
                Parameter = SelectedParameter,
                Operator  = SelectedOperator,
                Value     = SearchValue
            };
        }

        private bool CanAddRule(object obj)
        {
            if (SelectedParameter == null || string.IsNullOrEmpty(SelectedOperator)) return false;
            // "Has Value" / "Has No Value" don't need a value; everything else does
            if (!IsValueEditable) return true;
            return !string.IsNullOrWhiteSpace(SearchValue);
        }

        private void ExecuteAddRule(object obj)
        {
            var newRow = CurrentRowAsRule();
            if (newRow == null) return;

            // Append the current editor row as a chip, then clear the value so
            // the user can build the next rule.
            Rules.Add(newRow);
            // HasRules is computed, so it has to be raised by hand after every change to Rules.
            OnPropertyChanged(nameof(HasRules));

            _ignoreFilterLogic = true;
            try
            {
                // Clearing under the guard avoids refiltering the value list to everything
                // mid-command. The parameter and operator stay set so the next rule only needs a
                // value.
                SearchValue = "";
                SelectedValue = null;
                // Keep SelectedParameter / SelectedOperator so the user can iterate quickly.
            }
            finally
            {
                _ignoreFilterLogic = false;
            }
        }

        private void ExecuteRemoveRule(object obj)
        {
            if (obj is FilterRuleRow row && Rules.Contains(row))
            {
                Rules.Remove(row);
                OnPropertyChanged(nameof(HasRules));
            }
        }

        public string PendingSetName { get; private set; }

        public void Refresh()
        {
            // Categories are remembered by Name, not by instance, because RefreshAllData replaces
            // every wrapper with a new object.
            var checkedNames = _allCategories?.Where(c => c.IsSelected).Select(c => c.Name).ToList()
                               ?? new List<string>();

            string oldParamName = SelectedParameter?.Name;
            string oldOp = SelectedOperator;
            string oldVal = SearchValue;

            RefreshAllData();

            // No side effects while pushing back the checked-state: we rebuild the
            // parameter/value state once at the end, so propagation is wasted work.
            _suppressCatPropagation = true;
            try
            {
                foreach (var c in _allCategories)
                {
                    if (checkedNames.Contains(c.Name)) c.IsSelected = true;
                }
            }
            finally
            {
                _suppressCatPropagation = false;
            }
            // One rebuild for all restored ticks. It also resets SelectedParameter, which is why
            // the old name is restored afterwards.
            UpdateParameters();

            if (!string.IsNullOrEmpty(oldParamName))
            {
                var matchPar = _allParameters.FirstOrDefault(p => p.Name == oldParamName);
                // Setting the parameter reloads values. If the name no longer exists under the new
                // scope, the parameter stays empty.
                if (matchPar != null) SelectedParameter = matchPar;
            }
            if (!string.IsNullOrEmpty(oldOp))
            {
                SelectedOperator = oldOp;
                // Raised explicitly because the setter returns early when the operator is
                // unchanged.
                OnPropertyChanged(nameof(SelectedOperator));
            }
            if (!string.IsNullOrEmpty(oldVal))
            {
                _ignoreFilterLogic = true;
                try
                {
                    // The old text is restored without filtering, so the value list shows all
                    // values for the restored parameter.
                    SearchValue = oldVal;
                }
                finally
                {
                    _ignoreFilterLogic = false;
                }
            }
        }

        private void RefreshAllData()
        {
            if (_allCategories != null)
            {
                // Handlers are detached from the old wrappers before they are replaced, so stale
                // rows can't trigger rebuilds or leak.
                foreach (var c in _allCategories) c.PropertyChanged -= Cat_PropertyChanged;
            }

            _allCategories = SelectionEngine.GetCategoriesByScope(_doc, _uidoc, SelectedScope);

            if (_includeLinks)
            {
                var linkCats = SelectionEngine.GetLinkCategories(_doc);
                // A link category whose BicValue is already in the host list is skipped, so the
                // host entry wins. The merged list is re-sorted by Name.
                var seen = new HashSet<long>(_allCategories.Select(c => c.BicValue));
                foreach (var lc in linkCats)
                {
                    if (seen.Add(lc.BicValue)) _allCategories.Add(lc);
                }
                _allCategories = _allCategories.OrderBy(c => c.Name).ToList();
            }

            foreach (var c in _allCategories) c.PropertyChanged += Cat_PropertyChanged;

            FilterCategoryList();

            // A fresh category set has nothing ticked, so the parameters and values from the old
            // set are dropped.
            ResetParametersAndValues();
        }

        private void Cat_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(CategoryWrapper.IsSelected)) return;

            // SetCategoriesChecked batches its own propagation; skip it here to avoid
            // N full parameter rebuilds for what should be one.
            if (_suppressCatPropagation) return;

            // Each single tick rescans parameters for all ticked categories.
            OnPropertyChanged(nameof(SelectedCategoryCount));
            UpdateParameters();
        }

        /// <summary>
        /// Live selected-category count for the dialog header badge — recomputed
        /// on each read so the header updates the moment the user ticks a row.
        /// </summary>
        public int SelectedCategoryCount => _allCategories?.Count(c => c.IsSelected) ?? 0;

        // When set, Cat_PropertyChanged skips its own per-event propagation so that
        // SetCategoriesChecked can flip N rows and then run one batched UpdateParameters
        // at the end. Without this guard a Check-All click on many categories fires
        // the parameter rebuild once per row.
        private bool _suppressCatPropagation;

        /// <summary>
        /// Bulk-set the IsSelected state of multiple category rows in one pass.
        /// Drives the dialog's Check All / Uncheck All buttons: flips every supplied
        /// row, then rebuilds the parameter list once if anything changed.
        /// </summary>
        public void SetCategoriesChecked(IList<CategoryWrapper> items, bool state)
        {
            if (items == null || items.Count == 0) return;
            bool anyChanged = false;
            _suppressCatPropagation = true;
            try
            {
                foreach (var c in items)
                {
                    if (c == null) continue;
                    if (c.IsSelected == state) continue;
                    c.IsSelected = state;
                    anyChanged = true;
                }
            }
            finally
            {
                _suppressCatPropagation = false;
            }
            // If nothing changed, there is no scan and no notification. That includes when every
            // supplied row already had the target state.
            if (!anyChanged) return;
            OnPropertyChanged(nameof(SelectedCategoryCount));
            UpdateParameters();
        }

        /// <summary>
        /// Sets IsSelected on every category currently visible in the filtered list,
        /// so a typed filter narrows what gets flipped.
        /// </summary>
        public void SetAllVisibleCategoriesChecked(bool state)
        {
            // Copies the list first, because Categories is the filtered view and could change
            // while rows are flipped.
            SetCategoriesChecked(Categories.ToList(), state);
        }

        private void UpdateParameters()
        {
            ResetParametersAndValues();

            var selectedCats = _allCategories.Where(c => c.IsSelected).ToList();
            if (selectedCats.Count > 0)
            {
                // Assigns a new list, so _allParameters stays non-null as long as the scan returns
                // a list. With no categories ticked, it stays the empty list left by the reset.
                _allParameters = RunScan("Reading parameters", "Scanning selected categories", selectedCats,
                    token =>
                    {
                        var list = SelectionEngine.GetParametersForSmartSelect(_doc, _uidoc, SelectedScope, selectedCats, token);
                        if (_includeLinks)
                        {
                            var linkParams = SelectionEngine.GetLinkParameters(_doc, selectedCats);
                            // Link parameters are deduplicated by Name against host parameters,
                            // and the host entry is kept.
                            var names = new HashSet<string>(list.Select(p => p.Name));
                            foreach (var lp in linkParams)
                                if (names.Add(lp.Name)) list.Add(lp);
                            list = list.OrderBy(p => p.Name).ToList();
                        }
                        return list;
                    });
            }

            FilterParameterList();
            OnPropertyChanged(nameof(SelectedCategoryCount));
        }

        private void ResetParametersAndValues()
        {
            _allParameters.Clear();
            Parameters.Clear();
            SelectedParameter = null;
        }


        private void LoadValues()
        {
            _allValues.Clear();
            FilteredValues.Clear();
            if (SelectedParameter == null) return;

            var selectedCats = _allCategories.Where(c => c.IsSelected).ToList();
            if (selectedCats.Count > 0)
            {
                _allValues = RunScan("Reading values", "Collecting parameter values", selectedCats,
                    token =>
                    {
                        var list = SelectionEngine.GetValuesForSmartSelect(_doc, _uidoc, SelectedScope, selectedCats, SelectedParameter, token);
                        if (_includeLinks)
                        {
                            var linkVals = SelectionEngine.GetLinkValues(_doc, selectedCats, SelectedParameter);
                            // Union removes duplicate value strings across host and links before
                            // the ordinal-default sort.
                            list = list.Union(linkVals).OrderBy(x => x).ToList();
                        }
                        return list;
                    });
            }

            // If no category is ticked, _allValues remains cleared and the dropdown is empty.
            foreach (var v in _allValues) FilteredValues.Add(v);
        }

        private static bool Contains(string haystack, string needle) =>
            SelectionEngine.ContainsCI(haystack, needle);

        private void FilterCategoryList()
        {
            Categories.Clear();
            var query = _allCategories.AsEnumerable();

            if (!string.IsNullOrEmpty(SearchCatText))
                query = query.Where(c => Contains(c.Name, SearchCatText));

            foreach (var c in query) Categories.Add(c);
        }

        private void FilterParameterList()
        {
            Parameters.Clear();
            var query = _allParameters.AsEnumerable();

            if (!string.IsNullOrEmpty(SearchParamText))
                query = query.Where(p => Contains(p.Name, SearchParamText));

            foreach (var p in query) Parameters.Add(p);
        }

        private void FilterValueList()
        {
            var query = _allValues.AsEnumerable();
            if (!string.IsNullOrEmpty(SearchValue))
                query = query.Where(v => Contains(v, SearchValue));

            FilteredValues.Clear();
            foreach (var v in query) FilteredValues.Add(v);
        }

        private void ExecuteSaveSet(object obj)
        {
            // Modal InputBox pre-filled with "FS - <SelectedParameter>" so the user can
            // simply hit Save if the auto name is fine. The InputBox parents on the
            // owner window when one is known.
            System.IntPtr ownerHwnd = System.IntPtr.Zero;
            try { if (OwnerHwndProvider != null) ownerHwnd = OwnerHwndProvider(); } catch { }

            // With no parameter chosen, the prefill is "FS - Selection".
            var prefill = "FS - " + (SelectedParameter?.Name ?? "Selection");
            var answer = Common.UI.VelmetixInputDialog.Show(
                "VELMETIX Filter Studio",
                "Name for the selection set:",
                prefill,
                ownerHandle: ownerHwnd);
            // Cancel and blank input both abort, leaving PendingSetName unchanged from any earlier
            // save.
            if (string.IsNullOrWhiteSpace(answer)) return;

            PendingSetName = answer.Trim();

            // The VM is set before the request, since the handler reads ActiveSmartSelectVM when
            // it processes the request type.
            _handler.ActiveSmartSelectVM = this;
            _handler.Request = StudioHandler.RequestType.SaveSelectionSet;
        }

        private void ExecuteSearch(object obj)
        {
            _handler.ActiveSmartSelectVM = this;
            _handler.Request = StudioHandler.RequestType.SmartSelect;
        }

        private void ExecuteIsolate(object obj)
        {
            _handler.ActiveSmartSelectVM = this;
            _handler.Request = StudioHandler.RequestType.IsolateSelection;
        }

        public List<CategoryWrapper> GetSelectedCategories()
        {
            return _allCategories.Where(c => c.IsSelected).ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/*
 * Lists the document's ParameterFilterElements as FilterWrapper rows, with applied, visible and
 * enabled flags read from the current graphical view. In view mode only filters applied to that
 * view are listed; in library mode every filter is listed. _allFilters holds what the last
 * LoadFilters read, and Filters is the search-narrowed, name-sorted subset the UI binds to.
 * Commands do no model work themselves: each sets the shared handler's ActiveFilterManagerVM to
 * this instance and stores a Request, so the handler can read FiltersToProcess and the wrappers'
 * flags.
 */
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
    public class FilterManagerVM : INotifyPropertyChanged
    {
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly StudioHandler _handler;

        private FilterManagerMode _currentMode;
        private string _searchText;
        private FilterWrapper _selectedFilter;

        /// <summary>
        /// Rebuilt by PrepareSelection at the start of the select, delete and remove commands; the
        /// handler reads it through ActiveFilterManagerVM.
        /// </summary>
        public List<FilterWrapper> FiltersToProcess { get; private set; } = new List<FilterWrapper>();

        public ObservableCollection<FilterWrapper> Filters { get; } = new ObservableCollection<FilterWrapper>();
        /// <summary>
        /// Cache of the last document read, so search changes re-filter this list without querying
        /// the model again.
        /// </summary>
        private List<FilterWrapper> _allFilters = new List<FilterWrapper>();

        public FilterManagerVM(Document doc, UIDocument uidoc, StudioHandler handler)
        {
            _doc = doc;
            _uidoc = uidoc;
            _handler = handler;
            // The setter reloads only when the mode actually changes, so the LoadFilters call at
            // the end of the constructor guarantees the first fill either way.
            CurrentMode = FilterManagerMode.ActiveView;

            SelectElementsCommand = new RelayCommand(ExecuteSelect, null);
            DeleteSelectedCommand = new RelayCommand(ExecuteDelete, null);
            RemoveFromViewCommand = new RelayCommand(ExecuteRemoveFromView, null);
            ApplyChangesCommand = new RelayCommand(ExecuteApplyChanges, null);

            // Unlike the other commands this skips PrepareSelection, so FiltersToProcess keeps
            // whatever the previous command left in it.
            EditRulesCommand = new RelayCommand(obj =>
            {
                _handler.ActiveFilterManagerVM = this;
                _handler.Request = StudioHandler.RequestType.EditFilterRules;
            }, null);

            RefreshCommand = new RelayCommand(_ => LoadFilters(), null);
            ToggleCheckCommand = new RelayCommand(ExecuteToggleSetting, null);

            LoadFilters();
        }

        public FilterManagerMode CurrentMode
        {
            get => _currentMode;
            set
            {
                // The guard stops two-way radio bindings that write back the same mode from
                // triggering a needless document reload.
                if (_currentMode != value)
                {
                    _currentMode = value;
                    OnPropertyChanged(nameof(CurrentMode));
                    OnPropertyChanged(nameof(IsLibraryMode));
                    OnPropertyChanged(nameof(IsViewMode));
                    LoadFilters();
                }
            }
        }

        /// <summary>
        /// Radio-button pair: setting false is ignored, so only the option being switched on
        /// changes the mode, and CurrentMode's setter raises both notifications.
        /// </summary>
        public bool IsLibraryMode
        {
            get => CurrentMode == FilterManagerMode.ProjectLibrary;
            set { if (value) CurrentMode = FilterManagerMode.ProjectLibrary; }
        }

        public bool IsViewMode
        {
            get => CurrentMode == FilterManagerMode.ActiveView;
            set { if (value) CurrentMode = FilterManagerMode.ActiveView; }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // There is no equality guard, so every assignment re-runs FilterList over the
                // cached list.
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                FilterList();
            }
        }

        public FilterWrapper SelectedFilter
        {
            get => _selectedFilter;
            set { _selectedFilter = value; OnPropertyChanged(nameof(SelectedFilter)); }
        }

        public ICommand SelectElementsCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand RemoveFromViewCommand { get; }
        public ICommand ApplyChangesCommand { get; }
        public ICommand EditRulesCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ToggleCheckCommand { get; }

        public void LoadFilters()
        {
            // Detach handlers from the old wrappers before dropping them, so discarded rows are no
            // longer wired to this view model.
            foreach (var f in _allFilters)
                f.PropertyChanged -= OnFilterPropertyChanged;

            _allFilters.Clear();

            var collector = new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement));

            // اگر UIDocument آمادهٔ ViewManager نیست، به ActiveView سند تکیه کن
            View view = null;
            // The UIDocument's active graphical view is tried first and the document's ActiveView
            // second; an exception at either step only leaves view null.
            try { view = _uidoc?.ActiveGraphicalView; } catch { }
            if (view == null)
            {
                try { view = _doc.ActiveView; } catch { }
            }

            bool viewValid = false;
            // When there is no view, or it does not allow graphic overrides, every filter counts
            // as not applied. View mode then lists nothing, and library mode lists all filters as
            // visible and enabled.
            try { viewValid = (view != null && view.AreGraphicsOverridesAllowed()); } catch { }

            foreach (ParameterFilterElement pFE in collector)
            {
                bool isApplied = false;
                bool isVisible = true;
                bool isEnabled = true;

                if (viewValid)
                {
                    try
                    {
                        // Visibility and enabled state are read only for applied filters. A
                        // failure reading the enabled flag keeps it true, while any other failure
                        // marks the filter as not applied.
                        isApplied = view.IsFilterApplied(pFE.Id);
                        if (isApplied)
                        {
                            isVisible = view.GetFilterVisibility(pFE.Id);
                            try { isEnabled = view.GetIsFilterEnabled(pFE.Id); } catch { }
                        }
                    }
                    catch { isApplied = false; }
                }

                // Only view mode drops unapplied filters; library mode keeps every
                // ParameterFilterElement.
                if (IsViewMode && !isApplied)
                    continue;

                var wrapper = new FilterWrapper
                {
                    Name = pFE.Name,
                    Id = pFE.Id,
                    IsAppliedInView = isApplied,
                    IsVisibleInView = isVisible,
                    IsEnabledInView = isEnabled
                };

                // Paired with the unsubscribe at the top of LoadFilters, so each wrapper is
                // attached exactly once.
                wrapper.PropertyChanged += OnFilterPropertyChanged;
                _allFilters.Add(wrapper);
            }

            FilterList();
        }

        private void FilterList()
        {
            Filters.Clear();

            IEnumerable<FilterWrapper> result = _allFilters.AsEnumerable();

            // A null or empty search shows everything; otherwise matching is delegated to
            // SelectionEngine.ContainsCI.
            if (!string.IsNullOrEmpty(SearchText))
            {
                result = result.Where(f => SelectionEngine.ContainsCI(f.Name, SearchText));
            }

            // Rebuilt from scratch on every call, sorted by Name each time.
            foreach (var f in result.OrderBy(x => x.Name))
                Filters.Add(f);
        }

        /// <summary>
        /// A non-empty list parameter, such as a multi-select list's selected items, wins; items
        /// that are not FilterWrapper are skipped. Otherwise SelectedFilter is used. With neither,
        /// the list stays empty and the calling command does nothing.
        /// </summary>
        private void PrepareSelection(object parameter)
        {
            FiltersToProcess.Clear();

            if (parameter is System.Collections.IList items && items.Count > 0)
            {
                foreach (var item in items) if (item is FilterWrapper f) FiltersToProcess.Add(f);
            }
            else if (SelectedFilter != null)
            {
                FiltersToProcess.Add(SelectedFilter);
            }
        }

        /// <summary>
        /// Rows leave both lists at once, so the deletion shows before the handler runs and
        /// survives search changes; only LoadFilters re-reads the document.
        /// </summary>
        private void ExecuteDelete(object parameter)
        {
            PrepareSelection(parameter);
            if (FiltersToProcess.Count > 0)
            {
                _handler.ActiveFilterManagerVM = this;
                _handler.Request = StudioHandler.RequestType.DeleteFilters;

                foreach (var f in FiltersToProcess)
                {
                    Filters.Remove(f);
                    _allFilters.Remove(f);
                }
            }
        }

        /// <summary>
        /// Rows leave only Filters, so changing SearchText restores them from _allFilters until the
        /// next LoadFilters.
        /// </summary>
        private void ExecuteRemoveFromView(object parameter)
        {
            PrepareSelection(parameter);
            if (FiltersToProcess.Count > 0)
            {
                _handler.ActiveFilterManagerVM = this;
                _handler.Request = StudioHandler.RequestType.RemoveFiltersFromView;

                foreach (var f in FiltersToProcess)
                    Filters.Remove(f);
            }
        }

        private void ExecuteSelect(object parameter)
        {
            PrepareSelection(parameter);
            if (FiltersToProcess.Count > 0)
            {
                _handler.ActiveFilterManagerVM = this;
                _handler.Request = StudioHandler.RequestType.SelectFilterElements;
            }
        }

        private void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        /// <summary>
        /// Bulk-sets one flag on many wrappers. A null or empty list, or an empty property name,
        /// returns at once. Null items and unknown property names are ignored. Values change only
        /// on the wrappers and reach the model through an ApplyFilterChanges request.
        /// </summary>
        public void SetFiltersChecked(System.Collections.Generic.IList<FilterWrapper> items, string propertyName, bool state)
        {
            if (items == null || items.Count == 0 || string.IsNullOrEmpty(propertyName))
                return;

            foreach (var f in items)
            {
                if (f == null) continue;
                switch (propertyName)
                {
                    case nameof(FilterWrapper.IsAppliedInView):
                        f.IsAppliedInView = state; break;
                    case nameof(FilterWrapper.IsVisibleInView):
                        f.IsVisibleInView = state; break;
                    case nameof(FilterWrapper.IsEnabledInView):
                        f.IsEnabledInView = state; break;
                }
            }
        }

        private void ExecuteToggleSetting(object parameter) { }

        /// <summary>
        /// No selection is prepared here, so FiltersToProcess keeps the contents of the last
        /// selection-based command.
        /// </summary>
        private void ExecuteApplyChanges(object obj)
        {
            _handler.ActiveFilterManagerVM = this;
            _handler.Request = StudioHandler.RequestType.ApplyFilterChanges;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

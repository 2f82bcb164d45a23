/*
 * Drives a WPF tab that binds project parameters to Revit categories, and also imports and exports
 * parameter lists as Excel workbooks or shared-parameter text files. Parameters and categories
 * live in two observable collections, each viewed through a filtered, sorted ListCollectionView.
 * Checking parameters recomputes each category's tri-state check from the parameters' category
 * lists, and item change events re-evaluate whether Apply is enabled. Apply turns the selection
 * into one or two DataBuildRequest objects passed to the injected callback; creation of staged
 * parameters runs first, and binding of existing ones follows from its completion callback.
 * Completion callbacks marshal back to the WPF dispatcher before touching bound state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;

namespace PelveRio.DataBuild.UI.ViewModels
{
    public class AssignTabViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the active document, read through GetDoc so that a missing or unreachable
        /// document yields null rather than an exception.
        /// </summary>
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Callback that carries each DataBuildRequest out of the view model; its OperationFinished
        /// delegate is how results come back into Apply.
        /// </summary>
        private readonly Action<DataBuildRequest> _fireRequest;
        private bool _showOnlyChecked = false;
        private bool _feedbackIsError;
        /// <summary>
        /// Debounce timer for Apply's CanExecute re-query, created lazily by NudgeApplyCommand on
        /// the application dispatcher.
        /// </summary>
        private DispatcherTimer _applyRequeryTimer;

        /// <summary>
        /// Raised on the UI thread once every operation started by one Apply call has reported
        /// back, whether it succeeded or not.
        /// </summary>
        public Action OnApplyComplete { get; set; }

        // ── Params ──────────────────────────────────────────────────────
        public ObservableCollection<ParameterEntry> Parameters { get; } = new();
        /// <summary>
        /// Wraps Parameters with ParamFilter and StagedFirstComparer; search and toggle setters
        /// call Refresh because the view does not re-filter by itself when those values change.
        /// </summary>
        public ListCollectionView ParametersView { get; }

        private string _paramSearch = string.Empty;
        public string ParamSearch
        {
            get => _paramSearch;
            // Refresh only when Set reports a change, so retyping the same text does not rebuild
            // the view.
            set { if (Set(ref _paramSearch, value)) ParametersView.Refresh(); }
        }

        // ── Categories ───────────────────────────────────────────────────
        public ObservableCollection<CategoryEntry> Categories { get; } = new();
        /// <summary>
        /// Wraps Categories with CategoryFilter and a Name ascending sort; the discipline, search
        /// and checked-only setters each refresh it.
        /// </summary>
        public ListCollectionView CategoriesView { get; }

        private string _categorySearch = string.Empty;
        public string CategorySearch
        {
            get => _categorySearch;
            set { if (Set(ref _categorySearch, value)) CategoriesView.Refresh(); }
        }

        public bool ShowOnlyChecked
        {
            get => _showOnlyChecked;
            set { if (Set(ref _showOnlyChecked, value)) CategoriesView.Refresh(); }
        }

        // Discipline filter for Component tab
        private string _disciplineFilter = "Model";
        public string DisciplineFilter
        {
            get => _disciplineFilter;
            set
            {
                // Besides re-filtering, the three Is*Selected flags are recomputed from the same
                // field, so all of them are announced whenever the filter changes.
                if (Set(ref _disciplineFilter, value))
                {
                    CategoriesView.Refresh();
                    OnPropertyChanged(nameof(IsModelSelected));
                    OnPropertyChanged(nameof(IsAnnotationSelected));
                    OnPropertyChanged(nameof(IsAnalyticalSelected));
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive string comparisons; any DisciplineFilter value other than these
        /// three leaves all three flags false.
        /// </summary>
        public bool IsModelSelected      => _disciplineFilter == "Model";
        public bool IsAnnotationSelected => _disciplineFilter == "Annotation";
        public bool IsAnalyticalSelected => _disciplineFilter == "Analytical";

        /// <summary>
        /// Computed on every read; LoadCategories raises change notifications for these three
        /// counts after it replaces the list.
        /// </summary>
        public int ModelCount      => Categories.Count(c => c.Discipline == "Model");
        public int AnnotationCount => Categories.Count(c => c.Discipline == "Annotation");
        public int AnalyticalCount => Categories.Count(c => c.Discipline == "Analytical");

        public RelayCommand SetDisciplineModelCommand      { get; }
        public RelayCommand SetDisciplineAnnotationCommand { get; }
        public RelayCommand SetDisciplineAnalyticalCommand { get; }

        // ── Toggles ──────────────────────────────────────────────────────
        private bool _showOnlyExisting = true;

        public bool ShowOnlyExisting
        {
            get => _showOnlyExisting;
            // Defaults to true, so ParamFilter hides entries that are neither new nor existing
            // until the user turns the toggle off.
            set { if (Set(ref _showOnlyExisting, value)) ParametersView.Refresh(); }
        }

        // ── Status / Selection ────────────────────────────────────────────
        private string _statusLabel = string.Empty;
        public string StatusLabel
        {
            get => _statusLabel;
            set => Set(ref _statusLabel, value);
        }

        private string _selectionSummary = "No parameters selected.";
        public string SelectionSummary
        {
            get => _selectionSummary;
            set => Set(ref _selectionSummary, value);
        }

        private string _feedbackText = string.Empty;
        public string FeedbackText
        {
            get => _feedbackText;
            // HasFeedback derives from the same field, so its notification is raised even when Set
            // finds the text unchanged.
            set { Set(ref _feedbackText, value); OnPropertyChanged(nameof(HasFeedback)); }
        }

        public bool HasFeedback => !string.IsNullOrEmpty(_feedbackText);

        public bool FeedbackIsError
        {
            get => _feedbackIsError;
            set => Set(ref _feedbackIsError, value);
        }

        /// <summary>
        /// Holds only the most recent auto-clear timer; ShowFeedback replaces it so that an older
        /// message's timer cannot clear a newer message.
        /// </summary>
        private DispatcherTimer? _feedbackTimer;

        // ── Commands ──────────────────────────────────────────────────────
        public RelayCommand LoadCommand              { get; }
        public RelayCommand ApplyCommand             { get; }
        public RelayCommand SelectAllParamsCommand   { get; }
        public RelayCommand SelectNoneParamsCommand  { get; }
        public RelayCommand SelectAllCatsCommand     { get; }
        public RelayCommand SelectNoneCatsCommand    { get; }

        /// <summary>
        /// Creates both views before any commands exist; the collection handler is attached before
        /// anything is added, so items added later are all subscribed for IsChecked changes.
        /// </summary>
        public AssignTabViewModel(UIApplication uiapp, Action<DataBuildRequest> fireRequest)
        {
            _uiapp       = uiapp;
            _fireRequest = fireRequest;

            ParametersView = new ListCollectionView(Parameters);
            ParametersView.Filter     = ParamFilter;
            // StagedFirstComparer decides the ordering; it replaces SortDescriptions for this
            // view.
            ParametersView.CustomSort = new StagedFirstComparer();
            Parameters.CollectionChanged += OnParametersCollectionChanged;

            CategoriesView = new ListCollectionView(Categories);
            CategoriesView.Filter = CategoryFilter;
            CategoriesView.SortDescriptions.Add(
                new SortDescription("Name", ListSortDirection.Ascending));

            LoadCommand             = new RelayCommand(Load);
            // CanApply gates the button, and its result is refreshed through NudgeApplyCommand
            // rather than by WPF polling.
            ApplyCommand            = new RelayCommand(Apply, CanApply);
            SelectAllParamsCommand  = new RelayCommand(() => SetAllParams(true));
            SelectNoneParamsCommand = new RelayCommand(() => SetAllParams(false));
            SelectAllCatsCommand    = new RelayCommand(SelectAllCategories);
            SelectNoneCatsCommand   = new RelayCommand(SelectNoneCategories);
            SetDisciplineModelCommand      = new RelayCommand(() => DisciplineFilter = "Model");
            SetDisciplineAnnotationCommand = new RelayCommand(() => DisciplineFilter = "Annotation");
            SetDisciplineAnalyticalCommand = new RelayCommand(() => DisciplineFilter = "Analytical");
        }

        // ── Event wiring for CanExecute refresh ──────────────────────────

        private void OnParametersCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Reset notifications, which Clear raises, carry no NewItems or OldItems, so neither
            // loop runs for them.
            if (e.NewItems != null)
                foreach (ParameterEntry p in e.NewItems)
                {
                    // Removing before adding keeps exactly one handler on an item that is added a
                    // second time.
                    p.PropertyChanged -= OnParamItemChanged; 
                    p.PropertyChanged += OnParamItemChanged;
                }
                
            if (e.OldItems != null)
                foreach (ParameterEntry p in e.OldItems)
                    p.PropertyChanged -= OnParamItemChanged;
        }

        /// <summary>
        /// Collapses bursts of checkbox changes into a single RaiseCanExecuteChanged about 50 ms
        /// after the last one. For example, ten quick toggles restart the timer ten times and the
        /// button is re-queried once. Without a WPF application it raises at once.
        /// </summary>
        private void NudgeApplyCommand()
        {
            // Defer until after WPF finishes the current checkbox command binding
            // then invalidate — CommandManager.InvalidateRequerySuggested alone is not
            // enough when the change originates from a styled CheckBox toggle.
            if (WpfApp.Current == null || WpfApp.Current.Dispatcher == null)
            {
                ApplyCommand?.RaiseCanExecuteChanged();
                return;
            }
            if (_applyRequeryTimer == null)
            {
                _applyRequeryTimer = new DispatcherTimer(
                    DispatcherPriority.Background, WpfApp.Current.Dispatcher);
                // The Background priority plus the 50 ms interval let the pending binding update
                // finish before CanApply reads IsChecked.
                _applyRequeryTimer.Interval = TimeSpan.FromMilliseconds(50);
                _applyRequeryTimer.Tick += (s, e) =>
                {
                    _applyRequeryTimer.Stop();
                    ApplyCommand?.RaiseCanExecuteChanged();
                };
            }
            // Stopping before starting restarts the interval, which is what turns repeated calls
            // into one trailing tick.
            _applyRequeryTimer.Stop();
            _applyRequeryTimer.Start();
        }

        private void OnParamItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to IsNew or IsExisting can move an entry in or out of the filter or change
            // its staged-first position, so the view is refreshed afterwards through the
            // dispatcher rather than during the property change.
            if (e.PropertyName == nameof(ParameterEntry.IsNew) ||
                e.PropertyName == nameof(ParameterEntry.IsExisting))
            {
                WpfApp.Current?.Dispatcher.InvokeAsync(() => ParametersView.Refresh());
            }
            // Only IsChecked affects CanApply and the summary; the category tri-states are
            // recomputed by RecomputeCategoryStates, not here.
            if (e.PropertyName == nameof(ParameterEntry.IsChecked))
            {
                NudgeApplyCommand();
                UpdateSummary();
            }
        }

        // ── External hook ─────────────────────────────────────────────────

        public void LoadFromShared(IEnumerable<ParameterEntry> sharedParams)
        {
            // Replaces the list outright with the supplied entries; a null argument leaves it
            // empty.
            Parameters.Clear();
            if (sharedParams != null)
                foreach (var p in sharedParams)
                    Parameters.Add(p);

            // Categories are fetched only when the list is still empty, so category checks already
            // set survive this call.
            EnsureCategoriesLoaded();
            RecomputeCategoryStates();
            UpdateSummary();
            StatusLabel = $"{Parameters.Count} parameter(s) loaded.";
        }

        /// <summary>
        /// Adds only entries flagged IsNew that are not already in the list by object equality, so
        /// a same-named but separate instance is still added. The view refresh and status update
        /// run only if something was added.
        /// </summary>
        public void SyncNewStagedParams(IEnumerable<ParameterEntry> dataTabParams)
        {
            if (dataTabParams == null) return;
            bool any = false;
            foreach (var p in dataTabParams)
            {
                if (p.IsNew && !Parameters.Contains(p))
                {
                    Parameters.Add(p);
                    any = true;
                }
            }
            if (any)
            {
                ParametersView.Refresh();
                UpdateSummary();
                StatusLabel = $"{Parameters.Count} parameter(s).";
            }
        }

        // ── Load ─────────────────────────────────────────────────────────

        /// <summary>
        /// Reload project parameters + binding categories. Safe to call any time from the UI.
        /// Preserves unsaved staged parameters (IsNew) across refreshes so re-adding a key
        /// you just removed works without restarting Revit.
        /// </summary>
        public void Load()
        {
            // Any exception from the document or the service ends up in StatusLabel; the
            // collections may then be partly rebuilt.
            try
            {
                Document doc = GetDoc();
                if (doc == null) { StatusLabel = "No active Revit document."; return; }

                // Snapshot taken before Clear, because staged entries exist only in memory and are
                // not returned by the project query.
                var stagedKeep = Parameters.Where(p => p.IsNew).ToList();
                var loaded = ProjectParamService.GetAllProjectParameters(doc);

                Parameters.Clear();
                foreach (var p in loaded)
                    Parameters.Add(p);
                foreach (var p in stagedKeep)
                {
                    // A staged entry is kept only if no loaded parameter has the same name
                    // ignoring case. For example, staged "FireRating" is dropped when the project
                    // now has "firerating".
                    if (!Parameters.Any(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
                        Parameters.Add(p);
                }

                // Categories are always reloaded here, unlike EnsureCategoriesLoaded, and then
                // re-derived from the current parameter checks.
                LoadCategories(doc);
                RecomputeCategoryStates();
                UpdateSummary();
                StatusLabel = $"{Parameters.Count} parameters · {Categories.Count} categories.";
            }
            catch (Exception ex)
            {
                StatusLabel = $"Load error: {ex.Message}";
            }
        }

        /// <summary>
        /// Lazy one-time load used by LoadFromShared; a non-empty list or a missing document
        /// returns without querying.
        /// </summary>
        private void EnsureCategoriesLoaded()
        {
            if (Categories.Count > 0) return;
            Document doc = GetDoc();
            if (doc == null) return;
            LoadCategories(doc);
        }

        private void LoadCategories(Document doc)
        {
            try
            {
                // Unsubscribe old
                foreach (var cat in Categories)
                {
                    // Handlers on both parents and children are detached before replacement, so
                    // entries from older loads no longer nudge the Apply button.
                    cat.PropertyChanged -= OnCategoryChanged;
                    foreach (var child in cat.Children)
                        child.PropertyChanged -= OnCategoryChanged;
                }

                // Fetched before Clear, so a service exception leaves the old list in place and is
                // swallowed by the catch below.
                var newCats = ProjectParamService.GetAllBindableCategories(doc);
                Categories.Clear();
                foreach (var cat in newCats)
                {
                    cat.PropertyChanged += OnCategoryChanged;
                    foreach (var child in cat.Children)
                        child.PropertyChanged += OnCategoryChanged;
                    Categories.Add(cat);
                }

                // The counts read the collection directly, so they are announced only after the
                // new list is complete.
                OnPropertyChanged(nameof(ModelCount));
                OnPropertyChanged(nameof(AnnotationCount));
                OnPropertyChanged(nameof(AnalyticalCount));
            }
            catch { }
        }

        /// <summary>
        /// Any of the three check-related property names can change IsEffectivelyChecked, which
        /// CanApply reads.
        /// </summary>
        private void OnCategoryChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-evaluate button enabled/disabled state
            if (e.PropertyName == nameof(CategoryEntry.CheckState)
                || e.PropertyName == nameof(CategoryEntry.IsChecked)
                || e.PropertyName == nameof(CategoryEntry.IsIndeterminate))
                NudgeApplyCommand();
        }

        // ── Category state auto-compute ───────────────────────────────────

        public void RecomputeCategoryStates()
        {
            // The selection is captured once and shared by every parent and child category, so
            // each one is judged against the same set.
            var selected = Parameters.Where(p => p.IsChecked).ToList();
            int selCount = selected.Count;

            foreach (var cat in Categories)
            {
                ComputeState(cat, selected, selCount);
                foreach (var child in cat.Children)
                    ComputeState(child, selected, selCount);
            }

            UpdateSummary();
            CategoriesView.Refresh();
        }

        /// <summary>
        /// Sets a category's state from how many selected parameters list it by name: none means
        /// reset, all means Checked, some means Indeterminate. For example, with three selected
        /// parameters, "Walls" listed by two gives Indeterminate and listed by three gives Checked.
        /// </summary>
        private static void ComputeState(
            CategoryEntry cat,
            System.Collections.Generic.List<ParameterEntry> selected,
            int selCount)
        {
            // With nothing selected every category is reset, which also clears any manual check.
            if (selCount == 0)
            {
                cat.ResetCheckState();
                return;
            }

            // Counts parameters, not occurrences: the break stops a parameter that lists the same
            // name twice from counting twice.
            int matchCount = 0;
            foreach (var p in selected)
            {
                if (string.IsNullOrEmpty(p.CategoriesDisplay)) continue;
                // CategoriesDisplay uses " | " as separator
                var parts = p.CategoriesDisplay.Split(new[] { " | ", "|" },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    // Names are trimmed and compared ignoring case, so "Doors|walls " matches both
                    // "Doors" and "Walls".
                    if (string.Equals(part.Trim(), cat.Name, StringComparison.OrdinalIgnoreCase))
                    { matchCount++; break; }
                }
            }

            if (matchCount == 0)
            {
                cat.ResetCheckState();
                return;
            }

            // matchCount cannot exceed selCount, because each selected parameter adds at most one.
            if (matchCount == selCount)
            {
                cat._setCheckStateInternal(CategoryCheckState.Checked);
                return;
            }

            cat._setCheckStateInternal(CategoryCheckState.Indeterminate);
        }

        // ── Select All / None ─────────────────────────────────────────────

        private void SelectAllCategories()
        {
            // Sets parents and children directly through the internal setter; the change events
            // still arrive in OnCategoryChanged and nudge Apply.
            foreach (var cat in Categories)
            {
                cat._setCheckStateInternal(CategoryCheckState.Checked);
                foreach (var child in cat.Children)
                    child._setCheckStateInternal(CategoryCheckState.Checked);
            }
            UpdateSummary();
            CategoriesView.Refresh();
        }

        private void SelectNoneCategories()
        {
            // The per-category reset is the same one ComputeState uses for a category with no
            // matching parameter.
            foreach (var cat in Categories)
            {
                cat.ResetCheckState();
                foreach (var child in cat.Children)
                    child.ResetCheckState();
            }
            UpdateSummary();
            CategoriesView.Refresh();
        }

        // ── Apply / CanExecute ────────────────────────────────────────────

        private bool CanApply() =>
            Parameters.Any(p => p.IsChecked) &&
            (Categories.Any(c =>
                c.IsEffectivelyChecked || c.Children.Any(ch => ch.IsEffectivelyChecked)));

        private void Apply()
        {
            // The same conditions as CanApply are checked again, because Apply can also be reached
            // when the command's enabled state is out of date.
            var selected = Parameters.Where(p => p.IsChecked).ToList();
            var selectedCatIds = GetCheckedCategoryIds();
            if (selected.Count == 0 || selectedCatIds.Count == 0)
            {
                ShowFeedback("Select at least one parameter and one category.", isError: true);
                return;
            }

            // An entry flagged both new and existing is treated as existing, so it is bound and
            // not created.
            var staged   = selected.Where(p => p.IsNew && !p.IsExisting).ToList();
            var existing = selected.Where(p => p.IsExisting).ToList();

            // One operation per non-empty group: two staged and three existing give 2; only
            // existing gives 1. If both groups are empty the method returns without feedback.
            int totalOps = (staged.Count > 0 ? 1 : 0) + (existing.Count > 0 ? 1 : 0);
            if (totalOps == 0) return;

            int doneOps = 0, successOps = 0;

            // Shared counter for both operation callbacks. The summary, the display sync and
            // OnApplyComplete run only once doneOps reaches totalOps.
            void OnOpDone(bool ok, string msg)
            {
                doneOps++;
                if (ok) successOps++;
                if (doneOps >= totalOps)
                {
                    RunOnUi(() =>
                    {
                        string summary;
                        // The success message is chosen by which groups were non-empty; catCount
                        // of 1 gives "category.", any other count gives "categories.".
                        if (successOps == totalOps)
                        {
                            int catCount = selectedCatIds.Count;
                            if (staged.Count > 0 && existing.Count > 0)
                                summary = $"Created {staged.Count} new + bound {existing.Count} existing parameter(s) to {catCount} categor{(catCount == 1 ? "y." : "ies.")}";
                            else if (staged.Count > 0)
                                summary = $"Created {staged.Count} new parameter(s) and bound to {catCount} categor{(catCount == 1 ? "y." : "ies.")}";
                            else
                                summary = $"Bound {existing.Count} parameter(s) to {catCount} categor{(catCount == 1 ? "y." : "ies.")}";
                        }
                        else
                            summary = $"Apply finished with issues — {successOps} of {totalOps} operation(s) succeeded.";
                        ShowFeedback(summary, isError: successOps != totalOps);
                        // Display text is written to both groups even when an operation failed.
                        SyncCategoryDisplay(existing, staged, selectedCatIds);
                        OnApplyComplete?.Invoke();
                        NudgeApplyCommand();
                    });
                }
            }

            // Existing params get bound after staged params finish (avoid ExecuteExternalEvent re-entrancy).
            Action fireExistingAssign = () =>
                _fireRequest(new DataBuildRequest
                {
                    Type                = DataBuildRequestType.AssignCategoriesToParameters,
                    ParametersToAssign  = existing,
                    TargetCategoryIds   = selectedCatIds,
                    OperationFinished   = (ok, msg) =>
                    {
                        // Dirty flags are cleared only on success and on the UI thread; the
                        // operation is counted either way.
                        if (ok)
                            RunOnUi(() =>
                            {
                                foreach (var ep in existing) ep.ClearDirty();
                            });
                        OnOpDone(ok, msg);
                    }
                });

            // 1) Create staged parameters first (separate bind), then existing bind in the finish callback.
            if (staged.Count > 0)
            {
                // Copies are handed to the request so later changes to the local lists cannot
                // alter what the request holds.
                var stagedSnapshot = new System.Collections.Generic.List<ParameterEntry>(staged);
                _fireRequest(new DataBuildRequest
                {
                    Type                  = DataBuildRequestType.CreateProjectParametersBatch,
                    ParametersToCreate    = stagedSnapshot,
                    TargetCategoryIds     = new System.Collections.Generic.List<ElementId>(selectedCatIds),
                    OperationFinished     = (ok, msg) =>
                    {
                        // On success the staged entries become existing ones, which also fires
                        // IsNew and IsExisting changes that refresh the parameter view.
                        if (ok)
                        {
                            RunOnUi(() =>
                            {
                                foreach (var sp in stagedSnapshot)
                                {
                                    sp.IsNew      = false;
                                    sp.IsExisting = true;
                                    sp.ClearDirty();
                                }
                            });
                        }
                        OnOpDone(ok, msg);
                        // The existing-parameter bind starts after the create request reports
                        // back, whatever its result, and is deferred to a later dispatcher pass.
                        if (existing.Count > 0)
                            RunOnUiDeferred(fireExistingAssign);
                    }
                });
            }
            else if (existing.Count > 0)
            {
                // With nothing to create, the bind request is sent at once from the command
                // handler.
                fireExistingAssign();
            }
        }

        /// <summary>
        /// Runs the action synchronously on the WPF UI thread, inline if already there or if no
        /// application dispatcher exists.
        /// </summary>
        private static void RunOnUi(Action action)
        {
            if (action == null) return;
            try
            {
                var app = WpfApp.Current;
                if (app?.Dispatcher == null) { action(); return; }
                if (app.Dispatcher.CheckAccess()) { action(); return; }
                app.Dispatcher.Invoke(action);
            }
            catch
            {
                // If the dispatcher path throws, the action is called directly; a second failure
                // is ignored.
                try { action(); } catch { /* already on UI */ }
            }
        }

        /// <summary>
        /// Defer until after WPF finishes command/invocation handling for staged params.
        /// Calling ExecuteExternalEvent synchronously from that /  earlier pump can crash Revit.
        /// </summary>
        private static void RunOnUiDeferred(Action action)
        {
            if (action == null) return;
            try
            {
                var app = WpfApp.Current;
                if (app?.Dispatcher == null) { action(); return; }
                // Queued at Background priority so that the current callback returns before the
                // action runs; this is the deferral Apply relies on between its two requests.
                app.Dispatcher.BeginInvoke(DispatcherPriority.Background, action);
            }
            catch
            {
                try { action(); } catch { /* already on UI */ }
            }
        }

        /// <summary>
        /// Pushes "Categories" DisplayValue onto already-added params immediately after Apply,
        /// without waiting for the user to manually switch tabs.
        /// </summary>
        private void SyncCategoryDisplay(
            System.Collections.Generic.IList<ParameterEntry> existingParams,
            System.Collections.Generic.IList<ParameterEntry> stagedParams,
            System.Collections.Generic.IList<ElementId>       catIds)
        {
            try
            {
                // Without a document nothing is written and the parameters keep their earlier
                // display text.
                Document doc = GetDoc();
                if (doc == null) return;
                var names = new System.Collections.Generic.List<string>();
                foreach (var id in catIds)
                {
                    var cat = Category.GetCategory(doc, id);
                    if (cat != null) names.Add(cat.Name);
                }
                // Every applied parameter gets the same " | "-separated list of the categories just
                // applied, replacing its earlier display; ids whose category is not found are left
                // out.
                string display = string.Join(" | ", names);

                foreach (var p in existingParams ?? Array.Empty<ParameterEntry>())
                    p.CategoriesDisplay = display;
                foreach (var p in stagedParams ?? Array.Empty<ParameterEntry>())
                    p.CategoriesDisplay = display;
            }
            catch { }
        }

        // ── Excel Export ──────────────────────────────────────────────────

        public void ExportToExcel()
        {
            // Export checked params; fall back to all if nothing checked
            var params_ = Parameters.Where(p => p.IsChecked).ToList();
            // Checked parameters take precedence; an empty selection exports the whole list
            // instead.
            if (params_.Count == 0)
                params_ = Parameters.ToList();
            if (params_.Count == 0)
            {
                ShowFeedback("No parameters to export.", isError: true);
                return;
            }

            // Group picker — lets user choose groups for new/staged params
            var pick = new SharedExportGroupWindow(params_, ExportMode.Excel);
            // The helper sets the dialog's native owner to the Revit window handle; the helper
            // object itself is not kept.
            new System.Windows.Interop.WindowInteropHelper(pick) { Owner = RevitWindowOwner.Handle };
            // A cancelled or closed dialog returns null or false, and both end the export
            // silently.
            if (!pick.ShowDialog().GetValueOrDefault()) return;

            try
            {
                // Entries come back from the picker with the chosen groups applied; the file path
                // is taken from the same dialog.
                var exportParams = pick.GetParametersWithGroups();
                DataBuildExcelService.ExportParameters(exportParams, pick.SavePath);
                ShowFeedback($"Exported {exportParams.Count} parameter(s) to Excel.", isError: false);
                if (DataBuildConfirmDialog.Show(
                        "Export complete.",
                        "Open the exported file now?",
                        "Open",
                        "VELMETIX Tools — DataBuild",
                        "📄"))
                {
                    // UseShellExecute lets the operating system open the file with whatever
                    // application is associated with it.
                    Process.Start(new ProcessStartInfo(pick.SavePath) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                ShowFeedback($"Export failed: {ex.Message}", isError: true);
            }
        }

        // ── Shared Parameter Export ───────────────────────────────────────

        public void ExportSharedParam()
        {
            // Uses the same selection fallback as ExportToExcel: checked parameters, otherwise all
            // of them.
            var params_ = Parameters.Where(p => p.IsChecked).ToList();
            if (params_.Count == 0)
                params_ = Parameters.ToList();
            if (params_.Count == 0)
            {
                ShowFeedback("No parameters to export.", isError: true);
                return;
            }

            // Group picker — lets user assign a group to each new/staged parameter
            var pick = new SharedExportGroupWindow(params_);
            new System.Windows.Interop.WindowInteropHelper(pick) { Owner = RevitWindowOwner.Handle };
            if (!pick.ShowDialog().GetValueOrDefault()) return;

            try
            {
                // Apply group picks into a working list
                var exportParams = pick.GetParametersWithGroups();

                // Collect all unique group names
                var groupNames = exportParams
                    .Select(p => p.GroupUnder ?? "Default Group")
                    .Distinct()
                    .OrderBy(g => g)
                    .ToList();

                // Groups are written as distinct names sorted ordinally, with a null group mapped
                // to "Default Group", the same fallback used for each entry.
                var data = new SharedParamFileData();
                foreach (var g in groupNames)
                    data.Groups.Add(g);

                foreach (var p in exportParams)
                {
                    // An entry without a Guid receives a fresh one on each export, so two exports
                    // of the same unsaved parameter give different Guids.
                    data.Parameters.Add(new SharedParamEntry
                    {
                        Guid           = p.Guid ?? Guid.NewGuid(),
                        Name           = p.Name,
                        DataType       = ProjectParamService.MapParamTypeToSPDataType(p.ParameterType),
                        Group          = p.GroupUnder ?? "Default Group",
                        Visible        = p.Visible,
                        UserModifiable = p.UserModifiable,
                        HideWhenNoValue = p.HideWhenNoValue,
                        Description    = p.Description
                    });
                }

                // Any failure in mapping or saving is reported through feedback and does not
                // propagate.
                SharedParamFileService.Save(data, pick.SavePath);
                ShowFeedback($"Exported {data.Parameters.Count} parameter(s) to Shared.txt.", isError: false);
            }
            catch (Exception ex)
            {
                ShowFeedback($"Export failed: {ex.Message}", isError: true);
            }
        }

        // ── Excel Import ──────────────────────────────────────────────────

        public void ImportFromExcel()
        {
            // The filter offers only .xlsx and .xlsm workbooks.
            var dlg = new OpenFileDialog { Filter = "Excel Workbook|*.xlsx;*.xlsm" };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            try
            {
                // Rows that duplicate an entry already in the list are counted as skipped; the
                // rest are marked staged and added.
                var result = DataBuildExcelService.ImportParameters(dlg.FileName);
                int added = 0, skipped = 0;
                foreach (var imported in result.Parameters)
                {
                    if (IsAlreadyPresentOrStaged(imported))
                    {
                        skipped++;
                        continue;
                    }
                    imported.IsNew   = true;
                    Parameters.Add(imported);
                    added++;
                }
                // Importing nothing new is shown as an error, even if the file was read
                // successfully.
                ShowFeedback(added > 0
                    ? $"Imported {added} parameter(s)" + (skipped > 0 ? $" ({skipped} already present)" : "") + "."
                    : "No new parameters imported.",
                    isError: added == 0);
            }
            catch (Exception ex)
            {
                ShowFeedback($"Import failed: {ex.Message}", isError: true);
            }
        }

        // ── Shared Parameter Import ───────────────────────────────────────

        public void ImportSharedParam()
        {
            // Shared files are picked as .txt by default; "All Files" lets other extensions
            // through to the loader.
            var dlg = new OpenFileDialog { Filter = "Shared Parameter File|*.txt|All Files|*.*" };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            try
            {
                var spData = SharedParamFileService.Load(dlg.FileName);
                int added = 0, skipped = 0;
                foreach (var sp in spData.Parameters)
                {
                    // Each definition becomes a staged, shared instance parameter with fixed
                    // discipline and group values; only the Guid, the name and the mapped type
                    // come from the file.
                    var entry = new ParameterEntry
                    {
                        Guid             = sp.Guid,
                        Name             = sp.Name,
                        IsShared         = true,
                        IsNew            = true,
                        IsExisting       = false,
                        ParameterType    = ProjectParamService.MapSPDataTypeToParamType(sp.DataType),
                        Discipline       = "Common",
                        GroupUnder       = "General",
                        IsInstance       = true
                        // CategoryIds intentionally empty — user will set them in the Component tab
                    };
                    // Entries are checked against the growing list, so a name repeated within the
                    // same file is imported once and later repeats are skipped.
                    if (IsAlreadyPresentOrStaged(entry))
                    {
                        skipped++;
                        continue;
                    }
                    Parameters.Add(entry);
                    added++;
                }
                ShowFeedback(added > 0
                    ? $"Imported {added} parameter(s)" + (skipped > 0 ? $" ({skipped} already present)" : "") + "."
                    : "No new parameters imported.",
                    isError: added == 0);
            }
            catch (Exception ex)
            {
                ShowFeedback($"Import failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>True when this definition/name already exists in the Parameters list (e.g. After reload).</summary>
        private bool IsAlreadyPresentOrStaged(ParameterEntry p)
        {
            // An entry counts as present if any listed entry matches it, first by Guid and then by
            // name ignoring case.
            return Parameters.Any(x =>
            {
                // Guids are compared only when both entries have one; two different Guids still
                // fall through to the name check.
                if (p.Guid != null && x.Guid != null && x.Guid == p.Guid)
                    return true;
                // When both names are non-empty the name comparison decides for that entry. For
                // example, Guids A and B with names "Area" and "area" count as present.
                if (!string.IsNullOrEmpty(p.Name) && !string.IsNullOrEmpty(x.Name))
                    return x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase);
                return false;
            });
        }

        // ── Feedback ──────────────────────────────────────────────────────

        public void ShowFeedback(string message, bool isError)
        {
            // The error flag is set before the text, so the message is never shown with the
            // previous message's styling.
            FeedbackIsError = isError;
            FeedbackText    = message;
            _feedbackTimer?.Stop();
            _feedbackTimer = null;
            // A new six-second timer on the current thread's dispatcher; its tick clears the text
            // and releases itself.
            _feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _feedbackTimer.Tick += (s, e) =>
            {
                FeedbackText   = string.Empty;
                _feedbackTimer?.Stop();
                _feedbackTimer = null;
            };
            _feedbackTimer.Start();
        }

        // ── Filters ───────────────────────────────────────────────────────

        private bool ParamFilter(object obj)
        {
            // Anything that is not a ParameterEntry is hidden.
            if (!(obj is ParameterEntry p)) return false;
            // Case-insensitive substring match on the name; blank or whitespace-only search text
            // filters nothing.
            if (!string.IsNullOrWhiteSpace(ParamSearch) &&
                p.Name.IndexOf(ParamSearch, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // With the toggle on, new and existing parameters show, and entries that are neither
            // are hidden; with it off, every entry shows.
            if (ShowOnlyExisting)
            {
                if (!p.IsExisting && !p.IsNew) return false;
            }
            return true;
        }

        private bool CategoryFilter(object obj)
        {
            if (!(obj is CategoryEntry c)) return false;
            // An empty filter shows every discipline; otherwise discipline names must match
            // exactly, including case.
            if (!string.IsNullOrEmpty(_disciplineFilter) && c.Discipline != _disciplineFilter)
                return false;
            // Indeterminate categories stay visible under the checked-only toggle; only Unchecked
            // ones are hidden.
            if (ShowOnlyChecked && c.CheckState == CategoryCheckState.Unchecked)
                return false;
            if (!string.IsNullOrWhiteSpace(CategorySearch) &&
                c.Name.IndexOf(CategorySearch, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            return true;
        }

        // ── Helpers ───────────────────────────────────────────────────────

        public List<ElementId> GetCheckedCategoryIds()
        {
            // Children are included on their own effective state, independent of the parent's.
            var ids = new List<ElementId>();
            foreach (var c in Categories)
            {
                if (c.IsEffectivelyChecked) ids.Add(c.CategoryId);
                foreach (var child in c.Children)
                    if (child.IsEffectivelyChecked) ids.Add(child.CategoryId);
            }
            // Deduplicate
            var seen = new HashSet<ElementId>();
            // HashSet.Add returns false for an id already seen, so duplicates are dropped while
            // first-seen order is kept.
            return ids.Where(id => seen.Add(id)).ToList();
        }

        public void UpdateSummaryPublic() => UpdateSummary();

        private void UpdateSummary()
        {
            // Counts checked parameters across the whole list, including entries hidden by the
            // current filter.
            int p = Parameters.Count(x => x.IsChecked);
            int c = GetCheckedCategoryIds().Count;
            // The category count is shown only when at least one parameter is checked.
            SelectionSummary = p == 0 ? "No parameters selected."
                : $"{p} parameter(s) · {c} category binding(s) checked.";
        }

        /// <summary>
        /// Changes only the entries the current view shows, so search and toggle filters limit
        /// Select All and Select None, and then re-derives the category states.
        /// </summary>
        private void SetAllParams(bool value)
        {
            // Modify only items visible through the filter view, then refresh.
            // Setting provider properties indirectly triggers view refresh, which
            // would silently drop items from the view while we're iterating.
            if (ParametersView == null)
            {
                // Fallback when the view is not yet initialised.
                foreach (var x in Parameters) x.IsChecked = value;
                RecomputeCategoryStates();
                return;
            }
            // Iterate a snapshot of the visible items to avoid mutating the view
            // while it is being enumerated.
            var visible = ParametersView.Cast<ParameterEntry>().ToList();
            // Each assignment raises IsChecked, which debounces the Apply re-query and recomputes
            // the summary.
            foreach (var x in visible) x.IsChecked = value;
            RecomputeCategoryStates();
        }

        private Document? GetDoc()
        {
            // Any failure while reaching the active document is treated as having no document.
            try { return _uiapp?.ActiveUIDocument?.Document; }
            catch { return null; }
        }
    }
}

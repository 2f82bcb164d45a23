/*
 * Backs a WPF grid of Revit parameters. It loads them from the active family or project document,
 * lets the user stage new, duplicated or imported ones in memory, edit scope and group in bulk,
 * and send updates or deletions back through the injected request callback. Every row lives in
 * AllParameters and is shown through ParametersView. That view filters on the search box, the
 * drop-down filters and per-column checkbox chips, and re-sorts on every Refresh. Revit work never
 * runs here: requests carry callbacks that come back to the UI dispatcher, and only then is the
 * grid updated from what the handler reported.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow;
using PelveRio.Common.UI;
using PelveRio.ParaFlow.UI;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using PelveRio.DataBuild;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace PelveRio.DataBuild.UI.ViewModels
{
    /// <summary>
    /// View model for the parameter data tab; AllParameters is the single source of rows, and every
    /// other collection, counter and label is derived from it.
    /// </summary>
    public class DataTabViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only to reach the active document and to post native Revit commands; a null
        /// application or document makes loading and renaming return early.
        /// </summary>
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Hands a request to whatever runs it in Revit's context; results come back only through
        /// the callbacks set on the request, not as a return value.
        /// </summary>
        private readonly Action<DataBuildRequest> _fireRequest;
        private DispatcherTimer? _searchDebounceTimer;
        /// <summary>
        /// Backing field for PendingChanges; counts rows whose edits have not yet been sent to
        /// Revit.
        /// </summary>
        private int _pendingChanges;
        /// <summary>
        /// Set just before a native Revit dialog is posted by RenameInRevit and consumed by
        /// OnHostWindowActivated, so only the first reactivation after that dialog triggers a
        /// reload.
        /// </summary>
        private bool _pendingExternalRename;

        /// <summary>
        /// Raised by NavigateToCategories with the rows whose categories should be assigned; left
        /// null, navigation silently does nothing.
        /// </summary>
        public Action<List<ParameterEntry>>? NavigateToAssignWithSelection { get; set; }
        public Action<ParameterEntry>? NavigateToAssign { get; set; }
        /// <summary>
        /// Raised at the end of a successful LoadFromRevit, after all counters and column filters
        /// have been rebuilt.
        /// </summary>
        public event Action? OnRevitReloaded;

        public ObservableCollection<ParameterEntry> AllParameters { get; } = new();
        /// <summary>
        /// Filtered, sorted wrapper over AllParameters that the grid binds to; it is rebuilt in the
        /// constructor and never replaced.
        /// </summary>
        public ListCollectionView ParametersView { get; }

        // New parameter creation options
        public List<string> NewParamDisciplines { get; } = new() { "Common", "Electrical", "Energy", "HVAC", "Infrastructure", "Piping", "Structural" };

        /// <summary>
        /// Choices for a new parameter's type: Raw is the stored value and Display is what the
        /// combo box shows, e.g. Raw "YesNo" is displayed as "Yes/No".
        /// </summary>
        public List<ParamTypeOption> NewParamTypeOptions { get; } = new()
        {
            new ParamTypeOption { Raw = "Text",          Display = "Text" },
            new ParamTypeOption { Raw = "Integer",       Display = "Integer" },
            new ParamTypeOption { Raw = "Number",        Display = "Number" },
            new ParamTypeOption { Raw = "Length",        Display = "Length" },
            new ParamTypeOption { Raw = "Area",          Display = "Area" },
            new ParamTypeOption { Raw = "Volume",        Display = "Volume" },
            new ParamTypeOption { Raw = "Angle",         Display = "Angle" },
            new ParamTypeOption { Raw = "YesNo",         Display = "Yes/No" },
            new ParamTypeOption { Raw = "URL",           Display = "URL" },
            new ParamTypeOption { Raw = "Material",      Display = "Material" },
            new ParamTypeOption { Raw = "MultilineText", Display = "Multiline Text" },
            new ParamTypeOption { Raw = "Image",         Display = "Image" },
            new ParamTypeOption { Raw = "Currency",      Display = "Currency" },
            new ParamTypeOption { Raw = "MassDensity",   Display = "Mass Density" },
            new ParamTypeOption { Raw = "Force",         Display = "Force" },
            new ParamTypeOption { Raw = "Stress",        Display = "Stress" },
            new ParamTypeOption { Raw = "Moment",        Display = "Moment" },
            new ParamTypeOption { Raw = "Slope",         Display = "Slope" },
        };

        // Filters
        private string _searchText = string.Empty;
        /// <summary>
        /// Debounces typing: each change restarts a 140 ms timer, created once on first use, and
        /// the view refreshes only when that timer fires. So typing "wall" quickly costs one
        /// refresh, not four.
        /// </summary>
        public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) { if (_searchDebounceTimer == null) { _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) }; _searchDebounceTimer.Tick += (s,e) => { _searchDebounceTimer.Stop(); ((CollectionView)ParametersView)?.Refresh(); }; } _searchDebounceTimer.Stop(); _searchDebounceTimer.Start(); } } }

        private string _disciplineFilter = "All";
        /// <summary>
        /// Changing any of these simple filters refreshes the view at once, because FilterPredicate
        /// reads them live.
        /// </summary>
        public string DisciplineFilter { get => _disciplineFilter; set { if (Set(ref _disciplineFilter, value)) ((CollectionView)ParametersView).Refresh(); } }

        private string _typeFilter = "All";
        public string TypeFilter { get => _typeFilter; set { if (Set(ref _typeFilter, value)) ((CollectionView)ParametersView).Refresh(); } }

        private bool _showOnlyExisting = true;
        /// <summary>
        /// Starts true, so by default rows that are neither existing in Revit nor staged are
        /// hidden.
        /// </summary>
        public bool ShowOnlyExisting { get => _showOnlyExisting; set { if (Set(ref _showOnlyExisting, value)) ((CollectionView)ParametersView).Refresh(); } }

        // Filter option lists
        public ObservableCollection<string> Disciplines { get; } = new(new[] { "All", "Common", "Electrical", "Energy", "HVAC", "Infrastructure", "Piping", "Structural" });
        public ObservableCollection<string> ParameterTypes { get; } = new(new[] { "All", "Text", "Integer", "Number", "Length", "Area", "Volume", "Angle", "Yes/No", "URL", "Multiline Text", "Material", "Image", "Currency" });
        /// <summary>
        /// Default group labels; LoadFromRevit replaces this list with the labels the project
        /// service reports, and keeps it as is if that call throws.
        /// </summary>
        public ObservableCollection<string> GroupUnderOptions { get; } = new(new[] { "General", "Identity Data", "Dimensions", "Constraints", "Construction", "Data", "Electrical", "Energy Analysis", "IFC Parameters", "Materials and Finishes", "Mechanical", "Phasing", "Plumbing", "Structural", "Text", "Visibility" });
        /// <summary>
        /// The six chip collections back the column-header filter popups; each is rebuilt from the
        /// rows and paired with one ColumnFilterState below.
        /// </summary>
        public ObservableCollection<FilterChip> ScopeFilters { get; } = new();
        public ObservableCollection<FilterChip> KindFilters { get; } = new();
        public ObservableCollection<FilterChip> DisciplineFilters { get; } = new();
        public ObservableCollection<FilterChip> ParamTypeFilters { get; } = new();
        public ObservableCollection<FilterChip> GroupUnderFilters { get; } = new();
        public ObservableCollection<FilterChip> CategoryFilters { get; } = new();

        // Pending / staged state
        public int PendingChanges
        {
            get => _pendingChanges;
            // Always re-raises the two derived properties, even when Set reports no change, so
            // bindings to HasPendingChanges and PendingSummary stay current.
            set
            {
                Set(ref _pendingChanges, value);
                OnPropertyChanged(nameof(HasPendingChanges));
                OnPropertyChanged(nameof(PendingSummary));
            }
        }
        public bool HasPendingChanges => PendingChanges > 0;
        public string PendingSummary => PendingChanges > 0 ? $"{PendingChanges} unsaved change(s)" : string.Empty;

        /// <summary>
        /// Staged rows are those flagged IsNew; both members recount them on every read, so they
        /// cost a full pass over AllParameters each time.
        /// </summary>
        public bool HasStagedParams => AllParameters.Any(p => p.IsNew);
        public string StagedSummary
        {
            get
            {
                int staged = AllParameters.Count(p => p.IsNew);
                return staged > 0 ? $"{staged} staged — assign categories then apply to Revit" : string.Empty;
            }
        }

        // Status
        private string _statusLabel = string.Empty;
        public string StatusLabel { get => _statusLabel; set => Set(ref _statusLabel, value); }

        private string _feedbackText = string.Empty;
        /// <summary>
        /// HasFeedback depends on this text, so its change is raised here by hand.
        /// </summary>
        public string FeedbackText { get => _feedbackText; set { Set(ref _feedbackText, value); OnPropertyChanged(nameof(HasFeedback)); } }
        public bool HasFeedback => !string.IsNullOrEmpty(_feedbackText);

        private bool _feedbackIsError;
        public bool FeedbackIsError { get => _feedbackIsError; set => Set(ref _feedbackIsError, value); }

        // ── Commands ──────────────────────────────────────────────────────
        public RelayCommand RefreshCommand { get; }
        public RelayCommand DeleteSelectedCommand { get; }
        public RelayCommand DuplicateSelectedCommand { get; }
        public RelayCommand ApplyChangesCommand { get; }
        public RelayCommand DiscardChangesCommand { get; }
        public RelayCommand SelectAllCommand { get; }
        public RelayCommand SelectNoneCommand { get; }
        public RelayCommand NavigateToCategoriesCommand { get; }

        /// <summary>
        /// Builds the view over AllParameters with its filter and sort before the commands are
        /// created. Apply and Discard are enabled only while HasPendingChanges is true; the
        /// column-filter commands receive the column key as their parameter.
        /// </summary>
        public DataTabViewModel(UIApplication uiapp, Action<DataBuildRequest> fireRequest)
        {
            _uiapp = uiapp;
            _fireRequest = fireRequest;

            ParametersView = new ListCollectionView(AllParameters);
            ParametersView.Filter = FilterPredicate;
            // The comparer is applied again on every Refresh, which is what NotifyStagedChanged
            // relies on to move staged rows.
            ParametersView.CustomSort = new StagedFirstComparer();

            RefreshCommand = new RelayCommand(() => LoadFromRevit());
            DeleteSelectedCommand = new RelayCommand(DeleteSelected);
            DuplicateSelectedCommand = new RelayCommand(DuplicateSelected);
            ApplyChangesCommand = new RelayCommand(ApplyChanges, () => HasPendingChanges);
            DiscardChangesCommand = new RelayCommand(DiscardChanges, () => HasPendingChanges);
            SelectAllCommand = new RelayCommand(() => SetAllChecked(true));
            SelectNoneCommand = new RelayCommand(() => SetAllChecked(false));
            NavigateToCategoriesCommand = new RelayCommand(NavigateToCategories);
            ColumnFilterSelectAllCommand = new RelayCommand(p => SetColumnFilter(p as string, true));
            ColumnFilterClearCommand = new RelayCommand(p => SetColumnFilter(p as string, false));
        }

        /// <summary>
        /// Public hook to refresh the view and recount pending rows. Here staged rows count as
        /// pending as well as dirty ones; any exception is swallowed so a grid refresh never
        /// surfaces an error.
        /// </summary>
        public void RefreshGridUI()
        {
            try
            {
                ParametersView.Refresh();
                PendingChanges = AllParameters.Count(p => p.IsDirty || p.IsNew);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the grid from the active document. Rows loaded from Revit replace all
        /// non-staged rows, while staged rows survive the reload. Counters, feedback, the status
        /// label and the column chips are then recomputed, and OnRevitReloaded is raised last.
        /// </summary>
        public void LoadFromRevit()
        {
            try
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                if (doc == null) return;

                // Populate "Group Under" options
                try
                {
                    // A failure here leaves the previous group options in place and loading
                    // continues.
                    var groups = ProjectParamService.GetAllGroupLabels();
                    GroupUnderOptions.Clear();
                    foreach (var g in groups) GroupUnderOptions.Add(g);
                }
                catch { }

                // Preserve staged params across reload
                var staged = AllParameters.Where(p => p.IsNew).ToList();
                // Handlers come off only the Revit-loaded rows, which are about to be discarded;
                // staged rows are re-added below with their subscription still attached, so they
                // must not be detached or subscribed twice.
                foreach (var p in AllParameters)
                    if (!p.IsNew) p.PropertyChanged -= OnParameterPropertyChanged;

                // Family documents read family parameters and projects read project parameters;
                // both return fresh entries that are subscribed as they are added.
                var fromRevit = doc.IsFamilyDocument
                    ? FamilyParamService.GetAllFamilyParameters(doc)
                    : ProjectParamService.GetAllProjectParameters(doc);

                AllParameters.Clear();
                foreach (var p in fromRevit) { p.PropertyChanged += OnParameterPropertyChanged; AllParameters.Add(p); }
                // A staged row is dropped if Revit now has a parameter of the same name, compared
                // case-insensitively. For example, staged "Fire Rating" vanishes once Revit
                // reports "fire rating".
                foreach (var s in staged)
                {
                    if (!AllParameters.Any(p => p.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)))
                        AllParameters.Add(s);
                }

                // Freshly loaded rows are taken as matching Revit, so the pending count restarts
                // at zero.
                PendingChanges = 0;
                FeedbackText = string.Empty;
                NotifyStagedChanged();
                UpdateStatusLabel();
                RebuildAllColumnFilters();

                OnRevitReloaded?.Invoke();
            }
            catch (Exception ex)
            {
                ShowFeedback($"Load error: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Keeps the counters in step with row edits. A change to IsDirty recounts dirty rows only,
        /// and a change to IsNew re-raises the staged properties and re-sorts.
        /// </summary>
        private void OnParameterPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ParameterEntry.IsDirty))
                PendingChanges = AllParameters.Count(p => p.IsDirty);
            if (e.PropertyName == nameof(ParameterEntry.IsNew))
                NotifyStagedChanged();
        }

        /// <summary>
        /// Re-raises the staged flags and refreshes the view, which also re-applies the filter, so
        /// callers use it after any add or remove.
        /// </summary>
        private void NotifyStagedChanged()
        {
            OnPropertyChanged(nameof(HasStagedParams));
            OnPropertyChanged(nameof(StagedSummary));
            ParametersView.Refresh(); // re-sort so new params float to top
        }

        // ── Add New Parameter (stages in memory, no Revit call) ──────────
        public void AddNewParameter()
        {
            // Owning the dialog by the Revit main window keeps it modal over Revit; a cancel or a
            // blank name simply returns.
            var wnd = new InputWindow("New Parameter", "Parameter name:", "");
            new WindowInteropHelper(wnd).Owner = RevitWindowOwner.Handle;
            if (wnd.ShowDialog() != true) return;

            var name = wnd.InputResult?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            // Names must be unique case-insensitively across every row, staged ones included, so
            // "Width" is refused when "WIDTH" exists.
            if (AllParameters.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                ShowFeedback($"A parameter named '{name}' already exists.", isError: true);
                return;
            }

            // A new row is staged with fixed defaults: Common, Text, General, instance and shared.
            // It exists only in memory until categories are assigned and applied.
            var p = new ParameterEntry
            {
                Name          = name,
                Discipline    = "Common",
                ParameterType = "Text",
                GroupUnder    = "General",
                IsInstance    = true,
                IsShared      = true,   // default: shared
                IsExisting    = false,
                IsNew         = true,
                UserModifiable = true,
                Visible       = true,
            };
            // Subscribing before the row is added lets its later dirty or staged changes update
            // the counters.
            p.PropertyChanged += OnParameterPropertyChanged;
            AllParameters.Add(p);
            NotifyStagedChanged();
            ShowFeedback($"'{name}' added. Edit scope/group then click 'Assign Categories →'.");
        }

        // ── Batch edit dirty propagation ──────────────────────────────────
        /// <summary>
        /// Called from CellValueChanged – propagates Scope/Group changes to all
        /// other checked rows when multi-select is active.
        /// </summary>
        public void OnCellValueChanged(ParameterEntry changedParam, string propertyName, object? newValue)
        {
            // The edited row is always included, placed first if it was not checked, so an edit on
            // an unchecked row still applies to that row alone plus any checked rows.
            var checked_ = AllParameters.Where(p => p.IsChecked).ToList();
            if (!checked_.Contains(changedParam)) checked_.Insert(0, changedParam);

            foreach (var p in checked_)
            {
                // Only GroupUnder and IsInstance propagate; any other property name changes
                // nothing here. A non-string value for GroupUnder keeps each row's current group.
                if (propertyName == nameof(ParameterEntry.GroupUnder))
                    p.GroupUnder = newValue as string ?? p.GroupUnder;
                // Scope: accept either a bool (legacy) or a "Instance"/"Type" string from the editable ComboBox.
                else if (propertyName == nameof(ParameterEntry.IsInstance))
                    p.IsInstance = newValue is bool b ? b : (newValue?.ToString() == "Instance");
            }
        }

        private void NavigateToCategories()
        {
            // Prefer the checked rows; fall back to the first parameter.
            var targets = AllParameters.Where(p => p.IsChecked).ToList();
            // The fallback takes the first row of AllParameters, not of the filtered view; with no
            // rows at all, an empty list is still passed on.
            if (targets.Count == 0) targets = AllParameters.Take(1).ToList();
            NavigateToAssignWithSelection?.Invoke(targets);
        }

        private void ApplyChanges()
        {
            // Only dirty rows that already exist in Revit are sent; dirty staged rows are left for
            // the category-assignment path.
            var dirty = AllParameters.Where(p => p.IsDirty && p.IsExisting).ToList();
            if (dirty.Count == 0) return;

            _fireRequest(new DataBuildRequest
            {
                Type = DataBuildRequestType.UpdateParameterBindings,
                ParametersToUpdate = dirty,
                OperationFinished = (ok, msg) =>
                {
                    // The finished callback can arrive off the UI thread, so results are
                    // marshalled with a blocking Invoke unless there is no WPF application or the
                    // caller already has dispatcher access.
                    var dispatcher = System.Windows.Application.Current;
                    if (dispatcher == null || dispatcher.Dispatcher == null || dispatcher.Dispatcher.CheckAccess())
                    {
                        DoApplyResult(dirty, ok, msg);
                    }
                    else
                    {
                        dispatcher.Dispatcher.Invoke(() => DoApplyResult(dirty, ok, msg));
                    }
                }
            });
        }

        /// <summary>
        /// On failure, the feedback shows the message and every dirty flag stays set so the user
        /// can retry. On success, dirty flags are cleared on all existing rows, not only those
        /// sent, and the pending count is reset.
        /// </summary>
        private void DoApplyResult(List<ParameterEntry> dirty, bool ok, string msg)
        {
            ShowFeedback(msg, isError: !ok);
            if (!ok) return;
            foreach (var p in dirty) p.ClearDirty();
            // Also clear dirty flags on all other existing params
            foreach (var p in AllParameters) { if (p.IsExisting) p.ClearDirty(); }
            PendingChanges = 0;
            OnPropertyChanged(nameof(HasPendingChanges));
            OnPropertyChanged(nameof(PendingSummary));
            ParametersView?.Refresh();
        }

        /// <summary>
        /// Discarding means reloading from Revit after confirmation, so edits to existing rows are
        /// lost while staged rows are kept unless a reloaded parameter has the same name.
        /// </summary>
        private void DiscardChanges()
        {
            if (!DataBuildConfirmDialog.Show($"Discard all {PendingChanges} pending change(s)?",
                    "This will reload parameters from Revit.", "Discard",
                    "VELMETIX Tools — Discard Changes", "↩"))
                return;
            LoadFromRevit();
        }

        /// <summary>
        /// Deletes the checked rows. Staged ones leave the grid at once; existing ones go to Revit
        /// in one request, and only those the handler reports back are removed.
        /// </summary>
        public void DeleteSelected()
        {
            var newOnes = AllParameters.Where(p => p.IsChecked && p.IsNew).ToList();
            var existing = AllParameters.Where(p => p.IsChecked && p.IsExisting).ToList();

            // A row that is checked but neither staged nor existing is ignored by both lists, so
            // such a selection alone also gets this message.
            if (newOnes.Count == 0 && existing.Count == 0)
            {
                ShowFeedback("Select parameters to delete.", isError: true);
                return;
            }

            var total   = newOnes.Count + existing.Count;
            // The undo warning is shown only when at least one existing Revit parameter is
            // affected.
            var warning = existing.Count > 0
                ? "Existing parameters will be removed from Revit. This cannot be undone."
                : null;
            if (!DataBuildConfirmDialog.Show(
                    $"Delete {total} selected parameter(s)?",
                    warning,
                    "Delete",
                    "VELMETIX Tools — Delete Parameters",
                    "🗑"))
                return;

            // Remove newly-staged immediately (no Revit call needed)
            foreach (var p in newOnes) AllParameters.Remove(p);

            if (existing.Count > 0)
            {
                // The callback below captures req and reads its ParametersToDelete after the
                // handler has run, so the list left on the request, not the original selection,
                // decides what is removed.
                DataBuildRequest req = null;
                req = new DataBuildRequest
                {
                    Type = DataBuildRequestType.DeleteProjectParameter,
                    ParametersToDelete = existing
                };
                // Kept so refusals can be reported, e.g. 5 requested and 3 confirmed gives
                // "Deleted 3 parameter(s) (2 refused by Revit)."
                var requested = existing.Count;
                // Per-request hook (not the global OperationFinished)
                req.LocalFinishedCallback = (success, msg) =>
                {
                    // InvokeAsync queues the grid update on the UI thread without blocking the
                    // caller of the callback.
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        // Only remove parameters the handler actually confirmed. Attempting
                        // to delete a parameter bound to a category fails at the Revit API
                        // level ("not editable for the project"), so the handler returns the
                        // confirmed subset -- removing everything here would lie about which
                        // parameters were really deleted.
                        var confirmed = req?.ParametersToDelete;
                        var confirmedCount = confirmed?.Count ?? 0;

                        // A reported success that confirms nothing is treated like a failure and
                        // shows the handler's message as an error.
                        if (success && confirmedCount > 0)
                        {
                            foreach (var p in confirmed) AllParameters.Remove(p);
                            UpdateStatusLabel();
                            NotifyStagedChanged();
                            RebuildAllColumnFilters();
                            ParametersView?.Refresh();
                            var refused = confirmedCount < requested
                                ? $" ({requested - confirmedCount} refused by Revit)"
                                : string.Empty;
                            ShowFeedback($"Deleted {confirmedCount} parameter(s){refused}.");
                        }
                        else
                        {
                            ShowFeedback(msg, isError: true);
                        }
                    });
                };
                _fireRequest(req);
            }
            else
            {
                // Only staged rows were selected, so no request is made and the grid is updated
                // directly.
                NotifyStagedChanged();
                ShowFeedback($"Removed {newOnes.Count} staged parameter(s).");
            }
        }

        /// <summary>
        /// Deletes one row. A staged row is only removed from memory after a lighter confirmation;
        /// an existing one is sent to Revit like in DeleteSelected and removed only if the handler
        /// confirms it.
        /// </summary>
        public void DeleteParameter(ParameterEntry param)
        {
            if (param.IsNew)
            {
                if (!DataBuildConfirmDialog.Show(
                        $"Remove staged parameter '{param.Name}'?",
                        null,
                        "Remove",
                        "VELMETIX Tools — Remove Staged",
                        "🗑"))
                    return;
                AllParameters.Remove(param);
                NotifyStagedChanged();
                ShowFeedback($"Removed '{param.Name}'.");
                return;
            }

            if (!DataBuildConfirmDialog.Show(
                    $"Delete '{param.Name}' from Revit?",
                    "This cannot be undone.",
                    "Delete",
                    "VELMETIX Tools — Delete Parameter",
                    "🗑"))
                return;

            DataBuildRequest req = null;
            req = new DataBuildRequest
            {
                Type = DataBuildRequestType.DeleteProjectParameter,
                ParametersToDelete = new List<ParameterEntry> { param }
            };
            // Per-request hook (not the global OperationFinished)
            req.LocalFinishedCallback = (success, msg) =>
            {
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    // Only remove what the handler confirmed -- see DeleteSelected for why.
                    var confirmed = req?.ParametersToDelete;
                    var confirmedCount = confirmed?.Count ?? 0;

                    if (success && confirmedCount > 0)
                    {
                        foreach (var p in confirmed) AllParameters.Remove(p);
                        UpdateStatusLabel();
                        NotifyStagedChanged();
                        RebuildAllColumnFilters();
                        ParametersView?.Refresh();
                        // The name comes from the captured row, not from the confirmed list.
                        ShowFeedback($"Deleted '{param.Name}'.");
                    }
                    else
                    {
                        ShowFeedback(msg, isError: true);
                    }
                });
            };
            _fireRequest(req);
        }

        // ── Duplicate & Rename ────────────────────────────────────────────
        public void DuplicateSelected()
        {
            // Duplicates are built from checked rows in AllParameters, including rows hidden by
            // the current filters.
            var selected = AllParameters.Where(p => p.IsChecked).ToList();
            if (selected.Count == 0) { ShowFeedback("Select parameters to duplicate.", isError: true); return; }

            // Clone each selected param and add as new staged param
            int count = 0;
            foreach (var src in selected)
            {
                // Each copy is marked staged, so it is kept across reloads and sorted with the
                // other staged rows.
                var dup = src.Clone();
                dup.IsNew = true;
                // Single selection: ask for the copy's name; otherwise names are edited inline
                if (selected.Count == 1)
                {
                    var nameWnd = new InputWindow("Duplicate Parameter", "Name for the copy:", dup.Name);
                    new WindowInteropHelper(nameWnd).Owner = RevitWindowOwner.Handle;
                    if (nameWnd.ShowDialog() != true) continue;
                    if (!string.IsNullOrWhiteSpace(nameWnd.InputResult))
                        dup.Name = nameWnd.InputResult.Trim();
                }
                dup.PropertyChanged += OnParameterPropertyChanged;
                AllParameters.Add(dup);
                count++;
            }
            if (count > 0) { NotifyStagedChanged(); ShowFeedback($"Duplicated {count} parameter(s). Edit names inline, then assign categories."); }
        }

        /// <summary>
        /// Single-row version of DuplicateSelected that always prompts; cancel discards the copy,
        /// and a blank answer keeps the cloned name.
        /// </summary>
        public void DuplicateParameter(ParameterEntry param)
        {
            var dup = param.Clone();
            dup.IsNew = true;
            var nameWnd = new InputWindow("Duplicate Parameter", "Name for the copy:", dup.Name);
            new WindowInteropHelper(nameWnd).Owner = RevitWindowOwner.Handle;
            if (nameWnd.ShowDialog() != true) return;
            if (!string.IsNullOrWhiteSpace(nameWnd.InputResult)) dup.Name = nameWnd.InputResult.Trim();
            dup.PropertyChanged += OnParameterPropertyChanged;
            AllParameters.Add(dup);
            NotifyStagedChanged();
            ShowFeedback($"Duplicated as '{dup.Name}'. Assign categories and apply.");
        }

        /// <summary>
        /// Renaming happens in Revit's own dialog, not here: Family Types for family documents and
        /// Project Parameters otherwise. The grid reloads when the host window is next activated.
        /// </summary>
        public void RenameInRevit(ParameterEntry param)
        {
            try
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                if (doc == null) { ShowFeedback("No active Revit document.", isError: true); return; }

                var isFamily = doc.IsFamilyDocument;
                // A null id is handled as a command that this Revit build does not provide.
                var cmdId = RevitCommandId.LookupPostableCommandId(
                    isFamily
                        ? PostableCommand.FamilyTypes
                        : PostableCommand.ProjectParameters);

                if (cmdId == null)
                {
                    ShowFeedback("Revit did not expose the native dialog command on this version.", isError: true);
                    return;
                }

                string? paramName         = param?.Name;
                HashSet<IntPtr>? existing = null;

                // The search box is only used on the Project Parameters dialog;
                // Family Types doesn't carry one. Snapshot/find/post/type only on the
                // project path.
                bool findPostType = !isFamily && !string.IsNullOrWhiteSpace(paramName);
                // The set of open dialogs is taken before posting the command, so the automation
                // can tell which dialog is new and type the name into its search box.
                if (findPostType)
                    existing = RevitDialogSearchAutomation.SnapshotDialogs();

                // Set before PostCommand, because the posted command runs only after this handler
                // returns and the host window may then lose and regain focus.
                _pendingExternalRename = true;
                _uiapp.PostCommand(cmdId);

                if (findPostType)
                    RevitDialogSearchAutomation.TypeIntoNewDialogSearchBox(existing, paramName!, 8000);

                var dialogName = isFamily ? "Family Types" : "Project Parameters";
                var paramHint  = paramName ?? "the parameter";
                ShowFeedback(
                    $"Revit's {dialogName} dialog is opening" +
                    (findPostType ? $" with '{paramHint}' typed into the search box" : "") +
                    " — click the Edit (pencil) button there to rename it. " +
                    "DataBuild refreshes when you return (or click Refresh).");
            }
            catch (Exception ex)
            {
                // Cleared on failure so the next activation does not trigger a pointless reload.
                _pendingExternalRename = false;
                ShowFeedback($"Could not open the Revit dialog: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Called by the host window when it regains activation. If a native dialog was
        /// opened by <see cref="RenameInRevit"/>, reloads the grid from Revit.
        /// </summary>
        public void OnHostWindowActivated()
        {
            // Runs once per posted dialog: the flag is cleared before reloading, so later
            // activations do nothing.
            if (!_pendingExternalRename) return;
            _pendingExternalRename = false;

            LoadFromRevit();
            ShowFeedback("Refreshed from Revit.");
        }

        // ── Add from other docs ───────────────────────────────────────────
        public void AddImportedParameter(ParameterEntry p)
        {
            p.IsNew = true;
            p.PropertyChanged += OnParameterPropertyChanged;
            AllParameters.Add(p);
            NotifyStagedChanged();
        }

        // ── Feedback ──────────────────────────────────────────────────────
        public void ShowFeedback(string message, bool isError = false)
        {
            FeedbackIsError = isError; FeedbackText = message;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) => { FeedbackText = string.Empty; timer.Stop(); };
            timer.Start();
        }

        // ── Filter ────────────────────────────────────────────────────────
        private bool FilterPredicate(object obj)
        {
            if (obj is not ParameterEntry p) return false;
            if (!string.IsNullOrWhiteSpace(SearchText) &&
                p.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) < 0 &&
                p.CategoriesDisplay.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // "All" turns off the drop-down filters; otherwise values must match exactly, ignoring
            // case.
            if (DisciplineFilter != "All" && !string.Equals(p.Discipline, DisciplineFilter, StringComparison.OrdinalIgnoreCase)) return false;
            if (TypeFilter != "All" && !string.Equals(p.ParameterType, TypeFilter, StringComparison.OrdinalIgnoreCase)) return false;
            // Rows that are neither existing nor staged never show while ShowOnlyExisting is true;
            // with it off, every row is listed.
            if (ShowOnlyExisting && !p.IsExisting && !p.IsNew) return false;
            // Column header filters (multi-select checkbox popups)
            if (!PassesColumnFilter(_scopeState,     p.IsInstance ? "Instance" : "Type")) return false;
            if (!PassesColumnFilter(_kindState,      KindLabelOf(p))) return false;
            if (!PassesColumnFilter(_disciplineState, p.Discipline)) return false;
            if (!PassesColumnFilter(_paramTypeState,  p.ParameterType)) return false;
            if (!PassesColumnFilter(_groupUnderState, p.GroupUnder)) return false;
            if (!PassesCategoryFilter(p)) return false;
            return true;
        }

        // Kind label: Staged -> Project -> Shared.
        private static string KindLabelOf(ParameterEntry p)
        {
            if (p.IsNew) return "Staged";
            return p.IsShared ? "Shared" : "Project";
        }

        /// <summary>
        /// Splits the pipe-separated category text, trims each part and drops empties; "Walls |
        /// Doors||" yields "Walls" and "Doors", and blank text yields nothing.
        /// </summary>
        private static IEnumerable<string> SplitCategories(ParameterEntry p)
        {
            if (string.IsNullOrWhiteSpace(p.CategoriesDisplay)) yield break;
            var parts = p.CategoriesDisplay.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                var c = parts[i].Trim();
                if (c.Length > 0)
                    yield return c;
            }
        }

        // ══ Column header filters (multi-select popups) ═══════════════════

        /// <summary>Per-column applied filter state (set of checked values + whether any filter is active).</summary>
        private sealed class ColumnFilterState
        {
            public readonly HashSet<string> Checked = new(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Known   = new(StringComparer.OrdinalIgnoreCase);
            public bool IsActive;
        }

        private readonly ColumnFilterState _scopeState     = new();
        private readonly ColumnFilterState _kindState      = new();
        private readonly ColumnFilterState _disciplineState = new();
        private readonly ColumnFilterState _paramTypeState  = new();
        private readonly ColumnFilterState _groupUnderState = new();
        private readonly ColumnFilterState _categoryState   = new();

        /// <summary>Maps a filter-chip collection to its applied-filter state. Unrelated filter lists return null.</summary>
        private ColumnFilterState? StateFor(ObservableCollection<FilterChip> chips)
        {
            if (chips == ScopeFilters)     return _scopeState;
            if (chips == KindFilters)      return _kindState;
            if (chips == DisciplineFilters) return _disciplineState;
            if (chips == ParamTypeFilters)  return _paramTypeState;
            if (chips == GroupUnderFilters) return _groupUnderState;
            if (chips == CategoryFilters)   return _categoryState;
            return null;
        }

        /// <summary>
        /// Copies the chip ticks into the state. A column filters only when some but not all chips
        /// are ticked: with 3 chips, 0 or 3 ticked means inactive and every row shows, while 2
        /// ticked is active.
        /// </summary>
        private static void RecomputeState(IList<FilterChip> chips, ColumnFilterState state)
        {
            state.Checked.Clear();
            state.Known.Clear();
            int checkedCount = 0;
            int total = chips.Count;
            for (int i = 0; i < total; i++)
            {
                var c = chips[i];
                string v = c.Name ?? string.Empty;
                state.Known.Add(v);
                if (c.IsChecked) { state.Checked.Add(v); checkedCount++; }
            }
            state.IsActive = total > 0 && checkedCount > 0 && checkedCount < total;
        }

        /// <summary>
        /// An inactive column passes everything. Otherwise a value with a chip must be ticked, and
        /// a value with no chip passes; null is compared as an empty string.
        /// </summary>
        private static bool PassesColumnFilter(ColumnFilterState state, string? value)
        {
            if (!state.IsActive) return true;
            string? v = value ?? string.Empty;
            if (!state.Known.Contains(v)) return true; // value without a chip — pass through
            return state.Checked.Contains(v);
        }

        /// <summary>
        /// A row passes if any of its categories is ticked. It fails only if it names at least one
        /// known category and none of them are ticked; rows with no or only unknown categories
        /// pass. E.g. ticked {Walls} passes "Doors | Walls" and rejects "Doors".
        /// </summary>
        private bool PassesCategoryFilter(ParameterEntry p)
        {
            if (!_categoryState.IsActive) return true;
            if (string.IsNullOrWhiteSpace(p.CategoriesDisplay)) return true; // no categories -> not subject to the filter
            var parts = p.CategoriesDisplay.Split('|');
            bool anyKnown = false;
            for (int i = 0; i < parts.Length; i++)
            {
                var c = parts[i].Trim();
                if (c.Length == 0) continue;
                if (_categoryState.Checked.Contains(c)) return true; // any checked category passes the row
                if (_categoryState.Known.Contains(c)) anyKnown = true;
            }
            // A tracked chip but none checked -> excluded. Otherwise pass through.
            return !anyKnown;
        }

        /// <summary>
        /// Rebuilds every column's chip list from the parameter values, preserving prior unchecked state, then recomputes applied filters.
        /// Always runs against <see cref="AllParameters"/> (not the filtered view) so a chip list reflects the full universe, not the post-filter subset.
        /// </summary>
        private void RebuildAllColumnFilters()
        {
            // Blank discipline, type and group values are listed under "Common", "Text" and
            // "General", matching the defaults of new rows.
            RebuildColumnFilter(ScopeFilters, AllParameters.Select(p => p.IsInstance ? "Instance" : "Type"));
            RebuildColumnFilter(KindFilters, AllParameters.Select(KindLabelOf));
            RebuildColumnFilter(DisciplineFilters, AllParameters.Select(p => string.IsNullOrWhiteSpace(p.Discipline) ? "Common" : p.Discipline));
            RebuildColumnFilter(ParamTypeFilters, AllParameters.Select(p => string.IsNullOrWhiteSpace(p.ParameterType) ? "Text" : p.ParameterType));
            RebuildColumnFilter(GroupUnderFilters, AllParameters.Select(p => string.IsNullOrWhiteSpace(p.GroupUnder) ? "General" : p.GroupUnder));
            RebuildColumnFilter(CategoryFilters, AllParameters.SelectMany(SplitCategories));

            // States are recomputed only after every chip list has been rebuilt, since the rebuild
            // replaces the chip objects the states read from.
            RecomputeState(ScopeFilters, _scopeState);
            RecomputeState(KindFilters, _kindState);
            RecomputeState(DisciplineFilters, _disciplineState);
            RecomputeState(ParamTypeFilters, _paramTypeState);
            RecomputeState(GroupUnderFilters, _groupUnderState);
            RecomputeState(CategoryFilters, _categoryState);

            OnPropertyChanged(nameof(HasActiveScopeFilter));
            OnPropertyChanged(nameof(HasActiveKindFilter));
            OnPropertyChanged(nameof(HasActiveDisciplineFilter));
            OnPropertyChanged(nameof(HasActiveParamTypeFilter));
            OnPropertyChanged(nameof(HasActiveGroupUnderFilter));
            OnPropertyChanged(nameof(HasActiveCategoryFilter));
        }

        /// <summary>
        /// Replaces the chip list with one chip per distinct value, counted and sorted ignoring
        /// case. A value unticked before stays unticked; a new value starts ticked, so fresh data
        /// is never hidden by an old filter.
        /// </summary>
        private void RebuildColumnFilter(ObservableCollection<FilterChip> chips, IEnumerable<string> values)
        {
            // Remember previously unchecked values
            var uncheckedBefore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i0 = 0; i0 < chips.Count; i0++)
            {
                if (!chips[i0].IsChecked) uncheckedBefore.Add(chips[i0].Name ?? string.Empty);
            }

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in values)
            {
                if (string.IsNullOrEmpty(v)) continue;
                // A missing key leaves c at zero, so the first occurrence stores 1; values
                // differing only in case share one entry and one count.
                counts.TryGetValue(v, out int c);
                counts[v] = c + 1;
            }

            chips.Clear();
            foreach (var kv in counts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                var chip = new FilterChip
                {
                    Name = kv.Key,
                    Count = kv.Value,
                    IsChecked = !uncheckedBefore.Contains(kv.Key),
                };
                // Each chip reports its own toggle back with the collection it belongs to, which
                // tells OnColumnChipToggled which state to update.
                chip.OnCheckedChanged = () => OnColumnChipToggled(chips);
                chips.Add(chip);
            }
        }

        /// <summary>
        /// Handles one chip change: recompute that column's state, re-raise its HasActive flag,
        /// then refresh the view once.
        /// </summary>
        private void OnColumnChipToggled(ObservableCollection<FilterChip> source)
        {
            var state = StateFor(source);
            if (state != null) RecomputeState(source, state);
            string? propName = null;
            if (source == ScopeFilters) propName = nameof(HasActiveScopeFilter);
            else if (source == KindFilters) propName = nameof(HasActiveKindFilter);
            else if (source == DisciplineFilters) propName = nameof(HasActiveDisciplineFilter);
            else if (source == ParamTypeFilters) propName = nameof(HasActiveParamTypeFilter);
            else if (source == GroupUnderFilters) propName = nameof(HasActiveGroupUnderFilter);
            else if (source == CategoryFilters) propName = nameof(HasActiveCategoryFilter);
            if (propName != null) OnPropertyChanged(propName);
            ParametersView.Refresh();
        }

        public RelayCommand ColumnFilterSelectAllCommand { get; }
        public RelayCommand ColumnFilterClearCommand { get; }

        /// <summary>
        /// Routes both "Select All" and "Clear" buttons through one handler. Suppresses the per-chip notification for the bulk flip so one refresh runs instead of N.
        /// </summary>
        private void SetColumnFilter(string? key, bool isChecked)
        {
            var source = GetColumnFilterChips(key);
            if (source == null) return;
            for (int i = 0; i < source.Count; i++)
            {
                var chip = source[i];
                // Reset in finally so a throwing setter cannot leave a chip permanently silent.
                chip.SuppressCheckedNotify = true;
                try { chip.IsChecked = isChecked; }
                finally { chip.SuppressCheckedNotify = false; }
            }
            OnColumnChipToggled(source);
        }

        /// <summary>
        /// Resolves a column key (from a header button's CommandParameter) to its filter-chip collection;
        /// null for an unknown key.
        /// </summary>
        private ObservableCollection<FilterChip>? GetColumnFilterChips(string? key)
        {
            switch (key)
            {
                case "Scope":      return ScopeFilters;
                case "Kind":       return KindFilters;
                case "Discipline": return DisciplineFilters;
                case "ParamType":  return ParamTypeFilters;
                case "GroupUnder": return GroupUnderFilters;
                case "Categories": return CategoryFilters;
                default:           return null;
            }
        }

        /// <summary>True when the corresponding column has an applied filter.</summary>
        public bool HasActiveScopeFilter      => _scopeState.IsActive;
        public bool HasActiveKindFilter       => _kindState.IsActive;
        public bool HasActiveDisciplineFilter  => _disciplineState.IsActive;
        public bool HasActiveParamTypeFilter   => _paramTypeState.IsActive;
        public bool HasActiveGroupUnderFilter  => _groupUnderState.IsActive;
        public bool HasActiveCategoryFilter    => _categoryState.IsActive;

        /// <summary>
        /// Checks or unchecks only the rows the filtered view currently shows; hidden rows keep
        /// their state. The view is copied to a list before any row is changed.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            if (ParametersView == null) { foreach (var p in AllParameters) p.IsChecked = value; return; }
            foreach (ParameterEntry p in ParametersView.Cast<ParameterEntry>().ToList())
                p.IsChecked = value;
        }

        /// <summary>
        /// Counts drawn from AllParameters, so filters do not affect them; shared is counted only
        /// among rows that exist in Revit, and staged rows are counted separately.
        /// </summary>
        private void UpdateStatusLabel()
        {
            int revit   = AllParameters.Count(p => p.IsExisting);
            int shared  = AllParameters.Count(p => p.IsShared && p.IsExisting);
            int staged  = AllParameters.Count(p => p.IsNew);
            StatusLabel = $"{revit} in Revit  ·  {shared} shared  ·  {staged} staged";
        }

        /// <summary>
        /// ToString returns Display, so controls that show the item as text show the friendly label
        /// while Raw holds the value to store.
        /// </summary>
        public class ParamTypeOption
        {
            public string Raw { get; set; }
            public string Display { get; set; }
            public override string ToString() => Display;
        }
    }
}

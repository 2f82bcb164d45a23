/*
 * Backs a WPF tab for editing a Revit shared parameter file. Rows live in Parameters and are shown
 * through a filtered, sorted ListCollectionView, and group names live in Groups. Load, New and
 * Refresh read a SharedParamFileData through SharedParamFileService and copy it into these
 * collections via RefreshFromData; Save and Save As copy the collections back with
 * CommitToFileData before writing. Edit commands change rows in place and call MarkDirty, which
 * sets the file-level dirty flag and raises the stat counters, while each row keeps its own new
 * and dirty flags. Rows can also come from Excel, another file or the active Revit document,
 * skipping entries already present by GUID and, for Excel and Revit sources, by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using PelveRio.ParaFlow.UI;
using Microsoft.Win32;

namespace PelveRio.DataBuild.UI.ViewModels
{
    /// <summary>
    /// Holds the editing state for one open file at a time; _fileData is null whenever no file is
    /// open, and many command predicates test that to enable themselves.
    /// </summary>
    public class SpLibraryTabViewModel : ViewModelBase
    {
        /// <summary>
        /// Gives the Revit import and pick commands access to the active document and application.
        /// </summary>
        private readonly UIApplication _uiapp;
        private readonly Action<DataBuildRequest>? _fireRequest;
        /// <summary>
        /// The loaded file model, null when no file is open; grid edits change rows in Parameters
        /// and only reach this object when CommitToFileData runs just before a save.
        /// </summary>
        private SharedParamFileData? _fileData;
        private string _filePath = string.Empty;
        /// <summary>
        /// File-level unsaved flag, kept separately from each row's own IsNew and IsDirty flags;
        /// ConfirmUnsaved looks only at this one.
        /// </summary>
        private bool _isDirty;

        // ── Files ──────────────────────────────────────────────
        public string FilePath
        {
            get => _filePath;
            // WindowTitle is raised too because it is computed from FilePath and IsDirty and has
            // no backing field of its own.
            set { Set(ref _filePath, value); OnPropertyChanged(nameof(WindowTitle)); }
        }

        public bool IsDirty
        {
            get => _isDirty;
            set { Set(ref _isDirty, value); OnPropertyChanged(nameof(WindowTitle)); }
        }

        public string WindowTitle
        {
            get
            {
                // Example: a FilePath ending in Shared.txt with IsDirty true gives "SP Library —
                // Shared.txt *"; a blank path shows "No file loaded" instead of a name.
                var fileName = string.IsNullOrWhiteSpace(FilePath) ? "No file loaded" : Path.GetFileName(FilePath);
                return IsDirty ? $"SP Library — {fileName} *" : $"SP Library — {fileName}";
            }
        }

        // ── Parameters ─────────────────────────────────────────
        public ObservableCollection<SharedParamEntry> Parameters { get; } = new();
        /// <summary>
        /// Group names known to the file, including groups with no parameters; GroupFilters is
        /// built from it with an "All" entry in front and the names sorted.
        /// </summary>
        public ObservableCollection<string> Groups { get; } = new();
        /// <summary>
        /// All grid display goes through this view: FilterPredicate decides which rows show, while
        /// hidden rows stay in Parameters and are still saved.
        /// </summary>
        public ListCollectionView ParametersView { get; }

        // Backing options for inline DataType editing (raw value ↔ display text)
        public List<DataTypeOption> DataTypeOptions { get; }

        /// <summary>
        /// Raw data type tokens offered by the inline editor; the constructor turns each into a
        /// DataTypeOption. Rows can still hold other values, since BulkChangeType and the imports
        /// do not check against this list.
        /// </summary>
        public List<string> DataTypes { get; } = new()
        {
            "TEXT", "INTEGER", "NUMBER", "LENGTH", "AREA", "VOLUME", "ANGLE",
            "YESNO", "URL", "MULTILINETEXT", "MATERIAL", "IMAGE", "CURRENCY",
            "MASS_DENSITY", "FORCE", "LINEAR_FORCE", "AREA_FORCE", "MOMENT",
            "LINEAR_MOMENT", "STRESS", "UNIT_WEIGHT", "THERMAL_EXPANSION",
            "LINEAR_VELOCITY", "ACCELERATION", "PIPE_SIZE", "DUCT_SIZE",
            "ELECTRICAL_CURRENT", "ELECTRICAL_POTENTIAL", "ELECTRICAL_FREQUENCY",
            "ELECTRICAL_POWER", "HVAC_PRESSURE", "HVAC_VELOCITY", "SLOPE"
        };

        // ── Filters ────────────────────────────────────────────
        private string _searchText = string.Empty;
        /// <summary>
        /// "All" is the sentinel for no group restriction; FilterPredicate, AddParameter, the group
        /// rename and delete commands and PickFromRevit all test for it.
        /// </summary>
        private string _groupFilter = "All";

        public ObservableCollection<string> GroupFilters { get; } = new();
        /// <summary>
        /// Each chip collection holds one chip per distinct value of a grid column, with a row
        /// count and a checked state; PassesColumnFilter uses them to decide which rows a column
        /// lets through.
        /// </summary>
        public ObservableCollection<FilterChip> DataTypeFilters { get; } = new();
        public ObservableCollection<FilterChip> GroupChipFilters { get; } = new();
        public ObservableCollection<FilterChip> VisibleFilters { get; } = new();
        public ObservableCollection<FilterChip> ModifiableFilters { get; } = new();
        public ObservableCollection<FilterChip> HideEmptyFilters { get; } = new();

        public string SearchText
        {
            get => _searchText;
            // The view is re-filtered only when Set returns true, so assigning the same text again
            // does no work.
            set { if (Set(ref _searchText, value)) ParametersView.Refresh(); }
        }

        public string GroupFilter
        {
            get => _groupFilter;
            set { if (Set(ref _groupFilter, value)) ParametersView.Refresh(); }
        }

        // ── Column-level filter state (driven by header dropdown chips) ──
        public bool HasActiveDataTypeFilter => IsPartiallyChecked(DataTypeFilters);
        /// <summary>
        /// Each flag is computed from its chip set on read and is raised by the chip callbacks,
        /// SetColumnFilter and RebuildAllColumnFilters.
        /// </summary>
        public bool HasActiveGroupChipFilter => IsPartiallyChecked(GroupChipFilters);
        public bool HasActiveVisibleFilter => IsPartiallyChecked(VisibleFilters);
        public bool HasActiveModifiableFilter => IsPartiallyChecked(ModifiableFilters);
        public bool HasActiveHideEmptyFilter => IsPartiallyChecked(HideEmptyFilters);

        // Active when at least one chip is checked AND at least one is unchecked.
        // All-checked / none-checked / empty = no active filter.
        private static bool IsPartiallyChecked(IList<FilterChip> chips)
        {
            // Example: chips TEXT and LENGTH with only TEXT checked give checkedCount 1 of 2, so
            // the result is true; checking both or neither gives false.
            int count = chips.Count;
            if (count == 0) return false;
            int checkedCount = 0;
            for (int i = 0; i < count; i++) if (chips[i].IsChecked) checkedCount++;
            return checkedCount > 0 && checkedCount < count;
        }

        public RelayCommand ColumnFilterSelectAllCommand { get; private set; } = null!;
        public RelayCommand ColumnFilterClearCommand { get; private set; } = null!;

        /// <summary>
        /// Backs the column header's select-all and clear commands; key names the column, and a
        /// null or unknown key returns without changing anything.
        /// </summary>
        private void SetColumnFilter(string? key, bool isChecked)
        {
            var chips = GetColumnFilterChips(key);
            if (chips == null) return;
            for (int i = 0; i < chips.Count; i++)
            {
                var ch = chips[i];
                // Suppressing the per-chip callback avoids one view refresh per chip, leaving a
                // single refresh after the loop; the finally block restores notification even if
                // the setter throws.
                ch.SuppressCheckedNotify = true;
                try { ch.IsChecked = isChecked; } finally { ch.SuppressCheckedNotify = false; }
            }
            // Refresh the named-active flag (since SuppressCheckedNotify bypasses the callback)
            // and re-run the filter predicate.
            switch (key)
            {
                case "DataType": OnPropertyChanged(nameof(HasActiveDataTypeFilter)); break;
                case "Group": OnPropertyChanged(nameof(HasActiveGroupChipFilter)); break;
                case "Visible": OnPropertyChanged(nameof(HasActiveVisibleFilter)); break;
                case "Modifiable": OnPropertyChanged(nameof(HasActiveModifiableFilter)); break;
                case "HideEmpty": OnPropertyChanged(nameof(HasActiveHideEmptyFilter)); break;
            }
            ParametersView?.Refresh();
        }

        /// <summary>
        /// Maps the command parameter string to a chip set; the same five keys appear in
        /// SetColumnFilter's switch and in FilterPredicate's column checks, so they must stay in
        /// step.
        /// </summary>
        private ObservableCollection<FilterChip>? GetColumnFilterChips(string? key)
        {
            switch (key)
            {
                case "DataType": return DataTypeFilters;
                case "Group": return GroupChipFilters;
                case "Visible": return VisibleFilters;
                case "Modifiable": return ModifiableFilters;
                case "HideEmpty": return HideEmptyFilters;
                default: return null;
            }
        }

        /// <summary>
        /// Rebuild all column-filter chip sets from the current full Parameters list.
        /// Preserves checked/unchecked state by value when the option still exists.
        /// </summary>
        private void RebuildAllColumnFilters()
        {
            // Blank data types are counted as TEXT and blank groups as "Default Group", and
            // Visible, UserModifiable and HideWhenNoValue become Yes or No, matching the strings
            // FilterPredicate passes in.
            RebuildColumnFilter(DataTypeFilters,
                Parameters.Select(p => string.IsNullOrWhiteSpace(p.DataType) ? "TEXT" : p.DataType),
                nameof(HasActiveDataTypeFilter));
            RebuildColumnFilter(GroupChipFilters,
                Parameters.Select(p => string.IsNullOrWhiteSpace(p.Group) ? "Default Group" : p.Group),
                nameof(HasActiveGroupChipFilter));
            RebuildColumnFilter(VisibleFilters,
                Parameters.Select(p => p.Visible ? "Yes" : "No"),
                nameof(HasActiveVisibleFilter));
            RebuildColumnFilter(ModifiableFilters,
                Parameters.Select(p => p.UserModifiable ? "Yes" : "No"),
                nameof(HasActiveModifiableFilter));
            RebuildColumnFilter(HideEmptyFilters,
                Parameters.Select(p => p.HideWhenNoValue ? "Yes" : "No"),
                nameof(HasActiveHideEmptyFilter));
            // RebuildColumnFilter does not raise these itself, so all five are raised here once
            // the new chip sets are in place.
            OnPropertyChanged(nameof(HasActiveDataTypeFilter));
            OnPropertyChanged(nameof(HasActiveGroupChipFilter));
            OnPropertyChanged(nameof(HasActiveVisibleFilter));
            OnPropertyChanged(nameof(HasActiveModifiableFilter));
            OnPropertyChanged(nameof(HasActiveHideEmptyFilter));
        }

        private void RebuildColumnFilter(
            ObservableCollection<FilterChip> chips,
            IEnumerable<string> values,
            string hasActiveProp)
        {
            // Capture current unchecked-by-name set so user filter choices survive a rebuild.
            var prevUnchecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are remembered ignoring case, so a chip unchecked as "Text" stays unchecked
            // when the rebuilt value is "TEXT".
            for (int i = 0; i < chips.Count; i++)
                if (!chips[i].IsChecked) prevUnchecked.Add(chips[i].Name ?? string.Empty);

            // Counts each distinct value and drops empty strings. Example: values TEXT, text and
            // LENGTH give TEXT=2, keeping the first-seen casing, and LENGTH=1.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in values)
            {
                if (string.IsNullOrEmpty(v)) continue;
                counts.TryGetValue(v, out int c);
                counts[v] = c + 1;
            }

            // Chips are replaced with fresh instances in name order; each starts checked unless
            // its name was unchecked before the rebuild, so a value seen for the first time is
            // always checked.
            chips.Clear();
            foreach (var kv in counts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                var chip = new FilterChip
                {
                    Name = kv.Key,
                    Count = kv.Value,
                    IsChecked = !prevUnchecked.Contains(kv.Key)
                };
                // When the user toggles this chip, the callback raises the column's HasActive
                // property and re-filters the view; SetColumnFilter bypasses it through
                // SuppressCheckedNotify for bulk changes.
                chip.OnCheckedChanged = () =>
                {
                    OnPropertyChanged(hasActiveProp);
                    ParametersView?.Refresh();
                };
                chips.Add(chip);
            }
        }

        /// <summary>
        /// Only the first chip whose name matches the value, ignoring case, decides the result.
        /// Example: chips Yes (checked) and No (unchecked) make "No" fail and "Yes" pass, and a
        /// value with no chip passes as unknown.
        /// </summary>
        private static bool PassesColumnFilter(IList<FilterChip> chips, string? value)
        {
            int count = chips.Count;
            if (count == 0) return true;
            int checkedCount = 0;
            bool foundInChips = false;
            bool matchedValue = false;
            // Null is compared as an empty string; chips never carry empty names, so a null or
            // empty value always takes the unknown-value path and passes.
            string v = value ?? string.Empty;
            for (int i = 0; i < count; i++)
            {
                var ch = chips[i];
                if (ch.IsChecked) checkedCount++;
                if (!foundInChips && string.Equals(ch.Name, v, StringComparison.OrdinalIgnoreCase))
                {
                    foundInChips = true;
                    if (ch.IsChecked) matchedValue = true;
                }
            }
            // No partial filter -> allow everything
            if (checkedCount == 0 || checkedCount == count) return true;
            // Unknown value (not in chips) -> let it through rather than hide silently
            if (!foundInChips) return true;
            return matchedValue;
        }

        /// <summary>
        /// Starts true, which lets every row through; when false, FilterPredicate keeps only rows
        /// that are new or edited.
        /// </summary>
        private bool _showOnlyExisting = true;
        public bool ShowOnlyExisting
        {
            get => _showOnlyExisting;
            set { if (Set(ref _showOnlyExisting, value)) ParametersView.Refresh(); }
        }

        // ── Batch tools ────────────────────────────────────────
        private string _batchPrefix = string.Empty;
        /// <summary>
        /// Prefix and suffix used by ApplyBatchRename; setting them changes no row until the
        /// command runs.
        /// </summary>
        public string BatchPrefix { get => _batchPrefix; set => Set(ref _batchPrefix, value); }

        private string _batchSuffix = string.Empty;
        public string BatchSuffix { get => _batchSuffix; set => Set(ref _batchSuffix, value); }

        private string _findText = string.Empty;
        /// <summary>
        /// Inputs for ApplyFindReplace; FindText is matched literally and without regard to case,
        /// and ReplaceText is inserted literally.
        /// </summary>
        public string FindText { get => _findText; set => Set(ref _findText, value); }

        private string _replaceText = string.Empty;
        public string ReplaceText { get => _replaceText; set => Set(ref _replaceText, value); }

        // ── Status ─────────────────────────────────────────────
        private string _statusLabel = "Load or create a Shared Parameter file.";
        public string StatusLabel { get => _statusLabel; set => Set(ref _statusLabel, value); }

        // ── Selection ──────────────────────────────────────────
        private SharedParamEntry? _selectedParam;
        /// <summary>
        /// The single current row, used by DuplicateParameter; multi-row selection is tracked
        /// separately in SelectedGridItems, which this class never assigns beyond its initial empty
        /// list.
        /// </summary>
        public SharedParamEntry? SelectedParam
        {
            get => _selectedParam;
            // HasSelection is raised as well because it is computed from SelectedParam and drives
            // the duplicate command's enablement.
            set { Set(ref _selectedParam, value); OnPropertyChanged(nameof(HasSelection)); }
        }
        public bool HasSelection => SelectedParam != null;

        /// <summary>
        /// Whichever parameters the toolbar actions should target: checked rows
        /// take precedence, then the rows currently selected in the grid, otherwise none.
        /// </summary>
        public List<SharedParamEntry> GetWorkingSet()
        {
            // Example: with rows A, B and C, only B checked and A and C selected, the result is
            // [B]. With nothing checked, the result is the SelectedGridItems list object itself,
            // not a copy.
            var checkedItems = Parameters.Where(p => p.IsChecked).ToList();
            if (checkedItems.Count > 0) return checkedItems;
            if (SelectedGridItems != null && SelectedGridItems.Count > 0) return SelectedGridItems;
            return new List<SharedParamEntry>();
        }

        /// <summary>
        /// All items currently selected in the grid.
        /// </summary>
        public List<SharedParamEntry> SelectedGridItems { get; set; } = new();

        // ══════════════════════════════════════════════════════
        // Commands
        // ══════════════════════════════════════════════════════

        public RelayCommand NewFileCommand { get; }
        public RelayCommand LoadFileCommand { get; }
        public RelayCommand SaveFileCommand { get; }
        public RelayCommand SaveAsFileCommand { get; }
        public RelayCommand AddParameterCommand { get; }
        public RelayCommand DuplicateParameterCommand { get; }
        public RelayCommand DeleteParameterCommand { get; }
        public RelayCommand RegenerateGuidCommand { get; }
        public RelayCommand AddGroupCommand { get; }
        public RelayCommand RenameGroupCommand { get; }
        public RelayCommand DeleteGroupCommand { get; }
        public RelayCommand ApplyBatchRenameCommand { get; }
        public RelayCommand ApplyFindReplaceCommand { get; }
        public RelayCommand ExportExcelCommand { get; }
        public RelayCommand ImportExcelCommand { get; }
        public RelayCommand SelectAllCommand { get; }
        public RelayCommand SelectNoneCommand { get; }
        public RelayCommand BulkMoveGroupCommand { get; }
        public RelayCommand BulkChangeTypeCommand { get; }
        public RelayCommand DuplicateCheckCommand { get; }
        public RelayCommand MergeFileCommand { get; }
        public RelayCommand ImportFromRevitCommand { get; }
        public RelayCommand PickFromRevitCommand { get; }
        public RelayCommand RefreshFileCommand { get; }
        public RelayCommand CloseFileCommand { get; }

        // Stats summary (shown in status bar)
        public int StatTotal => Parameters.Count;
        public int StatGroups => Groups.Count;
        public int StatChecked => Parameters.Count(p => p.IsChecked);
        public int StatDirty => Parameters.Count(p => p.IsDirty);

        /// <summary>
        /// The stat properties are computed on read, so the UI sees new values only when this
        /// raises them; callers run it after changing the row count, groups or flags.
        /// </summary>
        public void NotifyStats()
        {
            OnPropertyChanged(nameof(StatTotal));
            OnPropertyChanged(nameof(StatGroups));
            OnPropertyChanged(nameof(StatChecked));
            OnPropertyChanged(nameof(StatDirty));
        }

        // ── Feedback ───────────────────────────────────────────
        private string _feedbackText = string.Empty;
        public string FeedbackText { get => _feedbackText; set { Set(ref _feedbackText, value); OnPropertyChanged(nameof(HasFeedback)); } }
        public bool HasFeedback => !string.IsNullOrEmpty(_feedbackText);

        private bool _feedbackIsError;
        public bool FeedbackIsError { get => _feedbackIsError; set => Set(ref _feedbackIsError, value); }

        /// <summary>
        /// Shows the message for five seconds: each call starts its own DispatcherTimer on the
        /// calling thread's dispatcher, which clears FeedbackText on its first tick and then stops
        /// itself.
        /// </summary>
        public void ShowFeedback(string message, bool isError = false)
        {
            FeedbackIsError = isError;
            FeedbackText = message;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (s, e) => { FeedbackText = string.Empty; timer.Stop(); };
            timer.Start();
        }

        // ══════════════════════════════════════════════════════
        // Constructor
        // ══════════════════════════════════════════════════════

        public SpLibraryTabViewModel(UIApplication uiapp, Action<DataBuildRequest>? fireRequest)
        {
            _uiapp = uiapp;
            _fireRequest = fireRequest;

            // Each option's label comes from a throwaway SharedParamEntry's DataTypeDisplay, so
            // dropdown labels match how a row shows the same raw type.
            DataTypeOptions = DataTypes
                .Select(raw => new DataTypeOption
                {
                    Raw = raw,
                    Display = new SharedParamEntry { DataType = raw }.DataTypeDisplay
                })
                .ToList();

            // The view sorts by Group, then Name, so the grid order follows those fields whatever
            // a row's position in Parameters.
            ParametersView = new ListCollectionView(Parameters);
            ParametersView.Filter = FilterPredicate;
            ParametersView.SortDescriptions.Add(new SortDescription(nameof(SharedParamEntry.Group), ListSortDirection.Ascending));
            ParametersView.SortDescriptions.Add(new SortDescription(nameof(SharedParamEntry.Name), ListSortDirection.Ascending));

            // The command parameter is the column key string; anything that is not a string
            // becomes null and is ignored by SetColumnFilter.
            ColumnFilterSelectAllCommand = new RelayCommand(p => SetColumnFilter(p as string, true));
            ColumnFilterClearCommand = new RelayCommand(p => SetColumnFilter(p as string, false));

            NewFileCommand = new RelayCommand(NewFile);
            LoadFileCommand = new RelayCommand(LoadFile);
            // Commands gated on _fileData stay disabled until a file is created or loaded, and
            // again after CloseFile.
            SaveFileCommand = new RelayCommand(SaveFile, () => _fileData != null);
            SaveAsFileCommand = new RelayCommand(SaveAsFile, () => _fileData != null);
            AddParameterCommand = new RelayCommand(AddParameter, () => _fileData != null);
            DuplicateParameterCommand = new RelayCommand(DuplicateParameter, () => HasSelection);
            // Enabled only while some row is checked, so when invoked through this command,
            // GetWorkingSet in the handlers of the regenerate and bulk commands resolves to the
            // checked rows.
            DeleteParameterCommand = new RelayCommand(DeleteParameter, () => Parameters.Any(p => p.IsChecked));
            RegenerateGuidCommand = new RelayCommand(RegenerateGuid, () => Parameters.Any(p => p.IsChecked));
            AddGroupCommand = new RelayCommand(AddGroup, () => _fileData != null);
            // Renaming and deleting need a specific group chosen in the dropdown; "All" disables
            // both.
            RenameGroupCommand = new RelayCommand(RenameGroup, () => GroupFilter != "All");
            DeleteGroupCommand = new RelayCommand(DeleteGroup, () => GroupFilter != "All");
            ApplyBatchRenameCommand = new RelayCommand(ApplyBatchRename);
            ApplyFindReplaceCommand = new RelayCommand(ApplyFindReplace);
            ExportExcelCommand = new RelayCommand(ExportExcel, () => Parameters.Count > 0);
            ImportExcelCommand = new RelayCommand(ImportExcel);
            SelectAllCommand = new RelayCommand(() => SetAllChecked(true));
            SelectNoneCommand = new RelayCommand(() => SetAllChecked(false));
            BulkMoveGroupCommand = new RelayCommand(BulkMoveGroup, () => Parameters.Any(p => p.IsChecked));
            BulkChangeTypeCommand = new RelayCommand(BulkChangeType, () => Parameters.Any(p => p.IsChecked));
            DuplicateCheckCommand = new RelayCommand(DuplicateCheck, () => Parameters.Count > 0);
            MergeFileCommand = new RelayCommand(MergeFile, () => _fileData != null);
            ImportFromRevitCommand = new RelayCommand(ImportFromRevit);
            PickFromRevitCommand = new RelayCommand(PickFromRevit, () => _fileData != null);
            RefreshFileCommand = new RelayCommand(RefreshFile, () => !string.IsNullOrWhiteSpace(FilePath));
            CloseFileCommand = new RelayCommand(CloseFile, () => _fileData != null);
        }

        // ══════════════════════════════════════════════════════
        // File commands
        // ══════════════════════════════════════════════════════

        private void CloseFile()
        {
            // Confirmation is asked when the file flag or any row's new or edited flag is set;
            // declining leaves everything as it was.
            if (_fileData == null) return;
            if ((IsDirty || Parameters.Any(p => p.IsNew || p.IsDirty))
                && !DataBuildConfirmDialog.Show(
                    "Close the file without saving?",
                    "Any unsaved edits and staged parameters will be discarded.",
                    confirmLabel: "Close", title: "VELMETIX Tools — Close File", titleIconText: "✕"))
                return;

            // Resets every collection and filter to its startup state; GroupFilters keeps just
            // "All" so the dropdown is never empty.
            _fileData = null;
            FilePath = string.Empty;
            Parameters.Clear();
            Groups.Clear();
            GroupFilters.Clear();
            GroupFilters.Add("All");
            GroupFilter = "All";
            SearchText = string.Empty;
            ShowOnlyExisting = true;
            SelectedParam = null;
            IsDirty = false;
            NotifyStats();
            StatusLabel = "No file loaded.";
        }

        private void RefreshFile()
        {
            // Reloads the current path from disk and rebuilds all rows from it, replacing
            // in-memory edits; if Load throws, _fileData is not reassigned and only an error
            // message appears.
            if (string.IsNullOrWhiteSpace(FilePath)) return;
            try
            {
                _fileData = SharedParamFileService.Load(FilePath);
                RefreshFromData();
                IsDirty = false;
                ShowFeedback($"Refreshed — {Parameters.Count} parameters loaded.");
            }
            catch (Exception ex)
            {
                ShowFeedback($"Refresh failed: {ex.Message}", isError: true);
            }
        }

        private void NewFile()
        {
            // The new file is written to disk before it is adopted, so a write failure leaves the
            // currently open data and path unchanged.
            if (!ConfirmUnsaved()) return;
            var dlg = new SaveFileDialog { Title = "Create New Shared Parameter File", Filter = "Shared Parameter File|*.txt", FileName = "SharedParameters.txt" };
            if (dlg.ShowDialog() != true) return;

            var newData = SharedParamFileService.CreateNew();
            newData.FilePath = dlg.FileName;
            try
            {
                SharedParamFileService.Save(newData, dlg.FileName);
            }
            catch (Exception ex)
            {
                StatusLabel = $"Failed to create file: {ex.Message}";
                return;
            }
            _fileData = newData;
            FilePath = dlg.FileName;
            RefreshFromData();
            IsDirty = false;
            StatusLabel = "New shared parameter file created.";
        }

        private void LoadFile()
        {
            if (!ConfirmUnsaved()) return;
            var dlg = new OpenFileDialog { Title = "Open Shared Parameter File", Filter = "Shared Parameter File|*.txt|All Files|*.*" };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // _fileData and FilePath change only after Load returns, so a failed load keeps
                // the previously open file in place.
                _fileData = SharedParamFileService.Load(dlg.FileName);
                FilePath = dlg.FileName;
                RefreshFromData();
                IsDirty = false;
                StatusLabel = $"Loaded {Parameters.Count} parameters · {Groups.Count} groups.";
            }
            catch (Exception ex)
            {
                StatusLabel = $"Failed to load: {ex.Message}";
            }
        }

        private void SaveFile()
        {
            if (_fileData == null) return;
            // A blank FilePath falls back to a save dialog; cancelling it ends the save with
            // nothing written.
            var target = string.IsNullOrWhiteSpace(FilePath) ? PromptSavePath() : FilePath;
            if (string.IsNullOrWhiteSpace(target)) return;

            // New rows are counted once even if also dirty, and edits count only existing rows.
            // Example: 2 new and 3 edited rows give "2 new parameter(s) and 3 edit(s) will be
            // written to disk."
            int newCount = Parameters.Count(p => p.IsNew);
            int editedCount = Parameters.Count(p => p.IsDirty && !p.IsNew);
            string detail = newCount > 0 && editedCount > 0
                ? $"{newCount} new parameter(s) and {editedCount} edit(s) will be written to disk."
                : newCount > 0
                    ? $"{newCount} new parameter(s) will be written to disk."
                    : editedCount > 0
                        ? $"{editedCount} edit(s) will be written to disk."
                        : "No changes detected. Save anyway?";
            if (!DataBuildConfirmDialog.Show(
                $"Save changes to {Path.GetFileName(target)}?",
                detail,
                confirmLabel: "Save",
                title: "VELMETIX Tools — Save File",
                titleIconText: "💾"))
                return;

            try
            {
                // The rows and groups must be copied into _fileData first because the service
                // writes _fileData, not the observable collections.
                CommitToFileData();
                SharedParamFileService.Save(_fileData, target);
                FilePath = target;
                IsDirty = false;
                // After a successful write every row's ClearDirty runs and the view is
                // re-filtered, since the ShowOnlyExisting filter and the stat counters read those
                // row flags.
                foreach (var p in Parameters) p.ClearDirty();
                ParametersView.Refresh();
                NotifyStats();
                StatusLabel = $"Saved — {Parameters.Count} parameter(s) to {Path.GetFileName(target)}.";
            }
            catch (Exception ex)
            {
                ShowFeedback($"Save failed: {ex.Message}", isError: true);
                StatusLabel = "Save failed — changes still in memory.";
            }
        }

        private void SaveAsFile()
        {
            // Always asks for a path and shows no confirmation, unlike SaveFile; the chosen path
            // becomes the current FilePath on success.
            var target = PromptSavePath();
            if (string.IsNullOrWhiteSpace(target)) return;

            try
            {
                CommitToFileData();
                SharedParamFileService.Save(_fileData, target);
                FilePath = target;
                IsDirty = false;
                foreach (var p in Parameters) p.ClearDirty();
                ParametersView.Refresh();
                NotifyStats();
                StatusLabel = $"Saved as {Path.GetFileName(target)}.";
            }
            catch (Exception ex)
            {
                ShowFeedback($"Save As failed: {ex.Message}", isError: true);
                StatusLabel = "Save failed — changes still in memory.";
            }
        }

        private void AddParameter()
        {
            // The group is the one chosen in the dropdown, else the first entry of Groups, else
            // "Default Group". Example: dropdown on All with Groups [Doors, Walls] gives Doors.
            var group = GroupFilter != "All" ? GroupFilter : (Groups.Count > 0 ? Groups[0] : "Default Group");
            var newParam = new SharedParamEntry
            {
                Name = "New Parameter",
                DataType = "TEXT",
                Group = group,
                Visible = true,
                UserModifiable = true
            };
            // Marking the row new keeps it visible when ShowOnlyExisting is false and counts it as
            // new in SaveFile's summary.
            newParam.IsNew = true;
            Parameters.Insert(0, newParam);
            SelectedParam = newParam;
            MarkDirty();
            StatusLabel = "New parameter added. Edit inline.";
        }

        private void DuplicateParameter()
        {
            if (SelectedParam == null) return;
            // The copy gets " (Copy)" appended to its name and is marked new; every other field is
            // whatever Clone carries over.
            var copy = SelectedParam.Clone();
            copy.Name = SelectedParam.Name + " (Copy)";
            copy.IsNew = true;
            Parameters.Insert(0, copy);
            SelectedParam = copy;
            MarkDirty();
        }

        private void DeleteParameter()
        {
            // Acts on checked rows only, never on grid selection; rows leave Parameters now and
            // leave the file at the next save, when CommitToFileData replaces the file's list.
            var targets = Parameters.Where(p => p.IsChecked).ToList();
            if (targets.Count == 0) return;
            if (!DataBuildConfirmDialog.Show(
                $"Delete {targets.Count} parameter(s) from the file?",
                "This does not affect parameters already bound in Revit projects.",
                confirmLabel: "Delete",
                title: "VELMETIX Tools — Delete Parameters",
                titleIconText: "🗑"))
                return;
            foreach (var t in targets) Parameters.Remove(t);
            ParametersView.Refresh();
            NotifyStats();
            MarkDirty();
            StatusLabel = $"Deleted {targets.Count} parameter(s).";
        }

        private void RegenerateGuid()
        {
            var targets = GetWorkingSet();
            if (targets.Count == 0)
            {
                ShowFeedback("Select or check parameters first.", isError: true);
                return;
            }
            if (!DataBuildConfirmDialog.Show(
                $"Regenerate GUID for {targets.Count} parameter(s)?",
                "Existing Revit projects using these parameters will lose the GUID link.",
                confirmLabel: "Regenerate",
                title: "VELMETIX Tools — Regenerate GUID",
                titleIconText: "⚠"))
                return;
            // Each target gets a fresh random GUID, which is why the confirmation warns that Revit
            // projects bound to the old GUIDs lose the link.
            foreach (var p in targets) p.Guid = Guid.NewGuid();
            MarkDirty();
            StatusLabel = $"Regenerated GUID for {targets.Count} parameter(s).";
        }

        private void AddGroup()
        {
            // The dialog's owner is set to the Revit main window handle so it opens as a child of
            // that window.
            var dialog = new InputWindow("Add Group", "Enter new group name:", "");
            var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
            helper.Owner = RevitWindowOwner.Handle;
            if (dialog.ShowDialog() != true) return;
            var name = dialog.InputResult?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            // A name already in Groups, by exact comparison, is not added again, but the dropdown
            // still switches to it.
            if (!Groups.Contains(name))
            {
                Groups.Add(name);
                RefreshGroupFilter();
                MarkDirty();
            }
            // Selecting the group in the dropdown also filters the grid to it through
            // GroupFilter's setter.
            GroupFilter = name;
        }

        private void RenameGroup()
        {
            if (GroupFilter == "All") return;
            var oldName = GroupFilter;
            var dialog = new InputWindow("Rename Group", "New name:", oldName);
            var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
            helper.Owner = RevitWindowOwner.Handle;
            if (dialog.ShowDialog() != true) return;
            var newName = dialog.InputResult?.Trim();
            // A blank or unchanged name cancels. Rows move by exact group-name match, and the
            // entry in Groups is replaced in place so its position is kept.
            if (string.IsNullOrWhiteSpace(newName) || newName == oldName) return;
            foreach (var p in Parameters.Where(p => p.Group == oldName))
                p.Group = newName;
            var idx = Groups.IndexOf(oldName);
            if (idx >= 0) Groups[idx] = newName;
            // The old name is gone from Groups, so RefreshGroupFilter falls back to All before
            // GroupFilter is then set to the new name.
            RefreshGroupFilter();
            GroupFilter = newName;
            MarkDirty();
        }

        private void DeleteGroup()
        {
            if (GroupFilter == "All") return;
            var groupName = GroupFilter;
            // The count is taken before confirming so the dialog can say how many rows will move.
            var count = Parameters.Count(p => p.Group == groupName);
            if (!DataBuildConfirmDialog.Show(
                $"Delete group '{groupName}'?",
                $"{count} parameter(s) will be moved to 'Default Group'.",
                confirmLabel: "Delete",
                title: "VELMETIX Tools — Delete Group",
                titleIconText: "🗑"))
                return;
            // Rows move to "Default Group" rather than being removed; the group leaves Groups and
            // the dropdown returns to All.
            foreach (var p in Parameters.Where(p => p.Group == groupName))
                p.Group = "Default Group";
            Groups.Remove(groupName);
            RefreshGroupFilter();
            GroupFilter = "All";
            MarkDirty();
        }

        private void ApplyBatchRename()
        {
            var targets = GetWorkingSet();
            if (targets.Count == 0)
            {
                ShowFeedback("Select or check parameters first.", isError: true);
                return;
            }
            // Either field alone is enough. Example: prefix "EX_" and suffix "_v2" turn "Width"
            // into "EX_Width_v2"; running it again adds them again.
            if (string.IsNullOrEmpty(BatchPrefix) && string.IsNullOrEmpty(BatchSuffix))
            {
                StatusLabel = "Enter a prefix or suffix.";
                return;
            }
            foreach (var p in targets)
            {
                p.Name = BatchPrefix + p.Name + BatchSuffix;
            }
            MarkDirty();
            StatusLabel = $"Renamed {targets.Count} parameter(s).";
        }

        private void ApplyFindReplace()
        {
            // An empty search term is rejected before any row changes.
            if (string.IsNullOrEmpty(FindText))
            {
                ShowFeedback("Enter a search term.", isError: true);
                return;
            }
            var targets = GetWorkingSet();
            // Unlike the other batch tools, an empty working set means every row here rather than
            // an error.
            if (targets.Count == 0) targets = Parameters.ToList();
            int count = 0;
            foreach (var p in targets)
            {
                if (p.Name.IndexOf(FindText, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Regex.Escape makes the search literal and doubling "$" keeps the replacement
                    // literal, while IgnoreCase matches any casing. Example: find "len", replace
                    // "$W" on "Length" gives "$Wgth".
                    p.Name = System.Text.RegularExpressions.Regex.Replace(p.Name, System.Text.RegularExpressions.Regex.Escape(FindText), (ReplaceText ?? string.Empty).Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    count++;
                }
            }
            MarkDirty();
            StatusLabel = $"Find & Replace: updated {count} parameter name(s).";
        }

        private void ExportExcel()
        {
            // Exports checked rows, or every row when none are checked; grid selection is not used
            // here.
            var targets = Parameters.Where(p => p.IsChecked).ToList();
            if (targets.Count == 0)
            {
                targets = Parameters.ToList(); // export all if none checked
            }
            var dlg = new SaveFileDialog { Filter = "Excel Workbook|*.xlsx", FileName = "SharedParameters_Export.xlsx" };
            if (dlg.ShowDialog() != true) return;

            try
            {
                DataBuildExcelService.ExportSharedParams(targets, dlg.FileName);
                StatusLabel = $"Exported {targets.Count} parameter(s).";
                if (DataBuildConfirmDialog.Show(
                    "Export complete.",
                    "Open the exported file now?",
                    confirmLabel: "Open",
                    title: "VELMETIX Tools — DataBuild",
                    titleIconText: "📄"))
                {
                    // UseShellExecute hands the workbook path to the shell, which opens it with
                    // whatever program is associated with the file type.
                    Process.Start(new ProcessStartInfo { FileName = dlg.FileName, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                StatusLabel = $"Export failed: {ex.Message}";
            }
        }

        private void ImportExcel()
        {
            var dlg = new OpenFileDialog { Filter = "Excel Workbook|*.xlsx;*.xlsm" };
            if (dlg.ShowDialog() != true) return;

            try
            {
                var result = DataBuildExcelService.ImportSharedParams(dlg.FileName);
                int added = 0;
                var newOnes = new List<SharedParamEntry>();
                foreach (var sp in result.SharedParams)
                {
                    // An imported row is skipped when its GUID, or its name ignoring case, matches
                    // a row already in Parameters; new group names are added as rows are accepted.
                    bool exists = Parameters.Any(p => p.Guid == sp.Guid || p.Name.Equals(sp.Name, StringComparison.OrdinalIgnoreCase));
                    if (!exists)
                    {
                        sp.IsNew = true;
                        newOnes.Add(sp);
                        if (!Groups.Contains(sp.Group))
                            Groups.Add(sp.Group);
                        added++;
                    }
                }

                // Inserting in reverse at index 0 leaves the accepted rows at the front of
                // Parameters in file order: for A, B, C the inserts are C, B, A, giving A, B, C.
                for (int i = newOnes.Count - 1; i >= 0; i--)
                    Parameters.Insert(0, newOnes[i]);
                RefreshGroupFilter();
                MarkDirty();
                StatusLabel = $"Imported {added} parameter(s) from Excel." + (result.HasErrors ? $" ({result.Errors.Count} warnings)" : "");

                // Rows whose GUID equals Guid.Empty are offered new GUIDs; the rows are already in
                // Parameters whatever the user answers.
                var missing = newOnes.Where(p => p.Guid == Guid.Empty).ToList();
                if (missing.Count > 0)
                {
                    PromptGenerateMissingGuids(missing);
                }
            }
            catch (Exception ex)
            {
                StatusLabel = $"Import failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Declining leaves the rows as they are; accepting only changes their GUIDs, and they stay
        /// staged until the next save.
        /// </summary>
        private void PromptGenerateMissingGuids(List<SharedParamEntry> missing)
        {
            if (!DataBuildConfirmDialog.Show(
                $"{missing.Count} imported parameter(s) have no GUID.",
                "Generate GUIDs for them now? They'll stay staged until you save the file.",
                confirmLabel: "Generate",
                title: "VELMETIX Tools — Missing GUIDs",
                titleIconText: "⚙"))
                return;
            foreach (var sp in missing)
                sp.Guid = Guid.NewGuid();
        }

        // ══════════════════════════════════════════════════════
        // Filter & data helpers
        // ══════════════════════════════════════════════════════

        private bool FilterPredicate(object obj)
        {
            // Anything that is not a SharedParamEntry is hidden.
            if (obj is not SharedParamEntry p) return false;

            // When ShowOnlyExisting is false, a row that is neither new nor edited is hidden, so
            // only staged changes remain visible.
            if (!_showOnlyExisting && !p.IsNew && !p.IsDirty)
                return false;

            // Search matches Name, the raw DataType or the displayed GUID as a case-insensitive
            // substring; any one match keeps the row.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                if (p.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) < 0
                    && p.DataType.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) < 0
                    && p.GuidDisplay.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }

            // The group dropdown comparison is exact and case-sensitive.
            if (GroupFilter != "All" && p.Group != GroupFilter)
                return false;

            // Column-header dropdown filters (per column). Each chip set was built from
            // the FULL parameter list, so partial filters here cannot wrongly exclude a
            // value that's actually present just because a hidden row matches.
            if (!PassesColumnFilter(DataTypeFilters, p.DataType)) return false;
            if (!PassesColumnFilter(GroupChipFilters, p.Group)) return false;
            // Flags are mapped to the same Yes or No strings the chip sets were built from, while
            // DataType and Group are passed raw, so a blank value finds no chip and passes as
            // unknown.
            if (!PassesColumnFilter(VisibleFilters, p.Visible ? "Yes" : "No")) return false;
            if (!PassesColumnFilter(ModifiableFilters, p.UserModifiable ? "Yes" : "No")) return false;
            if (!PassesColumnFilter(HideEmptyFilters, p.HideWhenNoValue ? "Yes" : "No")) return false;

            return true;
        }

        /// <summary>
        /// Rows are the file's own SharedParamEntry objects, sorted by group then name, with
        /// ClearDirty run on each, so grid edits change those objects directly and loaded rows
        /// start clean.
        /// </summary>
        private void RefreshFromData()
        {
            if (_fileData == null) return;
            Parameters.Clear();
            foreach (var p in _fileData.Parameters.OrderBy(p => p.Group).ThenBy(p => p.Name))
            {
                Parameters.Add(p);
                p.ClearDirty();
            }

            Groups.Clear();
            foreach (var g in _fileData.Groups.OrderBy(g => g))
                Groups.Add(g);

            // Groups used by rows but not listed by the file are appended after the sorted file
            // groups, so every row's group appears in the dropdown.
            foreach (var g in Parameters.Select(p => p.Group).Distinct())
            {
                if (!Groups.Contains(g))
                    Groups.Add(g);
            }

            RefreshGroupFilter();
            // The chip sets are rebuilt only here, so they reflect the rows as loaded; values
            // introduced later by edits or imports have no chip and pass that column's filter as
            // unknown.
            RebuildAllColumnFilters();
            NotifyStats();
        }

        /// <summary>
        /// Rebuilds the dropdown as All followed by the sorted Groups, keeping the current choice
        /// when it still exists and otherwise falling back to All, which re-filters the view.
        /// </summary>
        private void RefreshGroupFilter()
        {
            var current = GroupFilter;
            GroupFilters.Clear();
            GroupFilters.Add("All");
            foreach (var g in Groups.OrderBy(g => g))
                GroupFilters.Add(g);
            GroupFilter = GroupFilters.Contains(current) ? current : "All";
        }

        private void CommitToFileData()
        {
            // The Parameters observable collection already holds the user's edits.
            // Copy it back to _fileData so the service writes the right things.
            if (_fileData == null) return;
            // The file's lists are replaced wholesale, so deleted rows and groups disappear and
            // the written row order follows Parameters.
            _fileData.Parameters.Clear();
            _fileData.Parameters.AddRange(Parameters);
            _fileData.Groups.Clear();
            _fileData.Groups.AddRange(Groups);
        }

        /// <summary>
        /// Every edit path calls this; it marks the file unsaved and raises the stat counters but
        /// leaves per-row flags alone.
        /// </summary>
        private void MarkDirty()
        {
            IsDirty = true;
            NotifyStats();
        }

        /// <summary>
        /// Returns true when the file flag is clear or the user agrees to discard; row flags are
        /// not consulted here.
        /// </summary>
        private bool ConfirmUnsaved()
        {
            if (!IsDirty) return true;
            return DataBuildConfirmDialog.Show(
                "You have unsaved changes.",
                "Discard them and continue?",
                confirmLabel: "Discard",
                title: "VELMETIX Tools — Unsaved Changes",
                titleIconText: "⚠");
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled; callers treat a blank
        /// result as a cancel.
        /// </summary>
        private string? PromptSavePath()
        {
            var dlg = new SaveFileDialog { Filter = "Shared Parameter File|*.txt", FileName = Path.GetFileName(FilePath) ?? "SharedParameters.txt" };
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        // ══════════════════════════════════════════════════════
        // Bulk edit & utility commands
        // ══════════════════════════════════════════════════════

        private void BulkMoveGroup()
        {
            // The prompt starts with the first group name; a new name is added to Groups and the
            // dropdown before the rows move.
            var targets = GetWorkingSet();
            if (targets.Count == 0)
            {
                ShowFeedback("Select or check parameters first.", isError: true);
                return;
            }
            var dialog = new InputWindow("Move to Group", "Target group name:", Groups.Count > 0 ? Groups[0] : "Default Group");
            var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
            helper.Owner = RevitWindowOwner.Handle;
            if (dialog.ShowDialog() != true) return;
            var name = dialog.InputResult?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return;

            if (!Groups.Contains(name))
            {
                Groups.Add(name);
                RefreshGroupFilter();
            }
            foreach (var p in targets) p.Group = name;
            MarkDirty();
            ShowFeedback($"Moved {targets.Count} parameter(s) to '{name}'.");
        }

        private void BulkChangeType()
        {
            var targets = GetWorkingSet();
            if (targets.Count == 0)
            {
                ShowFeedback("Select or check parameters first.", isError: true);
                return;
            }
            var dialog = new InputWindow("Change Data Type",
                "New data type (TEXT, INTEGER, NUMBER, LENGTH, AREA, VOLUME, ANGLE, YESNO, URL):", "TEXT");
            var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
            helper.Owner = RevitWindowOwner.Handle;
            if (dialog.ShowDialog() != true) return;
            // Input is trimmed and upper-cased, so "length" becomes "LENGTH"; any non-blank text
            // is accepted as the new type.
            var typeName = dialog.InputResult?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(typeName)) return;

            foreach (var p in targets) p.DataType = typeName;
            MarkDirty();
            ShowFeedback($"Changed data type of {targets.Count} parameter(s) to '{typeName}'.");
        }

        /// <summary>
        /// Names are grouped ignoring case and GUIDs by exact value. Example: rows Width, width and
        /// Depth with distinct GUIDs give one name group, so two rows end up checked.
        /// </summary>
        private void DuplicateCheck()
        {
            var dupeNames = Parameters.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                                      .Where(g => g.Count() > 1)
                                      .ToList();
            var dupeGuids = Parameters.GroupBy(p => p.Guid)
                                      .Where(g => g.Count() > 1)
                                      .ToList();

            if (dupeNames.Count == 0 && dupeGuids.Count == 0)
            {
                ShowFeedback("No duplicates found — all parameters are unique.", isError: false);
                return;
            }

            // Duplicate check has no per-row destination, so it deliberately selects
            // the duplicate rows rather than acting on a single highlighted row.
            foreach (var p in Parameters) p.IsChecked = false;
            foreach (var d in dupeNames)
                foreach (var p in d) p.IsChecked = true;
            foreach (var d in dupeGuids)
                foreach (var p in d) p.IsChecked = true;

            // Counted after checking, so a row that is a duplicate by both name and GUID is
            // counted once.
            int count = Parameters.Count(p => p.IsChecked);
            var parts = "";
            if (dupeNames.Count > 0) parts += $"{dupeNames.Count} duplicate name(s). ";
            if (dupeGuids.Count > 0) parts += $"{dupeGuids.Count} duplicate GUID(s). ";
            // Example: one duplicate name group of two rows gives "1 duplicate name(s). 2
            // parameter(s) selected."
            ShowFeedback($"{parts}{count} parameter(s) selected.", isError: true);
            NotifyStats();
        }

        /// <summary>
        /// Rows from the other file are appended when their GUID is not already present; names are
        /// not compared here, unlike the Excel and Revit imports.
        /// </summary>
        private void MergeFile()
        {
            if (_fileData == null)
            {
                ShowFeedback("Open or create a file first.", isError: true);
                return;
            }
            var dlg = new OpenFileDialog
            {
                Title = "Merge Shared Parameter File",
                Filter = "Shared Parameter File|*.txt|All Files|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var other = SharedParamFileService.Load(dlg.FileName);
                int added = 0, skipped = 0;
                foreach (var sp in other.Parameters)
                {
                    if (Parameters.Any(p => p.Guid == sp.Guid))
                    {
                        skipped++;
                        continue;
                    }
                    // Merged rows get ClearDirty and are not set as new by this code, unlike
                    // picked rows; MarkDirty still flags the file as unsaved.
                    sp.ClearDirty();
                    Parameters.Add(sp);
                    if (!Groups.Contains(sp.Group))
                        Groups.Add(sp.Group);
                    added++;
                }
                RefreshGroupFilter();
                MarkDirty();
                ShowFeedback($"Merged {added} parameter(s)" + (skipped > 0 ? $" ({skipped} already present)" : "") + $" from {Path.GetFileName(dlg.FileName)}.");
            }
            catch (Exception ex)
            {
                ShowFeedback($"Merge failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Reads every project parameter of the active document and keeps only shared ones that
        /// have a GUID; the rest are counted as skipped.
        /// </summary>
        private void ImportFromRevit()
        {
            if (_fileData == null)
            {
                ShowFeedback("Open or create a file first.", isError: true);
                return;
            }
            try
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    ShowFeedback("No active Revit document.", isError: true);
                    return;
                }
                var projectParams = PelveRio.DataBuild.Core.ProjectParamService.GetAllProjectParameters(doc);
                int added = 0, skipped = 0;
                foreach (var rp in projectParams)
                {
                    if (!rp.IsShared || !rp.Guid.HasValue)
                    {
                        skipped++;
                        continue;
                    }
                    // A parameter already present by GUID, or by a non-empty name ignoring case,
                    // is skipped.
                    bool exists = Parameters.Any(p => p.Guid == rp.Guid.Value || (!string.IsNullOrEmpty(p.Name) && !string.IsNullOrEmpty(rp.Name) && p.Name.Equals(rp.Name, StringComparison.OrdinalIgnoreCase)));
                    if (exists) { skipped++; continue; }

                    // New rows go to "Imported from Revit", are appended at the end of Parameters
                    // and get ClearDirty; this command does not set IsNew.
                    var sp = new SharedParamEntry
                    {
                        Guid = rp.Guid.Value,
                        Name = rp.Name,
                        DataType = PelveRio.DataBuild.Core.ProjectParamService.MapParamTypeToSPDataType(rp.ParameterType),
                        Group = "Imported from Revit",
                        Visible = rp.Visible,
                        UserModifiable = rp.UserModifiable,
                        Description = rp.Description
                    };
                    sp.ClearDirty();
                    Parameters.Add(sp);
                    added++;
                }

                // The group is added, and the file marked dirty, only when at least one row was
                // actually imported.
                if (!Groups.Contains("Imported from Revit") && added > 0)
                    Groups.Add("Imported from Revit");
                RefreshGroupFilter();
                if (added > 0) MarkDirty();
                ShowFeedback($"Imported {added} shared parameter(s) from Revit" + (skipped > 0 ? $" ({skipped} skipped)" : "") + ".");
            }
            catch (Exception ex)
            {
                ShowFeedback($"Import from Revit failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// The user picks parameters in a dialog filled from the current Revit application; picked
        /// rows are staged as new at the front of Parameters.
        /// </summary>
        private void PickFromRevit()
        {
            if (_fileData == null)
            {
                ShowFeedback("Open or create a file first.", isError: true);
                return;
            }
            var doc = _uiapp?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                ShowFeedback("No active Revit document.", isError: true);
                return;
            }

            try
            {
                var picker = new RevitParamPickerWindow();
                var helper = new System.Windows.Interop.WindowInteropHelper(picker);
                helper.Owner = RevitWindowOwner.Handle;
                picker.LoadFromRevit(_uiapp);
                if (picker.ShowDialog() != true) return;

                // Picked rows go to the group chosen in the dropdown, or to "Imported from Revit"
                // when the dropdown is on All.
                var destGroup = GroupFilter != "All" && !string.IsNullOrWhiteSpace(GroupFilter)
                    ? GroupFilter
                    : "Imported from Revit";

                int added = 0, skipped = 0;
                var pickedEntries = new List<SharedParamEntry>();
                foreach (var rp in picker.SelectedParameters)
                {
                    // Non-shared parameters, or shared ones without a GUID, get a fresh random
                    // GUID, so in practice they match existing rows only by name.
                    Guid guid = rp.IsShared && rp.Guid.HasValue ? rp.Guid.Value : Guid.NewGuid();
                    bool exists = Parameters.Any(p => p.Guid == guid || (p.Name != null && rp.Name != null && p.Name.Equals(rp.Name, StringComparison.OrdinalIgnoreCase)));
                    if (exists) { skipped++; continue; }

                    var sp = new SharedParamEntry
                    {
                        Guid = guid,
                        Name = rp.Name,
                        DataType = PelveRio.DataBuild.Core.ProjectParamService.MapParamTypeToSPDataType(rp.ParameterType),
                        Group = destGroup,
                        Visible = rp.Visible,
                        UserModifiable = rp.UserModifiable,
                        Description = rp.Description ?? string.Empty,
                        IsNew = true
                    };
                    pickedEntries.Add(sp);
                    added++;
                }

                // Add destination group only if new params land in it.
                if (added > 0 && !Groups.Contains(destGroup))
                    Groups.Add(destGroup);

                // Same reverse insert as in ImportExcel, keeping pick order at the front of
                // Parameters.
                for (int i = pickedEntries.Count - 1; i >= 0; i--)
                    Parameters.Insert(0, pickedEntries[i]);
                RefreshGroupFilter();
                if (added > 0) MarkDirty();
                ShowFeedback($"Picked {added} parameter(s) from Revit"
                    + (skipped > 0 ? $" ({skipped} already in file)" : "")
                    + (added > 0 ? $". Adjust groups inline or via Bulk Move, then Save." : "."));
            }
            catch (Exception ex)
            {
                ShowFeedback($"Pick from Revit failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Backs the select-all and select-none commands, toggling each row's IsChecked.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            if (ParametersView == null)
            {
                foreach (var p in Parameters)
                    p.IsChecked = value;
                NotifyStats();
                return;
            }
            // Only the rows that pass the current filters are toggled.
            foreach (var p in ParametersView.Cast<SharedParamEntry>().ToList())
                p.IsChecked = value;
            // The view is copied with ToList before any row changes, so the loop walks a fixed
            // list; NotifyStats then refreshes StatChecked.
            NotifyStats();
        }
        /// <summary>Display/raw pair backing each DataType editor option.</summary>
        public class DataTypeOption
        {
            public string Raw { get; set; } = string.Empty;
            public string Display { get; set; } = string.Empty;
            /// <summary>
            /// Returning Display means a control that shows the option object itself displays the
            /// label rather than the raw token.
            /// </summary>
            public override string ToString() => Display;
        }
    }
}

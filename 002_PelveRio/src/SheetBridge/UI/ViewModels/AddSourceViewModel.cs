using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Sources;
using RelayCommand = PelveRio.DataBuild.UI.ViewModels.RelayCommand;

namespace PelveRio.SheetBridge.UI.ViewModels
{
    /// <summary>
    /// View-model for the add/edit source dialog. Reading runs on background STA threads, and
    /// results are applied on the dispatcher captured at construction, so the view-model must be
    /// built on the UI thread.
    /// </summary>
    public sealed class AddSourceViewModel : ViewModelBase
    {
        private readonly ExcelSourceReader _excelReader = new ExcelSourceReader();
        private readonly CsvSourceReader _csvReader = new CsvSourceReader();
        private readonly ImageSourceReader _imageReader = new ImageSourceReader();
        private readonly WordSourceReader _wordReader = new WordSourceReader();
        private readonly PdfSourceReader _pdfReader = new PdfSourceReader();
        /// <summary>
        /// Captured once at construction; worker threads post ApplyMeta and preview results back
        /// through this dispatcher.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        public IReadOnlyList<SourceType> SourceOptions { get; } = new[]
        {
            SourceType.Excel,
            SourceType.CSV,
            SourceType.Word,
            SourceType.PDF,
            SourceType.Image
        };

        public IReadOnlyList<RenderMode> RenderModeOptions { get; } = new[]
        {
            RenderMode.Mirror,
            RenderMode.Native
        };

        public IReadOnlyList<RegionType> RegionOptions { get; } = new[]
        {
            RegionType.UsedRange,
            RegionType.PrintArea,
            RegionType.NamedRange
        };

        public IReadOnlyList<int> DpiOptions { get; } = new[] { 150, 200, 300, 600 };

        private string _filePath = string.Empty;
        private SourceType _source;
        private BridgeMode _mode;
        private ViewKind _viewKind;
        private RenderMode _renderMode;
        private int _numberOfCopies = 1;
        private int _viewScale = 1;
        private bool _openAfterCreate = true;
        private string _filterExpression = string.Empty;
        private string _sortColumn = string.Empty;
        private bool _sortDescending;
        private bool _drawCellBorders = true;
        private bool _blackAndWhite;
        private int _dpi = 300;
        private SourceMeta _meta;
        private string _selectedWorksheet;
        private RegionType _region;
        private string _selectedNamedRange;
        private string _statusText = string.Empty;

        private PreviewData _preview;
        private bool _isPreviewLoading;
        private DispatcherTimer _previewDebounce;

        /// <summary>
        /// Bumped whenever a fresh FilePath triggers a new Metadata read.
        /// The worker callback compares this against the captured value to
        /// drop results that arrive after the user picked a different file.
        /// </summary>
        private int _metaToken;

        /// <summary>
        /// Bumped whenever a *new* preview read is dispatched (worksheet /
        /// region change). Reads already in flight are not cancelled;
        /// their stale results are silently discarded instead.
        /// </summary>
        private int _previewToken;

        private bool _filePathExists;

        private readonly BridgeLink _editTarget;
        private readonly string _editTargetId;
        private readonly long _editTargetViewId;
        private readonly string _editTargetViewName;

        public AddSourceViewModel()
        {
            BrowseCommand = new RelayCommand(_ => RaiseBrowseRequested());
            OkCommand = new RelayCommand(_ => Commit(), _ => CanCommit());
            CancelCommand = new RelayCommand(_ => RaiseCancelRequested());
        }

        /// <summary>
        /// Edit constructor. Assignments go through the property setters, so each one fires its
        /// side effects in order: FilePath clears the selection and starts a metadata read, and
        /// Source may reset Mode and ViewKind.
        /// </summary>
        public AddSourceViewModel(BridgeLink existing) : this()
        {
            if (existing == null) return;

            _editTarget = existing;
            _editTargetId = existing.Id;
            _editTargetViewId = existing.ViewId;
            _editTargetViewName = existing.ViewName;

            // Must come before SelectedWorksheet, because the FilePath setter clears the worksheet
            // and named-range selection.
            FilePath = existing.SourcePath ?? string.Empty;

            // Source is set after FilePath so the saved value overrides the one inferred from the
            // file extension. A saved Mode or ViewKind that Source does not allow is replaced by
            // the first allowed option.
            Source = existing.Source;
            Mode = existing.Mode;
            ViewKind = existing.ViewKind;
            RenderMode = existing.RenderMode;
            // Clamped here as well as in the setter so a zero or negative saved value becomes 1.
            ViewScale = Math.Max(1, existing.ViewScale);
            NumberOfCopies = Math.Max(1, existing.NumberOfCopies);

            FilterExpression = existing.FilterExpression ?? string.Empty;
            SortColumn = existing.SortColumn ?? string.Empty;
            SortDescending = existing.SortDescending;
            DrawCellBorders = existing.DrawCellBorders;
            BlackAndWhite = existing.BlackAndWhite;

            // A saved Dpi of zero or less keeps the default of 300.
            if (existing.Dpi > 0) Dpi = existing.Dpi;

            // Pin SelectedWorksheet back to what the link recorded.
            if (!string.IsNullOrEmpty(existing.WorksheetName))
                SelectedWorksheet = existing.WorksheetName;

            // Region is set before SelectedNamedRange, so the named-range setter sees NamedRange
            // and schedules a preview.
            Region = existing.Region;
            if (existing.Region == RegionType.NamedRange
                && !string.IsNullOrEmpty(existing.RegionName))
            {
                SelectedNamedRange = existing.RegionName;
            }

            // Edit mode disables the open-after-create side effect; the row
            // already represents a view and the user can re-open it via
            // the bridge list when they're ready.
            IsEditMode = true;
            OpenAfterCreate = false;
        }

        private bool _isEditMode;

        /// <summary>
        /// True when this view-model was constructed via the
        /// <see cref="AddSourceViewModel(BridgeLink)"/> ctor, i.e. the dialog
        /// is editing an existing bridge rather than adding a new one.
        /// Drives the title bar / button label switch in the dialog.
        /// </summary>
        public bool IsEditMode
        {
            get => _isEditMode;
            private set
            {
                if (SetProperty(ref _isEditMode, value))
                {
                    OnPropertyChanged(nameof(WindowTitle));
                    OnPropertyChanged(nameof(HeaderTitle));
                    OnPropertyChanged(nameof(SubmitLabel));
                }
            }
        }

        public string WindowTitle => IsEditMode
            ? "VELMETIX Tools - Edit Source"
            : "VELMETIX Tools - Add Source";

        public string HeaderTitle => IsEditMode ? "Edit Source" : "Add Source";

        public string SubmitLabel => IsEditMode ? "Save" : "Add";

        // ------------------------------------------------------------------
        // Bindable properties
        // ------------------------------------------------------------------

        public IReadOnlyList<BridgeMode> ModeOptions
        {
            get
            {
                switch (Source)
                {
                    case SourceType.Word:
                    case SourceType.PDF:
                    case SourceType.Image:
                        return new[] { BridgeMode.Image };
                    case SourceType.Excel:
                        return new[] { BridgeMode.Table, BridgeMode.Image };
                    default:
                        return new[] { BridgeMode.Table };
                }
            }
        }

        public IReadOnlyList<ViewKind> ViewKindOptions
        {
            get
            {
                if (Source == SourceType.Excel || Source == SourceType.CSV)
                {
                    return new[] { ViewKind.Legend, ViewKind.Drafting, ViewKind.Schedule };
                }
                return new[] { ViewKind.Legend, ViewKind.Drafting };
            }
        }

        public SourceType Source
        {
            get => _source;
            set
            {
                if (SetProperty(ref _source, value))
                {
                    OnPropertyChanged(nameof(ModeOptions));
                    OnPropertyChanged(nameof(IsTableSource));
                    OnPropertyChanged(nameof(IsMultiPageSource));
                    OnPropertyChanged(nameof(WorksheetLabel));
                    OnPropertyChanged(nameof(ViewKindOptions));

                    // If the current Mode is not in the new option list, it falls back to the
                    // first entry. For example, switching to Word forces Image.
                    var defaultMode = ModeOptions[0];
                    if (!ModeOptions.Contains(_mode))
                    {
                        Mode = defaultMode;
                    }

                    if (!ViewKindOptions.Contains(_viewKind))
                    {
                        ViewKind = ViewKindOptions[0];
                    }
                }
            }
        }

        public bool IsTableSource =>
            _source == SourceType.Excel || _source == SourceType.CSV;

        public bool IsMultiPageSource =>
            _source == SourceType.Word || _source == SourceType.PDF;

        public string WorksheetLabel =>
            IsMultiPageSource ? "Page" : "WorkSheet";

        public BridgeMode Mode
        {
            get => _mode;
            set
            {
                if (SetProperty(ref _mode, value))
                {
                    OnPropertyChanged(nameof(IsImageMode));
                }
            }
        }

        public ViewKind ViewKind
        {
            get => _viewKind;
            set => SetProperty(ref _viewKind, value);
        }

        public RenderMode RenderMode
        {
            get => _renderMode;
            set => SetProperty(ref _renderMode, value);
        }

        public string FilePath
        {
            get => _filePath;
            set
            {
                if (SetProperty(ref _filePath, value))
                {
                    OnFilePathChanged();
                }
            }
        }

        public int NumberOfCopies
        {
            get => _numberOfCopies;
            set => SetProperty(ref _numberOfCopies, Math.Max(1, value));
        }

        public int ViewScale
        {
            get => _viewScale;
            set => SetProperty(ref _viewScale, Math.Max(1, value));
        }

        public bool OpenAfterCreate
        {
            get => _openAfterCreate;
            set => SetProperty(ref _openAfterCreate, value);
        }

        public string FilterExpression
        {
            get => _filterExpression;
            set => SetProperty(ref _filterExpression, value);
        }

        public string SortColumn
        {
            get => _sortColumn;
            set => SetProperty(ref _sortColumn, value);
        }

        public bool SortDescending
        {
            get => _sortDescending;
            set => SetProperty(ref _sortDescending, value);
        }

        public bool DrawCellBorders
        {
            get => _drawCellBorders;
            set => SetProperty(ref _drawCellBorders, value);
        }

        public bool BlackAndWhite
        {
            get => _blackAndWhite;
            set => SetProperty(ref _blackAndWhite, value);
        }

        public int Dpi
        {
            get => _dpi;
            set => SetProperty(ref _dpi, value);
        }

        public bool IsImageMode => Mode == BridgeMode.Image;

        public ObservableCollection<string> Worksheets { get; }
            = new ObservableCollection<string>();

        public string SelectedWorksheet
        {
            get => _selectedWorksheet;
            set
            {
                if (SetProperty(ref _selectedWorksheet, value))
                {
                    RebuildRegionList();
                    SchedulePreview();
                }
            }
        }

        public RegionType Region
        {
            get => _region;
            set
            {
                if (SetProperty(ref _region, value))
                {
                    SchedulePreview();
                }
            }
        }

        public ObservableCollection<string> NamedRanges { get; }
            = new ObservableCollection<string>();

        public string SelectedNamedRange
        {
            get => _selectedNamedRange;
            set
            {
                if (SetProperty(ref _selectedNamedRange, value))
                {
                    if (Region == RegionType.NamedRange)
                        SchedulePreview();
                }
            }
        }

        public PreviewData Preview
        {
            get => _preview;
            private set
            {
                _preview = value;
                OnPropertyChanged(nameof(Preview));
                OnPropertyChanged(nameof(HasPreview));
                OnPropertyChanged(nameof(PreviewSummary));
            }
        }

        public bool IsPreviewLoading
        {
            get => _isPreviewLoading;
            private set => SetProperty(ref _isPreviewLoading, value);
        }

        public bool HasPreview => _preview != null && _preview.RowCount > 0;

        public string PreviewSummary
        {
            get
            {
                if (_preview == null || _preview.RowCount == 0)
                    return "Select a worksheet to preview.";
                if (_preview.WasTruncated)
                    return $"Showing {_preview.RowCount}×{_preview.ColumnCount} of {_preview.FullRowCount}×{_preview.FullColumnCount}.";
                return $"{_preview.RowCount} rows × {_preview.ColumnCount} columns.";
            }
        }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        public ICommand BrowseCommand { get; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public event EventHandler BrowseRequested;
        public event EventHandler<bool> CloseRequested;

        public BridgeLink Result { get; private set; }

        // ------------------------------------------------------------------
        // Internals
        // ------------------------------------------------------------------

        private bool CanCommit()
        {
            if (!_filePathExists) return false;
            if (string.IsNullOrEmpty(SelectedWorksheet)) return false;
            if (Region == RegionType.NamedRange && string.IsNullOrEmpty(SelectedNamedRange))
                return false;
            return true;
        }

        /// <summary>
        /// Builds Result from the dialog state and closes with true. Only reachable through
        /// OkCommand, so CanCommit has passed.
        /// </summary>
        private void Commit()
        {
            // Multi-page sources encode the page number in the worksheet name
            // as " - Page N" (Word) or "Page N" (PDF). Readers re-parse it on
            // every read, so no model changes are needed.
            var selectedPage = 1;
            if (Source == SourceType.Word || Source == SourceType.PDF)
            {
                // For example, "Report - Page 3" gives 3. A plain label gives 1.
                selectedPage = ParsePageFromWorksheetName(SelectedWorksheet);
            }

            Result = new BridgeLink
            {
                Source = Source,
                Mode = Mode,
                ViewKind = ViewKind,
                RenderMode = RenderMode,
                ViewScale = ViewScale,
                SourcePath = FilePath,
                IsRelativePath = false,
                WorksheetName = SelectedWorksheet ?? string.Empty,
                Region = Region,
                RegionName = Region == RegionType.NamedRange ? (SelectedNamedRange ?? string.Empty) : string.Empty,
                NumberOfCopies = NumberOfCopies,
                SelectedPage = selectedPage,
                FilterExpression = FilterExpression ?? string.Empty,
                SortColumn = SortColumn ?? string.Empty,
                SortDescending = SortDescending,
                DrawCellBorders = DrawCellBorders,
                BlackAndWhite = BlackAndWhite,
                Dpi = Dpi,
                ViewName = BuildDefaultViewName(),
                Status = LinkStatus.Unknown
            };

            // In edit mode, preserve the existing identity (Id / ViewId /
            // ViewName) and any persisted fields the dialog doesn't expose
            // (IsRelativePath, AutoSync, timestamps). The controller uses
            // the preserved Id to pair the model row with the UI row and
            // the preserved ViewId to locate + delete the stale DraftingView
            // so a fresh one can be created on the next sync.
            if (IsEditMode && !string.IsNullOrEmpty(_editTargetId))
            {
                Result.Id = _editTargetId;
                Result.ViewId = _editTargetViewId;
                if (!string.IsNullOrEmpty(_editTargetViewName))
                    Result.ViewName = _editTargetViewName;
                if (_editTarget != null)
                {
                    Result.IsRelativePath = _editTarget.IsRelativePath;
                    Result.AutoSync = _editTarget.AutoSync;
                    Result.CreatedUtc = _editTarget.CreatedUtc;
                    Result.LastSyncUtc = _editTarget.LastSyncUtc;
                    Result.SourceLastModifiedUtc = _editTarget.SourceLastModifiedUtc;
                    Result.RenderCachePath = _editTarget.RenderCachePath;
                }
            }

            CloseRequested?.Invoke(this, true);
        }

        /// <summary>
        /// Pulls a trailing integer out of a worksheet name like "Page 3" or
        /// "DWG-FP-001 - Page 5". Falls back to 1 when the name is a plain
        /// label (single-page document).
        /// </summary>
        private static int ParsePageFromWorksheetName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 1;
            // Walk back from end until we hit a non-digit; that is the page.
            for (int i = name.Length - 1; i >= 0; i--)
            {
                if (!char.IsDigit(name[i]))
                {
                    if (int.TryParse(name.Substring(i + 1).Trim(), out var page)
                        && page > 0)
                    {
                        return page;
                    }
                    return 1;
                }
            }
            // Whole name is digits - treat as the page number itself.
            return int.TryParse(name.Trim(), out var whole) && whole > 0 ? whole : 1;
        }

        /// <summary>
        /// Multi-page sources use the file name, adding " - Page N" only when there is more than
        /// one page. Other sources use the sheet name first, then the file name, then "Untitled".
        /// </summary>
        private string BuildDefaultViewName()
        {
            string baseName;
            // GetFileNameWithoutExtension can throw on some malformed paths; in that case it falls
            // back to the other name choices.
            try { baseName = Path.GetFileNameWithoutExtension(FilePath); }
            catch { baseName = null; }

            if (IsMultiPageSource)
            {
                if (string.IsNullOrEmpty(baseName)) return "Untitled";
                // Append the page number when the document has more than
                // one page.
                if (Worksheets.Count > 1)
                    return baseName + " - Page " + ParsePageFromWorksheetName(SelectedWorksheet);
                return baseName;
            }

            if (!string.IsNullOrEmpty(SelectedWorksheet)) return SelectedWorksheet;
            if (!string.IsNullOrEmpty(baseName)) return baseName;
            return "Untitled";
        }

        private void RaiseBrowseRequested()
        {
            BrowseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseCancelRequested()
        {
            CloseRequested?.Invoke(this, false);
        }

        /// <summary>
        /// Called whenever FilePath changes. Drops any preview that still
        /// references the previous file, then schedules an asynchronous
        /// metadata read for the new file. The work runs on a dedicated
        /// STA worker thread to keep the dialog UI responsive.
        /// </summary>
        private void OnFilePathChanged()
        {
            Worksheets.Clear();
            NamedRanges.Clear();
            SelectedWorksheet = null;
            SelectedNamedRange = null;
            _meta = null;
            Preview = null;

            // Bump the preview token so any in-flight preview read for the
            // previous file resolves to a no-op when it returns.
            _previewToken++;
            // Same for any metadata read still running for the previous file.
            _metaToken++;
            IsPreviewLoading = false;

            // A missing file leaves CanCommit false and skips the metadata read; Source and Mode
            // keep their previous values.
            _filePathExists = !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath);
            if (!_filePathExists)
            {
                StatusText = string.Empty;
                return;
            }

            var reader = ResolveReaderFor(FilePath);
            if (reader == null)
            {
                StatusText = "Unsupported file type. Try .xlsx, .xlsm, .csv, .png, or .jpg.";
                return;
            }

            // This may reset Mode through the Source setter. Mode is then forced to match the file
            // type, and in edit mode the constructor's later assignments override it.
            Source = reader.SourceType;
            switch (Source)
            {
                case SourceType.Word:
                case SourceType.PDF:
                case SourceType.Image:
                    Mode = BridgeMode.Image;
                    break;

                default:
                    Mode = BridgeMode.Table;
                    break;
            }

            // Path and token are captured before the worker starts. ApplyMeta ignores the callback
            // if FilePath has changed since then.
            var token = ++_metaToken;
            var metaPath = FilePath;
            IsPreviewLoading = true;

            RunOnStaThread(() =>
            {
                SourceMeta result = null;
                string err = null;
                try { result = reader.ReadMeta(metaPath); }
                catch (Exception ex) { err = ex.Message; }

                _dispatcher.BeginInvoke(new Action(() =>
                    ApplyMeta(token, result, err)));
            });
        }

        /// <summary>
        /// Runs on the UI thread. A stale token returns early, leaving IsPreviewLoading to the
        /// newer request.
        /// </summary>
        private void ApplyMeta(int metaToken, SourceMeta meta, string err)
        {
            if (metaToken != _metaToken) return;

            IsPreviewLoading = false;
            _meta = meta;
            // A null result or zero worksheets leaves the Worksheets list empty, so CanCommit
            // stays false.
            if (meta == null || meta.Worksheets.Count == 0)
            {
                StatusText = err != null
                    ? "Could not read this file: " + err
                    : "Could not read worksheets from this file.";
                return;
            }

            Worksheets.Clear();
            foreach (var ws in meta.Worksheets) Worksheets.Add(ws);

            // Preserve the caller's pre-selected worksheet across the async
            // refresh. This matters for the Edit dialog: the ctor pins
            // SelectedWorksheet to the link's saved name BEFORE the async
            // ApplyMeta callback runs, and unconditionally overriding it
            // with Worksheets.FirstOrDefault() would silently reset the
            // Edit dialog to the first sheet, losing the user's saved
            // selection.
            if (!string.IsNullOrEmpty(SelectedWorksheet)
                && meta.Worksheets.Contains(SelectedWorksheet))
            {
                // When the worksheet is unchanged, the setter would not fire, so named ranges are
                // rebuilt here directly. No preview is scheduled in this case unless another
                // setter already did so.
                RebuildRegionList();   // refresh the NamedRanges list for the existing sheet
            }
            else
            {
                SelectedWorksheet = meta.Worksheets.FirstOrDefault();
            }

            StatusText = string.Empty;
        }

        /// <summary>
        /// Rebuilds the Named Ranges list to show only those scoped to the
        /// currently selected sheet. Preserves the user's current selection
        /// (when it's still in the new list) so the dropdown isn't blanked
        /// in edit mode after the initial async meta refresh or while a
        /// preview re-runs.
        /// </summary>
        private void RebuildRegionList()
        {
            // Snapshot previous selection BEFORE clearing so we can restore
            // it after repopulating. Otherwise the empty intermediate state
            // can wipe a valid edit-mode pre-selection.
            var keep = _selectedNamedRange;

            NamedRanges.Clear();
            if (_meta == null || string.IsNullOrEmpty(SelectedWorksheet))
            {
                // Clearing the named range on the way out also cancels any pending named-range
                // preview for the old sheet.
                SelectedNamedRange = null;
                return;
            }

            if (!_meta.WorksheetDetails.TryGetValue(SelectedWorksheet,
                out var det))
            {
                SelectedNamedRange = null;
                return;
            }

            foreach (var name in det.NamedRanges)
                NamedRanges.Add(name);

            // Keeps the earlier selection only if the new sheet still lists it; otherwise it picks
            // the first name or null.
            SelectedNamedRange =
                !string.IsNullOrEmpty(keep) && NamedRanges.Contains(keep)
                    ? keep
                    : NamedRanges.FirstOrDefault();
        }

        /// <summary>
        /// Delay the expensive preview read until the user pauses
        /// interaction. Each click on the worksheet list resets the timer,
        /// so rapid clicking produces one read instead of N. The STA
        /// worker is never started until the user has paused 280 ms.
        /// </summary>
        private void SchedulePreview()
        {
            // The timer is created lazily on first use, on the UI thread, so Tick runs there as
            // well.
            if (_previewDebounce == null)
            {
                _previewDebounce = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(280)
                };
                _previewDebounce.Tick += (_, __) =>
                {
                    _previewDebounce.Stop();
                    RefreshPreview();
                };
            }

            // Stop then Start restarts the full 280 ms interval on each call.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        /// <summary>
        /// Runs when the debounce timer fires. The inputs are snapshotted so later UI changes
        /// cannot alter a read already running.
        /// </summary>
        private void RefreshPreview()
        {
            if (string.IsNullOrEmpty(FilePath)) { Preview = null; return; }
            if (string.IsNullOrEmpty(SelectedWorksheet)) { Preview = null; return; }
            if (Region == RegionType.NamedRange && string.IsNullOrEmpty(SelectedNamedRange))
            {
                Preview = null;
                return;
            }

            var reader = ResolveReaderFor(FilePath);
            if (reader == null) { Preview = null; return; }

            var token = ++_previewToken;
            var path = FilePath;
            var worksheet = SelectedWorksheet;
            var region = Region;
            var namedRange = SelectedNamedRange;

            IsPreviewLoading = true;

            RunOnStaThread(() =>
            {
                PreviewData data = null;
                string err = null;
                // The preview is capped at 50 by 20; PreviewSummary reports the full size when the
                // reader marks the result as truncated.
                try { data = reader.ReadPreview(path, worksheet, region, namedRange, 50, 20); }
                catch (Exception ex) { err = ex.Message; }

                _dispatcher.BeginInvoke(new Action(() =>
                {
                    // A newer preview or file change supersedes this result. IsPreviewLoading is
                    // left as it is for that newer request.
                    if (token != _previewToken) return;
                    IsPreviewLoading = false;
                    if (err != null)
                    {
                        Preview = null;
                        StatusText = "Preview failed: " + err;
                    }
                    else
                    {
                        Preview = data;
                        StatusText = string.Empty;
                    }
                }));
            });
        }

        /// <summary>
        /// Each call starts a new background thread, so closing the app does not wait for it. The
        /// thread is set to STA before Start, because the apartment state cannot change after the
        /// thread starts.
        /// </summary>
        private static void RunOnStaThread(Action work)
        {
            var thread = new Thread(() =>
            {
                // Exceptions are swallowed so a failure on the worker cannot crash the process.
                try { work(); }
                catch { /* work callbacks already wrap exceptions for the UI */ }
            })
            {
                IsBackground = true
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Order sets priority when more than one reader accepts a path; the first match wins.
        /// </summary>
        private ISourceReader ResolveReaderFor(string path)
        {
            if (_excelReader.CanRead(path)) return _excelReader;
            if (_csvReader.CanRead(path)) return _csvReader;
            if (_wordReader.CanRead(path)) return _wordReader;
            if (_pdfReader.CanRead(path)) return _pdfReader;
            if (_imageReader.CanRead(path)) return _imageReader;
            return null;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Persistence;
using PelveRio.SheetBridge.Sources;
using PelveRio.SheetBridge.UI;
using PelveRio.SheetBridge.UI.Dialogs;
using PelveRio.SheetBridge.UI.Toast;
using PelveRio.SheetBridge.Watcher;
using RelayCommand = PelveRio.DataBuild.UI.ViewModels.RelayCommand;

namespace PelveRio.SheetBridge.UI.ViewModels
{
    /// <summary>Rail chips: which kinds of source the row list shows.</summary>
    public enum RailFilter { All, Tables, Documents, Images }

    /// <summary>Status chips of the row list.</summary>
    public enum StatusFilter { Any, Synced, Outdated, Broken, Pending }

    /// <summary>
    /// View model for the SheetBridge panel. It owns the row list and the filtered view, queues
    /// Revit work through one ExternalEvent, and marshals every callback back to the UI dispatcher
    /// captured in the constructor.
    /// </summary>
    public sealed class SheetBridgeViewModel : ViewModelBase
    {
        // ---------------------------------------------------------------
        // State
        // ---------------------------------------------------------------
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Requests are queued here and drained by the handler when Revit runs the external event.
        /// Several Raise calls before Revit gets round to it simply leave several requests in the
        /// queue.
        /// </summary>
        private readonly ConcurrentQueue<BridgeRequest> _requestQueue = new ConcurrentQueue<BridgeRequest>();
        private readonly SheetBridgeExternalEventHandler _handler;
        private readonly ExternalEvent _externalEvent;
        private readonly Func<AddSourceViewModel, bool?> _showAddSourceDialog;
        // Optional Export Schedule dialog hook. Null when the caller
        // didn't wire one — in that case the Export command is disabled.
        private readonly Func<ExportScheduleViewModel, bool?> _showExportDialog;
        private readonly FileWatchService _watcher = new FileWatchService();
        /// <summary>
        /// Paths of changed files whose rows are not auto-synced. Matching ignores case because
        /// Windows paths do. The set is emptied when the user updates from the toast or dismisses
        /// it.
        /// </summary>
        private readonly HashSet<string> _pendingChangedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Result-shown-after-Apply tracking. Reset to zero when the
        // summary is shown.
        private int _applyTotal;
        /// <summary>
        /// While _applyTotal is above zero, an Apply batch is in progress. OnLinkCommitted and
        /// OnError check that value to decide whether to count the result and move on to the next
        /// pending row.
        /// </summary>
        private int _applyOk;
        private int _applyFail;
        private List<string> _applyFailNames;
        // In-flight guard so a second click of "Apply Pending" (or the
        // toolbar button) while the first batch is still draining cannot
        // clear/replace the apply state mid-batch.
        private bool _isApplying;
        // Post-create-open helper. The dialog signals "open after
        // create" via AddSourceViewModel.OpenAfterCreate; we remember that
        // intent here so OnLinkCommitted can fire ActivateView once the
        // commit round-trip returns.
        private readonly HashSet<string> _pendingOpenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Dispatcher captured at construction (the VM is built on the UI
        // thread). BeginInvoke back onto this dispatcher whenever a callback
        // arrives from elsewhere.
        private readonly Dispatcher _dispatcher;
        // Owner window. When set, dialogs open as modal children of
        // this window.
        private readonly Window _ownerWindow;
        private string _statusText = "Ready.";
        private string _searchText = string.Empty;
        // Readers used by Review Changes / Edit & Push.
        private readonly ExcelSourceReader _diffExcelReader = new ExcelSourceReader();
        private readonly CsvSourceReader _diffCsvReader = new CsvSourceReader();

        // Non-modal change popup. Created lazily when the first
        // non-auto-sync link's source file changes; reused across changes.
        private ChangeToastWindow _toast;

        // ---------------------------------------------------------------
        // Selection sync for the redesigned shell.
        // CurrentRow / HasCurrentRow / ActiveFilter / ActiveStatus are the
        // bindable surface.
        // ---------------------------------------------------------------
        private BridgeRowViewModel _currentRow;
        public BridgeRowViewModel CurrentRow
        {
            get { return _currentRow; }
            set
            {
                // HasCurrentRow is derived from _currentRow, so it is raised only when the row
                // actually changes.
                if (SetProperty(ref _currentRow, value))
                    OnPropertyChanged(nameof(HasCurrentRow));
            }
        }
        public bool HasCurrentRow { get { return _currentRow != null; } }
        // Rail family filter. Maps a BridgeRowViewModel onto a
        // coarse bucket so a single rail row can own all the sources of
        // a family (CSV + XLSX both shown under "Tables").
        private RailFilter _activeFilter = RailFilter.All;
        public RailFilter ActiveFilter
        {
            get { return _activeFilter; }
            set
            {
                if (SetProperty(ref _activeFilter, value))
                {
                    OnPropertyChanged(nameof(IsFilterAll));
                    OnPropertyChanged(nameof(IsFilterTables));
                    OnPropertyChanged(nameof(IsFilterDocuments));
                    OnPropertyChanged(nameof(IsFilterImages));
                    // Refresh is needed because the view's filter reads _activeFilter. Any
                    // exception from refreshing the view is swallowed so changing the filter
                    // cannot break the binding.
                    try { FilteredRows?.Refresh(); } catch { }
                }
            }
        }
        public bool IsFilterAll { get { return _activeFilter == RailFilter.All; } }
        public bool IsFilterTables { get { return _activeFilter == RailFilter.Tables; } }
        public bool IsFilterDocuments { get { return _activeFilter == RailFilter.Documents; } }
        public bool IsFilterImages { get { return _activeFilter == RailFilter.Images; } }
        public ICommand SetFilterCommand { get; }

        // Filter by link health pill (Synced / Outdated / Broken /
        // Pending).
        private StatusFilter _activeStatus = StatusFilter.Any;
        public StatusFilter ActiveStatus
        {
            get { return _activeStatus; }
            set
            {
                if (SetProperty(ref _activeStatus, value))
                {
                    OnPropertyChanged(nameof(IsStatusAny));
                    OnPropertyChanged(nameof(IsStatusSynced));
                    OnPropertyChanged(nameof(IsStatusOutdated));
                    OnPropertyChanged(nameof(IsStatusBroken));
                    OnPropertyChanged(nameof(IsStatusPending));
                    try { FilteredRows?.Refresh(); } catch { }
                }
            }
        }
        public bool IsStatusAny { get { return _activeStatus == StatusFilter.Any; } }
        public bool IsStatusSynced { get { return _activeStatus == StatusFilter.Synced; } }
        public bool IsStatusOutdated { get { return _activeStatus == StatusFilter.Outdated; } }
        public bool IsStatusBroken { get { return _activeStatus == StatusFilter.Broken; } }
        public bool IsStatusPending { get { return _activeStatus == StatusFilter.Pending; } }
        public ICommand SetStatusFilterCommand { get; }

        // Row-selection commands wired from the middle action strip.
        public ICommand AddTablesCommand { get; }
        // Export Schedule. Lists the doc's schedules, opens the
        // export dialog and queues the export. Disabled when
        // _showExportDialog is null.
        public ICommand ExportScheduleCommand { get; }
        public ICommand UpdateSelectedCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand OpenFileCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand OpenViewCommand { get; }
        // Open the link's snapshot folder so you can browse prior
        // captures via Explorer.
        public ICommand OpenSnapshotsCommand { get; }
        public ICommand TogglePathCommand { get; }
        // Bulk selection actions used by the middle action strip.
        public ICommand SelectAllCommand { get; }
        public ICommand ClearSelectionCommand { get; }
        public ICommand RefreshStatusesCommand { get; }
        // Edit the single selected row through the add-source dialog.
        public ICommand EditSelectedCommand { get; }
        // Manual apply of staged Add Tables rows: Add Tables (stage)
        // and Apply (commit).
        public ICommand ApplyPendingCommand { get; }
        // Open a tabbed Review-Changes window. Supports Excel and CSV
        // sources.
        public ICommand ReviewChangesCommand { get; }

        // Open Edit+Push. Supports Excel + CSV sources.
        public ICommand EditPushCommand { get; }

        // ---------------------------------------------------------------
        // Constructor
        // ---------------------------------------------------------------
        public SheetBridgeViewModel(UIApplication uiapp,
                                    Func<AddSourceViewModel, bool?> showAddSourceDialog,
                                    Func<ExportScheduleViewModel, bool?> showExportDialog = null,
                                    Window ownerWindow = null)
        {
            _uiapp = uiapp;
            _showAddSourceDialog = showAddSourceDialog;
            _showExportDialog = showExportDialog;
            _ownerWindow = ownerWindow;
            _dispatcher = Dispatcher.CurrentDispatcher;
            // Pass the shared request queue itself (not a callback) so the
            // handler always drains whatever requests are queued at Execute time.
            _handler = new SheetBridgeExternalEventHandler(_requestQueue);
            _externalEvent = ExternalEvent.Create(_handler);

            Rows = new ObservableCollection<BridgeRowViewModel>();
            Rows.CollectionChanged += (s, e) => { RaiseCounts(); };

            // Default view over Rows — search / family / status filter applied here.
            FilteredRows = CollectionViewSource.GetDefaultView(Rows);
            // One predicate applies all three filters (family, status and search text), so each
            // setter that affects any of them has to call Refresh.
            FilteredRows.Filter = new Predicate<object>(MatchesSearch);

            AddTablesCommand        = new RelayCommand(_ => AddTables());
            ExportScheduleCommand   = new RelayCommand(_ => ExportSchedule(),
                                                       _ => _showExportDialog != null);
            UpdateSelectedCommand   = new RelayCommand(_ => UpdateSelected(),   _ => HasSelection());
            DeleteSelectedCommand   = new RelayCommand(_ => DeleteSelected(),   _ => HasSelection());
            EditSelectedCommand     = new RelayCommand(_ => EditSelected(),     _ => HasSingleSelection());
            OpenFileCommand         = new RelayCommand(_ => OpenSelectedFile(), _ => HasSingleSelection());
            OpenFolderCommand       = new RelayCommand(_ => OpenSelectedFolder(), _ => HasSingleSelection());
            OpenViewCommand         = new RelayCommand(_ => OpenSelectedView(), _ => HasSingleSelection());
            OpenSnapshotsCommand    = new RelayCommand(_ => OpenSelectedSnapshots(), _ => HasSingleSelection());
            TogglePathCommand       = new RelayCommand(_ => TogglePathStyle(),  _ => HasSelection());
            SelectAllCommand        = new RelayCommand(_ => SetAllSelected(true));
            ClearSelectionCommand   = new RelayCommand(_ => SetAllSelected(false));
            RefreshStatusesCommand  = new RelayCommand(_ => RefreshAllStatuses());
            ApplyPendingCommand     = new RelayCommand(_ => ApplyPending(),
                                                       _ => HasPending() && !_isApplying);
            SetFilterCommand        = new RelayCommand(p =>
            {
                // The parameter can arrive as the enum itself or, from XAML, as a string such as
                // "Tables". Any value that does not parse is ignored.
                if (p is RailFilter) ActiveFilter = (RailFilter)p;
                else
                {
                    RailFilter parsed;
                    if (p != null && Enum.TryParse(p.ToString(), out parsed)) ActiveFilter = parsed;
                }
            });
            SetStatusFilterCommand  = new RelayCommand(p =>
            {
                if (p is StatusFilter) ActiveStatus = (StatusFilter)p;
                else
                {
                    StatusFilter parsed;
                    if (p != null && Enum.TryParse(p.ToString(), out parsed)) ActiveStatus = parsed;
                }
            });
            ReviewChangesCommand    = new RelayCommand(_ => ReviewChanges(),
                                                       _ => CanReviewChanges());
            EditPushCommand         = new RelayCommand(_ => EditPush(),
                                                       _ => CanReviewChanges());

            SheetBridgeLog.Write("VM", "ctor — uiapp=" + (uiapp != null) + ", dispatcher=" + (_dispatcher != null));

            // Stored rows are loaded before the watcher is subscribed and built, so the first
            // Rebuild already covers every restored link.
            LoadFromStorage();
            _watcher.SourceChanged += OnSourceFileChanged;
            RebuildWatcher();
        }

        /// <summary>
        /// Releases the file watcher and closes the toast. Failures are ignored because this runs
        /// during teardown.
        /// </summary>
        public void Shutdown()
        {
            try { _watcher?.Dispose(); } catch { }
            try { _toast?.Close(); } catch { }
        }

        // ---------------------------------------------------------------
        // Request plumbing
        // ---------------------------------------------------------------
        private BridgeRequest NewRequest(BridgeRequestType type)
        {
            // Every request carries the same set of callbacks. Each callback marshals itself onto
            // the dispatcher, because the handler may invoke them from Revit's API context.
            return new BridgeRequest
            {
                Type                = type,
                OnLinkCommitted     = OnLinkCommitted,
                OnLinkDeleted       = OnLinkDeleted,
                OnError             = OnError,
                OnStatus            = OnStatus,
                OnStatusesRefreshed = OnStatusesRefreshed,
                OnSchedulesListed   = OnSchedulesListed
            };
        }

        private void Raise(BridgeRequestType type, BridgeLink link = null, string linkId = null, List<string> linkIds = null)
        {
            var request = NewRequest(type);
            request.TargetLink    = link;
            request.TargetLinkId  = linkId;
            request.TargetLinkIds = linkIds;
            _requestQueue.Enqueue(request);
            // Raising the event only signals Revit. The request runs later, when Revit calls the
            // handler, never within this call.
            _externalEvent.Raise();
        }

        private BridgeRowViewModel CreateRow(BridgeLink link)
        {
            var row = new BridgeRowViewModel(link);
            row.AutoSyncChanged += r =>
            {
                // Pending rows exist only in this view model and have no stored link yet, so an
                // auto-sync toggle on them is not persisted. The flag travels with the link when
                // it is applied.
                if (r.IsPending) return;
                Raise(BridgeRequestType.PersistLink, r.Link);
            };
            return row;
        }

        // ---------------------------------------------------------------
        // Collection — raw rows + filtered view
        // ---------------------------------------------------------------
        public ObservableCollection<BridgeRowViewModel> Rows { get; }
        public ICollectionView FilteredRows { get; }

        // ---------------------------------------------------------------
        // Bindable state
        // ---------------------------------------------------------------
        public string StatusText
        {
            get { return _statusText; }
            set { SetProperty(ref _statusText, value); }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    try { FilteredRows?.Refresh(); } catch { }
                }
            }
        }

        public bool IsEmpty { get { return Rows.Count == 0; } }
        public int TotalCount { get { return Rows.Count; } }
        public int LegendCount { get { return Rows.Count(r => r.ViewKind == ViewKind.Legend); } }
        public int ScheduleCount { get { return Rows.Count(r => r.ViewKind == ViewKind.Schedule); } }
        public int DraftingCount { get { return Rows.Count(r => r.ViewKind == ViewKind.Drafting); } }
        // Family-scoped counts (drive the rail badges in the
        // redesigned shell).
        public int TablesCount { get { return Rows.Count(r => FamilyOf(r) == RailFilter.Tables); } }
        public int DocumentsCount { get { return Rows.Count(r => FamilyOf(r) == RailFilter.Documents); } }
        public int ImagesCount { get { return Rows.Count(r => FamilyOf(r) == RailFilter.Images); } }
        /// <summary>
        /// Maps a source type to its rail family. Any type not listed here falls into Tables, so a
        /// new SourceType appears under Tables until it is added.
        /// </summary>
        private static RailFilter FamilyOf(BridgeRowViewModel row)
        {
            switch (row.Source)
            {
                case SourceType.Excel:
                case SourceType.CSV:    return RailFilter.Tables;
                case SourceType.Word:
                case SourceType.PDF:    return RailFilter.Documents;
                case SourceType.Image:  return RailFilter.Images;
                default:                return RailFilter.Tables;
            }
        }

        // ---------------------------------------------------------------
        // Search filter
        // ---------------------------------------------------------------
        private bool MatchesSearch(object item)
        {
            var row = item as BridgeRowViewModel;
            // Anything in the view that is not a row is always shown.
            if (row == null) return true;

            // Family filter first — single-select, additive with
            // the search box so users can both filter to "Tables" AND
            // type to narrow further.
            if (_activeFilter != RailFilter.All && FamilyOf(row) != _activeFilter)
                return false;
            // Pill-based health-status filter. Additive with
            // family + search.
            switch (_activeStatus)
            {
                case StatusFilter.Synced:   if (row.Status != LinkStatus.Synced)   return false; break;
                case StatusFilter.Outdated: if (row.Status != LinkStatus.Outdated) return false; break;
                case StatusFilter.Broken:   if (row.Status != LinkStatus.Broken)   return false; break;
                case StatusFilter.Pending:  if (row.Status != LinkStatus.Pending)  return false; break;
            }

            // With no search text, the family and status checks above decide on their own. The
            // search text is trimmed, so "  csv " matches the same rows as "csv".
            if (string.IsNullOrWhiteSpace(SearchText)) return true;

            string needle = SearchText.Trim();
            // Source and ViewKind are matched by their enum names, so typing "Schedule" or "Excel"
            // filters by kind or type as well as by name and path.
            return Contains(row.ViewName, needle)
                || Contains(row.SourcePath, needle)
                || Contains(row.WorksheetName, needle)
                || Contains(row.Source.ToString(), needle)
                || Contains(row.ViewKind.ToString(), needle);
        }

        private static bool Contains(string haystack, string needle)
        {
            // A null or empty field never matches, even for a search that would match anything.
            if (string.IsNullOrEmpty(haystack)) return false;
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Pending-row count for the toolbar pill.
        public int PendingCount { get { return Rows.Count(r => r.IsPending); } }
        /// <summary>
        /// Pending means staged by Add Tables and not yet created in Revit.
        /// </summary>
        private bool HasPending() { return Rows.Any(r => r.IsPending); }

        // ---------------------------------------------------------------
        // Actions
        // ---------------------------------------------------------------

        private void AddTables()
        {
            SheetBridgeLog.Write("VM.AddTables", "begin");
            if (_showAddSourceDialog == null)
            {
                SheetBridgeLog.Write("VM.AddTables", "no dialog factory");
                return;
            }
            var vm = new AddSourceViewModel();
            bool? ok = _showAddSourceDialog(vm);
            SheetBridgeLog.Write("VM.AddTables", "dialog returned: result=" + ok + ", hasResult=" + (vm.Result != null));
            // A cancelled dialog or a missing Result stages nothing.
            if (ok != true || vm.Result == null) return;
            // Remember intent to open the newly-created view once the
            // commit round-trip returns, keyed on the link's Id.
            if (vm.OpenAfterCreate && !string.IsNullOrEmpty(vm.Result.Id))
                _pendingOpenIds.Add(vm.Result.Id);
            // Stage the link locally instead of firing a CreateLink
            // external event. The commit is deferred to ApplyPending so the
            // user can batch tables in one go. The row still renders as a
            // "Pending" row so there's visual feedback that the tables are
            // queued up for creation.
            vm.Result.Status = LinkStatus.Pending;
            // The link is staged only as a local Pending row. Nothing reaches Revit until
            // ApplyPending runs.
            Rows.Add(CreateRow(vm.Result));
            RaiseCounts();
            int pending = Rows.Count(r => r.IsPending);
            StatusText = "Staged \"" + vm.Result.ViewName + "\" — " + pending + " pending. Press Apply to commit.";
            SheetBridgeLog.Write("VM.AddTables", "row staged as Pending, total pending=" + pending);
        }

        /// <summary>
        /// Starts an Apply batch. The counters are reset for this batch, then the rows are created
        /// strictly one at a time: each commit or error callback triggers the next request.
        /// </summary>
        private void ApplyPending()
        {
            if (_isApplying) return;
            // The batch size is fixed here. For example, with 3 rows pending, _applyTotal is 3,
            // and the summary reports against that number even if more rows are staged before the
            // batch ends.
            var pending = Rows.Where(r => r.IsPending).ToList();
            if (pending.Count == 0) return;
            _isApplying = true;
            _applyTotal     = pending.Count;
            _applyOk        = 0;
            _applyFail      = 0;
            _applyFailNames = new List<string>();
            StatusText = "Applying " + _applyTotal + " pending row(s)…";
            SheetBridgeLog.Write("VM.ApplyPending", "begin batch n=" + _applyTotal);
            ApplyNextPending();
        }

        private void ApplyNextPending()
        {
            // The next row is always the first one still pending. A created row is replaced by a
            // committed row, and a failed row is marked Broken, so either way it drops out of this
            // query and the loop ends.
            var next = Rows.FirstOrDefault(r => r.IsPending);
            if (next == null)
            {
                ShowApplyResult();
                return;
            }
            Raise(BridgeRequestType.CreateLink, next.Link);
        }

        private void ShowApplyResult()
        {
            // The totals are copied into locals before the fields are cleared, because the dialog
            // text is built from these copies.
            int   total   = _applyTotal;
            int   ok      = _applyOk;
            int   fail    = _applyFail;
            var   names   = _applyFailNames ?? new List<string>();
            // Clear the in-flight flag and counters up-front so the
            // next ApplyPending click starts a fresh batch.
            _isApplying     = false;
            _applyTotal     = 0;
            _applyOk        = 0;
            _applyFail      = 0;
            _applyFailNames = null;

            string headline, body;
            VelmetixConfirmIntent intent;
            if (fail == 0)
            {
                // Example: with 3 rows where 1 fails, neither branch above applies and the
                // headline reads "2 of 3 views added".
                headline = ok == 1 ? "View added" : ok + " views added";
                body     = "All " + ok + " pending row(s) committed to Revit successfully.";
                intent   = VelmetixConfirmIntent.Info;
                StatusText = headline;
            }
            else if (ok == 0)
            {
                headline = "Apply failed for " + fail + " row(s)";
                body     = "All pending rows failed:\n• " + string.Join("\n• ", names);
                intent   = VelmetixConfirmIntent.Danger;
                StatusText = "Apply failed for " + fail + "/" + total + ".";
            }
            else
            {
                headline = ok + " of " + total + " views added";
                body     = fail + " row(s) failed:\n• " + string.Join("\n• ", names);
                intent   = VelmetixConfirmIntent.Warning;
                StatusText = "Apply: " + ok + "/" + total + " succeeded.";
            }
            // VELMETIX-styled modal via the shared host.
            // Marshal via BeginInvoke so the current call stack
            // unwinds before the WPF window opens.
            DispatcherBeginInvoke(() =>
                VelmetixConfirmDialog.ShowInfo("SheetBridge — Apply Result", headline, body, intent, OwnerHandleOrZero()));
        }

        /// <summary>
        /// Returns the owner window's HWND, or zero when no owner window is found or the lookup
        /// throws. Zero lets the dialog open without a parent.
        /// </summary>
        private nint OwnerHandleOrZero()
        {
            try
            {
                var w = FindOwnerWindow();
                return w == null ? IntPtr.Zero : new WindowInteropHelper(w).Handle;
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Review and Edit &amp; Push act on CurrentRow, or else on the first checked row. They are
        /// enabled only for Excel and CSV sources.
        /// </summary>
        private bool CanReviewChanges()
        {
            var row = CurrentRow ?? Rows.FirstOrDefault(r => r.IsSelected);
            return row != null && (row.Source == SourceType.Excel || row.Source == SourceType.CSV);
        }

        private void ReviewChanges()
        {
            var row = CurrentRow ?? Rows.FirstOrDefault(r => r.IsSelected);
            if (row?.Link == null) return;
            var link = row.Link;

            // Without a stored baseline there is nothing to diff against. The message points the
            // user to Resync, which captures one.
            var baseline = ContentSnapshotService.TryLoad(link.Id);
            if (baseline == null)
            {
                OnStatus("No baseline captured yet — Resync once to enable change tracking.");
                return;
            }
            // Excel and CSV sources each have their own reader.
            ISourceReader reader = link.Source == SourceType.Excel ? (ISourceReader)_diffExcelReader
                                 : link.Source == SourceType.CSV   ? _diffCsvReader
                                 : null;
            if (reader == null)
            {
                OnStatus("Change tracking supports Excel / CSV sources.");
                return;
            }
            if (string.IsNullOrEmpty(link.SourcePath) || !File.Exists(link.SourcePath))
            {
                OnStatus("Source file not found — can't compute changes.");
                return;
            }

            StatusText = "Reading changes…";
            // The source is read on a background STA thread; the diff and the
            // dialog run back on the dispatcher.
            StaWorker.Run(() =>
            {
                PreviewData capCurrent = null; string capErr = null;
                try
                {
                    // Passing int.MaxValue for both limits reads the whole region, so the diff
                    // covers every row instead of a preview page.
                    capCurrent = reader.ReadPreview(link.SourcePath, link.WorksheetName,
                        link.Region, link.RegionName, int.MaxValue, int.MaxValue);
                }
                catch (Exception ex) { capErr = ex.Message; }
                DispatcherBeginInvoke(() =>
                {
                    StatusText = "Ready.";
                    if (capErr != null) { OnStatus("Could not read source for diff: " + capErr); return; }
                    if (capCurrent == null || capCurrent.RowCount == 0)
                    { OnStatus("Source returned no rows."); return; }
                    // Aggregate per-link filter / sort / exclude before diffing.
                    var transformed = capCurrent;
                    try { transformed = PreviewDataTransform.Apply(transformed, link); } catch { }
                    var current = ContentSnapshotService.ToGrid(transformed);
                    var diff = TableDiff.Compute(baseline, current);
                    try
                    {
                        // The dialog is modal. Resync from inside it queues an UpdateLink for this
                        // link only.
                        var dlg = new DiffDialog(link.ViewName, diff) { Owner = FindOwnerWindow() };
                        dlg.ResyncRequested += (s, e) =>
                        {
                            StatusText = "Resyncing: " + link.ViewName + "…";
                            Raise(BridgeRequestType.UpdateLink, link);
                        };
                        dlg.ShowDialog();
                    }
                    catch (Exception ex) { OnError("Review Changes", ex.Message); }
                });
            });
        }

        // ---------------------------------------------------------------
        // Edit + Push
        // ---------------------------------------------------------------
        private void EditPush()
        {
            var row = CurrentRow ?? Rows.FirstOrDefault(r => r.IsSelected);
            if (row?.Link == null) return;
            var link = row.Link;
            // Excel + CSV only; guards the context menu and any
            // programmatic entry.
            if (link.Source != SourceType.Excel && link.Source != SourceType.CSV)
            {
                OnStatus("Edit & Push supports Excel / CSV sources.");
                return;
            }
            // The source file must exist before any dialog opens.
            if (string.IsNullOrEmpty(link.SourcePath) || !File.Exists(link.SourcePath))
            { OnStatus("Source file not found."); return; }
            // Refuse to open an editable round-trip against a link that
            // already has a filter or sort set — the rows shown would not be in
            // the source file's order, so edits would land on the wrong rows.
            bool hasFilter = !string.IsNullOrWhiteSpace(link.FilterExpression);
            bool hasSort   = !string.IsNullOrWhiteSpace(link.SortColumn);
            // Both the filter and the sort count, because either one changes row order or row
            // count compared with the file.
            if (hasFilter || hasSort)
            {
                string which = (hasFilter && hasSort) ? "a filter and a sort"
                              : hasFilter              ? "a filter"
                              :                            "a sort";
                OnError("Edit & Push",
                    "This link has " + which + " applied, so the rows you see are not " +
                    "in the source file's order. Editing them would write to the wrong rows.\n\n" +
                    "Clear the filter/sort on the link (Tune), push your edits, then set it again.");
                return;
            }
            try
            {
                if (link.Source == SourceType.Excel)
                {
                    // The Excel dialog is given the link and nothing else, so it does its own
                    // reading. A successful push marks the row Outdated, because the Revit view
                    // still shows the old content.
                    var sfDlg = new SfEditPushDialog(link) { Owner = FindOwnerWindow() };
                    sfDlg.PushedToSource += (s, e) =>
                    {
                        row.Status = LinkStatus.Outdated;
                        StatusText = "Source updated — Resync to refresh the Revit view.";
                    };
                    sfDlg.ShowDialog();
                    return;
                }
                // CSV: load on a background STA thread via the CSV reader,
                // then open the dialog against that grid.
                StatusText = "Reading source…";
                // The baseline is loaded on the UI thread before the worker starts, so the lambda
                // captures a fixed value. It may be null when nothing has been captured yet.
                var csvBaseline = ContentSnapshotService.TryLoad(link.Id);
                StaWorker.Run(() =>
                {
                    PreviewData capCurrent = null; string capErr = null;
                    try { capCurrent = _diffCsvReader.ReadPreview(link.SourcePath, link.WorksheetName, link.Region, link.RegionName, int.MaxValue, int.MaxValue); }
                    catch (Exception ex) { capErr = ex.Message; }
                    DispatcherBeginInvoke(() =>
                    {
                        StatusText = "Ready.";
                        if (capErr != null) { OnError("Edit & Push", capErr); return; }
                        if (capCurrent == null || capCurrent.RowCount == 0)
                        { OnStatus("Source returned no rows."); return; }
                        // The grid is built from the untransformed read, so the editor cells line
                        // up with the file's own rows.
                        var grid = ContentSnapshotService.ToGrid(capCurrent).Cells;
                        var dlg = new EditPushDialog(link, grid, csvBaseline) { Owner = FindOwnerWindow() };
                        dlg.PushedToSource += (s, e) =>
                        {
                            row.Status = LinkStatus.Outdated;
                            StatusText = "Source updated — Resync to refresh the Revit view.";
                        };
                        dlg.ShowDialog();
                    });
                });
            }
            catch (Exception ex) { OnError("Edit & Push", ex.Message); }
        }

        private void EditSelected()
        {
            if (_showAddSourceDialog == null) return;
            // The command is enabled only when exactly one row is selected, so the first selected
            // row is that row.
            var row = Rows.FirstOrDefault(r => r.IsSelected);
            if (row?.Link == null) return;

            var vm = new AddSourceViewModel(row.Link);
            bool? ok = _showAddSourceDialog(vm);
            if (ok != true || vm.Result == null) return;

            // Editing a pending row (not yet committed to Revit) just
            // replaces its cached link in place instead of firing UpdateLink —
            // no Revit element exists yet to update.
            if (row.IsPending)
            {
                vm.Result.Status = LinkStatus.Pending;
                int idx = Rows.IndexOf(row);
                // Replacing the item, rather than changing it, makes a new row view model wired to
                // the edited link, with the AutoSyncChanged hook attached.
                if (idx >= 0) Rows[idx] = CreateRow(vm.Result);
                StatusText = "Updated pending row \"" + vm.Result.ViewName + "\".";
                RaiseCounts();
                return;
            }

            StatusText = "Updating view: " + vm.Result.ViewName + "…";
            Raise(BridgeRequestType.UpdateLink, vm.Result);
        }

        // ---------------------------------------------------------------
        // Export Schedule
        // ---------------------------------------------------------------
        private void ExportSchedule()
        {
            if (_showExportDialog == null) return;
            StatusText = "Reading schedules…";
            // The schedules can only be read inside the Revit API context, so listing them is a
            // request. The dialog opens in OnSchedulesListed.
            Raise(BridgeRequestType.ListSchedules);
        }

        private void OnSchedulesListed(List<ScheduleRef> schedules)
        {
            // This fires from inside the External Event handler.
            // Open the dialog only after the call stack has unwound; the export
            // then runs as a separate request.
            DispatcherBeginInvoke(() =>
            {
                // The null check is repeated because this code runs later, on the dispatcher.
                if (_showExportDialog == null) return;
                StatusText = "Ready.";
                var vm = new ExportScheduleViewModel(schedules ?? new List<ScheduleRef>());
                var ok = _showExportDialog(vm);
                if (ok != true || vm.Result == null) return;
                StatusText = "Exporting: " + vm.Result.ViewName + "…";
                Raise(BridgeRequestType.ExportSchedule, vm.Result);
            });
        }


        private void UpdateSelected()
        {
            var rows = Rows.Where(r => r.IsSelected).ToList();
            if (rows.Count == 0) return;

            // Only selections of 5 rows or more ask for confirmation. Smaller updates run at once.
            if (rows.Count >= 5)
            {
                if (!VelmetixConfirmDialog.Show("SheetBridge — Update",
                    "Update " + rows.Count + " views?",
                    "Each view's source file will be re-read and the view re-rendered. This is non-destructive but can take a while for large tables.",
                    "Update", "Cancel", OwnerHandleOrZero()))
                    return;
            }

            StatusText = "Updating " + rows.Count + " view(s)…";
            // One row uses UpdateLink with the full link. Several rows use UpdateMany with Ids
            // only.
            if (rows.Count == 1)
            {
                Raise(BridgeRequestType.UpdateLink, rows[0].Link);
            }
            else
            {
                var ids = rows.Select(r => r.Link.Id).ToList();
                Raise(BridgeRequestType.UpdateMany, linkIds: ids);
            }
        }

        private void DeleteSelected()
        {
            var rows = Rows.Where(r => r.IsSelected).ToList();
            if (rows.Count == 0) return;

            // Apply: any pending (un-committed) rows in the selection are
            // dropped locally with no external event and no confirm modal — they
            // exist only on this VM and never reached Revit.
            var pending = rows.Where(r => r.IsPending).ToList();
            var committed = rows.Where(r => !r.IsPending).ToList();
            if (pending.Count > 0)
            {
                foreach (var p in pending)
                {
                    Rows.Remove(p);
                    _pendingOpenIds.Remove(p.Link.Id);
                }
                int remaining = Rows.Count(r => r.IsPending);
                if (committed.Count == 0)
                {
                    StatusText = pending.Count == 1
                        ? "Cancelled pending row."
                        : "Cancelled " + pending.Count + " pending row(s).";
                    if (remaining > 0) StatusText += " — " + remaining + " pending remaining.";
                    RaiseCounts();
                    return;
                }
                // Mixed selection — keep going and process the committed half
                // through the normal Delete flow below.
                RaiseCounts();
            }
            if (committed.Count == 0) return;

            string title = committed.Count == 1
                ? "Delete \"" + committed[0].ViewName + "\"?"
                : "Delete " + committed.Count + " views?";
            if (!VelmetixConfirmDialog.Show("SheetBridge — Delete",
                title,
                "This removes the Revit view AND the SheetBridge link. The source Excel / Word / PDF file is NOT touched.",
                "Delete", "Cancel", VelmetixConfirmIntent.Danger, OwnerHandleOrZero()))
                return;

            // From here on only committed rows go to Revit. Pending ones were already removed
            // above.
            rows = committed;

            StatusText = "Removing " + rows.Count + " row(s)…";
            if (rows.Count == 1)
            {
                // Rows are not removed here. They disappear when OnLinkDeleted reports each Id.
                Raise(BridgeRequestType.DeleteLink, linkId: rows[0].Link.Id);
            }
            else
            {
                var ids = rows.Select(r => r.Link.Id).ToList();
                Raise(BridgeRequestType.DeleteMany, linkIds: ids);
            }
        }

        // "Open source file" — runs against the first selected row.
        private void OpenSelectedFile()
        {
            var row = Rows.FirstOrDefault(r => r.IsSelected);
            if (row == null) return;
            try
            {
                // A missing file is skipped with no message. Only exceptions from launching reach
                // OnError.
                if (System.IO.File.Exists(row.SourcePath))
                {
                    var psi = new System.Diagnostics.ProcessStartInfo(row.SourcePath) { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                }
            }
            catch (Exception ex) { OnError("Open File", ex.Message); }
        }

        // "Open folder" — reveals the source dir in Explorer.
        private void OpenSelectedFolder()
        {
            var row = Rows.FirstOrDefault(r => r.IsSelected);
            if (row == null) return;
            try
            {
                string dir = System.IO.Path.GetDirectoryName(row.SourcePath);
                // GetDirectoryName returns null for a root path or an empty path, which is why the
                // check is needed.
                if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                {
                    var psi = new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                }
            }
            catch (Exception ex) { OnError("Open Folder", ex.Message); }
        }

        private void OpenSelectedView()
        {
            var row = Rows.FirstOrDefault(r => r.IsSelected);
            if (row == null) return;
            StatusText = "Opening view: " + row.ViewName;
            Raise(BridgeRequestType.ActivateView, link: row.Link);
        }

        private void OpenSelectedSnapshots()
        {
            // Reveal the first selected link's snapshot folder in
            // Explorer.
            var row = Rows.FirstOrDefault(r => r.IsSelected);
            if (row == null) return;
            try
            {
                string dir = SnapshotService.GetLinkSnapshotDir(row.Link.Id);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    StatusText = "No snapshots yet for: " + row.ViewName;
                    return;
                }
                var psi = new ProcessStartInfo(dir) { UseShellExecute = true };
                Process.Start(psi);
                StatusText = "Opened snapshots folder.";
            }
            catch (Exception ex) { OnError("Open Snapshots", ex.Message); }
        }

        /// <summary>
        /// Acts only on rows the current filters let through. Hidden rows keep their selection.
        /// </summary>
        private void SetAllSelected(bool value)
        {
            // Select all / Clear act on the visible (search-filtered)
            // rows so the user can narrow the list first, then bulk-act.
            if (FilteredRows == null)
            {
                foreach (var r in Rows) r.IsSelected = value;
                return;
            }
            // The view is copied to a list first, because changing IsSelected can refresh the view
            // while it is being enumerated.
            foreach (var item in FilteredRows.Cast<BridgeRowViewModel>().ToList())
                item.IsSelected = value;
        }

        private void RefreshAllStatuses()
        {
            StatusText = "Refreshing…";
            Raise(BridgeRequestType.RefreshStatuses);
        }

        private void OnStatusesRefreshed(List<BridgeLink> freshLinks)
        {
            if (freshLinks == null) return;
            // Invoke runs synchronously, so the rows are updated before the handler's callback
            // returns.
            DispatcherInvoke(() =>
            {
                // ToDictionary throws on duplicate Ids. The throw is caught and logged by
                // DispatcherInvoke, and in that case no row is updated. Rows with no fresh entry
                // keep their old status.
                var byId = freshLinks.ToDictionary(l => l.Id, l => l);
                foreach (var row in Rows)
                {
                    BridgeLink fresh;
                    if (byId.TryGetValue(row.Link.Id, out fresh))
                    {
                        // Update both the stored link and the row so bindings refresh.
                        row.Link.Status = fresh.Status;
                        row.Status      = fresh.Status;
                    }
                }
                int outdated = Rows.Count(r => r.Status == LinkStatus.Outdated);
                int broken   = Rows.Count(r => r.Status == LinkStatus.Broken);
                StatusText = broken > 0
                    ? "Refreshed — " + outdated + " outdated, " + broken + " broken (select + Delete to clean up)."
                    : "Refreshed — " + outdated + " outdated, all good.";
            });
        }

        // The Relative checkbox is a per-link flag. Click toggles the flag on all
        // selected committed rows and fires a PersistLink request per row.
        private void TogglePathStyle()
        {
            // Refuse to convert to relative when the doc has no folder yet (unsaved model).
            // The user can still toggle OFF since they're going to absolute.
            string modelDir = null;
            try
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                modelDir = RelativePathUtil.ModelDirectory(doc);
            }
            catch { }

            // The saved-model check applies only when some selected row would switch to relative.
            // Switching only back to absolute works on an unsaved model.
            bool anyNeedsRelative = Rows.Any(r => r.IsSelected && !r.IsPending && !r.Link.IsRelativePath);
            if (anyNeedsRelative && string.IsNullOrEmpty(modelDir))
            {
                StatusText = "Save the Revit model first — relative paths are stored relative to its folder.";
                return;
            }

            int changed = 0;
            foreach (var row in Rows.Where(r => r.IsSelected && !r.IsPending))
            {
                // Each selected row is flipped on its own, so a mixed selection swaps state row by
                // row rather than all being set to one value.
                row.Link.IsRelativePath = !row.Link.IsRelativePath;
                // Each row is persisted through its own request.
                Raise(BridgeRequestType.PersistLink, link: row.Link);
                changed++;
            }
            if (changed == 0)
            {
                StatusText = "Nothing to change — pending rows have no saved path yet.";
                return;
            }
            // Tally the new state for the status line.
            int rel = Rows.Count(r => r.IsSelected && !r.IsPending && r.Link.IsRelativePath);
            StatusText = rel > 0
                ? changed + " row(s) switched — " + rel + " now stored relative to the model folder."
                : changed + " row(s) switched back to absolute paths.";
        }

        // ---------------------------------------------------------------
        // External Event round-trip
        // ---------------------------------------------------------------

        private void LoadFromStorage()
        {
            try
            {
                // With no active document, the panel starts empty and the status stays "Ready.".
                var doc = _uiapp?.ActiveUIDocument?.Document;
                if (doc == null) return;
                // Load the stored links, then compute live status per link so
                // restored rows aren't stuck with the last-save snapshot.
                var links = LinkStorage.LoadAll(doc);
                // Statuses are recomputed against the document before the rows are built, so the
                // restored rows show current health rather than the status that was saved.
                SyncEngine.RefreshStatuses(links, doc);
                foreach (var link in links)
                    Rows.Add(CreateRow(link));
                if (Rows.Count > 0)
                {
                    int outdated = Rows.Count(r => r.Status == LinkStatus.Outdated);
                    int broken   = Rows.Count(r => r.Status == LinkStatus.Broken);
                    string suffix = string.Empty;
                    if (outdated > 0) suffix += " — " + outdated + " outdated";
                    if (broken   > 0) suffix += " — " + broken   + " broken";
                    StatusText = "Loaded " + Rows.Count + " link(s)" + suffix + ".";
                }
                SheetBridgeLog.Write("VM.LoadFromStorage", "loaded " + Rows.Count + " link(s)");
            }
            catch (Exception ex) { SheetBridgeLog.Exception("VM.LoadFromStorage", ex); }
        }

        /// <summary>
        /// Called for creates, updates and apply commits. It adds or replaces the row by Id, then
        /// advances the Apply batch and any open-after-create flag.
        /// </summary>
        private void OnLinkCommitted(BridgeLink link)
        {
            SheetBridgeLog.Write("VM.OnLinkCommitted", "id=" + (link?.Id) + " name=" + (link?.ViewName) + " mode=" + link?.Mode);
            DispatcherInvoke(() =>
            {
                if (link == null) return;
                var existing = Rows.FirstOrDefault(r => r.Link.Id == link.Id);
                if (existing == null)
                {
                    Rows.Add(CreateRow(link));
                    SheetBridgeLog.Write("VM.OnLinkCommitted", "added new row, total=" + Rows.Count);
                }
                else
                {
                    int idx = Rows.IndexOf(existing);
                    bool wasSelected = existing.IsSelected;
                    bool wasCurrent = CurrentRow == existing;
                    // The row is replaced rather than changed so bindings pick up the new link.
                    // The selection and CurrentRow are carried over so the user's focus is kept.
                    var fresh = CreateRow(link);
                    fresh.IsSelected = wasSelected;
                    Rows[idx] = fresh;
                    if (wasCurrent) CurrentRow = fresh;
                    SheetBridgeLog.Write("VM.OnLinkCommitted", "replaced row idx=" + idx);
                }
                RaiseCounts();
                // The watcher is rebuilt because a commit can add a path or change one.
                RebuildWatcher();

                // Tick the apply counter and chain to the next
                // pending row so Apply drains the queue one row at a
                // time, in order.
                if (_applyTotal > 0)
                {
                    _applyOk++;
                    StatusText = "Apply: " + (_applyOk + _applyFail) + "/" + _applyTotal + " done…";
                    ApplyNextPending();
                }

                // "Open view after create" — fires once per flagged Id.
                if (!string.IsNullOrEmpty(link.Id) && _pendingOpenIds.Remove(link.Id))
                {
                    // Background priority lets the row replacement and the apply chain settle
                    // before the view is activated.
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        Raise(BridgeRequestType.ActivateView, link: link);
                    }), DispatcherPriority.Background);
                }
            });
        }

        private void OnLinkDeleted(string id)
        {
            DispatcherInvoke(() =>
            {
                var row = Rows.FirstOrDefault(r => r.Link.Id == id);
                if (row != null) Rows.Remove(row);
                RaiseCounts();
                RebuildWatcher();
            });
        }

        private void RebuildWatcher()
        {
            try
            {
                // Export-mode links are not watched. Their files are outputs, so changes to them
                // should not mark rows Outdated.
                var links = Rows.Select(r => r.Link)
                    .Where(l => l != null && l.Mode != BridgeMode.Export)
                    .ToList();
                // Exceptions from building the watcher are swallowed, so a bad path leaves
                // watching partial instead of breaking the caller.
                _watcher.Rebuild(links);
            }
            catch { }
        }

        private void OnSourceFileChanged(string path)
        {
            // This handler fires from a FileSystemWatcher background
            // thread. Keep the body in a single BeginInvoke so the watcher
            // thread doesn't have to wait between file events.
            DispatcherBeginInvoke(() =>
            {
                if (string.IsNullOrEmpty(path)) return;
                // One file can back several links, so every row using the path is handled
                // together.
                var rows = Rows.Where(r => !r.IsPending && string.Equals(r.SourcePath, path, StringComparison.OrdinalIgnoreCase)).ToList();
                if (rows.Count == 0) return;

                foreach (var row in rows)
                    row.Status = LinkStatus.Outdated;

                // Auto-sync rows update silently; any row without auto-sync
                // brings up the change popup.
                var autoIds = rows.Where(r => r.AutoSync).Select(r => r.Link.Id).ToList();
                // Auto-sync rows are updated in one batched request without any prompt.
                if (autoIds.Count > 0)
                    Raise(BridgeRequestType.UpdateMany, linkIds: autoIds);

                bool anyToPopup = rows.Any(r => !r.AutoSync);
                if (anyToPopup)
                {
                    // Only paths with at least one non-auto-sync row go to the toast, so a mixed
                    // path is both synced and listed.
                    _pendingChangedPaths.Add(path);
                    ShowOrUpdateToast();
                }
            });
        }

        // Show a non-modal toast; if one is already showing, just
        // refresh its text.
        private void ShowOrUpdateToast()
        {
            int n = _pendingChangedPaths.Count;
            string body = n == 1
                ? "1 linked file was changed on disk. Update the linked view?"
                : n + " linked files were changed on disk. Update the linked views?";

            // An open toast is reused and only its count text is updated. Example: a second
            // changed file turns "1 linked file…" into "2 linked files…".
            if (_toast != null && _toast.IsVisible)
            {
                _toast.UpdateBody(body);
                return;
            }

            _toast = new ChangeToastWindow(body);
            _toast.UpdateRequested += (s, e) => UpdateChangedNow();
            // Dismissing the toast drops the collected paths, so later changes start a fresh
            // count.
            _toast.Dismissed      += (s, e) => { _toast = null; _pendingChangedPaths.Clear(); };
            _toast.Show();
        }

        private void UpdateChangedNow()
        {
            // Rows are matched to paths through the set's ignore-case comparer. The set is cleared
            // before raising, so changes during the update begin a new list.
            var ids = Rows
                .Where(r => !r.IsPending && _pendingChangedPaths.Contains(r.SourcePath))
                .Select(r => r.Link.Id)
                .ToList();
            _pendingChangedPaths.Clear();
            if (ids.Count == 0) return;
            Raise(BridgeRequestType.UpdateMany, linkIds: ids);
        }

        /// <summary>
        /// During an Apply batch, any error counts as a failure of the row in flight. Outside a
        /// batch, the error is shown in a dialog.
        /// </summary>
        private void OnError(string title, string body)
        {
            SheetBridgeLog.Write("VM.OnError", title + " — " + body);
            DispatcherInvoke(() =>
            {
                if (_applyTotal > 0)
                {
                    // Tally against the apply summary and mark the failed
                    // pending row as Broken before moving on.
                    _applyFail++;
                    // Only one CreateLink is in flight, and that is always the first pending row,
                    // so this is the row that failed.
                    var failedRow = Rows.FirstOrDefault(r => r.IsPending);
                    if (failedRow != null)
                    {
                        _applyFailNames?.Add(failedRow.ViewName ?? "(unnamed)");
                        // Marking the row Broken takes it out of the pending set. Without this,
                        // ApplyNextPending would retry the same row forever.
                        failedRow.Link.Status = LinkStatus.Broken;
                        failedRow.Status      = LinkStatus.Broken;
                        RaiseCounts();
                    }
                    StatusText = "Apply: " + (_applyOk + _applyFail) + "/" + _applyTotal + " done…";
                    ApplyNextPending();
                }
                else
                {
                    StatusText = body;
                    // VELMETIX-styled info modal (same integration used by Apply / Delete).
                    // Marshal via BeginInvoke so the External Event
                    // Handler stack unwinds before the WPF window opens.
                    DispatcherBeginInvoke(() =>
                        VelmetixConfirmDialog.ShowInfo(title ?? "SheetBridge",
                            title ?? "Operation failed",
                            body, VelmetixConfirmIntent.Warning, OwnerHandleOrZero()));
                }
            });
        }

        private void OnStatus(string text)
        {
            DispatcherInvoke(() => { StatusText = text ?? string.Empty; });
        }

        // Marshalling helper — runs inline when already on the UI thread
        // (CheckAccess short-circuit), otherwise invokes synchronously.
        private void DispatcherInvoke(Action action)
        {
            if (action == null) return;
            try
            {
                // This runs inline when already on the UI thread, which avoids a deadlock from
                // calling Invoke from the dispatcher's own thread. When no dispatcher was
                // captured, it runs on the calling thread.
                if (_dispatcher == null || _dispatcher.CheckAccess()) action();
                else _dispatcher.Invoke(action);
            }
            catch (Exception ex) { SheetBridgeLog.Exception("VM.Dispatch", ex); }
        }

        // Asynchronous marshalling for callbacks that fire from
        // inside an External Event handler or a FileSystemWatcher event.
        // BeginInvoke returns immediately; the action runs after the current
        // call stack has unwound.
        private void DispatcherBeginInvoke(Action action)
        {
            if (action == null) return;
            try
            {
                // This always queues the action, even when the caller is on the UI thread, so the
                // action runs after the current stack has unwound.
                if (_dispatcher == null) action();
                else _dispatcher.BeginInvoke(action);
            }
            catch (Exception ex) { SheetBridgeLog.Exception("VM.Dispatch", ex); }
        }

        // Resolves a window the SheetBridge modals can parent from.
        //
        // Preference order:
        //   1. Explicit ownerWindow passed at construction.
        //   2. Any currently-open SheetBridgeWindow in Application.Current.Windows.
        //   3. Null.
        private Window FindOwnerWindow()
        {
            if (_ownerWindow != null) return _ownerWindow;
            try
            {
                var app = Application.Current;
                if (app == null) return null;
                // Falls back to the first open SheetBridgeWindow. Returns null when there is no
                // WPF Application, as inside a host without one.
                foreach (Window w in app.Windows)
                    if (w is SheetBridgeWindow) return w;
            }
            catch { }
            return null;
        }

        private bool HasSelection() { return Rows.Any(r => r.IsSelected); }
        /// <summary>
        /// A single selection means exactly one row is checked. Zero rows, or two or more, disable
        /// the single-row commands.
        /// </summary>
        private bool HasSingleSelection() { return Rows.Count(r => r.IsSelected) == 1; }

        /// <summary>
        /// Raises change notifications for every value computed from Rows. These getters count on
        /// each read, so they need explicit notification whenever Rows or a row's kind changes.
        /// </summary>
        private void RaiseCounts()
        {
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(LegendCount));
            OnPropertyChanged(nameof(ScheduleCount));
            OnPropertyChanged(nameof(DraftingCount));
            OnPropertyChanged(nameof(TablesCount));
            OnPropertyChanged(nameof(DocumentsCount));
            OnPropertyChanged(nameof(ImagesCount));
            OnPropertyChanged(nameof(PendingCount));
            OnPropertyChanged(nameof(IsEmpty));
        }
    }
}

/*
 * Drives a WPF hub window for Revit that lets the user pick categories and parameters, binds named
 * profiles and schedules to linked Excel files, and imports their values back into the model.
 * Revit work is never done directly: the window fills the single shared _request object and raises
 * an external event, and Revit then runs the handler in its own API context. A file watcher
 * reports changed linked paths. The handler first matches them against project-level profile
 * bindings and, only when none match, against schedule bindings. It then refreshes the stored file
 * metadata and may prompt for an import, which for profiles is first checked against the last
 * export snapshot. An Idling handler, throttled to once per 250 ms, watches for a new project key
 * and for selection-count changes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Syncfusion.UI.Xaml.Spreadsheet;
using Syncfusion.XlsIO;
using PelveRio.Core.Utils;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.LiveEdit;
using PelveRio.ParaFlow.Persistence;
using PelveRio.ParaFlow.UI;
using PelveRio.ParaFlow.Profiles;
using PelveRio.ParaFlow.Watcher;

namespace PelveRio.ParaFlow.Lab
{
    // ParaFlow — the ParaFlow sync hub: Selection→Rail authoring, named profiles +
    // batch, Schedules, change tracking, conflict diff, inline edit grid.
    public partial class ColumnRailWindow : Window
    {
        private List<LiveGridSheet> _liveSheets = new List<LiveGridSheet>();
        /// <summary>
        /// The four copy-source bounds all start at -1, a value below any valid row or column
        /// index.
        /// </summary>
        private int _copySrcTop = -1;
        private int _copySrcLeft = -1;
        private int _copySrcBottom = -1;
        private int _copySrcRight = -1;
        private readonly List<EditBatch> _undoList = new List<EditBatch>();
        private readonly List<EditBatch> _redoList = new List<EditBatch>();
        private int _navAnchorR = -1;
        private int _navAnchorC = -1;
        private int _navCurR = -1;
        private int _navCurC = -1;
        private int _apoRow = -1;
        private int _apoCol = -1;
        /// <summary>
        /// Keyed by worksheet object, so a lookup finds the live sheet only for the exact
        /// IWorksheet instance that was registered.
        /// </summary>
        private readonly Dictionary<IWorksheet, LiveGridSheet> _xlsToSheet = new Dictionary<IWorksheet, LiveGridSheet>();
        /// <summary>
        /// A HashSet, so each SpreadsheetGrid can be recorded at most once however often
        /// HookAllGrids runs.
        /// </summary>
        private readonly HashSet<SpreadsheetGrid> _hookedGrids = new HashSet<SpreadsheetGrid>();
        private readonly ApiActionHandler _apiAction = new ApiActionHandler();

        /// <summary>
        /// The scope starts at ActiveView until the user picks another scope.
        /// </summary>
        private ScopeMode _scope = ScopeMode.ActiveView;
        /// <summary>
        /// One request instance is handed to the sync handler at construction and reused, so each
        /// import overwrites its fields just before the event is raised.
        /// </summary>
        private readonly ParamSyncRequest _request = new ParamSyncRequest();
        private readonly LabActionHandler _labAction = new LabActionHandler();

        /// <summary>
        /// _allCats holds every category row and is what CheckCategoriesByIds walks, while the list
        /// control is bound to the separate _catView collection.
        /// </summary>
        private readonly List<CatRow> _allCats = new List<CatRow>();
        private readonly ObservableCollection<CatRow> _catView = new ObservableCollection<CatRow>();
        /// <summary>
        /// Same split as the categories: _poolAll is the full parameter pool and _poolView is the
        /// collection ParamList displays.
        /// </summary>
        private readonly List<ParamRow> _poolAll = new List<ParamRow>();
        private readonly ObservableCollection<ParamRow> _poolView = new ObservableCollection<ParamRow>();
        private readonly ObservableCollection<RailField> _rail = new ObservableCollection<RailField>();

        // ---- Schedules tab state ----
        private readonly List<SchedRow> _allScheds = new List<SchedRow>();
        private readonly ObservableCollection<SchedRow> _schedView = new ObservableCollection<SchedRow>();
        private readonly ObservableCollection<SchedField> _schedFields = new ObservableCollection<SchedField>();

        public ColumnRailWindow(UIApplication uiapp)
        {
            _uiapp = uiapp;
            // ExternalEvent.Create must run inside a Revit API context, so the window has to be
            // constructed from one, such as a command; all three events are created here for that
            // reason.
            _extEvent = ExternalEvent.Create(new PelveRio.ParaFlow.UI.ParamSyncExternalEventHandler(_request));
            _labActionEvent = ExternalEvent.Create(_labAction);
            _apiActionEvent = ExternalEvent.Create(_apiAction);
            // The starting project key is recorded here so the Idling watchdog can detect a switch
            // to another document; if reading it throws, the key keeps its default value.
            try { _lastProjectKey = ProjectLinkStore.GetProjectKey(uiapp?.ActiveUIDocument?.Document); } catch { }

            // InitializeComponent must run before the ItemsSource assignments below, because the
            // named list controls exist only after it.
            InitializeComponent();

            CatList.ItemsSource = _catView;
            ParamList.ItemsSource = _poolView;
            RailList.ItemsSource = _rail;

            SchedList.ItemsSource = _schedView;
            SchedFieldList.ItemsSource = _schedFields;

            WireRequestCallbacks();

            // 监听 LinkedFilePath 变化。
            _watcher = new ParaFlowWatchService(Dispatcher);
            // Every change the watcher reports on a linked path is routed to OnLinkedFileChanged.
            _watcher.SourceChanged += OnLinkedFileChanged;

            try
            {
                // Subscription failures are swallowed so the window still opens, just without idle
                // polling or auto-close.
                _uiapp.Idling                    += Uiapp_Idling;
                _uiapp.ApplicationClosing        += OnApplicationClosing;
                _uiapp.Application.DocumentClosing += OnDocumentClosing;
            }
            catch { }

            RebuildRailHead();
            LoadCategories();
            LoadPresets();

            if (LiveEditGrid != null)
            {
                LiveEditGrid.AllowFiltering = true;
                LiveEditGrid.AllowFormulaRangeSelection = true;
                LiveEditGrid.AllowCellContextMenu = true;
                LiveEditGrid.AllowZooming = true;
                LiveEditGrid.FormulaBarVisibility = System.Windows.Visibility.Visible;
                LiveEditGrid.PreviewKeyDown += LiveEditGrid_PreviewKeyDown;
                // Hooks are re-applied whenever a workbook loads or a sheet is added, so grids
                // created after construction also receive handlers.
                LiveEditGrid.WorkbookLoaded += (s, ev) => HookAllGrids();
                LiveEditGrid.WorksheetAdded += (s, ev) => HookAllGrids();
            }

            // _uiReady is set only after setup, and Uiapp_Idling returns early until then, so
            // polling never touches half-built controls.
            _uiReady = true;
            try { ApplyFamilyDocumentGuards(); } catch { }
            ApplyParamFilter();
            RefreshLinkBar();
            ShowLiveEditEmptyState();
            UpdateLiveEditDirtyCounter();
            UpdateLiveEditEntryButtons();
            UpdateSummary();

            // TearDown runs once the window has actually closed, whether the user closed it or the
            // closing handlers did.
            Closed += (s, e) => TearDown();
        }

        // 返回 false 表示用户取消
        private bool CheckConflictsBeforeImport(string filePath)
        {
            // Returns true to let the import proceed. Every missing precondition also returns
            // true: no current profile, a blank path, no document, an empty snapshot, no checked
            // categories or no collected elements. Only a dialog the user cancels returns false.
            try
            {
                if (_currentProfile == null) return true;
                if (string.IsNullOrWhiteSpace(filePath)) return true;
                var doc = _uiapp?.ActiveUIDocument?.Document; if (doc == null) return true;

                // 上次导出值的 snapshot — 没有 snapshot 就视为没 baseline, 跳过冲突检测直接放行
                var snap = SnapshotStore.Load(_currentProfile.Name);
                if (snap?.Values == null || snap.Values.Count == 0) return true;

                var cats = GetCheckedCategories();
                if (cats == null || cats.Count == 0) return true;

                var catIds = cats.Select(x => x.CategoryId).Where(id => id != null).ToList();
                if (catIds.Count == 0) return true;

                var elements = ElementCollectorService.CollectElementsByCategoryIds(_uiapp, GetScopeMode(), catIds);
                if (elements == null || elements.Count == 0) return true;

                // The reader pulls values from the workbook, and ConflictDetector compares them
                // with the snapshot and with the model values produced by the lambda below.
                var reader = new ExcelUidValueReader(filePath);

                var conflicts = ConflictDetector.Detect(_currentProfile, reader, elements, (el, paramName) =>
                {
                    try
                    {
                        // The descriptor is looked up case-insensitively among the selected
                        // parameters. An unknown name falls back to an instance-parameter
                        // descriptor, so a value can still be found.
                        var pp = _selected.FirstOrDefault(p => string.Equals(p.Name, paramName, StringComparison.OrdinalIgnoreCase));
                        if (pp == null) pp = new ParamDescriptor { Name = paramName, IsInstance = true };
                        var prm = ParamAccess.FindParameter(el, pp);
                        if (prm == null || !prm.HasValue) return "";
                        // Values are rendered as display text. A Double prefers AsValueString, for
                        // example a length in project units, and falls back to the raw number. An
                        // Integer with an empty value string gives the raw integer. An ElementId
                        // gives the referenced element's name.
                        switch (prm.StorageType)
                        {
                            case StorageType.Double:      return prm.AsValueString() ?? prm.AsDouble().ToString();
                            case StorageType.Integer:     var vs = prm.AsValueString(); return !string.IsNullOrEmpty(vs) ? vs : prm.AsInteger().ToString();
                            case StorageType.String:      return prm.AsString() ?? "";
                            case StorageType.ElementId:   var e = el.Document?.GetElement(prm.AsElementId()); return e?.Name ?? "";
                            default:                      return prm.AsValueString() ?? "";
                        }
                    }
                    catch { return ""; }
                });

                if (!conflicts.HasConflicts) return true;

                var dlg = new ConflictDiffDialog(conflicts.Conflicts) { Owner = this };
                // Only an explicit true from the dialog allows the import; closing it any other
                // way cancels.
                return dlg.ShowDialog() == true;
            }
            catch
            {
                return true; // 任何失败都不阻止导入
            }
        }

        private void OnLinkedFileChanged(string path)
        {
            try
            {
                // Also runs inside the try, so a blank path is ignored and a failure anywhere in
                // this handler stays contained.
                if (string.IsNullOrWhiteSpace(path)) return;

                // 让任何正在写 xlsx 的工具先 flush 完
                WaitForFileReadable(path, 6, 150);
                // The file is first given a chance to settle (6 and 150 are passed to
                // WaitForFileReadable); then the profile bindings stored for the current project
                // are loaded.
                var doc  = _uiapp?.ActiveUIDocument?.Document;
                var pkey = ProjectLinkStore.GetProjectKey(doc);
                var project = ProjectLinkStore.ListForProject(pkey);

                var matches = new List<ParamSyncProfile>();
                foreach (var kv in project)
                {
                    if (string.IsNullOrWhiteSpace(kv.Value?.LinkedFilePath)) continue;
                    // A temporary profile is built from each binding because ResolveAbsolutePath
                    // works on a profile plus the document, which lets relative bindings be
                    // compared as absolute paths.
                    var p = new ParamSyncProfile
                    {
                        Name               = kv.Key,
                        LinkedFilePath     = kv.Value.LinkedFilePath,
                        IsRelativePath     = kv.Value.IsRelativePath,
                        AutoSync           = kv.Value.AutoSync,
                        LastSyncUtc        = kv.Value.LastSyncUtc,
                        FileLastModifiedUtc = kv.Value.FileLastModifiedUtc,
                        LastExportSnapshotHash = kv.Value.LastExportSnapshotHash,
                    };
                    // Paths are compared case-insensitively, so a binding matches the reported
                    // path even when only the letter case differs.
                    if (string.Equals(ParaFlowSyncEngine.ResolveAbsolutePath(p, doc), path, StringComparison.OrdinalIgnoreCase))
                        matches.Add(p);
                }

                // 任何匹配的 profile —— 无条件更新 FileLastModifiedUtc + Status
                foreach (var p in matches)
                {
                    // The status is refreshed and then written back to the store, so each matching
                    // binding keeps its updated file timestamp and hash even when no import
                    // follows.
                    ParaFlowSyncEngine.RefreshStatus(p, doc);
                    ProjectLinkStore.Save(pkey, p.Name, new ProjectLinkBinding
                    {
                        LinkedFilePath     = p.LinkedFilePath,
                        IsRelativePath     = p.IsRelativePath,
                        AutoSync           = p.AutoSync,
                        LastSyncUtc        = p.LastSyncUtc,
                        FileLastModifiedUtc = p.FileLastModifiedUtc,
                        LastExportSnapshotHash = p.LastExportSnapshotHash,
                    });
                }

                // 如果当前活跃 profile 拿到了刷新后的值，把它拷进内存态 + 更新 Link bar
                if (_currentProfile != null && matches.Any(p => string.Equals(p.Name, _currentProfile.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Only LastSyncUtc, FileLastModifiedUtc and Status are copied into the
                    // in-memory profile, so its category and parameter choices are left untouched.
                    var refreshed = matches.First(p => string.Equals(p.Name, _currentProfile.Name, StringComparison.OrdinalIgnoreCase));
                    _currentProfile.LastSyncUtc = refreshed.LastSyncUtc;
                    _currentProfile.FileLastModifiedUtc = refreshed.FileLastModifiedUtc;
                    _currentProfile.Status = refreshed.Status;
                    UpdateLinkBarUI();
                }

                // Only the first match can trigger an auto-import prompt; other profiles bound to
                // the same file just get their metadata refreshed above.
                var prof = matches.FirstOrDefault();
                if (prof != null)
                {
                    // 声明式自动同步：AutoSync=true + 文件在磁盘上变了 → 默认 Import
                    // 弹窗给用户 Import/取消（如果当前正忙就安静跳过）
                    if (prof.AutoSync && !_isBusy)
                    {
                        string fileName;
                        try { fileName = System.IO.Path.GetFileName(path); } catch { fileName = path; }
                        // _isBusy is checked again after the modal prompt, because another
                        // operation may have started while the dialog was open.
                        if (ConfirmDialog.Ask(this,
                                "Linked Excel changed",
                                $"'{fileName}' changed on disk.\n\nProfile '{prof.Name}' is bound to it. Import the new values into Revit now?",
                                confirmText: "Import now",
                                kind: ConfirmDialog.Kind.Question,
                                windowTitle: "ParaFlow — Linked file changed")
                            && !_isBusy)
                        {
                            TriggerLinkedImport(prof);
                        }
                    }
                }
                else
                {
                    // Schedule 级绑定源文件的变化
                    ScanScheduleBindingsForChange(path, pkey, doc);
                }
            }
            catch { /* never let the watcher crash the UI loop */ }
        }

        /// Trigger 一次基于 ProjectLinkStore 里的指定 profile 到 Revit 的导入。
        /// UI 跟随该 profile（如果当前载入的不同就先加载）。
        private void TriggerLinkedImport(ParamSyncProfile profile)
        {
            // Does nothing for a null profile or one without a linked path.
            if (profile == null || string.IsNullOrWhiteSpace(profile.LinkedFilePath)) return;

            // Switch to that profile so the Import path will pick it up.
            if (_currentProfile == null || !string.Equals(_currentProfile.Name, profile.Name, StringComparison.OrdinalIgnoreCase))
            {
                // The suppress flag keeps the combo's selection handler from reacting to this
                // programmatic change; the profile is then applied explicitly right after.
                _suppressProfileEvents = true;
                PresetCombo.SelectedItem = profile.Name;
                _suppressProfileEvents = false;
                ApplyProfile(profile.Name);
            }

            // 导入前做冲突检测
            var linked = ParaFlowSyncEngine.ResolveAbsolutePath(profile, _uiapp?.ActiveUIDocument?.Document);
            // The path is resolved after the profile switch, so relative bindings use the current
            // document. A cancelled conflict dialog clears the busy state and aborts.
            if (!CheckConflictsBeforeImport(linked))
            {
                SetBusy(false);
                return;
            }

            // Drive the same machinery as a manual "Import from Excel" click.
            var cats = GetCheckedCategories();
            SetBusy(true);
            ShowProgress();
            UpdateProgress(0, "Auto-import (linked file)…");

            // The request mirrors a manual import: the current scope, the checked categories (null
            // ids dropped) and a copy of the selected parameters, so later UI edits do not change
            // the queued list.
            _request.Type        = ParamSyncRequestType.Import;
            _request.Scope       = GetScopeMode();
            _request.CategoryIds = cats.Select(x => x.CategoryId).Where(id => id != null).ToList();
            _request.Categories  = cats.Select(x => x.Bic).ToList();
            _request.Parameters  = _selected.ToList();
            _request.FilePath    = linked;
            _request.ProfileName = _currentProfile?.Name;
            // Raise only queues the request; Revit runs the handler later, so the busy state and
            // progress set above outlive this method.
            _extEvent.Raise();
        }

        /// 扫描项目里所有 ScheduleLinkBinding，找与改变路径匹配的，触发自动 Schedule 同步
        private void ScanScheduleBindingsForChange(string path, string projectKey, Document doc)
        {
            try
            {
                // Schedule bindings are keyed by the schedule's UniqueId, which the dictionary
                // below maps back to live ViewSchedule elements case-insensitively.
                var scheds = ScheduleLinkStore.ListForProject(projectKey);
                if (scheds.Count == 0) return;

                // 反查 UID → ViewSchedule
                var uidToSchedule = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .ToDictionary(s => s.UniqueId, s => s, StringComparer.OrdinalIgnoreCase);

                foreach (var kv in scheds)
                {
                    var uid = kv.Key;
                    var b = kv.Value;
                    if (string.IsNullOrWhiteSpace(b?.LinkedFilePath)) continue;
                    // 只支持 absolute 路径
                    if (b.IsRelativePath) continue;
                    // Relative bindings were skipped above, so the stored path can be compared
                    // directly with the reported one.
                    if (!string.Equals(b.LinkedFilePath, path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!uidToSchedule.TryGetValue(uid, out var sched)) continue;

                    // 同步文件元数据
                    b.FileLastModifiedUtc = System.IO.File.GetLastWriteTimeUtc(path);
                    // The new write time is saved before any prompt, so the stored metadata is
                    // updated even if the user declines.
                    ScheduleLinkStore.Save(projectKey, uid, b);

                    if (b.AutoSync && !_isBusy)
                    {
                        string fileName;
                        try { fileName = System.IO.Path.GetFileName(path); } catch { fileName = path; }
                        if (ConfirmDialog.Ask(this,
                                "Linked Excel changed",
                                $"'{fileName}' changed on disk.\n\nSchedule '{sched.Name}' is bound to it. Import the new values into Revit now?",
                                confirmText: "Import now",
                                kind: ConfirmDialog.Kind.Question,
                                windowTitle: "ParaFlow — Linked file changed")
                            && !_isBusy)
                        {
                            TriggerScheduleLinkedImport(sched, path);
                        }
                    }
                    // 如果活跃 schedule 正好是这个，刷新 link bar
                    if (string.Equals(_activeScheduleUid, uid, StringComparison.OrdinalIgnoreCase))
                    {
                        // When the changed schedule is the active one, its in-memory binding is
                        // replaced by the updated one so the link bar shows the new timestamp.
                        _activeScheduleBinding = b;
                        UpdateSchedLinkBarUI();
                    }
                    // Processing stops at the first schedule bound to this file; any other
                    // schedule bindings pointing to the same path are not visited.
                    return;
                }
            }
            catch { /* never let the watcher crash */ }
        }

        private void CheckCategoriesByIds(List<int> categoryIds)
        {
            // A null list becomes empty, which unchecks every category. A row is checked only when
            // (int)c.Bic appears in the list; with a list holding one row's cast value, that row
            // is checked and every other row unchecked.
            categoryIds = categoryIds ?? new List<int>();
            var set = new System.Collections.Generic.HashSet<int>(categoryIds);
            foreach (var c in _allCats)
                c.IsChecked = set.Contains((int)c.Bic);
            // Items.Refresh redraws the list so the changed check states show.
            CatList.Items.Refresh();
        }

        /// Schedule 级"linked-file changed → AutoSync 触发"。schedule 的字段列表 =
        /// 该 schedule 当前定义里的全部 schedule fields（跳过 hidden 字段）。
        private void TriggerScheduleLinkedImport(ViewSchedule schedule, string filePath)
        {
            // Builds one descriptor per visible field in the schedule's field order, then queues a
            // whole-model import for the schedule's single category.
            try
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                if (doc == null || schedule == null) return;
                var def = schedule.Definition;
                var descriptors = new List<PelveRio.ParaFlow.Core.ParamDescriptor>();
                foreach (ScheduleFieldId fid in def.GetFieldOrder())
                {
                    ScheduleField f = def.GetField(fid);
                    if (f == null || f.IsHidden) continue;
                    string name = f.GetName();
                    System.Guid? guid = null;
                    BuiltInParameter? bip = null;
                    long pid = PelveRio.Core.Utils.IdUtil.ToLong(f.ParameterId);
                    // A negative parameter id is treated as a built-in parameter and cast to
                    // BuiltInParameter.
                    if (pid < 0)
                    {
                        try { bip = (BuiltInParameter)(int)pid; } catch { }
                    }
                    else if (f.ParameterId != ElementId.InvalidElementId)
                    {
                        // A non-negative valid id points to a parameter element: a
                        // ParameterElement supplies its own name, and a SharedParameterElement
                        // also supplies the GUID that marks the descriptor as shared.
                        try
                        {
                            Element pe = doc.GetElement(f.ParameterId);
                            if (pe is ParameterElement pel) name = pel.Name;
                            if (pe is SharedParameterElement sp) guid = sp.GuidValue;
                        }
                        catch { }
                    }
                    // Read-only is decided from the built-in id and name alone, through
                    // ParamReadOnlyHints.
                    descriptors.Add(new PelveRio.ParaFlow.Core.ParamDescriptor
                    {
                        Name = name,
                        IsInstance = f.FieldType == ScheduleFieldType.Instance,
                        SharedGuid = guid,
                        IsShared = guid.HasValue,
                        BuiltIn = bip,
                        IsReadOnly = PelveRio.ParaFlow.Core.ParamReadOnlyHints.IsAlwaysReadOnly(bip, name)
                    });
                }

                SetBusy(true);
                ShowProgress();
                UpdateProgress(0, "Schedule sync (linked file)…");
                _request.Type     = ParamSyncRequestType.Import;
                // The scope is forced to WholeModel and the category to the schedule's own,
                // whatever the window's scope and checked categories are.
                _request.Scope    = ScopeMode.WholeModel;
                _request.CategoryIds = new List<ElementId> { def.CategoryId };
                _request.Categories  = new List<BuiltInCategory> { (BuiltInCategory)(long)PelveRio.Core.Utils.IdUtil.ToLong(def.CategoryId) };
                _request.Parameters  = descriptors;
                _request.FilePath    = filePath;
                _extEvent.Raise();
            }
            catch (Exception ex)
            {
                // If anything throws, the busy state is cleared and a toast shows the message, so
                // the window is not left locked.
                SetBusy(false);
                ShowToast("Schedule sync", "Failed: " + ex.Message);
            }
        }

        private DateTime _lastSelectionPoll = DateTime.MinValue;
        private int _lastSelCount = -1;

        private void Uiapp_Idling(object sender, IdlingEventArgs e)
        {
            if (!_uiReady) return;

            // Throttle: poll at most every 250 ms.
            if ((DateTime.Now - _lastSelectionPoll).TotalMilliseconds < 250) return;
            // The timestamp is taken before the work below. Example: after a poll at 0 ms, an
            // Idling call at 100 ms returns early and one at 260 ms runs.
            _lastSelectionPoll = DateTime.Now;

            if (_uiapp?.ActiveUIDocument == null) return;

            // ProjectKey watchdog: new Revit document → reset project-level overlay + watcher rebuild
            try
            {
                string pk = ProjectLinkStore.GetProjectKey(_uiapp.ActiveUIDocument.Document);
                // A different project key means another document is active, so the current
                // profile's project overlay and status are reloaded and the watchers are rebuilt
                // for that project's bindings.
                if (!string.Equals(pk, _lastProjectKey, StringComparison.Ordinal))
                {
                    _lastProjectKey = pk;
                    if (_currentProfile != null)
                    {
                        ApplyProjectLinkOverlay(_currentProfile);
                        ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp.ActiveUIDocument.Document);
                        UpdateLinkBarUI();
                    }
                    RebuildWatchers();
                }
            }
            catch { }

            // Selection polling runs only while the Selection scope radio button is checked.
            if (RbSelection.IsChecked != true) return;

            int count = 0;
            // If the selection cannot be read, the method returns without updating _lastSelCount,
            // so the next poll tries again.
            try { count = _uiapp.ActiveUIDocument.Selection.GetElementIds().Count; } catch { return; }
            // Only the count is compared, so the category filter is recomputed when the number of
            // selected elements changes.
            if (count == _lastSelCount) return;

            _lastSelCount = count;
            UpdateStatusText();
            ApplyCategoryScopeFilter();
        }

        // Revit is closing the app while the window is open (a modeless WPF window does NOT
        // close when the view/document closes — it lives on in the shared Dispatcher).
        // Close it, or its post-shutdown idling callback crashes Revit's shutdown.
        private void OnApplicationClosing(object sender, ApplicationClosingEventArgs e)
        {
            // Dispatcher.Invoke runs Close synchronously on the UI thread, so the window is closed
            // before the event returns.
            Dispatcher.Invoke(() => { try { Close(); } catch { } });
        }

        // The active document is closing → close the window.
        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            Dispatcher.Invoke(() => { try { Close(); } catch { } });
        }

        // Document-agnostic Rail category enumeration.
        //  · Project document (.rvt) : Model categories that allow bound parameters.
        //  · Family Editor (.rfa)    : enumerate the family's own categories off its elements
        //    (Mass/Generic Model/Casework…).
        // Geometry not owned by any category is surfaced under the family's owner category
        // so it can still be authored.
        private static IEnumerable<Category> EnumerateSelectableCategories(Document doc)
        {
            // An iterator, so nothing runs until it is enumerated; a null document yields no
            // categories.
            if (doc == null) yield break;
            if (!doc.IsFamilyDocument)
            {
                // For a project, a category is yielded only if it is a Model category and allows
                // bound parameters.
                foreach (Category c in doc.Settings.Categories)
                {
                    if (c == null || c.CategoryType != CategoryType.Model) continue;
                    if (!c.AllowsBoundParameters) continue;
                    yield return c;
                }
                yield break;
            }
            var seen = new HashSet<ElementId>();
            // In a family, categories come from non-type elements, skipping internal and
            // analytical ones. The seen set yields each category once, however many elements share
            // it.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                Category pc = null;
                try { pc = e.Category; } catch { }
                if (pc == null || pc.Id == null
                    || pc.CategoryType == CategoryType.Internal || pc.CategoryType == CategoryType.AnalyticalModel) continue;
                if (!seen.Add(pc.Id)) continue;
                yield return pc;
            }
            // The owner category is added only if no element already supplied it and the family
            // has geometry with no category of its own (checked against InvalidElementId).
            ElementId owner = FamilyGeometryUtil.GetOwnerCategoryId(doc);
            if (owner != null && !seen.Contains(owner) && FamilyGeometryUtil.HasUncategorizedGeometry(doc, ElementId.InvalidElementId))
            {
                Category massShim = null;
                try { massShim = Category.GetCategory(doc, owner); } catch { }
                if (massShim != null) yield return massShim;
            }
        }

        /// <summary>Family Editor (Rail): there are no project schedules, so disable the Schedules tab.</summary>
        private void ApplyFamilyDocumentGuards()
        {
            // Only a family document disables the Schedules tab; a project document leaves it
            // unchanged.
            try
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                if (doc == null || !doc.IsFamilyDocument) return;
                if (TabSchedules != null)
                {
                    TabSchedules.IsEnabled = false;
                    TabSchedules.ToolTip =
                        "Schedules are a project-document feature. The Family Editor has no schedules — use the Categories tab to read and write parameters on the elements inside this family.";
                }
            }
            catch { }
        }

    }
}

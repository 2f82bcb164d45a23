/*
 * Hosts a modeless Revit window that lists groups of duplicate types and lets the user select,
 * isolate or merge them. The window's own handlers never touch the model. They record a request on
 * DuplicateManagerEventHandler and raise an ExternalEvent; Execute later runs that request in
 * Revit's API context and posts any result back through the window's Dispatcher. Raw DupGroup
 * results pass through DuplicateManagerViewModel.From into display rows before SetViewModel binds
 * them. A document key captured at launch or analysis stops selection and merge from running
 * against a different model than the one listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.Fixes;
using PelveRio.ModelDoctor.History;
using DbDocument = Autodesk.Revit.DB.Document;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>Marshals analysis / merge / selection requests onto Revit's main thread.</summary>
    public sealed class DuplicateManagerEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Guards the single pending-request slot below. The window thread writes it through the
        /// Request methods, and Execute reads and clears it.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Key of the document the current list was built from. Null or empty means no check, so
        /// every request passes. Analyze, and a Merge refused for a key mismatch, overwrite it with
        /// the active document's key.
        /// </summary>
        public volatile string ExpectedDocKey;

        /// <summary>
        /// One request slot, not a queue: a second Request call before Execute runs replaces the
        /// first, along with its ids and callbacks.
        /// </summary>
        private DmRequestKind _kind;
        private List<long> _ids;
        private long _keeperId;
        private List<long> _memberIds;
        /// <summary>
        /// Dispatcher of the requesting window, used to send results back. Only Analyze and Merge
        /// set it, because Select and Isolate post nothing back.
        /// </summary>
        private System.Windows.Threading.Dispatcher _disp;

        private Action<List<DupGroup>> _onAnalyze;
        private Action<DupApplyResult> _onMerged;

        /// <summary>
        /// HWND of the Duplicate Manager's own window. Set once the window is shown so the
        /// analysis / merge progress dialogs are owned by that window instead of Revit's main
        /// window. Volatile - it is written from the window and read from the external event.
        /// </summary>
        public volatile IntPtr OwnerHwnd = IntPtr.Zero;

        /// <summary>Step ids for the progress dialogs.</summary>
        private const string StepScan  = "dm_scan";
        private const string StepMerge = "dm_merge";

        /// <summary>
        /// Records an analysis request, and the caller must then raise the ExternalEvent. onDone
        /// later receives the groups, or null when the pass fails or is cancelled.
        /// </summary>
        public void RequestAnalyze(System.Windows.Threading.Dispatcher disp, Action<List<DupGroup>> onDone)
        {
            lock (_lock) { _kind = DmRequestKind.Analyze; _disp = disp; _onAnalyze = onDone; }
        }

        public void RequestSelect(List<long> ids)
        {
            lock (_lock) { _kind = DmRequestKind.Select; _ids = ids; }
        }

        public void RequestIsolate(List<long> ids)
        {
            lock (_lock) { _kind = DmRequestKind.Isolate; _ids = ids; }
        }

        public void RequestResetIsolate()
        {
            lock (_lock) { _kind = DmRequestKind.ResetIsolate; }
        }

        /// <summary>
        /// memberIds is the group's full id list as the window sends it, keeper included.
        /// </summary>
        public void RequestMerge(long keeperId, List<long> memberIds,
                                 System.Windows.Threading.Dispatcher disp, Action<DupApplyResult> onDone)
        {
            lock (_lock)
            {
                _kind = DmRequestKind.Merge;
                _keeperId = keeperId;
                _memberIds = memberIds;
                _disp = disp;
                _onMerged = onDone;
            }
        }

        /// <summary>
        /// Name Revit shows for this external event handler.
        /// </summary>
        public string GetName() => "VELMETIX Duplicate Manager";

        /// <summary>
        /// Copies the request under the lock and resets the kind to None. The work then runs
        /// outside the lock, and a repeated Execute without a new request falls through the switch
        /// doing nothing.
        /// </summary>
        public void Execute(UIApplication app)
        {
            DmRequestKind kind;
            List<long> ids;
            long keeperId;
            List<long> memberIds;
            System.Windows.Threading.Dispatcher disp;
            Action<List<DupGroup>> onAnalyze;
            Action<DupApplyResult> onMerged;

            lock (_lock)
            {
                kind = _kind; ids = _ids; keeperId = _keeperId; memberIds = _memberIds;
                disp = _disp; onAnalyze = _onAnalyze; onMerged = _onMerged;
                _kind = DmRequestKind.None;
            }

            try
            {
                var uiDoc = app?.ActiveUIDocument;
                var doc = uiDoc?.Document;
                // Progress dialogs prefer the manager window as owner. Until Launch sets OwnerHwnd
                // they fall back to Revit's main window, or to zero when there is no app.
                var hwnd = OwnerHwnd != IntPtr.Zero ? OwnerHwnd : (app?.MainWindowHandle ?? IntPtr.Zero);

                string currentKey = ModelDoctorHistory.ProjectKeyFor(doc);
                // Keys are compared case-insensitively. Example: the list was built for model A,
                // the user switches to model B and clicks Merge; keyOk is false, so the merge
                // branch re-analyses B instead of deleting types by ids listed for A.
                bool keyOk = string.IsNullOrEmpty(ExpectedDocKey)
                             || string.Equals(ExpectedDocKey, currentKey, StringComparison.OrdinalIgnoreCase);

                switch (kind)
                {
                    case DmRequestKind.Analyze:
                        // Analysis always adopts the active document, so later selections and
                        // merges are checked against the list it produces.
                        ExpectedDocKey = currentKey;
                        // With no open document the window still gets a callback, carrying an
                        // empty list.
                        Post(disp, onAnalyze, doc != null
                                 ? RunWithProgress(doc, hwnd)
                                 : new List<DupGroup>());
                        break;

                    case DmRequestKind.Select:
                        if (doc != null && keyOk) RevitSelectionUtil.Select(uiDoc, doc, ids);
                        break;

                    case DmRequestKind.Isolate:
                        if (doc != null && keyOk) RevitSelectionUtil.Isolate(uiDoc, doc, ids);
                        break;

                    // Resetting isolation does not use the listed ids, so it skips the key check.
                    case DmRequestKind.ResetIsolate:
                        if (doc != null) RevitSelectionUtil.ResetIsolate(doc);
                        break;

                    case DmRequestKind.Merge:
                        if (doc != null && keyOk)
                        {
                            Post(disp, onMerged, MergeWithProgress(doc, keeperId, memberIds, hwnd));
                        }
                        else if (doc != null)
                        {
                            // The document changed since the list was built. No types are deleted;
                            // the list is rebuilt for the new model, and the message asks the user
                            // to merge again.
                            ExpectedDocKey = currentKey;
                            Post(disp, onMerged, new DupApplyResult
                            {
                                Message = "The active document changed - the list was refreshed for the current model. Review and merge again.",
                                Groups = RunWithProgress(doc, hwnd)
                            });
                        }
                        else
                        {
                            // No document: null makes the window show a failure and re-enable its
                            // Merge button.
                            Post(disp, onMerged, null);
                        }
                        break;
                }
            }
            catch
            {
                // Any exception still answers the waiting callback with null, so the window can
                // recover. The inner catch keeps the handler itself from throwing back into Revit.
                try
                {
                    if (kind == DmRequestKind.Analyze) Post(disp, onAnalyze, null);
                    else if (kind == DmRequestKind.Merge) Post(disp, onMerged, null);
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Queues cb on the window's dispatcher with BeginInvoke, so it runs later on the UI thread
        /// and Execute does not wait for it. A missing callback or dispatcher drops the result
        /// silently.
        /// </summary>
        private static void Post<T>(System.Windows.Threading.Dispatcher disp, Action<T> cb, T arg)
        {
            if (cb == null || disp == null) return;
            try { disp.BeginInvoke(cb, arg); } catch { /* ignore */ }
        }

        // --- progress dialogs -------------------------------------------------------------

        /// <summary>
        /// Duplicate analysis run when the Duplicate Manager window opens.
        /// Uses the same progress dialog and the same engine as a refresh.
        /// </summary>
        internal static List<DupGroup> AnalyzeForLaunch(DbDocument doc, IntPtr hwnd) =>
            RunWithProgress(doc, hwnd);

        /// <summary>
        /// Runs <see cref="DuplicateManagerEngine.Analyze"/> on the Revit main thread behind the
        /// shared step-progress dialog.
        ///
        /// Cancel is supported: a cancelled pass returns null and the caller keeps the groups it
        /// already had rather than replacing them with an empty list.
        /// </summary>
        private static List<DupGroup> RunWithProgress(DbDocument doc, IntPtr hwnd)
        {
            // RunSteps shows a one-step dialog and runs the lambda with that dialog, which may be
            // null, and a cancel token. The lambda's return value is what this method returns.
            return MdScanProgress.RunSteps(hwnd, "Finding duplicate types",
                new MdProgressStep[]
                {
                    new MdProgressStep(StepScan, "Analysing types and instances"),
                },
                "steps", (win, token) =>
                {
                    win?.BeginStep(StepScan, "Starting...");

                    // The engine reports progress as a label, items done and total, and each
                    // report goes to the dialog's step row.
                    var groups = DuplicateManagerEngine.Analyze(doc,
                        (label, done, total) =>
                        {
                            try { win?.ReportItem(StepScan, done, total, label); }
                            catch { /* dialog already closed */ }
                        },
                        token);

                    // A null result is marked as cancelled rather than as an empty result;
                    // OnAnalyzed ignores null and keeps the current list.
                    if (groups == null)
                        win?.EndStep(StepScan, MdStepState.Skipped, "cancelled");
                    else
                        win?.EndStep(StepScan, MdStepState.Done, $"{groups.Count} group(s)");

                    return groups;
                });
        }

        /// <summary>
        /// Runs the merge behind the same progress dialog. This is the destructive path - it
        /// deletes types - so the cancel token is not passed to the merge.
        /// </summary>
        private static DupApplyResult MergeWithProgress(DbDocument doc, long keeperId, List<long> memberIds, IntPtr hwnd)
        {
            // Two steps share one dialog: the merge, then a fresh analysis so the window can
            // redraw the list without another request.
            return MdScanProgress.RunSteps(hwnd, "Merging duplicate types",
                new MdProgressStep[]
                {
                    new MdProgressStep(StepMerge, "Merging into the keeper"),
                    new MdProgressStep(StepScan,  "Refreshing the list"),
                },
                "steps", (win, token) =>
                {
                    win?.BeginStep(StepMerge, "Starting...");

                    // No token is passed, so once started the merge cannot be cancelled from the
                    // dialog.
                    var merge = DuplicateManagerEngine.Merge(doc, keeperId, memberIds,
                        (label, done, total) =>
                        {
                            try { win?.ReportItem(StepMerge, done, total, label); }
                            catch { /* dialog already closed */ }
                        });

                    // A null or unsuccessful merge marks its step Failed but does not stop the
                    // refresh that follows.
                    win?.EndStep(StepMerge,
                        merge != null && merge.Success ? MdStepState.Done : MdStepState.Failed,
                        merge != null && merge.Success ? $"{merge.DeletedTypes} removed" : "failed");

                    win?.BeginStep(StepScan, "Re-analysing...");

                    // The re-analysis also gets an empty token, so it cannot be cancelled and
                    // always runs after the merge attempt.
                    var refreshed = DuplicateManagerEngine.Analyze(doc,
                        (label, done, total) =>
                        {
                            try { win?.ReportItem(StepScan, done, total, label); }
                            catch { /* dialog already closed */ }
                        },
                        default(System.Threading.CancellationToken));

                    // A null refresh is reported as 0 groups here. OnMerged then keeps the old
                    // list, because Groups is null.
                    win?.EndStep(StepScan, MdStepState.Done, $"{refreshed?.Count ?? 0} group(s)");

                    // Only the merge message and the refreshed groups go back, so success or
                    // failure reaches the user through the message text.
                    return new DupApplyResult
                    {
                        Message = merge?.Message,
                        Groups = refreshed
                    };
                });
        }
    }

    // --- view models -------------------------------------------------------------------

    public sealed class DupTypeVm
    {
        /// <summary>
        /// Revit element id of one member type of a group.
        /// </summary>
        public long   Id            { get; set; }
        public string Name          { get; set; }
        public string InstanceText  { get; set; } // "3 instances"
        /// <summary>
        /// Set only for the engine's suggested keeper when the row is built; the user's own pick is
        /// held by the window, not here.
        /// </summary>
        public bool   IsKeeper      { get; set; }
    }

    /// <summary>One type parameter whose value differs between the members of a group.</summary>
    public sealed class DupDiffVm
    {
        public string Name       { get; set; }
        public string ValuesText { get; set; }   // "0   /   150   /   300"
    }

    public sealed class DupGroupVm
    {
        /// <summary>
        /// Identifies the group across refreshes, so the window can reselect the same group after a
        /// merge or rescan.
        /// </summary>
        public string        Key              { get; set; }
        public string        BaseName         { get; set; }
        public string        Category         { get; set; }
        public string        CountText        { get; set; } // "3 types"
        public long          SuggestedKeeperId{ get; set; }
        public List<DupTypeVm> Members        { get; set; }
        public List<long>    AllIds           { get; set; }

        /// <summary>Type parameters on which the group's members disagree. Empty = identical.</summary>
        public List<DupDiffVm> Differences    { get; set; }

        /// <summary>True when every type parameter matches - a merge is lossless.</summary>
        public bool IsIdentical => Differences == null || Differences.Count == 0;

        /// <summary>Warning shown above the difference list.</summary>
        public string DiffHeaderText
        {
            get
            {
                // Counts the entries in Differences, which are the display rows built by From.
                // Example: 1 gives "differ in 1 type parameter" and 3 give "3 type parameters".
                int n = Differences?.Count ?? 0;
                return "These types are NOT identical - they differ in " + n + (n == 1 ? " type parameter" : " type parameters")
                     + ". Merging repoints every instance onto the keeper, so those instances take the keeper's values.";
            }
        }
    }

    public sealed class DuplicateManagerViewModel
    {
        public List<DupGroupVm> Groups     { get; set; }
        public string           HeaderText { get; set; }

        /// <summary>
        /// A null groups list yields an empty view model with the no-duplicates header rather than
        /// throwing.
        /// </summary>
        public static DuplicateManagerViewModel From(List<DupGroup> groups)
        {
            var vm = new DuplicateManagerViewModel { Groups = new List<DupGroupVm>() };
            int totalTypes = 0;
            if (groups != null)
            {
                foreach (var g in groups)
                {
                    var members = new List<DupTypeVm>();
                    foreach (var t in g.Members)
                    {
                        // InstanceText example: 1 gives "1 instance", while 0 or 4 give "0
                        // instances" or "4 instances". IsKeeper marks only the engine's suggested
                        // keeper.
                        members.Add(new DupTypeVm
                        {
                            Id = t.Id,
                            Name = t.Name,
                            InstanceText = t.InstanceCount + (t.InstanceCount == 1 ? " instance" : " instances"),
                            IsKeeper = t.Id == g.SuggestedKeeperId,
                        });
                        // Counts types across all groups for the header.
                        totalTypes++;
                    }

                    var diffs = new List<DupDiffVm>();
                    if (g.Differences != null)
                    {
                        // At most 12 differences get their own row. For example, 15 differences
                        // give 12 rows plus a "+ 3 more" row with empty values.
                        foreach (var d in g.Differences.Take(12))
                        {
                            // A null value list shows as an empty row, and empty values show as
                            // "(none)". So "", "150", "300" becomes "(none)   /   150   /   300".
                            var vals = (d.Values ?? new List<string>())
                                .Select(v => string.IsNullOrEmpty(v) ? "(none)" : v);
                            diffs.Add(new DupDiffVm { Name = d.Name, ValuesText = string.Join("   /   ", vals.ToArray()) });
                        }
                        if (g.Differences.Count > 12)
                            diffs.Add(new DupDiffVm { Name = "+ " + (g.Differences.Count - 12) + " more", ValuesText = "" });
                    }

                    // Differences is always a list here, empty when the engine reported none, so
                    // IsIdentical is true exactly when the engine found no differences.
                    vm.Groups.Add(new DupGroupVm
                    {
                        Key = g.Key,
                        BaseName = g.BaseName,
                        Category = g.Category,
                        CountText = g.Members.Count + " types",
                        SuggestedKeeperId = g.SuggestedKeeperId,
                        Members = members,
                        AllIds = g.Members.Select(x => x.Id).ToList(),
                        Differences = diffs,
                    });
                }
            }

            // Example: groups of 3 and 2 types give "2 duplicate group(s)  -  5 types".
            int n = vm.Groups.Count;
            vm.HeaderText = n == 0
                ? "No numbered-suffix duplicate types in this model."
                : n + " duplicate group(s)  -  " + totalTypes + " types";
            return vm;
        }
    }

    /// <summary>
    /// Finds types named like Type Catalog clones - the base name plus " 2", " 3"... - and
    /// folds the numbered copies into the unnumbered keeper: instances are repointed, then
    /// the emptied numbered types are deleted.
    /// </summary>
    public partial class DuplicateManagerWindow : Window
    {
        /// <summary>
        /// One handler and one ExternalEvent per window. Both are created in Init and released when
        /// the window closes, and every model action goes through them.
        /// </summary>
        private ExternalEvent _event;
        private DuplicateManagerEventHandler _handler;
        private DuplicateManagerViewModel _vm;
        /// <summary>
        /// Group shown in the detail pane; its Key is used to restore the selection after a
        /// refresh.
        /// </summary>
        private DupGroupVm _currentGroup;
        /// <summary>
        /// Keeper the user picked. It is reset to the suggested keeper whenever a group is
        /// selected, and checked against the group's ids before merging.
        /// </summary>
        private long _keeperId;

        // Only one Duplicate Manager is open at a time; launching again brings it to the front.
        private static DuplicateManagerWindow _instance;

        public DuplicateManagerWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the Duplicate Manager on top of Revit's main window.
        /// </summary>
        public static void Launch(UIApplication app, IntPtr ownerHwnd)
        {
            // Does nothing without an application.
            if (app == null) return;

            // Reuses the open window. If touching it throws, the reference is dropped and a new
            // window is built below.
            if (_instance != null)
            {
                try
                {
                    if (_instance.WindowState == WindowState.Minimized)
                        _instance.WindowState = WindowState.Normal;
                    _instance.Activate();
                    return;
                }
                catch { _instance = null; }
            }

            // Init runs the first analysis before the window is shown, so that progress dialog is
            // owned by ownerHwnd.
            var win = new DuplicateManagerWindow();
            win.Init(app, ownerHwnd);

            // The owner is set before Show, so the window is tied to the given owner window from
            // the start.
            if (ownerHwnd != IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(win);
                helper.Owner = ownerHwnd;
            }

            // Clears the static reference only if it still points at this window. It then disposes
            // the external event so the closed window stops handling requests.
            win.Closed += (s, e) =>
            {
                if (ReferenceEquals(_instance, win)) _instance = null;
                win.ReleaseRevitResources();
            };

            win.Show();

            // Route this window's own progress dialogs (analysis / merge) through it rather than
            // through Revit's main window.
            try
            {
                // The handle exists only after Show, which is why this step comes after it.
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(win).Handle;
                if (h != IntPtr.Zero && win._handler != null) win._handler.OwnerHwnd = h;
            }
            catch { /* owner choice is cosmetic - never fatal */ }

            // Assigned last, so a window whose Launch threw earlier is never remembered.
            _instance = win;
        }

        /// <summary>
        /// Creates the handler and event and records the active document key. It then runs the
        /// first analysis directly through AnalyzeForLaunch, not through the external event.
        /// </summary>
        private void Init(UIApplication app, IntPtr ownerHwnd)
        {
            _handler = new DuplicateManagerEventHandler();
            _event = ExternalEvent.Create(_handler);

            var doc = app?.ActiveUIDocument?.Document;
            _handler.ExpectedDocKey = ModelDoctorHistory.ProjectKeyFor(doc);

            // Show the groups straight away rather than opening an empty window and making the
            // user go hunting for a Scan button.
            var groups = doc != null
                ? DuplicateManagerEventHandler.AnalyzeForLaunch(doc, ownerHwnd)
                : new List<DupGroup>();
            // A null launch analysis, as from a cancelled pass, shows an empty list rather than
            // failing.
            SetViewModel(DuplicateManagerViewModel.From(groups ?? new List<DupGroup>()));
        }

        /// <summary>
        /// Nulling _event and _handler makes every request handler return early after close.
        /// </summary>
        private void ReleaseRevitResources()
        {
            try { _event?.Dispose(); } catch { /* best effort */ }
            _event = null;
            _handler = null;
        }

        /// <summary>
        /// Binds a new view model and tries to keep the same group selected by Key. Setting
        /// SelectedItem raises GroupList_SelectionChanged, which redraws the detail pane and resets
        /// the keeper to the suggested one. If the group is gone, the detail pane is cleared.
        /// </summary>
        private void SetViewModel(DuplicateManagerViewModel vm)
        {
            string prevKey = _currentGroup?.Key;
            _vm = vm;
            GroupList.ItemsSource = _vm.Groups;
            TxtHeader.Text = _vm.HeaderText;
            TxtNoGroups.Visibility = (_vm.Groups == null || _vm.Groups.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

            if (!string.IsNullOrEmpty(prevKey))
            {
                var match = _vm.Groups.FirstOrDefault(g => g.Key == prevKey);
                if (match != null) { GroupList.SelectedItem = match; return; }
            }
            _currentGroup = null;
            ShowDetail(false);
        }

        private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fills the detail pane for the selected group; a cleared selection hides the pane.
            var g = GroupList.SelectedItem as DupGroupVm;
            _currentGroup = g;
            if (g == null) { ShowDetail(false); return; }

            _keeperId = g.SuggestedKeeperId;
            TxtGroupName.Text = g.BaseName;
            TxtGroupCat.Text = g.Category + "  -  " + g.CountText;
            // Clearing ItemsSource first forces the list to rebind even when the same list
            // instance is assigned again.
            MembersList.ItemsSource = null;
            MembersList.ItemsSource = g.Members;

            // Identical types merge without caveat; differing ones carry the warning and a
            // different button label.
            bool identical = g.IsIdentical;
            DiffPanel.Visibility = identical ? Visibility.Collapsed : Visibility.Visible;
            SamePanel.Visibility = identical ? Visibility.Visible : Visibility.Collapsed;
            if (!identical)
            {
                TxtDiffHeader.Text = g.DiffHeaderText;
                DiffList.ItemsSource = null;
                DiffList.ItemsSource = g.Differences;
            }
            BtnMerge.Content = identical ? "Merge into keeper" : "Merge anyway...";

            // Clears any status text left from the previous group.
            ShowStatus("");
            ShowDetail(true);
        }

        private void ShowDetail(bool show)
        {
            DetailContent.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            EmptyDetail.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The sender's DataContext is the member row, and its id becomes the keeper the next Merge
        /// uses.
        /// </summary>
        private void Keeper_Checked(object sender, RoutedEventArgs e)
        {
            var vm = (sender as FrameworkElement)?.DataContext as DupTypeVm;
            if (vm != null) _keeperId = vm.Id;
        }

        /// <summary>
        /// Asks Revit to select that one id. The handler drops the request if the active document
        /// no longer matches the listed one.
        /// </summary>
        private void Member_Select(object sender, RoutedEventArgs e)
        {
            var vm = (sender as FrameworkElement)?.DataContext as DupTypeVm;
            if (vm == null || _event == null || _handler == null) return;
            _handler.RequestSelect(new List<long> { vm.Id });
            _event.Raise();
        }

        private void Member_Isolate(object sender, RoutedEventArgs e)
        {
            var vm = (sender as FrameworkElement)?.DataContext as DupTypeVm;
            if (vm == null || _event == null || _handler == null) return;
            _handler.RequestIsolate(new List<long> { vm.Id });
            _event.Raise();
        }

        /// <summary>
        /// Checks the keeper, asks for confirmation when types differ, then disables the button and
        /// raises the merge. OnMerged re-enables the button.
        /// </summary>
        private void Merge_Click(object sender, RoutedEventArgs e)
        {
            if (_currentGroup == null || _event == null || _handler == null) return;

            // Falls back to the suggested keeper when the picked id is not in this group, such as
            // a pick left over from another group. A keeper id of 0 counts as no keeper.
            if (_currentGroup.AllIds == null || !_currentGroup.AllIds.Contains(_keeperId))
                _keeperId = _currentGroup.SuggestedKeeperId;
            if (_keeperId == 0) { ShowStatus("Pick a type to keep first."); return; }

            // A group whose members disagree is NOT a clone - the instances were deliberately
            // given different sizes, offsets or materials. Repointing them replaces those values
            // with the keeper's, and that is easy to miss, so we confirm before committing.
            if (!_currentGroup.IsIdentical)
            {
                var keeper = _currentGroup.Members?.FirstOrDefault(m => m.Id == _keeperId);
                string keeperName = keeper != null ? keeper.Name : "the keeper";
                var answer = MessageBox.Show(this,
                    "These types differ in " + _currentGroup.Differences.Count +
                    " type parameter(s).\n\n" +
                    "Merging moves every instance of the other variants onto \"" + keeperName + "\", so those instances " +
                    "will take its values - their size or behaviour can change.\n\nMerge anyway?",
                    "Types are not identical",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                // The default answer is No, so anything but an explicit Yes cancels.
                if (answer != MessageBoxResult.Yes) return;
            }

            ShowStatus("Merging...");
            BtnMerge.IsEnabled = false;
            // Sends every id of the group, keeper included, with OnMerged as the callback on this
            // window's Dispatcher.
            _handler.RequestMerge(_keeperId, _currentGroup.AllIds, Dispatcher, OnMerged);
            _event.Raise();
        }

        /// <summary>
        /// Runs on the UI thread via Post. Null means failure. Otherwise the refreshed list
        /// replaces the old one when present, and the engine's message, or "Done.", is shown.
        /// </summary>
        private void OnMerged(DupApplyResult result)
        {
            BtnMerge.IsEnabled = true;
            if (result == null) { ShowStatus("Merge failed."); return; }

            if (result.Groups != null)
                SetViewModel(DuplicateManagerViewModel.From(result.Groups));

            ShowStatus(result.Message ?? "Done.");
        }

        /// <summary>
        /// Re-runs analysis through the external event; results arrive in OnAnalyzed.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_event == null || _handler == null) return;
            _handler.RequestAnalyze(Dispatcher, OnAnalyzed);
            _event.Raise();
        }

        /// <summary>
        /// Null means failure or cancel, so the current list stays.
        /// </summary>
        private void OnAnalyzed(List<DupGroup> groups)
        {
            if (groups == null) return;
            SetViewModel(DuplicateManagerViewModel.From(groups));
        }

        private void ResetIsolate_Click(object sender, RoutedEventArgs e)
        {
            if (_event == null || _handler == null) return;
            _handler.RequestResetIsolate();
            _event.Raise();
        }

        /// <summary>
        /// Returns quietly if the status control is null. Empty or null text hides the status line.
        /// </summary>
        private void ShowStatus(string text)
        {
            if (TxtStatus == null) return;
            TxtStatus.Text = text ?? "";
            TxtStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // --- chrome: drag, minimize, close, resize ---
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a window drag.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Each axis is applied only if it stays at or above its minimum. Example: with MinWidth
        /// 400 and Width 420, a drag of -30 leaves the width at 420 while the height can still
        /// change.
        /// </summary>
        private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double w = Width + e.HorizontalChange;
            double h = Height + e.VerticalChange;
            if (w >= MinWidth) Width = w;
            if (h >= MinHeight) Height = h;
        }
    }
}

/*
 * Runs a Revit tool window's tabs and sends all Revit-changing work through one ExternalEvent
 * whose handler reads a single shared request object. Tabs pass filled-in requests to FireRequest,
 * which queues them. ProcessNextRequest copies one request's fields into the shared object, marks
 * the model busy and raises the event. When the handler reports that it has finished, OnFinished
 * or OnFinishedBase clears the busy state on the UI dispatcher, shows a timed status and schedules
 * the next queued request. The constructor also wires the tabs to each other: audit deletes with
 * confirmation, moving to the assignment tab with parameters pre-checked, Revit selection, and
 * cache invalidation after reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.UI.ViewModels
{
    /// <summary>
    /// Root ViewModel that owns the ExternalEvent and request queue.
    ///
    /// Requests are queued so that rapid-fire button clicks (e.g. bulk-creating
    /// multiple new SPs via Create or multiple Load SP calls) are never
    /// silently discarded. Each ExternalEvent.Raise() processes one request;
    /// after it finishes the next queued request is automatically raised.
    /// </summary>
    public class DataBuildViewModel : ViewModelBase
    {
        private readonly Autodesk.Revit.UI.UIApplication _uiapp;
        private readonly Autodesk.Revit.UI.ExternalEvent _externalEvent;
        /// <summary>
        /// The only instance the handler ever sees. ProcessNextRequest overwrites its data fields
        /// for each dequeued request, so the handler works on whichever request was copied in last.
        /// </summary>
        private readonly DataBuildRequest _request;
        /// <summary>
        /// Kept in a field so a newer transient status can stop the countdown of an older one.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _statusTimer;

        // Set when a delete from the audit tab already updated the audit list,
        // so the following reload does not refresh it again.
        private bool _suppressNextAuditRefresh;

        // ── Sub-ViewModels ────────────────────────────────────────────────────
        public DataTabViewModel    DataTab    { get; }
        public AssignTabViewModel  AssignTab  { get; }
        public SpLibraryTabViewModel SpLibraryTab { get; }
        public AuditTabViewModel   AuditTab   { get; }

        // ── Global state ──────────────────────────────────────────────────────
        private string _statusText = "Ready.";
        public string StatusText
        {
            get => _statusText;
            set => Set(ref _statusText, value);
        }

        /// <summary>
        /// Set a short transient status that auto-clears to "Ready." after 6 s.
        /// Use for success/result messages so they don't linger indefinitely.
        /// </summary>
        private void SetTransientStatus(string message)
        {
            // Stopping the previous timer first lets only the latest message's countdown run.
            // Example: message A is set at 0 s and message B at 4 s; without this stop, A's tick
            // at 6 s would reset to "Ready." after only 2 s of B.
            StatusText = message;
            _statusTimer?.Stop();
            _statusTimer = null;
            _statusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(6)
            };
            _statusTimer.Tick += (s, e) =>
            {
                StatusText = "Ready.";
                // Stops the timer inside its own tick so it fires once.
                _statusTimer?.Stop();
                _statusTimer = null;
            };
            _statusTimer.Start();
        }

        private int _progressValue;
        public int ProgressValue
        {
            get => _progressValue;
            set => Set(ref _progressValue, value);
        }

        private string _progressText = string.Empty;
        public string ProgressText
        {
            get => _progressText;
            set => Set(ref _progressText, value);
        }

        private bool _isBusy;
        /// <summary>
        /// Gates FireRequest. It is set true in ProcessNextRequest and cleared only by the finish
        /// handlers, so requests fired in between wait in the queue.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set => Set(ref _isBusy, value);
        }

        // ── Request queue ─────────────────────────────────────────────────────
        // Requests raised while the ExternalEvent is still running are queued
        // here and dispatched in order once the current one finishes.
        private readonly System.Collections.Generic.Queue<DataBuildRequest> _requestQueue
            = new System.Collections.Generic.Queue<DataBuildRequest>();

        // ── Tab selection ─────────────────────────────────────────────────────
        private int _selectedTabIndex;
        /// <summary>
        /// In this class, index 1 is treated as the assignment tab and index 2 as the audit tab.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => Set(ref _selectedTabIndex, value);
        }

        // ── Constructor ───────────────────────────────────────────────────────
        public DataBuildViewModel(Autodesk.Revit.UI.UIApplication uiapp)
        {
            _uiapp   = uiapp;
            _request = new DataBuildRequest();

            // Wire request callbacks once
            _request.ReportProgress  = OnProgress;
            // This is only the starting value: ProcessNextRequest reassigns OperationFinished for
            // every request it sends.
            _request.OperationFinished = OnFinished;
            _request.ShowMessage     = OnShowMessage;

            // The handler holds this same request instance, so later field copies into _request
            // are visible to it without re-creating the event.
            var handler = new DataBuildExternalEventHandler(_request);
            _externalEvent = Autodesk.Revit.UI.ExternalEvent.Create(handler);

            // Sub-VMs - pass FireRequest so they can raise the event
            DataTab      = new DataTabViewModel(uiapp, FireRequest);
            AssignTab    = new AssignTabViewModel(uiapp, FireRequest);
            SpLibraryTab = new SpLibraryTabViewModel(uiapp, FireRequest);
            AuditTab     = new AuditTabViewModel(uiapp);

            // Pulled lazily. ToList takes a snapshot of the parameter list at the moment the audit
            // tab asks.
            AuditTab.GetDataTabParameters = () => DataTab.AllParameters.ToList();

            DataTab.OnRevitReloaded += () =>
            {
                // The flag is consumed by exactly one reload: it is cleared and the
                // invalidate/refresh below is skipped that one time.
                if (_suppressNextAuditRefresh)
                {
                    _suppressNextAuditRefresh = false;
                    return;
                }
                AuditTab?.InvalidateCache();
                // The audit list is rebuilt at once only while its tab is showing. Otherwise only
                // the cache is invalidated.
                if (SelectedTabIndex == 2)
                    AuditTab?.OnActivated();
            };

            AuditTab.NavigateToParametersForDelete = statsToDelete =>
            {
                if (statsToDelete == null || statsToDelete.Count == 0) return;

                // Names match case-insensitively, and only parameters flagged IsExisting qualify,
                // so audit rows with no existing project parameter are dropped here.
                var names = new HashSet<string>(statsToDelete.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
                var toDelete = DataTab.AllParameters
                    .Where(p => names.Contains(p.Name) && p.IsExisting)
                    .ToList();

                if (toDelete.Count == 0)
                {
                    SetTransientStatus("Selected parameter(s) cannot be deleted from this view.");
                    return;
                }

                // The dialog lists at most 10 names. Example: with 13 parameters it shows 10
                // bullets followed by "… and 3 more".
                var listing = string.Join("\n", toDelete.Take(10).Select(p => "• " + p.Name));
                if (toDelete.Count > 10)
                    listing += "\n… and " + (toDelete.Count - 10) + " more";

                var confirmed = DataBuildConfirmDialog.Show(
                    "Delete " + toDelete.Count + " parameter(s)?",
                    listing + "\n\nThis removes the parameter binding(s) from the project. Existing element values are lost.",
                    "Delete", "VELMETIX Tools — Confirm Delete", "🗑");
                if (!confirmed) return;

                // Captured before firing. The callback reads req.ParametersToDelete afterwards,
                // which is the same list reference handed to the shared request, and compares its
                // count with this one.
                int requestedCount = toDelete.Count;
                var req = new DataBuildRequest
                {
                    Type = DataBuildRequestType.DeleteProjectParameter,
                    ParametersToDelete = toDelete
                };
                req.LocalFinishedCallback = (success, _) =>
                {
                    var deleted = req?.ParametersToDelete;
                    int deletedCount = deleted?.Count ?? 0;
                    if (success && deletedCount > 0)
                    {
                        AuditTab?.RemoveStatsByName(deleted.Select(p => p.Name));
                        // The next audit refresh is suppressed only when every requested parameter
                        // was removed. After a partial delete, the reload's refresh still runs.
                        if (deletedCount == requestedCount)
                            _suppressNextAuditRefresh = true;
                    }
                    AuditTab?.ReportDeleteOutcome(requestedCount, deletedCount);
                };
                FireRequest(req);
            };

            AuditTab.NavigateToAssignmentForBindings = statsToBind =>
            {
                if (statsToBind == null || statsToBind.Count == 0) return;
                OpenAssignTabWith(statsToBind.Select(s => s.Name));
            };

            AuditTab.SelectInRevit = ids =>
            {
                // A null id list or a missing active document does nothing.
                if (ids == null) return;
                var uidoc = uiapp?.ActiveUIDocument;
                if (uidoc == null) return;
                try
                {
                    // Null ids and InvalidElementId are filtered out before the selection is set.
                    // Any exception from setting the selection is swallowed here.
                    var validIds = ids
                        .Where(id => id != null && id != Autodesk.Revit.DB.ElementId.InvalidElementId)
                        .ToList();
                    uidoc.Selection.SetElementIds(validIds);
                }
                catch { }
            };

            DataTab.NavigateToAssignWithSelection = selectedParams =>
            {
                // A null selection becomes an empty name list, so the assignment tab opens with
                // every parameter unchecked.
                OpenAssignTabWith(selectedParams?.Select(p => p.Name) ?? Enumerable.Empty<string>());
            };

            DataTab.NavigateToAssign = param =>
            {
                var navigate = DataTab.NavigateToAssignWithSelection;
                if (navigate == null) return;
                // A single parameter is wrapped in a list so it goes through the same path as a
                // multi-selection. A null parameter yields an empty list.
                var selection = new List<ParameterEntry>();
                if (param != null)
                    selection.Add(param);
                navigate(selection);
            };

            AssignTab.OnApplyComplete = () =>
            {
                // After assignments are applied, the data grid is redrawn and the audit cache is
                // marked stale. No project reload is done here.
                DataTab.RefreshGridUI();
                AuditTab?.InvalidateCache();
            };

            // Pull data from Revit project
            DataTab.LoadFromRevit();
        }

        /// <summary>
        /// Switch to the assignment tab with the given parameters checked.
        /// </summary>
        private void OpenAssignTabWith(IEnumerable<string> parameterNames)
        {
            // The assignment tab's parameters are reloaded from the data tab's current list before
            // the check marks are set.
            AssignTab.LoadFromShared(DataTab.AllParameters);

            var doc = _uiapp?.ActiveUIDocument?.Document;
            // Bindable categories are fetched only when the list is empty, so later calls keep the
            // existing category entries.
            if (doc != null && AssignTab.Categories.Count == 0)
            {
                var categories = ProjectParamService.GetAllBindableCategories(doc);
                AssignTab.Categories.Clear();
                foreach (var category in categories)
                    AssignTab.Categories.Add(category);
            }

            var names = new HashSet<string>(parameterNames, StringComparer.OrdinalIgnoreCase);
            // Every parameter is set explicitly, so checks left over from an earlier visit are
            // cleared unless their name is in the new set.
            foreach (var parameter in AssignTab.Parameters)
                parameter.IsChecked = names.Contains(parameter.Name);

            // Category states are recomputed after the check marks change, and only then is the
            // tab switched.
            AssignTab.RecomputeCategoryStates();
            SelectedTabIndex = 1;
        }

        // ── Raise request ─────────────────────────────────────────────────────
        public void FireRequest(Core.DataBuildRequest populatedRequest)
        {
            // Requests are always enqueued, even when idle, so order is kept. When not busy, the
            // request is dequeued at once.
            _requestQueue.Enqueue(populatedRequest);
            if (!IsBusy)
                ProcessNextRequest();
            // If already busy, ProcessNextRequest will be called in OnFinished
            // after the current request completes.
        }

        private void ProcessNextRequest()
        {
            // An empty queue is a no-op, so the deferred callers below may call this safely.
            if (_requestQueue.Count == 0) return;

            var req = _requestQueue.Dequeue();

            // Always copy data fields into _request first
            _request.Type              = req.Type;
            _request.ParameterToCreate = req.ParameterToCreate;
            _request.ParametersToCreate = req.ParametersToCreate;
            _request.ParametersToDelete = req.ParametersToDelete;
            _request.ParametersToAssign = req.ParametersToAssign;
            _request.ParametersToUpdate = req.ParametersToUpdate;
            _request.TargetCategoryIds  = req.TargetCategoryIds;
            _request.SharedParamFilePath = req.SharedParamFilePath;
            _request.SharedParamsToAdd  = req.SharedParamsToAdd;
            _request.LocalFinishedCallback = req.LocalFinishedCallback;

            // MUST always assign OperationFinished - the outer _request may still
            // hold a stale "clear IsBusy" callback from the previous operation,
            // and not resetting it here would cause a premature IsBusy = false
            // the moment the first operation's finished callback fires.
            if (req.OperationFinished != null)
            {
                // req carries its own callback - wire it through OnFinishedBase so IsBusy
                // is always cleared.
                var callerCallback = req.OperationFinished;
                // The wrapper runs OnFinishedBase first, clearing busy and possibly scheduling the
                // next request, then the caller's callback. Unlike OnFinished, this path does not
                // reload the data tab on success.
                _request.OperationFinished = (ok, msg) =>
                {
                    OnFinishedBase(ok, msg);
                    callerCallback(ok, msg);
                };
            }
            else
            {
                _request.OperationFinished = OnFinished;
            }

            // Busy is set before Raise, so a FireRequest made while the event is pending is queued
            // instead of being sent straight away.
            IsBusy = true;
            ProgressValue = 0;
            ProgressText = "Working…";
            _externalEvent.Raise();
        }

        private void OnFinishedBase(bool success, string message)
        {
            void Apply()
            {
                IsBusy = false;
                ProgressValue = success ? 100 : 0;
                SetTransientStatus((success ? "✓ " : "✗ ") + message);
                // Process any requests that were queued while we were busy
                if (_requestQueue.Count > 0)
                {
                    // The next request is posted at Background priority, so it runs after pending
                    // higher-priority dispatcher work. The count is checked again inside the
                    // lambda because, once IsBusy is false, a new FireRequest may already have
                    // emptied the queue.
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null)
                    {
                        // Small defer so the Revit API has finished the current transaction
                        dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => { if (_requestQueue.Count > 0) ProcessNextRequest(); }));
                        return;
                    }
                    // With no WPF dispatcher, the next request starts directly on the current
                    // thread.
                    ProcessNextRequest();
                }
            }

            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                // Invoke runs Apply synchronously on the UI thread. If Invoke throws, Apply runs
                // on the calling thread instead.
                try { Application.Current.Dispatcher.Invoke(Apply); }
                catch { Apply(); }
            }
            else { Apply(); }
        }
        private void OnProgress(int percent, string message)
        {
            // Progress is posted asynchronously. With no WPF application, updates are dropped.
            if (Application.Current != null)
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ProgressValue = percent;
                    ProgressText  = message;
                });
        }

        private void OnFinished(bool success, string message)
        {
            void Apply()
            {
                IsBusy        = false;
                ProgressValue = success ? 100 : 0;
                SetTransientStatus((success ? "✓ " : "✗ ") + message);

                // Only this default finish path reloads the data tab from the project, and only
                // after a successful operation.
                if (success)
                    DataTab.LoadFromRevit();

                // Process any requests queued while this one was in flight
                if (_requestQueue.Count > 0)
                {
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null)
                    {
                        dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => { if (_requestQueue.Count > 0) ProcessNextRequest(); }));
                        return;
                    }
                    ProcessNextRequest();
                }
            }

            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                try { Application.Current.Dispatcher.Invoke(Apply); }
                catch { Apply(); }
            }
            else { Apply(); }
        }

        private void OnShowMessage(string title, string body)
        {
            void Apply()
            {
                SetTransientStatus(body);

                // Every message goes to the status bar. A dialog appears only when the title
                // contains "error" in any case: "Load Error" opens a dialog, while "Done" updates
                // the status only.
                var lower = (title ?? string.Empty).ToLowerInvariant();
                var isErrorDialog = lower.Contains("error");
                if (!isErrorDialog) return;

                try
                {
                    DataBuildConfirmDialog.Show(title ?? "DataBuild", body, "OK", "VELMETIX Tools — DataBuild", "⚠");
                }
                catch { }
            }

            // Unlike the finish handlers, this queues Apply with InvokeAsync and does not wait for
            // it.
            if (Application.Current?.Dispatcher != null)
            {
                try { Application.Current.Dispatcher.InvokeAsync(Apply); }
                catch { Apply(); }
            }
            else Apply();
        }
    }
}

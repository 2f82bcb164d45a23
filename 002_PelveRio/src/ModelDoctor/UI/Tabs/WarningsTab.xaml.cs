/*
 * A WPF tab lists model warnings grouped by type and passes the user's actions to Revit. Handlers
 * never touch the model directly: each one stores a request on the WarningExplorerEventHandler and
 * raises the ExternalEvent, passing callbacks such as OnAnalyzed and OnApplied together with the
 * tab's Dispatcher. Init must run first, because every Revit action returns early while the event
 * or handler is null, and ReleaseRevitResources undoes it. Each analysis or fix result rebuilds
 * the view model. The search text and the fixable-only toggle then filter it into the group list,
 * and AI explanations are fetched asynchronously and can be cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.AI;
using PelveRio.ModelDoctor.Warnings;

namespace PelveRio.ModelDoctor.UI.Tabs
{
    public partial class WarningsTab : UserControl
    {
        private ExternalEvent _event;
        private WarningExplorerEventHandler _handler;
        private WarningExplorerViewModel _vm;
        /// <summary>
        /// Cancels the pending AI explanation. It is replaced on each request and cancelled on
        /// unload or release.
        /// </summary>
        private CancellationTokenSource _aiCts;
        /// <summary>
        /// Set by Init and cleared by ReleaseRevitResources. The filter handlers do nothing while
        /// it is false.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Makes EnsureLoaded run the first analysis only once. OnAnalyzed clears it when an
        /// analysis comes back null, so a later EnsureLoaded retries.
        /// </summary>
        private bool _loadedOnce;

        /// <summary>Fires after fixes change the model.</summary>
        public event Action FixesApplied;

        public WarningsTab()
        {
            InitializeComponent();
            // Cancels any pending AI explanation request when the control is unloaded, ignoring
            // any exception from Cancel.
            Unloaded += (s, e) => { try { if (_aiCts != null) _aiCts.Cancel(); } catch { } };
        }

        public void Init(UIApplication app)
        {
            _handler = new WarningExplorerEventHandler();
            _event = ExternalEvent.Create(_handler);
            _ready = true;
            // Starts with an empty view model so the bindings have a DataContext before the first
            // analysis arrives.
            SetViewModel(WarningExplorerViewModel.From(new List<Warnings.WarningTypeGroup>()));
        }

        internal void SetOwnerHwnd(IntPtr hwnd)
        {
            if (_handler != null) _handler.OwnerHwnd = hwnd;
        }

        internal void ReleaseRevitResources()
        {
            try { if (_aiCts != null) _aiCts.Cancel(); } catch { }
            // After disposal every Revit action is a no-op until Init runs again, because the
            // handlers check for a null event.
            try { if (_event != null) _event.Dispose(); } catch { }
            _event = null;
            _handler = null;
            _ready = false;
        }

        public void EnsureLoaded()
        {
            if (_loadedOnce) return;
            _loadedOnce = true;
            // Reuses the Refresh handler, which only queues an analysis if Init has already run.
            Refresh_Click(this, null);
        }

        // -- view model / filtering ---------------------------------------

        private void SetViewModel(WarningExplorerViewModel vm)
        {
            // Remembers the selected group's key so the selection can be restored after the
            // rebuild. Groups are matched by Key rather than by reference.
            var prevKey = GroupList != null && GroupList.SelectedItem is WarningGroupVm cur ? cur.Key : null;
            _vm = vm;
            DataContext = _vm;
            ApplyFilter();
            if (!string.IsNullOrEmpty(prevKey) && GroupList != null)
            {
                // Only groups that passed the current filter can be reselected. If the previous
                // group is filtered out or gone, the selection stays empty.
                var pick = (GroupList.ItemsSource as IEnumerable<WarningGroupVm>)?.FirstOrDefault(g => g.Key == prevKey);
                if (pick != null) GroupList.SelectedItem = pick;
            }
        }

        private void ApplyFilter()
        {
            if (_vm == null || GroupList == null) return;
            var q = SearchBox != null ? (SearchBox.Text ?? "").Trim() : "";
            bool fixableOnly = FixableOnly != null && FixableOnly.IsChecked == true;

            IEnumerable<WarningGroupVm> groups = _vm.Groups ?? new List<WarningGroupVm>();
            // Filters chain: fixable-only first, then a case-insensitive substring match on
            // Description. Groups with a null Description drop out whenever search text is
            // present.
            if (fixableOnly) groups = groups.Where(g => g.IsFixable);
            if (!string.IsNullOrEmpty(q))
                groups = groups.Where(g => g.Description != null
                        && g.Description.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            GroupList.ItemsSource = groups.ToList();

            // The empty message depends on the unfiltered groups, so a filter that hides every
            // group leaves a blank list without the message.
            TxtNoWarnings.Visibility = (_vm.Groups == null || _vm.Groups.Count == 0)
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateDetailVisibility();
        }

        /// <summary>
        /// Two overloads are needed because the checkbox raises routed events and the search box
        /// raises TextChanged; both rebuild the filtered list.
        /// </summary>
        private void Filter_Changed(object sender, System.Windows.RoutedEventArgs e) { if (_ready) ApplyFilter(); }
        private void Filter_Changed(object sender, TextChangedEventArgs e) { if (_ready) ApplyFilter(); }

        private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDetailVisibility();
            var g = GroupList.SelectedItem as WarningGroupVm;
            if (g != null && TxtAiExplain != null)
            {
                // Looks up an explanation cached under the description prefixed with "warn:", so a
                // group whose explanation was fetched earlier shows it without a new request.
                string cached = ModelDoctorAiService.GetCached("warn:" + g.Description);
                TxtAiExplain.Text = string.IsNullOrEmpty(cached)
                    ? "Click 'Explain with AI' for what this warning means and how to resolve it."
                    : cached;
            }
        }

        private void UpdateDetailVisibility()
        {
            bool has = GroupList != null && GroupList.SelectedItem != null;
            if (DetailContent != null) DetailContent.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (EmptyDetail != null) EmptyDetail.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void BtnExplain_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var g = GroupList.SelectedItem as WarningGroupVm;
            if (g == null) return;
            if (!ModelDoctorAiService.IsConfigured())
            {
                TxtAiExplain.Text = "Add your Pilot AI API key in Pilot AI -> Settings to enable explanations.";
                return;
            }
            TxtAiExplain.Text = "Thinking...";
            // Cancels the previous request before creating a new source, so only the latest click
            // owns _aiCts.
            try { if (_aiCts != null) _aiCts.Cancel(); } catch { }
            _aiCts = new CancellationTokenSource();
            try
            {
                string txt = await ModelDoctorAiService.ExplainWarningAsync(g.Description, g.Count, _aiCts.Token);
                // Writes the reply only if the same group is still selected. Otherwise a slow
                // reply would land in the explanation box of another group.
                if (GroupList.SelectedItem == g)
                    TxtAiExplain.Text = string.IsNullOrEmpty(txt) ? "No explanation returned." : txt;
            }
            catch (Exception ex)
            {
                TxtAiExplain.Text = "Explanation failed: " + ex.Message;
            }
        }

        // -- per-element actions ------------------------------------------

        private void Element_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var row = (sender as System.Windows.FrameworkElement)?.DataContext as WarningElementVm;
            // An Id of 0 is treated as no element and ignored.
            if (row == null || row.Id == 0) return;
            RaiseSelect(new List<long> { row.Id });
        }

        private void SelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var g = (sender as System.Windows.FrameworkElement)?.DataContext as WarningGroupVm;
            if (g != null) RaiseSelect(g.AllIds);
        }

        private void IsolateGroup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var g = (sender as System.Windows.FrameworkElement)?.DataContext as WarningGroupVm;
            if (g == null || _event == null || _handler == null) return;
            // Queues the isolate on the handler, then raises the event so Revit runs it in its API
            // context.
            _handler.RequestIsolate(g.AllIds);
            _event.Raise();
        }

        private void RaiseSelect(List<long> ids)
        {
            if (ids == null || _event == null || _handler == null) return;
            _handler.RequestSelect(ids);
            _event.Raise();
        }

        // -- fixes ---------------------------------------------------------

        private void FixThis_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var g = (sender as System.Windows.FrameworkElement)?.DataContext as WarningGroupVm;
            if (g == null || !g.IsFixable) return;
            ApplyFixes(new List<string> { g.RecipeKey });
        }

        private void FixAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_vm == null || _vm.Groups == null) return;
            // Recipe keys are deduplicated because several groups can share one recipe, and
            // fixable groups without a key are left out.
            var distinct = _vm.Groups.Where(g => g.IsFixable && !string.IsNullOrEmpty(g.RecipeKey))
                                     .Select(g => g.RecipeKey).Distinct().ToList();
            // Fix All skips destructive fixes that need a deliberate per-type choice
            // so one click can never silently remove geometry.
            var safe = distinct.Where(k => !WarningFixEngine.IsDestructiveKey(k)).ToList();
            // For example, 5 distinct keys with 2 destructive ones give 3 safe keys and skipped =
            // 2.
            int skipped = distinct.Count - safe.Count;
            if (safe.Count == 0) { ShowStatus(skipped > 0 ? "Only destructive fixes remain - use 'Fix this type' on each." : "Nothing auto-fixable."); return; }
            if (skipped > 0) ShowStatus(skipped + " destructive fix type(s) skipped - use 'Fix this type'.");
            ApplyFixes(safe);
        }

        private void ApplyFixes(List<string> keys)
        {
            if (_event == null || _handler == null) return;
            ShowStatus("Working...");
            // Disables Fix All until OnApplied re-enables it, so a second batch is not queued from
            // that button while one is pending.
            BtnFixAll.IsEnabled = false;
            // The Dispatcher travels with OnApplied because OnApplied updates WPF controls, which
            // must happen on the UI thread.
            _handler.RequestApplyFixes(keys, Dispatcher, OnApplied);
            _event.Raise();
        }

        private void OnApplied(WeApplyResult result)
        {
            BtnFixAll.IsEnabled = true;
            // The button is re-enabled before the null check so the user can retry after a failed
            // run.
            if (result == null) { ShowStatus("Fix failed."); return; }
            // Keeps the current list when the result carries no groups. Otherwise it rebuilds from
            // the post-fix groups, and SetViewModel restores the selection.
            if (result.Groups != null) SetViewModel(WarningExplorerViewModel.From(result.Groups));
            ShowStatus(result.Message ?? "Done.");
            // Copies the event to a local before the null check so an unsubscribe between the
            // check and the call cannot null it.
            var h = FixesApplied;
            if (h != null) h();
        }

        // -- refresh / isolate ---------------------------------------------

        private void Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_event == null || _handler == null) return;
            ShowStatus("Refreshing...");
            _handler.RequestAnalyze(Dispatcher, OnAnalyzed);
            _event.Raise();
        }

        private void OnAnalyzed(List<WarningTypeGroup> groups)
        {
            // A null result keeps the old view model and status but lets EnsureLoaded try again.
            if (groups == null)
            {
                // Cancelled or nothing available - leave the current view model untouched
                // and reset the load guard so the user can retry.
                _loadedOnce = false;
                ShowStatus("Not refreshed - cancelled or unavailable.");
                return;
            }
            SetViewModel(WarningExplorerViewModel.From(groups));
            ShowStatus("");
        }

        private void ResetIsolate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_event == null || _handler == null) return;
            _handler.RequestResetIsolate();
            _event.Raise();
        }

        private void ShowStatus(string text)
        {
            if (TxtStatus == null) return;
            TxtStatus.Text = text ?? "";
            // Empty or null text collapses the status line rather than leaving an empty strip.
            TxtStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}

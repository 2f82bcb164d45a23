/*
 * Runs the window's user actions. It queues schedule exports through an external event, switches
 * and restores the element scope, counts elements on demand, and keeps the status strip and
 * summary text matched to the selected tab. It also drives the progress overlay and handles the
 * reload, reset and title-bar buttons. Export work is placed in _labAction.Queue and
 * _labAction.Completed and then triggered with _labActionEvent.Raise(); results return to the UI
 * thread through Dispatcher.Invoke. Bulk updates set _uiReady to false so checkbox and radio
 * events skip their own reloads, and tab index 1 shows schedule text, 2 live-edit text, and any
 * other index category text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.Excel;
using PelveRio.ParaFlow.LiveEdit;
using PelveRio.ParaFlow.Profiles;
using PelveRio.ParaFlow.UI;

namespace PelveRio.ParaFlow.Lab
{
    /// <summary>
    /// Column Rail: build an export sheet by laying out parameters head to tail
    /// (spreadsheet-style), then round-trip that sheet to and from Excel.
    /// </summary>
    public partial class ColumnRailWindow : Window
    {
        void RunScheduleExport(List<SchedRow> picked, string path)
        {
            // Does nothing when no rows are picked or the path is blank.
            if (picked == null || picked.Count == 0 || string.IsNullOrWhiteSpace(path)) return;

            // Checkbox values are read now, on the UI thread, so the queued lambda never reads WPF
            // controls; its only UI work goes through Dispatcher.Invoke.
            bool viewOnly = ChkViewOnly.IsChecked == true;
            bool openAfter = ChkOpenAfterExport.IsChecked == true;
            // Rows without a schedule are dropped, so the list can be empty and the export is
            // still queued.
            List<Autodesk.Revit.DB.ViewSchedule> schedules =
                picked.Select(p => p.Schedule).Where(s => s != null).ToList();

            SetBusy(true);
            ShowProgress();
            UpdateProgress(0, "Queued export…");

            _labAction.Queue = app =>
            {
                // Throwing here stops the export before any file is written.
                Document? doc = app?.ActiveUIDocument?.Document
                    ?? throw new InvalidOperationException("No active document.");
                // Each progress report is marshalled to the UI thread before it touches the
                // overlay.
                ExcelTransferService.ExportMultipleSchedules(doc, schedules, path, false, (pct, msg) => Dispatcher.Invoke(() => UpdateProgress(pct, msg)), viewOnly);
                if (openAfter)
                {
                    // Opening the finished file is best effort, and any failure is swallowed so it
                    // does not turn a finished export into an error.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
                    catch { }
                }
            };

            _labAction.Completed = (ok, msg) => Dispatcher.Invoke(() =>
            {
                // On success the bar goes to 100 with a fixed message; on failure it goes to 0
                // with the returned message, which is also shown in a toast.
                UpdateProgress(ok ? 100 : 0, ok ? "Export finished." : msg);
                SetBusy(false);
                HideProgressSoon();
                RefreshSchedLinkBar();
                if (!ok) Toast("Export", msg);
            });

            // Raise must come after Queue and Completed are assigned, since the event runs
            // whatever they hold.
            _labActionEvent.Raise();
        }

        private void Scope_Checked(object sender, RoutedEventArgs e)
        {
            // Returns early while _uiReady is false, for example when BtnReset_Click calls
            // SetScopeFromString.
            if (!_uiReady) return;
            if (RbSelection.IsChecked == true) _scope = ScopeMode.Selection;
            else if (RbWholeModel.IsChecked == true) _scope = ScopeMode.WholeModel;
            else _scope = ScopeMode.ActiveView;
            // The category filter is applied first, then the pool is rebuilt, and the stale count
            // is cleared.
            ApplyCategoryScopeFilter();
            ReloadPool();
            ResetElementCount();
            UpdateSummary();
        }

        void SetScopeFromString(string s)
        {
            // The match ignores case, and any other text, including null, falls back to
            // ActiveView.
            if (string.Equals(s, "Selection", StringComparison.OrdinalIgnoreCase))
            {
                // The field is set here directly because Scope_Checked skips its work while
                // _uiReady is false.
                RbSelection.IsChecked = true;
                _scope = ScopeMode.Selection;
            }
            else if (string.Equals(s, "WholeModel", StringComparison.OrdinalIgnoreCase))
            {
                RbWholeModel.IsChecked = true;
                _scope = ScopeMode.WholeModel;
            }
            else
            {
                RbActiveView.IsChecked = true;
                _scope = ScopeMode.ActiveView;
            }
        }

        void ResetElementCount()
        {
            // Blank with no categories checked; otherwise "not counted", because the count is
            // computed only when BtnCount_Click runs.
            ElementCountText.Text = CheckedCategoryIds().Count == 0 ? "" : "not counted";
        }

        private void BtnCount_Click(object sender, RoutedEventArgs e)
        {
            List<ElementId> ids = CheckedCategoryIds();
            if (ids.Count == 0) { ElementCountText.Text = "no categories"; return; }
            // The wait cursor is always restored in finally, and any collector exception shows
            // "could not count".
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                List<Element> raw = ElementCollectorService.CollectElementsByCategoryIds(_uiapp, _scope, ids);
                // A null result counts as 0. One element gives "1 element"; 1234 gives "1,234
                // elements" under a culture that groups with commas.
                int n = raw == null ? 0 : raw.Count;
                ElementCountText.Text = n == 1 ? "1 element" : n.ToString("N0") + " elements";
            }
            catch { ElementCountText.Text = "could not count"; }
            finally { Mouse.OverrideCursor = null; }
            UpdateSummary();
        }

        void UpdateStatusStrip()
        {
            // The status controls may not exist yet while the window is being built.
            if (StatusLeft == null || StatusRight == null) return;

            if (MainTabs != null && MainTabs.SelectedIndex == 1)
            {
                // Schedules tab: the span runs from the first field's letter to the last, for
                // example "Sheet: A – F".
                StatusLeft.Text = "Schedules: " + _allScheds.Count + "   |   Shown: " + _schedView.Count
                    + "   |   Selected: " + _allScheds.Count(s => s.IsChecked);
                StatusRight.Text = _schedFields.Count == 0
                    ? ""
                    : "Sheet: " + _schedFields[0].Letter + " – " + _schedFields[_schedFields.Count - 1].Letter;
                return;
            }

            if (MainTabs != null && MainTabs.SelectedIndex == 2)
            {
                StatusLeft.Text = "";
                StatusRight.Text = "";
                return;
            }

            // "In sheet" counts only unlocked rail fields, while the sheet span below uses every
            // rail entry, locked or not.
            StatusLeft.Text = "Categories: " + _allCats.Count(c => c.IsChecked) + " of " + _allCats.Count
                + "   |   Available: " + _poolAll.Count
                + "   |   Shown: " + _poolView.Count
                + "   |   In sheet: " + _rail.Count(f => !f.IsLocked);
            StatusRight.Text = _rail.Count == 0
                ? ""
                : "Sheet: " + _rail[0].Letter + " – " + _rail[_rail.Count - 1].Letter;
        }

        void UpdateSummary()
        {
            UpdateStatusStrip();
            if (SummaryText == null) return;

            if (MainTabs != null && MainTabs.SelectedIndex == 2)
            {
                int n = 0;
                // A failure while summing dirty cells leaves the count at 0, so the text reads as
                // "No unsaved edits."
                try { n = _liveSheets == null ? 0 : _liveSheets.Sum(s => s.DirtyCellCount); } catch { }
                SummaryText.Text = _liveSheets == null || _liveSheets.Count == 0
                    ? "Load a sheet from Categories or Schedules to start editing."
                    : n == 0 ? "No unsaved edits." : n + (n == 1 ? " edited cell" : " edited cells") + " waiting to be applied.";
                return;
            }

            if (MainTabs != null && MainTabs.SelectedIndex == 1)
            {
                int n = _allScheds.Count(s => s.IsChecked);
                SummaryText.Text = n == 0
                    ? "Pick the schedules to export."
                    : n + (n == 1 ? " schedule" : " schedules") + " ready to export.";
                return;
            }

            // Example: 2 categories, Whole Model, rail A to E with 4 unlocked fields gives "2
            // categories · Whole Model · columns A–E (4 fields)". The span is omitted when no
            // unlocked field exists, even if locked ones do.
            int containers = _rail.Count(f => !f.IsLocked);
            int cats = CheckedCategoryIds().Count;
            string scope = _scope == ScopeMode.Selection ? "Selection"
                : (_scope == ScopeMode.WholeModel ? "Whole Model" : "Active View");
            string span = containers == 0 ? "" : " · columns " + _rail[0].Letter + "–" + _rail[_rail.Count - 1].Letter;
            SummaryText.Text = cats == 0
                ? "Pick a category to start laying out columns."
                : cats + (cats == 1 ? " category" : " categories") + " · " + scope + span + " (" + containers + (containers == 1 ? " field)" : " fields)");
        }

        void SetBusy(bool busy)
        {
            // _isBusy makes BtnReset_Click return early, and disabling MainTabs stops tab switches
            // during an operation.
            _isBusy = busy;
            BtnExport.IsEnabled = !busy;
            BtnImport.IsEnabled = !busy;
            BtnReset.IsEnabled = !busy;
            MainTabs.IsEnabled = !busy;
        }

        void ShowProgress()
        {
            ProgressOverlay.Visibility = Visibility.Visible;
            // The request type is checked first; only an export falls through to the tab index for
            // its title.
            ProgressTitle.Text = _request.Type == ParamSyncRequestType.LiveEditApply
                ? "Applying to the model"
                : _request.Type == ParamSyncRequestType.Import
                    ? "Importing from Excel"
                    : (MainTabs.SelectedIndex == 1 ? "Exporting schedules" : "Exporting to Excel");
        }

        static string StripStepTag(string message)
        {
            // Removes a leading "[step:…]" tag, ignoring case. "[step:2] Writing" becomes
            // "Writing", and "[step:2]" alone becomes "".
            if (string.IsNullOrWhiteSpace(message)) return message;
            if (!message.StartsWith("[step:", StringComparison.OrdinalIgnoreCase)) return message;
            int end = message.IndexOf(']');
            // Without a closing bracket after "[step:", the message is returned unchanged, and
            // "[step:]" is kept as is.
            if (end <= 6) return message;
            if (end + 1 >= message.Length) return "";
            return message.Substring(end + 1).TrimStart();
        }

        void UpdateProgress(int pct, string msg)
        {
            // A negative pct leaves the bar unchanged; other values are clamped, so 130 shows as
            // 100.
            if (pct >= 0) ProgressBarMain.Value = Math.Max(0, Math.Min(100, pct));
            string clean = StripStepTag(msg);
            // An empty cleaned message keeps the previous text on screen.
            if (!string.IsNullOrEmpty(clean)) ProgressMessage.Text = clean;
        }

        void HideProgressSoon()
        {
            // A one-shot timer leaves the final message visible for 900 ms before the overlay
            // collapses.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            // Stopping inside Tick makes the timer fire only once.
            t.Tick += (s, e) => { t.Stop(); ProgressOverlay.Visibility = Visibility.Collapsed; };
            t.Start();
        }

        /// <summary>
        /// Cuts the "Skipped (not errors):" block: the header, the line breaks just before it, and
        /// each following line up to the first blank one. "Done\r\nSkipped (not
        /// errors):\na\nb\n\nErrors" becomes "Done\nErrors".
        /// </summary>
        static string StripSkippedSection(string body)
        {
            if (string.IsNullOrEmpty(body)) return body;
            int idx = body.IndexOf("Skipped (not errors):", StringComparison.Ordinal);
            if (idx < 0) return body;
            while (idx > 0 && (body[idx - 1] == '\n' || body[idx - 1] == '\r')) idx--;
            int start = body.IndexOf("Skipped (not errors):", StringComparison.Ordinal) + "Skipped (not errors):".Length;
            int nl = body.IndexOf('\n', start);
            // When nothing follows the header line, everything from the header onward is removed.
            if (nl < 0) return body.Remove(idx, body.Length - idx);
            start = nl + 1;
            int end = body.Length;
            while (start < body.Length)
            {
                int next = body.IndexOf('\n', start);
                // With no blank line after the section, end stays at the body length and the rest
                // of the body is cut.
                if (next < 0) break;
                if (body.Substring(start, next - start).Trim().Length == 0) { end = next; break; }
                start = next + 1;
            }
            return body.Remove(idx, end - idx);
        }

        void Toast(string title, string body)
        {
            // If the toast window cannot be shown, a plain message box carries the same text.
            try { new ToastWindow(title, body) { Owner = this }.ShowDialog(); }
            catch { MessageBox.Show(this, body, title); }
        }

        private void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            // Checked categories are remembered by numeric id so they can be re-checked after the
            // list is rebuilt.
            HashSet<long> keep = new HashSet<long>(
                CheckedCategories().Select(c => PelveRio.Core.Utils.IdUtil.ToLong(c.CategoryId)));
            // While _uiReady is false, re-checking rows does not trigger reloads one row at a
            // time; finally restores it even if loading throws.
            _uiReady = false;
            try
            {
                LoadCategories();
                foreach (CatRow c in _allCats)
                {
                    if (c.CategoryId != null && keep.Contains(PelveRio.Core.Utils.IdUtil.ToLong(c.CategoryId)))
                        c.IsChecked = true;
                }
                UpdateCatCount();
                RebuildCatView();
            }
            finally { _uiReady = true; }
            // The pool, schedules, presets and count are reloaded once, after the category list
            // has settled.
            ReloadPool();
            LoadSchedules();
            LoadPresets();
            ResetElementCount();
            RefreshLinkBar();
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            // All controls are reset under _uiReady false, and everything is rebuilt once
            // afterwards.
            _uiReady = false;
            try
            {
                CatSearch.Text = "";
                ParamSearch.Text = "";
                if (RailSearch != null) RailSearch.Text = "";
                SchedSearch.Text = "";
                ChkSelectedCatsOnly.IsChecked = false;
                ChkSelectedSchedsOnly.IsChecked = false;
                ChipAll.IsChecked = true;
                ChipInstance.IsChecked = false;
                ChipType.IsChecked = false;
                ChipWritable.IsChecked = false;
                ChipReadOnly.IsChecked = false;
                ChkOpenAfterExport.IsChecked = true;
                ChkViewOnly.IsChecked = false;

                foreach (CatRow c in _allCats) c.IsChecked = false;
                foreach (SchedRow s in _allScheds) s.IsChecked = false;

                CatList.SelectedItems.Clear();
                SchedList.SelectedItems.Clear();
                ParamList.SelectedItems.Clear();

                _currentProfile = null;
                _linkBarHidden = false;
                PresetCombo.SelectedItem = NoPresetLabel;
                SetScopeFromString("ActiveView");
            }
            finally { _uiReady = true; }

            ClearRailSilently();
            RebuildRailHead();
            _poolAll.Clear();
            // Live-edit clearing is wrapped so that a failure there does not stop the remaining
            // refresh steps.
            try { ClearLiveEditHistory(); _liveSheets.Clear(); _activeLiveSheet = null; ShowLiveEditEmptyState(); } catch { }
            UpdateCatCount();
            ApplyCategoryScopeFilter();
            RebuildCatView();
            RebuildSchedView();
            ShowScheduleFields(null);
            ApplyParamFilter();
            ResetElementCount();
            RefreshLinkBar();
            RefreshSchedLinkBar();
            UpdateSummary();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PelveRio.Common.UI.VelmetixTitleBarBehavior.HandleMouseDown(this, e);
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            PelveRio.Common.UI.VelmetixTitleBarBehavior.ToggleMaximize(this);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Maximized: square corners, no border and a 7-unit margin; otherwise 8-unit rounded
            // corners and a 1-unit border.
            bool max = WindowState == WindowState.Maximized;
            // RootShell may not exist yet when the first state change arrives.
            if (RootShell == null) return;
            RootShell.CornerRadius = max ? new CornerRadius(0) : new CornerRadius(8);
            RootShell.BorderThickness = max ? new Thickness(0) : new Thickness(1);
            RootShell.Margin = max ? new Thickness(7) : new Thickness(0);
        }
    }
}

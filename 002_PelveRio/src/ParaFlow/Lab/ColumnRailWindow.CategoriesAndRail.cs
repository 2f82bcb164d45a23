/*
 * Drives a WPF window over the active Revit document that turns ticked categories into a pool of
 * parameters and an ordered list of sheet columns (the rail). Category changes flow through
 * AfterCategoriesChanged into a coalesced QueuePoolReload, whose ReloadPool rebuilds the pool,
 * rebinds or drops unlocked rail fields by key, and refreshes the pool view. Adding, removing or
 * moving rail fields keeps ParamRow.IsChosen in step, so a parameter appears either in the pool
 * view or on the rail, not both. Rail fields get spreadsheet letters by position, and moves never
 * place an unlocked field before the locked ones. The _uiReady flag keeps handlers quiet before
 * the window is ready and during programmatic checkbox changes, and TearDown releases timers,
 * watchers and Revit event handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.Lab
{
    public partial class ColumnRailWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Each resource is released inside its own try/catch, so a failure in one step does not
        /// stop the rest. Fields are nulled afterwards, so a second call skips them. Removing
        /// handlers that are not attached is harmless for .NET events.
        /// </summary>
        private void TearDown()
        {
            try
            {
                if (_watcher != null)
                {
                    // The handler is detached before disposing, so the watcher no longer holds a
                    // reference to this window's callback.
                    _watcher.SourceChanged -= OnLinkedFileChanged;
                    _watcher.Dispose();
                }
            }
            catch
            {
            }
            _watcher = null;

            try
            {
                _xlsEngine?.Dispose();
            }
            catch
            {
            }
            _xlsEngine = null;

            try
            {
                _dirtyPollTimer?.Stop();
            }
            catch
            {
            }
            _dirtyPollTimer = null;

            try
            {
                _selAggTimer?.Stop();
            }
            catch
            {
            }
            _selAggTimer = null;

            try
            {
                // Detaching these Revit handlers stops the application from calling into a window
                // that is being torn down.
                _uiapp.Idling -= Uiapp_Idling;
                _uiapp.ApplicationClosing -= OnApplicationClosing;
                _uiapp.Application.DocumentClosing -= OnDocumentClosing;
            }
            catch
            {
            }
            try
            {
                _apiActionEvent?.Dispose();
            }
            catch
            {
            }
            _apiActionEvent = null;
        }

        /// <summary>
        /// Each callback runs its body through Dispatcher.Invoke, which executes on the window's UI
        /// thread and waits for it to finish. The request can therefore call these from any thread
        /// and still update controls safely.
        /// </summary>
        private void WireRequestCallbacks()
        {
            _request.ShowMessage = (title, body) => Dispatcher.Invoke(delegate
            {
                Toast(title, StripSkippedSection(body));
            });
            _request.ReportProgress = (pct, msg) => Dispatcher.Invoke(delegate
            {
                ShowProgress();
                UpdateProgress(pct, msg);
            });
            _request.OperationFinished = (ok, msg) => Dispatcher.Invoke(delegate
            {
                // Success fills the progress bar; failure resets progress to 0.
                UpdateProgress(ok ? 100 : 0, string.IsNullOrWhiteSpace(msg) ? (ok ? "Completed." : "Failed.") : msg);
                SetBusy(busy: false);
                HideProgressSoon();
                // A successful live-edit apply does not count as a profile sync; every other
                // successful request type stamps the active profile.
                if (ok && _request.Type != ParamSyncRequestType.LiveEditApply)
                {
                    MarkActiveProfileSyncedNow();
                }
                RefreshLinkBar();
                UpdateSummary();
            });
        }

        /// <summary>
        /// SelectionChanged can fire while XAML is still building the pages, so the method returns
        /// until all three exist. Tab 0 shows categories, tab 1 schedules and tab 2 live edit,
        /// which hides Import and Export.
        /// </summary>
        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PageCategories == null || PageSchedules == null || PageLiveEdit == null)
            {
                return;
            }
            int sel = MainTabs.SelectedIndex;
            PageCategories.Visibility = ((sel == 0) ? Visibility.Visible : Visibility.Collapsed);
            PageSchedules.Visibility = ((sel == 1) ? Visibility.Visible : Visibility.Collapsed);
            PageLiveEdit.Visibility = ((sel == 2) ? Visibility.Visible : Visibility.Collapsed);
            BtnImport.Visibility = ((sel == 2) ? Visibility.Collapsed : Visibility.Visible);
            BtnExport.Visibility = ((sel == 2) ? Visibility.Collapsed : Visibility.Visible);
            // Schedules are loaded lazily on the first visit to their tab and not reloaded
            // afterwards while _schedsLoaded stays set.
            if (sel == 1 && !_schedsLoaded)
            {
                LoadSchedules();
            }
            UpdateSummary();
        }

        /// <summary>
        /// Without a document the list ends up empty, and the view is still rebuilt so the UI shows
        /// no stale rows. Categories whose id does not match a BuiltInCategory value are skipped.
        /// </summary>
        private void LoadCategories()
        {
            _allCats.Clear();
            Document doc = _uiapp?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                RebuildCatView();
                return;
            }
            foreach (Category c in EnumerateSelectableCategories(doc))
            {
                if (TryGetBic(c, out BuiltInCategory bic))
                {
                    _allCats.Add(new CatRow(c.Name, c.Id, bic));
                }
            }
            // The sort is case-insensitive, so "doors" and "Doors" sort together regardless of
            // culture.
            _allCats.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // The scope filter runs before the final rebuild so that the first view already
            // respects it.
            ApplyCategoryScopeFilter();
            RebuildCatView();
        }

        /// <summary>
        /// Converts the category id into a BuiltInCategory only when the numeric value is a defined
        /// member.
        /// </summary>
        private static bool TryGetBic(Category c, out BuiltInCategory bic)
        {
            bic = default(BuiltInCategory);
            if (c == null || c.Id == null)
            {
                return false;
            }
            long id = IdUtil.ToLong(c.Id);
            Type bicType = typeof(BuiltInCategory);
            // Enum.IsDefined throws when the value's type differs from the enum's underlying type,
            // so the long id is first converted to that type.
            Type underlying = Enum.GetUnderlyingType(bicType);
            object numeric;
            try
            {
                if (underlying == typeof(long))
                {
                    numeric = id;
                }
                else if (underlying == typeof(int))
                {
                    numeric = (int)id;
                }
                else
                {
                    numeric = Convert.ChangeType(id, underlying);
                }
            }
            catch
            {
                return false;
            }
            if (!Enum.IsDefined(bicType, numeric))
            {
                return false;
            }
            try
            {
                bic = (BuiltInCategory)Enum.ToObject(bicType, numeric);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A row is shown only if it passes the scope filter, the checked-only switch and a
        /// case-insensitive substring search. An empty query matches everything. For example,
        /// "wall" matches both "Walls" and "Curtain Wall Mullions".
        /// </summary>
        private void RebuildCatView()
        {
            string q = ((CatSearch != null) ? (CatSearch.Text ?? "") : "").Trim();
            bool onlyChecked = ChkSelectedCatsOnly?.IsChecked == true;
            _catView.Clear();
            IEnumerable<CatRow> src = _allCats;
            if (_scopeCatIds != null)
            {
                src = src.Where(scopeCategoryFilter);
            }

            foreach (CatRow r in src)
            {
                if ((!onlyChecked || r.IsChecked)
                    && (q.Length <= 0 || r.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    _catView.Add(r);
                }
            }
            UpdateCatCount();
        }

        /// <summary>
        /// Checked rows always pass, so a ticked category stays visible even when it lies outside
        /// the current scope. Callers only use this when _scopeCatIds is not null.
        /// </summary>
        private bool scopeCategoryFilter(CatRow c)
        {
            if (c.IsChecked)
            {
                return true;
            }

            if (c.CategoryId == null)
            {
                return false;
            }

            return _scopeCatIds.Contains(IdUtil.ToLong(c.CategoryId));
        }

        /// <summary>
        /// Produces text such as "3 of 40". The denominator counts rows in scope plus checked rows,
        /// matching what scopeCategoryFilter lets through, and it falls back to all rows when no
        /// scope is set.
        /// </summary>
        private void UpdateCatCount()
        {
            int scoped = (_scopeCatIds == null)
                ? _allCats.Count
                : _allCats.Count(c => c.IsChecked || (c.CategoryId != null && _scopeCatIds.Contains(IdUtil.ToLong(c.CategoryId))));
            int on = _allCats.Count(c => c.IsChecked);
            CatCountText.Text = on + " of " + scoped;
        }

        private void ApplyCategoryScopeFilter()
        {
            // A null set means "no scope filter". Setting it first makes every early return and
            // the catch fall back to showing all categories.
            _scopeCatIds = null;
            UIDocument uidoc = _uiapp?.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null)
            {
                return;
            }
            try
            {
                // Collects the categories of non-type elements that the collector returns for the
                // active view.
                if (_scope == ScopeMode.ActiveView)
                {
                    Autodesk.Revit.DB.View av = doc.ActiveView;
                    if (av == null)
                    {
                        return;
                    }

                    HashSet<long> ids = new HashSet<long>();
                    foreach (Element e in new FilteredElementCollector(doc, av.Id).WhereElementIsNotElementType())
                    {
                        Category cat = e?.Category;
                        if (!(cat?.Id == null))
                        {
                            ids.Add(IdUtil.ToLong(cat.Id));
                        }
                    }

                    _scopeCatIds = ids;
                }
                else if (_scope == ScopeMode.Selection)
                {
                    ICollection<ElementId> selIds = uidoc.Selection.GetElementIds();
                    // An empty selection leaves the scope unset, so all categories are shown
                    // rather than none.
                    if (selIds == null || selIds.Count == 0)
                    {
                        return;
                    }

                    HashSet<long> ids2 = new HashSet<long>();
                    foreach (ElementId id in selIds)
                    {
                        Element e2 = doc.GetElement(id);
                        if (!(e2?.Category?.Id == null))
                        {
                            ids2.Add(IdUtil.ToLong(e2.Category.Id));
                        }
                    }

                    _scopeCatIds = ids2;
                }
            }
            catch
            {
                _scopeCatIds = null;
            }
            // Before the window is ready the rebuild is skipped; LoadCategories rebuilds the view
            // itself right after this call.
            if (_uiReady)
            {
                RebuildCatView();
            }
        }

        private void CatSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_uiReady)
            {
                RebuildCatView();
            }
        }

        private void ChkSelectedCatsOnly_Changed(object sender, RoutedEventArgs e)
        {
            if (_uiReady)
            {
                RebuildCatView();
            }
        }

        /// <summary>
        /// When the clicked row belongs to a multi-row selection, its new state is copied to every
        /// selected row. For example, unticking one of five highlighted rows unticks all five. A
        /// click on an unselected row affects only that row.
        /// </summary>
        private void CategoryCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!_uiReady)
            {
                return;
            }
            if (sender is CheckBox cb && cb.DataContext is CatRow row)
            {
                bool v = cb.IsChecked == true;
                List<CatRow> sel = (CatList.SelectedItems.OfType<CatRow>().ToList());
                if (sel.Count > 1 && sel.Contains(row))
                {
                    foreach (CatRow r in sel)
                    {
                        if (r.IsChecked != v)
                        {
                            r.IsChecked = v;
                        }
                    }
                }
            }
            AfterCategoriesChanged();
        }

        /// <summary>
        /// Double-clicking a row toggles it, except when IsOverButton reports the click source.
        /// </summary>
        private void CatList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!IsOverButton(e.OriginalSource as DependencyObject))
            {
                CatRow r = ItemUnder<CatRow>(CatList, e.OriginalSource as DependencyObject);
                if (r != null)
                {
                    r.IsChecked = !r.IsChecked;
                    AfterCategoriesChanged();
                }
            }
        }

        /// <summary>
        /// A rebuild is needed only under "checked only", because unticked rows must then disappear
        /// from the view.
        /// </summary>
        private void AfterCategoriesChanged()
        {
            UpdateCatCount();
            if (ChkSelectedCatsOnly?.IsChecked == true)
            {
                RebuildCatView();
            }
            QueuePoolReload();
        }

        /// <summary>
        /// The flag coalesces bursts of changes into one reload at Background priority. For
        /// example, ticking ten categories quickly triggers a single ReloadPool call.
        /// </summary>
        private void QueuePoolReload()
        {
            if (!_poolReloadQueued)
            {
                _poolReloadQueued = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    // The flag is cleared before the work starts, so a change made during the
                    // reload queues a fresh one.
                    _poolReloadQueued = false;
                    Mouse.OverrideCursor = Cursors.Wait;
                    try
                    {
                        ReloadPool();
                        ResetElementCount();
                        UpdateLiveEditEntryButtons();
                        UpdateSummary();
                    }
                    finally
                    {
                        // The finally block restores the cursor even if the reload throws.
                        Mouse.OverrideCursor = null;
                    }
                }));
            }
        }

        private void BtnCatsAll_Click(object sender, RoutedEventArgs e)
        {
            SetCatsChecked(on: true);
        }

        private void BtnCatsNone_Click(object sender, RoutedEventArgs e)
        {
            SetCatsChecked(on: false);
        }

        /// <summary>
        /// Only rows in the filtered view change state; rows hidden by search, scope or the
        /// checked-only switch keep their tick.
        /// </summary>
        private void SetCatsChecked(bool on)
        {
            foreach (CatRow r in _catView)
            {
                r.IsChecked = on;
            }
            AfterCategoriesChanged();
        }

        /// <summary>
        /// Rows without a category id are excluded, so every id returned by CheckedCategoryIds is
        /// non-null.
        /// </summary>
        private List<CatRow> CheckedCategories()
        {
            return _allCats.Where(c => c.IsChecked && c.CategoryId != null).ToList();
        }

        private List<ElementId> CheckedCategoryIds()
        {
            return CheckedCategories().Select(c => c.CategoryId).ToList();
        }

        /// <summary>
        /// Rebuilds the pool from the checked categories, sorted by name. Each unlocked rail field
        /// is then re-bound to the new row with the same key, or removed if no such row exists.
        /// With no categories checked, the pool is empty and every unlocked field is dropped.
        /// </summary>
        private void ReloadPool()
        {
            Document doc = _uiapp?.ActiveUIDocument?.Document;
            List<ElementId> ids = CheckedCategoryIds();
            _poolAll.Clear();
            if (doc != null && ids.Count > 0)
            {
                List<ParamDescriptor> found;
                try
                {
                    found = ParameterPoolService.GetParametersFromModelByCategoryIds(doc, ids, includeReadOnly: true);
                }
                catch (Exception ex)
                {
                    // Sheet columns are kept as they are when the model cannot be read.
                    Toast("Parameters", "Could not read parameters from the model: " + ex.Message);
                    ApplyParamFilter();
                    return;
                }
                foreach (ParamDescriptor p in found.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    _poolAll.Add(new ParamRow(p));
                }
            }
            Dictionary<string, ParamRow> byKey = new Dictionary<string, ParamRow>(StringComparer.Ordinal);
            foreach (ParamRow r in _poolAll)
            {
                // If two rows share a key, the later one wins.
                byKey[r.Key] = r;
            }
            int dropped = 0;
            // Walking backwards keeps RemoveAt from shifting fields that are still to be visited.
            // Locked fields are never rebound or removed.
            for (int i = _rail.Count - 1; i >= 0; i--)
            {
                RailField f = _rail[i];
                if (f.IsLocked)
                {
                    continue;
                }
                if (byKey.TryGetValue(f.Key, out ParamRow row))
                {
                    f.Bind(row);
                    row.IsChosen = true;
                    continue;
                }
                _rail.RemoveAt(i);
                dropped++;
            }
            ReindexRail();
            ApplyParamFilter();
            if (dropped > 0)
            {
                // With, for example, five unlocked fields of which two lose their parameter, this
                // reads "2 columns were removed — ...", replacing the normal summary.
                SummaryText.Text = (dropped + ((dropped == 1) ? " column was removed — its parameter is not on the current categories."
                                                              : " columns were removed — their parameters are not on the current categories."));
            }
            else
            {
                UpdateSummary();
            }
        }

        private void ParamSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_uiReady)
            {
                ApplyParamFilter();
            }
        }

        /// <summary>
        /// The type chips act as a radio group. wasOn is the state after the click has toggled the
        /// chip, so turning a chip off, or clicking All, falls back to All. Example: with Instance
        /// active, clicking Instance unchecks it, so wasOn is false and All is checked.
        /// </summary>
        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            if (!_uiReady)
            {
                return;
            }
            ToggleButton chip = sender as ToggleButton;
            if (chip == null)
            {
                return;
            }
            ToggleButton[] group = new ToggleButton[] { ChipAll, ChipInstance, ChipType };
            // _uiReady is lowered so that handlers guarded by it ignore the programmatic IsChecked
            // changes below.
            _uiReady = false;
            try
            {
                bool wasOn = chip.IsChecked == true;
                foreach (ToggleButton t in group)
                {
                    t.IsChecked = false;
                }
                if (!wasOn || chip == ChipAll)
                {
                    ChipAll.IsChecked = true;
                }
                else
                {
                    chip.IsChecked = true;
                }
            }
            finally
            {
                _uiReady = true;
            }
            ApplyParamFilter();
        }

        /// <summary>
        /// Writable and Read-only exclude each other, but both may be off, meaning no access
        /// filter. Clicking the active chip clears both.
        /// </summary>
        private void AccessChip_Click(object sender, RoutedEventArgs e)
        {
            if (!_uiReady)
            {
                return;
            }
            ToggleButton chip = sender as ToggleButton;
            if (chip == null)
            {
                return;
            }
            _uiReady = false;
            try
            {
                bool wasOn = chip.IsChecked == true;
                ChipWritable.IsChecked = false;
                ChipReadOnly.IsChecked = false;
                if (wasOn)
                {
                    chip.IsChecked = true;
                }
            }
            finally
            {
                _uiReady = true;
            }
            ApplyParamFilter();
        }

        /// <summary>
        /// Rows already on the rail are hidden, and all active filters must hold together. With All
        /// active, neither the instance nor the type test applies.
        /// </summary>
        private void ApplyParamFilter()
        {
            string q = ((ParamSearch != null) ? (ParamSearch.Text ?? "") : "").Trim();
            bool wantInst = ChipInstance.IsChecked == true;
            bool wantType = ChipType.IsChecked == true;
            bool wantWrite = ChipWritable.IsChecked == true;
            bool wantReadOnly = ChipReadOnly.IsChecked == true;
            _poolView.Clear();
            foreach (ParamRow r in _poolAll)
            {
                if (!r.IsChosen && (!wantInst || r.IsInstance) && (!wantType || !r.IsInstance) && (!wantWrite || !r.IsReadOnly) && (!wantReadOnly || r.IsReadOnly)
                    && (q.Length <= 0 || r.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    _poolView.Add(r);
                }
            }
            // Example: a pool of 50 with 8 chosen gives available 42. An unfiltered view shows "42
            // available · 8 in sheet", while a filter showing 10 rows gives "10 of 42 · 8 in
            // sheet".
            int inSheet = _poolAll.Count(r => r.IsChosen);
            int available = _poolAll.Count - inSheet;
            if (_poolAll.Count == 0)
            {
                ParamCountText.Text = "";
                ParamEmptyHint.Visibility = Visibility.Visible;
                // The hint tells apart "no category ticked" from "ticked categories have no
                // parameters".
                ParamEmptyHint.Text = (CheckedCategoryIds().Count == 0) ? "Tick a category on the left to load its parameters."
                                                                        : "No parameters found on the selected categories.";
                return;
            }

            ParamEmptyHint.Visibility = ((_poolView.Count == 0) ? Visibility.Visible : Visibility.Collapsed);
            ParamEmptyHint.Text = (available == 0) ? "Every parameter is in the sheet." : "No parameter matches this filter.";
            ParamCountText.Text = (_poolView.Count == available) ? (available + " available · " + inSheet + " in sheet")
                                                                 : (_poolView.Count + " of " + available + " · " + inSheet + " in sheet");
        }

        private void BtnAddShown_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot is passed because AfterRailChanged clears and refills _poolView during
            // AddRange.
            AddRange(_poolView.ToList());
        }

        private void BtnAddSelected_Click(object sender, RoutedEventArgs e)
        {
            List<ParamRow> sel = ParamList.SelectedItems.OfType<ParamRow>().ToList();
            if (sel.Count == 0)
            {
                Toast("Parameters", "Highlight one or more parameters first.");
            }
            else
            {
                AddRange(sel);
            }
        }

        private void ParamList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ParamRow r = ItemUnder<ParamRow>(ParamList, e.OriginalSource as DependencyObject);
            if (r != null)
            {
                AddRange(new List<ParamRow> { r });
            }
        }

        private void BtnRemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            List<RailField> sel = SelectedFields();
            if (sel.Count == 0)
            {
                Toast("Sheet columns", "Highlight one or more columns first.");
            }
            else
            {
                RemoveFields(sel);
            }
        }

        private void RailList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!IsOverButton(e.OriginalSource as DependencyObject))
            {
                RailField f = ItemUnder<RailField>(RailList, e.OriginalSource as DependencyObject);
                if (f != null && !f.IsLocked)
                {
                    RemoveFields(new List<RailField> { f });
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the hit element to its ListBoxItem and returns that item's
        /// DataContext as T. The walk stops with null at a non-visual node, since
        /// VisualTreeHelper.GetParent does not accept such objects. It also returns null when the
        /// data item is of another type.
        /// </summary>
        private static T ItemUnder<T>(ListBox list, DependencyObject hit) where T : class
        {
            while (hit != null && !(hit is ListBoxItem))
            {
                if (!(hit is Visual) && !(hit is Visual3D))
                {
                    return null;
                }
                hit = VisualTreeHelper.GetParent(hit);
            }
            ListBoxItem li = hit as ListBoxItem;
            return ((li != null) ? li.DataContext : null) as T;
        }

        /// <summary>
        /// Unless view-only is checked, lettering starts two columns in. For example, the first
        /// rail field becomes ExcelColumnName(2) = "C" rather than "A".
        /// </summary>
        private int LetterOffset
        {
            get
            {
                if (ChkViewOnly == null || ChkViewOnly.IsChecked != true)
                {
                    return 2;
                }
                return 0;
            }
        }

        private void RebuildRailHead()
        {
            ReindexRail();
            UpdateSummary();
        }

        /// <summary>
        /// Toggling view-only changes LetterOffset, so every rail letter is recomputed.
        /// </summary>
        private void ChkViewOnly_Changed(object sender, RoutedEventArgs e)
        {
            if (_uiReady)
            {
                RebuildRailHead();
                UpdateSummary();
            }
        }

        /// <summary>
        /// Rows already chosen are skipped, so a parameter never enters the rail twice. The view
        /// then scrolls to the newest field.
        /// </summary>
        private void AddRange(List<ParamRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            foreach (ParamRow r in rows)
            {
                if (!r.IsChosen)
                {
                    _rail.Add(RailField.From(r));
                    r.IsChosen = true;
                }
            }
            ReindexRail();
            AfterRailChanged();
            UpdateTransferButtons();
            if (_rail.Count > 0)
            {
                RailList.ScrollIntoView(_rail[_rail.Count - 1]);
            }
        }

        /// <summary>
        /// Clearing IsChosen on the source row makes it reappear in the pool on the next filter
        /// pass. Locked fields cannot be removed.
        /// </summary>
        private void RemoveField(RailField field)
        {
            if (field == null || field.IsLocked)
            {
                return;
            }

            _rail.Remove(field);
            if (field.Source != null)
            {
                field.Source.IsChosen = false;
            }
            ReindexRail();
            AfterRailChanged();
        }

        /// <summary>
        /// Letters follow the rail position, including locked fields, while the column count covers
        /// unlocked fields only.
        /// </summary>
        private void ReindexRail()
        {
            int offset = LetterOffset;
            for (int i = 0; i < _rail.Count; i++)
            {
                _rail[i].Letter = ExcelColumnName(i + offset);
            }
            int data = _rail.Count(f => !f.IsLocked);
            RailCountText.Text = ((data == 1) ? "1 column" : (data + " columns"));
            UpdateRailMoveButtons();
            if (RailSearch != null)
            {
                // The search box appears only from 12 fields on. Hiding it also clears its text,
                // which lets the text-changed handler, when the UI is ready, remove any dimming
                // left behind.
                bool many = _rail.Count >= 12;
                RailSearch.Visibility = (many ? Visibility.Visible : Visibility.Collapsed);
                if (!many && !string.IsNullOrEmpty(RailSearch.Text))
                {
                    RailSearch.Text = "";
                }
            }
        }

        /// <summary>
        /// Converts an index to a spreadsheet-style column name using base 26 without a zero digit.
        /// Trace for index 27: n=28, rem=27%26=1 gives 'B', n=27/26=1, rem=0 gives 'A', producing
        /// "AB". Index 25 gives "Z", and a negative index gives an empty string.
        /// </summary>
        internal static string ExcelColumnName(int zeroBasedIndex)
        {
            int n = zeroBasedIndex + 1;
            StringBuilder sb = new StringBuilder();
            while (n > 0)
            {
                int rem = (n - 1) % 26;
                sb.Insert(0, (char)(65 + rem));
                n = (n - 1) / 26;
            }
            return sb.ToString();
        }

        private void AfterRailChanged()
        {
            ApplyParamFilter();
            ApplyRailFilter();
            UpdateLiveEditEntryButtons();
            UpdateSummary();
        }

        private void RailSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_uiReady)
            {
                ApplyRailFilter();
            }
        }

        /// <summary>
        /// Non-matching fields are dimmed rather than hidden, so rail positions and letters stay
        /// visible and unchanged.
        /// </summary>
        private void ApplyRailFilter()
        {
            string q = ((RailSearch != null) ? (RailSearch.Text ?? "") : "").Trim();
            foreach (RailField f in _rail)
            {
                f.IsDimmed = q.Length > 0 && f.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        private void BtnClearRail_Click(object sender, RoutedEventArgs e)
        {
            ClearRailSilently();
            AfterRailChanged();
        }

        /// <summary>
        /// Removes only unlocked fields and frees their pool rows. Callers must run
        /// AfterRailChanged themselves if the pool and summary need refreshing.
        /// </summary>
        private void ClearRailSilently()
        {
            for (int i = _rail.Count - 1; i >= 0; i--)
            {
                if (!_rail[i].IsLocked)
                {
                    if (_rail[i].Source != null)
                    {
                        _rail[i].Source.IsChosen = false;
                    }
                    _rail.RemoveAt(i);
                }
            }
            ReindexRail();
        }

        /// <summary>
        /// The per-row remove button removes the whole selection when the row is part of a
        /// multi-row selection; otherwise it removes just that row.
        /// </summary>
        private void RailRemoveOne_Click(object sender, RoutedEventArgs e)
        {
            RailField f = ((sender as FrameworkElement)?.DataContext) as RailField;
            if (f == null)
            {
                return;
            }

            List<RailField> sel = SelectedFields();
            if (sel.Count > 1 && sel.Contains(f))
            {
                RemoveFields(sel);
            }
            else
            {
                RemoveField(f);
            }
        }

        /// <summary>
        /// Locked fields in the list are skipped silently, and the rail is re-lettered once after
        /// all removals.
        /// </summary>
        private void RemoveFields(List<RailField> fields)
        {
            if (fields == null || fields.Count == 0)
            {
                return;
            }

            foreach (RailField f in fields)
            {
                if (!f.IsLocked)
                {
                    _rail.Remove(f);
                    if (f.Source != null)
                    {
                        f.Source.IsChosen = false;
                    }
                }
            }
            ReindexRail();
            AfterRailChanged();
            UpdateTransferButtons();
        }

        /// <summary>
        /// Returns the primary selected field, or null when it is locked, so move actions never
        /// operate on locked fields.
        /// </summary>
        private RailField SelectedField()
        {
            if (RailList.SelectedItem is RailField f && !f.IsLocked)
            {
                return f;
            }
            return null;
        }

        /// <summary>
        /// Results keep rail order, not selection order, and exclude locked fields.
        /// </summary>
        private List<RailField> SelectedFields()
        {
            return _rail.Where(f => !f.IsLocked && RailList.SelectedItems.Contains(f)).ToList();
        }

        /// <summary>
        /// The target is clamped to the range from lockCount to the last index, keeping moved
        /// fields after the locked ones. Example: with 2 locked fields among 6, a move to 0 becomes
        /// 2, and a move to 9 becomes 5.
        /// </summary>
        private void MoveField(RailField f, int newIndex)
        {
            if (f == null || f.IsLocked)
            {
                return;
            }

            int idx = _rail.IndexOf(f);
            if (idx < 0)
            {
                return;
            }
            int lockCount = _rail.Count(x => x.IsLocked);
            if (newIndex < lockCount)
            {
                newIndex = lockCount;
            }
            if (newIndex > _rail.Count - 1)
            {
                newIndex = _rail.Count - 1;
            }
            if (newIndex == idx)
            {
                return;
            }
            _rail.Move(idx, newIndex);
            ReindexRail();
            // The moved field is re-selected and scrolled into view so repeated moves keep acting
            // on it.
            RailList.SelectedItem = f;
            RailList.ScrollIntoView(f);
            UpdateRailMoveButtons();
            UpdateSummary();
        }

        private void RailList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateRailMoveButtons();
            UpdateTransferButtons();
        }

        private void ParamList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTransferButtons();
        }

        private void UpdateTransferButtons()
        {
            if (BtnMoveRight != null)
            {
                BtnMoveRight.IsEnabled = ParamList.SelectedItems.Count > 0;
                BtnMoveLeft.IsEnabled = SelectedFields().Count > 0;
            }
        }

        /// <summary>
        /// Up and Top are enabled only above the first unlocked slot. For example, with lockCount
        /// 2, a field at index 2 cannot move up, but one at index 3 can.
        /// </summary>
        private void UpdateRailMoveButtons()
        {
            // Returns early while the buttons do not exist yet, before the XAML has finished
            // loading.
            if (BtnRailTop == null)
            {
                return;
            }
            RailField f = SelectedField();
            int idx = (f == null) ? -1 : _rail.IndexOf(f);
            int lockCount = _rail.Count(x => x.IsLocked);
            int last = _rail.Count - 1;
            bool canUp = f != null && idx > lockCount;
            bool canDown = f != null && idx >= 0 && idx < last;
            BtnRailTop.IsEnabled = canUp;
            BtnRailUp.IsEnabled = canUp;
            BtnRailDown.IsEnabled = canDown;
            BtnRailBottom.IsEnabled = canDown;
        }

        /// <summary>
        /// Passing 0 relies on MoveField's clamp to land on the first position after the locked
        /// fields.
        /// </summary>
        private void RailMoveTop_Click(object sender, RoutedEventArgs e)
        {
            MoveField(SelectedField(), 0);
        }

        private void RailMoveBottom_Click(object sender, RoutedEventArgs e)
        {
            MoveField(SelectedField(), _rail.Count - 1);
        }

        private void RailMoveUp_Click(object sender, RoutedEventArgs e)
        {
            RailField f = SelectedField();
            if (f != null)
            {
                MoveField(f, _rail.IndexOf(f) - 1);
            }
        }

        private void RailMoveDown_Click(object sender, RoutedEventArgs e)
        {
            RailField f = SelectedField();
            if (f != null)
            {
                MoveField(f, _rail.IndexOf(f) + 1);
            }
        }

        private void RailRemove_Click(object sender, RoutedEventArgs e)
        {
            RemoveFields(SelectedFields());
        }

        /// <summary>
        /// Acts only when the primary selection is an unlocked field. Handled keys set e.Handled so
        /// the list does not process them further.
        /// </summary>
        private void Rail_KeyDown(object sender, KeyEventArgs e)
        {
            RailField f = SelectedField();
            if (f != null)
            {
                bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
                // Delete removes every selected unlocked field, not just the primary one.
                if (e.Key == Key.Delete)
                {
                    RemoveFields(SelectedFields());
                    e.Handled = true;
                }
                else if (alt && e.Key == Key.Up)
                {
                    MoveField(f, _rail.IndexOf(f) - 1);
                    e.Handled = true;
                }
                else if (alt && e.Key == Key.Down)
                {
                    MoveField(f, _rail.IndexOf(f) + 1);
                    e.Handled = true;
                }
            }
        }
    }
}

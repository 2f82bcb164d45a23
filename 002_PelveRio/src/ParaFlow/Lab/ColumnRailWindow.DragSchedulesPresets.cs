/*
 * Implements three parts of the column-rail window: drag-to-reorder of the rail list, the schedule
 * picker, and the preset menu. A drag is armed on mouse press, started once the mouse passes the
 * system drag threshold, drawn during the drag with one DropBefore/DropAfter flag on a rail field,
 * and finished on drop with a call to MoveField. Schedules are read from the active Revit document
 * into _allScheds, filtered into _schedView, and previewed as export columns. Presets go through
 * ProfileManager: loaded into a searchable combo, applied by rebuilding scope, categories and
 * rail, then saved or renamed. _uiReady is cleared during programmatic changes so the handlers
 * that check it skip their work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.Profiles;
using PelveRio.ParaFlow.UI;

namespace PelveRio.ParaFlow.Lab
{
    public partial class ColumnRailWindow : Window
    {
        // ── Drag-to-reorder rail ────────────────────────────────────────────

        private void Rail_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The origin is kept in RailList coordinates so that Rail_PreviewMouseMove can measure
            // the drag threshold from the same point.
            _dragOrigin = e.GetPosition(RailList);
            _pendingDrag = FieldUnder(_dragOrigin);

            // The row under the press is armed for a drag and selected right away, except when the
            // press lands on a row that is already part of a multi-selection, so a drag started there
            // keeps operating on the whole selection instead of collapsing it.
            if (_pendingDrag == null)
            {
                // A press on empty list space or a scrollbar leaves nothing armed, so a later
                // mouse move never starts a drag.
                return;
            }

            // Multi-select and other modifier-chord gestures need to reach the ListBox's own handling.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
            {
                // The row stays armed in _pendingDrag, so a modifier-click can still become a
                // drag. Only the selection change is skipped.
                return;
            }

            // Pressing a button inside a chip shouldn't change what's selected.
            if (IsOverButton(e.OriginalSource as DependencyObject))
            {
                // The drag stays armed here too. Only the selection is left untouched.
                return;
            }

            // If this row is already part of a multi-selection, leave the ListBox's own machinery to
            // decide: clicking one of several selected rows then dragging reorders all of them.
            if (RailList.SelectedItems.Count > 1 && RailList.SelectedItems.Contains(_pendingDrag))
            {
                return;
            }

            // Assigning SelectedItem replaces any existing selection with this one row. Because
            // this is a Preview handler, it runs before the ListBox handles the click itself.
            RailList.SelectedItem = _pendingDrag;
        }
        /// <summary>
        /// Walks from the hit element up the visual tree. Returns true if a ButtonBase (button,
        /// checkbox, toggle) is met before the enclosing ListBoxItem. A non-visual element such as
        /// a text Run ends the walk with false.
        /// </summary>
        private static bool IsOverButton(DependencyObject hit)
        {
            while (hit != null)
            {
                if (hit is System.Windows.Controls.Primitives.ButtonBase)
                {
                    return true;
                }

                // Stop at the row itself.
                if (hit is ListBoxItem)
                {
                    return false;
                }

                // Only visual elements have a visual parent to walk up to.
                hit = hit is Visual || hit is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(hit) : null;
            }

            return false;
        }
        private void Rail_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The thing under the cursor has to be the *selected* thing, so a right-click action
            // works on the row that was clicked rather than on the previous selection.
            RailField hit = FieldUnder(e.GetPosition(RailList));
            // A right-click on empty space keeps the current selection.
            if (hit != null)
            {
                RailList.SelectedItem = hit;
            }
        }

        private void Rail_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // The drag is armed on MouseDown but only *starts* once the mouse moves past the system
            // threshold.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // The button was released without a drag, so the armed row is dropped and a later
                // move cannot start a drag from an old press.
                _pendingDrag = null;
                return;
            }

            if (_pendingDrag == null)
            {
                return;
            }

            // Locked fields never move. Disarming here also skips the threshold check for the rest
            // of this gesture.
            if (_pendingDrag.IsLocked)
            {
                _pendingDrag = null;
                return;
            }

            Point now = e.GetPosition(RailList);
            // A drag starts only when either axis moves past its threshold. With thresholds of 4
            // on each axis, a move of (5, 0) starts a drag but (3, 3) keeps waiting.
            if (Math.Abs(now.X - _dragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(now.Y - _dragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            RailField source = _pendingDrag;
            // Disarmed before DoDragDrop, which blocks until the drag ends, so later mouse moves
            // from this press cannot start a second drag.
            _pendingDrag = null;

            try
            {
                // The field itself is the payload under RailDragFormat, and Rail_Drop reads it
                // back from the same format.
                DragDrop.DoDragDrop(RailList, new DataObject(RailDragFormat, source), DragDropEffects.Move);
            }
            catch
            {
                // A failed drag just ends the gesture.
            }
            finally
            {
                // Clears any leftover before/after marker whether the drag dropped, was cancelled,
                // or threw.
                ClearDropIndicator();
            }
        }

        /// <summary>
        /// Marks the event handled so the ListBox's own drag handling does not replace the Move
        /// effect set here.
        /// </summary>
        private void Rail_DragOver(object sender, DragEventArgs e)
        {
            // Only rail fields can be dropped here.
            if (!e.Data.GetDataPresent(RailDragFormat))
            {
                // A None effect gives the no-drop cursor for any other data, such as files dragged
                // in from outside.
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            // Auto-scrolling runs before the marker is placed, so the marker is computed from
            // where the rows sit after that step of scroll.
            Point pos = e.GetPosition(RailList);
            AutoScroll(pos);
            ShowDropIndicator(pos);
        }

        private void Rail_DragLeave(object sender, DragEventArgs e)
        {
            // Removes the marker when the pointer leaves the list, so no stale line stays behind
            // if the drag ends elsewhere.
            ClearDropIndicator();
        }

        private void Rail_Drop(object sender, DragEventArgs e)
        {
            ClearDropIndicator();

            if (!e.Data.GetDataPresent(RailDragFormat))
            {
                return;
            }

            // The field is checked again on drop because the payload is only known to carry the
            // format, not to be an unlocked RailField.
            RailField field = e.Data.GetData(RailDragFormat) as RailField;
            if (field == null || field.IsLocked)
            {
                return;
            }

            // The slot is measured on the list as it is now, with the dragged field still in
            // place.
            int insertAt = InsertIndexAt(e.GetPosition(RailList));
            int from = _rail.IndexOf(field);
            // A field that is not in this rail, for example one dragged from another window, is
            // ignored.
            if (from < 0)
            {
                return;
            }

            // Removing the row shifts everything after it up by one before we re-insert.
            if (insertAt > from)
            {
                // Example with rail A,B,C,D: dragging A (from 0) into the gap between C and D
                // gives slot 3, which becomes 2 after removal, so the result is B,C,A,D. Dropping
                // A on slot 0 or 1 gives 0 and leaves the order unchanged.
                insertAt--;
            }

            // The index passed here counts positions with the dragged field taken out.
            MoveField(field, insertAt);
            e.Handled = true;
        }

        /// <summary>The slot between rows that <paramref name="posInList"/> falls in (0.._rail.Count).</summary>
        private int InsertIndexAt(Point posInList)
        {
            for (int i = 0; i < _rail.Count; i++)
            {
                // Rows with no generated container, or that are hidden, are skipped. The returned
                // value is still an index into _rail.
                var container = RailList.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                if (container == null || !container.IsVisible)
                {
                    continue;
                }

                Point posInRow = container.TranslatePoint(new Point(0, 0), RailList);
                double midY = posInRow.Y + (container.ActualHeight / 2.0);
                // The first visible row whose vertical midpoint lies below the pointer wins. With
                // rows 30 high starting at 0, y = 40 passes row 0 (mid 15) and stops at row 1 (mid
                // 45), giving slot 1.
                if (posInList.Y < midY)
                {
                    return i;
                }
            }

            // The pointer is below every row's midpoint, so the slot is after the last field.
            return _rail.Count;
        }

        /// <summary>The rail field of the row under a point.
        /// Requires a hit on the row itself: if none, nothing starts a drag (gap below the rows).</summary>
        private RailField FieldUnder(Point posInList)
        {
            // Walk the *visual* tree up to the ListBoxItem; its DataContext is the row's field.
            DependencyObject hit = RailList.InputHitTest(posInList) as DependencyObject;

            // Stops at the first ListBoxItem above the hit. If no row encloses the hit (list
            // background, scrollbar), the walk reaches the top and returns null.
            while (hit != null && !(hit is ListBoxItem))
            {
                // A 3D element is never part of a row.
                if (hit is System.Windows.Media.Media3D.Visual3D)
                {
                    return null;
                }

                hit = VisualTreeHelper.GetParent(hit);
            }

            var item = hit as ListBoxItem;
            return item != null ? item.DataContext as RailField : null;
        }

        private void ShowDropIndicator(Point posInList)
        {
            // With an empty rail there is no row to carry a marker.
            if (_rail.Count == 0)
            {
                return;
            }

            int slot = InsertIndexAt(posInList);
            RailField target;
            bool after;
            // The end slot has no row of its own, so it is drawn as an "after" marker on the last
            // field instead of a "before" marker on a missing row.
            if (slot >= _rail.Count)
            {
                target = _rail[_rail.Count - 1];
                after = true;
            }
            else
            {
                target = _rail[slot];
                after = false;
            }

            // DragOver fires repeatedly while the pointer moves. Skipping an unchanged target and
            // side avoids clearing and resetting every field's flags each time.
            if (ReferenceEquals(target, _dropTarget) && after == _dropAfter)
            {
                return;
            }

            // Every row is cleared first, so at most one marker shows at a time.
            ClearDropIndicator();
            _dropTarget = target;
            _dropAfter = after;
            if (after)
            {
                target.DropAfter = true;
            }
            else
            {
                target.DropBefore = true;
            }
        }

        private void ClearDropIndicator()
        {
            // Resetting _dropTarget alone is enough to force a redraw, because ShowDropIndicator
            // always has a non-null target and so can never match null.
            _dropTarget = null;
            foreach (RailField field in _rail)
            {
                field.DropBefore = false;
                field.DropAfter = false;
            }
        }

        private void AutoScroll(Point posInList)
        {
            // The ScrollViewer is looked up on each call by searching the ListBox's template.
            var scroller = FindDescendant<ScrollViewer>(RailList);
            if (scroller == null)
            {
                return;
            }

            // Each DragOver inside the top or bottom 26-unit band scrolls one line. With an
            // ActualHeight of 400, pointers below 374 scroll down. Because DragOver keeps firing,
            // holding the pointer in the band keeps scrolling.
            const double band = 26.0;
            if (posInList.Y < band)
            {
                scroller.LineUp();
            }
            else if (posInList.Y > RailList.ActualHeight - band)
            {
                scroller.LineDown();
            }
        }

        /// <summary>
        /// A depth-first search that tests each direct child before descending into it and returns
        /// the first match. Returns null for a null root or when nothing matches.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                var hit = child as T;
                if (hit != null)
                {
                    return hit;
                }

                hit = FindDescendant<T>(child);
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }

        private void LoadSchedules()
        {
            _allScheds.Clear();
            // The loaded flag is set even when no usable document exists.
            _schedsLoaded = true;

            Autodesk.Revit.DB.Document doc = _uiapp?.ActiveUIDocument?.Document;
            // With no document open, or a family document, the list stays empty. The view is still
            // rebuilt so the empty hint and count appear.
            if (doc == null || doc.IsFamilyDocument)
            {
                RebuildSchedView();
                RefreshSchedLinkBar();
                return;
            }

            try
            {
                var collector = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ViewSchedule));
                // Templates, internal keynote schedules and titleblock revision schedules are left
                // out. The rest are sorted by name, ignoring case, in the current culture.
                foreach (Autodesk.Revit.DB.ViewSchedule vs in collector.Cast<Autodesk.Revit.DB.ViewSchedule>()
                    .Where(s => s != null && !s.IsTemplate && !s.IsInternalKeynoteSchedule && !s.IsTitleblockRevisionSchedule)
                    .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    _allScheds.Add(new SchedRow(vs));
                }
            }
            catch { }

            // If collection fails, whatever rows were added before the failure are kept and shown.
            RebuildSchedView();
            RefreshSchedLinkBar();   // selection may already be on a schedule when a preset links to one
        }

        private void RebuildSchedView()
        {
            // The null-conditional reads allow this to run before the search box and checkbox
            // exist.
            string filter = (SchedSearch?.Text ?? "").Trim();
            bool selectedOnly = ChkSelectedSchedsOnly?.IsChecked == true;

            _schedView.Clear();
            foreach (SchedRow s in _allScheds)
            {
                if (selectedOnly && !s.IsChecked)
                {
                    continue;
                }
                // The filter is a case-insensitive substring match. "door" matches "Door Schedule"
                // and "Doors – Level 2".
                if (filter.Length > 0 && s.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                _schedView.Add(s);
            }

            // The count covers all ticked schedules, including those hidden by the current filter.
            SchedCountText.Text = _allScheds.Count(s => s.IsChecked) + " of " + _allScheds.Count;

            bool empty = _schedView.Count == 0;
            SchedEmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // The hint only shows when nothing is listed. Its text tells an empty model apart from
            // a filter that excludes everything.
            SchedEmptyHint.Text = _allScheds.Count == 0
                ? "This model has no schedules."
                : "No schedule matches this filter.";
        }

        private void SchedSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // _uiReady is false during setup and programmatic updates, so typing-driven rebuilds
            // are skipped then.
            if (!_uiReady) return;
            RebuildSchedView();
        }

        private void ChkSelectedSchedsOnly_Changed(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            RebuildSchedView();
        }

        // A checkbox on a *multi-selected* row is an instruction to that row, not the only target:
        // select N in the list and tick any one box, and all N follow. A lone click, or one on a row
        // outside the selection, is unchanged.
        private void ScheduleCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            var box = sender as CheckBox;
            var row = (box as FrameworkElement)?.DataContext as SchedRow;
            if (box == null || row == null) return;
            // By the time Click fires the box has already toggled, so on is the new state of the
            // clicked box.
            bool on = box.IsChecked == true;

            var selected = SchedList.SelectedItems.OfType<SchedRow>().ToList();
            if (selected.Count > 1 && selected.Contains(row))
            {
                foreach (SchedRow other in selected)
                {
                    // Only rows whose state differs are written.
                    if (other.IsChecked != on)
                    {
                        other.IsChecked = on;
                    }
                }
            }

            AfterSchedulesChanged(row);
        }

        // Double-clicking a row toggles its tick.
        private void SchedList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the row's checkbox or another button is left to that control.
            if (IsOverButton(e.OriginalSource as DependencyObject))
            {
                return;
            }

            SchedRow row = ItemUnder<SchedRow>(SchedList, e.OriginalSource as DependencyObject);
            // A null result means there is no row to toggle.
            if (row == null)
            {
                return;
            }

            row.IsChecked = !row.IsChecked;
            AfterSchedulesChanged(row);
        }

        /// <summary>
        /// The shared refresh after any tick change. A null shown falls back to the highlighted row
        /// for the field preview.
        /// </summary>
        private void AfterSchedulesChanged(SchedRow shown)
        {
            // "Selected only" means selected *for export*; ticking a row has to show up there now.
            if (ChkSelectedSchedsOnly?.IsChecked == true)
            {
                // Without the ticked-only filter a tick cannot change which rows are listed, so no
                // rebuild is needed.
                RebuildSchedView();
            }

            // Recomputed here because RebuildSchedView, which also sets it, does not always run.
            SchedCountText.Text = _allScheds.Count(s => s.IsChecked) + " of " + _allScheds.Count;
            ShowScheduleFields(shown ?? SchedList.SelectedItem as SchedRow);
            RefreshSchedLinkBar();
            UpdateLiveEditEntryButtons();
            UpdateSummary();
        }

        private void SchedList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;
            ShowScheduleFields(SchedList.SelectedItem as SchedRow);
            // The chain previews whatever row is highlighted, ticked or not.
            RefreshSchedLinkBar();   // the chain previews whatever's highlighted
        }

        private void ShowScheduleFields(SchedRow row)
        {
            // Cleared first so a previous schedule's columns never remain after an early return.
            _schedFields.Clear();
            if (row == null || row.Schedule == null)
            {
                SchedFieldCountText.Text = "";
                SchedFieldHint.Visibility = Visibility.Visible;
                SchedFieldHintTitle.Text = "No schedule previewed";
                SchedFieldHintBody.Text = "Click a schedule on the left to see its fields.";
                UpdateSchedSummaryCard(null);
                return;
            }

            // Column letters start after the offset, so the letters shown next to these fields match
            // where they land in the export.
            int offset = LetterOffset;
            // shown counts only visible fields and drives the column count and the empty hint.
            int shown = 0;
            try
            {
                Autodesk.Revit.DB.ScheduleDefinition def = row.Schedule.Definition;
                int fieldCount = def != null ? def.GetFieldCount() : 0;
                for (int i = 0; i < fieldCount; i++)
                {
                    Autodesk.Revit.DB.ScheduleField field = null;
                    // A field that cannot be read is skipped without stopping the rest of the
                    // loop.
                    try { field = def.GetField(i); } catch { }
                    if (field == null || field.IsHidden)
                    {
                        continue;   // hidden fields are not exported
                    }

                    string name;
                    // The fallback uses a 1-based position: the field at index 2 becomes "Field
                    // 3".
                    try { name = field.GetName(); } catch { name = "Field " + (i + 1); }

                    Autodesk.Revit.DB.ScheduleFieldType t = field.FieldType;
                    // offset advances only for visible fields, so hidden ones take no letter. The
                    // fifth argument is true for Instance fields. The sixth is true for any field
                    // type other than Instance and ElementType.
                    _schedFields.Add(new SchedField(
                        ExcelColumnName(offset++),
                        name,
                        false,
                        false,
                        t == Autodesk.Revit.DB.ScheduleFieldType.Instance,
                        t != Autodesk.Revit.DB.ScheduleFieldType.Instance && t != Autodesk.Revit.DB.ScheduleFieldType.ElementType));
                    shown++;
                }
            }
            catch { }

            // Uses the singular "1 column" and the plural for every other count, including 0.
            SchedFieldCountText.Text = shown == 1 ? "1 column" : shown + " columns";
            SchedFieldHint.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The hint texts are always filled in but are only visible when shown is 0.
            SchedFieldHintTitle.Text = "Nothing to preview";
            SchedFieldHintBody.Text = "\"" + row.Name + "\" has no visible fields.";
            if (shown == 0)
            {
                _schedFields.Clear();
            }
            // The summary card is refreshed on every path so it matches the current ticks.
            UpdateSchedSummaryCard(row);
        }

        private void UpdateSchedSummaryCard(SchedRow shown)
        {
            // The card's controls may not exist yet when this is reached early.
            if (SchedSummaryTitle == null) return;

            var picked = _allScheds.Where(s => s.IsChecked).ToList();
            if (picked.Count == 0)
            {
                SchedSummaryTitle.Text = shown != null ? shown.Name : "No schedule selected";
                // With nothing ticked, the card reflects CheckedSchedules' fallback: the
                // highlighted schedule alone would be exported.
                SchedSummarySubtitle.Text = shown != null ? "Not ticked yet — exporting now would take just this one." : "Pick one or more on the left.";
            }
            else if (picked.Count == 1)
            {
                SchedSummaryTitle.Text = picked[0].Name;
                SchedSummarySubtitle.Text = "One workbook, one sheet.";
            }
            else
            {
                SchedSummaryTitle.Text = picked.Count + " schedules";
                SchedSummarySubtitle.Text = "One workbook, one sheet per schedule.";
            }

            SchedChipSelected.Text = picked.Count.ToString();
            // The field chip is the sum of VisibleFieldCount over the ticked schedules.
            SchedChipFields.Text = picked.Sum(s => s.VisibleFieldCount).ToString();
        }

        private void SchedAll_Click(object sender, RoutedEventArgs e) => SetSchedChecked(true);
        private void SchedNone_Click(object sender, RoutedEventArgs e) => SetSchedChecked(false);

        private void SetSchedChecked(bool on)
        {
            // "All" means all *shown* — if you've filtered the list, ticking the filtered subset is what
            // you mean.
            foreach (SchedRow s in _schedView)
            {
                s.IsChecked = on;
            }

            // Passing null lets the field preview fall back to the highlighted row.
            AfterSchedulesChanged(null);
        }

        private void BtnRefreshScheds_Click(object sender, RoutedEventArgs e)
        {
            // Reloading rebuilds every SchedRow, so all ticks start over from the newly created
            // rows.
            LoadSchedules();
            ShowScheduleFields(SchedList.SelectedItem as SchedRow);
            UpdateSummary();
        }

        private List<SchedRow> CheckedSchedules()
        {
            // Ticked rows are returned in _allScheds order, which is name order. The result is
            // never null, only possibly empty.
            var picked = _allScheds.Where(s => s.IsChecked).ToList();
            if (picked.Count > 0)
            {
                return picked;
            }

            // Nothing ticked: fall back to the highlighted one, so "highlight it and export" keeps
            // working without a tick.
            SchedRow selected = SchedList.SelectedItem as SchedRow;
            return selected != null ? new List<SchedRow> { selected } : new List<SchedRow>();
        }

        private void LoadPresets()
        {
            // NoPresetLabel is always the first entry, even if the profile file cannot be read.
            var names = new List<string> { NoPresetLabel };
            try
            {
                ParamSyncProfilesFile file = ProfileManager.Load();
                if (file != null && file.Profiles != null)
                {
                    // Blank names are dropped. Other names are kept as stored, duplicates
                    // included.
                    names.AddRange(file.Profiles.Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)));
                }
            }
            catch { }

            bool wasReady = _uiReady;
            // Clearing _uiReady makes PresetCombo_SelectionChanged ignore the reselection below.
            // The earlier value is restored rather than forced to true, so a call made during
            // setup stays not-ready.
            _uiReady = false;
            try
            {
                PresetCombo.ItemsSource = names;
                // The current preset stays selected if its name is still in the file. Otherwise
                // the combo shows NoPresetLabel while _currentProfile is left as it was.
                PresetCombo.SelectedItem = _currentProfile != null && names.Contains(_currentProfile.Name)
                    ? _currentProfile.Name
                    : NoPresetLabel;
            }
            finally
            {
                _uiReady = wasReady;
            }

            // Runs after the list is replaced, so it sees the reloaded preset names.
            RebuildWatchers();
        }

        private void PresetCombo_DropDownOpened(object sender, EventArgs e)
        {
            // The search box lives in the combo's template; find it once and hook its filtering.
            if (_presetSearchBox == null)
            {
                // ApplyTemplate makes sure the template's parts exist before FindName looks for
                // the search box.
                PresetCombo.ApplyTemplate();
                _presetSearchBox = PresetCombo.Template.FindName("PART_ComboSearch", PresetCombo) as TextBox;
                if (_presetSearchBox != null)
                {
                    // Subscribed only once, since the box is cached in _presetSearchBox after the
                    // first lookup.
                    _presetSearchBox.TextChanged += PresetSearchBox_TextChanged;
                }
            }

            if (_presetSearchBox == null)
            {
                return;
            }

            // Clearing the text raises TextChanged, which removes any filter left from the last
            // opening.
            _presetSearchBox.Text = "";

            // Focus on a freshly opened popup doesn't stick right away, so defer it.
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { _presetSearchBox.Focus(); Keyboard.Focus(_presetSearchBox); } catch { }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void PresetCombo_DropDownClosed(object sender, EventArgs e)
        {
            // The default view is the one the ComboBox shows. Removing its filter gives the full
            // list on the next opening.
            var view = PresetCombo.ItemsSource == null
                ? null
                : System.Windows.Data.CollectionViewSource.GetDefaultView(PresetCombo.ItemsSource);
            if (view != null)
            {
                view.Filter = null;
            }

            if (_presetSearchBox != null)
            {
                _presetSearchBox.Text = "";
            }
        }

        // Case-insensitive filter over the preset names; the "(no preset)" entry always stays.
        private void PresetSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var view = PresetCombo.ItemsSource == null
                ? null
                : System.Windows.Data.CollectionViewSource.GetDefaultView(PresetCombo.ItemsSource);
            if (view == null)
            {
                return;
            }

            string query = (_presetSearchBox.Text ?? "").Trim();
            if (query.Length == 0)
            {
                view.Filter = null;
                return;
            }

            // The closure captures this query. Example: "wall" keeps "Walls export" and the
            // no-preset entry, and drops "Doors".
            view.Filter = item =>
            {
                string name = item as string;
                if (name == null)
                {
                    return false;
                }
                if (name == NoPresetLabel)
                {
                    return true;
                }
                return name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            };
        }

        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both flags must allow it: _uiReady covers setup and reloads, and
            // _suppressProfileEvents is a separate switch for profile changes.
            if (!_uiReady || _suppressProfileEvents) return;
            string name = PresetCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(name) || name == NoPresetLabel)
            {
                // Choosing no preset only forgets the current profile. Scope, categories and rail
                // stay as they are.
                _currentProfile = null;
                RefreshLinkBar();
                UpdateSummary();
                return;
            }

            ParamSyncProfile profile = FindProfile(name);
            // A name that is no longer in the file is ignored, and the current profile stays
            // unchanged.
            if (profile == null) return;

            _currentProfile = profile;
            // The project link overlay is applied to the profile before the preset fills the
            // window.
            ApplyProjectLinkOverlay(profile);
            ApplyPreset(profile);
            RefreshLinkBar();
        }

        /// <summary>
        /// Reads the profile file on each call. Names match ignoring case, the first match wins,
        /// and null is returned for no match or a read failure.
        /// </summary>
        private static ParamSyncProfile FindProfile(string name)
        {
            try
            {
                ParamSyncProfilesFile file = ProfileManager.Load();
                return file?.Profiles?.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        private void ApplyPreset(ParamSyncProfile p)
        {
            // Handlers are silenced while scope and categories change, so they do not rebuild once
            // per change. Afterwards _uiReady is set to true rather than restored.
            _uiReady = false;
            try
            {
                SetScopeFromString(p.Scope);
                // A preset with no category list leaves no categories checked.
                CheckCategoriesByIds(p.CategoryIds ?? new List<int>());
                UpdateCatCount();
                ApplyCategoryScopeFilter();
                RebuildCatView();
            }
            finally { _uiReady = true; }

            // Rebuild the rail from the preset's own field list, but match each name+kind+shared
            // GUID against what's actually on these categories *now*, so a parameter that doesn't
            // apply here is not added.
            ClearRailSilently();
            // The pool is reloaded after the categories are set, so it holds only the parameters
            // those categories offer.
            ReloadPool();

            if (p.Parameters != null)
            {
                // Keys use ordinal comparison. If two pool rows share a key, the later one
                // replaces the earlier.
                var poolByKey = new Dictionary<string, ParamRow>(System.StringComparer.Ordinal);
                foreach (ParamRow r in _poolAll)
                {
                    poolByKey[KeyOf(r.Descriptor)] = r;
                }

                int missing = 0;
                foreach (ParamKey key in p.Parameters)
                {
                    // The stored key is turned back into a descriptor so that both sides go
                    // through the same KeyOf.
                    string k = KeyOf(new ParamDescriptor { Name = key.Name, IsInstance = key.IsInstance, SharedGuid = key.SharedGuid });
                    ParamRow row;
                    if (poolByKey.TryGetValue(k, out row))
                    {
                        // A parameter listed twice in the preset is added to the rail only once,
                        // and the repeat does not count as missing.
                        if (!row.IsChosen)
                        {
                            _rail.Add(RailField.From(row));
                            row.IsChosen = true;
                        }

                        continue;
                    }

                    // Example: a preset of 5 parameters where 2 are not offered by these
                    // categories yields "2 parameters are not on these categories".
                    missing++;
                }

                ReindexRail();
                AfterRailChanged();
                if (missing > 0)
                {
                    // Say why: those parameters aren't on these categories in this model.
                    SummaryText.Text = "Preset loaded — " + missing + (missing == 1 ? " parameter is" : " parameters are") +
                        " not on these categories in this model.";
                }
            }

            // Runs whether or not the preset listed any parameters.
            ResetElementCount();
        }

        private void PresetSave_Click(object sender, RoutedEventArgs e)
        {
            ClosePresetsPopup();
            if (_currentProfile == null)
            {
                // With no preset active, Save behaves as Save As and asks for a name.
                PresetSaveAs_Click(sender, e);
                return;
            }
            SavePreset(_currentProfile.Name);
            Toast("Presets", "\"" + _currentProfile.Name + "\" updated.");
        }

        private void PresetSaveAs_Click(object sender, RoutedEventArgs e)
        {
            ClosePresetsPopup();
            var dlg = new InputWindow("Save preset", "Name this preset:", "")
            {
                Owner = this,
            };
            // Cancelling the dialog, or entering only spaces, saves nothing.
            if (dlg.ShowDialog() != true) return;
            string name = (dlg.InputResult ?? "").Trim();
            if (name.Length == 0) return;

            // Name collisions are checked ignoring case, and overwriting needs an explicit
            // confirmation.
            if (FindProfile(name) != null)
            {
                ConfirmDialog confirm = new ConfirmDialog(
                    "Preset exists",
                    "\"" + name + "\" already exists.\n\nOverwrite it?",
                    "Overwrite", "Cancel", ConfirmDialog.Kind.Question, "VELMETIX Tools — Confirm")
                { Owner = this };
                if (confirm.ShowDialog() != true) return;
            }

            // With _currentProfile cleared, SavePreset takes linkage from the stored profile of
            // that name. Overwriting keeps that profile's link, and a new name starts with none.
            _currentProfile = null;
            SavePreset(name);
            // SavePreset set _currentProfile, so the reload lists the new name and selects it.
            LoadPresets();
        }

        private void SavePreset(string name)
        {
            // Locked rail fields and fields without a Source are left out, and the rail order is
            // kept. Category ids are narrowed from long to int.
            var profile = new ParamSyncProfile
            {
                Name = name,
                Scope = GetScopeAsString(),
                CategoryIds = CheckedCategories().Select(c => (int)PelveRio.Core.Utils.IdUtil.ToLong(c.CategoryId)).ToList(),
                Parameters = _rail
                    .Where(f => !f.IsLocked && f.Source != null)
                    .Select(f => new ParamKey
                    {
                        Name = f.Source.Descriptor.Name,
                        IsInstance = f.Source.Descriptor.IsInstance,
                        SharedGuid = f.Source.Descriptor.SharedGuid,
                    })
                    .ToList(),
            };

            // Carry any existing linkage info forward.
            var existing = _currentProfile != null
                && string.Equals(_currentProfile.Name, name, StringComparison.OrdinalIgnoreCase)
                    ? _currentProfile
                    : FindProfile(name);
            // Only the link and sync fields are carried over. Name, scope, categories and
            // parameters always come from the window.
            if (existing != null)
            {
                profile.LinkedFilePath = existing.LinkedFilePath;
                profile.IsRelativePath = existing.IsRelativePath;
                profile.AutoSync = existing.AutoSync;
                profile.LastSyncUtc = existing.LastSyncUtc;
                profile.FileLastModifiedUtc = existing.FileLastModifiedUtc;
                profile.LastExportSnapshotHash = existing.LastExportSnapshotHash;
            }

            try
            {
                // _currentProfile is replaced only after the write succeeds. On failure the error
                // message is shown as a toast.
                ProfileManager.UpsertProfile(Portable(profile));
                _currentProfile = profile;
                RebuildWatchers();
            }
            catch (Exception ex)
            {
                Toast("Presets", "Could not save: " + ex.Message);
            }
        }

        private void PresetRename_Click(object sender, RoutedEventArgs e)
        {
            ClosePresetsPopup();
            if (_currentProfile == null)
            {
                Toast("Presets", "Pick a preset first.");
                return;
            }

            var dlg = new InputWindow("Rename preset", "New name:", _currentProfile.Name)
            {
                Owner = this,
            };
            if (dlg.ShowDialog() != true) return;
            string newName = (dlg.InputResult ?? "").Trim();
            if (newName.Length == 0) return;
            // A new name that differs only in letter case is treated as unchanged.
            if (string.Equals(newName, _currentProfile.Name, StringComparison.OrdinalIgnoreCase)) return;

            if (FindProfile(newName) != null)
            {
                Toast("Presets", "\"" + newName + "\" already exists.");
                return;
            }

            string oldName = _currentProfile.Name;
            try
            {
                // updated is the same object as _currentProfile, so the in-memory profile takes
                // the new name here.
                ParamSyncProfile updated = _currentProfile;
                updated.Name = newName;
                // The renamed profile is written before the old one is deleted, so a stored copy
                // exists under at least one name at every step.
                ProfileManager.UpsertProfile(Portable(updated));
                ProfileManager.DeleteProfile(oldName);
                // The active project's link moves with the preset to its new name.
                SaveProjectLink(updated);
                // The link record under the old name is removed for the active project's key,
                // after the link was saved under the new name.
                PelveRio.ParaFlow.Persistence.ProjectLinkStore.Delete(PelveRio.ParaFlow.Persistence.ProjectLinkStore.GetProjectKey(_uiapp?.ActiveUIDocument?.Document), oldName);
                _currentProfile = updated;
            }
            catch (Exception ex)
            {
                Toast("Presets", "Could not rename: " + ex.Message);
                return;
            }

            // Reloading the list shows the new name and keeps it selected, because _currentProfile
            // now carries it.
            LoadPresets();
        }
    }
}

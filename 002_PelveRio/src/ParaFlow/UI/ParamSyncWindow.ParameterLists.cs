/*
 * Manages two parameter lists in the sync window. The first is a pool of parameters read from the
 * active model for the checked categories. The second is an ordered list of chosen parameters held
 * in _selected. The pool is narrowed by an editable-only checkbox, an All/Instance/Type choice, a
 * name search, and by hiding anything whose KeyOf key is already chosen. The chosen list is shown
 * through its default collection view, which has its own name filter. Adding, removing and
 * reordering edit _selected directly and then reapply the filters, with selection captured as keys
 * before each change and restored after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow : Window
    {
        /// <summary>
        /// Rebuilds the pool from scratch. With no document or no checked category it clears the
        /// list and says why in the status text; otherwise it also loads read-only parameters,
        /// which the editable checkbox can hide later.
        /// </summary>
        private void RefreshAvailableParameters()
        {
            var doc = _uiapp?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                _availableAll = new List<ParamDescriptor>();
                AvailableParams.ItemsSource = null;
                StatusText.Text = "No active document.";
                return;
            }

            // Categories without an id are dropped, so checking only such categories counts as
            // checking none.
            var catIds = GetCheckedCategories().Select(x => x.CategoryId).Where(id => id != null).ToList();
            if (catIds.Count == 0)
            {
                _availableAll = new List<ParamDescriptor>();
                AvailableParams.ItemsSource = null;
                StatusText.Text = "Select one or more categories.";
                return;
            }

            // The full sorted list is kept in _availableAll and never filtered in place; every
            // filter pass starts again from it.
            _availableAll = ParameterPoolService.GetParametersFromModelByCategoryIds(doc, catIds, includeReadOnly: true)
                .OrderBy(x => x.Name)
                .ToList();

            ApplyAvailableFilterAndSearch();
        }

        private void ParamFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Until _uiReady is set these handlers do nothing, so control changes made before then
            // trigger no filtering.
            if (!_uiReady) return;
            ApplyAvailableFilterAndSearch();
        }

        private void ParamSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady) return;
            ApplyAvailableFilterAndSearch();
        }

        private void CbOnlyEditable_Click(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            ApplyAvailableFilterAndSearch();
        }

                /// <summary>
                /// Filters run in order: editable only, then instance or type, then a
                /// case-insensitive name substring, then removal of parameters already chosen.
                /// Example: with "Type" chosen and search "wid", a type parameter named "Width"
                /// stays unless an entry with key "Width|T|..." is in _selected.
                /// </summary>
                private void ApplyAvailableFilterAndSearch()
        {
            // Before the first load there is nothing to filter, and the list keeps whatever it
            // showed.
            if (_availableAll == null) return;

            IEnumerable<ParamDescriptor> filtered = _availableAll;

            // Only editable filter
            if (CbOnlyEditable != null && CbOnlyEditable.IsChecked == true)
                filtered = filtered.Where(x => !x.IsReadOnly);

            // Filter (All / Instance / Type)
            var filter = (ParamFilter.SelectedItem as string) ?? "All";

            // Any other selection, including a missing one, keeps both instance and type
            // parameters.
            if (filter == "Instance")
                filtered = filtered.Where(x => x.IsInstance);
            else if (filter == "Type")
                filtered = filtered.Where(x => !x.IsInstance);

            // Search
            var q = (ParamSearch.Text ?? "").Trim();
            if (!string.IsNullOrEmpty(q))
            {
                var qq = q.ToLowerInvariant();
                filtered = filtered.Where(x => (x.Name ?? "").ToLowerInvariant().Contains(qq));
            }

            // Hide already-selected (by your unique key)
            var selectedKeys = new HashSet<string>(_selected.Select(KeyOf));
            // Matching is by key rather than by object, so a freshly loaded descriptor with the
            // same name, kind and GUID as a chosen one is hidden too.
            filtered = filtered.Where(x => !selectedKeys.Contains(KeyOf(x)));

            AvailableParams.ItemsSource = filtered.ToList();
            UpdateStatusText();
        }


        private void SelectedSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady) return;
            ApplySelectedSearch(preserveSelection: true);
        }

        /// <summary>
        /// Binds the chosen list to _selected once and caches its default view; later edits go
        /// through _selected and appear when the view is refreshed.
        /// </summary>
        private void EnsureSelectedView()
        {
            if (SelectedParams.ItemsSource == null)
                SelectedParams.ItemsSource = _selected;

            if (_selectedView == null)
                _selectedView = CollectionViewSource.GetDefaultView(SelectedParams.ItemsSource);
        }

        /// <summary>
        /// Sets or clears a case-insensitive name filter on the chosen list's view and refreshes
        /// it. With preserveSelection the selected keys are taken before the refresh and reapplied
        /// after, so rows still shown stay selected.
        /// </summary>
        private void ApplySelectedSearch(bool preserveSelection)
        {
            EnsureSelectedView();

            // keepKeys stays null when not preserving, and RestoreSelectedParamKeys ignores null.
            List<string>? keepKeys = null;
            if (preserveSelection)
                keepKeys = CaptureSelectedParamKeys();

            var q = (SelectedSearch.Text ?? "").Trim();
            if (string.IsNullOrEmpty(q))
            {
                _selectedView!.Filter = null;
                _selectedView.Refresh();

                if (preserveSelection)
                    RestoreSelectedParamKeys(keepKeys);

                return;
            }

            var qq = q.ToLowerInvariant();
            // The filter runs per item in the view; objects that are not ParamDescriptor are
            // hidden.
            _selectedView!.Filter = obj =>
            {
                if (obj is not ParamDescriptor p) return false;
                return (p.Name ?? "").ToLowerInvariant().Contains(qq);
            };

            _selectedView.Refresh();

            // İstek: arama sonrası seçimleri koru
            if (preserveSelection)
                RestoreSelectedParamKeys(keepKeys);
        }

        // --------- Add / Remove ----------
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            AddSelectedFromAvailable();
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelectedFromSelectedList();
        }

        private void AvailableParams_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AddSelectedFromAvailable();
        }

        private void SelectedParams_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RemoveSelectedFromSelectedList();
        }

        /// <summary>
        /// Appends every picked pool row whose key is not already chosen to the end of _selected.
        /// Both lists are then refiltered, so the new entries leave the pool and appear in the
        /// chosen list if they match its search.
        /// </summary>
        private void AddSelectedFromAvailable()
        {
            var picked = AvailableParams.SelectedItems.OfType<ParamDescriptor>().ToList();
            if (picked.Count == 0) return;

            foreach (var p in picked)
            {
                // dedupe
                if (_selected.Any(x => KeyOf(x) == KeyOf(p))) continue;
                _selected.Add(p);
            }

            // Selected tarafında aktif filtre varsa, yeni eklenenler de filtreye girer.
            // (Seçim kaybolmasın diye preserve)
            ApplySelectedSearch(preserveSelection: true);

            // Available listesi de seçilenleri gizliyor; yeniden filtrele
            ApplyAvailableFilterAndSearch();
        }

        /// <summary>
        /// Removal goes by key, so the entry taken out of _selected is the first with a matching
        /// key. The pool refilter then shows it again if it passes the pool filters.
        /// </summary>
        private void RemoveSelectedFromSelectedList()
        {
            var picked = SelectedParams.SelectedItems.OfType<ParamDescriptor>().ToList();
            if (picked.Count == 0) return;

            foreach (var p in picked)
            {
                var found = _selected.FirstOrDefault(x => KeyOf(x) == KeyOf(p));
                if (found != null) _selected.Remove(found);
            }

            ApplySelectedSearch(preserveSelection: true);
            ApplyAvailableFilterAndSearch();
        }

        private void BtnMoveTop_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedToTop();
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedUp();
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedDown();
        }

        private void BtnMoveBottom_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedToBottom();
        }

        /// <summary>
        /// Returns the rows shown under the current filter, ordered by their position in _selected;
        /// rows whose object is not in _selected are dropped. The move methods measure neighbours
        /// against this list, so hidden entries are skipped over.
        /// </summary>
        private List<ParamDescriptor> GetVisibleSelectedParamsInListOrder()
        {
            return SelectedParams.Items
                .Cast<object>()
                .OfType<ParamDescriptor>()
                .Select(p => new { P = p, I = _selected.IndexOf(p) })
                .Where(x => x.I >= 0)
                .OrderBy(x => x.I)
                .Select(x => x.P)
                .ToList();
        }

        /// <summary>
        /// Moves the picked rows, in their current order, to where the first visible row sits, so
        /// entries hidden by the search above that point stay above. Example: _selected is
        /// [A,B,C,D], search hides A, D is picked: insertIndex is 1, removing D gives [A,B,C],
        /// inserting gives [A,D,B,C].
        /// </summary>
        private void MoveSelectedToTop()
        {
            // Arama (filter) aktifse "ana liste" üzerinden taşıma yapmak seçimi karıştırabiliyor.
            // İstek: SearchText boşken de yukarı/aşağı çalışmalı (seçim korunarak).
            var keep = CaptureSelectedParamKeys();

            var visible = GetVisibleSelectedParamsInListOrder();
            if (visible.Count == 0) return;

            var picked = SelectedParams.SelectedItems.OfType<ParamDescriptor>().ToList();
            if (picked.Count == 0) return;

            var pickedSet = new HashSet<ParamDescriptor>(picked);
            var ordered = visible.Where(p => pickedSet.Contains(p)).ToList();
            if (ordered.Count == 0) return;

            var firstWanted = visible.First();
            // Every picked row sits at or after this index, so removing them does not shift it.
            var insertIndex = _selected.IndexOf(firstWanted);
            if (insertIndex < 0) insertIndex = 0;

            foreach (var p in ordered) _selected.Remove(p);
            _selected.InsertRange(insertIndex, ordered);

            // Selection is restored from keys taken before the list changed, not from the
            // refreshed view.
            ApplySelectedSearch(preserveSelection: false);
            RestoreSelectedParamKeys(keep);
        }

        /// <summary>
        /// Walks visible rows top to bottom, swapping each picked row with the visible row above it
        /// inside _selected; the swap can jump over hidden entries. visible is updated after each
        /// swap, so a picked block moves together. Example: visible [A,B,C] with B and C picked: B
        /// swaps with A giving [B,A,C], then C sees A above and swaps, giving [B,C,A].
        /// </summary>
        private void MoveSelectedUp()
        {
            var keep = CaptureSelectedParamKeys();

            var visible = GetVisibleSelectedParamsInListOrder();
            if (visible.Count == 0) return;

            var picked = SelectedParams.SelectedItems.OfType<ParamDescriptor>().ToList();
            if (picked.Count == 0) return;

            var pickedSet = new HashSet<ParamDescriptor>(picked);

            for (int i = 0; i < visible.Count; i++)
            {
                var p = visible[i];
                if (!pickedSet.Contains(p)) continue;
                if (i == 0) continue; // zaten üstte

                var up = visible[i - 1];
                // A picked row below another picked row only moves if that one moved first, so a
                // block already at the top, such as picked A and B in [A,B,C], stays put.
                if (pickedSet.Contains(up)) continue; // blok arası swap yok

                var idxA = _selected.IndexOf(p);
                var idxB = _selected.IndexOf(up);
                if (idxA < 0 || idxB < 0) continue;

                var tmp = _selected[idxB];
                _selected[idxB] = _selected[idxA];
                _selected[idxA] = tmp;

                visible[i - 1] = p;
                visible[i] = up;
            }

            ApplySelectedSearch(preserveSelection: false);
            RestoreSelectedParamKeys(keep);
        }

        /// <summary>
        /// Mirrors MoveSelectedUp by walking bottom to top, so a picked block moves down one
        /// visible step as a unit and a block already at the bottom stays.
        /// </summary>
        private void MoveSelectedDown()
        {
            var keep = CaptureSelectedParamKeys();

            var visible = GetVisibleSelectedParamsInListOrder();
            if (visible.Count == 0) return;

            var picked = SelectedParams.SelectedItems.OfType<ParamDescriptor>().ToList();
            if (picked.Count == 0) return;

            var pickedSet = new HashSet<ParamDescriptor>(picked);

            for (int i = visible.Count - 1; i >= 0; i--)
            {
                var p = visible[i];
                if (!pickedSet.Contains(p)) continue;
                if (i == visible.Count - 1) continue;

                var down = visible[i + 1];
                if (pickedSet.Contains(down)) continue;

                var idxA = _selected.IndexOf(p);
                var idxB = _selected.IndexOf(down);
                if (idxA < 0 || idxB < 0) continue;

                var tmp = _selected[idxB];
                _selected[idxB] = _selected[idxA];
                _selected[idxA] = tmp;

                visible[i + 1] = p;
                visible[i] = down;
            }

            ApplySelectedSearch(preserveSelection: false);
            RestoreSelectedParamKeys(keep);
        }

        /// <summary>
        /// Moves the picked rows, in their current order, to just after the last visible row.
        /// Example with no search: [A,B,C] with A picked gives lastIndex 2, removal leaves [B,C],
        /// and inserting at Math.Min(3, 2) = 2 gives [B,C,A].
        /// </summary>
        private void MoveSelectedToBottom()
        {
            var keep = CaptureSelectedParamKeys();

            var visible = GetVisibleSelectedParamsInListOrder();
            if (visible.Count == 0) return;

            var picked = SelectedParams.SelectedItems.OfType<ParamDescriptor>().ToList();
            if (picked.Count == 0) return;

            var pickedSet = new HashSet<ParamDescriptor>(picked);
            var ordered = visible.Where(p => pickedSet.Contains(p)).ToList();
            if (ordered.Count == 0) return;

            var lastWanted = visible.Last();
            var lastIndex = _selected.IndexOf(lastWanted);
            if (lastIndex < 0) lastIndex = _selected.Count - 1;

            foreach (var p in ordered) _selected.Remove(p);

            // After removal the list can be shorter than lastIndex + 1, so the index is clamped to
            // the end.
            var insertIndex = Math.Min(lastIndex + 1, _selected.Count);
            _selected.InsertRange(insertIndex, ordered);

            ApplySelectedSearch(preserveSelection: false);
            RestoreSelectedParamKeys(keep);
        }

        

        private static string KeyOf(ParamDescriptor p)
        {
            // Parametre seçimi (Selected Parameters) için benzersiz anahtar
            // Aynı isim ama farklı GUID/type olabilir diye ekledik.
            var guid = p.SharedGuid?.ToString() ?? "";
            return $"{p.Name}|{(p.IsInstance ? "I" : "T")}|{guid}";
        }

        /// <summary>
        /// Returns keys of the selected rows in _selected order, leaving out selected rows not
        /// found in _selected. Any exception yields an empty list, so callers restore nothing.
        /// </summary>
        private List<string> CaptureSelectedParamKeys()
        {
            try
            {
                return SelectedParams.SelectedItems.OfType<ParamDescriptor>()
                    .Select(p => new { P = p, I = _selected.IndexOf(p) })
                    .Where(x => x.I >= 0)
                    .OrderBy(x => x.I)
                    .Select(x => KeyOf(x.P))
                    .Where(k => !string.IsNullOrEmpty(k))
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Reselects every row now shown whose key is in keys; rows hidden by the search are not
        /// reselected. It then makes the first of them current, scrolls it into view and moves
        /// keyboard focus to the list.
        /// </summary>
        private void RestoreSelectedParamKeys(List<string>? keys)
        {
            if (keys == null || keys.Count == 0) return;

            // Keep physical _selected order, but within filtered view items.
            var visibleInOrder = SelectedParams.Items
                .Cast<object>()
                .OfType<ParamDescriptor>()
                .Select(p => new { P = p, I = _selected.IndexOf(p) })
                .Where(x => x.I >= 0)
                .OrderBy(x => x.I)
                .Select(x => x.P)
                .ToList();

            var wanted = new HashSet<string>(keys);

            // Clearing first drops whatever selection the refresh left, so only rows with wanted
            // keys end up selected.
            SelectedParams.SelectedItems.Clear();

            ParamDescriptor? first = null;
            foreach (var p in visibleInOrder)
            {
                var k = KeyOf(p);
                if (!wanted.Contains(k)) continue;
                SelectedParams.SelectedItems.Add(p);
                first ??= p;
            }

            if (first != null)
            {
                SelectedParams.SelectedItem = first;
                SelectedParams.ScrollIntoView(first);
            }

            SelectedParams.Focus();
            Keyboard.Focus(SelectedParams);
        }
    }
}

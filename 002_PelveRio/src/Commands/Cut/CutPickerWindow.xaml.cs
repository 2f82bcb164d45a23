using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Infrastructure;
using PelveRio.Core.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using ComboBox = System.Windows.Controls.ComboBox;

namespace PelveRio.Commands.Cut
{
    public partial class CutPickerWindow : Window
    {
        public enum BulkCutAction
        {
            Cut = 0,
            Uncut = 1
        }

        public enum CutScope
        {
            EntireModel = 0,
            ActiveView = 1,
            CurrentSelection = 2
        }

        public class CategoryItem
        {
            public string Name { get; set; }
            public ElementId Id { get; set; }
            public int Count { get; set; }

            /// <summary>
            /// A zero count shows only the name; the category lists always build items with a count
            /// of at least 1.
            /// </summary>
            public override string ToString() =>
                Count > 0 ? $"{Name}  ({Count})" : Name;
        }

        /// <summary>
        /// A type-of-family entry for the Batch Cut type step. <see langword="null"/> Id is the
        /// "All types" sentinel — it cuts against every type of the chosen category.
        /// </summary>
        public class TypeItem
        {
            public string Name { get; set; }
            // Null ElementId == the "All types" entry.
            public ElementId Id { get; set; }
            public int Count { get; set; }
            public bool IsAll => Id == null;

            public override string ToString() => IsAll ? Name : (Count > 0 ? $"{Name}  ({Count})" : Name);

            /// <summary>
            /// A null Id marks this entry; SelectedTypeId returns null for it, which the run reads
            /// as every type of the category.
            /// </summary>
            public static TypeItem All() => new TypeItem { Name = "All types", Id = null };
        }

        private bool _uiReady;
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly CutExternalEventHandler _handler;
        private readonly ExternalEvent _exEvent;
        private ICollection<ElementId> _preSelectedIds;

        public BulkCutAction SelectedAction { get; private set; }
        public CutScope SelectedScope { get; private set; } = CutScope.ActiveView;

        // Cache of elements actually in the chosen scope (refreshed by RefreshCategoryLists). The
        // Cutter/Target category lists and the per-category type lists are all derived from this so
        // they reflect exactly what the run will target.
        private IList<Element> _scopedElements = new List<Element>();

        private readonly VelmetixPrefs _prefs = VelmetixPrefs.Load("BatchCut");

        public CutPickerWindow(Document doc, UIDocument uidoc, CutExternalEventHandler handler, ExternalEvent exEvent, ICollection<ElementId> preSelectedIds)
        {
            InitializeComponent();
            _doc = doc;
            _uidoc = uidoc;
            _handler = handler;
            _exEvent = exEvent;
            _preSelectedIds = preSelectedIds;
            
            if (_handler != null)
            {
                // Gives the handler the dispatcher of this window's UI thread, so it can update
                // this window when it runs later in the Revit API context.
                _handler.OwnerDispatcher = this.Dispatcher;
            }
            
            RefreshCategoryLists();
        }

        // ── Dynamic Runtime Collections ─────────────────────────────

        /// <summary>
        /// Repopulate the Cutter/Target category lists from the currently chosen scope — category is
        /// a *result* of scope, so the available filters always report what's actually cuttable in
        /// that scope. Counts are per-element.
        /// </summary>
        private void RefreshCategoryLists()
        {
            if (_doc == null) { return; }

            FilteredElementCollector collector;
            switch (SelectedScope)
            {
                case CutScope.CurrentSelection:
                    // With no ids, a collector over an empty id set is never built; the lists are
                    // cleared here and OK is refused later for the same condition.
                    if (_preSelectedIds == null || _preSelectedIds.Count == 0)
                    {
                        // User picked "Selection" with nothing selected — empty lists.
                        _scopedElements = new List<Element>();
                        var nothing = new List<CategoryItem>();
                        ComboCutter.ItemsSource = nothing;
                        ComboTarget.ItemsSource = nothing;
                        // Called so that the type combos drop back to only "All types" instead of
                        // keeping types from the previous scope.
                        RefreshTypeLists();
                        return;
                    }
                    collector = new FilteredElementCollector(_doc, _preSelectedIds);
                    break;
                case CutScope.ActiveView:
                    View view = null;
                    // Reading the active view can throw; in that case, or when there is no
                    // graphical view, the whole model is collected instead of the view.
                    try { view = _uidoc?.ActiveGraphicalView; } catch { }
                    collector = (view == null)
                        ? new FilteredElementCollector(_doc)
                        : new FilteredElementCollector(_doc, view.Id);
                    break;
                default: // EntireModel
                    collector = new FilteredElementCollector(_doc);
                    break;
            }

            // Element types are excluded so that the counts cover placed instances only; this same
            // list is cached for the type lists.
            var elements = collector.WhereElementIsNotElementType().ToElements();
            _scopedElements = elements; // cache so per-category type lists read the same scope

            var counts = new Dictionary<long, CategoryItem>();
            foreach (Element e in elements)
            {
                Category c = e?.Category;
                // Only model categories are listed; elements with no category, such as some
                // internal elements, are skipped.
                if (c == null || c.CategoryType != CategoryType.Model) { continue; }

                // Only categories whose elements can take part in a cut.
                if (!CuttableCategories.IsCuttable(c)) { continue; }
                long catId = IdUtil.ToLong(c.Id);
                if (counts.TryGetValue(catId, out var item))
                    item.Count++;
                else
                    counts[catId] = new CategoryItem { Name = c.Name, Id = c.Id, Count = 1 };
            }
            // Both combos are bound to this same sorted list; a category can therefore be chosen
            // as both cutter and target.
            var sorted = counts.Values.OrderBy(x => x.Name).ToList();

            // Capture both combo selections before replacing the source, then re-select the
            // matching items from the new list.
            var prevCutterCat = (ComboCutter.SelectedItem as CategoryItem);
            // Captured before ItemsSource is replaced, because assigning a new source clears the
            // current selection.
            long prevCutter = prevCutterCat != null ? IdUtil.ToLong(prevCutterCat.Id) : 0L;
            var prevTargetCat = (ComboTarget.SelectedItem as CategoryItem);
            long prevTarget = prevTargetCat != null ? IdUtil.ToLong(prevTargetCat.Id) : 0L;
            long prevCutterType = SelectedTypeIdValue(ComboCutterType);
            long prevTargetType = SelectedTypeIdValue(ComboTargetType);

            ComboCutter.ItemsSource = sorted;
            ComboTarget.ItemsSource = sorted;

            // Both combos share one list instance, so the previous selection is matched by id
            // value rather than by object identity; an id of 0 means "nothing was selected" and
            // leaves the combo unselected.
            if (prevCutter != 0) ComboCutter.SelectedItem = sorted.FirstOrDefault(x => IdUtil.ToLong(x.Id) == prevCutter);
            if (prevTarget != 0) ComboTarget.SelectedItem = sorted.FirstOrDefault(x => IdUtil.ToLong(x.Id) == prevTarget);

            RefreshTypeLists();
            ReselectType(ComboCutterType, prevCutterType);
            ReselectType(ComboTargetType, prevTargetType);
        }

        /// <summary>Repopulate both type lists for the current cutter/target categories and scope.</summary>
        private void RefreshTypeLists()
        {
            RefreshTypeList(ComboCutterType, (ComboCutter)?.SelectedItem as CategoryItem);
            RefreshTypeList(ComboTargetType, (ComboTarget)?.SelectedItem as CategoryItem);
        }

        /// <summary>
        /// Lists the type-of-families present among the chosen category's elements in the chosen
        /// scope (counted), preceded by an "All types" entry.
        /// </summary>
        private void RefreshTypeList(ComboBox combo, CategoryItem cat)
        {
            if (combo == null) { return; }

            // Read before ItemsSource is replaced, since the new source clears the selection; 0
            // means "All types" or nothing selected.
            long prevType = SelectedTypeIdValue(combo);
            var items = new List<TypeItem> { TypeItem.All() };

            if (cat != null && _doc != null)
            {
                long catIdValue = IdUtil.ToLong(cat.Id);
                var typeCounts = new Dictionary<long, TypeItem>();

                foreach (Element e in _scopedElements)
                {
                    if (e?.Category == null || IdUtil.ToLong(e.Category.Id) != catIdValue) { continue; }
                    ElementId typeId;
                    // GetTypeId can throw on some elements; those elements are left out of the
                    // type counts rather than aborting the whole list.
                    try { typeId = e.GetTypeId(); } catch { continue; }
                    if (typeId == null || typeId == ElementId.InvalidElementId) { continue; } // no type
                    long typeIdValue = IdUtil.ToLong(typeId);
                    if (typeCounts.TryGetValue(typeIdValue, out var t)) t.Count++;
                    else typeCounts[typeIdValue] = new TypeItem { Id = typeId, Name = TypeLabel(_doc, typeId), Count = 1 };
                }

                items.AddRange(typeCounts.Values.OrderBy(x => x.Name));
            }

            combo.ItemsSource = items;
            // Re-selects the previous type only when it still exists among this category's
            // elements in scope; otherwise the "All types" entry at index 0 is chosen, so the
            // combo never has no selection.
            combo.SelectedItem = items.FirstOrDefault(x => !x.IsAll && IdUtil.ToLong(x.Id) == prevType) ?? items[0];
        }

        /// <summary>"Family: Type" label for a type element. Falls back gracefully if unreadable.</summary>
        private static string TypeLabel(Document doc, ElementId typeId)
        {
            try
            {
                if (!(doc.GetElement(typeId) is ElementType t))
                    return "Type " + IdUtil.ToLong(typeId);

                string family = null;
                try { family = t.FamilyName; } catch { }

                // When the family name is blank or equals the type name, only the type name is
                // shown, so "Wall : Wall" never appears.
                if (string.IsNullOrWhiteSpace(family) || family == t.Name)
                    return t.Name;
                return family + " : " + t.Name;
            }
            catch { return "Type " + IdUtil.ToLong(typeId); }
        }

        private static long SelectedTypeIdValue(ComboBox combo)
        {
            var item = (combo)?.SelectedItem as TypeItem;
            return (item != null && !item.IsAll) ? IdUtil.ToLong(item.Id) : 0L;
        }

        /// <summary>Returns the chosen type's ElementId, or <c>null</c> for the "All types" entry.</summary>
        private static ElementId SelectedTypeId(ComboBox combo)
        {
            var item = (combo)?.SelectedItem as TypeItem;
            return (item != null && !item.IsAll) ? item.Id : null;
        }

        /// <summary>Best-effort restore of a previous type selection by type-id after a list repopulate.</summary>
        private static void ReselectType(ComboBox combo, long typeIdValue)
        {
            // Restores nothing when the combo holds no TypeItem list; a value of 0 selects the
            // "All types" entry at index 0.
            var items = (combo)?.ItemsSource as List<TypeItem>;
            if (items == null || items.Count == 0) { return; }
            (combo).SelectedItem = (typeIdValue != 0
                ? (items.FirstOrDefault(x => !x.IsAll && IdUtil.ToLong(x.Id) == typeIdValue) ?? items[0])
                : items[0]);
        }

        private void Category_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;
            // The type lists are scoped to the current cutter/target category, so refresh them
            // whenever either dropdown changes (preserving the type selection if it still applies
            // to the new category).
            RefreshTypeLists();
        }

        /// <summary>Called from the command when a selection already exists at launch —
        /// switches the scope radio to "Selection".</summary>
        public void SetScopeToSelection()
        {
            RbScopeSelection.IsChecked = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Wire events in code
            RbCut.Checked += ActionRadio_Checked;
            RbUncut.Checked += ActionRadio_Checked;
            RbScopeModel.Checked += ScopeRadio_Checked;
            RbScopeView.Checked += ScopeRadio_Checked;
            RbScopeSelection.Checked += ScopeRadio_Checked;
            ComboCutter.SelectionChanged += Category_SelectionChanged;
            ComboTarget.SelectionChanged += Category_SelectionChanged;

            // Set defaults
            RbCut.IsChecked = true;
            ChkIncludeVoid.IsChecked = false;
            // SetScopeToSelection may already have checked "Selection" before the window loaded;
            // that choice is kept and only otherwise does "Active view" become the default.
            if (RbScopeSelection.IsChecked != true) // don't override the launch-time preselect default
                RbScopeView.IsChecked = true;
            // Set only after the defaults above are checked, so the radio handlers ignore those
            // assignments; the scope is then read once from the radios and the lists are filled a
            // single time.
            _uiReady = true;
            // Initialize scope and list from the checked radio
            if (RbScopeSelection.IsChecked == true) SelectedScope = CutScope.CurrentSelection;
            else if (RbScopeModel.IsChecked == true) SelectedScope = CutScope.EntireModel;
            else SelectedScope = CutScope.ActiveView;
            RefreshCategoryLists();

            // Restore last-used settings over the fresh defaults (after the initial list fill,
            // so the restored ids and type names resolve).
            RestorePrefs();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // The external event is released when the window closes, so it must not be raised
                // after that.
                _exEvent?.Dispose();
            }
            catch { }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) this.DragMove();
        }

        private void ActionRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            if (RbCut.IsChecked == true) SelectedAction = BulkCutAction.Cut;
            else if (RbUncut.IsChecked == true) SelectedAction = BulkCutAction.Uncut;
        }

        private void ScopeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            if (RbScopeModel.IsChecked == true) SelectedScope = CutScope.EntireModel;
            else if (RbScopeView.IsChecked == true) SelectedScope = CutScope.ActiveView;
            else if (RbScopeSelection.IsChecked == true) SelectedScope = CutScope.CurrentSelection;

            // Category availability is a result of scope — repopulate so the filter reports what's
            // actually in this scope.
            RefreshCategoryLists();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            var cutterCat = (ComboCutter.SelectedItem as CategoryItem);
            var targetCat = (ComboTarget.SelectedItem as CategoryItem);
            if (cutterCat == null || targetCat == null)
            {
                PelveRio.Common.UI.VelmetixConfirmDialog.ShowInfo("Batch Cut", "Select both categories", "Please select a value for both Cutter and Target categories.", PelveRio.Common.UI.VelmetixConfirmIntent.Caution, _handler?.MainWindowHandle ?? System.IntPtr.Zero);
                return;
            }

            // Rechecks the selection here because the scope radio can be set to "Selection" while
            // no ids were captured at launch or by Refresh.
            if (SelectedScope == CutScope.CurrentSelection && (_preSelectedIds == null || _preSelectedIds.Count == 0))
            {
                PelveRio.Common.UI.VelmetixConfirmDialog.ShowInfo("Batch Cut", "No elements were selected", "Scope is set to 'Selection' but no elements were selected when the command was launched.", PelveRio.Common.UI.VelmetixConfirmIntent.Caution, _handler?.MainWindowHandle ?? System.IntPtr.Zero);
                return;
            }

            // _handler is dereferenced without a check; this window is expected to be built with a
            // handler and an external event.
            _handler.Params = new CutOperationParams
            {
                CutterCatId = cutterCat.Id,
                TargetCatId = targetCat.Id,
                CutterCatName = cutterCat.Name,
                TargetCatName = targetCat.Name,
                // Optional family|type filter; null = every type of the category.
                CutterTypeId = SelectedTypeId(ComboCutterType),
                TargetTypeId = SelectedTypeId(ComboTargetType),
                Action = SelectedAction,
                Scope = SelectedScope,
                IncludeVoidCuts = ChkIncludeVoid.IsChecked == true,
                PreviewOnly = ChkPreview.IsChecked == true,
                PreSelectedIds = _preSelectedIds
            };

            // Remember the settings for next time before the run kicks off.
            SavePrefs();

            // Only queues the work; Revit runs the handler later, outside this click, so the
            // window cannot wait for the result here.
            _exEvent.Raise();

            // The window stays open; briefly show that the run has started.
            BtnOk.IsEnabled = false;
            string originalText = (string)BtnOk.Content;
            BtnOk.Content = ChkPreview.IsChecked == true ? "Previewing..." : "Running...";
            
            // The button is re-enabled after a fixed two seconds, not when the run finishes; the
            // timer stops itself on its first tick.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, args) => 
            {
                BtnOk.IsEnabled = true;
                BtnOk.Content = originalText;
                timer.Stop();
            };
            timer.Start();
        }

        // ── Preference restore / save ───────────────────────────────────────────

        /// <summary>Restore the last-used action + cutter/target categories after the initial list fill.</summary>
        private void RestorePrefs()
        {
            try
            {
                // Any stored value other than Uncut, including a missing one (0), restores Cut.
                if (_prefs.GetInt("Action", 0) == (int)BulkCutAction.Uncut) RbUncut.IsChecked = true;
                else RbCut.IsChecked = true;

                SelectCategoryById(ComboCutter, _prefs.GetLong("CutterCat", 0));
                SelectCategoryById(ComboTarget, _prefs.GetLong("TargetCat", 0));
                // Type dropdowns are repopulated after the category selection; restore by type NAME.
                SelectTypeByName(ComboCutterType, _prefs.GetString("CutterType", null));
                SelectTypeByName(ComboTargetType, _prefs.GetString("TargetType", null));
                ChkIncludeVoid.IsChecked = _prefs.GetBool("IncludeVoid", false);
                ChkPreview.IsChecked = _prefs.GetBool("Preview", false);
                // (Scope is intentionally not restored — the command may pre-set a scope
                // based on whether the launch-time selection was non-empty.)
            }
            catch { }
        }

        /// <summary>Persist the current settings for next time.</summary>
        private void SavePrefs()
        {
            try
            {
                _prefs.Set("Action", (int)SelectedAction);
                _prefs.Set("CutterCat", CategoryIdValue(ComboCutter));
                _prefs.Set("TargetCat", CategoryIdValue(ComboTarget));
                _prefs.Set("CutterType", TypeNameOf(ComboCutterType));
                _prefs.Set("TargetType", TypeNameOf(ComboTargetType));
                _prefs.Set("IncludeVoid", ChkIncludeVoid.IsChecked == true);
                _prefs.Set("Preview", ChkPreview.IsChecked == true);
                _prefs.Save();
            }
            catch { }
        }

        private static long CategoryIdValue(ComboBox combo)
        {
            var c = (combo)?.SelectedItem as CategoryItem;
            return c != null ? IdUtil.ToLong(c.Id) : 0L;
        }

        /// <summary>Selected type's name, or empty for the "All types" entry.</summary>
        private static string TypeNameOf(ComboBox combo)
        {
            var item = (combo)?.SelectedItem as TypeItem;
            // The empty string stands for "All types", which SelectTypeByName treats as nothing to
            // restore.
            return (item != null && !item.IsAll) ? item.Name : string.Empty;
        }

        private static void SelectCategoryById(ComboBox combo, long idValue)
        {
            // 0 is the value saved when no category was selected, so there is nothing to restore.
            if (idValue == 0) return;
            var items = (combo)?.ItemsSource as List<CategoryItem>;
            if (items == null) return;
            var match = items.FirstOrDefault(x => IdUtil.ToLong(x.Id) == idValue);
            if (match != null) (combo).SelectedItem = match;
        }

        /// <summary>Restore a saved type selection by name; no-op if the name is null/unknown.</summary>
        private static void SelectTypeByName(ComboBox combo, string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            var items = (combo)?.ItemsSource as List<TypeItem>;
            if (items == null) return;
            var match = items.FirstOrDefault(x => !x.IsAll && x.Name == name);
            if (match != null) (combo).SelectedItem = match;
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Pick up the current Revit selection
            try
            {
                var activeIds = _uidoc?.Selection?.GetElementIds();
                // A null result keeps the previous ids; an empty selection replaces them and so
                // empties the Selection scope.
                if (activeIds != null)
                {
                    _preSelectedIds = activeIds;
                }
            }
            catch { }
            RefreshCategoryLists();
        }

        /// <summary>
        /// Swap the Cutter and Target categories AND each one's type selection — the type lists
        /// are repopulated for the new sides first, then the previous types re-selected there
        /// (each falls back to "All types" if the new side doesn't hold that family|type).
        /// </summary>
        private void BtnSwap_Click(object sender, RoutedEventArgs e)
        {
            var tempCategory = ComboCutter.SelectedItem;
            long cutterType = SelectedTypeIdValue(ComboCutterType);
            long targetType = SelectedTypeIdValue(ComboTargetType);

            // Changing the category selections fires Category_SelectionChanged, which repopulates
            // both type lists; the old type ids are captured above because that repopulation would
            // otherwise reset them before they could be swapped.
            ComboCutter.SelectedItem = ComboTarget.SelectedItem;
            ComboTarget.SelectedItem = tempCategory;

            // Runs after the type lists have been rebuilt for the new categories, so a type that
            // is not among the new side's elements falls back to "All types".
            ReselectType(ComboCutterType, targetType); // swapped-in cutter gets the old target type
            ReselectType(ComboTargetType, cutterType); // swapped-in target gets the old cutter type
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;

namespace PelveRio.Commands.Join
{
    /// <summary>
    /// Code-behind for the batch join selector. Runs on the Revit UI thread,
    /// which lets it query the live Document for per-scope category lists while
    /// still showing a non-modal WPF window.
    /// </summary>
    public partial class CategoryPickerWindow : System.Windows.Window
    {
        /// <summary>
        /// Scope is not persisted in prefs. Each time the dialog opens it starts from Active view,
        /// or from Selection when SetScopeToSelection was called first.
        /// </summary>
        public enum JoinScope { EntireModel, ActiveView, CurrentSelection }

        /// <summary>
        /// The numeric values are written to prefs as ints by SavePrefs and read back by
        /// RestorePrefs. Renumbering them would remap choices that users have already saved.
        /// </summary>
        public enum BulkJoinAction
        {
            Join = 0,
            Unjoin = 1,
            SwitchOrder = 2
        }

        /// <summary>
        /// Also persisted as an int, so keep the values stable. SmallerCutsLarger has no radio
        /// button. BtnOk_Click only picks it when both sides are the same set.
        /// </summary>
        public enum CutDirection
        {
            SmallerCutsLarger = 0,
            FirstCutsSecond = 1,
            SecondCutsFirst = 2,
            None = 3
        }

        /// <summary>Item shown in a category combo box.</summary>
        public class CategoryItem
        {
            public string Name { get; set; }
            public ElementId Id { get; set; }
            public int Count { get; set; }

            /// <summary>
            /// The combo boxes show this text, so the count suffix is what the user sees next to
            /// each category name.
            /// </summary>
            public override string ToString()
            {
                return Count > 0 ? $"{Name}  ({Count})" : Name;
            }
        }

        /// <summary>
        /// Item shown in a family/type combo box. A null <see cref="Id"/>
        /// with <see cref="IsAll"/> true represents the wildcard
        /// "all types" entry.
        /// </summary>
        public class TypeItem
        {
            public string Name { get; set; }
            public ElementId Id { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// The "All types" entry is recognised by its null Id. Every real type entry must
            /// therefore carry a non-null Id.
            /// </summary>
            public bool IsAll => Id == null;

            public override string ToString()
            {
                return IsAll ? Name : (Count > 0 ? $"{Name}  ({Count})" : Name);
            }

            /// <summary>
            /// Count is left at 0 so ToString never adds a count suffix to this entry.
            /// </summary>
            public static TypeItem All() => new TypeItem { Name = "All types", Id = null };
        }

        public BulkJoinAction SelectedAction { get; private set; }

        /// <summary>
        /// This default holds until Window_Loaded settles the scope from the radios. So the
        /// constructor's first RefreshCategoryLists uses the active view.
        /// </summary>
        public JoinScope SelectedScope { get; private set; } = JoinScope.ActiveView;

        /// <summary>
        /// This holds the user's radio choice, not the resolved one. SavePrefs stores this value,
        /// so a same-set run never persists SmallerCutsLarger.
        /// </summary>
        public CutDirection SelectedCutDirection { get; private set; } = CutDirection.FirstCutsSecond;

        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly JoinExternalEventHandler _handler;
        private readonly ExternalEvent _exEvent;
        private readonly PelveRio.Core.Infrastructure.VelmetixPrefs _prefs = PelveRio.Core.Infrastructure.VelmetixPrefs.Load("BatchJoin");
        private bool _uiReady;
        /// <summary>
        /// Taken at launch. It changes only when the Refresh button reads the live selection again.
        /// </summary>
        private ICollection<ElementId> _preSelectedIds;

        /// <summary>
        /// Cached: the elements that sit in the currently selected scope
        /// (computed once per scope change). Used to drive both the
        /// category-combo population AND the type-combo population, so
        /// type lists match exactly the types actually present in scope.
        /// </summary>
        private IList<Autodesk.Revit.DB.Element> _scopedElements = new List<Autodesk.Revit.DB.Element>();

        public CategoryPickerWindow(
            Document doc,
            UIDocument uidoc,
            JoinExternalEventHandler handler,
            ExternalEvent exEvent,
            ICollection<ElementId> preSelectedIds)
        {
            InitializeComponent();

            _doc = doc;
            _uidoc = uidoc;
            _handler = handler;
            _exEvent = exEvent;
            _preSelectedIds = preSelectedIds;

            // Hand the UI thread dispatcher to the handler.
            if (_handler != null) _handler.OwnerDispatcher = Dispatcher;

            // This runs before Loaded, when no SelectionChanged handlers are attached yet. Filling
            // the combos here therefore triggers no role or type updates beyond the explicit
            // RefreshTypeLists call.
            RefreshCategoryLists();
        }

        /// <summary>
        /// Rebuilds both category combo-boxes against the current scope.
        /// • Active View: collector bound to the active graphical view element id.
        /// • Selection:   collector bound to the selected element ids.
        /// • Entire Model: full document filter.
        ///
        /// Each category combo lists the union of categories found in scope
        /// (not the whole Revit category list) and shows a count next to
        /// each name. We also cache the scoped elements so the type combos
        /// can mirror exactly the family/type lineup that's actually present.
        /// </summary>
        private void RefreshCategoryLists()
        {
            if (_doc is null) return;

            FilteredElementCollector collector;
            switch (SelectedScope)
            {
                case JoinScope.ActiveView:
                    View activeView = null;
                    // Reading the active view can throw, for example when no graphical view is
                    // active. The scope then silently widens to the whole document.
                    try { activeView = _uidoc?.ActiveGraphicalView; }
                    catch { }
                    collector = activeView is null
                        ? new FilteredElementCollector(_doc)
                        : new FilteredElementCollector(_doc, activeView.Id);
                    break;

                case JoinScope.CurrentSelection:
                    // The lists are emptied but the dialog stays usable. BtnOk_Click refuses to
                    // run with an empty selection.
                    if (_preSelectedIds is null || _preSelectedIds.Count == 0)
                    {
                        // Nothing picked: clear combos so the dialog can
                        // still be opened, but each combo just shows empty.
                        _scopedElements = new List<Autodesk.Revit.DB.Element>();
                        var emptyItems = new List<CategoryItem>();
                        ComboCat1.ItemsSource = emptyItems;
                        ComboCat2.ItemsSource = emptyItems;
                        RefreshTypeLists();
                        return;
                    }
                    collector = new FilteredElementCollector(_doc, _preSelectedIds);
                    break;

                default:
                    collector = new FilteredElementCollector(_doc);
                    break;
            }

            // Materialise the scope once and cache, then derive category
            // list by scanning element.Category.
            _scopedElements = collector.WhereElementIsNotElementType().ToElements();

            var dict = new Dictionary<long, CategoryItem>();
            foreach (var e in _scopedElements)
            {
                var cat = e?.Category;
                if (cat is null) continue;
                // Only model categories that JoinableCategories accepts are offered. Annotation
                // and other non-model categories never reach the combos.
                if (cat.CategoryType != CategoryType.Model) continue;
                if (!JoinableCategories.IsJoinable(cat)) continue;

                // Keyed by the numeric id value, so elements whose Category objects are different
                // instances still collapse into a single entry.
                var key = ElementIdCompat.GetIdValue(cat.Id);
                if (dict.TryGetValue(key, out var existing))
                {
                    existing.Count++;
                }
                else
                {
                    dict[key] = new CategoryItem
                    {
                        Name = cat.Name,
                        Id = cat.Id,
                        Count = 1,
                    };
                }
            }

            var sorted = dict.Values.OrderBy(x => x.Name).ToList();

            // Remember the user's previous selection by element-id so it can
            // be re-applied if it still exists in the new list.
            var prevCat1 = (ComboCat1.SelectedItem as CategoryItem) is { } p1
                ? ElementIdCompat.GetIdValue(p1.Id)
                : 0L;
            var prevCat2 = (ComboCat2.SelectedItem as CategoryItem) is { } p2
                ? ElementIdCompat.GetIdValue(p2.Id)
                : 0L;

            // Both combos get the same list instance. The previous picks were captured above,
            // because replacing ItemsSource can clear the selection.
            ComboCat1.ItemsSource = sorted;
            ComboCat2.ItemsSource = sorted;

            if (prevCat1 != 0L)
            {
                // If the old category is gone from the new scope, FirstOrDefault yields null and
                // the combo ends up with no selection.
                ComboCat1.SelectedItem = sorted.FirstOrDefault(x =>
                    ElementIdCompat.GetIdValue(x.Id) == prevCat1);
            }

            if (prevCat2 != 0L)
            {
                ComboCat2.SelectedItem = sorted.FirstOrDefault(x =>
                    ElementIdCompat.GetIdValue(x.Id) == prevCat2);
            }

            RefreshTypeLists();
        }

        /// <summary>
        /// Rebuilds both per-Category type combos from the cached
        /// <see cref="_scopedElements"/>. The dropdowns only show types
        /// that actually appear in the current scope.
        /// </summary>
        private void RefreshTypeLists()
        {
            RefreshTypeList(ComboType1, (ComboCat1?.SelectedItem as CategoryItem));
            RefreshTypeList(ComboType2, (ComboCat2?.SelectedItem as CategoryItem));
        }

        /// <summary>
        /// Rebuilds one per-Category type combo. The candidate list contains
        /// "All types" plus one entry per distinct type id of every element
        /// in scope whose Category Id matches the selected Category's Id.
        /// The previously-selected type value is restored on rebuild when
        /// still present, otherwise we fall back to "All types".
        /// </summary>
        private void RefreshTypeList(System.Windows.Controls.ComboBox combo, CategoryItem cat)
        {
            if (combo is null) return;

            // Captured before ItemsSource is replaced, because the rebuild drops the current
            // selection.
            var prevType = SelectedTypeIdValue(combo);
            var items = new List<TypeItem> { TypeItem.All() };

            if (cat is not null && _doc is not null)
            {
                var targetCatId = ElementIdCompat.GetIdValue(cat.Id);
                var dict = new Dictionary<long, TypeItem>();
                foreach (var e in _scopedElements)
                {
                    // This scans every cached scoped element, including any whose category was
                    // filtered out of the category list. Only a category id match matters here.
                    if (e?.Category is null) continue;
                    if (ElementIdCompat.GetIdValue(e.Category.Id) != targetCatId) continue;

                    ElementId typeId;
                    // GetTypeId can throw on some elements. Those elements are skipped rather than
                    // aborting the whole list.
                    try { typeId = e.GetTypeId(); }
                    catch { continue; }
                    if (typeId is null || typeId == ElementId.InvalidElementId) continue;

                    var key = ElementIdCompat.GetIdValue(typeId);
                    if (dict.TryGetValue(key, out var existing))
                    {
                        existing.Count++;
                        continue;
                    }

                    // The label is computed once per distinct type. Later elements of that type
                    // only bump Count.
                    var label = TypeLabel(_doc, typeId);
                    dict[key] = new TypeItem { Id = typeId, Name = label, Count = 1 };
                }

                items.AddRange(dict.Values.OrderBy(x => x.Name));
            }

            combo.ItemsSource = items;

            // Restore the user's type choice if it still exists in the new
            // list; otherwise default to "All types".
            combo.SelectedItem = items.FirstOrDefault(x => !x.IsAll && ElementIdCompat.GetIdValue(x.Id) == prevType)
                ?? (object)items[0];
        }

        /// <summary>
        /// Friendly label for a family type: if the family name is filled
        /// and differs from the type name we use "Family : Type".
        /// Falls back to the type name alone otherwise.
        /// </summary>
        private static string TypeLabel(Document doc, ElementId typeId)
        {
            try
            {
                var type = doc.GetElement(typeId) as ElementType;
                // Falls back to a label built from the numeric id, for example "Type 12345", when
                // the id does not resolve to an ElementType.
                if (type is null) return $"Type {ElementIdCompat.GetIdValue(typeId)}";
                string family = null;
                try { family = type.FamilyName; } catch { }
                // Example: family "Basic Wall", type "Generic 200" gives "Basic Wall : Generic
                // 200". If the two names are equal, only the type name is shown.
                return string.IsNullOrWhiteSpace(family) || family == type.Name ? type.Name : $"{family} : {type.Name}";
            }
            catch { return $"Type {ElementIdCompat.GetIdValue(typeId)}"; }
        }

        private static long SelectedTypeIdValue(System.Windows.Controls.ComboBox combo)
        {
            // Returns 0 for "All types" or no selection. IsSameSetSelected relies on this to treat
            // two "All types" picks as equal.
            return combo?.SelectedItem is TypeItem t && !t.IsAll ? ElementIdCompat.GetIdValue(t.Id) : 0;
        }

        private static ElementId SelectedTypeId(System.Windows.Controls.ComboBox combo)
        {
            return combo?.SelectedItem is TypeItem t && !t.IsAll ? t.Id : null;
        }

        /// <summary>
        /// Lets the outer command force the Selection scope before the UI is shown.
        /// </summary>
        public void SetScopeToSelection()
        {
            // Meant to be called before Show. The Checked handlers are not attached yet, and line
            // 485 then keeps this choice instead of defaulting to Active view.
            RbScopeSelection.IsChecked = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The handlers are attached before the defaults are set. Because _uiReady is still
            // false, setting those defaults fires the handlers but they return immediately.
            RbJoin.Checked += ActionRadio_Checked;
            RbUnjoin.Checked += ActionRadio_Checked;
            RbSwitchOrder.Checked += ActionRadio_Checked;

            RbScopeModel.Checked += ScopeRadio_Checked;
            RbScopeView.Checked += ScopeRadio_Checked;
            RbScopeSelection.Checked += ScopeRadio_Checked;

            RbCutFirst.Checked += CutDirectionRadio_Checked;
            RbCutSecond.Checked += CutDirectionRadio_Checked;
            RbCutNone.Checked += CutDirectionRadio_Checked;

            ComboCat1.SelectionChanged += Category_SelectionChanged;
            ComboCat2.SelectionChanged += Category_SelectionChanged;

            // Apply default choices, then mark the UI as ready
            RbJoin.IsChecked = true;
            RbCutFirst.IsChecked = true;
            if (RbScopeSelection.IsChecked != true) RbScopeView.IsChecked = true;

            // From here on, every radio and combo change runs its handler. This includes the
            // changes RestorePrefs makes below.
            _uiReady = true;

            // The scope is set explicitly because ScopeRadio_Checked ignored the checks made
            // above.
            if (RbScopeSelection.IsChecked == true) SelectedScope = JoinScope.CurrentSelection;
            else if (RbScopeModel.IsChecked == true) SelectedScope = JoinScope.EntireModel;
            else SelectedScope = JoinScope.ActiveView;

            // Rebuild combos now that the scope just settled on the
            // default radio.
            RefreshCategoryLists();

            // Restore saved settings (override defaults if a prior choice exists).
            RestorePrefs();

            UpdateUiByAction();
            UpdateCategoryRoleLabels();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The ExternalEvent belongs to this window. Once the window closes, nothing can raise
            // it again.
            try { _exEvent?.Dispose(); } catch { }
        }

        // ── Borderless-window affordances ───────────────────────────────────
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The window has no system chrome, so this border acts as the drag handle.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        // ── Radio / combo handlers ──────────────────────────────────────────
        private void ActionRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores the programmatic checks made in Window_Loaded before the defaults settle.
            if (!_uiReady) return;
            if (RbJoin.IsChecked == true) SelectedAction = BulkJoinAction.Join;
            else if (RbUnjoin.IsChecked == true) SelectedAction = BulkJoinAction.Unjoin;
            else if (RbSwitchOrder.IsChecked == true) SelectedAction = BulkJoinAction.SwitchOrder;
            UpdateUiByAction();
            UpdateCategoryRoleLabels();
        }

        private void ScopeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            if (RbScopeModel.IsChecked == true) SelectedScope = JoinScope.EntireModel;
            else if (RbScopeView.IsChecked == true) SelectedScope = JoinScope.ActiveView;
            else if (RbScopeSelection.IsChecked == true) SelectedScope = JoinScope.CurrentSelection;

            // Re-build the combo lists so only categories that actually appear
            // in the newly chosen scope are shown.
            RefreshCategoryLists();
        }

        private void CutDirectionRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            if (RbCutFirst.IsChecked == true) SelectedCutDirection = CutDirection.FirstCutsSecond;
            else if (RbCutSecond.IsChecked == true) SelectedCutDirection = CutDirection.SecondCutsFirst;
            else if (RbCutNone.IsChecked == true) SelectedCutDirection = CutDirection.None;
            UpdateCategoryRoleLabels();
        }

        private void Category_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;
            // When the user changes a Category, rebuild its Type list so
            // the types shown correspond to that Category's actual types.
            RefreshTypeLists();
            UpdateCategoryRoleLabels();
        }

        /// <summary>
        /// Returns true when <c>Category 1</c> and <c>Category 2</c> both
        /// point at the same category (matched by ElementId so two combo
        /// items pointing at different Category instances but with the
        /// same Id — which can happen after the lists are rebuilt — count
        /// as the same set) and the same type filter.
        /// </summary>
        private bool IsSameSetSelected()
        {
            // Comparing by id value rather than by object reference keeps the check correct after
            // the lists are rebuilt with new item instances.
            CategoryItem item1 = ComboCat1.SelectedItem as CategoryItem;
            CategoryItem item2 = ComboCat2.SelectedItem as CategoryItem;
            if (item1 is null || item2 is null) return false;
            if (ElementIdCompat.GetIdValue(item1.Id) != ElementIdCompat.GetIdValue(item2.Id))
            {
                return false;
            }
            // Type combos participate in "same set" semantics: a different
            // type means the two sides are not the same set.
            return SelectedTypeIdValue(ComboType1) == SelectedTypeIdValue(ComboType2);
        }

        private void UpdateUiByAction()
        {
            if (CutDirectionCard is null) return;
            bool isJoin = SelectedAction == BulkJoinAction.Join;
            // Cut direction only matters for Join. For Unjoin and Switch order the card is hidden.
            CutDirectionCard.Visibility = isJoin ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateCategoryRoleLabels()
        {
            if (TxtCat1Role is null || TxtCat2Role is null) return;

            bool isJoin = SelectedAction == BulkJoinAction.Join;
            bool sameSet = IsSameSetSelected();

            // Show/hide the informational "same set" banner so the user
            // understands why the radio options next to it are inactive.
            if (SameCategoryBanner is not null)
            {
                SameCategoryBanner.Visibility =
                    isJoin && sameSet ? Visibility.Visible : Visibility.Collapsed;
            }

            // When the two selections are the same set (e.g. Walls + Walls),
            // the OK handler switches to "smaller cuts larger". Disabling the
            // radio options here prevents people from making a choice that
            // would be overridden silently.
            bool radiosEditable = isJoin && !sameSet;
            // For a same set, BtnOk_Click ignores the radios, so they are disabled to match that.
            RbCutFirst.IsEnabled = radiosEditable;
            RbCutSecond.IsEnabled = radiosEditable;
            RbCutNone.IsEnabled = radiosEditable;

            if (!isJoin)
            {
                TxtCat1Role.Text = string.Empty;
                TxtCat2Role.Text = string.Empty;
                return;
            }

            if (sameSet)
            {
                TxtCat1Role.Text = "(Auto)";
                TxtCat2Role.Text = "(Auto)";
                return;
            }

            switch (SelectedCutDirection)
            {
                case CutDirection.FirstCutsSecond:
                    TxtCat1Role.Text = "(Cutter)";
                    TxtCat2Role.Text = "(Target)";
                    break;

                case CutDirection.SecondCutsFirst:
                    TxtCat1Role.Text = "(Target)";
                    TxtCat2Role.Text = "(Cutter)";
                    break;

                // Also covers None. No side is labelled as cutter in that case.
                default:
                    TxtCat1Role.Text = string.Empty;
                    TxtCat2Role.Text = string.Empty;
                    break;
            }
        }

        // ── Action buttons ──────────────────────────────────────────────────
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            var item1 = ComboCat1.SelectedItem as CategoryItem;
            var item2 = ComboCat2.SelectedItem as CategoryItem;

            if (item1 is null || item2 is null)
            {
                VelmetixConfirmDialog.ShowInfo(
                    "Batch Join",
                    "Select both categories",
                    "Please select a value for both Category 1 and Category 2.",
                    VelmetixConfirmIntent.Info,
                    _handler?.MainWindowHandle ?? IntPtr.Zero);
                return;
            }

            // Pre-check: an empty Selection scope is almost certainly a user mistake — they may have
            // intended to grab elements in the model first. Refuse loudly rather than silently no-op.
            if (SelectedScope == JoinScope.CurrentSelection
                && (_preSelectedIds is null || _preSelectedIds.Count == 0))
            {
                VelmetixConfirmDialog.ShowInfo(
                    "Batch Join",
                    "No elements were selected",
                    "Scope is set to 'Selection' but no elements were selected when the command was launched.",
                    VelmetixConfirmIntent.Info,
                    _handler?.MainWindowHandle ?? IntPtr.Zero);
                return;
            }

            CutDirection resolvedCutDirection = SelectedCutDirection;
            // Only Join uses this override. Unjoin and Switch order keep SelectedCutDirection as
            // chosen.
            if (SelectedAction == BulkJoinAction.Join && IsSameSetSelected())
            {
                resolvedCutDirection = CutDirection.SmallerCutsLarger;
            }

            // The handler reads Params when the external event runs later on the Revit API thread,
            // so everything is copied out of the UI here.
            _handler.Params = new JoinOperationParams
            {
                Cat1Id = item1.Id,
                Cat2Id = item2.Id,
                Cat1Name = item1.Name,
                Cat2Name = item2.Name,
                Cat1TypeId = SelectedTypeId(ComboType1),
                Cat2TypeId = SelectedTypeId(ComboType2),
                Action = SelectedAction,
                Scope = SelectedScope,
                CutDirection = resolvedCutDirection,
                PreviewOnly = ChkPreview.IsChecked == true,
                PreSelectedIds = _preSelectedIds
            };

            SavePrefs();
            // Raise only queues the work, so this method returns before Revit runs the operation.
            _exEvent.Raise();

            // Provide immediate feedback (and prevent repeated clicks while Revit is busy).
            BtnOk.IsEnabled = false;
            var originalText = BtnOk.Content as string;
            BtnOk.Content = ChkPreview.IsChecked == true ? "Previewing..." : "Running...";
            // The button is re-enabled after a fixed 2 seconds. This timer is not tied to when the
            // operation finishes.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, _) =>
            {
                BtnOk.IsEnabled = true;
                BtnOk.Content = originalText;
                timer.Stop();
            };
            timer.Start();
        }

        // ── Settings persistence ────────────────────────────────────────────
        private void RestorePrefs()
        {
            try
            {
                // Action
                switch (_prefs.GetInt("Action", (int)BulkJoinAction.Join))
                {
                    // Setting these radios fires ActionRadio_Checked because _uiReady is already
                    // true. That is what updates SelectedAction.
                    case (int)BulkJoinAction.Unjoin: RbUnjoin.IsChecked = true; break;
                    case (int)BulkJoinAction.SwitchOrder: RbSwitchOrder.IsChecked = true; break;
                    default: RbJoin.IsChecked = true; break;
                }

                // Category selections (re-applied after the category lists are built for the active scope)
                SelectCategoryById(ComboCat1, _prefs.GetLong("Cat1", 0));
                SelectCategoryById(ComboCat2, _prefs.GetLong("Cat2", 0));

                // Per-Category type filter, stored by type name.
                SelectTypeByName(ComboType1, _prefs.GetString("Type1", null));
                SelectTypeByName(ComboType2, _prefs.GetString("Type2", null));

                // Cut direction
                switch (_prefs.GetInt("CutDirection", (int)CutDirection.FirstCutsSecond))
                {
                    case (int)CutDirection.SecondCutsFirst: RbCutSecond.IsChecked = true; break;
                    case (int)CutDirection.None: RbCutNone.IsChecked = true; break;
                    default: RbCutFirst.IsChecked = true; break;
                }

                // Preview
                ChkPreview.IsChecked = _prefs.GetBool("Preview", false);
            }
            catch { }
        }

        private void SavePrefs()
        {
            try
            {
                _prefs.Set("Action", (int)SelectedAction);
                _prefs.Set("Cat1", CategoryIdValue(ComboCat1));
                _prefs.Set("Cat2", CategoryIdValue(ComboCat2));
                // "All types" is stored as an empty string, which SelectTypeByName treats as
                // "leave as is".
                _prefs.Set("Type1", TypeNameOf(ComboType1));
                _prefs.Set("Type2", TypeNameOf(ComboType2));
                _prefs.Set("CutDirection", (int)SelectedCutDirection);
                _prefs.Set("Preview", ChkPreview.IsChecked == true);
                // Only called from BtnOk_Click, so choices made before Cancel are not remembered.
                _prefs.Save();
            }
            catch { }
        }

        private static long CategoryIdValue(System.Windows.Controls.ComboBox combo)
        {
            return combo?.SelectedItem is CategoryItem c ? ElementIdCompat.GetIdValue(c.Id) : 0;
        }

        private static string TypeNameOf(System.Windows.Controls.ComboBox combo)
        {
            return combo?.SelectedItem is TypeItem t && !t.IsAll ? t.Name : string.Empty;
        }

        private static void SelectCategoryById(System.Windows.Controls.ComboBox combo, long idValue)
        {
            if (idValue == 0) return;
            // Expects the List<CategoryItem> that RefreshCategoryLists assigns. Any other
            // ItemsSource shape makes this a no-op.
            var items = combo?.ItemsSource as List<CategoryItem>;
            if (items is null) return;
            var match = items.FirstOrDefault(x => ElementIdCompat.GetIdValue(x.Id) == idValue);
            if (match is not null) combo.SelectedItem = match;
        }

        private static void SelectTypeByName(System.Windows.Controls.ComboBox combo, string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            var items = combo?.ItemsSource as List<TypeItem>;
            if (items is null) return;
            var match = items.FirstOrDefault(x => !x.IsAll && x.Name == name);
            if (match is not null) combo.SelectedItem = match;
        }

        // ── Refresh / Swap action buttons ──────────────────────────────────
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Re-read the live Revit selection so the dialog reflects any
            // changes the user made in the model since the dialog was
            // opened.
            try
            {
                var live = _uidoc?.Selection?.GetElementIds();
                // Any non-null result replaces the launch-time selection, even an empty one. An
                // empty one makes the Selection scope refuse to run.
                if (live is not null) _preSelectedIds = live;
            }
            catch { }
            RefreshCategoryLists();
        }

        private void BtnSwap_Click(object sender, RoutedEventArgs e)
        {
            // Trade both Category and Type selections between the two
            // pickers.
            var prevCat1 = ComboCat1.SelectedItem;
            var prevType1 = SelectedTypeIdValue(ComboType1);
            var prevType2 = SelectedTypeIdValue(ComboType2);
            // Each assignment fires Category_SelectionChanged, which rebuilds both type lists.
            // That rebuild restores each side's own old type, not the swapped one.
            ComboCat1.SelectedItem = ComboCat2.SelectedItem;
            ComboCat2.SelectedItem = prevCat1;
            // After SelectedItem change, RefreshTypeLists will rebuild
            // each combo and try to keep its old type if present. To put
            // the swapped type back, we reselect afterwards.
            ReselectType(ComboType1, prevType2);
            ReselectType(ComboType2, prevType1);
        }

        private static void ReselectType(System.Windows.Controls.ComboBox combo, long typeIdValue)
        {
            var items = combo?.ItemsSource as List<TypeItem>;
            if (items is null || items.Count == 0) return;
            combo.SelectedItem = typeIdValue != 0
                ? (items.FirstOrDefault(x => !x.IsAll && ElementIdCompat.GetIdValue(x.Id) == typeIdValue)
                   ?? items[0])
                : (object)items[0];
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelveRio.DataBuild.Models;
using PelveRio.DataBuild.UI.ViewModels;

namespace PelveRio.DataBuild.UI.Tabs
{
    /// <summary>
    /// Tab "Gán" của VELMETIX Data Build:
    ///   1. TreeView: tick category (cây 2 cấp), hỗ trợ Shift+click để tick cả dải.
    ///   2. ParamGrid: tick tham số, đồng bộ cho mọi row đang được chọn.
    ///   3. Nút Xuất / Nhập: Excel hoặc Shared Parameter (logic nằm ở ViewModel).
    /// </summary>
    public partial class AssignTab : UserControl
    {
        // Anchor cho Shift+click trên cây category.
        private CategoryEntry _lastClickedCategory;

        // VM cast tiện (DataContext gán ở DockPanel host).
        private AssignTabViewModel Vm => DataContext as AssignTabViewModel;

        public AssignTab()
        {
            InitializeComponent();
        }

        // ===================== RESULTS COLUMN — selection / click feedback =====================

        private void ParamGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handler CheckBox của rows: dùng Click (fire Cả khi toggle + Space key) để bắt được mọi
        /// đổi checked state trong grid multi-row. Nếu row vừa click nằm giữa multi-selection,
        /// đồng bộ status đó cho tất cả row khác đang highlight.
        /// </summary>
        private void ParamCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            var pe = (cb as FrameworkElement)?.DataContext as ParameterEntry;
            if (cb == null || pe == null) return;

            var vm = Vm;
            bool newVal = cb.IsChecked == true;

            List<ParameterEntry> selectedItems = ParamGrid.SelectedItems?.OfType<ParameterEntry>().ToList();
            // Syncing only applies when the clicked row is itself part of a selection of two or
            // more; clicking a row outside the highlight changes just that row.
            bool isMultiSelect = selectedItems != null
                                 && selectedItems.Count > 1
                                 && selectedItems.Contains(pe);
            if (isMultiSelect)
            {
                foreach (var item in selectedItems)
                {
                    // Only rows whose value differs are written, so no PropertyChanged is raised
                    // for rows that already match.
                    if (item.IsChecked != newVal)
                        item.IsChecked = newVal;
                }
            }

            // Category states are recomputed after every row change, including single-row toggles,
            // so the tree reflects the new parameter ticks.
            vm?.RecomputeCategoryStates();
            // Marking the click handled keeps the DataGrid from also processing it as a cell or
            // selection click.
            e.Handled = true;
        }

        /// <summary>
        /// Handler CheckBox của category rows trong tree. Bắt Click để cập nhật count "selected"
        /// hiển thị khi đổi check trên category.
        /// </summary>
        private void CategoryCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null) return;
            var ce = cb.Tag as CategoryEntry;
            if (ce == null) return;

            // Shift+click: set range từ _lastClickedCategory đến ce về cùng state mới
            // (state đảo của ce).
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                && _lastClickedCategory != null
                && Vm is AssignTabViewModel vm)
            {
                // Range order is the flattened order of roots followed by their children, so a
                // range can span across parent and child entries.
                var flat = FlattenVisibleCategories();
                int i = flat.IndexOf(_lastClickedCategory), j = flat.IndexOf(ce);
                // If either end is no longer in the visible list, the Shift range is dropped and
                // the click falls through to a plain toggle.
                if (i >= 0 && j >= 0)
                {
                    int lo = System.Math.Min(i, j), hi = System.Math.Max(i, j);
                    // The target state comes from the clicked entry alone, so a range that starts
                    // on an already checked anchor still takes the inverse of the clicked entry.
                    var newState = ce.CheckState == CategoryCheckState.Checked
                        ? CategoryCheckState.Unchecked
                        : CategoryCheckState.Checked;
                    for (int k = lo; k <= hi; k++)
                        flat[k]._setCheckStateInternal(newState);
                    vm.UpdateSummaryPublic();
                    e.Handled = true;
                    // A range click does not move the anchor; only a plain click sets
                    // _lastClickedCategory.
                    return;
                }
            }

            // Plain click — đảo state, set làm anchor.
            var next = ce.CheckState == CategoryCheckState.Checked
                ? CategoryCheckState.Unchecked
                : CategoryCheckState.Checked;
            ce._setCheckStateInternal(next);
            // The anchor is stored only after a plain click, which is what Shift+click later
            // ranges from.
            _lastClickedCategory = ce;
            Vm?.UpdateSummaryPublic();
            e.Handled = true;
        }

        // ===================== ORDER helpers =====================

        private List<CategoryEntry> FlattenVisibleCategories()
        {
            var list = new List<CategoryEntry>();
            if (Vm == null) return list;
            foreach (var obj in Vm.CategoriesView)
            {
                if (obj is CategoryEntry ce)
                {
                    list.Add(ce);
                    // Only one level of children is walked, matching the two-level category tree.
                    foreach (var child in ce.Children)
                        list.Add(child);
                }
            }
            return list;
        }

        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T t) return t;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        // ===================== IE / FILE handlers =====================

        private void BtnExportDropdown_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button?.ContextMenu == null) return;
            // The context menu is opened manually on left click and placed under the button;
            // without PlacementTarget it would show at the mouse position.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void MenuExportExcel_Click(object sender, RoutedEventArgs e)
        {
            Vm?.ExportToExcel();
        }

        private void MenuExportShared_Click(object sender, RoutedEventArgs e)
        {
            Vm?.ExportSharedParam();
        }

        private void BtnImportDropdown_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button?.ContextMenu == null) return;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void MenuImportExcel_Click(object sender, RoutedEventArgs e)
        {
            Vm?.ImportFromExcel();
        }

        private void MenuImportShared_Click(object sender, RoutedEventArgs e)
        {
            Vm?.ImportSharedParam();
        }
    }
}

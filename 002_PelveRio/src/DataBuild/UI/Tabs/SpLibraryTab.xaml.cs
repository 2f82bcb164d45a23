/*
 * Code-behind for a grid of SharedParamEntry rows driven by SpLibraryTabViewModel. A row-checkbox
 * click that lands inside a multi-row selection applies the same checked state to that whole
 * selection. Selection changes are copied into the view model's SelectedGridItems, and stats are
 * refreshed after each of these events. Edits to the data type, group and flag columns are copied
 * onto every other checked row, but only when the edited row is checked itself. Combo edits must
 * also pass GridEditGuard.IsUserDriven. The header buttons open a context menu below the button or
 * a modal group editor.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WPFDataGrid = System.Windows.Controls.DataGrid;
using PelveRio.DataBuild.Models;
using PelveRio.DataBuild.UI.ViewModels;

namespace PelveRio.DataBuild.UI.Tabs
{
    public partial class SpLibraryTab : UserControl
    {
        /// <summary>
        /// Null when the DataContext is some other object; handlers then skip all view-model work.
        /// </summary>
        private SpLibraryTabViewModel? Vm => DataContext as SpLibraryTabViewModel;

        public SpLibraryTab()
        {
            InitializeComponent();
        }

        // ─── Checkbox click: propagate to selected rows ──────────────

        private void RowCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb || cb.DataContext is not SharedParamEntry clickedEntry) return;

            // A null (indeterminate) checkbox value is treated as unchecked.
            bool isChecked = cb.IsChecked == true;

            var selected = ParamGrid.SelectedItems.OfType<SharedParamEntry>().ToList();
            // Example: rows A, B and C are selected and A's box is clicked to checked, so B and C
            // are also checked. A click on an unselected row, or a single selection, changes only
            // that row.
            if (selected.Count > 1 && selected.Contains(clickedEntry))
            {
                foreach (var item in selected)
                    if (item.IsChecked != isChecked) item.IsChecked = isChecked;
            }

            Vm?.NotifyStats();
            // Marks the click handled so it does not bubble further up the grid.
            e.Handled = true;
        }

        // ─── Grid selection changed ──────────────────────────────────

        private void ParamGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Vm is not { } vm) return;
            // Stores a fresh snapshot list on each change instead of the live SelectedItems
            // collection.
            vm.SelectedGridItems = ParamGrid.SelectedItems.OfType<SharedParamEntry>().ToList();
            vm.NotifyStats();
        }

        // ─── Combo box SelectionChanged handlers → propagate ────────

        private void DataTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection adds no items and is ignored.
            if (e.AddedItems.Count == 0) return;
            var cb = sender as System.Windows.Controls.ComboBox;
            // Only react to actual user dropdown interaction. Programmatic
            // SelectedItem assignments via DataGrid.BeginEdit re-creation
            // would otherwise stamp every checked row to the current one.
            if (!GridEditGuard.IsUserDriven(cb)) return;
            if (cb?.DataContext is not SharedParamEntry edited) return;
            string? newVal = cb!.SelectedValue as string;
            // A null or empty value aborts the call, so checked rows are never set to a blank data
            // type.
            if (string.IsNullOrEmpty(newVal)) return;
            PropagateToChecked(edited, p => p.DataType = newVal);
        }

        private void GroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            var cb = sender as System.Windows.Controls.ComboBox;
            if (!GridEditGuard.IsUserDriven(cb)) return;
            if (cb?.DataContext is not SharedParamEntry edited) return;
            // The group is read from the newly added item, whereas the data type handler reads
            // SelectedValue.
            string? newVal = e.AddedItems[0] as string;
            if (string.IsNullOrEmpty(newVal)) return;
            PropagateToChecked(edited, p => p.Group = newVal);
        }

        private void VisibleCheck_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb || cb.DataContext is not SharedParamEntry edited) return;
            // The new value is read from the edited entry rather than from the checkbox, then
            // copied onto the other checked rows.
            bool newVal = edited.Visible;
            PropagateToChecked(edited, p => p.Visible = newVal);
        }

        private void ModifiableCheck_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb || cb.DataContext is not SharedParamEntry edited) return;
            bool newVal = edited.UserModifiable;
            PropagateToChecked(edited, p => p.UserModifiable = newVal);
        }

        private void HideEmptyCheck_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb || cb.DataContext is not SharedParamEntry edited) return;
            bool newVal = edited.HideWhenNoValue;
            PropagateToChecked(edited, p => p.HideWhenNoValue = newVal);
        }

        /// <summary>
        /// Propagates a per-cell change (Data Type, Group, flags) to every other
        /// CHECKED row in the grid (but not the directly-edited row —
        /// that one already got its value via the binding). Nothing is
        /// propagated unless the edited row is itself checked.
        /// </summary>
        private void PropagateToChecked(SharedParamEntry edited, Action<SharedParamEntry> mutate)
        {
            if (Vm is not { } vm) return;
            // Example: A is checked and edited, B is checked and C is unchecked, so only B is
            // changed. If A were unchecked, nothing would change.
            var checkedRows = vm.Parameters.Where(p => p.IsChecked).ToList();
            if (!checkedRows.Contains(edited)) return;
            foreach (var p in checkedRows)
            {
                // Reference equality skips the edited row, which already holds the value.
                if (ReferenceEquals(p, edited)) continue;
                mutate(p);
            }
        }

        private void ParamGrid_CellEditEnding(object? sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
        }

        // ─── Left panel header buttons ────────────────────────────

        private void BtnActionsDropdown_Click(object sender, RoutedEventArgs e)
        {
            OpenDropdown(sender);
        }

        private void BtnManageGroups_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not PelveRio.DataBuild.UI.ViewModels.SpLibraryTabViewModel vm) return;
            // The editor receives the view model, and ShowDialog blocks until the window closes.
            var dlg = new PelveRio.DataBuild.UI.GroupEditorWindow(vm);
            dlg.ShowDialog();
        }

        private static void OpenDropdown(object sender)
        {
            // Buttons without a context menu are ignored. Placement is set before opening so the
            // menu drops down directly below the clicked button.
            if (sender is not Button btn || btn.ContextMenu == null) return;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }
}

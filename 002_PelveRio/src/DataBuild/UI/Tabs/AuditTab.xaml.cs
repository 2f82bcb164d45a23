using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelveRio.DataBuild.Models;
using PelveRio.DataBuild.UI.ViewModels;

namespace PelveRio.DataBuild.UI.Tabs
{
    /// <summary>
    /// Tab "Rà soát" của VELMETIX Data Build. Code-behind cho partial class AuditTab:
    /// bind detail pane với SelectedStat, đồng bộ CheckBox của row theo multi-selection,
    /// và xử lý context menu / double-click của grid elements.
    ///
    /// Tất cả section của detail pane (KPI header, Categories, References, Value Distribution,
    /// Typos) lấy dữ liệu từ `SelectedStat`. Checkbox của row độc lập với selection
    /// (dùng cho bulk delete / bulk bindings).
    /// </summary>
    public partial class AuditTab : UserControl
    {
        // VM cast tiện (DataContext gán ở DockPanel host trong BuildAuditTabContent).
        private AuditTabViewModel Vm => DataContext as AuditTabViewModel;

        public AuditTab()
        {
            InitializeComponent();
            DataContextChanged += AuditTab_DataContextChanged;
            Loaded += AuditTab_Loaded;
        }

        // ===================== VM binding + detail pane sync =====================

        private AuditTabViewModel _hookedVm;

        private void AuditTab_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            HookVm(e.NewValue as AuditTabViewModel);
            SyncDetailContext();
        }

        private void AuditTab_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded hooks again because DataContext may already have been set before the handler
            // was attached; HookVm ignores the repeat.
            HookVm(DataContext as AuditTabViewModel);
            SyncDetailContext();
        }

        private void HookVm(AuditTabViewModel newVm)
        {
            // Rehooking the same VM would attach the handler twice, so it returns early.
            if (ReferenceEquals(_hookedVm, newVm)) return;
            // The old VM is unhooked first so a replaced VM no longer drives this tab's detail
            // pane.
            if (_hookedVm != null)
                _hookedVm.PropertyChanged -= Vm_PropertyChanged;

            _hookedVm = newVm;
            if (_hookedVm != null)
                _hookedVm.PropertyChanged += Vm_PropertyChanged;
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AuditTabViewModel.SelectedStat))
                SyncDetailContext();
        }

        /// <summary>
        /// Đẩy SelectedStat vào DataContext của detail Grid + toggle Empty-state / detail scroll,
        /// rồi đổ dữ liệu vào từng element của detail pane.
        ///
        /// Code-behind chủ động SyncDetailContext() khi DataContext đổi, khi Loaded và khi
        /// Vm.PropertyChanged(SelectedStat).
        /// </summary>
        private void SyncDetailContext()
        {
            // Can run before the named XAML elements exist, so it returns when the detail root is
            // still null.
            if (DetailRoot == null) return;

            var stat = _hookedVm?.SelectedStat;
            DetailRoot.DataContext = stat;

            // Visibility switch giữa Empty-state và full detail.
            if (DetailEmptyState != null)
                DetailEmptyState.Visibility = stat == null ? Visibility.Visible : Visibility.Collapsed;
            if (DetailScroll != null)
                DetailScroll.Visibility = stat == null ? Visibility.Collapsed : Visibility.Visible;

            ApplyStatToDetailUi(stat);
        }

        /// <summary>
        /// Đẩy snapshot `ParameterUsageStat` vào từng UI element của detail pane. Bind Text +
        /// ItemsSource + Visibility cho các nhóm UI:
        /// - KPI header (TotalText/FilledText/EmptyCountText + NameText/SubtitleText)
        /// - Categories (CategoriesList ItemsSource + EmptyState Visibility)
        /// - References (UsedInPanel + ReferencesText + ScheduleList + FilterList)
        /// - Value Distribution (ValueDistList ItemsSource + EmptyState Visibility)
        /// - Typo Clusters (TyposPanel + TyposSummary + TyposList)
        /// </summary>
        private void ApplyStatToDetailUi(ParameterUsageStat stat)
        {
            // With no selected stat every detail field is reset so no values from the previous
            // parameter remain on screen.
            if (stat == null)
            {
                // Empty detail — clear values, hide sub-panels.
                if (DetailNameText != null) DetailNameText.Text = "";
                if (DetailSubtitleText != null) DetailSubtitleText.Text = "";
                if (DetailTotalText != null) DetailTotalText.Text = "0";
                if (DetailFilledText != null) DetailFilledText.Text = "0";
                if (DetailEmptyCountText != null) DetailEmptyCountText.Text = "0";

                if (DetailCategoriesList != null) DetailCategoriesList.ItemsSource = null;
                if (DetailCategoriesEmptyState != null) DetailCategoriesEmptyState.Visibility = Visibility.Collapsed;

                if (DetailUsedInPanel != null) DetailUsedInPanel.Visibility = Visibility.Collapsed;
                if (DetailReferencesText != null) DetailReferencesText.Text = "";
                if (DetailScheduleList != null) DetailScheduleList.ItemsSource = null;
                if (DetailFilterList != null) DetailFilterList.ItemsSource = null;

                if (DetailValueDistList != null) DetailValueDistList.ItemsSource = null;
                if (DetailValueDistEmptyState != null) DetailValueDistEmptyState.Visibility = Visibility.Collapsed;

                if (DetailTyposPanel != null) DetailTyposPanel.Visibility = Visibility.Collapsed;
                if (DetailTyposSummary != null) DetailTyposSummary.Text = "";
                if (DetailTyposList != null) DetailTyposList.ItemsSource = null;
                return;
            }

            // KPI header
            if (DetailNameText != null) DetailNameText.Text = stat.Name ?? "";
            if (DetailSubtitleText != null)
            {
                // Empty discipline shows as "Common" and an empty parameter type shows as "Text".
                string discipline = string.IsNullOrEmpty(stat.Discipline) ? "Common" : stat.Discipline;
                string typeLbl = string.IsNullOrEmpty(stat.ParameterType) ? "Text" : stat.ParameterType;
                DetailSubtitleText.Text = typeLbl + " · " + discipline + " · "
                                        + stat.ScopeLabel + " binding · " + stat.HealthLevel;
            }
            if (DetailTotalText != null) DetailTotalText.Text = stat.TotalElements.ToString();
            if (DetailFilledText != null) DetailFilledText.Text = stat.FilledElements.ToString();
            if (DetailEmptyCountText != null) DetailEmptyCountText.Text = stat.EmptyElements.ToString();

            // Categories — EmptyState Visible khi chưa có category nào.
            if (DetailCategoriesList != null)
                DetailCategoriesList.ItemsSource = stat.ByCategory;
            if (DetailCategoriesEmptyState != null)
                DetailCategoriesEmptyState.Visibility = stat.CategoryCount == 0
                                                      ? Visibility.Visible : Visibility.Collapsed;

            // References (Visibility hidden cho row chưa từng nằm trong schedule/filter)
            if (DetailUsedInPanel != null)
                DetailUsedInPanel.Visibility = stat.HasReferences
                                              ? Visibility.Visible : Visibility.Collapsed;
            if (DetailReferencesText != null)
                DetailReferencesText.Text = stat.ReferencesDisplay ?? "";
            if (DetailScheduleList != null)
                DetailScheduleList.ItemsSource = stat.References?.ScheduleNames;
            if (DetailFilterList != null)
                DetailFilterList.ItemsSource = stat.References?.FilterNames;

            // Value Distribution
            if (DetailValueDistList != null)
                DetailValueDistList.ItemsSource = stat.ValueDistribution;
            // A null distribution is treated the same as an empty one and shows the empty-state
            // text.
            if (DetailValueDistEmptyState != null)
                DetailValueDistEmptyState.Visibility = (stat.ValueDistribution == null || stat.ValueDistribution.Count == 0)
                                                  ? Visibility.Visible : Visibility.Collapsed;

            // Typo Clusters
            if (DetailTyposPanel != null)
                DetailTyposPanel.Visibility = stat.HasTypoClusters
                                            ? Visibility.Visible : Visibility.Collapsed;
            if (DetailTyposSummary != null)
                DetailTyposSummary.Text = stat.TypoSummary ?? "";
            if (DetailTyposList != null)
                DetailTyposList.ItemsSource = stat.TypoClusters;
        }

        // ===================== Handlers =====================

        /// <summary>
        /// Handler CheckBox của rows: dùng Click (fire Cả khi toggle + Space key) để bắt được mọi
        /// đổi checked state trong grid multi-row. Nếu row vừa click nằm giữa multi-selection,
        /// đồng bộ status đó cho tất cả row khác đang highlight.
        /// </summary>
        private void RowCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            var stat = (cb as FrameworkElement)?.DataContext as ParameterUsageStat;
            if (cb == null || stat == null) return;

            bool newVal = cb.IsChecked == true;

            List<ParameterUsageStat> selectedItems = StatsGrid.SelectedItems?.OfType<ParameterUsageStat>().ToList();
            // Checkbox state is separate from row selection; it is only copied across rows when
            // the clicked row belongs to a multi-row selection.
            bool isMultiSelect = selectedItems != null
                                 && selectedItems.Count > 1
                                 && selectedItems.Contains(stat);
            if (isMultiSelect)
            {
                // Sync new val cho mọi row còn lại đang highlight (chỉ override nếu khác).
                foreach (var item in selectedItems)
                {
                    if (item.IsChecked != newVal)
                        item.IsChecked = newVal;
                }
            }

            // Reflect focus row vào detail pane (cũng đảm bảo detail đang hiện row đã tick).
            var vm = Vm;
            // The reference check avoids setting the same stat again and re-triggering the
            // property change.
            if (vm != null && !ReferenceEquals(vm.SelectedStat, stat))
                vm.SelectedStat = stat;

            // Cập nhật lại detail pane và trạng thái các command bulk.
            SyncDetailContext();
            // The bulk commands depend on which rows are ticked, so their CanExecute is re-queried
            // after each tick change.
            vm?.BulkDeleteCommand?.RaiseCanExecuteChanged();
            vm?.BulkManageBindingsCommand?.RaiseCanExecuteChanged();
            vm?.ClearChecksCommand?.RaiseCanExecuteChanged();
            e.Handled = true;   // chặn bubble lên DataGridCell selection (giữ SelectedItem nguyên)
        }

        private void StatsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Sync VM.SelectedStat khi grid có selection thay đổi
            var vm = Vm;
            if (vm != null)
            {
                var grid = sender as DataGrid;
                var stat = grid?.SelectedItem as ParameterUsageStat;
                // An empty selection leaves SelectedStat unchanged, so the detail pane keeps
                // showing the last chosen parameter.
                if (stat != null && !ReferenceEquals(vm.SelectedStat, stat))
                    vm.SelectedStat = stat;
            }
            // Đẩy context mới
            SyncDetailContext();
        }

        /// <summary>
        /// Double-click vào cell:
        /// - Header: bỏ qua (để sort xảy ra).
        /// - Row: chọn element tương ứng trên Revit.
        /// </summary>
        private void ElementsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid == null || Vm == null)
            {
                return;
            }
            DependencyObject dep = e.OriginalSource as DependencyObject;
            // Walks up from the clicked visual to the row; reaching a column header first means
            // the double-click was on a header and is ignored.
            while (dep != null && !(dep is DataGridRow))
            {
                if (dep is System.Windows.Controls.Primitives.DataGridColumnHeader)
                {
                    return;   // bỏ qua double-click vào header
                }
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            }

            // Clicks on empty grid space below the rows reach no DataGridRow and do nothing.
            if (!(dep is DataGridRow))
            {
                return;
            }

            SelectRowsInRevit(grid);
            e.Handled = true;
        }

        // ===================== ElementsGrid context menu =====================

        private void ElementsGrid_SelectInRevit_Click(object sender, RoutedEventArgs e)
        {
            var grid = ResolveOwningGrid(sender);
            if (grid != null)
                SelectRowsInRevit(grid);
        }

        private void ElementsGrid_CopyId_Click(object sender, RoutedEventArgs e)
        {
            var grid = ResolveOwningGrid(sender);
            if (grid == null) return;
            var rows = grid.SelectedItems?.OfType<ElementValueRow>().ToList();
            if (rows == null || rows.Count == 0) return;
            try
            {
                // Ids are joined one per line in the grid's selection order.
                System.Windows.Clipboard.SetText(string.Join("\n", rows.Select(r => r.IdDisplay)));
            }
            catch
            {
                // Clipboard có lúc lock bởi process khác — silent failure, không crash command.
            }
        }

        private void ElementsGrid_CopyValue_Click(object sender, RoutedEventArgs e)
        {
            var grid = ResolveOwningGrid(sender);
            if (grid == null) return;
            var rows = grid.SelectedItems?.OfType<ElementValueRow>().ToList();
            if (rows == null || rows.Count == 0) return;
            try
            {
                // Unfilled rows copy as blank lines so the line count still matches the number of
                // selected rows.
                System.Windows.Clipboard.SetText(string.Join("\n", rows.Select(r => r.IsFilled ? r.Value : "")));
            }
            catch
            {
            }
        }

        /// <summary>Chọn các element tương ứng với kết quả ở Grid trên Revit.</summary>
        private void SelectRowsInRevit(DataGrid grid)
        {
            var rows = grid.SelectedItems?.OfType<ElementValueRow>().ToList();
            if (rows == null || rows.Count == 0) return;

            var ids = new List<Autodesk.Revit.DB.ElementId>();
            foreach (var r in rows)
            {
                // Null and invalid ids are skipped; the callback may still get an empty list if
                // every row was skipped.
                if (r.ElementId != null && r.ElementId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                    ids.Add(r.ElementId);
            }

            // Selection in Revit is delegated to the SelectInRevit callback; if it is not set,
            // nothing happens.
            Vm?.SelectInRevit?.Invoke(ids);
        }

        private DataGrid ResolveOwningGrid(object sender)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null) return null;
            // A context menu item's Parent is the ContextMenu, and PlacementTarget is the grid it
            // was opened on, since menus are not in the grid's visual tree.
            ContextMenu cm = mi.Parent as ContextMenu;
            if (cm == null) return null;
            return cm.PlacementTarget as DataGrid;
        }
    }
}

/*
 * Shows the view model's groups in a searchable, name-sorted list, each with the number of
 * parameters assigned to it. The list is rebuilt on load, on each search keystroke, and whenever
 * the group or parameter collections change. Each rebuild tries to keep the previous selection by
 * name. Add, rename and delete run the view model's commands. Rename and delete first copy the
 * selected name into GroupFilter, so that value must be set before the command runs. Rename and
 * Delete are disabled while "Default Group" is selected.
 */
using PelveRio.DataBuild.UI.ViewModels;
using PelveRio.Common.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelveRio.DataBuild.UI
{
    /// <summary>
    /// Project-wide group manager. Lets the user
    /// add / rename / delete groups and see per-group parameter counts.
    /// </summary>
    public partial class GroupEditorWindow : Window
    {
        private readonly SpLibraryTabViewModel _vm;

        public GroupEditorWindow(SpLibraryTabViewModel vm)
        {
            InitializeComponent();
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            // Counts depend on both collections, so a change to either one rebuilds the list.
            _vm.Groups.CollectionChanged += (s, e) => RefreshList();
            _vm.Parameters.CollectionChanged += (s, e) => RefreshList();
            Loaded += (s, e) => RefreshList();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
            {
                try { DragMove(); } catch { /* window may already be closing */ }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void RefreshList()
        {
            // Preserve selection by name across rebuilds.
            var previouslySelected = (GroupList.SelectedItem as GroupRow)?.Name;
            // Compute counts
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _vm.Parameters)
            {
                // Parameters with a null or empty group are counted under "Default Group". Keys
                // ignore case, so "Walls" and "walls" share a count: two "Walls" parameters, one
                // "walls" parameter and one with no group give Walls=3 and Default Group=1.
                var g = string.IsNullOrEmpty(p.Group) ? "Default Group" : p.Group;
                counts[g] = counts.TryGetValue(g, out var n) ? n + 1 : 1;
            }
            // Rows come only from Groups. A group with no parameters shows 0, and a count for a
            // name missing from Groups is never shown.
            var rows = _vm.Groups
                .Select(g => new GroupRow { Name = g, Count = counts.TryGetValue(g, out var c) ? c : 0 })
                .Where(FilterRow)
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            GroupList.ItemsSource = rows;
            if (!string.IsNullOrEmpty(previouslySelected))
            {
                // Rows are new objects on every rebuild, so the old selection can only be found
                // again by its name.
                var match = rows.FirstOrDefault(r => string.Equals(r.Name, previouslySelected, StringComparison.OrdinalIgnoreCase));
                if (match != null) GroupList.SelectedItem = match;
            }
            // If the search filters out the old selection, or nothing was selected, the first row
            // is selected so the detail panel is not left empty.
            if (GroupList.SelectedItem == null && rows.Count > 0)
                GroupList.SelectedIndex = 0;
            UpdateDetailPanel();
        }

        private string _searchText = string.Empty;

        private bool FilterRow(GroupRow r)
        {
            if (string.IsNullOrWhiteSpace(_searchText)) return true;
            // The match is a case-insensitive substring, so "wal" matches "Walls"; a blank or
            // whitespace-only search shows every row.
            return r.Name.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchText = SearchBox.Text ?? string.Empty;
            RefreshList();
        }

        private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDetailPanel();
        }

        private void UpdateDetailPanel()
        {
            if (!(GroupList.SelectedItem is GroupRow row))
            {
                TxtSelectedName.Text = "—";
                TxtSelectedCount.Text = "0";
                TxtDefaultNote.Visibility = Visibility.Collapsed;
                BtnRename.IsEnabled = false;
                BtnDelete.IsEnabled = false;
                return;
            }
            TxtSelectedName.Text = row.Name;
            TxtSelectedCount.Text = row.Count.ToString();
            // Default Group is recognized case-insensitively, the same way it is when counting.
            var isDefault = string.Equals(row.Name, "Default Group", StringComparison.OrdinalIgnoreCase);
            TxtDefaultNote.Visibility = isDefault ? Visibility.Visible : Visibility.Collapsed;
            BtnRename.IsEnabled = !isDefault;
            BtnDelete.IsEnabled = !isDefault;
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.AddGroupCommand.CanExecute(null))
                _vm.AddGroupCommand.Execute(null);
        }

        private void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            if (!(GroupList.SelectedItem is GroupRow row)) return;
            // Reuse VM's RenameGroupCommand. Set GroupFilter then trigger.
            _vm.GroupFilter = row.Name;
            if (_vm.RenameGroupCommand.CanExecute(null))
                _vm.RenameGroupCommand.Execute(null);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(GroupList.SelectedItem is GroupRow row)) return;
            // GroupFilter is set before CanExecute so the command sees the selected name in both
            // the check and the run.
            _vm.GroupFilter = row.Name;
            if (_vm.DeleteGroupCommand.CanExecute(null))
                _vm.DeleteGroupCommand.Execute(null);
        }

        /// <summary>
        /// This hides Window.ShowDialog, so the owner is attached only when the call is made
        /// through a GroupEditorWindow reference.
        /// </summary>
        public bool? ShowDialog()
        {
            // Setting Owner on the interop helper makes the native Revit window the owner of this
            // dialog. The helper object itself is not kept.
            new System.Windows.Interop.WindowInteropHelper(this)
            {
                Owner = RevitWindowOwner.Handle
            };
            return base.ShowDialog();
        }

        public class GroupRow
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }
    }
}

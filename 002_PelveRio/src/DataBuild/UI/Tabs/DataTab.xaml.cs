/*
 * Code-behind for a grid of parameter entries that turns mouse, checkbox, combo-box and menu
 * events into calls on the view model held in DataContext. Every handler reads that view model
 * through Vm and does nothing when it is absent. Exports take the checked entries, pass them
 * through a group-selection dialog and write them either to an Excel workbook or to a
 * shared-parameter text file. Imports load a file into a preview window, then CommitImport drops
 * entries that match existing ones by GUID or name and adds the rest as new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using PelveRio.DataBuild.UI.ViewModels;

namespace PelveRio.DataBuild.UI.Tabs;

public partial class DataTab : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Null whenever DataContext is unset or holds another type, which is why each handler checks
    /// it before acting.
    /// </summary>
    private DataTabViewModel? Vm => DataContext as DataTabViewModel;

    public DataTab()
    {
        InitializeComponent();
    }

    private void ParamGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void RowCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        if (cb.DataContext is not ParameterEntry entry) return;

        // A null IsChecked, the indeterminate state, counts as unchecked.
        bool newState = cb.IsChecked == true;
        var selected = ParamGrid.SelectedItems.OfType<ParameterEntry>().ToList();
        // The new state is copied to other rows only when the clicked row is itself part of a
        // selection of two or more rows. For example, with three rows selected, checking one of
        // them checks all three; clicking a checkbox outside that selection leaves the other rows
        // alone.
        if (selected.Count > 1 && selected.Contains(entry))
        {
            foreach (var sel in selected)
            {
                if (sel.IsChecked != newState)
                    sel.IsChecked = newState;
            }
        }

        // Marks the click handled so it is not routed further up the element tree.
        e.Handled = true;
    }

    private void ParamGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The click may land on a cell, text block or border inside the row, so the row is found
        // by walking up the visual parents.
        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row == null) return;
        if (row.DataContext is not ParameterEntry param) return;
        var vm = Vm;
        if (vm == null) return;

        // A new menu is built on every right-click, so its items always reflect the state of the
        // clicked entry.
        var menu = new ContextMenu();
        if (TryFindResource("ModernContextMenu") is Style menuStyle)
            menu.Style = menuStyle;
        var itemStyle = TryFindResource("ModernMenuItem") as Style;

        // Builds a menu item with a text glyph as its icon and the shared item style, when that
        // style resource exists.
        MenuItem Item(string glyph, string header)
        {
            var m = new MenuItem { Header = header, Icon = glyph };
            if (itemStyle != null) m.Style = itemStyle;
            return m;
        }

        // Rename is offered only for entries that already exist in the project and are not marked
        // new.
        if (param.IsExisting && !param.IsNew)
        {
            var rename = Item("✏", "Rename in Revit…");
            if (param.IsShared)
            {
                // Shared parameter names come from the shared parameter file.
                rename.IsEnabled = false;
                rename.ToolTip = "Shared parameter names come from the shared parameter file and cannot be renamed in the project.";
                // Without this call, a disabled item would not show the tooltip that explains why
                // it is disabled.
                ToolTipService.SetShowOnDisabled(rename, true);
            }
            else
            {
                rename.Click += (_, _) => vm.RenameInRevit(param);
            }
            menu.Items.Add(rename);
        }

        var dup = Item("⧉", "Duplicate");
        dup.Click += (_, _) => vm.DuplicateParameter(param);
        menu.Items.Add(dup);
        menu.Items.Add(new Separator());

        var delete = Item("🗑", "Delete");
        // Falls back to a fixed crimson brush when the danger-colour resource cannot be found.
        delete.Foreground = TryFindResource("VelmetixDanger") as System.Windows.Media.Brush
                            ?? System.Windows.Media.Brushes.Crimson;
        delete.Click += (_, _) => vm.DeleteParameter(param);
        menu.Items.Add(delete);
        menu.Items.Add(new Separator());

        var assign = Item("⊟", "Assign Categories →");
        // The navigation callback may be null, in which case the click does nothing.
        assign.Click += (_, _) => vm.NavigateToAssignWithSelection?.Invoke(new List<ParameterEntry> { param });
        menu.Items.Add(assign);

        menu.PlacementTarget = ParamGrid;
        menu.IsOpen = true;
        // Marking the event handled stops the grid from doing its own right-click processing after
        // this menu opens.
        e.Handled = true;
    }

    private void GroupUnderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // AddedItems is empty when the selection is cleared, and there is no value to apply then.
        if (e.AddedItems.Count == 0) return;

        if (sender is not ComboBox combo) return;
        // Only selection changes for which GridEditGuard.IsUserDriven returns true are passed on,
        // so other selection changes are not treated as edits.
        if (!GridEditGuard.IsUserDriven(combo)) return;
        if (combo.DataContext is not ParameterEntry entry) return;

        var selected = e.AddedItems[0];
        // The selected item is a ComboBoxItem when the items are declared directly, or a plain
        // string when they come from a bound list. Any other type yields null and the change is
        // ignored.
        string? newValue = selected is ComboBoxItem cbi
            ? cbi.Content as string
            : selected as string;
        // Choosing the value the entry already has raises no edit.
        if (string.IsNullOrEmpty(newValue) || newValue == entry.GroupUnder) return;

        Vm?.OnCellValueChanged(entry, "GroupUnder", newValue);
    }

    private void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count == 0) return;

        if (sender is not ComboBox combo) return;
        if (!GridEditGuard.IsUserDriven(combo)) return;
        if (combo.DataContext is not ParameterEntry entry) return;

        var selected = e.AddedItems[0];
        string? newValue = selected is ComboBoxItem cbi
            ? cbi.Content as string
            : selected as string;
        if (string.IsNullOrEmpty(newValue)) return;

        // Only the exact text "Instance" maps to true; any other non-empty choice, such as "Type",
        // maps to false.
        bool isInstance = newValue == "Instance";
        // Nothing is raised when the chosen scope matches the current IsInstance flag.
        if (isInstance == entry.IsInstance) return;

        Vm?.OnCellValueChanged(entry, "IsInstance", isInstance);
    }

    private void BtnNewParameter_Click(object sender, RoutedEventArgs e) => Vm?.AddNewParameter();

    private void BtnAssignSelected_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;

        // Entries marked new that are also checked take priority. If none of them is checked, all
        // new entries are sent, and that list may be empty.
        var allNew = vm.AllParameters.Where(p => p.IsNew).ToList();
        var checkedNew = allNew.Where(p => p.IsChecked).ToList();
        vm.NavigateToAssignWithSelection?.Invoke(checkedNew.Count > 0 ? checkedNew : allNew);
    }

    private void BtnExportDropdown_Click(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's own context menu, placed directly below the button.
        if (!(sender is Button btn) || btn.ContextMenu == null) return;
        btn.ContextMenu.PlacementTarget = btn;
        btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        btn.ContextMenu.IsOpen = true;
    }

    private void MenuExportExcel_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;

        // Only checked entries are exported; with none checked, the user gets an error message and
        // no dialog opens.
        var toExport = vm.AllParameters.Where(p => p.IsChecked).ToList();
        if (toExport.Count == 0)
        {
            vm.ShowFeedback("Select parameters to export first.", isError: true);
            return;
        }

        var dlg = new SharedExportGroupWindow(toExport, ExportMode.Excel);
        // Gives the dialog the host application's window handle as its native owner, so it stays
        // above that window.
        new System.Windows.Interop.WindowInteropHelper(dlg) { Owner = Common.UI.RevitWindowOwner.Handle };
        // A cancelled or closed dialog returns false or null, and either one ends the export.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The entries are taken back from the dialog, so any group choices made there are
            // included in what gets written.
            var parametersToExport = dlg.GetParametersWithGroups();
            DataBuildExcelService.ExportParameters(parametersToExport, dlg.SavePath);
            vm.ShowFeedback($"Exported {parametersToExport.Count} parameter(s) to Excel.", isError: false);

            if (DataBuildConfirmDialog.Show("Export complete.", "Open the exported file now?",
                    "Open", "VELMETIX Tools — DataBuild", "📄"))
            {
                // Shell execution opens the saved file in whichever application is registered for
                // its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dlg.SavePath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            vm.ShowFeedback("Export failed: " + ex.Message, isError: true);
        }
    }

    private void MenuExportShared_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;

        var toExport = vm.AllParameters.Where(p => p.IsChecked).ToList();
        if (toExport.Count == 0)
        {
            vm.ShowFeedback("Select parameters to export first.", isError: true);
            return;
        }

        var dlg = new SharedExportGroupWindow(toExport);
        new System.Windows.Interop.WindowInteropHelper(dlg) { Owner = Common.UI.RevitWindowOwner.Handle };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var parametersToExport = dlg.GetParametersWithGroups();
            // Collects each group name once, with entries that have no group counted under
            // "Default Group", and sorts them with the default string comparer. For example,
            // groups B, A, B and null give A, B, Default Group.
            var allGroups = parametersToExport
                .Select(p => p.GroupUnder ?? "Default Group")
                .Distinct()
                .OrderBy(g => g)
                .ToList();

            var fileData = new SharedParamFileData();
            foreach (var g in allGroups) fileData.Groups.Add(g);

            foreach (var p in parametersToExport)
            {
                fileData.Parameters.Add(new SharedParamEntry
                {
                    Guid = p.Guid ?? System.Guid.NewGuid(),
                    Name = p.Name,
                    DataType = ProjectParamService.MapParamTypeToSPDataType(p.ParameterType),
                    Group = p.GroupUnder ?? "Default Group",
                    Visible = p.Visible,
                    UserModifiable = p.UserModifiable,
                    HideWhenNoValue = p.HideWhenNoValue,
                    Description = p.Description
                });
            }

            SharedParamFileService.Save(fileData, dlg.SavePath);
            vm.ShowFeedback($"Exported {fileData.Parameters.Count} parameter(s) to Shared.txt.", isError: false);
        }
        catch (Exception ex)
        {
            vm.ShowFeedback("Export failed: " + ex.Message, isError: true);
        }
    }

    private void BtnImportDropdown_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button btn) || btn.ContextMenu == null) return;
        btn.ContextMenu.PlacementTarget = btn;
        btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        btn.ContextMenu.IsOpen = true;
    }

    private void MenuImportExcel_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;

        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import from Excel",
            Filter = "Excel Workbook|*.xlsx;*.xlsm"
        };
        // Cancelling the file dialog ends the import before any preview window is created.
        if (ofd.ShowDialog() != true) return;

        var preview = new ImportPreviewWindow();
        new System.Windows.Interop.WindowInteropHelper(preview) { Owner = Common.UI.RevitWindowOwner.Handle };
        preview.LoadFromExcel(ofd.FileName);
        if (preview.ShowDialog() != true) return;

        CommitImport(vm, preview.SelectedParameters, "Imported");
    }

    /// <summary>
    /// Two entries count as the same when both have GUIDs and those GUIDs are equal, or when both
    /// names are non-empty and equal ignoring case. For example, "Width" matches an existing
    /// "WIDTH" even when their GUIDs differ.
    /// </summary>
    private static bool IsDuplicateOfExisting(DataTabViewModel vm, ParameterEntry p) =>
        vm.AllParameters.Any(x =>
        {
            if (p.Guid.HasValue && x.Guid.HasValue && x.Guid == p.Guid) return true;
            return !string.IsNullOrEmpty(p.Name) && !string.IsNullOrEmpty(x.Name) &&
                   x.Name.Equals(p.Name, System.StringComparison.OrdinalIgnoreCase);
        });

    private void MenuImportShared_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;

        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import from Shared Parameter File",
            Filter = "Shared Parameter File|*.txt|All Files|*.*"
        };
        if (ofd.ShowDialog() != true) return;

        var preview = new ImportPreviewWindow();
        new System.Windows.Interop.WindowInteropHelper(preview) { Owner = Common.UI.RevitWindowOwner.Handle };
        preview.LoadFromSharedParamFile(ofd.FileName);
        if (preview.ShowDialog() != true) return;

        CommitImport(vm, preview.SelectedParameters, "Imported");
    }

    // Skips parameters that already exist in the current project.
    private static void CommitImport(DataTabViewModel vm,
                                     System.Collections.Generic.IList<ParameterEntry>? selected,
                                     string successVerb)
    {
        // A null or empty selection from the preview is reported as an error and nothing is added.
        if (selected == null || selected.Count == 0)
        {
            vm.ShowFeedback("No new parameters imported.", isError: true);
            return;
        }

        // Duplicates are checked against the project's entries as they stand before any of this
        // batch is added.
        var duplicates = selected.Where(p => IsDuplicateOfExisting(vm, p)).ToList();
        var toImport = selected.Where(p => !IsDuplicateOfExisting(vm, p)).ToList();

        if (duplicates.Count > 0)
        {
            // At most eight names are listed. With eleven duplicates, the list shows eight names
            // followed by "… and 3 more".
            var sample = string.Join("\n", duplicates.Take(8).Select(p => "  • " + (p.Name ?? "(unnamed)")));
            if (duplicates.Count > 8) sample += "\n  … and " + (duplicates.Count - 8) + " more";

            // When every selected entry is a duplicate, the user only sees an explanation, and the
            // import ends without asking to continue.
            if (toImport.Count == 0)
            {
                DataBuildConfirmDialog.Show(
                    $"{duplicates.Count} parameter(s) already exist in this project.",
                    "Nothing to import — every selected name is already in use:\n\n" + sample +
                    "\n\nDelete the existing parameter(s) first if you mean to replace them.",
                    "OK", "VELMETIX Tools — Duplicate Names", "⚠");
                vm.ShowFeedback("Nothing imported — every selection already exists in the project.", isError: true);
                return;
            }

            if (!DataBuildConfirmDialog.Show(
                    $"{duplicates.Count} parameter(s) already exist in this project.",
                    "These will be SKIPPED to prevent duplicates:\n\n" + sample +
                    $"\n\nImport the remaining {toImport.Count} parameter(s)?",
                    "Skip and Import the Rest", "VELMETIX Tools — Duplicate Names", "⚠"))
            {
                // Declining the prompt abandons the whole import without adding anything or
                // showing feedback.
                return;
            }
        }

        int committed = 0;
        foreach (var p in toImport)
        {
            // Imported entries are flagged as new before they are added, so the row menu treats
            // them as new and does not offer rename.
            p.IsNew = true;
            vm.AddImportedParameter(p);
            committed++;
        }

        int skipped = duplicates.Count;
        // The note about skipped entries is added only when duplicates were dropped. For example,
        // with five imported and two skipped, the message reads "Imported 5 parameter(s) (2
        // skipped — already in project)".
        string msg = committed > 0
            ? $"{successVerb} {committed} parameter(s){(skipped > 0 ? " (" + skipped + " skipped — already in project)" : "")}. Click 'Assign Categories →'."
            : "No new parameters imported.";
        vm.ShowFeedback(msg, isError: committed == 0);
    }

    /// <summary>
    /// The starting element is checked first, then each visual parent in turn. The method returns
    /// null when it reaches the top of the tree without finding a match or when the start is null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match) return match;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}

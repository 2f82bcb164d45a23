using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using PelveRio.Common.UI;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.UI.Dialogs;

/// <summary>
/// Editable spreadsheet grid. The same <see cref="DataTable"/> feeds the
/// <see cref="DataGrid"/> — the user edits it natively (double-click a cell to
/// edit, type, Tab to move) — and on Push the table is diffed against the
/// workbook's original values so only changed cells are written back
/// (<see cref="ExcelWriteBackService"/>).
/// </summary>
public partial class EditPushDialog : Window
{
    /// <summary>
    /// The link, baseline and column count are fixed for the dialog's lifetime; Push diffs against
    /// this baseline, not against the file as it is on disk at push time.
    /// </summary>
    private readonly BridgeLink _link;
    private readonly ContentSnapshotService.ContentGrid? _baseline;
    private readonly DataTable _table;
    private readonly int _colCount;

    public event EventHandler? PushedToSource;

    public EditPushDialog(BridgeLink link, List<List<string>>? grid, ContentSnapshotService.ContentGrid? baseline)
    {
        InitializeComponent();

        _link = link;
        _baseline = baseline;

        // The widest row sets the column count so ragged rows still fit; an empty or null grid
        // still gets one column so the DataGrid has something to bind.
        int maxCols = 0;
        if (grid is not null) foreach (var r in grid) maxCols = Math.Max(maxCols, r.Count);
        _colCount = Math.Max(maxCols, 1);

        TxtInfo.Text = $"Editing “{link?.ViewName}”. Change any cell, then Push to write it back to {System.IO.Path.GetFileName(link?.SourcePath)}. " +
                       $"A .bak backup is created first; only changed cells are written, so formulas elsewhere stay intact.";

        _table = BuildTable(grid, _colCount);
        EditGrid.ItemsSource = _table.DefaultView;
    }

    private static DataTable BuildTable(List<List<string>>? grid, int cols)
    {
        var dt = new DataTable();
        for (int c = 0; c < cols; c++) dt.Columns.Add(ColumnLetter(c), typeof(string));

        if (grid is not null)
        {
            foreach (var row in grid)
            {
                var dr = dt.NewRow();
                // Short rows are padded and null cells stored as empty strings, so every cell
                // reads back as a string, never DBNull.
                for (int c = 0; c < cols; c++) dr[c] = c < row.Count ? row[c] ?? string.Empty : string.Empty;
                dt.Rows.Add(dr);
            }
        }
        return dt;
    }

    /// <summary>Spreadsheet column letter for a 0-based column index (0→A, 25→Z, 26→AA).</summary>
    private static string ColumnLetter(int index)
    {
        string s = string.Empty;
        int n = index;
        // Bijective base-26: after each digit, subtracting one makes 26 map to "AA", not "BA". For
        // example, 27 gives 'B', then n = 0 gives 'A', so the result is "AB".
        do { s = (char)('A' + n % 26) + s; n = n / 26 - 1; } while (n >= 0);
        return s;
    }

    /// <summary>Reads the (possibly edited) table back into a row-major string grid.</summary>
    private List<List<string>> ReadBack()
    {
        // Commit any in-progress cell/row edit so the DataTable holds the typed value.
        try { EditGrid.CommitEdit(DataGridEditingUnit.Cell, true); } catch { }
        // The cell commit has to run before the row commit; otherwise a value still being typed is
        // not in the DataTable and is missed by the diff.
        try { EditGrid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }

        var rows = new List<List<string>>(_table.Rows.Count);
        foreach (DataRow dr in _table.Rows)
        {
            var r = new List<string>(_colCount);
            for (int c = 0; c < _colCount; c++)
            {
                var cell = dr[c];
                // Reads exactly _colCount cells per row, so the result has the same shape as the
                // table built from the original grid.
                r.Add(cell is null || cell is DBNull ? string.Empty : cell.ToString()!);
            }
            rows.Add(r);
        }
        return rows;
    }

    private void Push_Click(object sender, RoutedEventArgs e)
    {
        var edited = ReadBack();
        // Only cells that differ from the baseline are written, so a zero count means the source
        // already matched the edits.
        var result = ExcelWriteBackService.WriteBack(_link, _baseline, edited);
        if (!result.Success)
        {
            TxtStatus.Text = result.Error;
            VelmetixConfirmDialog.ShowInfo("SheetBridge — Push Failed", "Couldn't write to the source",
                result.Error ?? "Unknown error.", VelmetixConfirmIntent.Danger, OwnerHandle());
            return;
        }

        string body = result.CellsWritten == 0
            ? "No changes to write — the source already matches."
            : $"{result.CellsWritten} cell(s) written to the source file.\n\n" +
              $"Backup saved next to it as .bak.";

        VelmetixConfirmDialog.ShowInfo("SheetBridge — Pushed", result.CellsWritten == 0 ? "Nothing to write" : "Source updated",
            body, VelmetixConfirmIntent.Info, OwnerHandle());

        // Listeners are notified only when the file actually changed, so an empty push triggers no
        // refresh.
        if (result.CellsWritten > 0)
            PushedToSource?.Invoke(this, EventArgs.Empty);

        Close();
    }

    private IntPtr OwnerHandle()
    {
        // Returns IntPtr.Zero if no handle can be obtained, and the confirm dialog is still shown
        // with that value.
        try { return new System.Windows.Interop.WindowInteropHelper(this).Handle; } catch { return IntPtr.Zero; }
    }

    // ── Title bar window controls (drag / minimise / maximise / close / resize) ───────────

    /// <summary>Drag the window by the title bar (double-click toggles maximise).</summary>
    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        VelmetixTitleBarBehavior.HandleMouseDown(this, e);
    }

    /// <summary>Minimise to the taskbar.</summary>
    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>Maximise / restore.</summary>
    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
        VelmetixTitleBarBehavior.ToggleMaximize(this);
    }

    /// <summary>Swap the maximise / restore glyphs to match the current state.</summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (FindName("BtnMaximize") is not Button btn || btn.Template is null) return;
        if (btn.Template.FindName("MaximizeGlyph", btn) is not System.Windows.Shapes.Path max
            || btn.Template.FindName("RestoreGlyph", btn) is not System.Windows.Shapes.Path rest) return;

        bool maximized = WindowState == WindowState.Maximized;
        max.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        rest.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
        btn.ToolTip = maximized ? "Restore" : "Maximize";
    }

    /// <summary>Close the dialog (X button / Escape).</summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Resize the window from the bottom-right grip.</summary>
    private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (WindowState == WindowState.Maximized) return;
        double newWidth = Width + e.HorizontalChange;
        double newHeight = Height + e.VerticalChange;
        // Each axis is clamped on its own, so a drag that would go below the minimum on one axis
        // still resizes the other.
        if (newWidth >= MinWidth) Width = newWidth;
        if (newHeight >= MinHeight) Height = newHeight;
    }
}

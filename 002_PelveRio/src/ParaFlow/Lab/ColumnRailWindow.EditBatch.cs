/*
 * Records the clipboard's text for later use, and defines the types that group per-cell before and
 * after content into batches, plus a fill-series controller that keeps the grid and this window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Syncfusion.Licensing;
using Syncfusion.UI.Xaml.Spreadsheet;
using Syncfusion.XlsIO;

namespace PelveRio.ParaFlow.Lab;

public partial class ColumnRailWindow : Window
{
    private void CaptureCopyClipboardText()
    {
        try
        {
            // Trailing CR and LF are trimmed, so "a\tb\r\n" is stored as "a\tb"; with no text on
            // the clipboard, the field is null.
            _copyClipText = Clipboard.ContainsText()
                ? Clipboard.GetText(TextDataFormat.UnicodeText)?.TrimEnd('\r', '\n')
                : null;
        }
        catch
        {
            // Any exception from clipboard access also leaves null.
            _copyClipText = null;
        }
    }

    /// <summary>
    /// Identifies one cell by worksheet, row and column, with its content before and after an edit.
    /// </summary>
    private sealed class CellSnapshot
    {
        public IWorksheet Ws;
        public int Row;
        public int Col;
        public CellContent Old;
        public CellContent New;
    }

    private sealed class EditBatch
    {
        public readonly List<CellSnapshot> Cells = new List<CellSnapshot>();
    }

    private sealed partial class FormulaFillSeriesController : FillSeriesController
    {
        private readonly ColumnRailWindow _owner;
        private readonly SpreadsheetGrid _grid;

        public FormulaFillSeriesController(SpreadsheetGrid grid, ColumnRailWindow owner) : base(grid)
        {
            _grid = grid;
            _owner = owner;
        }
    }
}

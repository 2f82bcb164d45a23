// Stand-in for Syncfusion.SfSpreadsheet.WPF: a plain WPF control that holds a workbook and one grid per worksheet.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Syncfusion.UI.Xaml.CellGrid;
using Syncfusion.XlsIO;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Spreadsheet")]

namespace Syncfusion.UI.Xaml.Spreadsheet
{
    public class SpreadsheetGrid : SfCellGrid
    {
        public SpreadsheetGrid(IWorksheet worksheet) { Worksheet = worksheet; FillSeriesController = new FillSeriesController(this); }
        public IWorksheet Worksheet { get; }
        public FillSeriesController FillSeriesController { get; set; }
        public void InvalidateSelection() => InvalidateVisual();
    }

    /// <summary>Fill-handle logic: repeats the source block over the fill range.</summary>
    public class FillSeriesController : IDisposable
    {
        private readonly SpreadsheetGrid _grid;
        public FillSeriesController(SpreadsheetGrid grid) { _grid = grid; }

        protected virtual void CopyCells(GridRangeInfo sourceRange, GridRangeInfo fillRange)
        {
            var ws = _grid.Worksheet;
            int rows = sourceRange.Bottom - sourceRange.Top + 1, cols = sourceRange.Right - sourceRange.Left + 1;
            for (int r = fillRange.Top; r <= fillRange.Bottom; r++)
                for (int c = fillRange.Left; c <= fillRange.Right; c++)
                {
                    var src = ws.Range[sourceRange.Top + (r - fillRange.Top) % rows, sourceRange.Left + (c - fillRange.Left) % cols];
                    if (src.HasFormula) ws.Range[r, c].FormulaR1C1 = src.FormulaR1C1;
                    else ws.Range[r, c].Value = src.Value;
                }
        }

        public void Dispose() { }
    }

    public class SfSpreadsheet : Control
    {
        public IWorkbook Workbook { get; private set; }
        public Dictionary<string, SpreadsheetGrid> GridCollection { get; } = new Dictionary<string, SpreadsheetGrid>();
        public IWorksheet ActiveSheet { get; private set; }
        public SpreadsheetGrid ActiveGrid => GridCollection.Values.FirstOrDefault(g => g.Worksheet == ActiveSheet);

        /// <summary>
        /// These settings are only stored and nothing here reads them. In Syncfusion's spreadsheet
        /// they turn filtering, formula range selection, the cell context menu, zooming and the
        /// formula bar on or off.
        /// </summary>
        public bool AllowFiltering { get; set; }
        public bool AllowFormulaRangeSelection { get; set; }
        public bool AllowCellContextMenu { get; set; }
        public bool AllowZooming { get; set; }
        public Visibility FormulaBarVisibility { get; set; }

        public event EventHandler WorkbookLoaded;
        /// <summary>
        /// WorksheetAdded is never raised here, whereas Syncfusion's spreadsheet raises it when a
        /// sheet is added.
        /// </summary>
        public event EventHandler WorksheetAdded;

        public void Open(IWorkbook workbook)
        {
            Workbook = workbook;
            GridCollection.Clear();
            foreach (var ws in workbook.Worksheets) GridCollection[ws.Name] = new SpreadsheetGrid(ws);
            ActiveSheet = workbook.Worksheets.Count > 0 ? workbook.Worksheets[0] : null;
            WorkbookLoaded?.Invoke(this, EventArgs.Empty);
        }

        public void SetActiveSheet(string name)
        {
            ActiveSheet = Workbook?.Worksheets.FirstOrDefault(w => w.Name == name) ?? ActiveSheet;
        }
    }
}

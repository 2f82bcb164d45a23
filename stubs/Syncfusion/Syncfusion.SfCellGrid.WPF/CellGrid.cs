// Stand-in for Syncfusion.SfCellGrid.WPF: a plain WPF control holding the current cell and the selected ranges.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.CellGrid.Helpers;
using Syncfusion.UI.Xaml.Grid.ScrollAxis;

namespace Syncfusion.UI.Xaml.Grid.ScrollAxis
{
    public class RowColumnIndex
    {
        public RowColumnIndex(int rowIndex, int columnIndex) { RowIndex = rowIndex; ColumnIndex = columnIndex; }
        public int RowIndex { get; }
        public int ColumnIndex { get; }
    }
}

namespace Syncfusion.UI.Xaml.CellGrid.Helpers
{
    public class CurrentCellBeginEditEventArgs : EventArgs
    {
        public RowColumnIndex RowcolumnIndex { get; }
    }

    public class CurrentCellValidatingEventArgs : EventArgs
    {
        public RowColumnIndex RowcolumnIndex { get; }
        public object NewValue { get; set; }
    }
}

namespace Syncfusion.UI.Xaml.CellGrid
{
    /// <summary>A rectangle of cells, 1-based and inclusive.</summary>
    public class GridRangeInfo
    {
        private GridRangeInfo(int top, int left, int bottom, int right) { Top = top; Left = left; Bottom = bottom; Right = right; }
        public int Top { get; }
        public int Left { get; }
        public int Bottom { get; }
        public int Right { get; }
        public static GridRangeInfo Cell(int row, int column) => new GridRangeInfo(row, column, row, column);
        public static GridRangeInfo Cells(int top, int left, int bottom, int right) => new GridRangeInfo(top, left, bottom, right);
    }

    public class GridRangeInfoList : List<GridRangeInfo>
    {
        public GridRangeInfo ActiveRange { get; set; }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public int RowIndex { get; }
        public int ColIndex { get; }
        public string Value { get; }
    }

    public class GridCurrentCell
    {
        public int RowIndex { get; private set; } = 1;
        public int ColumnIndex { get; private set; } = 1;
        public bool IsEditing { get; set; }
        public void MoveCurrentCell(int rowIndex, int columnIndex) { RowIndex = rowIndex; ColumnIndex = columnIndex; }
    }

    public class GridSelectionController
    {
        public GridRangeInfoList SelectedRanges { get; } = new GridRangeInfoList();
        public void AddSelection(GridRangeInfo range) { SelectedRanges.Add(range); SelectedRanges.ActiveRange = range; }
        public void ClearSelection() { SelectedRanges.Clear(); SelectedRanges.ActiveRange = null; }
    }

    public class SfCellGrid : Control
    {
        public GridCurrentCell CurrentCell { get; } = new GridCurrentCell();
        public GridSelectionController SelectionController { get; } = new GridSelectionController();

        /// <summary>
        /// Nothing in this stub raises these events, and their argument classes never set their
        /// properties, so handlers never run. Syncfusion's grid raises CurrentCellBeginEdit and
        /// CurrentCellValidating as the user starts and commits a cell edit.
        /// </summary>
        public event EventHandler<CurrentCellBeginEditEventArgs> CurrentCellBeginEdit;
        public event EventHandler<CurrentCellValidatingEventArgs> CurrentCellValidating;
        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        public void InvalidateCells(bool refreshValues) => InvalidateVisual();

        /// <summary>Moves the current cell to the index; this plain control has no scroll viewport.</summary>
        public void ScrollInView(RowColumnIndex index) => CurrentCell.MoveCurrentCell(index.RowIndex, index.ColumnIndex);
    }
}

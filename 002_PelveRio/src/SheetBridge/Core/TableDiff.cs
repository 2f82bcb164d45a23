using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>How one cell has changed between two snapshots.</summary>
    public enum DiffKind { Unchanged, Changed, Added, Removed }

    /// <summary>One cell's text diff — old value vs new value plus its <see cref="DiffKind"/>.</summary>
    public sealed class DiffCell
    {
        public string OldText { get; set; } = string.Empty;
        public string NewText { get; set; } = string.Empty;
        public DiffKind Kind { get; set; }
    }

    /// <summary>One row's diff — every column position paired up, plus a row <see cref="DiffKind"/>.</summary>
    public sealed class DiffRow
    {
        public int RowIndex { get; set; }
        public List<DiffCell> Cells { get; set; } = new List<DiffCell>();
        /// <summary>
        /// Unchanged / Changed when the row exists in both snapshots,
        /// or Added / Removed when it only exists in one of them.
        /// </summary>
        public DiffKind Kind { get; set; }
    }

    /// <summary>
    /// Cell-by-cell diff of a re-read source table against the previously snapshotted one.
    /// </summary>
    public sealed class TableDiffResult
    {
        public List<DiffRow> Rows { get; set; } = new List<DiffRow>();
        public int ChangedCells { get; set; }
        public int AddedRows { get; set; }
        public int RemovedRows { get; set; }

        /// <summary>True if the snapshot no longer matches the freshly-read source.</summary>
        public bool HasChanges => ChangedCells > 0 || AddedRows > 0 || RemovedRows > 0;

        /// <summary>Plain summary, e.g. "2 cells changed, 1 row added."</summary>
        public string Summary
        {
            get
            {
                // Only reached when all three counters are zero.
                if (!HasChanges) return "No changes — source matches the rendered view.";
                var parts = new List<string>();
                // Example: 2 changed cells and 1 added row give "2 cells changed, 1 row added.".
                if (ChangedCells > 0) parts.Add(ChangedCells + (ChangedCells == 1 ? " cell changed" : " cells changed"));
                if (AddedRows > 0) parts.Add(AddedRows + (AddedRows == 1 ? " row added" : " rows added"));
                if (RemovedRows > 0) parts.Add(RemovedRows + (RemovedRows == 1 ? " row removed" : " rows removed"));
                return string.Join(", ", parts) + ".";
            }
        }
    }

    public static class TableDiff
    {
        /// <summary>
        /// Diffs two <see cref="ContentSnapshotService.ContentGrid"/> — <paramref name="oldGrid"/>
        /// is the stored snapshot, <paramref name="newGrid"/> is the source re-read right
        /// now. Walks every row position, then every column position within that row, comparing
        /// text; a row that only exists in one snapshot is Added/Removed whole.
        /// </summary>
        public static TableDiffResult Compute(
            ContentSnapshotService.ContentGrid oldGrid,
            ContentSnapshotService.ContentGrid newGrid)
        {
            var result = new TableDiffResult();

            // A null grid or null Cells list counts as zero rows, so diffing against nothing
            // reports every row as Added or Removed.
            int oldRowCount = oldGrid?.Cells?.Count ?? 0;
            int newRowCount = newGrid?.Cells?.Count ?? 0;
            int maxRows = Math.Max(oldRowCount, newRowCount);

            for (int rowIndex = 0; rowIndex < maxRows; rowIndex++)
            {
                // Rows are paired by position only, so inserting one row near the top shows every
                // later row as Changed plus one Added row at the end.
                var oldRow = rowIndex < oldRowCount ? oldGrid.Cells[rowIndex] : null;
                var newRow = rowIndex < newRowCount ? newGrid.Cells[rowIndex] : null;

                var diffRow = new DiffRow { RowIndex = rowIndex };

                // A null row inside an otherwise present grid is handled like a missing row and
                // takes these branches too.
                if (oldRow == null && newRow != null)
                {
                    diffRow.Kind = DiffKind.Added;
                    result.AddedRows++;
                    // Whole added or removed rows count once in AddedRows or RemovedRows; their
                    // cells do not add to ChangedCells.
                    foreach (var cell in newRow)
                        diffRow.Cells.Add(new DiffCell { NewText = cell ?? "", Kind = DiffKind.Added });
                    result.Rows.Add(diffRow);
                    continue;
                }
                if (newRow == null && oldRow != null)
                {
                    diffRow.Kind = DiffKind.Removed;
                    result.RemovedRows++;
                    foreach (var cell in oldRow)
                        diffRow.Cells.Add(new DiffCell { OldText = cell ?? "", Kind = DiffKind.Removed });
                    result.Rows.Add(diffRow);
                    continue;
                }

                // Rows of unequal width are padded with empty strings, so a missing cell and an
                // empty cell compare as equal.
                int oldColCount = oldRow?.Count ?? 0;
                int newColCount = newRow?.Count ?? 0;
                int maxCols = Math.Max(oldColCount, newColCount);
                bool anyChange = false;

                for (int colIndex = 0; colIndex < maxCols; colIndex++)
                {
                    string oldText = colIndex < oldColCount ? oldRow[colIndex] ?? "" : "";
                    string newText = colIndex < newColCount ? newRow[colIndex] ?? "" : "";

                    var cell = new DiffCell { OldText = oldText, NewText = newText };
                    // Ordinal comparison: case or whitespace differences count as changes, e.g.
                    // "A1" against "a1".
                    if (!string.Equals(oldText, newText, StringComparison.Ordinal))
                    {
                        cell.Kind = DiffKind.Changed;
                        result.ChangedCells++;
                        anyChange = true;
                    }
                    diffRow.Cells.Add(cell);
                }

                // A row with no differing cell is Unchanged, and its cells keep the default Kind,
                // Unchanged.
                diffRow.Kind = anyChange ? DiffKind.Changed : DiffKind.Unchanged;
                result.Rows.Add(diffRow);
            }

            return result;
        }
    }
}

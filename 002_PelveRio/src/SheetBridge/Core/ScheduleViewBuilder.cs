using System;
using Autodesk.Revit.DB;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Builds a schedule view that shows a link's cells. A schedule's body lists elements, so the
    /// cells go into its header section: one header row and column per source row and column.
    /// Runs INSIDE the caller's transaction.
    /// </summary>
    public static class ScheduleViewBuilder
    {
        /// <summary>
        /// Fills <paramref name="reuse"/> again when given, else creates a new schedule named
        /// after the link. Null data leaves an empty grid. Returns null with an error on failure.
        /// </summary>
        public static ViewSchedule BuildSchedule(Document doc, BridgeLink link, PreviewData data, ViewSchedule reuse, out string error)
        {
            error = null;
            try
            {
                ViewSchedule schedule = reuse;
                if (schedule == null)
                {
                    schedule = ViewSchedule.CreateSchedule(doc, ElementId.InvalidElementId);
                    string desired = string.IsNullOrEmpty(link.ViewName)
                        ? "SheetBridge - " + System.IO.Path.GetFileNameWithoutExtension(link.SourcePath)
                        : link.ViewName;
                    schedule.Name = ViewBuilder.ResolveUniqueName(doc, desired, ViewType.Schedule);
                }

                TableSectionData header = schedule.GetTableData().GetSectionData(SectionType.Header);
                // Back to a single cell before the grid is laid out again.
                while (header.NumberOfRows > 1) header.RemoveRow(header.NumberOfRows - 1);
                while (header.NumberOfColumns > 1) header.RemoveColumn(header.NumberOfColumns - 1);
                header.SetCellText(0, 0, string.Empty);
                if (data == null || data.RowCount == 0 || data.ColumnCount == 0) return schedule;

                for (int c = 1; c < data.ColumnCount; c++) header.InsertColumn(c);
                for (int r = 1; r < data.RowCount; r++) header.InsertRow(r);
                for (int r = 0; r < data.RowCount; r++)
                    for (int c = 0; c < data.ColumnCount; c++)
                        header.SetCellText(r, c, c < data.Cells[r].Count ? data.Cells[r][c].Text ?? string.Empty : string.Empty);
                if (data.ColumnWidthsFt != null)
                    for (int c = 0; c < data.ColumnCount && c < data.ColumnWidthsFt.Count; c++)
                        header.SetColumnWidth(c, data.ColumnWidthsFt[c]);
                return schedule;
            }
            catch (Exception ex)
            {
                error = "Schedule build failed: " + ex.Message;
                return null;
            }
        }
    }
}

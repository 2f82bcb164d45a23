/*
 * Builds a two-sheet Excel workbook from parameter audit statistics with ClosedXML and saves it to
 * the given path. Export reads the input once and rejects an empty list. It then has
 * WriteSummarySheet write one row per parameter and WriteCategorySheet write one row per
 * parameter-and-category pair from that same list, and saves the workbook last. Header loops,
 * merges, row fills and filter ranges on each sheet take their width from the column-name arrays.
 * HealthTint maps a health label to the row fill used on the summary sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using PelveRio.Common.Theme;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core
{
    /// <summary>
    /// Writes the Parameter Audit rows to a polished .xlsx for hand-off and reporting.
    /// </summary>
    public static class AuditExcelExporter
    {
        /// <summary>
        /// Sets the summary sheet's column order and its width of 14 columns. The cell writes in
        /// WriteSummarySheet use fixed indexes that must match this order: index 9 is "Coverage %"
        /// and index 14 is "Top values".
        /// </summary>
        private static readonly string[] SummaryCols = new[]
        {
            "Parameter", "Scope", "Discipline", "Type", "Categories", "Total", "Filled", "Empty", "Coverage %",
            "Health", "Schedules", "Filters", "Typo variants", "Top values",
        };

        /// <summary>
        /// Column order of the per-category sheet; the cell writes in WriteCategorySheet use
        /// indexes 1 to 6 in this same order.
        /// </summary>
        private static readonly string[] CategoryCols = new[]
        {
            "Parameter", "Category", "Total", "Filled", "Empty", "Coverage %",
        };

        /// <summary>
        /// Write <paramref name="stats"/> to <paramref name="filePath"/> as a 2-sheet workbook:
        /// a per-parameter summary and a per-category breakdown sheet. Caller is responsible for
        /// picking the path + surfacing errors.
        /// </summary>
        public static void Export(IEnumerable<ParameterUsageStat> stats, string filePath,
                                  string? projectName, int totalUnfilteredCount)
        {
            if (stats == null) throw new ArgumentNullException(nameof(stats));
            // Reading the input into a list once means the count check and both sheets see the
            // same rows, and the sequence is only enumerated once.
            var list = stats.ToList();
            // An empty list throws before any workbook is created, so no file is written.
            if (list.Count == 0)
                throw new InvalidOperationException("No rows to export — clear the filters or run a scan first.");

            using var wb = new XLWorkbook();
            WriteSummarySheet(wb, list, projectName, totalUnfilteredCount);
            WriteCategorySheet(wb, list);
            wb.SaveAs(filePath);
        }

        private static void WriteSummarySheet(XLWorkbook wb, List<ParameterUsageStat> list,
                                              string? projectName, int totalUnfilteredCount)
        {
            var ws = wb.AddWorksheet("Audit Summary");
            VelmetixExcelStyle.ApplyDefaultFont(ws);

            // Title (merged A1:N1)
            ws.Cell(1, 1).Value = "VELMETIX Tools — DataBuild Audit";
            VelmetixExcelStyle.StyleTitleCell(ws.Cell(1, 1), titleFontSize: 14);
            // The merge spans every summary column, so the title stretches across the full table
            // width.
            ws.Range(1, 1, 1, SummaryCols.Length).Merge();

            // Meta line (project · timestamp · row count)
            ws.Cell(2, 1).Value =
                $"Project: {projectName ?? "(unsaved)"}  ·  Scan: {DateTime.Now:yyyy-MM-dd HH:mm}  ·  Rows: {list.Count}{(list.Count != totalUnfilteredCount ? $" (filtered from {totalUnfilteredCount})" : "")}";
            // The meta text above adds the filtered-from part only when the row count differs from
            // totalUnfilteredCount; 12 rows out of 40 reads "Rows: 12 (filtered from 40)".
            ws.Cell(2, 1).Style.Font.FontSize = 10;
            ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromHtml("#6B7280");
            ws.Range(2, 1, 2, SummaryCols.Length).Merge();

            // Headers at row 4
            for (int i = 0; i < SummaryCols.Length; i++)
                ws.Cell(4, i + 1).Value = SummaryCols[i];
            VelmetixExcelStyle.StyleHeaderRow(ws, headerRow: 4, firstCol: 1, lastCol: SummaryCols.Length);

            // Data starts under the header at row 4. When the loop ends, row points one past the
            // last data row, and the filter range and footer both rely on that.
            int row = 5;
            foreach (var s in list)
            {
                ws.Cell(row, 1).Value  = s.Name ?? "";
                ws.Cell(row, 2).Value  = s.ScopeLabel;
                ws.Cell(row, 3).Value  = s.Discipline ?? "";
                ws.Cell(row, 4).Value  = s.ParameterType ?? "";
                ws.Cell(row, 5).Value  = s.CategoryCount;
                ws.Cell(row, 6).Value  = s.TotalElements;
                ws.Cell(row, 7).Value  = s.FilledElements;
                ws.Cell(row, 8).Value  = s.EmptyElements;
                // A parameter with no elements shows a dash instead of a percentage. Other
                // coverage values are rounded to whole numbers, so 66.6 is written as 67.
                if (s.TotalElements == 0)
                    ws.Cell(row, 9).Value = "—";
                else
                    ws.Cell(row, 9).Value = (int)Math.Round(s.Coverage);
                ws.Cell(row, 10).Value = s.HealthLevel ?? "";
                // A null References object or a null name list counts as zero.
                ws.Cell(row, 11).Value = s.References?.ScheduleNames?.Count ?? 0;
                ws.Cell(row, 12).Value = s.References?.FilterNames?.Count ?? 0;
                // Adds up the variants across all clusters, so clusters with 3 and 2 variants give
                // 5. Null clusters or null variant lists add nothing.
                int typoCount = 0;
                if (s.TypoClusters != null)
                    foreach (var tc in s.TypoClusters) typoCount += tc.Variants?.Count ?? 0;
                ws.Cell(row, 13).Value = typoCount;
                // Readable form: top 3 non-empty values with counts so the spreadsheet
                // user can see the actual data shape.
                var top = (s.ValueDistribution ?? new List<ValueBucket>())
                          .Where(b => !b.IsEmptyBucket)
                          .OrderByDescending(b => b.Count)
                          .Take(3)
                          .Select(b => $"{b.Value} ({b.Count})");
                // Produces text such as "A (10) · B (4) · C (2)". Empty buckets are skipped, and
                // when no values remain the cell holds an empty string.
                ws.Cell(row, 14).Value = string.Join(" · ", top);

                // Health color tint on the whole row for at-a-glance scanning.
                var tint = HealthTint(s.HealthLevel);
                // A null or unrecognised health label leaves the row without a fill.
                if (tint != null)
                    for (int c = 1; c <= SummaryCols.Length; c++)
                        ws.Cell(row, c).Style.Fill.BackgroundColor = tint;

                row++;
            }

            // Columns are auto-sized first and then columns 1 and 14 get fixed widths; doing it
            // the other way round would overwrite the fixed widths.
            ws.Columns().AdjustToContents();
            ws.Column(1).Width = 36;  // Parameter
            ws.Column(14).Width = 50; // Top values
            // Freezing rows 1 to 4 keeps the title, meta line and headers visible while scrolling.
            ws.SheetView.FreezeRows(4);
            // The filter covers the header down to the last data row; because the list is
            // non-empty, there is at least one data row.
            ws.Range(4, 1, row - 1, SummaryCols.Length).SetAutoFilter();

            VelmetixExcelStyle.AppendBrandFooter(ws, row, firstCol: 1, lastCol: SummaryCols.Length);
        }

        private static void WriteCategorySheet(XLWorkbook wb, List<ParameterUsageStat> list)
        {
            var ws = wb.AddWorksheet("Per Category");
            VelmetixExcelStyle.ApplyDefaultFont(ws);

            for (int i = 0; i < CategoryCols.Length; i++)
                ws.Cell(1, i + 1).Value = CategoryCols[i];
            VelmetixExcelStyle.StyleHeaderRow(ws, headerRow: 1, firstCol: 1, lastCol: CategoryCols.Length);

            int row = 2;
            foreach (var s in list)
            {
                // A parameter whose ByCategory is null or empty adds no rows, so this sheet can
                // end up with only its header.
                foreach (var cu in s.ByCategory ?? new List<CategoryUsage>())
                {
                    ws.Cell(row, 1).Value = s.Name ?? "";
                    ws.Cell(row, 2).Value = cu.CategoryName ?? "";
                    ws.Cell(row, 3).Value = cu.Total;
                    ws.Cell(row, 4).Value = cu.Filled;
                    ws.Cell(row, 5).Value = cu.Empty;
                    if (cu.Total == 0)
                        ws.Cell(row, 6).Value = "—";
                    else
                        ws.Cell(row, 6).Value = (int)Math.Round(cu.Coverage);

                    // Stripe alternate rows for readability — subtle gray.
                    if (row % 2 == 0)
                        for (int c = 1; c <= CategoryCols.Length; c++)
                            ws.Cell(row, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");

                    // The row counter keeps running across parameters, so the even-row stripe
                    // alternates over the whole sheet rather than restarting for each parameter.
                    row++;
                }
            }

            ws.Columns().AdjustToContents();
            ws.Column(1).Width = 36;
            ws.SheetView.FreezeRows(1);
            // The auto-filter is only added when at least one data row was written; a header-only
            // sheet gets none.
            if (row > 2)
                ws.Range(1, 1, row - 1, CategoryCols.Length).SetAutoFilter();

            VelmetixExcelStyle.AppendBrandFooter(ws, row, firstCol: 1, lastCol: CategoryCols.Length);
        }

        /// <summary>
        /// Labels must match exactly, including case. Orphan and Unbound share the same fill, and
        /// any other label, or null, returns null, meaning no tint.
        /// </summary>
        private static XLColor? HealthTint(string? health) => health switch
        {
            "Orphan" or "Unbound" => XLColor.FromHtml("#FCE7E5"), // soft red
            "Underused"           => XLColor.FromHtml("#FFE8B8"), // soft amber
            "Inconsistent"        => XLColor.FromHtml("#FFF8E1"), // light yellow
            "Healthy"             => XLColor.FromHtml("#E6F4EA"), // soft green
            _                     => null,
        };
    }
}

/*
 * Writes a one-sheet Excel workbook summarising a formwork run with ClosedXML. Export lays out the
 * sheet from top to bottom with a running row index r. The order is title, metadata rows, a
 * per-category area table with a total, run counts and an optional skip note. Columns are then
 * widened and a shared footer is added before saving. WriteMetaRow and WriteSummaryRow each write
 * one label/value pair and return the next row, so every call site reassigns r.
 * FormworkExportPayload carries everything the sheet shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using PelveRio.Common.Theme;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// Plain data carrier filled by the caller. Export writes the CategoryTotalsSqM values
    /// unchanged under an "Area (m²)" header, without converting them.
    /// </summary>
    internal class FormworkExportPayload
    {
        public string ProjectName { get; set; }
        public string ScopeLabel { get; set; }
        public string RunBy { get; set; }
        /// <summary>
        /// Optional. When null, the timestamp row is left out.
        /// </summary>
        public DateTime? RunTimestamp { get; set; }
        public string DurationText { get; set; }
        public int ProcessedCount { get; set; }
        public int SkippedCount { get; set; }
        public int DirectShapeCount { get; set; }
        public int WroteCount { get; set; }
        public int FailedCount { get; set; }
        /// <summary>
        /// Free text. When it is not blank, it goes into a single merged, wrapped cell.
        /// </summary>
        public string SkipBreakdown { get; set; }

        /// <summary>
        /// May be null. In that case the category table has only its Total row, showing 0.
        /// </summary>
        public Dictionary<string, double> CategoryTotalsSqM { get; set; }
    }

    internal static class FormworkExcelExporter
    {
        private const string C_BRAND          = "#021E45";
        private const string C_ACCENT         = "#021E45";
        private const string C_TEXT_PRIMARY   = "#111827";
        private const string C_TEXT_SECOND    = "#374151";
        private const string C_TEXT_MUTED     = "#6B7280";
        private const string C_SURFACE_MUTE   = "#F7F8FA";
        private const string C_BORDER         = "#E5E7EB";
        private const string C_BORDER_STRONG  = "#D1D5DB";

        public static void Export(string filePath, FormworkExportPayload data)
        {
            // Only data is checked. filePath goes straight to SaveAs at the end.
            if (data == null) throw new ArgumentNullException(nameof(data));

            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Formwork");
                VelmetixExcelStyle.ApplyDefaultFont(ws);
                // Starting widths. They are applied again as minimums after the columns are
                // auto-fitted near the end.
                ws.Column(1).Width = 28;
                ws.Column(2).Width = 22;

                int r = 1;

                ws.Cell(r, 1).Value = "Formwork Results";
                ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Cell(r, 1).Style.Font.FontSize = 14;
                ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(C_BRAND);
                // Skips a row, so the metadata block starts on row 3.
                r += 2;

                r = WriteMetaRow(ws, r, "Project",   data.ProjectName);
                r = WriteMetaRow(ws, r, "Scope",     data.ScopeLabel);
                // Run timestamp, Run by and Duration appear only when present, and later rows move
                // up when they are absent. For example, with all three missing, Exported lands on
                // row 5, right after Project and Scope.
                if (data.RunTimestamp.HasValue)
                    r = WriteMetaRow(ws, r, "Run timestamp",
                        data.RunTimestamp.Value.ToString("yyyy-MM-dd HH:mm"));
                if (!string.IsNullOrWhiteSpace(data.RunBy))
                    r = WriteMetaRow(ws, r, "Run by",    data.RunBy);
                if (!string.IsNullOrWhiteSpace(data.DurationText))
                    r = WriteMetaRow(ws, r, "Duration",  data.DurationText);

                // Uses the local clock at export time, unlike Run timestamp, which comes from the
                // payload.
                r = WriteMetaRow(ws, r, "Exported", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                r++;

                ws.Cell(r, 1).Value = "By category";
                ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Cell(r, 1).Style.Font.FontSize = 12;
                ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(C_TEXT_MUTED);
                r++;

                ws.Cell(r, 1).Value = "Category";
                ws.Cell(r, 2).Value = "Area (m²)";
                var headerHits = ws.Range(r, 1, r, 2);
                headerHits.Style.Font.Bold = true;
                headerHits.Style.Font.FontColor = XLColor.FromHtml(C_TEXT_SECOND);
                headerHits.Style.Fill.BackgroundColor = XLColor.FromHtml(C_SURFACE_MUTE);
                headerHits.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                headerHits.Style.Border.BottomBorderColor = XLColor.FromHtml(C_BORDER);
                r++;

                double totalCategorySum = 0;
                if (data.CategoryTotalsSqM != null)
                {
                    // Largest area first. Example: {Walls: 120.5, Slabs: 300} writes Slabs 300.00,
                    // then Walls 120.50, and the Total row shows 420.50. The total is summed here
                    // from the same values, so it always matches the listed rows.
                    foreach (var kvp in data.CategoryTotalsSqM.OrderByDescending(k => k.Value))
                    {
                        ws.Cell(r, 1).Value = kvp.Key;
                        ws.Cell(r, 2).Value = kvp.Value;
                        ws.Cell(r, 2).Style.NumberFormat.Format = "#,##0.00";
                        totalCategorySum += kvp.Value;
                        r++;
                    }
                }
                ws.Cell(r, 1).Value = "Total";
                ws.Cell(r, 2).Value = totalCategorySum;
                ws.Cell(r, 2).Style.NumberFormat.Format = "#,##0.00";
                var totRow = ws.Range(r, 1, r, 2);
                totRow.Style.Font.Bold = true;
                totRow.Style.Font.FontColor = XLColor.FromHtml(C_BRAND);
                totRow.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                totRow.Style.Border.TopBorderColor = XLColor.FromHtml(C_BORDER_STRONG);
                // Leaves one blank row before the Run summary section.
                r += 2;

                ws.Cell(r, 1).Value = "Run summary";
                ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Cell(r, 1).Style.Font.FontSize = 12;
                ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(C_TEXT_MUTED);
                r++;

                r = WriteSummaryRow(ws, r, "Elements processed",  data.ProcessedCount);
                r = WriteSummaryRow(ws, r, "Elements skipped",    data.SkippedCount);
                r = WriteSummaryRow(ws, r, "DirectShapes created", data.DirectShapeCount);
                r = WriteSummaryRow(ws, r, "Parameters written",  data.WroteCount);
                // The failure row appears only when at least one parameter write failed. The other
                // four counts are written even when they are zero.
                if (data.FailedCount > 0)
                    r = WriteSummaryRow(ws, r, "Parameters failed",   data.FailedCount);

                if (!string.IsNullOrWhiteSpace(data.SkipBreakdown))
                {
                    // r already points at the next free row, so this adds one blank row before the
                    // heading.
                    r++;
                    ws.Cell(r, 1).Value = "Skip breakdown";
                    ws.Cell(r, 1).Style.Font.Bold = true;
                    ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(C_TEXT_MUTED);
                    r++;
                    ws.Cell(r, 1).Value = data.SkipBreakdown;
                    ws.Cell(r, 1).Style.Alignment.WrapText = true;
                    ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(C_TEXT_SECOND);
                    // Merged across both columns with a fixed height, so the wrapped text has the
                    // full width and room for more than one line.
                    ws.Range(r, 1, r, 2).Merge();
                    ws.Row(r).Height = 36;
                }

                // Auto-fitting can make a column narrower than its starting width, so the minimums
                // from the top are enforced again.
                ws.Columns().AdjustToContents();
                if (ws.Column(1).Width < 28) ws.Column(1).Width = 28;
                if (ws.Column(2).Width < 22) ws.Column(2).Width = 22;

                // The shared footer gets the current row r and the column span 1 to 2 used by the
                // content above.
                VelmetixExcelStyle.AppendBrandFooter(ws, r, 1, 2);

                // Saves inside the using block, so the workbook is disposed whether SaveAs returns
                // or throws.
                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// A null value is written as empty text. The label is muted and the value is bold.
        /// </summary>
        private static int WriteMetaRow(IXLWorksheet ws, int row, string label, string value)
        {
            ws.Cell(row, 1).Value = label;
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml(C_TEXT_MUTED);
            ws.Cell(row, 2).Value = value ?? "";
            ws.Cell(row, 2).Style.Font.FontColor = XLColor.FromHtml(C_TEXT_PRIMARY);
            ws.Cell(row, 2).Style.Font.Bold = true;
            return row + 1;
        }

        /// <summary>
        /// Integer counts get a thousands separator, so 12345 shows as 12,345.
        /// </summary>
        private static int WriteSummaryRow(IXLWorksheet ws, int row, string label, int value)
        {
            ws.Cell(row, 1).Value = label;
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml(C_TEXT_SECOND);
            ws.Cell(row, 2).Value = value;
            ws.Cell(row, 2).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 2).Style.Font.FontColor = XLColor.FromHtml(C_TEXT_PRIMARY);
            ws.Cell(row, 2).Style.Font.Bold = true;
            return row + 1;
        }
    }
}

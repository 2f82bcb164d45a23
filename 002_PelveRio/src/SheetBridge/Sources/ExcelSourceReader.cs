using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ClosedXML.Excel;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// Reads .xlsx files via ClosedXML. Materialises cell text + styling for
    /// the inline preview pane and for the OverlayWpfRenderer's content rows.
    ///
    /// Why ClosedXML and not the SyncfusionSpreadsheetControl directly:
    ///   * The control is the *display* canvas — not a file reader. Making
    ///     it open arbitrary linked files in the background would lock the
    ///     file and fight Sheet Setter, which already owns the open book.
    ///   * The file is opened read-only with FileShare.ReadWrite and is
    ///     never held after the using block. Meta-extraction (sheet list +
    ///     print areas) and preview materialisation (a capped grid of
    ///     display strings) are both one-shot reads.
    ///
    /// FORMATTING FIDELITY:
    ///   * Fill (background) and font colour are extracted per cell from
    ///     ClosedXML's XLColor types (Color, Theme, Indexed). Theme colours
    ///     are resolved through theme1.xml; tints clamp-applied. Default
    ///     fills (none/white/transparent) stay as null so Revit grid cells
    ///     keep their white default and only real colored cells override.
    ///   * Column widths and row heights are captured per row/column for
    ///     pixel-accurate replication of Excel layouts.
    /// </summary>
    public sealed class ExcelSourceReader : ISourceReader
    {
        // -------------------------------------------------------------
        // ISourceReader
        // -------------------------------------------------------------

        public SourceType SourceType { get { return SourceType.Excel; } }

        /// <summary>
        /// Only the .xlsx and .xlsm extensions are accepted, compared case-insensitively. A null,
        /// empty or extension-less path is rejected before any file access.
        /// </summary>
        public bool CanRead(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = System.IO.Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            return ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".xlsm", StringComparison.OrdinalIgnoreCase);
        }

        public SourceMeta ReadMeta(string path)
        {
            // Returns null rather than throwing when the extension is unsupported or the file is
            // absent, so callers must treat null as "nothing to show".
            if (!CanRead(path) || !File.Exists(path)) return null;
            try
            {
                // FileShare.ReadWrite lets the workbook be read while another process has it open
                // for writing. A plain read share would fail in that case.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var wb = new XLWorkbook(fs))
                {
                    SourceMeta m = new SourceMeta();
                    foreach (IXLWorksheet ws in wb.Worksheets)
                    {
                        // Every worksheet name is listed, even when reading its details fails
                        // below, so the sheet list stays complete.
                        m.Worksheets.Add(ws.Name);

                        WorksheetMeta wsm = new WorksheetMeta();
                        try
                        {
                            // RangeUsed returns null for an empty sheet. The counts then stay at
                            // their defaults and HasUsedRange stays false.
                            IXLRange used = ws.RangeUsed();
                            if (used != null)
                            {
                                wsm.HasUsedRange = true;
                                wsm.UsedRowCount    = used.RowCount();
                                wsm.UsedColumnCount = used.ColumnCount();
                            }
                        }
                        catch { /* some sheets fail RangeUsed on bogus ranges */ }

                        try
                        {
                            // Each link in the chain is null-checked, so a sheet with no page
                            // setup reports false instead of throwing.
                            wsm.HasPrintArea = ws.PageSetup != null
                                               && ws.PageSetup.PrintAreas != null
                                               && ws.PageSetup.PrintAreas.Any();
                        }
                        catch { wsm.HasPrintArea = false; }

                        // Named ranges scoped to this worksheet
                        try
                        {
                            // Names are collected in two passes: sheet-scoped names first, then
                            // workbook-scoped names whose ranges land on this sheet.
                            foreach (IXLDefinedName nr in ws.NamedRanges)
                            {
                                wsm.NamedRanges.Add(nr.Name);
                            }
                            // Workbook-scope names that touch ws also
                            foreach (IXLDefinedName wbRange in wb.NamedRanges)
                            {
                                // Matching on the sheet name is case-insensitive. The Contains
                                // check stops a name from being added twice when it appears in
                                // both scopes.
                                if (wbRange.Ranges.Any(r => string.Equals(
                                        r.Worksheet?.Name, ws.Name, StringComparison.OrdinalIgnoreCase))
                                    && !wsm.NamedRanges.Contains(wbRange.Name))
                                {
                                    wsm.NamedRanges.Add(wbRange.Name);
                                }
                            }
                        }
                        catch { }

                        // Uses the indexer rather than Add, so a repeated sheet name overwrites
                        // its entry instead of throwing.
                        m.WorksheetDetails[ws.Name] = wsm;
                    }
                    return m;
                }
            }
            catch
            {
                // Any failure opening or parsing the workbook collapses to null, the same result
                // as an unreadable path.
                return null;
            }
        }

        public PreviewData ReadPreview(string path, string worksheet,
            RegionType region, string regionName,
            int maxRows = 50, int maxCols = 20)
        {
            // maxRows and maxCols cap the materialised grid. Values below 1 are raised to 1 in
            // MaterialiseRange.
            if (!CanRead(path) || !File.Exists(path)) return null;

            // Extract theme palette (if present)
            ThemePalette themePalette = null;
            // The theme is read in its own pass over the zip package before ClosedXML opens the
            // file. A failure here only loses theme colours; the preview still falls back to the
            // default Office palette.
            try { themePalette = ReadThemePalette(path); }
            catch { themePalette = null; }

            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var wb = new XLWorkbook(fs))
                {
                    // An unknown sheet name falls back to the first sheet instead of failing.
                    IXLWorksheet ws = ResolveWorksheet(wb, worksheet);
                    if (ws == null) return null;

                    IXLRange range = ResolveRange(wb, ws, region, regionName);
                    // A null range means the chosen region has no cells, for example RangeUsed on
                    // an empty sheet.
                    if (range == null) return null;

                    // The palette may be null here; theme lookups then use DefaultThemePalette.
                    return MaterialiseRange(range, maxRows, maxCols, themePalette);
                }
            }
            catch
            {
                return null;
            }
        }

        // -------------------------------------------------------------
        // Resolution helpers
        // -------------------------------------------------------------

        private static IXLWorksheet ResolveWorksheet(XLWorkbook wb, string name)
        {
            // A null or empty name selects the first worksheet. The result is null only when the
            // workbook has no sheets.
            if (string.IsNullOrEmpty(name))
                return wb.Worksheets.FirstOrDefault();
            return wb.Worksheets.FirstOrDefault(w =>
                       string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
                   ?? wb.Worksheets.FirstOrDefault();
        }

        private static IXLRange ResolveRange(XLWorkbook wb, IXLWorksheet ws,
            RegionType region, string regionName)
        {
            switch (region)
            {
                // Only the first print area is used. With no print area the used range is taken
                // instead.
                case RegionType.PrintArea:
                {
                    IXLRange pa = ws.PageSetup?.PrintAreas?.FirstOrDefault();
                    if (pa != null) return pa;
                    return ws.RangeUsed();
                }
                case RegionType.NamedRange:
                {
                    // Sheet-scoped names are searched before workbook-scoped ones, so a
                    // sheet-local name hides a workbook name with the same spelling.
                    if (string.IsNullOrEmpty(regionName)) return ws.RangeUsed();
                    IXLDefinedName found = ws.NamedRanges.FirstOrDefault(n =>
                                              string.Equals(n.Name, regionName,
                                                  StringComparison.OrdinalIgnoreCase))
                                          ?? wb.NamedRanges.FirstOrDefault(n =>
                                              string.Equals(n.Name, regionName,
                                                  StringComparison.OrdinalIgnoreCase));
                    // A name that is not found, or has no ranges, falls back to the used range.
                    // Only the first range of a multi-area name is shown.
                    return found?.Ranges?.FirstOrDefault() ?? ws.RangeUsed();
                }
                // Any unhandled RegionType is treated as the used range.
                case RegionType.UsedRange:
                default:
                    return ws.RangeUsed();
            }
        }

        // -------------------------------------------------------------
        // Materialisation
        // -------------------------------------------------------------

        private static PreviewData MaterialiseRange(IXLRange range,
            int maxRows, int maxCols, ThemePalette palette)
        {
            // Full counts are kept alongside the capped counts so WasTruncated and the Full*
            // fields describe the whole region. Example: a 120×30 range with the default caps
            // yields a 50×20 preview flagged as truncated.
            int fullRows = range.RowCount();
            int fullCols = range.ColumnCount();
            int rows = Math.Min(fullRows, Math.Max(1, maxRows));
            int cols = Math.Min(fullCols, Math.Max(1, maxCols));

            PreviewData pd = new PreviewData
            {
                RowCount        = rows,
                ColumnCount     = cols,
                FullRowCount    = fullRows,
                FullColumnCount = fullCols,
                WasTruncated    = rows < fullRows || cols < fullCols,
                Cells           = new List<List<PreviewCell>>(rows),
                ColumnWidthsFt  = new List<double>(cols),
                RowHeightsFt    = new List<double>(rows)
            };

            // Range.FirstRow()/FirstColumn() return range-local objects whose
            // indexers are range-local (0-based within the range). We need
            // worksheet-absolute refs to look up the underlying worksheet
            // row/column attributes (height/width), so we resolve absolutes
            // up-front and work with those through the rest of the loop.
            int firstRowWs = range.FirstRow().RowNumber();
            // Absolute indices are needed because ws.Column, ws.Row and ws.Cell below all take
            // worksheet coordinates.
            int firstColWs = range.FirstColumn().ColumnNumber();
            IXLWorksheet ws = range.Worksheet;

            // ---- Capture column widths (in feet)
            // Widths are computed in millimetres first (~1.852 mm per
            // character) and converted to feet. A column width of 0 or one
            // that matches the worksheet default is normalised to the
            // standard Excel default width (8.43 chars ≈ 16.93 mm).
            for (int i = 0; i < cols; i++)
            {
                // Lookup failures are swallowed, and a null column is treated as default width.
                IXLColumn xlCol = null; try { xlCol = ws.Column(firstColWs + i); } catch { }
                // Width is in Excel character units at this point.
                double colEx = xlCol?.Width ?? 0;
                bool useDefault = xlCol == null
                                  || Math.Abs(colEx - ws.ColumnWidth) < 0.01
                                  || colEx <= 0;
                // Despite the variable name, this value is in millimetres until the conversion
                // below. Example: 10 chars × 1.852 = 18.52 mm.
                double widthFt = useDefault
                    ? 16.93
                    : colEx * 1.852;
                // Safety floor — ClosedXML can occasionally return tiny real widths
                if (widthFt < 6.0) widthFt = 6.0;
                // 0.0032808398950131233 is feet per millimetre. Example: 16.93 mm × 0.0032808 ≈
                // 0.0555 ft. The 6.0 floor above is therefore 6 mm.
                pd.ColumnWidthsFt.Add(widthFt * 0.0032808398950131233);
            }

            // ---- Capture row heights (in feet)
            for (int i = 0; i < rows; i++)
            {
                // Excel row heights are in points.
                IXLRow xlRow = null; try { xlRow = ws.Row(firstRowWs + i); } catch { }
                double rh = xlRow?.Height ?? 0;
                // An unset or zero row height falls back to the sheet default, and then to 15 pt
                // when that is also unset.
                if (rh <= 0) rh = ws.RowHeight > 0 ? ws.RowHeight : 15.0;
                // 0.0011574074074074073 is 1/864, the number of feet in one point (72 pt per inch
                // × 12 in per foot). Example: 15 pt × 1/864 ≈ 0.01736 ft.
                pd.RowHeightsFt.Add(rh * 0.0011574074074074073);
            }

            // ---- Capture cell values and formatting
            for (int r = 0; r < rows; r++)
            {
                List<PreviewCell> rowList = new List<PreviewCell>(cols);
                for (int c = 0; c < cols; c++)
                {
                    // Cells are read by absolute position, so blank cells inside the window still
                    // produce a PreviewCell. Every row therefore has exactly cols entries.
                    IXLCell xlCell = ws.Cell(firstRowWs + r, firstColWs + c);
                    rowList.Add(BuildPreviewCell(xlCell, palette));
                }
                pd.Cells.Add(rowList);
            }

            // Auto-fit runs on the captured widths and cell text before merges are applied, so
            // covered cells still hold their text at this point.
            PreviewDataAutoFit.ApplyAutoFitColumnWidths(pd);

            // ---- Merged ranges (ClosedXML)
            try
            {
                // All merges on the sheet are scanned, not only those inside the range. The
                // intersection below discards the ones outside the window.
                foreach (IXLRange mergedRange in ws.MergedRanges)
                {
                    int mFirstRow = mergedRange.FirstRow().RowNumber();
                    int mFirstCol = mergedRange.FirstColumn().ColumnNumber();
                    int mLastRow  = mergedRange.LastRow().RowNumber();
                    int mLastCol  = mergedRange.LastColumn().ColumnNumber();

                    // Intersect the merge with our captured window.
                    int gFirstRow = Math.Max(mFirstRow, firstRowWs);
                    int gFirstCol = Math.Max(mFirstCol, firstColWs);
                    // The window's last row and column are inclusive, hence the −1. Example: first
                    // row 5 with 50 rows gives a last row of 54.
                    int gLastRow  = Math.Min(mLastRow,  firstRowWs + rows - 1);
                    int gLastCol  = Math.Min(mLastCol,  firstColWs + cols - 1);
                    // An empty intersection means the merge lies entirely outside the captured
                    // window.
                    if (gFirstRow > gLastRow || gFirstCol > gLastCol) continue; // off-screen

                    int prevRow = gFirstRow - firstRowWs;
                    int prevCol = gFirstCol - firstColWs;
                    if (prevRow < 0 || prevRow >= rows) continue;
                    if (prevCol < 0 || prevCol >= cols) continue;

                    PreviewCell anchor = pd.Cells[prevRow][prevCol];
                    // Spans are clipped to the window. A merge running past the cap spans only the
                    // visible cells.
                    anchor.ColSpan = (gLastCol - gFirstCol) + 1;
                    anchor.RowSpan = (gLastRow - gFirstRow) + 1;

                    // When the merge's real top-left lies inside the window,
                    // rebuild the anchor cell from it and carry the spans over.
                    if (mFirstRow == gFirstRow && mFirstCol == gFirstCol)
                    {
                        try
                        {
                            IXLCell mergeAnchor = ws.Cell(mFirstRow, mFirstCol);
                            PreviewCell recomputed = BuildPreviewCell(mergeAnchor, palette);
                            recomputed.ColSpan = anchor.ColSpan;
                            recomputed.RowSpan = anchor.RowSpan;
                            // The rebuilt cell replaces the list entry. Any reference to the old
                            // anchor object no longer reflects the grid.
                            pd.Cells[prevRow][prevCol] = recomputed;
                        } catch { }
                    }

                    // Mark every covered (non-anchor) cell inside the merge footprint
                    for (int rr = prevRow; rr < prevRow + anchor.RowSpan; rr++)
                    {
                        // Loop bounds use the anchor's spans. These are read from the old anchor
                        // object, which still holds the values copied into its replacement.
                        for (int cc = prevCol; cc < prevCol + anchor.ColSpan; cc++)
                        {
                            if (rr == prevRow && cc == prevCol) continue;
                            if (rr >= rows || cc >= cols) continue;
                            PreviewCell covered = pd.Cells[rr][cc];
                            covered.IsCoveredByMerge = true;
                            // Covered cells lose their text and fill so only the anchor draws
                            // content across the merged area.
                            covered.Text = string.Empty;
                            covered.BackgroundHex = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Merge ranges are best-effort: a workbook with bad merge
                // metadata shouldn't fail the whole preview.
            }

            return pd;
        }

        private static PreviewCell BuildPreviewCell(IXLCell xlCell,
            ThemePalette palette)
        {
            PreviewCell cell = new PreviewCell();

            try
            {
                cell.Text = xlCell.GetFormattedString();
                if (cell.Text == null) cell.Text = string.Empty;
            }
            catch
            {
                // When formatted text fails, the raw value is used. If that also fails, the text
                // is empty, so Text is non-null whenever either path succeeds.
                try { cell.Text = xlCell.Value.ToString() ?? string.Empty; }
                catch { cell.Text = string.Empty; }
            }

            // Every style property is read in its own try block, so one failing attribute leaves
            // the others intact and keeps the PreviewCell defaults.
            try { cell.IsNumeric = xlCell.DataType == XLDataType.Number; }     catch { }
            try { cell.IsBold    = xlCell.Style?.Font?.Bold ?? false; }       catch { }
            try
            {
                double sz = xlCell.Style?.Font?.FontSize ?? 0;
                // Zero or negative font sizes are ignored, leaving the PreviewCell default.
                if (sz > 0) cell.FontSizePt = sz;
            }
            catch { }
            try
            {
                string fn = xlCell.Style?.Font?.FontName;
                if (!string.IsNullOrEmpty(fn)) cell.FontName = fn;
            }
            catch { }
            try
            {
                // Justify and Distributed fold into Left, and CenterContinuous folds into Center.
                // Values not listed, such as General and Fill, become General.
                XLAlignmentHorizontalValues h = xlCell.Style?.Alignment?.Horizontal
                                               ?? XLAlignmentHorizontalValues.Left;
                switch (h)
                {
                    case XLAlignmentHorizontalValues.Left:
                    case XLAlignmentHorizontalValues.Justify:
                    case XLAlignmentHorizontalValues.Distributed:
                        cell.HAlign = CellHAlign.Left;
                        break;
                    case XLAlignmentHorizontalValues.Center:
                    case XLAlignmentHorizontalValues.CenterContinuous:
                        cell.HAlign = CellHAlign.Center;
                        break;
                    case XLAlignmentHorizontalValues.Right:
                        cell.HAlign = CellHAlign.Right;
                        break;
                    default:
                        cell.HAlign = CellHAlign.General;
                        break;
                }
            }
            catch { }

            // ------------------------------------------------------------
            // FILL + FONT COLOURS — resolved through ClosedXML's XLColor.
            // Default fills (no-fill, white, fully transparent) return null
            // so Revit's white grid cell shows through; only real colours
            // surface as overrides.
            // ------------------------------------------------------------
            cell.BackgroundHex = TryReadFillColor(xlCell, palette);
            // Font colour goes through the same resolver, so white or transparent text also comes
            // back as null.
            cell.ForegroundHex = TryReadColor(() => xlCell.Style?.Font?.FontColor, palette);

            return cell;
        }

        /// <summary>
        /// Reads the cell's solid-fill colour. Excel stores a Fill on the cell
        /// style with a BackgroundColor (when present). Returns null for the
        /// boring cases (no fill, fully transparent, white) so the
        /// renderer can fall back to the surrounding block's default.
        /// </summary>
        private static string TryReadFillColor(IXLCell xlCell, ThemePalette palette)
        {
            try
            {
                IXLFill fill = xlCell.Style?.Fill;
                if (fill == null) return null;
                // No-fill cells return null before any colour lookup.
                if (fill.PatternType == XLFillPatternValues.None) return null;

                // Solid fills live in BackgroundColor; Pattern fills also
                // carry PatternColor which is the visible colour behind the
                // pattern. Walk both.
                string colour = TryReadColor(() => fill.BackgroundColor, palette);
                // BackgroundColor is tried first. PatternColor is used only when the first lookup
                // yields null, which includes when it resolves to white or transparent.
                if (!string.IsNullOrEmpty(colour)) return colour;

                return TryReadColor(() => fill.PatternColor, palette);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves an XLColor across its three storage discriminators:
        ///   colorType=Color     → use the literal RGB
        ///   colorType=Theme     → look up the theme palette and apply tint
        ///   colorType=Indexed   → look up the Excel-built-in indexed palette
        /// Fully transparent colours and plain white collapse to null so the
        /// renderer leaves Revit's default white-ish canvas in place.
        /// </summary>
        private static string TryReadColor(Func<XLColor> picker, ThemePalette palette)
        {
            try
            {
                XLColor xl = picker();
                // A null colour, or any ColorType other than the three handled here, yields null.
                if (xl == null) return null;

                Color resolved;
                switch (xl.ColorType)
                {
                    case XLColorType.Color:
                        resolved = xl.Color;
                        break;
                    case XLColorType.Theme:
                        resolved = ResolveThemeColor(xl, palette);
                        break;
                    case XLColorType.Indexed:
                        resolved = ResolveIndexedColor(xl.Indexed);
                        break;
                    default:
                        return null;
                }

                // Drop transparent and default-white. Excel writes white as
                // #FFFFFF for many df-styled cells; we don't want to override
                // Revit's already-white canvas with the same hex.
                if (resolved.A == 0) return null;
                // Pure white is dropped whatever its source type. A theme colour that tints to
                // 255,255,255 also returns null.
                if (resolved.R == 255 && resolved.G == 255 && resolved.B == 255) return null;

                // The output is an uppercase #RRGGBB string with no alpha. Example: 68,114,196
                // becomes "#4472C4".
                return "#" + resolved.R.ToString("X2")
                           + resolved.G.ToString("X2")
                           + resolved.B.ToString("X2");
            }
            catch { return null; }
        }

        // -------------------------------------------------------------
        // Theme palette
        // -------------------------------------------------------------
        private sealed class ThemePalette
        {
            /// <summary>
            /// Slot order follows Excel's ThemeColor indices. ReadThemePalette maps the XML order
            /// into this order.
            /// </summary>
            public readonly Color[] Colors; // 12 slots: lt1, dk1, lt2, dk2, accent1..6, hlink, folHlink
            public ThemePalette(Color[] colors) { Colors = colors; }
        }

        // Default Office theme (fallback when the theme xml is missing).
        private static readonly Color[] DefaultThemePalette = new Color[]
        {
            Color.FromArgb(255, 255, 255, 255), // bg1   white
            Color.FromArgb(255, 0,   0,   0),   // tx1   black
            Color.FromArgb(255, 231, 230, 230), // bg2
            Color.FromArgb(255, 68,  84,  106), // tx2
            Color.FromArgb(255, 68,  114, 196), // accent1    blue-ish (Office 2019 default)
            Color.FromArgb(255, 237, 125, 49),  // accent2    orange
            Color.FromArgb(255, 165, 165, 165), // accent3    grey
            Color.FromArgb(255, 255, 192, 0),   // accent4    yellow
            Color.FromArgb(255, 91,  155, 213), // accent5    light blue
            Color.FromArgb(255, 112, 173, 71),  // accent6    green
            Color.FromArgb(255, 5,   99,  193), // hlink      link blue
            Color.FromArgb(255, 149, 79,  114), // folHlink   visited
        };

        // Excel-indexed colour palette: 8 legacy entries followed by the
        // classic 56-colour set. Out-of-range indices (e.g. 64, "automatic")
        // resolve to Color.Empty in ResolveIndexedColor.
        private static readonly Color[] IndexedPalette = new Color[]
        {
            FromHex(0x000000), FromHex(0xFFFFFF), FromHex(0xFF0000), FromHex(0x00FF00), FromHex(0x0000FF),
            FromHex(0xFFFF00), FromHex(0xFF00FF), FromHex(0x00FFFF), FromHex(0x000000), FromHex(0xFFFFFF),
            FromHex(0xFF0000), FromHex(0x00FF00), FromHex(0x0000FF), FromHex(0xFFFF00), FromHex(0xFF00FF),
            FromHex(0x00FFFF), FromHex(0x800000), FromHex(0x008000), FromHex(0x000080), FromHex(0x808000),
            FromHex(0x800080), FromHex(0x008080), FromHex(0xC0C0C0), FromHex(0x808080), FromHex(0x9999FF),
            FromHex(0x993366), FromHex(0xFFFFCC), FromHex(0xCCFFFF), FromHex(0x660066), FromHex(0xFF8080),
            FromHex(0x0066CC), FromHex(0xCCCCFF), FromHex(0x000080), FromHex(0xFF00FF), FromHex(0xFFFF00),
            FromHex(0x00FFFF), FromHex(0x800080), FromHex(0x800000), FromHex(0x008080), FromHex(0x0000FF),
            FromHex(0x00CCFF), FromHex(0xCCFFFF), FromHex(0xCCFFCC), FromHex(0xFFFF99), FromHex(0x99CCFF),
            FromHex(0xFF99CC), FromHex(0xCC99FF), FromHex(0xFFCC99), FromHex(0x3366FF), FromHex(0x33CCCC),
            FromHex(0x99CC00), FromHex(0xFFCC00), FromHex(0xFF9900), FromHex(0xFF6600), FromHex(0x666699),
            FromHex(0x969696), FromHex(0x003366), FromHex(0x339966), FromHex(0x003300), FromHex(0x333300),
            FromHex(0x993300), FromHex(0x993366), FromHex(0x333399), FromHex(0x333333),
        };

        private static Color ResolveThemeColor(XLColor color, ThemePalette palette)
        {
            // The ThemeColor enum value is used directly as the slot index. Out-of-range values
            // give Color.Empty, whose alpha of 0 makes the caller return null.
            int idx = (int)color.ThemeColor;
            Color[] src = palette?.Colors ?? DefaultThemePalette;
            if (idx < 0 || idx >= src.Length) return Color.Empty;

            Color baseColor = src[idx];

            double tint = 0;
            try { tint = color.ThemeTint; } catch { tint = 0; }
            // An exact zero tint skips the blend. A tint that cannot be read is also treated as
            // zero.
            if (tint == 0) return baseColor;

            // Tint runs from −1 to 1: positive lightens toward white, negative darkens toward
            // black.
            return ApplyTint(baseColor, tint);
        }

        private static Color ApplyTint(Color c, double tint)
        {
            if (tint > 0)
            {
                // Example: a channel of 100 with tint 0.4 gives 100 + 155 × 0.4 = 162. The int
                // casts truncate fractions.
                int nr = (int)(c.R + (255 - c.R) * tint);
                int ng = (int)(c.G + (255 - c.G) * tint);
                int nb = (int)(c.B + (255 - c.B) * tint);
                return Color.FromArgb(c.A, Clamp(nr), Clamp(ng), Clamp(nb));
            }
            else
            {
                // Example: a channel of 100 with tint −0.25 gives 100 × 0.75 = 75.
                double mix = 1.0 + tint;
                int nr = (int)(c.R * mix);
                int ng = (int)(c.G * mix);
                int nb = (int)(c.B * mix);
                return Color.FromArgb(c.A, Clamp(nr), Clamp(ng), Clamp(nb));
            }
        }

        /// <summary>
        /// Clamp keeps results inside the byte range that Color.FromArgb requires; it would throw
        /// outside 0–255.
        /// </summary>
        private static int Clamp(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);

        private static Color ResolveIndexedColor(int idx)
        {
            // Indices outside the table give Color.Empty, which is then dropped as transparent.
            if (idx < 0 || idx >= IndexedPalette.Length) return Color.Empty;
            return IndexedPalette[idx];
        }

        // -------------------------------------------------------------
        // Theme XML extraction
        // -------------------------------------------------------------
        private static ThemePalette ReadThemePalette(string path)
        {
            try
            {
                // The file is opened a second time as a raw zip, because the theme colours here
                // are read from the package part directly.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var za = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // Only the first theme part is read. With no theme part the result is null and
                    // the default palette applies.
                    ZipArchiveEntry themeEntry = za.GetEntry("xl/theme/theme1.xml");
                    if (themeEntry == null) return null;

                    using (Stream st = themeEntry.Open())
                    {
                        XDocument doc = XDocument.Load(st);
                        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";

                        XElement clrScheme = doc.Descendants(a + "clrScheme").FirstOrDefault();
                        if (clrScheme == null) return null;

                        // Theme entries in drawingml order (the XML writes
                        // them as dk1, lt1, dk2, lt2, accent1..6, hlink, folHlink).
                        string[] names = { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2",
                                          "accent3", "accent4", "accent5", "accent6",
                                          "hlink", "folHlink" };
                        // Excel's theme indexing is non-intuitive: position 0 = lt1
                        // (bg1), 1 = dk1 (tx1), 2 = lt2, 3 = dk2, 4..9 accents,
                        // 10 = hlink, 11 = folHlink.
                        int[] which = { 1, 0, 3, 2, 4, 5, 6, 7, 8, 9, 10, 11 };

                        // The default palette is cloned, so any slot missing from the XML keeps
                        // its default and the shared array is never modified.
                        Color[] colors = (Color[])DefaultThemePalette.Clone();

                        foreach (XElement child in clrScheme.Elements())
                        {
                            string localName = child.Name.LocalName;
                            // Elements not in the names list are skipped.
                            int lookupIdx = Array.IndexOf(names, localName);
                            if (lookupIdx < 0) continue;

                            // which maps XML position to palette slot. Example: "dk1" at position
                            // 0 goes to slot 1, and "lt1" at position 1 goes to slot 0.
                            int slot = which[lookupIdx];

                            // srgbClr is preferred. A sysClr falls back to its lastClr attribute,
                            // the last concrete colour saved for that system colour.
                            XElement clrEl = child.Descendants(a + "srgbClr").FirstOrDefault();
                            XElement sysClr = child.Descendants(a + "sysClr").FirstOrDefault();

                            string hexStr = null;
                            if (clrEl != null)
                                hexStr = clrEl.Attribute("val")?.Value;
                            else if (sysClr != null)
                                hexStr = sysClr.Attribute("lastClr")?.Value;

                            // Only 6-digit hex values are parsed. Anything else, or a bad hex
                            // digit, leaves the slot at its default.
                            if (!string.IsNullOrEmpty(hexStr) && hexStr.Length == 6)
                            {
                                try
                                {
                                    byte r = Convert.ToByte(hexStr.Substring(0, 2), 16);
                                    byte g = Convert.ToByte(hexStr.Substring(2, 2), 16);
                                    byte b = Convert.ToByte(hexStr.Substring(4, 2), 16);
                                    colors[slot] = Color.FromArgb(255, r, g, b);
                                }
                                catch { }
                            }
                        }

                        return new ThemePalette(colors);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Packs a 0xRRGGBB integer into an opaque Color. Example: 0x3366FF gives R=0x33, G=0x66,
        /// B=0xFF.
        /// </summary>
        private static Color FromHex(int rgb)
        {
            return Color.FromArgb(255,
                (rgb >> 16) & 0xFF,
                (rgb >> 8)  & 0xFF,
                 rgb        & 0xFF);
        }
    }
}

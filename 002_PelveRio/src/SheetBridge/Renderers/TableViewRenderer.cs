using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.Renderers
{
    public sealed class TableViewRenderer : IViewRenderer
    {
        // Fallback geometry used only when a PreviewData is produced without WPF metrics.
        private const double DefaultColumnWidthFt = 0.06;
        private const double RowHeightFt = 0.018;

        // Point->mm conversion factor for Excel point sizes (1pt ≈ 0.272mm).
        private const double MmPerExcelPoint = 0.272;
        private const double FtPerPoint      = MmPerExcelPoint / 304.8; // ≈ 0.0008924 ft/pt
        private const double DefaultMirrorPt = 11.0; // Default fallback font size

        // Inset of the text anchor from the cell edges (text is about-middle,
        // left-aligned). Without it every note starts exactly on the grid
        // lines, which references cannot tell apart from the line itself.
        private const double LeftPadFt  = 0.00525; // ~1.6 mm from the left rule
        private const double WidthPadFt = 0.0036;  // ~1.1 mm of right inset
        private const double TopPadFt   = 0.0003;  // ~0.09 mm below the rule above

        /// <summary>
        /// Per-render accounting so a failed construction always leaves a
        /// trace in the log.
        /// </summary>
        private sealed class RenderStats
        {
            public int NotesCreated, NotesFailed;
            public int CurvesCreated, CurvesFailed;
            public int FillsCreated, FillsFailed;
            public int SkippedEmpty;
            /// <summary>ElementIds of everything drawn this pass.</summary>
            public readonly System.Collections.Generic.List<ElementId> Created = new System.Collections.Generic.List<ElementId>();
            public string FirstNoteFailure;
        }

        public void Render(Document doc, View view, BridgeLink link, PreviewData data)
        {
            // With no rows the method returns before purging, so the previous drawing stays in
            // place.
            if (doc == null || view == null || link == null || data == null || data.RowCount == 0) return;

            SheetBridgeLog.Write("Renderer", $"begin — view={view.Name} kind={view.ViewType} rows={data.RowCount} cols={data.ColumnCount}");

            if (!view.IsValidObject)
            {
                SheetBridgeLog.Write("Renderer", "ABORT — view.IsValidObject = false");
                return;
            }

            // Re-create fresh and purge first.
            PurgeView(doc, view, link);

            // Use a Valid default TextNoteType for robust creation
            ElementId defaultTextTypeId = ResolveTextNoteType(doc);
            if (!(doc.GetElement(defaultTextTypeId) is TextNoteType))
            {
                SheetBridgeLog.Write("Renderer", $"ABORT — default TextNoteType (id={defaultTextTypeId}) does not resolve in this document");
                return;
            }

            // Hybrid (Mode B) only: header row detection mirrors the source Table/List.
            int headerRowIndex = (link.RenderMode == RenderMode.Hybrid) ? DetectHeaderRow(data) : -1;

            // --- Effective geometry ------------------------------------------
            double[] widths     = ResolveColumnWidths(data);
            double[] rowHeights = ResolveRowHeights(data);
            double[] yOffsets   = BuildCumulativeOffsets(rowHeights);
            double[] xOffsets   = BuildCumulativeOffsets(widths);

            // Text types are keyed ordinally, while fill types are keyed case-insensitively. Both
            // caches live only for this render.
            var typeCache  = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            var fillCache  = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            var stats      = new RenderStats();

            // ---- Drawing order: fills FIRST, then TextNotes, then grid ----
            // Solid-fill pattern + <Invisible lines> keep shaded cells visible
            // and free of boundary rectangles.
            if (link.RenderMode != RenderMode.Native && !link.BlackAndWhite)
            {
                // When borders are drawn, the fills keep their default boundary. Otherwise their
                // edges get the invisible style, so shaded cells show no outline of their own.
                ElementId boundaryLineStyleId = link.DrawCellBorders
                    ? ElementId.InvalidElementId
                    : ResolveInvisibleLineStyleId(doc);
                DrawCellFills(doc, view, data, widths, rowHeights, yOffsets, xOffsets,
                              fillCache, boundaryLineStyleId, stats);
            }

            DrawCells(doc, view, link, data, defaultTextTypeId, typeCache,
                      headerRowIndex, widths, rowHeights, yOffsets, xOffsets, stats);

            // Native mode draws grid lines only in black-and-white, while every other mode draws
            // them only when cell borders are requested. In Native colour nothing outlines the
            // cells.
            if (link.RenderMode == RenderMode.Native ? link.BlackAndWhite : link.DrawCellBorders)
                DrawGrid(doc, view, data, widths, rowHeights, yOffsets, xOffsets, stats);

            // Only valid ids are recorded, and they become the targeted delete list for the next
            // render's purge.
            if (link != null)
                link.RenderedElementIds = stats.Created
                    .Where(id => id != null && id != ElementId.InvalidElementId)
                    .Select(PelveRio.Core.Utils.IdUtil.ToLong)
                    .ToList();

            SheetBridgeLog.Write("Renderer",
                $"end — notes={stats.NotesCreated} curves={stats.CurvesCreated} fills={stats.FillsCreated} " +
                $"failed={stats.NotesFailed}+{stats.CurvesFailed}+{stats.FillsFailed} skipped={stats.SkippedEmpty}");
        }

        private static double[] ResolveColumnWidths(PreviewData data)
        {
            var widths = new double[data.ColumnCount];
            // If the source list is shorter than the column count, every column falls back to the
            // default width, not just the missing ones. Non-positive widths also fall back.
            bool haveSource = data.ColumnWidthsFt != null && data.ColumnWidthsFt.Count >= data.ColumnCount;
            for (int c = 0; c < widths.Length; c++)
            {
                widths[c] = haveSource ? data.ColumnWidthsFt[c] : DefaultColumnWidthFt;
                if (widths[c] <= 0) widths[c] = DefaultColumnWidthFt;
            }
            return widths;
        }

        private static double[] ResolveRowHeights(PreviewData data)
        {
            var heights = new double[data.RowCount];
            // The same all-or-nothing fallback applies here: a short height list makes every row
            // use RowHeightFt.
            bool haveSource = data.RowHeightsFt != null && data.RowHeightsFt.Count >= data.RowCount;
            for (int r = 0; r < heights.Length; r++)
            {
                heights[r] = haveSource ? data.RowHeightsFt[r] : RowHeightFt;
                if (heights[r] <= 0) heights[r] = RowHeightFt;
            }
            return heights;
        }

        /// <summary>
        /// Cumulative offsets so offsets[i] = sum of sizes[0..i-1] — where row/column i
        /// starts along its axis.
        /// </summary>
        private static double[] BuildCumulativeOffsets(double[] sizes)
        {
            // The array is one longer than sizes, and its last entry is the total extent. For
            // example, sizes {0.06, 0.06} give {0, 0.06, 0.12}.
            var offsets = new double[sizes.Length + 1];
            for (int i = 0; i < sizes.Length; i++)
                offsets[i + 1] = offsets[i] + sizes[i];
            return offsets;
        }

        /// <summary>
        /// Resolves placeholders through the link's mapping.
        /// </summary>
        private static string ResolveText(string raw, Document doc, BridgeLink link)
        {
            // Null or empty text bypasses the resolver and comes back unchanged.
            if (string.IsNullOrEmpty(raw)) return raw;
            return PlaceholderResolver.Resolve(raw, doc, link);
        }

        private static void DrawCells(Document doc, View view, BridgeLink link, PreviewData data, ElementId defaultTextTypeId,
            Dictionary<string, ElementId> typeCache, int headerRowIndex, double[] widths, double[] rowHeights, double[] yOffsets, double[] xOffsets, RenderStats stats)
        {
            for (int r = 0; r < data.RowCount; r++)
            {
                var row = data.Cells[r];
                for (int c = 0; c < data.ColumnCount && c < row.Count; c++)
                {
                    var cell = row[c];
                    // Cells covered by a merge are drawn by their anchor cell through its span, so
                    // they are skipped here.
                    if (cell.IsCoveredByMerge) continue;

                    string text = ResolveText(cell.Text, doc, link);
                    // Text that is empty or whitespace after placeholder resolution draws nothing,
                    // but is counted as skipped.
                    if (string.IsNullOrWhiteSpace(text)) { stats.SkippedEmpty++; continue; }

                    int span = cell.ColSpan > 0 ? cell.ColSpan : 1;

                    // Native and black-and-white modes ignore source fonts, colours and alignment.
                    // They always use the default type, left aligned at 11 pt.
                    if (link.BlackAndWhite || link.RenderMode == RenderMode.Native)
                    {
                        // Native and B&W reuse the minimal note; the link is the difference.
                        DrawText(doc, view, defaultTextTypeId, r, c, text, widths, rowHeights, yOffsets, xOffsets, HorizontalTextAlignment.Left, false, span, DefaultMirrorPt, stats);
                        continue;
                    }

                    bool isHeaderRow = (r == headerRowIndex);
                    // Mirror keeps the source's bold; other modes also bold the header row.
                    bool bold;
                    // In Mirror mode the detected header row gets no extra bolding.
                    if (link.RenderMode == RenderMode.Mirror) bold = cell.IsBold;
                    else bold = cell.IsBold || isHeaderRow;

                    // Outside Mirror mode, alignment comes only from whether the cell is numeric.
                    var revitAlign = (link.RenderMode == RenderMode.Mirror)
                        ? MapAlign(cell)
                        : (cell.IsNumeric ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left);

                    ElementId textTypeId = defaultTextTypeId;
                    double drawPt;
                    if (link.RenderMode == RenderMode.Mirror)
                    {
                        // The text is the font: each distinct (family, pt, bold, colour)
                        // gets its own TextNoteType, cached per render.
                        double size = cell.FontSizePt ?? DefaultMirrorPt;
                        string family = string.IsNullOrEmpty(cell.FontName) ? "Calibri" : cell.FontName;
                        string color = string.IsNullOrEmpty(cell.ForegroundHex) ? "#000000" : cell.ForegroundHex;
                        textTypeId = ResolveTextNoteType(doc, defaultTextTypeId, family, size, bold, color, typeCache);
                        // The note's vertical placement uses the unrounded point size, while the
                        // type uses the rounded, clamped size.
                        drawPt = cell.FontSizePt ?? DefaultMirrorPt;
                    }
                    else
                    {
                        // Hybrid (Mode B): one renderer-owned TextNoteType (default
                        // size/family).
                        drawPt = DefaultMirrorPt;
                    }

                    DrawText(doc, view, textTypeId, r, c, text, widths, rowHeights, yOffsets, xOffsets, revitAlign, bold, span, drawPt, stats);
                }
            }
        }

        private static HorizontalTextAlignment MapAlign(PreviewCell cell)
        {
            switch (cell.HAlign)
            {
                case CellHAlign.Left: return HorizontalTextAlignment.Left;
                case CellHAlign.Center: return HorizontalTextAlignment.Center;
                case CellHAlign.Right: return HorizontalTextAlignment.Right;
            }
            // Cells with any other alignment fall back to right for numbers and left for
            // everything else.
            return cell.IsNumeric ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left;
        }

        // Convert size, family, bold, and colour into Revit TextNoteType Parameters.
        private static ElementId ResolveTextNoteType(Document doc, ElementId baseTypeId, string fontName, double sizePt, bool bold, string colorHex, Dictionary<string, ElementId> cache)
        {
            // Revit TextNoteType sizes are stored in feet; duplicates are matched by name and reused.
            double sizeMm = sizePt * MmPerExcelPoint;

            // Sizes are rounded to tenths of a millimetre and clamped to 0.5–50 mm. For example,
            // 11 pt gives 2.992 mm, which becomes 30 tenths and is named "3.0mm". Sizes that round
            // to the same tenth share one type.
            int sizeTenthsMm = (int)Math.Round(sizeMm * 10.0);
            if (sizeTenthsMm < 5) sizeTenthsMm = 5;
            if (sizeTenthsMm > 500) sizeTenthsMm = 500; // 50 mm cap

            string family = string.IsNullOrEmpty(fontName) ? "Calibri" : fontName;

            // A colour that does not parse is treated as black, both in the key and in the applied
            // colour.
            if (!TryParseHex(colorHex, out byte R, out byte G, out byte B)) R = G = B = 0;
            string colorTag = $"{R:X2}{G:X2}{B:X2}";

            // The colour is part of the key, so a colour change gets its own type.
            string key = family + "|" + sizeTenthsMm + "|" + (bold ? "B" : "") + "|" + colorTag;
            if (cache.TryGetValue(key, out var cached) && cached != null && cached != ElementId.InvalidElementId) return cached;

            // Black types carry no colour suffix in their name, so the plain name always means
            // black text.
            string colorSuffix = (colorTag == "000000") ? string.Empty : " #" + colorTag;
            string typeName = $"VELMETIX SB {family} {(sizeTenthsMm / 10.0):0.0}mm" + (bold ? " Bold" : "") + colorSuffix;
            TextNoteType existing = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Re-style the shared type on every reuse so types written by an
                // earlier scheme pick up the opaque background and colour.
                try { Parameter bg = existing.get_Parameter(BuiltInParameter.TEXT_BACKGROUND); if (bg != null && bg.AsInteger() != 1) bg.Set(1); } catch { }
                // Each parameter write is wrapped on its own, so one that fails does not stop the
                // others from being applied.
                try
                {
                    int fgInt = PackBgrColor(R, G, B);
                    Parameter colParam = existing.get_Parameter(BuiltInParameter.LINE_COLOR);
                    if (colParam != null && colParam.AsInteger() != fgInt) colParam.Set(fgInt);
                }
                catch { }
                try
                {
                    double sizeFt = sizeTenthsMm / 10.0 / 304.8;
                    Parameter sz = existing.get_Parameter(BuiltInParameter.TEXT_SIZE);
                    // The size is rewritten only when it differs by more than 0.001 ft (about 0.3
                    // mm), which avoids needless parameter writes on every reuse.
                    if (sz != null && Math.Abs(sz.AsDouble() - sizeFt) > 0.001) sz.Set(sizeFt);
                }
                catch { }
                cache[key] = existing.Id;
                return existing.Id;
            }

            try
            {
                if (!(doc.GetElement(baseTypeId) is TextNoteType baseType))
                    return baseTypeId; // base type does not resolve — never hand the model an invalid id
                // If the duplicate fails, the base type id is returned and the cell is drawn in
                // the default style.
                if (!(baseType.Duplicate(typeName) is TextNoteType dup))
                    return baseTypeId; // defensive: duplicate may return non-TextNoteType
                double sizeFt = (sizeTenthsMm / 10.0) / 304.8;

                try { dup.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(sizeFt); } catch { }
                try { dup.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(family); } catch { }
                try { dup.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(bold ? 1 : 0); } catch { }
                // Opaque background and width factor 1.0.
                try { dup.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1); } catch { } // Opaque
                try { dup.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(1.0); } catch { }

                try
                {
                    int fgInt = PackBgrColor(R, G, B);
                    Parameter colParam = dup.get_Parameter(BuiltInParameter.LINE_COLOR);
                    colParam?.Set(fgInt);
                }
                catch { }

                cache[key] = dup.Id;
                return dup.Id;
            }
            catch
            {
                // If any step throws, the base type is cached under this key, so later cells with
                // the same style reuse it without retrying the duplicate.
                cache[key] = baseTypeId;
                return baseTypeId;
            }
        }

        private static int PackBgrColor(byte r, byte g, byte b)
        {
            // Revit's integer colour puts red in the low byte and blue in the high byte. For
            // example, #FF0000 packs to 255 and #0000FF packs to 16711680.
            return (r) | (g << 8) | (b << 16);
        }

        private static bool TryParseHex(string hex, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (string.IsNullOrEmpty(hex)) return false;
            string s = hex.StartsWith("#") ? hex.Substring(1) : hex;
            if (s.Length != 6) return false;

            try
            {
                r = Convert.ToByte(s.Substring(0, 2), 16);
                g = Convert.ToByte(s.Substring(2, 2), 16);
                b = Convert.ToByte(s.Substring(4, 2), 16);
                return true;
            }
            catch { return false; }
        }

        private static void DrawText(Document doc, View view, ElementId textTypeId, int row, int col, string text,
            double[] widths, double[] rowHeights, double[] yOffsets, double[] xOffsets, HorizontalTextAlignment align, bool bold, int colSpan, double sizePt, RenderStats stats)
        {
            try
            {
                // The span is clamped so that a ColSpan running past the last column ends at the
                // table's right edge.
                int endCol = Math.Min(col + Math.Max(1, colSpan), xOffsets.Length - 1);
                double cellLeftX  = xOffsets[col];
                double cellRightX = xOffsets[endCol];
                double spanWidthFt = cellRightX - cellLeftX;

                // Revit text is anchored at the top of its line; offset by half the
                // text height so the text sits at the cell's visual middle.
                double rowH = rowHeights[row];
                // Rows grow downward, so row tops sit at negative Y and row 0 starts at y = 0.
                double rowTopY = -yOffsets[row];
                double textH = sizePt * MmPerExcelPoint / 304.8;
                // The note's anchor is offset above the row's vertical middle by half the text height.
                // For example, at 11 pt the text is 11 × 0.272 = 2.992 mm ≈ 0.00982 ft. In a 0.018
                // ft row starting at y = 0, that gives 0 − 0.009 + 0.00491 ≈ −0.00409 ft.
                double baselineY = rowTopY - rowH * 0.5 + textH * 0.5;

                XYZ pos;
                if (align == HorizontalTextAlignment.Right)
                    pos = new XYZ(cellRightX - LeftPadFt, baselineY, 0);
                else if (align == HorizontalTextAlignment.Center)
                    pos = new XYZ(cellLeftX + spanWidthFt * 0.5, baselineY, 0);
                else
                    pos = new XYZ(cellLeftX + LeftPadFt, baselineY, 0);

                TextNoteOptions opts = new TextNoteOptions(textTypeId) { HorizontalAlignment = align };
                // The note width never drops below 0.02 ft, so narrow cells still get a usable
                // note width.
                double width = Math.Max(0.02, spanWidthFt - 2 * WidthPadFt);

                TextNote note = TextNote.Create(doc, view.Id, pos, width, text, opts);
                // This count goes up whenever Create returns without throwing. Only non-null notes
                // are recorded for the next purge.
                stats.NotesCreated++;
                if (note != null) stats.Created.Add(note.Id);
                // Width factor and opaque background are TYPE statics.
                if (note != null && bold)
                {
                    try
                    {
                        var formatted = note.GetFormattedText();
                        formatted.SetBoldStatus(true);
                        note.SetFormattedText(formatted);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                stats.NotesFailed++;
                // Only the first failure is logged in detail. Later ones are just counted in
                // NotesFailed.
                if (stats.FirstNoteFailure == null)
                {
                    stats.FirstNoteFailure = ex.Message;
                    bool viewOk = view != null && view.IsValidObject;
                    Element t = textTypeId != null ? doc.GetElement(textTypeId) : null;
                    string typeKind = t == null ? "null" : t.GetType().Name + (t is TextNoteType ? " (TextNoteType)" : " (NOT TextNoteType)");
                    // Only the width of the starting column is logged, even for spanned cells.
                    SheetBridgeLog.Write("Renderer.DrawText", $"first failure at r={row} c={col} text='{Truncate(text, 40)}' " +
                        $"width={widths[col]:0.000} viewAlive={viewOk} viewId={view?.Id} typeId={textTypeId} typeKind={typeKind} — {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        private static void DrawGrid(Document doc, View view, PreviewData data, double[] widths, double[] rowHeights, double[] yOffsets, double[] xOffsets, RenderStats stats)
        {
            int rows = data.RowCount, cols = data.ColumnCount;
            // The grid spans the full resolved width and height, with one line for each row and
            // column boundary, including the outer edges.
            double totalW = xOffsets[cols];
            double totalH = yOffsets[rows];

            // Horizontal grid lines from gridRowIndex 0 to RowCount
            for (int gRow = 0; gRow <= rows; gRow++)
            {
                try
                {
                    double y = -yOffsets[gRow];
                    Line line = Line.CreateBound(new XYZ(0, y, 0), new XYZ(totalW, y, 0));
                    DetailCurve dc = doc.Create.NewDetailCurve(view, line);
                    // Curves are counted after creation, and only non-null ones are recorded for
                    // the next purge.
                    if (dc != null) stats.Created.Add(dc.Id);
                    stats.CurvesCreated++;
                }
                catch { stats.CurvesFailed++; }
            }

            // Vertical grid lines from gridColIndex 0 to ColumnCount
            for (int gCol = 0; gCol <= cols; gCol++)
            {
                try
                {
                    double x = xOffsets[gCol];
                    Line line = Line.CreateBound(new XYZ(x, -totalH, 0), new XYZ(x, 0, 0));
                    DetailCurve dc = doc.Create.NewDetailCurve(view, line);
                    if (dc != null) stats.Created.Add(dc.Id);
                    stats.CurvesCreated++;
                }
                catch { stats.CurvesFailed++; }
            }
        }

        /// <summary>
        /// <c>&lt;Invisible lines&gt;</c> — the one linestyle that is guaranteed
        /// to exist in every Revit project and that can never draw. FilledRegion
        /// boundaries default to hairline; set-and-forget additions must never
        /// put a rectangle around every shaded cell. Resolved by name (growing
        /// Revit releases add more reserved styles whose ids cannot be assumed).
        /// </summary>
        private static ElementId ResolveInvisibleLineStyleId(Document doc)
        {
            try
            {
                GraphicsStyle style = new FilteredElementCollector(doc)
                    .OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
                    .FirstOrDefault(g =>
                        string.Equals(g.Name, "<Invisible lines>", StringComparison.Ordinal) ||
                        g.Name.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) >= 0);
                return style != null ? style.Id : ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        // Draw background fills (shading) per cell using FilledRegion
        private static void DrawCellFills(Document doc, View view, PreviewData data, double[] widths, double[] rowHeights, double[] yOffsets, double[] xOffsets,
            Dictionary<string, ElementId> fillCache, ElementId boundaryLineStyleId, RenderStats stats)
        {
            // Filled Region strategy:
            // 1. Take the first Filled Region Type in the model as template.
            // 2. Duplicate it for each hex color and set foreground pattern proxy.
            // 3. Create the FilledRegion.
            
            ElementId solidFillId = ResolveSolidFillPatternId(doc);
            // Without a solid fill pattern or any FilledRegionType template, no shading is drawn
            // at all.
            if (solidFillId == null || solidFillId == ElementId.InvalidElementId) return;

            FilledRegionType template = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
            if (template == null) return;

            for (int r = 0; r < data.RowCount; r++)
            {
                var row = data.Cells[r];
                for (int c = 0; c < data.ColumnCount && c < row.Count; c++)
                {
                    var cell = row[c];
                    if (cell.IsCoveredByMerge || string.IsNullOrEmpty(cell.BackgroundHex)) continue;

                    ElementId fillTypeId = ResolveFilledRegionType(doc, template, solidFillId, cell.BackgroundHex, fillCache);
                    if (fillTypeId == null || fillTypeId == ElementId.InvalidElementId) continue;

                    int spanCols = cell.ColSpan > 0 ? cell.ColSpan : 1;
                    int spanRows = cell.RowSpan > 0 ? cell.RowSpan : 1;
                    
                    int startCol = c, endCol = Math.Min(c + spanCols, xOffsets.Length - 1);
                    int startRow = r, endRow = r + spanRows; // rows descend visually

                    try
                    {
                        double leftX   = xOffsets[startCol];
                        double rightX  = xOffsets[endCol];
                        double topY    = -yOffsets[startRow];          // visual top
                        // The row span is clamped so that a RowSpan running past the last row ends
                        // at the table's bottom.
                        double bottomY = -yOffsets[Math.Min(endRow, yOffsets.Length - 1)]; // visual bottom

                        // Define a rectangular CurveLoop in Y-negative space
                        XYZ p0 = new XYZ(leftX, topY, 0);
                        XYZ p1 = new XYZ(rightX, topY, 0);
                        XYZ p2 = new XYZ(rightX, bottomY, 0);
                        XYZ p3 = new XYZ(leftX, bottomY, 0);

                        CurveLoop loop = new CurveLoop();
                        loop.Append(Line.CreateBound(p0, p1));
                        loop.Append(Line.CreateBound(p1, p2));
                        loop.Append(Line.CreateBound(p2, p3));
                        loop.Append(Line.CreateBound(p3, p0));

                        FilledRegion fr = FilledRegion.Create(doc, fillTypeId, view.Id, new List<CurveLoop> { loop });
                        // Only region boundaries get the invisible style. When borders are on, the
                        // id passed in is invalid and boundaries keep the type default.
                        if (fr != null && boundaryLineStyleId != ElementId.InvalidElementId)
                        {
                            // Boundary lines take the given (invisible) line style.
                            try { fr.SetLineStyleId(boundaryLineStyleId); } catch { }
                        }
                        // Fills are counted whenever Create returns without throwing, and only
                        // non-null regions are recorded for the next purge.
                        if (fr != null) stats.Created.Add(fr.Id);
                        stats.FillsCreated++;
                    }
                    catch { stats.FillsFailed++; }
                }
            }
        }

        private static ElementId ResolveSolidFillPatternId(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern() is FillPattern p && p.IsSolidFill)?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        private static ElementId ResolveFilledRegionType(Document doc, FilledRegionType template, ElementId solidFillId,
            string hex, Dictionary<string,ElementId> cache)
        {
            // The fill cache ignores case, matching the upper-cased type name, so "#ffcc00" and
            // "#FFCC00" share one type.
            if (cache.TryGetValue(hex, out var fillTypeId) && fillTypeId != ElementId.InvalidElementId) return fillTypeId;

            string typeName = "VELMETIX SB Fill " + hex.ToUpperInvariant();
            FilledRegionType existing = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                .FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                cache[hex] = existing.Id;
                return existing.Id;
            }

            // Revit fills a solid-pattern region with its FOREGROUND colour, so
            // the fill colour comes from the cell's BackgroundHex.
            try
            {
                FilledRegionType dup = template.Duplicate(typeName) as FilledRegionType;
                if (dup == null) return ElementId.InvalidElementId;
                // If the hex does not parse, the duplicate keeps the template's pattern and
                // colour, and it is still cached and used under that name.
                if (TryParseHex(hex, out byte r, out byte g, out byte b))
                {
                    dup.ForegroundPatternColor = new Color(r, g, b);
                    // Solid pattern: the shaded cell prints as one flat color.
                    dup.ForegroundPatternId = solidFillId;
                }
                cache[hex] = dup.Id;
                return dup.Id;
            }
            catch { return ElementId.InvalidElementId; }
        }

        private static void PurgeView(Document doc, View view, BridgeLink link)
        {
            try
            {
                // Targeted delete first: the elements recorded by the last render.
                var recorded = link?.RenderedElementIds;
                // When a record of the last render exists, only those ids are deleted and the
                // view-wide sweep is skipped. Ids that no longer resolve are dropped, and the
                // record is cleared before the new render fills it again.
                if (recorded != null && recorded.Count > 0)
                {
                    var live = new System.Collections.Generic.List<ElementId>(recorded.Count);
                    foreach (long n in recorded)
                    {
                        ElementId id = PelveRio.Core.Utils.IdUtil.FromLong(n);
                        if (id != null && id != ElementId.InvalidElementId && doc.GetElement(id) != null) live.Add(id);
                    }
                    // If the delete throws, the exception is logged and rendering continues on top
                    // of whatever is left.
                    if (live.Count > 0) doc.Delete(live);
                    recorded.Clear();
                    return;
                }
                // No record: collector sweep.
                var noteIds = new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).ToElementIds();
                var curveIds = new FilteredElementCollector(doc, view.Id).OfClass(typeof(CurveElement)).ToElementIds();
                var fillIds = new FilteredElementCollector(doc, view.Id).OfClass(typeof(FilledRegion)).ToElementIds();
                var ids = new List<ElementId>(noteIds.Count + curveIds.Count + fillIds.Count);
                foreach (var id in noteIds) ids.Add(id);
                foreach (var id in curveIds) ids.Add(id);
                foreach (var id in fillIds) ids.Add(id);
                if (ids.Count > 0) doc.Delete(ids);
            }
            catch (Exception ex) { SheetBridgeLog.Exception("Renderer.PurgeView", ex); }
        }

        /// <summary>
        /// Returns the document's default TextNoteType, falling back to the first
        /// TextNoteType in the document.
        /// </summary>
        private static ElementId ResolveTextNoteType(Document doc)
        {
            try
            {
                // A default type id that is missing or invalid falls through to the first
                // TextNoteType in the document. If there is none, the result is InvalidElementId,
                // which makes Render abort.
                ElementId def = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                if (def != null && def != ElementId.InvalidElementId) return def;
            }
            catch { }
            return new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType)).FirstElementId() ?? ElementId.InvalidElementId;
        }

        private static int DetectHeaderRow(PreviewData data)
        {
            int scan = Math.Min(3, data.RowCount);
            for (int r = 0; r < scan; r++)
            {
                var row = data.Cells[r];
                int total = row.Count;
                // Empty rows are skipped so they cannot match through a 0 ≥ 0 comparison.
                if (total == 0) continue;
                int boldCount = 0, shadedCount = 0;
                foreach (var cell in row)
                {
                    if (cell.IsBold) boldCount++;
                    if (!string.IsNullOrEmpty(cell.BackgroundHex)) shadedCount++;
                }
                // A row counts as the header when at least half its cells are bold or at least
                // half are shaded. For example, 3 bold out of 5 passes because 6 ≥ 5. Only the
                // first three rows are checked, and the first match wins.
                if (boldCount * 2 >= total || shadedCount * 2 >= total) return r;
            }
            return -1;
        }
    }
}

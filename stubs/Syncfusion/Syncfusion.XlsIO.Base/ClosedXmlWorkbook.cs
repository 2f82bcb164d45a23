// Stand-in for Syncfusion.XlsIO's workbook engine: workbook work is handed to ClosedXML, so saved files are real .xlsx.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    internal sealed class XlApplication : IApplication, IWorkbooks
    {
        /// <summary>
        /// DefaultVersion is only stored and never read here. In XlsIO it sets the file format in
        /// which new workbooks are created and saved.
        /// </summary>
        public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Excel2016;
        public IWorkbooks Workbooks => this;

        public IWorkbook Create(int sheetCount)
        {
            var wb = new XLWorkbook();
            for (int i = 1; i <= Math.Max(1, sheetCount); i++) wb.AddWorksheet("Sheet" + i);
            return new XlWorkbook(wb);
        }

        // The stream is read to the end at once (as XlsIO does), so the caller may close it before saving.
        public IWorkbook Open(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            return new XlWorkbook(new XLWorkbook(copy));
        }
    }

    internal sealed class XlWorkbook : IWorkbook, IWorksheets
    {
        internal readonly XLWorkbook Book;
        private readonly List<XlWorksheet> _sheets;

        public XlWorkbook(XLWorkbook book)
        {
            Book = book;
            _sheets = book.Worksheets.Select(w => new XlWorksheet(this, w)).ToList();
        }

        public IWorksheets Worksheets => this;
        public int Count => _sheets.Count;
        public IWorksheet this[int index] => _sheets[index];
        public IEnumerator<IWorksheet> GetEnumerator() => _sheets.Cast<IWorksheet>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IEnumerable<IName> Names => Book.DefinedNames.Select(n => (IName)new XlName(this, n));
        public void SaveAs(string fileName) => Book.SaveAs(fileName);
        public IFont CreateFont() => new XlFont();

        internal XlWorksheet Wrap(IXLWorksheet ws) => _sheets.First(s => s.Sheet == ws);
    }

    internal sealed class XlName : IName
    {
        private readonly XlWorkbook _book;
        private readonly IXLDefinedName _name;
        public XlName(XlWorkbook book, IXLDefinedName name) { _book = book; _name = name; }
        public string Name => _name.Name;
        public IRange RefersToRange
        {
            get
            {
                var r = _name.Ranges.FirstOrDefault();
                return r == null ? null : new XlRange(_book.Wrap(r.Worksheet), r);
            }
        }
    }

    internal sealed class XlWorksheet : IWorksheet, IPageSetup, IAutoFilters
    {
        private readonly XlWorkbook _book;
        internal readonly IXLWorksheet Sheet;
        private IRange _filterRange;

        public XlWorksheet(XlWorkbook book, IXLWorksheet sheet) { _book = book; Sheet = sheet; }

        public string Name { get => Sheet.Name; set => Sheet.Name = value; }
        public void Protect(string password) => Sheet.Protect(password);
        /// <summary>
        /// Only cell A1 is wrapped, but the XlRange indexers address the sheet directly, so
        /// Range[row, column] and Range[row, column, lastRow, lastColumn] reach any cell as they do
        /// in XlsIO. The other members of this object read and write A1 alone.
        /// </summary>
        public IRange Range => new XlRange(this, Sheet.Range(1, 1, 1, 1));
        public IRange this[string address] => new XlRange(this, Sheet.Range(address));
        public IRange UsedRange
        {
            get
            {
                var used = Sheet.RangeUsed();
                return used == null ? null : new XlRange(this, used);
            }
        }
        public IEnumerable<IName> Names => Sheet.DefinedNames.Select(n => (IName)new XlName(_book, n));
        public IWorkbook Workbook => _book;
        public IPageSetup PageSetup => this;
        public IAutoFilters AutoFilters => this;

        public string PrintArea
        {
            get => Sheet.PageSetup.PrintAreas.FirstOrDefault()?.RangeAddress.ToStringRelative();
            set { Sheet.PageSetup.PrintAreas.Clear(); if (!string.IsNullOrEmpty(value)) Sheet.PageSetup.PrintAreas.Add(value); }
        }

        public IRange FilterRange
        {
            get => _filterRange;
            set { _filterRange = value; ((XlRange)value).Cells.SetAutoFilter(); }
        }

        public void Calculate() => Sheet.RecalculateAllFormulas();
        /// <summary>
        /// This is empty here. In XlsIO the call switches on the sheet's calculation engine, which
        /// calculated results depend on; here Calculate recalculates through ClosedXML without it.
        /// </summary>
        public void EnableSheetCalculations() { }
        public void SetColumnWidth(int column, double width) => Sheet.Column(column).Width = width;
        public void SetRowHeight(int row, double height) => Sheet.Row(row).Height = height;
        public void HideColumn(int column) => Sheet.Column(column).Hide();

        /// <summary>Plain raster: one box per cell, sized from the column widths and row heights, with the displayed text.</summary>
        public System.Drawing.Image ConvertToImage(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            var widths = Enumerable.Range(firstColumn, lastColumn - firstColumn + 1).Select(c => (int)(Sheet.Column(c).Width * 7 + 5)).ToList();
            var heights = Enumerable.Range(firstRow, lastRow - firstRow + 1).Select(r => (int)(Sheet.Row(r).Height * 96 / 72)).ToList();
            var bmp = new System.Drawing.Bitmap(Math.Max(1, widths.Sum()), Math.Max(1, heights.Sum()));
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 8f))
            {
                g.Clear(System.Drawing.Color.White);
                int y = 0;
                for (int r = 0; r < heights.Count; r++)
                {
                    int x = 0;
                    for (int c = 0; c < widths.Count; c++)
                    {
                        var box = new System.Drawing.Rectangle(x, y, widths[c], heights[r]);
                        g.DrawRectangle(System.Drawing.Pens.LightGray, box);
                        g.DrawString(Sheet.Cell(firstRow + r, firstColumn + c).GetFormattedString(), font, System.Drawing.Brushes.Black, box);
                        x += widths[c];
                    }
                    y += heights[r];
                }
            }
            return bmp;
        }

        public void ConvertToImage(int firstRow, int firstColumn, int lastRow, int lastColumn, ImageType imageType, Stream output)
        {
            if (imageType == ImageType.Metafile) throw new NotSupportedException("Metafile output is not available in this stand-in.");
            using (var img = ConvertToImage(firstRow, firstColumn, lastRow, lastColumn))
                img.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    internal sealed class XlRange : IRange, IStyle, IStyleFont, IRichTextString
    {
        private readonly XlWorksheet _ws;
        internal readonly IXLRange Cells;
        private IXLCell First => Cells.FirstCell();

        public XlRange(XlWorksheet ws, IXLRange cells) { _ws = ws; Cells = cells; }

        public IRange this[int row, int column] => new XlRange(_ws, _ws.Sheet.Range(row, column, row, column));
        public IRange this[int row, int column, int lastRow, int lastColumn] => new XlRange(_ws, _ws.Sheet.Range(row, column, lastRow, lastColumn));

        public string Text
        {
            get => First.Value.IsText ? First.Value.GetText() : First.GetFormattedString();
            set { foreach (var c in Cells.Cells()) c.SetValue(value ?? ""); }
        }

        /// <summary>Setting parses the text: "=..." becomes a formula, a number a number, a date a date, else text.</summary>
        public string Value
        {
            get => HasFormula ? Formula : First.Value.ToString(CultureInfo.CurrentCulture);
            set
            {
                foreach (var c in Cells.Cells())
                {
                    if (string.IsNullOrEmpty(value)) c.Clear(XLClearOptions.Contents);
                    else if (value.StartsWith("=")) c.FormulaA1 = value.Substring(1);
                    else if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var d)) c.SetValue(d);
                    else if (bool.TryParse(value, out var b)) c.SetValue(b);
                    else if (System.DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dt)) c.SetValue(dt);
                    else c.SetValue(value);
                }
            }
        }

        public string DisplayText => First.GetFormattedString();

        public double Number
        {
            get => First.Value.IsNumber ? First.Value.GetNumber() : double.NaN;
            set { foreach (var c in Cells.Cells()) c.SetValue(value); }
        }

        public System.DateTime DateTime
        {
            get => First.Value.IsDateTime ? First.Value.GetDateTime() : System.DateTime.MinValue;
            set { foreach (var c in Cells.Cells()) c.SetValue(value); }
        }

        public string Formula
        {
            get => First.HasFormula ? "=" + First.FormulaA1 : null;
            set { foreach (var c in Cells.Cells()) c.FormulaA1 = (value ?? "").TrimStart('='); }
        }

        public string FormulaR1C1
        {
            get => First.HasFormula ? "=" + First.FormulaR1C1 : null;
            set { foreach (var c in Cells.Cells()) c.FormulaR1C1 = (value ?? "").TrimStart('='); }
        }

        public string NumberFormat { get => Cells.Style.NumberFormat.Format; set => Cells.Style.NumberFormat.Format = value; }
        public bool HasFormula => First.HasFormula;
        public bool HasNumber => !HasFormula && First.Value.IsNumber;
        public bool HasString => !HasFormula && First.Value.IsText;
        public bool HasDateTime => !HasFormula && First.Value.IsDateTime;
        public int Row => Cells.RangeAddress.FirstAddress.RowNumber;
        public int Column => Cells.RangeAddress.FirstAddress.ColumnNumber;
        public int LastRow => Cells.RangeAddress.LastAddress.RowNumber;
        public int LastColumn => Cells.RangeAddress.LastAddress.ColumnNumber;
        public IWorksheet Worksheet => _ws;
        public IRichTextString RichText => this;
        public IStyle CellStyle => this;

        /// <summary>Freezes the rows above and the columns left of this cell.</summary>
        public void FreezePanes() => _ws.Sheet.SheetView.Freeze(Row - 1, Column - 1);

        public void SetFont(int startIndex, int endIndex, IFont font)
        {
            var part = First.GetRichText().Substring(startIndex, endIndex - startIndex + 1);
            var f = (XlFont)font;
            part.SetBold(f.Bold).SetItalic(f.Italic).SetFontSize(f.Size)
                .SetFontColor(XLColor.FromArgb(f.RGBColor.A, f.RGBColor.R, f.RGBColor.G, f.RGBColor.B));
        }

        System.Drawing.Color IStyle.Color
        {
            get { var c = Cells.Style.Fill.BackgroundColor.Color; return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B); }
            set => Cells.Style.Fill.BackgroundColor = XLColor.FromArgb(value.A, value.R, value.G, value.B);
        }
        public IStyleFont Font => this;
        public ExcelHAlign HorizontalAlignment
        {
            // The setter indexes HAligns by enum value, so HAlignCenter (2) maps to Center. An
            // alignment missing from HAligns, such as Justify, reads back as -1 cast to
            // ExcelHAlign, whereas XlsIO reports the alignment the cell actually has.
            get => (ExcelHAlign)Array.IndexOf(HAligns, Cells.Style.Alignment.Horizontal);
            set => Cells.Style.Alignment.Horizontal = HAligns[(int)value];
        }
        public ExcelVAlign VerticalAlignment
        {
            get => (ExcelVAlign)Array.IndexOf(VAligns, Cells.Style.Alignment.Vertical);
            set => Cells.Style.Alignment.Vertical = VAligns[(int)value];
        }
        public bool WrapText { get => Cells.Style.Alignment.WrapText; set => Cells.Style.Alignment.WrapText = value; }
        public bool Locked { get => Cells.Style.Protection.Locked; set => Cells.Style.Protection.Locked = value; }
        public bool Bold { get => Cells.Style.Font.Bold; set => Cells.Style.Font.Bold = value; }
        public bool Italic { get => Cells.Style.Font.Italic; set => Cells.Style.Font.Italic = value; }
        ExcelKnownColors IStyleFont.Color
        {
            // Colours map back by their position in KnownColors, and only those three do. Any
            // other font colour reads as -1 cast to ExcelKnownColors, whereas XlsIO reports a
            // colour from its own palette.
            get => (ExcelKnownColors)Array.IndexOf(KnownColors, Cells.Style.Font.FontColor);
            set => Cells.Style.Font.FontColor = KnownColors[(int)value];
        }

        private static readonly XLAlignmentHorizontalValues[] HAligns =
            { XLAlignmentHorizontalValues.General, XLAlignmentHorizontalValues.Left, XLAlignmentHorizontalValues.Center, XLAlignmentHorizontalValues.Right };
        private static readonly XLAlignmentVerticalValues[] VAligns =
            { XLAlignmentVerticalValues.Top, XLAlignmentVerticalValues.Center, XLAlignmentVerticalValues.Bottom };
        private static readonly XLColor[] KnownColors = { XLColor.Black, XLColor.White, XLColor.FromArgb(153, 51, 0) };
    }

    internal sealed class XlFont : IFont
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public double Size { get; set; } = 11;
        public System.Drawing.Color RGBColor { get; set; } = System.Drawing.Color.Black;
    }
}

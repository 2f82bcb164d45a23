// Stand-in for Syncfusion.XlsIO (workbook object model): the interfaces and enums this add-in calls.
using System.Collections.Generic;
using System.IO;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion { Excel2016 = 4 }
    public enum ExcelHAlign { HAlignLeft = 1, HAlignCenter }
    public enum ExcelVAlign { VAlignCenter = 1 }
    public enum ExcelKnownColors { Black, White, Brown }
    public enum ImageType { Bitmap, Metafile }

    public interface IApplication
    {
        ExcelVersion DefaultVersion { get; set; }
        IWorkbooks Workbooks { get; }
    }

    public interface IWorkbooks
    {
        IWorkbook Create(int sheetCount);
        IWorkbook Open(Stream stream);
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        IEnumerable<IName> Names { get; }
        void SaveAs(string fileName);
        IFont CreateFont();
    }

    public interface IWorksheets : IEnumerable<IWorksheet>
    {
        int Count { get; }
        IWorksheet this[int index] { get; }
    }

    public interface ITabSheet
    {
        string Name { get; set; }
        void Protect(string password);
    }

    public interface IWorksheet : ITabSheet
    {
        IRange Range { get; }
        IRange this[string address] { get; }
        IRange UsedRange { get; }
        IEnumerable<IName> Names { get; }
        IWorkbook Workbook { get; }
        IPageSetup PageSetup { get; }
        IAutoFilters AutoFilters { get; }
        void Calculate();
        void EnableSheetCalculations();
        void SetColumnWidth(int column, double width);
        void SetRowHeight(int row, double height);
        void HideColumn(int column);
        System.Drawing.Image ConvertToImage(int firstRow, int firstColumn, int lastRow, int lastColumn);
        void ConvertToImage(int firstRow, int firstColumn, int lastRow, int lastColumn, ImageType imageType, Stream output);
    }

    public interface IPageSetup { string PrintArea { get; set; } }
    public interface IAutoFilters { IRange FilterRange { get; set; } }

    public interface IRange
    {
        IRange this[int row, int column] { get; }
        IRange this[int row, int column, int lastRow, int lastColumn] { get; }
        string Text { get; set; }
        string Value { get; set; }
        string DisplayText { get; }
        double Number { get; set; }
        System.DateTime DateTime { get; set; }
        string Formula { get; set; }
        string FormulaR1C1 { get; set; }
        string NumberFormat { get; set; }
        bool HasFormula { get; }
        bool HasNumber { get; }
        bool HasString { get; }
        bool HasDateTime { get; }
        int Row { get; }
        int Column { get; }
        int LastRow { get; }
        int LastColumn { get; }
        IWorksheet Worksheet { get; }
        IRichTextString RichText { get; }
        IStyle CellStyle { get; }
        void FreezePanes();
    }

    public interface IStyle
    {
        System.Drawing.Color Color { get; set; }
        IStyleFont Font { get; }
        ExcelHAlign HorizontalAlignment { get; set; }
        ExcelVAlign VerticalAlignment { get; set; }
        bool WrapText { get; set; }
        bool Locked { get; set; }
    }

    public interface IStyleFont
    {
        bool Bold { get; set; }
        bool Italic { get; set; }
        ExcelKnownColors Color { get; set; }
    }

    public interface IFont
    {
        bool Bold { get; set; }
        bool Italic { get; set; }
        double Size { get; set; }
        System.Drawing.Color RGBColor { get; set; }
    }

    public interface IRichTextString { void SetFont(int startIndex, int endIndex, IFont font); }

    public interface IName
    {
        string Name { get; }
        IRange RefersToRange { get; }
    }

    /// <summary>Entry object: owns the application through which workbooks are created and opened.</summary>
    public class ExcelEngine : System.IDisposable
    {
        public IApplication Excel { get; } = new XlApplication();
        /// <summary>
        /// This is empty, so nothing is released and the engine's workbooks stay usable after
        /// disposal. XlsIO's engine releases its application and workbooks on Dispose.
        /// </summary>
        public void Dispose() { }
    }
}

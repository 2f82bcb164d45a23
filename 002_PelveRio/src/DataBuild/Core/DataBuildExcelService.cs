/*
 * Converts parameter lists to and from ClosedXML workbooks. Each export method sorts its input by
 * group and then by name, writes a header row, writes one row per entry using Yes/No and
 * Instance/Type text, stripes even rows, freezes the header, adds a footer and saves the file.
 * Each import method finds its sheet by name, ignoring case, and reads rows from 2 to the last
 * used row. It skips rows with no name, creates a GUID where the cell does not parse, and fills in
 * defaults. Problems are collected in an ExcelImportResult instead of being thrown. The column
 * numbers each import reads match the header order its export writes, so the two layouts must
 * change together.
 */
using System.IO;
using ClosedXML.Excel;
using PelveRio.Common.Theme;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core;

public static class DataBuildExcelService
{
    /// <summary>
    /// The header order sets column numbers 1 to 11. ImportParameters reads those numbers directly,
    /// for example Categories from column 7 and Description from column 10, so reordering this
    /// array also requires changing the import.
    /// </summary>
    private static readonly string[] Columns =
    {
        "GUID", "Parameter Name", "Discipline", "Type of Parameter", "Group Under",
        "Instance/Type", "Categories", "User Modifiable", "Visibility", "Description",
        "Hide When No Value"
    };

    /// <summary>
    /// Throws InvalidOperationException on a null or empty list before any workbook is created, so
    /// no file is written. Otherwise it saves three sheets: Parameter List, Instructions and
    /// Options.
    /// </summary>
    public static void ExportParameters(IList<ParameterEntry> parameters, string filePath)
    {
        if (parameters == null || !parameters.Any())
            throw new InvalidOperationException("No parameters to export.");

        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("Parameter List");
        VelmetixExcelStyle.ApplyDefaultFont(ws);

        for (int i = 0; i < Columns.Length; i++) ws.Cell(1, i + 1).Value = Columns[i];
        VelmetixExcelStyle.StyleHeaderRow(ws, colCount: Columns.Length);

        int r = 2;
        foreach (var p in parameters.OrderBy(x => x.GroupUnder, StringComparer.OrdinalIgnoreCase)
                                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A null Guid leaves the cell blank, and on import a blank cell gets a new GUID.
            ws.Cell(r, 1).Value = p.Guid?.ToString() ?? string.Empty;
            ws.Cell(r, 2).Value = p.Name;
            ws.Cell(r, 3).Value = p.Discipline;
            ws.Cell(r, 4).Value = p.ParameterType;
            ws.Cell(r, 5).Value = p.GroupUnder;
            // These text forms are what ImportParameters parses back. Any text other than "Type"
            // reads as Instance. For User Modifiable and Visibility, any text other than "No"
            // reads as true. For Hide When No Value, only "Yes" reads as true.
            ws.Cell(r, 6).Value = p.IsInstance ? "Instance" : "Type";
            ws.Cell(r, 7).Value = p.CategoriesDisplay;
            ws.Cell(r, 8).Value = p.UserModifiable ? "Yes" : "No";
            ws.Cell(r, 9).Value = p.Visible ? "Yes" : "No";
            ws.Cell(r, 10).Value = p.Description;
            ws.Cell(r, 11).Value = p.HideWhenNoValue ? "Yes" : "No";

            // Only the GUID cell of an existing parameter is greyed. Striping below starts at
            // column 2, so it does not overwrite this fill. Even rows 2, 4, 6 and so on get the
            // stripe.
            if (p.IsExisting)
            {
                ws.Cell(r, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F5F8");
                ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml("#999999");
            }

            // Zebra striping
            if (r % 2 == 0)
                for (int c = 2; c <= Columns.Length; c++)
                    ws.Cell(r, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
            r++;
        }

        ws.Columns().AdjustToContents();
        // These widths are set after AdjustToContents, so they replace the automatic widths of the
        // long Categories and Description columns.
        ws.Column(7).Width = 40;
        ws.Column(10).Width = 30;
        ws.SheetView.FreezeRows(1);
        // After the loop, r is the first row past the data. For example, 3 parameters fill rows 2
        // to 4 and the footer starts at row 5.
        VelmetixExcelStyle.AppendBrandFooter(ws, r, 1, Columns.Length);

        // --- Instructions sheet ---
        var instr = workbook.AddWorksheet("Instructions");
        VelmetixExcelStyle.ApplyDefaultFont(instr);
        instr.Cell(1, 1).Value = "DataBuild — Parameter Export Instructions";
        VelmetixExcelStyle.StyleTitleCell(instr.Cell(1, 1), 13);
        // This matches the import, where a blank or unparseable GUID cell is replaced by
        // Guid.NewGuid().
        instr.Cell(3, 1).Value = "To create new parameters: Add a row, leave GUID blank, DataBuild generates it on import.";
        instr.Cell(4, 1).Value = "Instance/Type -> Instance | Type";
        instr.Cell(5, 1).Value = "User Modifiable / Visibility / Hide When No Value -> Yes | No";
        instr.Columns().AdjustToContents();
        VelmetixExcelStyle.AppendBrandFooter(instr, 6, 1, 1);

        // --- Options sheet ---
        var options = workbook.AddWorksheet("Options");
        VelmetixExcelStyle.ApplyDefaultFont(options);
        // Lists reference values in three columns starting at row 2. ImportParameters does not
        // compare cell text against these lists and accepts any text.
        options.Cell(1, 1).Value = "Discipline";
        options.Cell(1, 2).Value = "Type of Parameter";
        options.Cell(1, 3).Value = "Group Under";

        string[] disciplines = { "Common", "Electrical", "Energy", "HVAC", "Infrastructure", "Piping", "Structural" };
        string[] paramTypes = { "Text", "Integer", "Number", "Length", "Area", "Volume", "Angle",
                                "Yes/No", "URL", "Multiline Text", "Material", "Image", "Currency" };
        string[] groups = { "General", "Identity Data", "Dimensions", "Constraints", "Construction",
                            "Data", "Electrical", "Energy Analysis", "IFC Parameters",
                            "Materials and Finishes", "Mechanical", "Phasing", "Plumbing",
                            "Structural", "Text", "Visibility" };

        for (int i = 0; i < disciplines.Length; i++) options.Cell(i + 2, 1).Value = disciplines[i];
        for (int i = 0; i < paramTypes.Length; i++) options.Cell(i + 2, 2).Value = paramTypes[i];
        for (int i = 0; i < groups.Length; i++) options.Cell(i + 2, 3).Value = groups[i];

        // Styles the three Options headers cell by cell, with bold text, a font colour and a fill.
        for (int hc = 1; hc <= 3; hc++)
        {
            options.Cell(1, hc).Style.Font.Bold = true;
            options.Cell(1, hc).Style.Font.FontColor = XLColor.FromHtml("#021E45");
            options.Cell(1, hc).Style.Fill.BackgroundColor = XLColor.FromHtml("#E6EBF3");
        }
        options.Columns().AdjustToContents();

        // Saves to filePath. The using declaration disposes the workbook when the method returns.
        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// Writes a single sheet with nine columns in the order ImportSharedParams reads them. Null or
    /// empty input throws before a workbook is created.
    /// </summary>
    public static void ExportSharedParams(IList<SharedParamEntry> parameters, string filePath)
    {
        if (parameters == null || !parameters.Any())
            throw new InvalidOperationException("No shared parameters to export.");

        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("Shared Parameters");
        VelmetixExcelStyle.ApplyDefaultFont(ws);

        string[] cols = { "GUID", "Name", "Data Type", "Data Category", "Group", "Visible", "User Modifiable", "Hide When No Value", "Description" };
        for (int i = 0; i < cols.Length; i++) ws.Cell(1, i + 1).Value = cols[i];
        VelmetixExcelStyle.StyleHeaderRow(ws, colCount: cols.Length);

        int row = 2;
        foreach (var p in parameters.OrderBy(x => x.Group, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The GUID is written in lower case.
            ws.Cell(row, 1).Value = p.Guid.ToString().ToLowerInvariant();
            ws.Cell(row, 2).Value = p.Name;
            ws.Cell(row, 3).Value = p.DataType;
            ws.Cell(row, 4).Value = p.DataCategory;
            ws.Cell(row, 5).Value = p.Group;
            ws.Cell(row, 6).Value = p.Visible ? "Yes" : "No";
            ws.Cell(row, 7).Value = p.UserModifiable ? "Yes" : "No";
            ws.Cell(row, 8).Value = p.HideWhenNoValue ? "Yes" : "No";
            ws.Cell(row, 9).Value = p.Description;

            // Zebra striping
            if (row % 2 == 0)
                for (int c = 1; c <= cols.Length; c++)
                    ws.Cell(row, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
            row++;
        }

        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(1);
        // The footer starts at the row after the last entry.
        VelmetixExcelStyle.AppendBrandFooter(ws, row, 1, cols.Length);
        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// A missing file or a missing sheet is reported in Errors, and the result is returned with no
    /// parameters. Opening the workbook is outside the row try block, so an exception from the
    /// XLWorkbook constructor reaches the caller.
    /// </summary>
    public static ExcelImportResult ImportParameters(string filePath)
    {
        var result = new ExcelImportResult();

        if (!File.Exists(filePath))
        {
            result.Errors.Add($"File not found: {filePath}");
            return result;
        }

        using var workbook = new XLWorkbook(filePath);
        IXLWorksheet? ws = null;
        foreach (var s in workbook.Worksheets)
            if (s.Name.Equals("Parameter List", StringComparison.OrdinalIgnoreCase)) { ws = s; break; }

        if (ws == null)
        {
            result.Errors.Add("Sheet 'Parameter List' not found.");
            return result;
        }

        // An empty sheet has no used row, so this becomes 1. A sheet with only a header row gives
        // the same result, and the method returns an empty result with no errors.
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
        if (lastRow < 2) return result;

        for (int r = 2; r <= lastRow; r++)
        {
            try
            {
                var name = ws.Cell(r, 2).GetString().Trim();
                // Rows with a blank name are skipped without an error, so empty rows between data
                // rows do no harm.
                if (string.IsNullOrWhiteSpace(name)) continue;

                var guidStr = ws.Cell(r, 1).GetString().Trim();
                // A blank or unparseable GUID gets a new value on every import. Importing the same
                // blank-GUID row twice therefore produces two different GUIDs.
                Guid guid = Guid.TryParse(guidStr, out var g) ? g : Guid.NewGuid();

                var dub = ws.Cell(r, 3).GetString().Trim();
                var type = ws.Cell(r, 4).GetString().Trim();
                var group = ws.Cell(r, 5).GetString().Trim();
                var instType = ws.Cell(r, 6).GetString().Trim();
                var userMod = ws.Cell(r, 8).GetString().Trim();
                var vis = ws.Cell(r, 9).GetString().Trim();
                var hideWhenNoVal = ws.Cell(r, 11).GetString().Trim();

                // Blank Discipline becomes "Common", a blank type becomes "Text" and a blank group
                // becomes "General". A blank Instance/Type cell gives IsInstance true. "yes" in
                // any case sets HideWhenNoValue, but "Y" does not. Every row is marked not
                // existing and shared, whatever the grey styling on export showed.
                result.Parameters.Add(new ParameterEntry
                {
                    Guid = guid,
                    Name = name,
                    Discipline = string.IsNullOrWhiteSpace(dub) ? "Common" : dub,
                    ParameterType = string.IsNullOrWhiteSpace(type) ? "Text" : type,
                    GroupUnder = string.IsNullOrWhiteSpace(group) ? "General" : group,
                    IsInstance = !instType.Equals("Type", StringComparison.OrdinalIgnoreCase),
                    CategoriesDisplay = ws.Cell(r, 7).GetString().Trim(),
                    UserModifiable = !userMod.Equals("No", StringComparison.OrdinalIgnoreCase),
                    Visible = !vis.Equals("No", StringComparison.OrdinalIgnoreCase),
                    Description = ws.Cell(r, 10).GetString().Trim(),
                    HideWhenNoValue = hideWhenNoVal.Equals("Yes", StringComparison.OrdinalIgnoreCase),
                    IsExisting = false,
                    IsShared = true
                });
            }
            catch (Exception ex)
            {
                // A failing row adds its row number and message, and the loop continues with the
                // next row.
                result.Errors.Add($"Row {r}: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// Follows the same pattern as ImportParameters. Without an early return, the loop simply does
    /// not run when the last used row is 1. Blank data types default to "TEXT" and blank groups to
    /// "Default Group". DataCategory has no default and may stay empty.
    /// </summary>
    public static ExcelImportResult ImportSharedParams(string filePath)
    {
        var result = new ExcelImportResult();

        if (!File.Exists(filePath))
        {
            result.Errors.Add($"File not found: {filePath}");
            return result;
        }

        using var workbook = new XLWorkbook(filePath);
        IXLWorksheet? ws = null;
        foreach (var s in workbook.Worksheets)
            if (s.Name.Equals("Shared Parameters", StringComparison.OrdinalIgnoreCase)) { ws = s; break; }
        if (ws == null) { result.Errors.Add("Sheet 'Shared Parameters' not found."); return result; }

        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= lastRow; r++)
        {
            try
            {
                var name = ws.Cell(r, 2).GetString().Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;
                var guidStr = ws.Cell(r, 1).GetString().Trim();
                Guid guid = Guid.TryParse(guidStr, out var g) ? g : Guid.NewGuid();
                var group = ws.Cell(r, 5).GetString().Trim();
                var visible = ws.Cell(r, 6).GetString().Trim();
                var um = ws.Cell(r, 7).GetString().Trim();
                var hwnv = ws.Cell(r, 8).GetString().Trim();
                var dtype = ws.Cell(r, 3).GetString().Trim();
                result.SharedParams.Add(new SharedParamEntry
                {
                    Guid = guid, Name = name,
                    DataType = string.IsNullOrWhiteSpace(dtype) ? "TEXT" : dtype,
                    DataCategory = ws.Cell(r, 4).GetString().Trim(),
                    Group = string.IsNullOrWhiteSpace(group) ? "Default Group" : group,
                    Visible = !visible.Equals("No", StringComparison.OrdinalIgnoreCase),
                    UserModifiable = !um.Equals("No", StringComparison.OrdinalIgnoreCase),
                    HideWhenNoValue = hwnv.Equals("Yes", StringComparison.OrdinalIgnoreCase),
                    Description = ws.Cell(r, 9).GetString().Trim()
                });
            }
            catch (Exception ex) { result.Errors.Add($"Row {r}: {ex.Message}"); }
        }
        return result;
    }
}

/// <summary>
/// Each import method fills only one of the two lists. A result can hold entries and errors
/// together, because a failing row does not stop the rows after it.
/// </summary>
public class ExcelImportResult
{
    public List<ParameterEntry> Parameters { get; } = new();
    public List<SharedParamEntry> SharedParams { get; } = new();
    public List<string> Errors { get; } = new();
    /// <summary>
    /// True when any error was recorded, including a missing file or sheet.
    /// </summary>
    public bool HasErrors => Errors.Count > 0;
}

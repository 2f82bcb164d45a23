/*
 * Writes one non-template Revit schedule to a local .xlsx file by passing it to
 * ExcelTransferService.ExportViewSchedule, running inside RevitApiBridge.InvokeAsync against the
 * active document. The schedule is matched by name ignoring case; an unknown name returns up to 25
 * sorted names of available schedules. The output path defaults to the Documents folder with a
 * sanitized schedule name, gets ".xlsx" appended when missing, and its folder is created before
 * export. No transaction is opened here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.ParaFlow.Excel;

namespace PelveRio.AIConnector.Tools.VELMETIX;

/// <summary>
/// MCP tool: writes one Revit ViewSchedule out as a local .xlsx through ParaFlow.Excel's
/// ClosedXML path (ExcelTransferService.ExportViewSchedule), which needs no Excel install.
///
/// The file lands on the local machine only - nothing is transmitted. outputPath chooses the
/// destination; when omitted the workbook goes to the user's Documents folder, named after the
/// schedule. The tool reads the schedule and writes one file, changing nothing in the model.
/// </summary>
internal static class ExportScheduleToExcelTool
{
    [PilotTool(
        "export_schedule_to_excel",
        "Saves one schedule from the open Revit project as an .xlsx workbook, so its rows can be read or edited as a spreadsheet. Give the schedule name exactly as it appears in the Project Browser. outputPath chooses where the workbook is saved on this computer; leave it out and it is saved beside the user's other documents as '<schedule name>.xlsx'. cleanMode=true drops Revit's grouping and header styling for a plain data grid. Writes that one file and reports its path. Reads only the schedule you name, changes nothing in the model, and transmits nothing - the workbook stays on the local machine.",
        ReadOnly = true,
        Category = "VELMETIX",
        Summary = "Writes one ViewSchedule to a local .xlsx (ClosedXML, no Excel install needed).")]
    public static async Task<object> Execute(
        [PilotParam("Schedule name exactly as shown in the Project Browser.", Required = true)]
        string scheduleName,
        [PilotParam("Local file path for the .xlsx to be written. Defaults to the user's Documents folder, named after the schedule.", Required = false)]
        string? outputPath = null,
        [PilotParam("If true, export a plain data grid without Revit grouping/section styling. Default false.", Required = false)]
        bool cleanMode = false)
    {
        // A blank name is rejected before any Revit call is made.
        if (string.IsNullOrWhiteSpace(scheduleName))
            return new { success = false, message = "scheduleName is required." };

        return await RevitApiBridge.InvokeAsync(app =>
        {
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null) return new { success = false, message = "No active Revit document." };

            // Templates are filtered out once here, so they can neither be exported nor appear in
            // the suggestion list.
            List<ViewSchedule> scheduleCandidates = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate)
                .ToList();
            // The match ignores case but does not trim, so a trailing space makes the lookup fail.
            // When names repeat, the first schedule in collector order is used.
            ViewSchedule viewSchedule = scheduleCandidates
                .FirstOrDefault(s => string.Equals(s.Name, scheduleName, System.StringComparison.OrdinalIgnoreCase));
            if (viewSchedule == null)
            {
                return new
                {
                    success = false,
                    message = "Schedule '" + scheduleName + "' not found.",
                    availableSchedules = scheduleCandidates.Select(s => s.Name).OrderBy(n => n).Take(25).ToList()
                };
            }

            string resolvedPath = outputPath;
            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                // The default name uses the schedule's stored name, not the caller's spelling. For
                // example, "Doors/Windows" is written as "Doors_Windows.xlsx" in Documents.
                resolvedPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    SanitizeFileName(viewSchedule.Name) + ".xlsx");
            }
            else if (!resolvedPath.EndsWith(".xlsx", System.StringComparison.OrdinalIgnoreCase))
            {
                // The extension check ignores case, so "report.XLSX" is kept as is, while
                // "report.csv" becomes "report.csv.xlsx".
                resolvedPath += ".xlsx";
            }

            try
            {
                // A bare file name such as "out.xlsx" has an empty directory part, so nothing is
                // created and the path is resolved against the process's current directory.
                string dir = Path.GetDirectoryName(resolvedPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                ExcelTransferService.ExportViewSchedule(doc, viewSchedule, resolvedPath, cleanMode, null, false);
            }
            catch (System.Exception ex)
            {
                // This also covers failures from creating the directory, not only the export
                // itself.
                return new { success = false, message = $"Excel export failed: {ex.Message}" };
            }

            return new
            {
                success = true,
                scheduleName = viewSchedule.Name,
                outputPath = resolvedPath,
                cleanMode,
                message = $"Exported '{viewSchedule.Name}' to {resolvedPath}."
            };
        }, "export_schedule_to_excel");
    }

    /// <summary>
    /// Replaces every character that Path rejects in file names with an underscore. A null or empty
    /// name becomes "schedule".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "schedule";
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}

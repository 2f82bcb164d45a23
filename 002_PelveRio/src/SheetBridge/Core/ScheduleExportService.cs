using System;
using System.IO;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ParaFlow.Excel;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Writes an Export-mode link's schedule to its .xlsx as the schedule shows it, and stamps the
    /// link. Runs outside any transaction: it only reads the model.
    /// </summary>
    public static class ScheduleExportService
    {
        public static bool Export(Document doc, BridgeLink link, out string error)
        {
            error = null;
            if (doc.GetElement(IdUtil.FromLong(link.ViewId)) is not ViewSchedule schedule)
            {
                link.Status = LinkStatus.Broken;
                error = "Schedule not found: " + link.ViewName;
                return false;
            }
            if (string.IsNullOrEmpty(link.SourcePath)) { error = "No output path set."; return false; }

            try
            {
                ExcelTransferService.ExportViewSchedule(doc, schedule, link.SourcePath, viewOnly: true);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            link.ViewName = schedule.Name;
            link.LastSyncUtc = DateTime.UtcNow;
            try { link.SourceLastModifiedUtc = File.GetLastWriteTimeUtc(link.SourcePath); } catch { }
            link.Status = LinkStatus.Synced;
            return true;
        }
    }
}

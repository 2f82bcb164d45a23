/*
 * Runs the Excel export, the Excel import and the live-grid apply inside Revit's API context when
 * the external event is raised, all driven by the shared ParamSyncRequest passed in. Execute
 * dispatches on the request's Type to DoExport, DoImport or DoLiveEditApply. Each reports back
 * only through the request's optional callbacks: ReportProgress with a percentage and text,
 * OperationFinished with a success flag and text, and ShowMessage with a title and body. Export
 * and import also save a snapshot of the written file under the request's profile name. After
 * every run, whether it succeeds or fails, the request's Type and ProfileName are cleared, so the
 * caller must fill the request again before raising the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.Excel;
using System.Diagnostics;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.LiveEdit;
using PelveRio.ParaFlow.Persistence;
using System.IO;

namespace PelveRio.ParaFlow.UI
{
    public class ParamSyncExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Shared with the caller, which fills it before raising the event; this handler both reads
        /// it and resets it.
        /// </summary>
        private readonly ParamSyncRequest _req;

        public ParamSyncExternalEventHandler(ParamSyncRequest req)
        {
            _req = req;
        }

        public string GetName() => "ParaFlow External Event Handler";

        public void Execute(UIApplication app)
        {
            try
            {
                // A request left at None, for example after a previous run cleared it, makes the
                // event do nothing.
                if (_req == null || _req.Type == ParamSyncRequestType.None)
                    return;

                var doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    _req.ReportProgress?.Invoke(0, "No active document.");
                    _req.OperationFinished?.Invoke(false, "No active document.");
                    _req.ShowMessage?.Invoke("ParaFlow", "No active document.");
                    return;
                }

                if (_req.Type == ParamSyncRequestType.Export)
                {
                    DoExport(app, doc);
                }
                else if (_req.Type == ParamSyncRequestType.Import)
                {
                    DoImport(doc);
                }
                else if (_req.Type == ParamSyncRequestType.LiveEditApply)
                {
                    DoLiveEditApply(doc);
                }
            }
            catch (ExcelFileLockedException)
            {
                // ExcelFileLockedException gets its own message asking the user to close the
                // workbook. Any other failure reports its message and shows the full exception
                // text.
                _req.ReportProgress?.Invoke(0, "Excel file is open/locked.");
                _req.OperationFinished?.Invoke(false, "The Excel file is currently open. Please close it and try again.");
                _req.ShowMessage?.Invoke("ParaFlow - Import",
                    "The Excel file is currently open.\n\nPlease close the file and try importing again.");
            }
            catch (Exception ex)
            {
                _req.ReportProgress?.Invoke(0, "Unexpected error.");
                _req.OperationFinished?.Invoke(false, ex.Message);
                _req.ShowMessage?.Invoke("ParaFlow Error", ex.ToString());
            }
            finally
            {
                if (_req != null)
                {
                    // Clearing Type and ProfileName here means a second raise without a new
                    // request does nothing, and it cannot save a snapshot under an old profile
                    // name.
                    _req.Type = ParamSyncRequestType.None;
                    _req.ProfileName = null;
                }
            }
        }

        private void DoExport(UIApplication app, Document doc)
        {
            _req.ReportProgress?.Invoke(0, "Starting export...");

            if (string.IsNullOrWhiteSpace(_req.FilePath))
            {
                _req.ReportProgress?.Invoke(0, "File path is empty.");
                _req.OperationFinished?.Invoke(false, "File path is empty.");
                _req.ShowMessage?.Invoke("ParaFlow", "File path is empty.");
                return;
            }

            _req.ReportProgress?.Invoke(5, "Validating inputs...");

            // Either CategoryIds or Categories must be non-empty. CategoryIds takes precedence
            // when both are given.
            if ((_req.CategoryIds == null || _req.CategoryIds.Count == 0))
            {
                if (_req.Categories == null || _req.Categories.Count == 0)
                {
                    _req.ReportProgress?.Invoke(0, "No categories selected.");
                    _req.OperationFinished?.Invoke(false, "Select at least one category.");
                    _req.ShowMessage?.Invoke("ParaFlow", "Select at least one category.");
                    return;
                }
            }

            if (_req.Parameters == null || _req.Parameters.Count == 0)
            {
                _req.ReportProgress?.Invoke(0, "No parameters selected.");
                _req.OperationFinished?.Invoke(false, "Select at least one parameter.");
                _req.ShowMessage?.Invoke("ParaFlow", "Select at least one parameter.");
                return;
            }

            _req.ReportProgress?.Invoke(15, "Resolving categories...");

            // Null ids are dropped and repeats removed before elements are collected.
            var categoryIds = (_req.CategoryIds ?? new List<ElementId>())
                .Where(x => x != null)
                .Distinct()
                .ToList();

            // Only when no usable ids came in are the built-in categories resolved against the
            // current document. Any that resolve to null or throw are skipped silently, so a list
            // where none resolve ends in the "not valid" message below.
            if (categoryIds.Count == 0 && _req.Categories != null && _req.Categories.Count > 0)
            {
                foreach (var bic in _req.Categories.Distinct())
                {
                    try
                    {
                        var cat = Autodesk.Revit.DB.Category.GetCategory(doc, bic);
                        if (cat?.Id != null)
                            categoryIds.Add(cat.Id);
                    }
                    catch { }
                }
            }

            if (categoryIds.Count == 0)
            {
                _req.ReportProgress?.Invoke(0, "Selected categories are not valid.");
                _req.OperationFinished?.Invoke(false, "Selected categories are not valid in this model.");
                _req.ShowMessage?.Invoke("ParaFlow", "Selected categories are not valid in this model.");
                return;
            }

            _req.ReportProgress?.Invoke(30, "Collecting elements...");
            // _req.Scope decides which elements the collector looks at. An empty result stops the
            // export before any file is written.
            var elements = ElementCollectorService.CollectElementsByCategoryIds(app, _req.Scope, categoryIds);

            if (elements == null || elements.Count == 0)
            {
                _req.ReportProgress?.Invoke(0, "No elements found.");
                _req.OperationFinished?.Invoke(false, "No elements found for current scope/categories.");
                _req.ShowMessage?.Invoke("ParaFlow", "No elements found for current scope/categories.");
                return;
            }

            // The export reports its own progress through the same ReportProgress callback.
            ExcelTransferService.ExportToExcel(
                doc,
                elements,
                _req.Parameters,
                _req.FilePath,
                _req.CleanExport,
                _req.ReportProgress);
            // Runs after the workbook is written, so the snapshot reads what was actually saved.
            // An exception from it reaches Execute's catch, so the run is reported as failed even
            // though the file was already written.
            SaveSnapshot();

            _req.ReportProgress?.Invoke(96, "[step:finalizing] Finalizing…");

            // If the file cannot be opened, only a message is shown; the export still finishes as
            // successful.
            if (_req.OpenExcelAfterExport)
            {
                _req.ReportProgress?.Invoke(95, "Opening Excel...");
                TryOpenExcel(_req.FilePath);
            }

            _req.ReportProgress?.Invoke(100, "Export completed.");
            _req.OperationFinished?.Invoke(true, "Export completed.");
            _req.ShowMessage?.Invoke("Export Completed",
                $"Elements: {elements.Count}\nParameters: {_req.Parameters.Count}\n\nFile:\n{_req.FilePath}");
        }

        private void DoImport(Document doc)
        {
            _req.ReportProgress?.Invoke(0, "Starting import...");

            if (string.IsNullOrWhiteSpace(_req.FilePath))
            {
                _req.ReportProgress?.Invoke(0, "File path is empty.");
                _req.OperationFinished?.Invoke(false, "File path is empty.");
                _req.ShowMessage?.Invoke("ParaFlow", "File path is empty.");
                return;
            }

            // The returned counts and lists drive the summary built below.
            var result = ExcelTransferService.ImportFromExcel(
                doc,
                _req.FilePath,
                _req.Parameters,
                _req.ReportProgress);
            SaveSnapshot();

            _req.ReportProgress?.Invoke(98, "[step:finalizing] Finalizing…");

            var sb = new StringBuilder();
            sb.AppendLine("Import completed.");
            sb.AppendLine();
            sb.AppendLine($"Total rows:     {result.TotalRows}");
            sb.AppendLine($"Changed rows:   {result.ChangedRows}");
            sb.AppendLine($"Changed cells:  {result.ChangedCells}");
            // Failed rows and each kind of skip are listed only when their count is non-zero.
            if (result.FailedRows > 0)
                sb.AppendLine($"Failed rows:    {result.FailedRows}");

            if (result.ReadOnlySkipped > 0 ||
                result.SilentlySkippedMissingParams > 0 ||
                result.UnfixableSkipped > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Skipped (not errors):");
                if (result.ReadOnlySkipped > 0)
                    sb.AppendLine($"  • Read-only cells:              {result.ReadOnlySkipped}");
                if (result.SilentlySkippedMissingParams > 0)
                    sb.AppendLine($"  • Empty cells on missing params: {result.SilentlySkippedMissingParams}");
                if (result.UnfixableSkipped > 0)
                    sb.AppendLine($"  • System-managed / unfixable:   {result.UnfixableSkipped}");
            }

            string logPath = null;
            // The dialog shows at most ten missing references and ten errors, plus a count of the
            // rest. For example, 13 errors shows ten and "… and 3 more". The full lists go to the
            // log file.
            if (result.Errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"Errors: {result.Errors.Count}");

                if (result.MissingReferences.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"Missing references ({result.MissingReferences.Count} unique):");
                    foreach (var r in result.MissingReferences.Take(10))
                        sb.AppendLine("  • " + r);
                    if (result.MissingReferences.Count > 10)
                        sb.AppendLine($"  … and {result.MissingReferences.Count - 10} more");
                }

                sb.AppendLine();
                sb.AppendLine($"First {Math.Min(10, result.Errors.Count)} errors:");
                foreach (var err in result.Errors.Take(10))
                    sb.AppendLine("  • " + err);
                if (result.Errors.Count > 10) sb.AppendLine($"  … and {result.Errors.Count - 10} more");

                // Persist the full error list to a file the user can open.
                try
                {
                    // A timestamp to the second names the log in the temp folder, so each import
                    // normally gets a new file. The writer overwrites any file that already has
                    // the same name.
                    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string dir = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        "PelveRio", "ParaFlow");
                    System.IO.Directory.CreateDirectory(dir);
                    logPath = System.IO.Path.Combine(dir, "import_log_" + stamp + ".txt");
                    using (var sw = new System.IO.StreamWriter(logPath, false, System.Text.Encoding.UTF8))
                    {
                        sw.WriteLine("VELMETIX Tools ParaFlow — Import Error Log");
                        sw.WriteLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                        sw.WriteLine("Source file: " + _req.FilePath);
                        sw.WriteLine(new string('=', 70));
                        sw.WriteLine();
                        sw.WriteLine("SUMMARY");
                        sw.WriteLine(new string('-', 70));
                        sw.WriteLine($"Total rows     : {result.TotalRows}");
                        sw.WriteLine($"Changed rows   : {result.ChangedRows}");
                        sw.WriteLine($"Changed cells  : {result.ChangedCells}");
                        sw.WriteLine($"Failed rows    : {result.FailedRows}");
                        sw.WriteLine($"Read-only skips: {result.ReadOnlySkipped}");
                        sw.WriteLine($"Missing param skips (empty cells): {result.SilentlySkippedMissingParams}");
                        sw.WriteLine($"System-managed/unfixable skips   : {result.UnfixableSkipped}");
                        sw.WriteLine($"Errors reported: {result.Errors.Count}");
                        sw.WriteLine();
                        if (result.MissingReferences.Count > 0)
                        {
                            sw.WriteLine("MISSING REFERENCES (deduped)");
                            sw.WriteLine(new string('-', 70));
                            // Missing references are sorted in the log, while errors keep the
                            // order the import produced.
                            foreach (var r in result.MissingReferences.OrderBy(x => x))
                                sw.WriteLine(r);
                            sw.WriteLine();
                        }
                        sw.WriteLine("ALL ERRORS");
                        sw.WriteLine(new string('-', 70));
                        foreach (var err in result.Errors)
                            sw.WriteLine(err);
                    }
                    // The log path is added to the summary only after the file has been written.
                    // If writing throws, the summary simply leaves it out.
                    sb.AppendLine();
                    sb.AppendLine("Full log saved to:");
                    sb.AppendLine(logPath);
                }
                catch { logPath = null; }
            }

            _req.ReportProgress?.Invoke(100, "Import completed.");
            _req.OperationFinished?.Invoke(true, "Import completed.");
            _req.ShowMessage?.Invoke("Import Completed", sb.ToString());
        }

        private void DoLiveEditApply(Document doc)
        {
            _req.ReportProgress?.Invoke(10, "[step:la_read] Reading edited cells…");

            // With nothing to apply, only OperationFinished is called, reporting failure, and no
            // dialog appears.
            if (_req.LiveSheets == null || _req.LiveSheets.Count == 0)
            { _req.OperationFinished?.Invoke(false, "Nothing to apply."); return; }

            _req.ReportProgress?.Invoke(35, "[step:la_write] Writing values to Revit…");

            var result = LiveGridApplyService.Apply(doc, _req.LiveSheets);

            _req.ReportProgress?.Invoke(90, "[step:la_final] Finalizing…");

            // The raw result goes to LiveApplyCompleted before the summary text is built.
            _req.LiveApplyCompleted?.Invoke(result);

            // Pluralizes by count: 1 gives "Applied 1 change." and 3 gives "Applied 3 changes.".
            // When there are failures, at most five error lines follow the failure count.
            string message = $"Applied {result.Applied} change{(result.Applied == 1 ? "" : "s")}.";
            if (result.Failed > 0)
            {
                message += $"\nFailed: {result.Failed}\n" + string.Join("\n", result.Errors.Take(5));
            }
            _req.ReportProgress?.Invoke(100, "[step:la_final] Done.");
            // Success is reported even when some cells failed; the dialog appears only if at least
            // one failed.
            _req.OperationFinished?.Invoke(true, message);
            if (result.Failed > 0)
                _req.ShowMessage?.Invoke("Live Edit", message);
        }

        /// <summary>
        /// Records the file's values (UniqueId → parameter → value) as the preset's snapshot, the
        /// "last synced" side of the next import's conflict check.
        /// </summary>
        private void SaveSnapshot()
        {
            // Without a profile name there is nothing to save the snapshot under, so nothing is
            // saved.
            if (string.IsNullOrWhiteSpace(_req.ProfileName)) return;
            // The file is read back from disk after the export or import. If it cannot be read,
            // ReadValues returns null and that null becomes the snapshot's Values.
            SnapshotStore.Save(new ProfileSnapshot
            {
                ProfileName = _req.ProfileName,
                CapturedUtc = DateTime.UtcNow,
                Values = new ExcelUidValueReader(_req.FilePath).ReadValues()
            });
        }

        private void TryOpenExcel(string filePath)
        {
            try
            {
                // UseShellExecute hands the path to the shell, which opens it with the application
                // registered for that file type.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _req.ShowMessage?.Invoke(
                    "ParaFlow",
                    "Export completed but Excel could not be opened.\n\n" + ex.Message);
            }
        }

    }
}

/*
 * Shows the formwork run history stored in a Revit document as a list with a detail panel, and
 * lets the user export one record to Excel, export or import all records as JSON, delete one
 * record or clear them all. Reads go straight through FormworkHistoryStorage.LoadAll on the
 * window's thread. Delete one, Clear all and Import are handed to a shared external event handler
 * instead: the button writes the handler's operation fields, stores a completion callback in
 * _pendingCompletion, then raises the event. When the handler reports completion, the callback is
 * marshalled back to this window's dispatcher, run once and cleared, and every such callback ends
 * by reloading the list. Only one pending callback is held at a time, so the callback stored by
 * the latest raise is the one that runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// Formwork History window — list of past runs with a detail panel.
    /// Displays all stored records. Import / Export JSON / Export Excel.
    /// Uses ExternalEvent handler for all Revit-document-modifying operations
    /// (Delete one, Clear all, Import).
    /// </summary>
    public partial class FormworkHistoryWindow : Window
    {
        private readonly Document _doc;
        private readonly string   _currentUserName;

        private readonly FormworkHistoryEventHandler _handler;
        private readonly ExternalEvent               _exEvent;
        /// <summary>
        /// Callback for the most recently raised document operation; it receives success, error
        /// text and added count, and is cleared before it runs so each completion fires it at most
        /// once.
        /// </summary>
        private System.Action<bool, string, int>     _pendingCompletion;

        /// <summary>
        /// Snapshot from the last RefreshList; the list is bound to it and Export all / Clear all
        /// count from it, so it reflects the document only as of the last reload.
        /// </summary>
        private List<FormworkHistoryEntry> _entries = new List<FormworkHistoryEntry>();

        public FormworkHistoryWindow(
            Document                     doc,
            string                       currentUserName,
            FormworkHistoryEventHandler  handler,
            ExternalEvent                exEvent)
        {
            InitializeComponent();

            _doc             = doc;
            // A null user name falls back to the operating-system login name; in this window it is
            // only passed to the JSON export.
            _currentUserName = currentUserName ?? Environment.UserName;
            _handler         = handler;
            _exEvent         = exEvent;

            // The handler runs in Revit's API context rather than on the WPF thread, so
            // BeginInvoke queues the work onto this window's dispatcher before any control is
            // touched.
            _handler.OnCompleted = () =>
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Taking and nulling the field before invoking makes a completion with nothing
                    // pending a no-op; the results are read from the handler's Last* properties
                    // when the queued work runs.
                    var cb = _pendingCompletion;
                    _pendingCompletion = null;
                    cb?.Invoke(_handler.LastSucceeded, _handler.LastError, _handler.LastAddedCount);
                }));
            };

            // Loading waits for Loaded so the named controls are ready before they are filled.
            Loaded += (s, e) => RefreshList();
        }

        /// <summary>
        /// After reloading, the record whose Id equals selectById is selected; a null, empty or
        /// unmatched id selects the first record instead.
        /// </summary>
        private void RefreshList(string selectById = null)
        {
            _entries = FormworkHistoryStorage.LoadAll(_doc).ToList();

            // Clearing the binding first makes the list rebuild its items from the newly loaded
            // collection.
            LstRuns.ItemsSource = null;
            LstRuns.ItemsSource = _entries;

            bool empty = _entries.Count == 0;
            PnlEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            LstRuns.Visibility  = empty ? Visibility.Collapsed : Visibility.Visible;

            TxtRecordCount.Text = $"{_entries.Count} {(_entries.Count == 1 ? "record" : "records")}";
            // The denominator is a fixed literal in the text, not read from storage.
            TxtFooterInfo.Text  = $"{_entries.Count} / {50} records stored in project";

            if (_entries.Count > 0)
            {
                FormworkHistoryEntry target = null;
                if (!string.IsNullOrEmpty(selectById))
                    target = _entries.FirstOrDefault(e => e.Id == selectById);
                // Assigning SelectedItem raises LstRuns_SelectionChanged, which fills the detail
                // panel, so whenever records exist one of them is shown.
                LstRuns.SelectedItem = target ?? _entries[0];
            }
            else
            {
                // With no records the detail panel is hidden here, because no selected record
                // exists to drive it.
                ShowDetailEmpty();
            }
        }

        private void LstRuns_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var en = LstRuns.SelectedItem as FormworkHistoryEntry;
            // SelectedItem is null whenever the selection is cleared, for example while
            // ItemsSource is reset during a reload.
            if (en == null) { ShowDetailEmpty(); return; }
            ShowDetail(en);
        }

        private void ShowDetail(FormworkHistoryEntry e)
        {
            PnlDetail.Visibility      = Visibility.Visible;
            PnlDetailEmpty.Visibility = Visibility.Collapsed;

            TxtDetailProject.Text = string.IsNullOrEmpty(e.ProjectName)
                ? "(untitled project)" : e.ProjectName;

            // Long month name, day, four-digit year, then 24-hour hours and minutes.
            string ts   = e.TimestampLocal.ToString("MMMM d, yyyy · HH:mm");
            string user = !string.IsNullOrEmpty(e.DisplayUser) ? "by " + e.DisplayUser : "";
            // With a user the line reads "Ran by <user> · <timestamp>"; without one only the
            // timestamp is shown.
            TxtDetailMeta.Text = string.IsNullOrEmpty(user) ? ts : ("Ran " + user + " · " + ts);

            TxtDetailProcessed.Text = e.ProcessedCount.ToString("N0");
            TxtDetailSkipped.Text   = e.SkippedCount.ToString("N0");
            TxtDetailDs.Text        = e.DirectShapeCount.ToString("N0");
            TxtDetailScope.Text     = string.IsNullOrEmpty(e.ScopeLabel) ? "—" : e.ScopeLabel;
            TxtDetailDuration.Text  = "Duration: " + e.DurationText;

            // Largest area first: Walls 120.5 and Slabs 300 give "300.00 m²" for Slabs, then
            // "120.50 m²" for Walls, with separators from the current culture.
            var rows = e.CategoryTotalsSqM
                .OrderByDescending(kv => kv.Value)
                .Select(kv => new CategoryRow
                {
                    Key       = kv.Key,
                    ValueText = kv.Value.ToString("N2") + " m²"
                })
                .ToList();
            IcCategories.ItemsSource = rows;

            TxtDetailTotal.Text  = e.TotalAreaSqM.ToString("N2") + " m²";
            // One written gives "1 parameter written"; three give "3 parameters written".
            TxtDetailWrote.Text  = $"{e.WroteCount:N0} parameter{(e.WroteCount == 1 ? "" : "s")} written";
            // With zero failures the text is empty, so nothing is shown.
            TxtDetailFailed.Text = e.FailedCount > 0 ? $"{e.FailedCount:N0} failed" : "";
        }

        private void ShowDetailEmpty()
        {
            PnlDetail.Visibility      = Visibility.Collapsed;
            PnlDetailEmpty.Visibility = Visibility.Visible;
        }

        // ─────────── Single record actions ───────────

        private void BtnExportOne_Click(object sender, RoutedEventArgs e)
        {
            var entry = LstRuns.SelectedItem as FormworkHistoryEntry;
            if (entry == null) return;

            // Only a null name falls back to "Formwork"; each invalid file-name character becomes
            // '_', so "Tower A/B" yields "Tower A_B_yyyyMMdd_HHmm_Formwork.xlsx" with the run's
            // local time.
            string projectName = entry.ProjectName ?? "Formwork";
            foreach (char c in Path.GetInvalidFileNameChars()) projectName = projectName.Replace(c, '_');
            string dateStr  = entry.TimestampLocal.ToString("yyyyMMdd_HHmm");
            string suggested = $"{projectName}_{dateStr}_Formwork.xlsx";

            var dlg = new SaveFileDialog
            {
                Filter   = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = suggested,
                Title    = "Export Formwork Results"
            };
            // ShowDialog returns a nullable bool; both cancel (false) and null abort.
            if (dlg.ShowDialog() != true) return;

            try
            {
                ExportSingleToExcel(entry, dlg.FileName);
                InfoDialog("Export successful",
                    $"Results saved to:\n{dlg.FileName}",
                    FormworkConfirmDialog.DialogIcon.Success);
            }
            catch (IOException ioex)
            {
                // Any IOException, which covers a sharing violation on an open workbook, gets this
                // message; every other exception falls to the generic one below.
                InfoDialog("File locked",
                    "The target Excel file is open in another application. Close it and try again.\n\n"
                    + ioex.Message,
                    FormworkConfirmDialog.DialogIcon.Warning);
            }
            catch (Exception ex)
            {
                InfoDialog("Export failed",
                    "The Excel file could not be created.\n\n" + ex.Message,
                    FormworkConfirmDialog.DialogIcon.Error);
            }
        }

        /// <summary>Thin wrapper: converts the selected entry into a payload and delegates to the shared exporter.</summary>
        private static void ExportSingleToExcel(FormworkHistoryEntry e, string filePath)
        {
            // Stored fields map across one-to-one; SkipBreakdown is passed as null.
            var payload = new FormworkExportPayload
            {
                ProjectName         = e.ProjectName,
                ScopeLabel          = e.ScopeLabel,
                RunBy               = e.DisplayUser,
                RunTimestamp        = e.TimestampLocal,
                DurationText        = e.DurationText,
                ProcessedCount      = e.ProcessedCount,
                SkippedCount        = e.SkippedCount,
                DirectShapeCount    = e.DirectShapeCount,
                WroteCount          = e.WroteCount,
                FailedCount         = e.FailedCount,
                SkipBreakdown       = null,
                CategoryTotalsSqM   = e.CategoryTotalsSqM
            };

            FormworkExcelExporter.Export(filePath, payload);
        }

        private void BtnDeleteOne_Click(object sender, RoutedEventArgs e)
        {
            var entry = LstRuns.SelectedItem as FormworkHistoryEntry;
            if (entry == null) return;

            bool confirmed = FormworkConfirmDialog.Confirm(
                "Delete record",
                $"This record will be permanently removed from the project history:\n\n" +
                $"{entry.DisplayTitle}\n{entry.DisplaySubtitle}\n\n" +
                "This cannot be undone.",
                "Delete", "Cancel",
                "VELMETIX Tools — Formwork",
                FormworkConfirmDialog.DialogIcon.Warning,
                new WindowInteropHelper(this).Owner);
            if (!confirmed) return;

            // The operation and target id are written to the shared handler before Raise; Revit
            // runs the handler later, when idle, and reads them then.
            _handler.Operation     = FormworkHistoryEventHandler.Op.DeleteOne;
            _handler.TargetEntryId = entry.Id;
            _pendingCompletion = (success, error, _) =>
            {
                if (!success)
                    InfoDialog("Delete failed",
                        "The record could not be deleted.\n\n" + (error ?? "Unknown error"),
                        FormworkConfirmDialog.DialogIcon.Error);
                // The list is reloaded on failure as well as success, so it always matches what
                // the document now holds.
                RefreshList();
            };
            _exEvent.Raise();
        }

        // ─────────── Import / Export all ───────────

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "JSON file (*.json)|*.json",
                Title  = "Import Formwork Results"
            };
            if (dlg.ShowDialog() != true) return;

            IList<FormworkHistoryEntry> imported;
            try
            {
                // The file is parsed on the window's thread before anything touches the document,
                // so a read error stops the import before the confirmation.
                imported = FormworkHistoryJsonIO.ReadImportFromFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                InfoDialog("Import failed",
                    "Unable to read the JSON file.\n\n" + ex.Message,
                    FormworkConfirmDialog.DialogIcon.Error);
                return;
            }

            // A null result and an empty list are treated the same.
            if (imported == null || imported.Count == 0)
            {
                InfoDialog("No records found",
                    "The selected file does not contain any valid records.",
                    FormworkConfirmDialog.DialogIcon.Info);
                return;
            }

            string msg =
                $"{imported.Count} record{(imported.Count == 1 ? "" : "s")} found in the file.\n\n" +
                "These will be merged with existing records. Duplicate IDs will be skipped.";

            bool confirmed = FormworkConfirmDialog.Confirm(
                "Import records", msg, "Import", "Cancel",
                "VELMETIX Tools — Formwork",
                FormworkConfirmDialog.DialogIcon.Info,
                new WindowInteropHelper(this).Owner);
            if (!confirmed) return;

            _handler.Operation      = FormworkHistoryEventHandler.Op.Import;
            _handler.ImportEntries  = imported;
            // Merge mode: existing records stay, and the handler's added count can be lower than
            // imported.Count when ids repeat.
            _handler.ImportReplaceAll = false;
            _pendingCompletion = (success, error, added) =>
            {
                if (success)
                {
                    string noun = added == 1 ? "record" : "records";
                    InfoDialog("Import successful",
                        $"{added} new {noun} added to the project history.",
                        FormworkConfirmDialog.DialogIcon.Success);
                }
                else
                {
                    InfoDialog("Import failed",
                        "The records could not be added.\n\n" + (error ?? "Unknown error"),
                        FormworkConfirmDialog.DialogIcon.Error);
                }
                RefreshList();
            };
            _exEvent.Raise();
        }

        private void BtnExportAll_Click(object sender, RoutedEventArgs e)
        {
            // Exports the cached snapshot from the last reload, not a fresh load from the
            // document.
            if (_entries == null || _entries.Count == 0)
            {
                InfoDialog("No records to export",
                    "There are no records in the history yet.",
                    FormworkConfirmDialog.DialogIcon.Info);
                return;
            }

            // The file name comes from the document title, falling back to "Formwork" for a null
            // document or empty title, and takes today's local date, e.g.
            // "<title>_Formwork_History_yyyyMMdd.json".
            string projectName = string.IsNullOrEmpty(_doc?.Title) ? "Formwork" : _doc.Title;
            foreach (char c in Path.GetInvalidFileNameChars()) projectName = projectName.Replace(c, '_');
            string suggested = $"{projectName}_Formwork_History_{System.DateTime.Now:yyyyMMdd}.json";

            var dlg = new SaveFileDialog
            {
                Filter   = "JSON file (*.json)|*.json",
                FileName = suggested,
                Title    = "Export all Formwork Results"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The current user name is passed to the writer together with the entries.
                FormworkHistoryJsonIO.WriteExportToFile(dlg.FileName, _entries, _currentUserName);
                InfoDialog("Export successful",
                    $"{_entries.Count} record{(_entries.Count == 1 ? "" : "s")} exported to:\n{dlg.FileName}",
                    FormworkConfirmDialog.DialogIcon.Success);
            }
            catch (Exception ex)
            {
                InfoDialog("Export failed",
                    "The JSON file could not be written.\n\n" + ex.Message,
                    FormworkConfirmDialog.DialogIcon.Error);
            }
        }

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            // With nothing to clear the button does nothing, without the message Export all shows.
            if (_entries == null || _entries.Count == 0) return;

            string msg =
                $"All {_entries.Count} record{(_entries.Count == 1 ? "" : "s")} will be permanently removed " +
                "from this project's history.\n\n" +
                "Consider exporting to JSON first if you want to keep a backup.\n\n" +
                "This cannot be undone.";

            bool confirmed = FormworkConfirmDialog.Confirm(
                "Clear all records", msg, "Clear all", "Cancel",
                "VELMETIX Tools — Formwork",
                FormworkConfirmDialog.DialogIcon.Warning,
                new WindowInteropHelper(this).Owner);
            if (!confirmed) return;

            _handler.Operation = FormworkHistoryEventHandler.Op.ClearAll;
            _pendingCompletion = (success, error, _) =>
            {
                if (!success)
                    InfoDialog("Clear failed",
                        "The records could not be cleared.\n\n" + (error ?? "Unknown error"),
                        FormworkConfirmDialog.DialogIcon.Error);
                RefreshList();
            };
            _exEvent.Raise();
        }

        /// <summary>Shows an info/error/success dialog using the themed formwork confirm UI.</summary>
        private void InfoDialog(string title, string message, FormworkConfirmDialog.DialogIcon icon)
        {
            // The dialog is parented to this window's owner handle, the same owner as the history
            // window.
            FormworkConfirmDialog.Show(title, message, "OK",
                "VELMETIX Tools — Formwork", icon, new WindowInteropHelper(this).Owner);
        }

        // ─────────── Window chrome ───────────

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held, hence the check.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void ResizeBR_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Each axis is applied only if it stays at or above its minimum: Width 600, MinWidth
            // 500 and a change of -150 give 450, which is rejected, so the width stays 600 rather
            // than snapping to 500.
            double w = Width + e.HorizontalChange;
            double h = Height + e.VerticalChange;
            if (w >= MinWidth)  Width = w;
            if (h >= MinHeight) Height = h;
        }

        /// <summary>
        /// A preformatted row for the category list: the category key and its area text with unit.
        /// </summary>
        private class CategoryRow
        {
            public string Key       { get; set; }
            public string ValueText { get; set; }
        }
    }
}

/*
 * Drives the window's schedule mode. It keeps each schedule's checked state in `_allSchedules`,
 * filters the visible list, previews one schedule's fields with a read-only flag per field, and
 * exports the checked or highlighted schedules to an .xlsx workbook. Checkbox, search and filter
 * handlers rebuild `ListSchedules` from `_allSchedules`, then `UpdateScheduleGroupHeaders`
 * refreshes every count and summary text. A row selection loads the field preview. Export picks a
 * target from a stored schedule link or a Save dialog, calls `ExcelTransferService`, then writes
 * the link record. The window also closes itself when Revit or the document is closing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.Excel;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using ClosedXML.Excel;
using PelveRio.ParaFlow.Persistence;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow : Window
    {
        #region Schedule Mode Logic

        /// <summary>
        /// Recomputes all header, hint and summary texts from the current state, and null-checks
        /// each control so it can run before every element exists. Example: 3 of 10 schedules
        /// checked gives "Project Schedules (3 selected / 10)" and "3 schedules ready to export."
        /// </summary>
        private void UpdateScheduleGroupHeaders()
        {
            int allCount = _allSchedules?.Count ?? 0;
            // Counts come from the full `_allSchedules` list, not the filtered view, so checked
            // schedules hidden by a search still count.
            int selectedCount = _allSchedules?.Count(x => x.IsChecked) ?? 0;
            if (GbSchedules != null)
            {
                GbSchedules.Header = selectedCount > 0
                    ? $"Project Schedules ({selectedCount} selected / {allCount})"
                    : $"Project Schedules ({allCount})";
            }

            if (GbScheduleFields != null)
            {
                // The fields GroupBox shows a field preview for a viewed schedule.
                int fieldCount = ListScheduleFields?.Items?.Count ?? 0;
                GbScheduleFields.Header = fieldCount > 0
                    ? $"Fields Preview — {fieldCount} fields"
                    : "Fields Preview";
            }

            if (TxtScheduleHint != null)
            {
                TxtScheduleHint.Text = selectedCount <= 0
                    ? "No schedules selected."
                    : $"{selectedCount} schedule{(selectedCount == 1 ? "" : "s")} ready to export.";
            }
            UpdateLiveEditEntryButtons();

            if (TxtSummaryTitle != null)
            {
                TxtSummaryTitle.Text = selectedCount > 0
                    ? (selectedCount == 1 ? "1 schedule selected" : $"{selectedCount} schedules selected")
                    : "No schedules selected";
            }

            if (TxtSummarySubtitle != null)
            {
                if (selectedCount == 0) TxtSummarySubtitle.Text = "Check one or more schedules on the left to export them.";
                else if (selectedCount == 1) TxtSummarySubtitle.Text = "Click a schedule row to preview its fields.";
                else TxtSummarySubtitle.Text = "Click any row on the left to preview its fields.";
            }
            if (TxtChipSelectedCount != null) TxtChipSelectedCount.Text = selectedCount.ToString();
            if (TxtChipTotalFields != null)
            {
                // Sums `GetFieldCount` over all checked schedules, hidden fields included, so it
                // can exceed the preview's count; schedules with 5 and 8 fields give 13. A
                // schedule that throws adds nothing.
                int totalFields = 0;
                if (_allSchedules != null)
                {
                    foreach (var si in _allSchedules.Where(x => x.IsChecked))
                    {
                        try
                        {
                            var v = si.Schedule;
                            if (v?.Definition != null) totalFields += v.Definition.GetFieldCount();
                        }
                        catch { }
                    }
                }
                TxtChipTotalFields.Text = totalFields.ToString();
            }
        }

        private void BtnScheduleSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Only rows in the current filtered `ItemsSource` are touched, so checked schedules
            // hidden by the search keep their state.
            foreach (var item in ListSchedules.Items.Cast<ScheduleItem>())
                item.IsChecked = true;
            UpdateScheduleGroupHeaders();
            // With "selected only" on, the list is re-filtered so it matches the new checked
            // states.
            if (CbShowSelectedOnlySchedules?.IsChecked == true) ApplyScheduleListFilter();
        }

        private void BtnScheduleSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in ListSchedules.Items.Cast<ScheduleItem>())
                item.IsChecked = false;
            UpdateScheduleGroupHeaders();
            if (CbShowSelectedOnlySchedules?.IsChecked == true) ApplyScheduleListFilter();
        }

        private void TxtScheduleSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyScheduleListFilter();

        private void CbShowSelectedOnlySchedules_Click(object sender, RoutedEventArgs e) => ApplyScheduleListFilter();

        /// <summary>
        /// Rebuilds the visible list from `_allSchedules` each time: first the optional
        /// checked-only filter, then a case-insensitive substring match on `Name`, so "door"
        /// matches "Door Schedule".
        /// </summary>
        private void ApplyScheduleListFilter()
        {
            if (ListSchedules == null || _allSchedules == null) return;
            IEnumerable<ScheduleItem> q = _allSchedules;
            if (CbShowSelectedOnlySchedules?.IsChecked == true)
                q = q.Where(s => s != null && s.IsChecked);
            // The text is trimmed and an empty result applies no name filter.
            string filter = TxtScheduleSearch?.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(filter))
                q = q.Where(s => (s?.Name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            ListSchedules.ItemsSource = q.ToList();
        }

        /// <summary>
        /// Resolves the selected row to a `ViewSchedule` and builds one `ParamDescriptor` per
        /// non-hidden field, in the schedule's field order, for the preview list.
        /// </summary>
        private void ListSchedules_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Get selected schedule (handles both ScheduleItem and direct ViewSchedule for backward compat)
            ViewSchedule schedule = null;
            if (ListSchedules.SelectedItem is ScheduleItem si)
            {
                schedule = si.Schedule;
            }
            else if (ListSchedules.SelectedItem is ViewSchedule vs)
            {
                schedule = vs;
            }
            
            // With nothing resolvable selected, the preview is cleared and the placeholder shown.
            if (schedule == null)
            {
                ListScheduleFields.ItemsSource = null;
                if (TxtFieldsPlaceholder != null) TxtFieldsPlaceholder.Visibility = Visibility.Visible; // Show placeholder when nothing selected
                UpdateScheduleGroupHeaders();
                return;
            }
            // Hide placeholder when schedule is selected
            if (TxtFieldsPlaceholder != null) TxtFieldsPlaceholder.Visibility = Visibility.Collapsed;
            try
            {
                var scheduleParams = new List<ParamDescriptor>();
                var def = schedule.Definition;
                var fieldOrder = def.GetFieldOrder();
                var doc = _uiapp.ActiveUIDocument.Document;
                // Representative element for this schedule's category (locked / edit-grayed icons).
                Element schedCatEl = null;
                try
                {
                    // Takes the first non-type element visible in this schedule view whose
                    // category matches the schedule's category. It is later used as a probe for
                    // parameter editability. If this throws or finds nothing, that probe check is
                    // skipped.
                    long schedCat = GetElementIdValueCompat(def.CategoryId);
                    schedCatEl = new FilteredElementCollector(doc, schedule.Id)
                        .WhereElementIsNotElementType()
                        .FirstOrDefault(el => el?.Category != null && GetElementIdValueCompat(el.Category.Id) == schedCat);
                }
                catch { }
                foreach (var fieldId in fieldOrder)
                {
                    try
                    {
                        var field = def.GetField(fieldId);
                        // Hidden fields are left out of the preview.
                        if (field == null || field.IsHidden) continue;
                        string fieldName = field.GetName();
                        Definition defn = null;
                        Guid? sharedGuid = null;
                        BuiltInParameter? bip = null;
                        if (field.ParameterId != ElementId.InvalidElementId)
                        {
                            long pid = GetElementIdValueCompat(field.ParameterId);
                            // A positive parameter id refers to a `ParameterElement` in the
                            // document, whose name replaces the field name. A shared one also
                            // supplies its GUID.
                            if (pid > 0)
                            {
                                var pe = doc.GetElement(field.ParameterId);
                                if (pe is ParameterElement parEl) { fieldName = parEl.Name; defn = parEl.GetDefinition(); }
                                if (pe is SharedParameterElement shared) sharedGuid = shared.GuidValue;
                            }
                            else
                            {
                                // A non-positive id is treated as a `BuiltInParameter` value, and
                                // the label from `LabelUtils` replaces the field name. If that
                                // lookup throws, the schedule's own field name stays.
                                try { bip = (BuiltInParameter)pid; } catch { bip = null; }
                                try { fieldName = LabelUtils.GetLabelFor((BuiltInParameter)pid); } catch { }
                            }
                        }
                        var ft = field.FieldType;
                        // A field is read-only if it is calculated, if its type is anything other
                        // than `Instance` or `ElementType`, or if `ParamReadOnlyHints` lists it as
                        // always read-only.
                        bool readOnly = field.IsCalculatedField
                             || (ft != ScheduleFieldType.Instance && ft != ScheduleFieldType.ElementType)
                             || ParamReadOnlyHints.IsAlwaysReadOnly(bip, fieldName);
                        // `Instance` gives true and `ElementType` gives false. Other field types
                        // ask the parameter bindings, and a null answer defaults to instance.
                        bool isInstance = ft == ScheduleFieldType.Instance
                            ? true
                            : ft == ScheduleFieldType.ElementType
                                ? false
                                : ExcelTransferService.TryGetIsInstanceFromBindings(doc, defn, sharedGuid) ?? true;
                        // Edit-grayed: same check the Live Edit grid uses.
                        if (!readOnly && schedCatEl != null)
                        {
                            // The probe descriptor only locates the matching parameter on the
                            // representative element. If that parameter is read-only there, the
                            // field is shown as read-only too; lookup errors leave the flag
                            // unchanged.
                            try
                            {
                                var probe = new ParamDescriptor { Name = fieldName, IsInstance = isInstance, IsShared = sharedGuid.HasValue, SharedGuid = sharedGuid, BuiltIn = bip };
                                var fp = ParamAccess.FindParameter(schedCatEl, probe);
                                if (fp != null && fp.IsReadOnly) readOnly = true;
                            }
                            catch { }
                        }
                        scheduleParams.Add(new ParamDescriptor
                        {
                            Name = fieldName,
                            IsInstance = isInstance,
                            IsReadOnly = readOnly,
                            IsShared = sharedGuid.HasValue,
                            SharedGuid = sharedGuid,
                            BuiltIn = bip
                        });
                    }
                    catch { }
                }
                // The preview list is assigned before the headers are updated, because the fields
                // header reads `ListScheduleFields.Items.Count`.
                ListScheduleFields.ItemsSource = scheduleParams;
                UpdateScheduleGroupHeaders();
                // The link bar is refreshed on both the success and the failure path.
                RefreshScheduleLinkBarForSelection();
            }
            catch (Exception ex)
            {
                // Reached only for errors outside the per-field handling, such as reading the
                // definition or the active document. A failing single field is silently dropped
                // instead.
                ShowToast("Error", "Failed to load schedule fields:\n\n" + ex.Message);
                ListScheduleFields.ItemsSource = null;
                UpdateScheduleGroupHeaders();
                RefreshScheduleLinkBarForSelection();
            }
        }

        private void BtnExportSchedule_Click(object sender, RoutedEventArgs e)
        {
            // Get checked schedules + selected schedule(s) (if any)
            var checked1 = (_allSchedules ?? ListSchedules.Items.Cast<ScheduleItem>()).Where(x => x != null && x.IsChecked);
            var selected1 = ListSchedules.SelectedItems.Cast<ScheduleItem>();
            // Checked rows and highlighted rows are merged with Union, so a row that is both
            // checked and selected is exported once. Checked rows come from the full list, so
            // checked schedules hidden by the search or filter are still exported.
            var scheduleItems = checked1.Union(selected1).ToList();
            
            if (scheduleItems.Count == 0)
            {
                ShowToast("No schedules selected", "Please check at least one schedule on the left, then try again.");
                return;
            }
            var doc = _uiapp.ActiveUIDocument.Document;

            // If exactly one schedule is selected and it has a linked file, export there.
            string path = null;
            bool linkThisSchedule = false; // save-as flow: persist link after successful dialog export
            ScheduleLinkBinding singleSchedLink = null; // existing binding -> update its sync stamp
            ViewSchedule singleSchedule = null;
            // Only a lone schedule can reuse its linked file, and only if that file still exists
            // on disk. Every other case goes through the Save dialog.
            if (scheduleItems.Count == 1)
            {
                singleSchedule = scheduleItems[0].Schedule;
                if (singleSchedule != null)
                {
                    // Link records are keyed by the project key plus the schedule's `UniqueId`.
                    singleSchedLink = ScheduleLinkStore.Load(ProjectLinkStore.GetProjectKey(doc), singleSchedule.UniqueId);
                    if (singleSchedLink != null &&
                        !string.IsNullOrWhiteSpace(singleSchedLink.LinkedFilePath) &&
                        File.Exists(singleSchedLink.LinkedFilePath))
                    {
                        path = singleSchedLink.LinkedFilePath;
                    }
                }
            }

            // Otherwise, use Save As dialog
            if (string.IsNullOrWhiteSpace(path))
            {
                var fileDialog = new SaveFileDialog
                {
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    FileName = BuildSchedulesExportFileName(scheduleItems)
                };
                // Cancelling the dialog exports nothing and changes no link.
                if (fileDialog.ShowDialog() != true) return;
                path = fileDialog.FileName;
                // A new link is created only for a single schedule with no stored path. A stored
                // link whose file is missing goes to the dialog but is not re-pointed to the new
                // path.
                linkThisSchedule = singleSchedule != null
                    && (singleSchedLink == null || string.IsNullOrWhiteSpace(singleSchedLink.LinkedFilePath));
            }

            try
            {
                // The busy state and inline progress are set before the potentially long export
                // starts.
                SetBusy(true);
                ShowProgress(OverlayKind.None);
                UpdateProgress(5, "[step:preparing] Preparing export…");

                // Extract ViewSchedules from ScheduleItems

                var schedules = scheduleItems.Select(x => x.Schedule).ToList();
                bool cleanExport = ChkCleanExportSchedule != null && ChkCleanExportSchedule.IsChecked == true;

                // Receives the merged schedule list, the target path and the Clean Export flag.
                // Each progress report re-shows the inline overlay before updating it.
                ExcelTransferService.ExportMultipleSchedules(doc, schedules, path, reportProgress: (pct, msg) =>
                {
                    // Marshal to UI thread
                    Dispatcher.Invoke(() =>
                    {
                        ShowProgress(OverlayKind.None); // keep main flow inline
                        UpdateProgress(pct, msg);
                    });
                }, cleanMode: cleanExport);
                
                // Busy is cleared before the link bookkeeping, which runs only after a successful
                // export.
                UpdateProgress(100, "Done.");
                SetBusy(false);
                HideProgressLater(700);

                // Register the export as this schedule's linked file (save-as flow only, never Clean Export)
                if (linkThisSchedule && singleSchedule != null && !cleanExport)
                {
                    // Reuses an existing record or creates one. It stores the chosen path as
                    // absolute, the sync time, and the file's write time after the export, then
                    // saves and calls `RebuildWatchers`.
                    try
                    {
                        var key = ProjectLinkStore.GetProjectKey(doc);
                        var link = ScheduleLinkStore.Load(key, singleSchedule.UniqueId) ?? new ScheduleLinkBinding();
                        link.LinkedFilePath = path;
                        link.IsRelativePath = false;
                        link.LastSyncUtc = DateTime.UtcNow;
                        link.FileLastModifiedUtc = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : (DateTime?)null;
                        ScheduleLinkStore.Save(key, singleSchedule.UniqueId, link);
                        RebuildWatchers();

                        // The in-memory binding and link bar change only when this schedule is the
                        // one currently active (case-insensitive `UniqueId` match).
                        if (string.Equals(_activeScheduleUid, singleSchedule.UniqueId, StringComparison.OrdinalIgnoreCase))
                        {
                            _activeScheduleBinding = link;
                            UpdateSchedLinkBarUI();
                        }
                    }
                    catch { /* non-critical */ }
                }
                else if (singleSchedule != null && singleSchedLink != null && !cleanExport && string.Equals(singleSchedLink.LinkedFilePath, path, StringComparison.OrdinalIgnoreCase))
                {
                    // Exported to the existing linked file: refresh its sync stamp in place
                    try
                    {
                        var key = ProjectLinkStore.GetProjectKey(doc);
                        singleSchedLink.LastSyncUtc = DateTime.UtcNow;
                        singleSchedLink.FileLastModifiedUtc = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : (DateTime?)null;
                        ScheduleLinkStore.Save(key, singleSchedule.UniqueId, singleSchedLink);
                        if (string.Equals(_activeScheduleUid, singleSchedule.UniqueId, StringComparison.OrdinalIgnoreCase))
                        {
                            _activeScheduleBinding = singleSchedLink;
                            UpdateSchedLinkBarUI();
                        }
                    }
                    catch { /* non-critical */ }
                }

                // When "open in Excel" is checked, the file is opened through its shell
                // association and the method returns without the completion toast. A launch
                // failure also returns silently.
                if (ChkOpenExcelSchedule.IsChecked == true)
                {
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = path,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                        return;
                    }
                    catch { return; }
                }

                string title = "Export complete";
                // Example: two schedules give "Successfully exported 2 schedules to:" followed by
                // the path.
                string message = $"Successfully exported {schedules.Count} schedule{(schedules.Count == 1 ? "" : "s")} to:\n\n{path}";
                ShowToast(title, message);
            }
            catch (Exception ex)
            {
                // Link records are untouched on failure because they are written only after the
                // export returns. Progress resets to 0 and an error toast is shown.
                SetBusy(false);
                UpdateProgress(0, "Error.");
                ShowToast("Export failed", "The export operation encountered an error:\n\n" + ex.Message);
            }
        }


        /// <summary>
        /// Schedule import reuses the shared import handler with the same sender and arguments.
        /// </summary>
        private void BtnImportSchedule_Click(object sender, RoutedEventArgs e)
        {
            // This now uses the unified Import button (BtnImport_Click)
            BtnImport_Click(sender, e);
        }

        #endregion
        /// <summary>
        /// The Revit event may be raised off the window's thread, so `Close` is run through the
        /// `Dispatcher`, and any exception from closing is swallowed.
        /// </summary>
        private void OnApplicationClosing(object sender, Autodesk.Revit.UI.Events.ApplicationClosingEventArgs e)
        {
            Dispatcher.Invoke(() => { try { Close(); } catch { } });
        }

        private void OnDocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            // Same close path as for application shutdown, triggered when a document is closing.
            Dispatcher.Invoke(() => { try { Close(); } catch { } });
        }
    }
}

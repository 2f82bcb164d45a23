/*
 * Counts sheets that hold no placed view and no schedule instance, and reports them as a cleanup
 * finding that is only fixed by hand. Schedule placement is gathered first into a set of owner
 * sheet ids, then every sheet is tested against its placed views and that set. Placeholder sheets
 * are skipped, and the count covers every empty sheet while at most 300 are listed. Errors on
 * single elements are swallowed so one element cannot stop the scan; cancellation is rethrown and
 * any other failure goes to ErrorMessage.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Checks
{
    /// <summary>Sheets with nothing on them: no placed views and no schedule instances. Flag-only — a sheet
    /// may be a deliberate placeholder the user is still filling in.</summary>
    public sealed class EmptySheetsCheck : IDiagnosticCheck
    {
        public string Id { get { return "empty_sheets"; } }
        public string Title { get { return "Empty sheets"; } }

        public Diagnostic Run(ScanContext ctx)
        {
            // The diagnostic is built first so the no-document path and the error path can both
            // return it with an ErrorMessage set.
            Diagnostic d = new Diagnostic { Id = Id, Title = Title, Severity = DiagnosticSeverity.Cleanup, FixKind = FixKind.ManualOnly };
            Document doc = ctx == null ? null : ctx.Doc;
            if (doc == null) { d.ErrorMessage = "No active document."; return d; }
            try
            {
                // Sheets that have a schedule instance (we cannot always enumerate a sheet's schedules directly).
                HashSet<long> sheetsWithSchedules = new HashSet<long>();
                try
                {
                    foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                    {
                        ScheduleSheetInstance ssi = e as ScheduleSheetInstance;
                        try
                        {
                            // Revision schedules inside a titleblock are skipped, so a titleblock
                            // alone does not make a sheet count as filled.
                            if (ssi.IsTitleblockRevisionSchedule) { continue; }
                            // OwnerViewId is the sheet the schedule sits on. It is stored as a
                            // long to match the sheet-id lookup below.
                            sheetsWithSchedules.Add(IdUtil.ToLong(ssi.OwnerViewId));
                        }
                        catch { }
                    }
                }
                catch { }

                int count = 0;
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
                {
                    ViewSheet s = e as ViewSheet;
                    if (s == null) { continue; }
                    // Placeholder sheets are skipped; if the property throws, the sheet is checked
                    // as normal.
                    try { if (s.IsPlaceholder) { continue; } } catch { }

                    bool hasViews = false;
                    try
                    {
                        // If GetAllPlacedViews throws, hasViews stays false, so the sheet counts
                        // as empty unless a schedule was found on it.
                        System.Collections.Generic.ISet<ElementId> viewIds = s.GetAllPlacedViews();
                        hasViews = viewIds != null && viewIds.Count > 0;
                    }
                    catch { }

                    if (hasViews || sheetsWithSchedules.Contains(IdUtil.ToLong(s.Id))) { continue; }

                    count++;
                    // Listed items stop at MaxItems while the count keeps growing; for example,
                    // 450 empty sheets give a Count of 450 and 300 items.
                    if (d.Items.Count < MaxItems)
                    {
                        string num = null;
                        try { num = s.SheetNumber; } catch { }
                        // The label is 'number - name', or just the name when the sheet number
                        // could not be read.
                        d.Items.Add(new DiagnosticItem { PrimaryId = IdUtil.ToLong(s.Id), Label = (num != null ? num + " - " : "") + ViewSheetUtil.SafeName(s), Category = "Sheet" });
                    }
                }

                if (count > 0) { d.Breakdown.Add(new Breakdown("Sheets with no views or schedules", count)); }
                d.Count = count;
                d.Description = count == 0
                    ? "No empty sheets."
                    : count.ToString() + " sheet(s) have no views or schedules placed.";
                return d;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { d.ErrorMessage = ex.Message; return d; }
        }

        private const int MaxItems = 300;
    }
}

/*
 * Produces a detail table of sheets with no placed views and no schedule on them, skipping
 * placeholder sheets. A first pass collects the owner ids of schedule instances that are not
 * titleblock revision schedules. The sheet pass then reports progress through ctx.Beat and stops
 * with a partial, Cancelled table when the token fires. Failures on a single property fall back to
 * defaults, while any other exception is stored in ErrorMessage and the table is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Details.Providers
{
    public sealed class EmptySheetsDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "empty_sheets"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable();
            t.CheckId = CheckId;
            t.Title = "Empty sheets";
            t.Description = "Sheets with nothing placed on them. Placeholder sheets are excluded.";
            t.Columns.Add(new DetailColumn("Number", "Sheet number", 150, false));
            t.Columns.Add(new DetailColumn("Name", "Sheet name", 0, false));
            t.Columns.Add(new DetailColumn("Titleblock", "Titleblock", 190, false));
            t.Columns.Add(new DetailColumn("Revision", "Current revision", 150, false));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.Actions.Add(new DetailAction("delete_checked", "Delete checked", true,
                "Deletes the ticked sheets. Undo with Ctrl+Z."));

            Document doc = ctx.Doc;
            try
            {
                // Ids of sheets that carry a schedule, so such sheets are treated as non-empty
                // independently of GetAllPlacedViews.
                HashSet<long> scheduleSheets = new HashSet<long>();
                foreach (ScheduleSheetInstance si in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                {
                    try
                    {
                        // A titleblock revision schedule on its own does not make a sheet count as
                        // used.
                        if (si.IsTitleblockRevisionSchedule)
                        {
                            continue;
                        }

                        scheduleSheets.Add(IdUtil.ToLong(si.OwnerViewId));
                    }
                    catch { }
                }

                List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
                int n = 0;
                foreach (ViewSheet sh in sheets)
                {
                    if (ctx.Token.IsCancellationRequested)
                    {
                        t.Cancelled = true;
                        return t;
                    }

                    // Progress counts every sheet, including null ones that are skipped right
                    // after.
                    ctx.Beat(++n, sheets.Count);
                    if (sh == null)
                    {
                        continue;
                    }

                    bool placeholder = false;
                    // If IsPlaceholder throws, the sheet is handled as a normal sheet.
                    try { placeholder = sh.IsPlaceholder; } catch { }
                    if (placeholder)
                    {
                        continue;
                    }

                    // Starts as true, so a sheet whose placed views cannot be read is reported as
                    // empty unless it holds a schedule.
                    bool empty = true;
                    try
                    {
                        ISet<ElementId> placed = sh.GetAllPlacedViews();
                        empty = placed == null || placed.Count == 0;
                    }
                    catch { }
                    if (!empty)
                    {
                        continue;
                    }

                    long id = IdUtil.ToLong(sh.Id);
                    if (scheduleSheets.Contains(id))
                    {
                        continue;
                    }

                    // The row is keyed by the sheet's element id, which lets the delete action
                    // find it.
                    DetailRow r = t.AddRow(id);
                    r.Set("Number", DetailUtil.SafeStr(() => sh.SheetNumber) ?? "");
                    r.Set("Name", DetailUtil.NameOf(sh));
                    r.Set("Titleblock", TitleblockOf(doc, sh));
                    // A missing revision parameter gives "", and a null string result also becomes
                    // "".
                    r.Set("Revision", DetailUtil.SafeStr(delegate {
                        Parameter p = sh.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION);
                        return p == null ? "" : p.AsString();
                    }) ?? "");
                    r.Set("Id", id.ToString());
                }
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
            }

            return t;
        }

        /// <summary>
        /// Searches only elements owned by the sheet and takes the first titleblock instance, so
        /// only one is named even if there are several. Returns "(none)" when the sheet has no
        /// titleblock, and "" on failure or when the type cannot be read.
        /// </summary>
        private static string TitleblockOf(Document doc, ViewSheet sh)
        {
            try
            {
                Element tb = new FilteredElementCollector(doc, sh.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .FirstElement();
                if (tb == null)
                {
                    return "(none)";
                }

                Element sym = doc.GetElement(tb.GetTypeId());
                return DetailUtil.SafeStr(() => sym == null ? null : sym.Name) ?? "";
            }
            catch { }
            return "";
        }
    }
}

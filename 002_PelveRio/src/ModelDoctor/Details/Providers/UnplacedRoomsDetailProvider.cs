/*
 * Lists rooms that have no Location or whose area is not positive, one row each, with number,
 * name, level and a state label. If reading Area throws, the room is treated as area 0 and shown
 * as not enclosed. If reading Location throws, the room is treated as placed. Any other exception
 * stops the scan, keeps the rows built so far and sets ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Details.Providers
{
    /// <summary>
    /// A room with no location is unplaced; one with zero area is unbounded (its boundary segments
    /// do not form a closed loop). Both show in the details.
    /// </summary>
    public sealed class UnplacedRoomsDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "unplaced_rooms"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable { CheckId = CheckId, Title = "Unplaced / unbounded rooms",
                Description = "Unplaced rooms exist only in schedules; unbounded ones report zero area. Both break area calculations." };
            t.Columns.Add(new DetailColumn("Number", "Number", 120));
            t.Columns.Add(new DetailColumn("Name", "Room name", 0, false));
            t.Columns.Add(new DetailColumn("Level", "Level", 150));
            t.Columns.Add(new DetailColumn("State", "State", 170));
            t.Columns.Add(new DetailColumn("Id", "Id", 90, true));
            t.GroupByKeys.Add("State");
            t.GroupByKeys.Add("Level");
            t.Actions.Add(new DetailAction("delete_checked", "Delete checked", true,
                "Deletes the ticked rooms. Undo with Ctrl+Z."));

            Document doc = ctx.Doc;
            try
            {
                // OfType<Room> keeps only Room objects from the category filter's results.
                List<Room> rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                    .OfType<Room>().ToList();
                int i = 0;
                foreach (Room rm in rooms)
                {
                    if (ctx.Token.IsCancellationRequested) { t.Cancelled = true; break; }
                    ctx.Beat(++i, rooms.Count);

                    double area = 0;
                    try { area = rm.Area; } catch { }
                    bool unplaced;
                    try { unplaced = rm.Location == null; } catch { unplaced = false; }
                    // A room is skipped only when it has positive area and a location. Area 0 with
                    // a location gives "Not enclosed (area 0)", while a missing location gives
                    // "Not placed" whatever the area.
                    if (area > 0.0 && !unplaced) continue;

                    long id = rm.Id.ToLong();
                    DetailRow r = t.AddRow(id);
                    // The ?? "" turns a null result from SafeStr into an empty cell.
                    r.Set("Number", DetailUtil.SafeStr(delegate { return rm.Number; }) ?? "");
                    r.Set("Name", DetailUtil.NameOf(rm));
                    // A room with no level shows an empty cell.
                    r.Set("Level", DetailUtil.SafeStr(delegate { return rm.Level == null ? (string)null : rm.Level.Name; }) ?? "");
                    r.Set("State", unplaced ? "Not placed" : "Not enclosed (area 0)");
                    r.Set("Id", id.ToString());
                }
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
            }
            return t;
        }
    }
}

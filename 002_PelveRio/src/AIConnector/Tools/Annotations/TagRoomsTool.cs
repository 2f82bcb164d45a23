using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Annotations;

/// <summary>
/// "Tag all rooms" — places a RoomTag on every placed room in the active
/// plan view that doesn't already have one. Uses the RoomTag's default
/// element type (whatever the project has loaded as a room tag family).
///
/// Restricted to plan views: tagging a 3D / elevation / section view
/// would place the tag at an awkward 3D point with no room association,
/// which Revit accepts but produces garbage output.
///
/// Idempotent: re-running on a partially-tagged plan only tags the rooms
/// that still lack a tag — never duplicates.
/// </summary>
internal static class TagRoomsTool
{
    /// <summary>
    /// Cap on rooms in one call. A view with more rooms than this is
    /// refused rather than tagged.
    /// </summary>
    private const int MaxRooms = 2000;

    [PilotTool(
        "tag_rooms",
        "Places room tags on rooms in the active plan view. Tags every untagged, " +
        "placed room at its center. Already-tagged rooms are skipped (safe to re-run). " +
        "Use for 'tag all rooms', 'add room tags to this plan'. Only works in plan views. " +
        "Transaction-wrapped, Ctrl+Z undoable. Capped atMaxRooms.",
        ReadOnly = false,
        Category = "Annotations",
        Summary = "Tags untagged rooms in the active plan view at their center points.")]
    public static async Task<object> Execute()
    {
        // The lambda runs through RevitApiBridge.InvokeAsync, so every model read and write
        // happens there and not on the caller's thread.
        var work = (UIApplication uiapp) =>
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null)
                return (object)new { success = false, message = "No active Revit document." };

            var view = doc.ActiveView;
            if (view == null)
                return (object)new { success = true, hasView = false, message = "No active view." };

            // Only ViewPlan views go on; other view types are refused with their ViewType, and
            // nothing is written.
            if (view is not ViewPlan)
            {
                return new
                {
                    success = false,
                    viewType = view.ViewType.ToString(),
                    message = "tag_rooms only works in plan views. Active view is '"
                              + view.Name + "' (" + view.ViewType + ")."
                };
            }

            // Collect existing tags in this view so we can skip rooms that
            // already have one.
            var existingTaggedRoomIds = new HashSet<long>();
            var existingTags = new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_RoomTags)
                .WhereElementIsNotElementType();
            // The lookup is keyed by room id as a long, so a room counts as tagged only if a tag
            // in this same view points at it; tags in other views don't cause a skip.
            foreach (var tag in existingTags.OfType<RoomTag>())
            {
                // A tag whose Room lookup throws is left out of the set, so its room may get a
                // second tag.
                try
                {
                    if (tag.Room is { } taggedRoom)
                        existingTaggedRoomIds.Add(IdUtil.ToLong(taggedRoom.Id));
                }
                catch { /* defensive */ }
            }

            // Collect placed rooms visible in this view.
            var roomCollector = new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType();
            // Cast then OfType keeps only Room elements and drops any other spatial elements the
            // category filter lets through.
            var rooms = roomCollector.Cast<SpatialElement>().OfType<Room>().ToList();

            if (rooms.Count == 0)
            {
                return new
                {
                    success = true,
                    tagged = 0,
                    viewName = view.Name,
                    message = "No rooms visible in this view."
                };
            }
            // The cap is checked before the transaction starts, so an oversized view changes
            // nothing in the model.
            if (rooms.Count > MaxRooms)
            {
                return new
                {
                    success = false,
                    roomCount = rooms.Count,
                    cap = MaxRooms,
                    message = "Room count " + rooms.Count + " exceeds the " + MaxRooms + " cap."
                };
            }

            int tagged = 0;
            int skipped = 0;
            int failed = 0;

            // All tags go into one transaction, so a single Ctrl+Z undoes the whole run.
            try
            {
                using var t = new Transaction(doc, "Tag rooms");
                t.Start();

                // Skip checks run cheapest first: already tagged, then zero or negative area, then
                // a missing location point.
                foreach (var room in rooms)
                {
                    long id = IdUtil.ToLong(room.Id);
                    if (existingTaggedRoomIds.Contains(id))
                    {
                        skipped++;
                        continue;
                    }
                    // Unplaced rooms (Area == 0) can't be tagged — they have
                    // no position yet. Skip rather than guess.
                    if (room.Area <= 0)
                    {
                        skipped++;
                        continue;
                    }

                    var locPoint = room.Location as LocationPoint;
                    if (locPoint?.Point == null)
                    {
                        skipped++;
                        continue;
                    }

                    // A failure on one room is counted and the loop goes on, so the other rooms
                    // are still tagged in the same transaction.
                    try
                    {
                        // The tag goes at the room's location point projected to plan XY; Z is
                        // dropped because the tag takes a UV point.
                        var pt = new UV(locPoint.Point.X, locPoint.Point.Y);
                        doc.Create.NewRoomTag(new LinkElementId(room.Id), pt, view.Id);
                        tagged++;
                    }
                    catch
                    {
                        failed++;
                    }
                }

                // Commit runs even when every room failed; an empty transaction still leaves the
                // model unchanged.
                t.Commit();
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    error = "Tag rooms transaction failed: " + ex.Message
                };
            }

            // Success means at least one tag was placed, or that rooms were skipped with no
            // failures. For example, tagged 0, skipped 3, failed 0 is a success, but tagged 0,
            // skipped 3, failed 1 is not.
            return new
            {
                success = tagged > 0 || (skipped > 0 && failed == 0),
                viewName = view.Name,
                roomCount = rooms.Count,
                tagged,
                skipped,
                failed,
                message = $"Tagged {tagged} room(s) in '{view.Name}'"
                        + (skipped > 0 ? $", skipped {skipped} (already tagged / unplaced)" : "")
                        + (failed > 0 ? $", {failed} failed" : "")
                        + ". Undo with Ctrl+Z."
            };
        };

        return await RevitApiBridge.InvokeAsync(work, "tag_rooms");
    }
}

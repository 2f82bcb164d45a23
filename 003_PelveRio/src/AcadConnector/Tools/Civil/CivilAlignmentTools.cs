/*
 * Exposes Civil 3D horizontal alignments to the tool host. One call enumerates them and hands out
 * hex handles. Three others take such a handle back, resolve it to an ObjectId and open the
 * alignment read-only, either to report metadata or to convert between station/offset and world
 * XY. Every method runs as a lambda on the document that AcadApiBridge.InvokeAsync supplies, with
 * a 30000 timeout value. Each opens a transaction only for reading and commits it once the values
 * are read. Bad input and Civil exceptions come back as an anonymous object with success=false and
 * a message, while a single unreadable property falls back to a default instead.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil;

/// <summary>
/// Civil 3D alignment tools. Addressed by persistent hex handle, consistent with the AutoCAD tools. Tolerant reads:
/// any Civil member an older release doesn't support yields its default rather than an error. All Civil operations
/// run via <see cref="AcadApiBridge"/>.
///
/// PointLocation/StationOffset throw at runtime for stations/offsets outside or off the alignment, which the
/// methods catch and report.
/// </summary>
internal static class CivilAlignmentTools
{
    /// <summary>
    /// Upper bound on entries returned by ListAlignments; a 501st readable alignment sets truncated
    /// instead of being added.
    /// </summary>
    private const int MaxResults = 500;

    [PilotTool("list_alignments",
        "List every horizontal alignment in the active CIVIL 3D drawing. Returns each alignment's name, persistent hex handle, " +
        "total length, and starting/ending station. Use the returned handle with get_alignment_info and the station/offset conversion tools. " +
        "Capped at 500 results (truncated=true if more exist).",
        ReadOnly = true, Category = "Civil", Summary = "List all alignments (name, handle, length, stations)")]
    public static Task<object> ListAlignments()
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                var db = doc.Database;
                var civilDoc = CivilApplication.ActiveDocument;
                // A null Civil document is reported before any transaction starts, so
                // GetAlignmentIds is never reached without one.
                if (civilDoc == null) return new { success = false, message = "No active Civil 3D document." };

                var items = new List<object>();
                var truncated = false;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId alignId in civilDoc.GetAlignmentIds())
                    {
                        // Null or erased ids from the id collection are skipped silently and do
                        // not count toward MaxResults.
                        if (alignId.IsNull || alignId.IsErased) continue;
                        // The as-cast yields null for an id that is not an Alignment, and that id
                        // is skipped rather than failing the whole list.
                        var aln = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                        if (aln == null) continue;

                        // The cap is tested only after an alignment is confirmed, so truncated
                        // means at least one more real alignment existed. With exactly 500 the
                        // loop ends normally and truncated stays false; with 501, the 501st trips
                        // this check.
                        if (items.Count >= MaxResults) { truncated = true; break; }

                        string name = null;
                        double length = 0, startStation = 0, endStation = 0;
                        // Each property is read in its own try. One unsupported member leaves just
                        // that field at its default (null name, 0.0 numbers), while the other
                        // fields and the entry itself are still returned. A zero can therefore
                        // mean a real zero or an unreadable value.
                        try { name = ((Autodesk.Civil.DatabaseServices.Entity)aln).Name; } catch { }
                        try { length = aln.Length; } catch { }
                        try { startStation = aln.StartingStation; } catch { }
                        try { endStation = aln.EndingStation; } catch { }

                        // The handle string is the hex form that the other tools pass back to
                        // ResolveHandle, so list output feeds straight into them.
                        items.Add(new
                        {
                            name,
                            handle = ((DBObject)aln).Handle.ToString(),
                            length,
                            startStation,
                            endStation
                        });
                    }
                    // Nothing was opened for write, so committing only ends the read transaction.
                    tr.Commit();
                }

                // When truncated is true, count is the number of items returned, not the number of
                // alignments in the drawing.
                return new { success = true, count = items.Count, truncated, items };
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 30000);
    }

    [PilotTool("get_alignment_info",
        "Get detailed metadata for one CIVIL 3D alignment identified by its hex handle (from list_alignments). " +
        "Returns name, total length, starting/ending station, and the alignment entity (sub-entity) count when available.",
        ReadOnly = true, Category = "Civil", Summary = "Read one alignment's name, length, stations, entity count")]
    public static Task<object> GetAlignmentInfo(
        [PilotParam("Persistent hex handle of the alignment (from list_alignments).")] string handle)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                // An empty or whitespace handle is rejected before the database is touched.
                if (string.IsNullOrWhiteSpace(handle)) return new { success = false, message = "handle is required." };

                var db = doc.Database;
                var id = AcadToolHelpers.ResolveHandle(db, handle);
                // A null ObjectId means the handle did not resolve. No Civil document check is
                // made here; the type test below is what rejects anything that is not an
                // alignment.
                if (id.IsNull) return new { success = false, message = $"No object found for handle '{handle}'." };

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var aln = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    // Returning inside the using disposes the transaction without Commit, which
                    // aborts it; nothing was opened for write.
                    if (aln == null) return new { success = false, message = $"Handle '{handle}' is not an alignment." };

                    string name = null;
                    double length = 0, startStation = 0, endStation = 0;
                    // Same tolerant reads as the list: a member that throws leaves its field at
                    // null or 0.0 instead of failing the call.
                    try { name = ((Autodesk.Civil.DatabaseServices.Entity)aln).Name; } catch { }
                    try { length = aln.Length; } catch { }
                    try { startStation = aln.StartingStation; } catch { }
                    try { endStation = aln.EndingStation; } catch { }

                    // Sub-entity of an alignment = its geometry elements (lines/curves/spirals). Surface as a count.
                    int? entityCount = null;
                    // A null here, rather than 0, tells the caller the element count was
                    // unavailable, as distinct from an alignment with no elements.
                    try { entityCount = aln.Entities.Count; } catch { entityCount = null; }

                    tr.Commit();

                    // The handle is taken from the object's own Handle.ToString rather than
                    // echoing the caller's text.
                    return new
                    {
                        success = true,
                        name,
                        handle = ((DBObject)aln).Handle.ToString(),
                        length,
                        startStation,
                        endStation,
                        entityCount
                    };
                }
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 30000);
    }

    [PilotTool("alignment_station_offset_to_point",
        "Convert a (station, offset) along a CIVIL 3D alignment into world coordinates. Station and offset are doubles in drawing units; " +
        "positive offset is to the left of the alignment direction, negative to the right. Returns the world point as {x,y,z}. " +
        "Use list_alignments to get the alignment handle.",
        ReadOnly = true, Category = "Civil", Summary = "Station+offset on an alignment -> world XY point")]
    public static Task<object> AlignmentStationOffsetToPoint(
        [PilotParam("Persistent hex handle of the alignment (from list_alignments).")] string handle,
        [PilotParam("Station along the alignment, in drawing units.")] double station,
        [PilotParam("Offset from the alignment centerline, in drawing units (positive = left, negative = right).")] double offset)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(handle)) return new { success = false, message = "handle is required." };

                var db = doc.Database;
                var id = AcadToolHelpers.ResolveHandle(db, handle);
                if (id.IsNull) return new { success = false, message = $"No object found for handle '{handle}'." };

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var aln = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (aln == null) return new { success = false, message = $"Handle '{handle}' is not an alignment." };

                    // PointLocation writes its result through these ref arguments; their starting
                    // zeros are returned only if the call succeeds.
                    double ptX = 0, ptY = 0;
                    try
                    {
                        // A station before StartingStation or past EndingStation makes this throw.
                        // The inner catch turns that into a specific message, and the outer catch
                        // still covers the handle and transaction steps.
                        aln.PointLocation(station, offset, ref ptX, ref ptY);
                    }
                    catch (System.Exception ex)
                    {
                        return new { success = false, message = "PointLocation failed (station may be outside the alignment range): " + ex.Message };
                    }

                    // Z is fixed at 0 because PointLocation yields only X and Y; the Point3d only
                    // shapes the {x,y,z} result.
                    var world = new Autodesk.AutoCAD.Geometry.Point3d(ptX, ptY, 0);

                    tr.Commit();

                    // Station and offset are echoed as given, so the caller can pair each input
                    // with its world point.
                    return new
                    {
                        success = true,
                        handle = ((DBObject)aln).Handle.ToString(),
                        station,
                        offset,
                        point = new { x = world.X, y = world.Y, z = world.Z }
                    };
                }
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 30000);
    }

    [PilotTool("alignment_point_to_station_offset",
        "Convert a world XY location into the (station, offset) of the nearest point on a CIVIL 3D alignment. Returns station and offset " +
        "as doubles in drawing units (offset positive = left of the alignment direction, negative = right). Use list_alignments to get the alignment handle.",
        ReadOnly = true, Category = "Civil", Summary = "World XY -> station+offset on an alignment")]
    public static Task<object> AlignmentPointToStationOffset(
        [PilotParam("Persistent hex handle of the alignment (from list_alignments).")] string handle,
        [PilotParam("World X coordinate, in drawing units.")] double x,
        [PilotParam("World Y coordinate, in drawing units.")] double y)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(handle)) return new { success = false, message = "handle is required." };

                var db = doc.Database;
                var id = AcadToolHelpers.ResolveHandle(db, handle);
                if (id.IsNull) return new { success = false, message = $"No object found for handle '{handle}'." };

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var aln = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (aln == null) return new { success = false, message = $"Handle '{handle}' is not an alignment." };

                    // StationOffset fills these through ref; they are returned only when that call
                    // succeeds.
                    double station = 0, offset = 0;
                    try
                    {
                        // A point that does not project onto the alignment makes this throw, and
                        // it is reported with its own message instead of the generic outer one.
                        aln.StationOffset(x, y, ref station, ref offset);
                    }
                    catch (System.Exception ex)
                    {
                        return new { success = false, message = "StationOffset failed (the point may not project onto the alignment): " + ex.Message };
                    }

                    // Read-only work, so Commit just ends the transaction.
                    tr.Commit();

                    // The input x,y are echoed under point; no z is taken or returned because the
                    // conversion works in plan only.
                    return new
                    {
                        success = true,
                        handle = ((DBObject)aln).Handle.ToString(),
                        point = new { x, y },
                        station,
                        offset
                    };
                }
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 30000);
    }
}

/*
 * Two tools build cross-section sampling on a Civil 3D alignment. The first creates an empty
 * sample line group tied to an alignment handle. The second fills an existing group with sample
 * lines at evenly spaced stations. Each tool runs its body through AcadApiBridge.InvokeAsync with
 * the active document and does its writes inside one transaction. Failures come back as an { ok =
 * false, error } object instead of being thrown. The group handle that the first tool returns is
 * the input the second tool expects.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil
{
    internal static class CivilSampleLineTools
    {
        [PilotTool("create_sample_line_group", "CIVIL 3D: create a sample line group on an alignment (the container for cross-section sample lines). Give the alignment's hex handle and a name. Add sample lines with add_sample_lines_by_interval. Returns the new group's hex handle.",
            ReadOnly = false, Category = "Civil", Summary = "Create a sample line group on an alignment")]
        public static Task<object> CreateSampleLineGroup(
            [PilotParam("Hex handle of the alignment (from list_alignments).")] string alignmentHandle,
            [PilotParam("Name for the new sample line group.")] string name)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(name)) return new { ok = false, error = "name is required." };
                    var db = doc.Database;
                    // The Civil document check runs before any transaction is opened, so a plain
                    // AutoCAD drawing gets an error without the database being touched.
                    if (CivilDocument.GetCivilDocument(db) == null) return new { ok = false, error = "No active Civil 3D document." };

                    using var tr = db.TransactionManager.StartTransaction();
                    var alId = AcadToolHelpers.ResolveHandle(db, alignmentHandle);
                    // The handle must resolve and open as an Alignment. Anything else, including a
                    // null id, returns an error before SampleLineGroup.Create is called, and the
                    // transaction is disposed without Commit.
                    if (alId.IsNull || tr.GetObject(alId, OpenMode.ForRead) is not Alignment)
                        return new { ok = false, error = "alignmentHandle is not an alignment." };

                    var groupId = SampleLineGroup.Create(name, alId);
                    var group = tr.GetObject(groupId, OpenMode.ForRead) as SampleLineGroup;
                    // When the cast succeeds the handle is read from the opened group, otherwise
                    // straight from the ObjectId, so a handle string is returned either way.
                    string result = group != null ? group.Handle.ToString() : groupId.Handle.ToString();
                    tr.Commit();
                    // name is echoed exactly as supplied, without trimming.
                    return new { ok = true, handle = result, name };
                }
                catch (Exception ex) { return new { ok = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("add_sample_lines_by_interval", "CIVIL 3D: add sample lines to a sample line group at a fixed station interval, from startStation to endStation (drawing units). Give the group's hex handle (from create_sample_line_group). Returns how many sample lines were created. Capped at 2000 lines.",
            ReadOnly = false, Category = "Civil", Summary = "Add sample lines at a station interval")]
        public static Task<object> AddSampleLinesByInterval(
            [PilotParam("Hex handle of the sample line group.")] string sampleLineGroupHandle,
            [PilotParam("Start station (drawing units).")] double startStation,
            [PilotParam("End station (drawing units).")] double endStation,
            [PilotParam("Station interval between sample lines (drawing units).")] double interval)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    // A zero or negative interval is rejected because the station loop below could
                    // then never pass endStation.
                    if (interval <= 0) return new { ok = false, error = "interval must be > 0." };
                    if (endStation < startStation) return new { ok = false, error = "endStation must be >= startStation." };
                    // The count is computed before the drawing is opened, so oversized requests
                    // fail early. Start 0, end 100, interval 10 gives (long)(100 / 10) + 1 = 11
                    // lines at 0, 10, ... 100. With end 95 it gives (long)9.5 + 1 = 10.
                    long count = (long)((endStation - startStation) / interval) + 1;
                    if (count > 2000) return new { ok = false, error = "Too many sample lines (" + count + "). Increase the interval or narrow the range (max 2000)." };

                    var db = doc.Database;
                    using var tr = db.TransactionManager.StartTransaction();
                    var groupId = AcadToolHelpers.ResolveHandle(db, sampleLineGroupHandle);
                    // A null, erased or non-group id is refused with the same message before any
                    // sample line is attempted.
                    if (groupId.IsNull || groupId.IsErased || tr.GetObject(groupId, OpenMode.ForRead) is not SampleLineGroup)
                        return new { ok = false, error = "sampleLineGroupHandle is not a sample line group." };

                    int created = 0, failed = 0;
                    double sta = startStation;
                    // The 1e-6 slack lets the last station land on endStation even when repeated
                    // addition drifts just above it. For example, start 0, interval 0.1, end 0.3:
                    // the third step gives 0.30000000000000004, which is still admitted.
                    while (sta <= endStation + 1e-6)
                    {
                        try
                        {
                            // Names use invariant culture with up to three decimals, so station
                            // 12.5 becomes "SL 12.5" and station 10 becomes "SL 10".
                            SampleLine.Create("SL " + sta.ToString("0.###", CultureInfo.InvariantCulture), groupId, sta);
                            created++;
                        }
                        catch { failed++; }
                        sta += interval;
                    }
                    // The transaction commits even when some stations failed, keeping every line
                    // that was created.
                    tr.Commit();
                    return new { ok = true, handle = sampleLineGroupHandle, createdCount = created, failedCount = failed };
                }
                catch (Exception ex) { return new { ok = false, error = ex.Message }; }
            }, 30000);
        }
    }
}

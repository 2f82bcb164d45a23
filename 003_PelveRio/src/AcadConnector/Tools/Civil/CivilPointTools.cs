/*
 * Lists, inspects and creates Civil 3D COGO points, and lists point groups. Each public method
 * hands a lambda to AcadApiBridge.InvokeAsync and returns the anonymous object that lambda
 * produces. Each lambda opens one database transaction, reads or creates objects through it, and
 * commits. It returns an object whose success flag is true, or false with the exception message
 * when anything throws. Identifiers leave as handle strings: the list methods emit them, and
 * GetCogoPointInfo resolves one back through AcadToolHelpers.ResolveHandle. Both list methods
 * share MaxResults as a cap and set a truncated flag when it is hit, rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil
{
    /// <summary>
    /// Civil 3D coordinate-geometry (COGO) point read / create tools. Every AutoCAD object access runs on the main thread via
    /// <see cref="AcadApiBridge.InvokeAsync{T}(Func{Document, T}, int, bool)"/>; handles are returned as AutoCAD hex handle
    /// strings so they can be echoed back to get_cogo_point_info.
    /// </summary>
    internal static class CivilPointTools
    {
        /// <summary>
        /// Upper bound on entries returned by each list method. Once the list holds this many, the
        /// next qualifying id sets truncated and ends the loop instead of adding more.
        /// </summary>
        private const int MaxResults = 500;

        [PilotTool("list_cogo_points", "CIVIL 3D: list the drawing's COGO points. For each point returns its hex handle, point number, easting, northing, elevation, and raw description. Use this to census survey/design points before inspecting or editing one. Capped at 500 results (truncated=true if more exist).",
            ReadOnly = true, Category = "Civil",
            Summary = "List all COGO points (number, E/N, elevation, description)")]
        public static Task<object> ListCogoPoints()
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    var db = doc.Database;
                    // The point collection is read from the active Civil 3D document, and its ids
                    // are opened through the transaction started on doc's database below.
                    var civilDoc = CivilApplication.ActiveDocument;

                    var list = new List<object>();
                    bool truncated = false;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Ids are walked in collection order, so when the list is truncated the
                        // points returned are the first readable ones in that order.
                        foreach (ObjectId id in civilDoc.CogoPoints)
                        {
                            // Null and erased ids are skipped before the cap check, so they never
                            // count toward the cap or trigger truncation.
                            if (id.IsNull || id.IsErased) continue;
                            // The cap is checked before the object is opened. With 500 entries
                            // already listed, any further live id sets truncated, even one that
                            // would not open as a CogoPoint.
                            if (list.Count >= MaxResults) { truncated = true; break; }

                            // The as cast yields null for an object of another type, which the
                            // next line skips instead of failing the whole listing.
                            var pt = tr.GetObject(id, OpenMode.ForRead) as CogoPoint;
                            if (pt == null) continue;

                            // A property read that throws drops only this point. It is not
                            // counted, so count reflects only the points actually listed.
                            try
                            {
                                list.Add(new
                                {
                                    handle = pt.Handle.ToString(),
                                    pointNumber = (uint)pt.PointNumber,
                                    easting = pt.Easting,
                                    northing = pt.Northing,
                                    elevation = pt.Elevation,
                                    rawDescription = pt.RawDescription
                                });
                            }
                            catch { /* inaccessible property — skip */ }
                        }
                        // The commit only ends the transaction; every object here was opened
                        // ForRead.
                        tr.Commit();
                    }

                    // count equals the number of entries in points, and truncated tells the caller
                    // that more points exist than were returned.
                    return new { success = true, count = list.Count, truncated, points = list };
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("get_cogo_point_info", "CIVIL 3D: return full details for a single COGO point addressed by its hex handle: point number, location {x,y,z} in drawing units, elevation, raw description and full description. Get the handle from list_cogo_points.",
            ReadOnly = true, Category = "Civil",
            Summary = "Inspect one COGO point by handle")]
        public static Task<object> GetCogoPointInfo(
            [PilotParam("Hex handle of the COGO point (from list_cogo_points).")] string handle)
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    // Blank input is rejected before any database work, giving a specific message
                    // instead of a resolution failure.
                    if (string.IsNullOrWhiteSpace(handle))
                        return new { success = false, error = "handle is required." };

                    var db = doc.Database;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // The resolved id is checked for null and for an erased object; either
                        // case returns the same not-found error.
                        var id = AcadToolHelpers.ResolveHandle(db, handle);
                        if (id.IsNull || id.IsErased)
                            return new { success = false, error = $"No object found for handle '{handle}'." };

                        // A handle to some other kind of object opens but casts to null, which
                        // gives the distinct "not a COGO point" error.
                        var pt = tr.GetObject(id, OpenMode.ForRead) as CogoPoint;
                        if (pt == null)
                            return new { success = false, error = $"Handle '{handle}' is not a COGO point." };

                        var loc = pt.Location;
                        // The result is built while the point is still open in the transaction, so
                        // every property is read before Commit and disposal.
                        var result = new
                        {
                            success = true,
                            handle = pt.Handle.ToString(),
                            pointNumber = (uint)pt.PointNumber,
                            location = new { x = loc.X, y = loc.Y, z = loc.Z },
                            elevation = pt.Elevation,
                            rawDescription = pt.RawDescription,
                            fullDescription = pt.FullDescription
                        };
                        tr.Commit();
                        return result;
                    }
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("create_cogo_point", "CIVIL 3D: create a new COGO point at (x, y, elevation) in drawing units with an optional raw description. The point number is auto-assigned by the drawing's point settings. Returns the new point's hex handle and assigned point number.",
            ReadOnly = false, Category = "Civil",
            Summary = "Create a COGO point at X/Y/elevation")]
        public static Task<object> CreateCogoPoint(
            [PilotParam("Easting / X coordinate (drawing units).")] double x,
            [PilotParam("Northing / Y coordinate (drawing units).")] double y,
            [PilotParam("Elevation / Z (drawing units).")] double elevation,
            [PilotParam("Optional raw description for the point. Leave empty for none.", Required = false)] string description = null)
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    // New points are added to the active Civil 3D document's point collection, and
                    // the new object is then opened through the transaction on doc's database.
                    var db = doc.Database;
                    var civilDoc = CivilApplication.ActiveDocument;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var collection = civilDoc.CogoPoints;
                        // Add receives the location as a Point3d with elevation as Z and returns
                        // the new ObjectId. No point number is supplied here; it is read back from
                        // the created point below.
                        var newId = collection.Add(new Point3d(x, y, elevation), true);
                        // Returning here skips Commit, so disposing the transaction rolls back
                        // anything it held.
                        if (newId.IsNull)
                            return new { success = false, error = "Failed to create COGO point." };

                        // Opened ForWrite because the description may be assigned on the next
                        // lines.
                        var newPoint = tr.GetObject(newId, OpenMode.ForWrite) as CogoPoint;
                        // A null or empty description leaves the point without one. A value whose
                        // assignment throws is swallowed, so the call still reports success and
                        // the point keeps no description.
                        if (newPoint != null && !string.IsNullOrEmpty(description))
                        {
                            try { newPoint.RawDescription = description; }
                            catch { }
                        }

                        // If the id does not open as a CogoPoint, the handle falls back to the
                        // id's own handle and pointNumber to 0. A 0 in the result therefore means
                        // the number was not read.
                        string handle = newPoint != null ? newPoint.Handle.ToString() : newId.Handle.ToString();
                        uint pointNumber = (uint)(newPoint != null ? newPoint.PointNumber : 0);

                        // Commit makes the new point and its description persist. An exception
                        // thrown before this line discards both.
                        tr.Commit();
                        // location echoes the input arguments; it is not read back from the
                        // created point.
                        return new
                        {
                            success = true,
                            handle,
                            pointNumber,
                            location = new { x, y, z = elevation }
                        };
                    }
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("list_point_groups", "CIVIL 3D: list the drawing's point groups. For each group returns its name, hex handle and the number of COGO points it contains (pointCount is -1 if the count could not be read). Capped at 500 results (truncated=true if more exist).",
            ReadOnly = true, Category = "Civil", Summary = "List point groups with membership counts")]
        public static Task<object> ListPointGroups()
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    var db = doc.Database;
                    var civilDoc = CivilApplication.ActiveDocument;

                    var list = new List<object>();
                    bool truncated = false;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in civilDoc.PointGroups)
                        {
                            // As in ListCogoPoints, dead ids are skipped before the cap test. The
                            // 501st live id sets truncated whether or not it opens as a
                            // PointGroup.
                            if (id.IsNull || id.IsErased) continue;
                            if (list.Count >= MaxResults) { truncated = true; break; }

                            var pg = tr.GetObject(id, OpenMode.ForRead) as PointGroup;
                            if (pg == null) continue;

                            // -1 marks an unreadable count. It is preset and reassigned in the
                            // catch, so a throwing GetPointNumbers yields -1 instead of aborting
                            // the listing. Example: a group holding 12 point numbers reports 12,
                            // and one whose call throws reports -1.
                            int pointCount = -1;
                            try { pointCount = pg.GetPointNumbers().Length; }
                            catch { pointCount = -1; }

                            string name;
                            // An unreadable name is reported as null, but the group is still
                            // listed with its handle and count.
                            try { name = pg.Name; } catch { name = null; }

                            list.Add(new
                            {
                                handle = pg.Handle.ToString(),
                                name,
                                pointCount
                            });
                        }
                        tr.Commit();
                    }

                    // The same cap and truncated flag as in list_cogo_points apply, with the
                    // entries under the key groups.
                    return new { success = true, count = list.Count, truncated, groups = list };
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }
    }
}

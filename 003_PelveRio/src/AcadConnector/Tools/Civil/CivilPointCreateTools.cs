/*
 * Two Civil 3D write tools that add COGO data to the active drawing. One imports points from a
 * file using a point-file format defined in the drawing; the other creates a point group,
 * optionally filtered by raw description. Both check their inputs first, open one transaction, and
 * commit only after the Civil call succeeds. Any exception becomes an ok=false result, with the
 * transaction disposed uncommitted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil
{
    internal static class CivilPointCreateTools
    {
        /// <summary>
        /// Validates the path and format name, looks up the named format among the drawing's
        /// point-file formats, and returns the count that ImportPoints reports.
        /// </summary>
        [PilotTool("import_points_from_file", "CIVIL 3D: bulk-import COGO points from an ASCII point file. Give the full file path and the exact point-file FORMAT name as defined in the drawing (e.g. 'PNEZD (comma delimited)', 'PENZD (comma delimited)', 'PNEZD (space delimited)'). The format governs column order (P=point#, N=northing, E=easting, Z=elevation, D=description). Returns how many points were imported. Survey/design data-in.", ReadOnly = false, Category = "Civil", Summary = "Bulk-import COGO points from a point file")]
        public static Task<object> ImportPointsFromFile(
            [PilotParam("Full path to the point file (e.g. C:\\data\\points.txt).")] string filePath,
            [PilotParam("Point-file format name as named in Civil 3D, e.g. 'PNEZD (comma delimited)'.")] string formatName)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(filePath))
                        return new { ok = false, error = "filePath is required." } as object;
                    // File.Exists also returns false for paths it cannot check, such as malformed
                    // ones, and those get the same "File not found" message.
                    if (!File.Exists(filePath))
                        return new { ok = false, error = "File not found: " + filePath } as object;
                    if (string.IsNullOrWhiteSpace(formatName))
                        return new { ok = false, error = "formatName is required (e.g. 'PNEZD (comma delimited)')." } as object;

                    var db  = doc.Database;
                    var civ = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
                    if (civ == null)
                        return new { ok = false, error = "No active Civil 3D document." } as object;

                    // With a using declaration, the transaction lives until the end of the try
                    // block. An exception from ImportPoints therefore disposes it uncommitted
                    // before the catch builds the error result.
                    using var tr = db.TransactionManager.StartTransaction();

                    var formats = Autodesk.Civil.DatabaseServices.PointFileFormatCollection.GetPointFileFormats(db);

                    Autodesk.Civil.DatabaseServices.PointFileFormat fmt = null;
                    // An unknown format name may surface either as an exception or as null, and
                    // both are treated as "not defined".
                    try { fmt = formats[formatName]; } catch { fmt = null; }

                    if (fmt == null)
                    {
                        var have = new List<string>();
                        try
                        {
                            // If enumerating the formats throws partway, the names gathered so far
                            // are still returned in availableFormats, so the list can be
                            // incomplete.
                            for (int i = 0; i < formats.Count; i++) have.Add(formats[i].Name);
                        }
                        catch { /* enumeration best-effort */ }
                        return new { ok = false, error = "Point file format '" + formatName + "' is not defined in this drawing.", availableFormats = have } as object;
                    }

                    // The import runs against the Civil document's CogoPoints collection, and its
                    // uint result is passed back unchanged as imported.
                    uint imported = civ.CogoPoints.ImportPoints(filePath, fmt);
                    tr.Commit();
                    return new { ok = true, imported = imported, file = filePath, format = formatName } as object;
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = ex.Message } as object;
                }
            }, 30000);
        }

        /// <summary>
        /// Adds a point group under the given name. When a filter is supplied, it sets a
        /// raw-description query on the group so matching points are included.
        /// </summary>
        [PilotTool("create_point_group", "CIVIL 3D: create a point group. If rawDescriptionFilter is given, the group auto-includes COGO points whose RAW description matches (wildcards allowed, e.g. 'TREE*', or a comma list 'EP,BC'). Leave it empty for an empty group you fill later. Returns the new group's hex handle.", ReadOnly = false, Category = "Civil", Summary = "Create a point group (optional raw-description filter)")]
        public static Task<object> CreatePointGroup(
            [PilotParam("Name for the new point group.")] string name,
            [PilotParam("Optional raw-description filter, wildcards allowed (e.g. 'TREE*'). Empty = empty group.", Required = false)] string rawDescriptionFilter = null)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(name))
                        return new { ok = false, error = "name is required." } as object;

                    var db  = doc.Database;
                    var civ = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
                    if (civ == null)
                        return new { ok = false, error = "No active Civil 3D document." } as object;

                    using var tr = db.TransactionManager.StartTransaction();

                    // Add on the Civil document's point-group collection
                    var groupId = civ.PointGroups.Add(name);

                    // A null, empty or whitespace filter skips the query entirely, leaving a group
                    // with no query set.
                    if (!string.IsNullOrWhiteSpace(rawDescriptionFilter))
                    {
                        // The group must be opened ForWrite, because SetQuery changes it.
                        var group = tr.GetObject(groupId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.PointGroup;
                        if (group != null)
                        {
                            try
                            {
                                var q = new Autodesk.Civil.DatabaseServices.StandardPointGroupQuery();
                                q.IncludeRawDescriptions = rawDescriptionFilter;
                                // If building or applying the query throws, the group is still
                                // kept and committed, and the result reports ok=true with no sign
                                // that the filter was dropped.
                                group.SetQuery(q);
                            }
                            catch { /* leave the group unfiltered */ }
                        }
                    }

                    string handle = null;
                    // The group is opened again ForRead to read its handle. If that cast fails,
                    // the handle comes straight from the ObjectId instead.
                    var g2 = tr.GetObject(groupId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.PointGroup;
                    if (g2 != null)
                        handle = g2.Handle.ToString();
                    else
                        handle = groupId.Handle.ToString();

                    tr.Commit();
                    // name echoes the requested name. Unlike create_pipe_network, no adjusted name
                    // is read back from the collection.
                    return new { ok = true, groupHandle = handle, name = name } as object;
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = ex.Message } as object;
                }
            }, 30000);
        }
    }
}

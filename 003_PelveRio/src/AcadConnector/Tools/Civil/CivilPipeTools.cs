/*
 * Read-only pipe-network tools that chain by handle: list_pipe_networks yields network handles,
 * get_network_parts turns one into pipe and structure handles, and get_pipe_info or
 * get_structure_info read a single part. Each tool runs its work through
 * AcadApiBridge.InvokeAsync, opens its own transaction, reads objects ForRead, commits, and
 * returns an anonymous object whose ok flag tells success from failure. Individual Civil
 * properties are read inside their own try blocks, so one property that throws becomes null in the
 * result instead of failing the whole call. Lists are capped by MaxResults and flagged when cut
 * short.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil
{
    internal static class CivilPipeTools
    {
        /// <summary>
        /// Cap on items per returned list; it applies to the network list, and separately to each
        /// of the pipe and structure arrays of one network.
        /// </summary>
        private const int MaxResults = 500;

        /// <summary>
        /// Walks every network id of the active Civil document and records its handle, name, pipe
        /// count and structure count, stopping after MaxResults networks.
        /// </summary>
        [PilotTool("list_pipe_networks", "List all gravity pipe networks in the active Civil 3D drawing. For each network returns its name, hex handle, pipe count and structure count. Use get_network_parts to drill into a specific network's pipes and structures.", ReadOnly = true, Category = "Civil", Summary = "List Civil 3D pipe networks with part counts")]
        public static Task<object> ListPipeNetworks()
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    var db = doc.Database;
                    // The Civil document comes from CivilApplication.ActiveDocument, while objects
                    // are opened through the transaction of doc.Database.
                    var civ = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

                    var items = new List<object>();
                    bool truncated = false;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in civ.GetPipeNetworkIds())
                        {
                            // Null or erased ids are skipped before opening, and ids that do not
                            // open as a Network are skipped too, so neither counts toward the cap.
                            if (id.IsNull || id.IsErased) continue;
                            var net = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Network;
                            if (net == null) continue;

                            // The cap is tested only once a valid network is in hand, so truncated
                            // becomes true only if a 501st readable network exists. With exactly
                            // 500 networks, the loop ends normally and truncated stays false.
                            if (items.Count >= MaxResults) { truncated = true; break; }

                            string name = null;
                            try { name = net.Name; } catch { name = null; }

                            int pipeCount = 0;
                            // A network whose pipe or structure ids cannot be read is still
                            // listed, with a count of 0. So a zero here does not prove the network
                            // is empty.
                            try { pipeCount = net.GetPipeIds().Count; } catch { pipeCount = 0; }

                            int structCount = 0;
                            try { structCount = net.GetStructureIds().Count; } catch { structCount = 0; }

                            items.Add(new
                            {
                                handle = net.Handle.ToString(),
                                name = name,
                                pipeCount = pipeCount,
                                structureCount = structCount
                            });
                        }

                        // Nothing was opened for write, so committing only ends the read
                        // transaction.
                        tr.Commit();
                    }

                    // count is the number of networks returned, which is at most MaxResults, not
                    // the total in the drawing when truncated is true.
                    return new
                    {
                        ok = true,
                        count = items.Count,
                        truncated = truncated,
                        networks = items
                    } as object;
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = ex.Message } as object;
                }
            }, 30000);
        }

        /// <summary>
        /// Resolves a network handle, then collects the handle and name of each of its pipes and
        /// each of its structures into two separately capped arrays.
        /// </summary>
        [PilotTool("get_network_parts", "List the pipes and structures of one gravity pipe network, addressed by the network's hex handle (from list_pipe_networks). Returns two arrays — pipes and structures — each item carrying its hex handle and name. Each array is capped at 500 items (pipesTruncated / structuresTruncated=true if more exist).", ReadOnly = true, Category = "Civil", Summary = "List a pipe network's pipes and structures")]
        public static Task<object> GetNetworkParts(
            [PilotParam("Hex handle of the pipe network to inspect (from list_pipe_networks).")] string networkHandle)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(networkHandle))
                        return new { ok = false, error = "networkHandle is required." } as object;

                    var db = doc.Database;

                    var pipes = new List<object>();
                    var structs = new List<object>();
                    bool pipesTrunc = false;
                    bool structTrunc = false;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, networkHandle);
                        // Returning from inside the using block disposes the transaction without
                        // Commit. Since nothing was changed, this only ends the read.
                        if (id.IsNull || id.IsErased)
                            return new { ok = false, error = "No object found for handle '" + networkHandle + "'." } as object;

                        // The 'as' cast lets a handle that names some other kind of object produce
                        // a distinct "is not a pipe network" error, rather than an exception.
                        var net = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Network;
                        if (net == null)
                            return new { ok = false, error = "Handle '" + networkHandle + "' is not a pipe network." } as object;

                        // Pipes
                        ObjectIdCollection pipeIds = null;
                        // If the pipe id list cannot be read, the pipes array stays empty and the
                        // structure pass still runs.
                        try { pipeIds = net.GetPipeIds(); } catch { pipeIds = null; }
                        if (pipeIds != null)
                        {
                            foreach (ObjectId pid in pipeIds)
                            {
                                if (pid.IsNull || pid.IsErased) continue;
                                // Each array has its own cap and flag, so pipes can be truncated
                                // while structures are complete, or the other way round.
                                if (pipes.Count >= MaxResults) { pipesTrunc = true; break; }

                                var pipe = tr.GetObject(pid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Pipe;
                                if (pipe == null) continue;

                                string pipeName = null;
                                try { pipeName = pipe.Name; } catch { pipeName = null; }

                                pipes.Add(new
                                {
                                    handle = pipe.Handle.ToString(),
                                    name = pipeName
                                });
                            }
                        }

                        // Structures
                        ObjectIdCollection structIds = null;
                        // Failure to read the structure ids leaves structures empty without
                        // affecting the pipes already gathered.
                        try { structIds = net.GetStructureIds(); } catch { structIds = null; }
                        if (structIds != null)
                        {
                            foreach (ObjectId sid in structIds)
                            {
                                if (sid.IsNull || sid.IsErased) continue;
                                if (structs.Count >= MaxResults) { structTrunc = true; break; }

                                var st = tr.GetObject(sid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Structure;
                                if (st == null) continue;

                                string stName = null;
                                try { stName = st.Name; } catch { stName = null; }

                                structs.Add(new
                                {
                                    handle = st.Handle.ToString(),
                                    name = stName
                                });
                            }
                        }

                        tr.Commit();
                    }

                    // networkHandle echoes the caller's string as given, not the handle re-read
                    // from the object. The counts are the lengths of the returned arrays, not the
                    // network's full totals.
                    return new
                    {
                        ok = true,
                        networkHandle = networkHandle,
                        pipeCount = pipes.Count,
                        structureCount = structs.Count,
                        pipesTruncated = pipesTrunc,
                        structuresTruncated = structTrunc,
                        pipes = pipes,
                        structures = structs
                    } as object;
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = ex.Message } as object;
                }
            }, 30000);
        }

        /// <summary>
        /// Reads one pipe's name, inner diameter or width, length and endpoints, and derives invert
        /// elevations from them. Every value is individually nullable.
        /// </summary>
        [PilotTool("get_pipe_info", "Read the engineering properties of a single pipe addressed by its hex handle (from get_network_parts): name, inner diameter or width (drawing units), length, and the start/end centerline points as {x,y,z}. Also returns computed start/end invert elevations (centerline Z minus half the inner diameter) when the geometry is available.", ReadOnly = true, Category = "Civil", Summary = "Read one pipe's size, length and endpoints")]
        public static Task<object> GetPipeInfo(
            [PilotParam("Hex handle of the pipe to inspect.")] string handle)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(handle))
                        return new { ok = false, error = "handle is required." } as object;

                    var db = doc.Database;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, handle);
                        if (id.IsNull || id.IsErased)
                            return new { ok = false, error = "No object found for handle '" + handle + "'." } as object;

                        var pipe = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Pipe;
                        if (pipe == null)
                            return new { ok = false, error = "Handle '" + handle + "' is not a pipe." } as object;

                        string pipeName = null;
                        try { pipeName = pipe.Name; } catch { pipeName = null; }

                        // Inner diameter / width — defensive
                        object innerDiameter = null;
                        // innerDiaVal and haveInnerDia keep the numeric value for the invert math,
                        // while innerDiameter is the boxed, possibly null value put in the result.
                        double innerDiaVal = 0.0;
                        bool haveInnerDia = false;
                        try
                        {
                            innerDiaVal = pipe.InnerDiameterOrWidth;
                            innerDiameter = innerDiaVal;
                            haveInnerDia = true;
                        }
                        catch { innerDiameter = null; haveInnerDia = false; }

                        // Length (2D centre-to-centre) — defensive
                        object length = null;
                        // The 2D centre-to-centre length is preferred. The 3D length is tried only
                        // if reading the 2D one throws, so the result does not say which of the
                        // two was returned.
                        try { length = pipe.Length2DCenterToCenter; }
                        catch
                        {
                            try { length = pipe.Length3DCenterToCenter; }
                            catch { length = null; }
                        }

                        // Endpoints — defensive
                        object startPoint = null;
                        double startZ = 0.0;
                        bool haveStart = false;
                        // startZ and haveStart are set before the point object is built, so the
                        // invert step knows whether a usable Z was read.
                        try
                        {
                            var p = pipe.StartPoint;
                            startZ = p.Z;
                            haveStart = true;
                            startPoint = new { x = p.X, y = p.Y, z = p.Z };
                        }
                        catch { startPoint = null; haveStart = false; }

                        object endPoint = null;
                        double endZ = 0.0;
                        bool haveEnd = false;
                        try
                        {
                            var p = pipe.EndPoint;
                            endZ = p.Z;
                            haveEnd = true;
                            endPoint = new { x = p.X, y = p.Y, z = p.Z };
                        }
                        catch { endPoint = null; haveEnd = false; }

                        // Computed inverts
                        object startInvert = null;
                        // An invert is computed only when both the endpoint and the diameter were
                        // read. For example, a start Z of 100.0 with an inner diameter of 0.6
                        // gives 100.0 - 0.3 = 99.7.
                        if (haveStart && haveInnerDia)
                        {
                            try { startInvert = startZ - innerDiaVal / 2.0; }
                            catch { startInvert = null; }
                        }
                        object endInvert = null;
                        if (haveEnd && haveInnerDia)
                        {
                            try { endInvert = endZ - innerDiaVal / 2.0; }
                            catch { endInvert = null; }
                        }

                        // The result is built while the transaction is still open, because
                        // pipe.Handle is read from the opened object.
                        var result = new
                        {
                            ok = true,
                            handle = pipe.Handle.ToString(),
                            name = pipeName,
                            innerDiameter = innerDiameter,
                            length = length,
                            startPoint = startPoint,
                            endPoint = endPoint,
                            startInvert = startInvert,
                            endInvert = endInvert
                        };

                        // The result is assembled before Commit and returned afterwards, from
                        // inside the using block.
                        tr.Commit();
                        return result as object;
                    }
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = ex.Message } as object;
                }
            }, 30000);
        }

        /// <summary>
        /// Reads one structure's name, location, rim elevation and sump elevation, each falling
        /// back to null if reading it throws.
        /// </summary>
        [PilotTool("get_structure_info", "Read the properties of a single pipe-network structure (manhole, inlet, junction, etc.) addressed by its hex handle (from get_network_parts): name, location as {x,y,z}, rim elevation and sump elevation. Each field is read defensively and reported as null if the structure does not expose it.", ReadOnly = true, Category = "Civil", Summary = "Read one structure's location, rim and sump")]
        public static Task<object> GetStructureInfo(
            [PilotParam("Hex handle of the structure to inspect.")] string handle)
        {
            return AcadApiBridge.InvokeAsync(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(handle))
                        return new { ok = false, error = "handle is required." } as object;

                    var db = doc.Database;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var id = AcadToolHelpers.ResolveHandle(db, handle);
                        if (id.IsNull || id.IsErased)
                            return new { ok = false, error = "No object found for handle '" + handle + "'." } as object;

                        var st = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Structure;
                        if (st == null)
                            return new { ok = false, error = "Handle '" + handle + "' is not a structure." } as object;

                        string stName = null;
                        try { stName = st.Name; } catch { stName = null; }

                        // Location — defensive
                        object location = null;
                        // Location is reported as a plain {x,y,z} object so the caller gets the
                        // three coordinates as separate numbers.
                        try
                        {
                            var p = st.Location;
                            location = new { x = p.X, y = p.Y, z = p.Z };
                        }
                        catch { location = null; }

                        object rim = null;
                        // Rim and sump are read independently, so one of them can be present while
                        // the other is null.
                        try { rim = st.RimElevation; } catch { rim = null; }

                        object sump = null;
                        try { sump = st.SumpElevation; } catch { sump = null; }

                        // The structure's own handle is re-read here rather than echoing the input
                        // string.
                        var result = new
                        {
                            ok = true,
                            handle = st.Handle.ToString(),
                            name = stName,
                            location = location,
                            rimElevation = rim,
                            sumpElevation = sump
                        };

                        tr.Commit();
                        return result as object;
                    }
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = ex.Message } as object;
                }
            }, 30000);
        }
    }
}

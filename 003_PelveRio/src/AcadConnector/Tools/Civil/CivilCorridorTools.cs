/*
 * Lists, inspects and rebuilds Civil 3D corridors, addressed by the hex handles that
 * list_corridors returns. Each tool runs its body through AcadApiBridge.InvokeAsync on the
 * supplied document and first checks for an active Civil document. The two per-corridor tools then
 * resolve and type-check the handle inside a transaction. Listing and inspection open corridors
 * read-only and fall back to null or -1 for any property that throws, so partial data still yields
 * success=true. Rebuilding opens the corridor for write, commits only after Rebuild returns, and
 * passes 180000 to the bridge instead of the 30000 the reads use.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil;

/// <summary>
/// Civil 3D corridor tools. Addressed by persistent hex handle, consistent with the AutoCAD tools.
/// Tolerant reads: any Civil member an older release doesn't support yields <c>null</c> / -1 rather than an error.
/// Rebuild can legitimately take a while for large corridors, so it gets a longer timeout.
/// All Civil operations run via <see cref="AcadApiBridge"/>.
/// </summary>
internal static class CivilCorridorTools
{
    /// <summary>
    /// Caps both the corridor list and the per-corridor baseline list, but only the corridor list
    /// reports truncation.
    /// </summary>
    private const int MaxResults = 500;

    [PilotTool("list_corridors",
        "List every Corridor in the active Civil 3D drawing. Returns each corridor's name, hex handle (use it with get_corridor_info / rebuild_corridor) " +
        "and baseline count when available (baselineCount = -1 if it could not be read). Capped at 500 results (truncated=true if more exist).",
        ReadOnly = true, Category = "Civil",
        Summary = "List all corridors with name, handle and baseline count")]
    public static Task<object> ListCorridors()
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                var db = doc.Database;
                var civilDoc = CivilApplication.ActiveDocument;
                if (civilDoc == null) return new { success = false, message = "No active Civil 3D document." };

                var items = new List<object>();
                var truncated = false;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Null or erased ids, and objects that are not a Corridor, are skipped and do
                    // not count toward the cap.
                    foreach (ObjectId corrId in civilDoc.CorridorCollection)
                    {
                        if (corrId.IsNull || corrId.IsErased) continue;
                        var corr = tr.GetObject(corrId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                        if (corr == null) continue;

                        // The cap is tested after a corridor is confirmed: 500 corridors are all
                        // returned with truncated=false, while a 501st sets truncated and ends the
                        // loop.
                        if (items.Count >= MaxResults) { truncated = true; break; }

                        string name;
                        try { name = ((Autodesk.Civil.DatabaseServices.Entity)corr).Name; } catch { name = null; }

                        int baselineCount;
                        // -1 rather than 0 marks an unreadable Baselines collection, since 0 would
                        // be a plausible real count.
                        try { baselineCount = corr.Baselines.Count; } catch { baselineCount = -1; }

                        items.Add(new
                        {
                            handle = ((DBObject)corr).Handle.ToString(),
                            name,
                            baselineCount
                        });
                    }
                    // Nothing was modified, so Commit just ends the read transaction.
                    tr.Commit();
                }

                return new { success = true, count = items.Count, truncated, items };
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 30000);
    }

    [PilotTool("get_corridor_info",
        "Return details of one Corridor addressed by its hex handle: name, baseline count, and per-baseline info (baseline name and region count) when it can be read. " +
        "Any part that a given Civil 3D release does not expose is reported as null / -1 rather than failing.",
        ReadOnly = true, Category = "Civil",
        Summary = "Read a corridor's name, baselines and region counts by handle")]
    public static Task<object> GetCorridorInfo(
        [PilotParam("Hex handle of the corridor to inspect (from list_corridors).")] string handle)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                // A blank handle is rejected before the Civil document is looked up.
                if (string.IsNullOrWhiteSpace(handle)) return new { success = false, message = "handle is required." };

                var db = doc.Database;
                var civilDoc = CivilApplication.ActiveDocument;
                if (civilDoc == null) return new { success = false, message = "No active Civil 3D document." };

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The handle is resolved inside the transaction here, so any early return
                    // below disposes it uncommitted.
                    var id = AcadToolHelpers.ResolveHandle(db, handle);
                    // Erased ids get the same not-found message as handles that did not resolve.
                    if (id.IsNull || id.IsErased) return new { success = false, message = $"No object found for handle '{handle}'." };

                    var corr = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                    if (corr == null) return new { success = false, message = $"Handle '{handle}' is not a Corridor." };

                    string name;
                    try { name = ((Autodesk.Civil.DatabaseServices.Entity)corr).Name; } catch { name = null; }

                    int baselineCount;
                    try { baselineCount = corr.Baselines.Count; } catch { baselineCount = -1; }

                    var baselines = new List<object>();
                    // This try covers the enumeration itself. If iterating Baselines throws, the
                    // list keeps any entries already added and the method still reports success.
                    try
                    {
                        foreach (Baseline baseline in corr.Baselines)
                        {
                            // Stops at 500 baselines with no truncated flag; when readable,
                            // baselineCount still carries the full count for comparison.
                            if (baselines.Count >= MaxResults) break;

                            string baselineName;
                            try { baselineName = baseline.Name; } catch { baselineName = null; }

                            int regionCount = -1;
                            // -1 marks a region count that could not be read, so an unreadable
                            // baseline is not mistaken for one with zero regions.
                            try { regionCount = baseline.BaselineRegions.Count; } catch { regionCount = -1; }

                            baselines.Add(new
                            {
                                name = baselineName,
                                regionCount
                            });
                        }
                    }
                    catch { }

                    // The handle is taken before Commit, while the corridor is still open through
                    // this transaction.
                    var resultHandle = ((DBObject)corr).Handle.ToString();
                    tr.Commit();

                    return new
                    {
                        success = true,
                        handle = resultHandle,
                        name,
                        baselineCount,
                        baselines
                    };
                }
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 30000);
    }

    [PilotTool("rebuild_corridor",
        "Rebuild one Corridor (recomputes its model from the current baselines, assemblies and targets) addressed by its hex handle. Use after editing inputs so the corridor " +
        "reflects them. This can be SLOW on large corridors and may throw if inputs are invalid; on failure success=false with the error message.",
        ReadOnly = false, Category = "Civil",
        Summary = "Rebuild a corridor by handle (may be slow)")]
    public static Task<object> RebuildCorridor(
        [PilotParam("Hex handle of the corridor to rebuild (from list_corridors).")] string handle)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(handle)) return new { success = false, message = "handle is required." };

                var db = doc.Database;
                var civilDoc = CivilApplication.ActiveDocument;
                if (civilDoc == null) return new { success = false, message = "No active Civil 3D document." };

                // Corridor rebuild is the slowest Civil operation — wrap it in the extended window.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var id = AcadToolHelpers.ResolveHandle(db, handle);
                    // An unresolved or erased handle returns here, before the corridor is opened
                    // for write.
                    if (id.IsNull || id.IsErased) return new { success = false, message = $"No object found for handle '{handle}'." };

                    // ForWrite is needed because Rebuild changes the corridor. A non-Corridor id
                    // returns next with the transaction disposed uncommitted.
                    var corr = tr.GetObject(id, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Corridor;
                    if (corr == null) return new { success = false, message = $"Handle '{handle}' is not a Corridor." };

                    string name;
                    // The name is read before Rebuild so the result can label the corridor; an
                    // unreadable name becomes null.
                    try { name = ((Autodesk.Civil.DatabaseServices.Entity)corr).Name; } catch { name = null; }

                    // Rebuild has no try of its own. If it throws, Commit is skipped, the using
                    // disposal aborts the transaction, and the outer catch returns the exception
                    // message.
                    corr.Rebuild();

                    var resultHandle = ((DBObject)corr).Handle.ToString();
                    // Commit persists the rebuilt model, and rebuilt=true is reached only after
                    // both Rebuild and Commit return.
                    tr.Commit();

                    return new
                    {
                        success = true,
                        handle = resultHandle,
                        name,
                        rebuilt = true
                    };
                }
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 180000);
    }
}

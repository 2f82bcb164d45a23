/*
 * Adds data to an existing TIN surface — boundaries from closed polylines, a point group, or
 * contour polylines — and rebuilds the surface after each change. Two helpers are shared: GetTin
 * resolves the surface handle and opens it for write, returning null for a missing, erased or
 * non-TIN object, and ResolveHandles turns a comma-separated list into object ids and counts the
 * ones that fail. Each tool runs in its own transaction inside AcadApiBridge.InvokeAsync, returns
 * without committing when a check fails, swallows a failing Rebuild, then commits. Exceptions
 * become { success = false, error } results.
 */
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil;

/// <summary>
/// CIVIL 3D surface-EDITING tools: add boundaries (limit / hide a surface to a closed polyline),
/// add a point group as data, and add contours as data. These mutate an EXISTING TIN surface:
///   TinSurface.BoundariesDefinition.AddBoundaries(entityIds, weedingFactor, SurfaceBoundaryType, deleteExisting)
///   TinSurface.PointGroupsDefinition.AddPointGroup(pointGroupId)
///   TinSurface.ContoursDefinition.AddContours(entityIds, ..., midOrdinateDistance)
/// After mutating, the surface is rebuilt (.Rebuild()) so the change shows on next read / display regeneration.
/// </summary>
internal static class CivilSurfaceDataTools
{
    // ---------------- add_surface_boundary -------------------------------------------------------
    [PilotTool("add_surface_boundary",
        "CIVIL 3D: add a boundary to a TIN surface from a closed polyline (or several). boundaryType " +
        "is Outer (limit the surface), Hide (punch a hole), Show (reveal inside a hide) or DataClip. " +
        "Give the surface's hex handle and comma-separated closed-polyline hex handles. The surface " +
        "is rebuilt. Returns how many boundaries were added.",
        Category = "Civil", Summary = "Add an outer/hide boundary to a TIN surface")]
    public static Task<object> AddSurfaceBoundary(
        [PilotParam("Hex handle of the target TIN surface.")] string surfaceHandle,
        [PilotParam("Comma-separated hex handles of closed polylines to use as boundaries.")] string entityHandles,
        [PilotParam("Boundary type: Outer, Hide, Show or DataClip. Default Outer.", Required = false)] string boundaryType = "Outer")
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // GetTin returns null for an unresolved, erased or non-TIN handle alike, so
                    // all three cases lead to the same message.
                    var tin = GetTin(tr, db, surfaceHandle);
                    if (tin == null) return new { success = false, error = "surfaceHandle is not a TIN surface." };

                    int skipped;
                    // Entities are only resolved, not checked for being closed polylines; what
                    // Civil 3D makes of other entities is left to AddBoundaries.
                    ObjectIdCollection entIds = ResolveHandles(db, entityHandles, out skipped);
                    if (entIds.Count == 0) return new { success = false, error = "No valid boundary entities resolved." };

                    SurfaceBoundaryType bType;
                    // Parsing ignores case after trimming, so " hide " gives Hide and null becomes
                    // Outer; text that does not parse, such as "Inner", throws and silently falls
                    // back to Outer.
                    try { bType = (SurfaceBoundaryType)Enum.Parse(typeof(SurfaceBoundaryType), (boundaryType ?? "Outer").Trim(), true); }
                    catch { bType = SurfaceBoundaryType.Outer; }

                    tin.BoundariesDefinition.AddBoundaries(entIds, 1.0, bType, false);
                    // A failed rebuild does not undo the added boundaries; they are still
                    // committed below.
                    try { tin.Rebuild(); } catch { /* surface still consistent */ }
                    tr.Commit();
                    // boundaryType reports the type actually used, which is how a caller can see
                    // that a fallback to Outer happened.
                    return new { success = true, surfaceHandle = tin.Handle.ToString(), addedBoundaries = entIds.Count, skipped = skipped, boundaryType = bType.ToString() };
                }
            }
            catch (System.Exception ex) { return new { success = false, error = ex.Message }; }
        });
    }

    // ---------------- add_points_to_surface -----------------------------------------------------
    [PilotTool("add_points_to_surface",
        "CIVIL 3D: add a POINT GROUP as a data source to a TIN surface (build the surface from " +
        "survey/design points). Give the surface's hex handle and the point group's hex handle " +
        "(from list_point_groups). The surface is rebuilt. Returns success.",
        Category = "Civil", Summary = "Add a point group to a TIN surface as data")]
    public static Task<object> AddPointsToSurface(
        [PilotParam("Hex handle of the target TIN surface.")] string surfaceHandle,
        [PilotParam("Hex handle of the point group to add (from list_point_groups).")] string pointGroupHandle)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var tin = GetTin(tr, db, surfaceHandle);
                    if (tin == null) return new { success = false, error = "surfaceHandle is not a TIN surface." };

                    ObjectId pgId = AcadToolHelpers.ResolveHandle(db, pointGroupHandle);
                    // An unresolved or erased handle gets the same message as a wrong object type
                    // further down.
                    if (pgId.IsNull || pgId.IsErased)
                        return new { success = false, error = "pointGroupHandle is not a point group." };
                    // Verify it really is a point group before mutating.
                    var pg = tr.GetObject(pgId, OpenMode.ForRead) as PointGroup;
                    if (pg == null) return new { success = false, error = "pointGroupHandle is not a point group." };

                    // The surface is changed only after both the surface and the point group have
                    // passed their checks.
                    tin.PointGroupsDefinition.AddPointGroup(pgId);
                    try { tin.Rebuild(); } catch { /* surface still consistent */ }
                    tr.Commit();
                    return new { success = true, surfaceHandle = tin.Handle.ToString() };
                }
            }
            catch (System.Exception ex) { return new { success = false, error = ex.Message }; }
        });
    }

    // ---------------- add_surface_contours -------------------------------------------------------
    [PilotTool("add_surface_contours",
        "CIVIL 3D: add contour lines (2D/3D polylines at known elevations) as data to a TIN surface — " +
        "the classic 'surface from contours' workflow. Give the surface's hex handle and comma-separated " +
        "contour polyline hex handles. The surface is rebuilt. Returns how many contour entities were added.",
        Category = "Civil", Summary = "Build a TIN surface from contour polylines")]
    public static Task<object> AddSurfaceContours(
        [PilotParam("Hex handle of the target TIN surface.")] string surfaceHandle,
        [PilotParam("Comma-separated hex handles of contour polylines.")] string entityHandles,
        [PilotParam("Mid-ordinate distance for tessellating curves (drawing units). Default 1.0.", Required = false)] double midOrdinateDistance = 1.0)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var tin = GetTin(tr, db, surfaceHandle);
                    // Beyond being a TIN surface, nothing else about the surface is checked; the
                    // entities' elevations are taken as Civil 3D reads them.
                    if (tin == null) return new { success = false, error = "surfaceHandle is not a TIN surface." };

                    int skipped;
                    ObjectIdCollection entIds = ResolveHandles(db, entityHandles, out skipped);
                    if (entIds.Count == 0) return new { success = false, error = "No valid contour entities resolved." };

                    // Zero or negative values fall back to 1.0, in the same way as the breakline
                    // tool.
                    double mid = midOrdinateDistance > 0 ? midOrdinateDistance : 1.0;
                    // The checked mid-ordinate distance is passed as the last argument, after
                    // three zeros.
                    tin.ContoursDefinition.AddContours(entIds, 0.0, 0.0, 0.0, mid);
                    try { tin.Rebuild(); } catch { /* surface still consistent */ }
                    tr.Commit();
                    // addedContours counts the resolved ids passed in, not how many Civil 3D
                    // accepted as contours.
                    return new { success = true, surfaceHandle = tin.Handle.ToString(), addedContours = entIds.Count, skipped = skipped };
                }
            }
            catch (System.Exception ex) { return new { success = false, error = ex.Message }; }
        });
    }

    // ---------------------------------------------------------------- helpers
    /// <summary>Resolve a hex surface handle and return it as a TinSurface (open for write), else null.</summary>
    private static TinSurface GetTin(Transaction tr, Database db, string surfaceHandle)
    {
        // Opening for write happens before the type check, so a non-TIN object is still opened for
        // write inside the transaction before being rejected.
        ObjectId id = AcadToolHelpers.ResolveHandle(db, surfaceHandle);
        if (id.IsNull || id.IsErased) return null;
        return tr.GetObject(id, OpenMode.ForWrite) as TinSurface;
    }

    /// <summary>Parse comma-separated hex handles into an ObjectIdCollection; count unresolved or erased ones in `skipped`.</summary>
    private static ObjectIdCollection ResolveHandles(Database db, string csv, out int skipped)
    {
        // skipped is reset first, so callers always get a defined count even when csv is null.
        skipped = 0;
        var ids = new ObjectIdCollection();
        // For example, "A1,,B2, ZZ" with ZZ unresolved gives two ids and skipped = 1, because the
        // empty entry is dropped without being counted.
        foreach (var raw in (csv ?? "").Split(','))
        {
            string h = raw.Trim();
            if (h.Length == 0) continue;
            ObjectId id = AcadToolHelpers.ResolveHandle(db, h);
            if (id.IsNull || id.IsErased) { skipped++; continue; }
            ids.Add(id);
        }
        return ids;
    }
}

/*
 * Provides three Civil 3D tools that run on the active document through AcadApiBridge.InvokeAsync:
 * create an empty TIN surface, create a TIN volume surface between two existing surfaces and
 * report its volumes, and attach standard breaklines to a TIN surface. Each tool checks its
 * inputs, opens its own transaction, resolves hex handles with AcadToolHelpers.ResolveHandle, and
 * commits only after the edit has gone through. Any exception becomes a { success = false, error }
 * object instead of escaping. Volume figures come from two private reflection helpers:
 * InvokeGetter calls a parameterless method, and ReadNumber tries property names in order and
 * returns the first usable number as a double, or null.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil;

/// <summary>
/// CIVIL 3D surface CREATION + EARTHWORK volume tools — complements CivilSurfaceTools (CRUD) and
/// CivilSurfaceDataTools (which adds boundaries / point groups / contours to an EXISTING
/// surface). Here: create a brand-new, empty TIN surface, seed a TIN surface with breaklines from
/// drawing entities, and build a TIN VOLUME surface between two surfaces to compute cut/fill —
/// the core Civil 3D earthwork calculation.
///
/// The cut / fill / net volumes of a volume surface are read via reflection with null-safe reads,
/// so a build that doesn't expose them simply yields null.
///
/// Every reflection / Civil 3D call is wrapped in try/catch so a cut/fill read that Civil 3D
/// doesn't expose (or a stale surface) just yields null, never a tool crash.
/// </summary>
internal static class CivilSurfaceCreateTools
{
    // ---------------- create_tin_surface ---------------------------------------------------------

    [PilotTool("create_tin_surface",
        "CIVIL 3D: create a new, EMPTY TIN surface with the given name (using the drawing's default " +
        "surface style). Add data afterwards with add_surface_breaklines, or compute earthwork with " +
        "create_volume_surface. Returns the new surface's hex handle.",
        Category = "Civil", Summary = "Create an empty TIN surface")]
    public static Task<object> CreateTinSurface(
        [PilotParam("Name for the new surface.")] string name)
    {
        // The whole body is the delegate handed to InvokeAsync, which supplies the document, and
        // the anonymous object it returns becomes the task's result.
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                // A blank or whitespace name is rejected before the database is touched, so no
                // transaction is ever started for it.
                if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "name is required." };

                var db = doc.Database;
                // A null Civil document means the drawing carries no Civil 3D data, so the tool
                // stops here before calling TinSurface.Create.
                if (CivilDocument.GetCivilDocument(db) == null)
                    return new { success = false, error = "No active Civil 3D document." };

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The returned ObjectId is already added to the drawing.
                    ObjectId id = TinSurface.Create(db, name);
                    // If the read-back cast yields null, the handle is taken from the ObjectId
                    // itself, so a handle is still returned.
                    var surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                    string handle = surface != null ? surface.Handle.ToString() : id.Handle.ToString();
                    // Only this commit keeps the new surface; an early return or an exception
                    // leaves the transaction disposed without a commit.
                    tr.Commit();
                    return new { success = true, surfaceHandle = handle, name = name };
                }
            }
            catch (System.Exception ex) { return new { success = false, error = ex.Message }; }
        });
    }

    // ---------------- create_volume_surface ------------------------------------------------------

    [PilotTool("create_volume_surface",
        "CIVIL 3D: create a TIN VOLUME (comparison) surface between a base and a comparison surface — " +
        "this is the earthwork cut/fill calculation. Give the two surfaces' hex handles (from " +
        "list_surfaces). Returns the new volume surface's hex handle plus its cut, fill and net " +
        "volumes in cubic drawing units when the build exposes them (else null). Positive net = fill, " +
        "the comparison surface is above the base.",
        Category = "Civil", Summary = "Cut/fill volume surface between two surfaces")]
    public static Task<object> CreateVolumeSurface(
        [PilotParam("Name for the new volume surface.")] string name,
        [PilotParam("Hex handle of the BASE (existing/lower) surface.")] string baseSurfaceHandle,
        [PilotParam("Hex handle of the COMPARISON (design/upper) surface.")] string comparisonSurfaceHandle)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "name is required." };

                var db = doc.Database;
                if (CivilDocument.GetCivilDocument(db) == null)
                    return new { success = false, error = "No active Civil 3D document." };

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Both handles are resolved first and then checked one at a time, so a bad
                    // base handle is reported even when the comparison handle is also bad.
                    ObjectId baseId = AcadToolHelpers.ResolveHandle(db, baseSurfaceHandle);
                    ObjectId compId = AcadToolHelpers.ResolveHandle(db, comparisonSurfaceHandle);
                    if (baseId.IsNull || baseId.IsErased) return new { success = false, error = "No surface for baseSurfaceHandle '" + baseSurfaceHandle + "'." };
                    if (compId.IsNull || compId.IsErased) return new { success = false, error = "No surface for comparisonSurfaceHandle '" + comparisonSurfaceHandle + "'." };

                    // Both must be surfaces (TinSurface or GridSurface) to feed a volume surface.
                    var baseObj = tr.GetObject(baseId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                    // The cast targets the common Surface base type, so any Civil surface kind
                    // passes here, while something like a polyline handle fails with this message.
                    if (baseObj == null) return new { success = false, error = "baseSurfaceHandle is not a Civil 3D surface." };
                    var compObj = tr.GetObject(compId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                    if (compObj == null) return new { success = false, error = "comparisonSurfaceHandle is not a Civil 3D surface." };

                    // The volume surface is created only after both inputs have passed every
                    // check, so a failed validation leaves the drawing unchanged.
                    ObjectId volId = TinVolumeSurface.Create(name, baseId, compId);
                    var volume = tr.GetObject(volId, OpenMode.ForRead) as TinVolumeSurface;
                    string handle = volume != null ? volume.Handle.ToString() : volId.Handle.ToString();

                    // Cut / fill / net — reflection so a build that doesn't expose the properties
                    // simply yields null rather than a crash.
                    object cut = null, fill = null, net = null;
                    // InvokeGetter returns null when volume is null, when the method is missing,
                    // or when it throws; in each case cut, fill and net all stay null.
                    object volProps = InvokeGetter(volume, "GetVolumeProperties");
                    if (volProps != null)
                    {
                        // Names are tried from left to right and the first property that exists
                        // and holds a non-null number wins; for example, if UnadjustedCutVolume is
                        // absent but CutVolume holds 125.0, cut becomes 125.0.
                        cut = ReadNumber(volProps, "UnadjustedCutVolume", "CutVolume", "Cut");
                        fill = ReadNumber(volProps, "UnadjustedFillVolume", "FillVolume", "Fill");
                        // For net the order differs: NetVolume and Net come before
                        // UnadjustedNetVolume, which is tried last.
                        net = ReadNumber(volProps, "NetVolume", "Net", "UnadjustedNetVolume");
                    }

                    // The commit comes after the volume reads, so the volume surface is kept even
                    // when all three values are null.
                    tr.Commit();
                    return new
                    {
                        success = true,
                        volumeSurfaceHandle = handle,
                        name = name,
                        cutVolume = cut,        // cubic drawing units; may be null if not exposed
                        fillVolume = fill,      // cubic drawing units; may be null if not exposed
                        netVolume = net,        // positive = fill overall; may be null if not exposed
                        note = "Cut/fill are as-created; if null or stale, rebuild the surface in Civil 3D and re-read with get_surface_info."
                    };
                }
            }
            catch (System.Exception ex) { return new { success = false, error = ex.Message }; }
        });
    }

    // ---------------- add_surface_breaklines -----------------------------------------------------

    [PilotTool("add_surface_breaklines",
        "CIVIL 3D: add STANDARD breaklines to a TIN surface from existing drawing entities (3D/2D " +
        "polylines, feature lines, lines). Give the surface's hex handle and a comma-separated list of " +
        "entity hex handles. midOrdinateDistance controls curve tessellation (drawing units; ~1.0 is " +
        "typical). The surface is rebuilt to reflect the new breaklines. Returns how many entities were added.",
        Category = "Civil", Summary = "Add breaklines to a TIN surface from entities")]
    public static Task<object> AddSurfaceBreaklines(
        [PilotParam("Hex handle of the target TIN surface (from list_surfaces).")] string surfaceHandle,
        [PilotParam("Comma-separated entity hex handles to use as breaklines (polylines / feature lines).")] string entityHandles,
        [PilotParam("Mid-ordinate distance for tessellating curved entities (drawing units). Default 1.0.", Required = false)] double midOrdinateDistance = 1.0)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                // Only surfaceHandle is required up front; a null entityHandles is turned into an
                // empty string by the loop below and then caught by the count check.
                if (string.IsNullOrWhiteSpace(surfaceHandle)) return new { success = false, error = "surfaceHandle is required." };

                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId surfaceId = AcadToolHelpers.ResolveHandle(db, surfaceHandle);
                    if (surfaceId.IsNull || surfaceId.IsErased)
                        return new { success = false, error = "No surface for handle '" + surfaceHandle + "'." };

                    // The surface is opened for write because adding breaklines changes it, and
                    // any object that does not cast to TinSurface stops the tool here.
                    var tin = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    if (tin == null) return new { success = false, error = "Handle '" + surfaceHandle + "' is not a TIN surface." };

                    var entIds = new ObjectIdCollection();
                    int skipped = 0;
                    // Splitting "1A, ,2B" gives three entries; the blank one is dropped without
                    // being counted, while handles that fail to resolve or point to erased objects
                    // add to skipped. The entity's type is not checked.
                    foreach (var raw in (entityHandles ?? "").Split(','))
                    {
                        string h = raw.Trim();
                        if (h.Length == 0) continue;
                        ObjectId id = AcadToolHelpers.ResolveHandle(db, h);
                        if (id.IsNull || id.IsErased) { skipped++; continue; }
                        entIds.Add(id);
                    }
                    // If nothing resolved, the tool returns before touching the surface and the
                    // transaction is never committed.
                    if (entIds.Count == 0)
                        return new { success = false, error = "No valid entity handles resolved from '" + entityHandles + "'." };

                    // Zero or negative input falls back to 1.0; for example, -5 becomes 1.0 and
                    // 0.5 is kept as it is.
                    double mid = midOrdinateDistance > 0 ? midOrdinateDistance : 1.0;
                    tin.BreaklinesDefinition.AddStandardBreaklines(entIds, mid, 0.0, 0.0, 0.0);
                    // A failed rebuild is swallowed, so the breaklines are still committed and the
                    // tool still reports success.
                    try { tin.Rebuild(); } catch { /* surface still consistent */ }
                    tr.Commit();
                    // addedEntities is the number of handles that resolved and were passed in, not
                    // a count reported back by Civil 3D.
                    return new { success = true, surfaceHandle = tin.Handle.ToString(), addedEntities = entIds.Count, skipped = skipped };
                }
            }
            catch (System.Exception ex) { return new { success = false, error = ex.Message }; }
        });
    }

    // ---------------- reflection helpers ---------------------------------------------------------

    private static object InvokeGetter(object src, string methodName)
    {
        // A null source or an empty method name returns null without any reflection work.
        if (src == null || string.IsNullOrEmpty(methodName)) return null;
        try
        {
            // Type.EmptyTypes selects only a parameterless overload; a missing method gives null,
            // and an exception from Invoke is caught and also gives null.
            var m = src.GetType().GetMethod(methodName, Type.EmptyTypes);
            return m == null ? null : m.Invoke(src, null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns a boxed double from the first name that yields a usable value, or null; each name
    /// gets its own try, so one failure does not stop the search.
    /// </summary>
    private static object ReadNumber(object src, params string[] names)
    {
        if (src == null || names == null) return null;
        var t = src.GetType();
        foreach (var n in names)
        {
            try
            {
                // A missing property skips to the next name, and an ambiguity exception from
                // GetProperty is caught the same way.
                var p = t.GetProperty(n);
                if (p == null) continue;
                object v = p.GetValue(src, null);
                if (v == null) continue;
                if (v is double) return (double)v;
                if (v is float) return (double)(float)v;
                // Numbers may surface as a different numeric type — normalise to double.
                return Convert.ToDouble(v);
            }
            catch { /* try next name */ }
        }
        // Reached when no name produced a non-null value that could convert.
        return null;
    }
}

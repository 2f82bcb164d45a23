/*
 * Exposes four read-only Civil 3D surface queries as tools: listing surfaces, inspecting one
 * surface by handle, sampling an elevation at an XY point, and reporting elevation and area
 * statistics. Each tool runs its body through AcadApiBridge.InvokeAsync with a 30-second timeout
 * and opens one transaction on the document database. The tools that take a handle resolve it with
 * AcadToolHelpers.ResolveHandle. Each tool returns an anonymous object whose success flag tells
 * the caller whether to read the data fields or the error field. The private helpers ReadNumber,
 * InvokeGetter and ReadCollectionCount probe members by reflection and return null instead of
 * throwing, which is how a missing statistic becomes a null field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil {
    /// <summary>
    /// Civil 3D surface tools for the ACADPILOT AutoCAD connector. Read-only
    /// queries on CIVIL surfaces: enumerating them, inspecting general properties
    /// (min/max/mean elevation, point/triangle counts), and sampling an
    /// interpolated elevation at an XY location from a TIN surface.
    /// </summary>
    /// <remarks>
    /// The tool methods use <c>doc.Database</c> and wrap their whole body in
    /// one transaction, marshalled through <see cref="AcadApiBridge.InvokeAsync{T}"/>.
    /// Returned <see cref="ObjectId"/> values never escape the transaction — only plain
    /// scalars ever leave the drawing.
    ///
    /// Anything that varies across Civil 3D releases is read defensively: the general
    /// surface properties are read inside try/catch and the terrain properties are pulled
    /// with reflection, so a statistic that a given build does not expose simply comes
    /// back as null rather than failing the whole call.
    /// </remarks>
    internal static class CivilSurfaceTools {
        /// <summary>
        /// Caps the number of entries list_surfaces returns. Finding one more valid surface beyond
        /// this cap sets truncated and stops the scan.
        /// </summary>
        private const int MaxResults = 500;

        [PilotTool("list_surfaces",
            "List every surface in the active CIVIL 3D drawing (TIN, grid, volume, etc.). " +
            "Returns each surface's name, persistent hex handle and surfaceType (its DXF class name, e.g. " +
            "AECC_TIN_SURFACE). Use the returned handle with get_surface_info, sample_surface_elevation and " +
            "get_surface_statistics. Capped at 500 results (truncated=true if more exist). Read-only.",
            ReadOnly = true, Category = "Civil", Summary = "List all Civil 3D surfaces (name, handle, type)")]
        public static Task<object> ListSurfaces() =>
            AcadApiBridge.InvokeAsync(doc => {
                // The outer catch turns any failure into success=false with the exception message,
                // so exceptions never leave the tool.
                try {
                    var db = doc.Database;

                    // The Civil document is looked up separately from the doc argument. A null
                    // result ends the call before any transaction starts.
                    var civilDoc = CivilApplication.ActiveDocument;
                    if (civilDoc == null)
                        return (object)new { success = false, error = "No active Civil 3D document (CivilApplication.ActiveDocument is null)." };

                    var surfaces = new List<object>();
                    bool truncated = false;

                    // Civil 3D enumeration goes through CivilDocument.GetSurfaceIds(),
                    // resolved inside a transaction.
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        foreach (ObjectId id in civilDoc.GetSurfaceIds()) {
                            // Null or erased ids are skipped and do not count toward the cap.
                            if (id.IsNull || id.IsErased)
                                continue;
                            // The as-cast yields null for anything that is not a Surface, and such
                            // objects are skipped silently instead of being reported.
                            var surface = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                            if (surface == null)
                                continue;

                            // The cap is checked only after a valid surface is found, so truncated
                            // becomes true only when at least one more real surface exists beyond
                            // the 500 already collected.
                            if (surfaces.Count >= MaxResults) {
                                truncated = true;
                                break;
                            }

                            string name = null;
                            // Each read is guarded on its own, so one unreadable surface gives a
                            // null name instead of aborting the whole list.
                            try { name = surface.Name; } catch { name = null; }

                            // surfaceType comes from the AutoCAD RuntimeClass DXF name,
                            // falling back to the CLR type name.
                            string surfaceType = null;
                            try { surfaceType = id.ObjectClass.DxfName; } catch { surfaceType = null; }
                            // IsNullOrEmpty sends both a failed DXF read and a blank DXF name to
                            // the CLR type-name fallback.
                            if (string.IsNullOrEmpty(surfaceType)) {
                                try { surfaceType = surface.GetType().Name; } catch { surfaceType = null; }
                            }

                            // Handle.ToString() gives the hex form that the other tools accept
                            // back through ResolveHandle.
                            surfaces.Add(new {
                                name,
                                handle = surface.Handle.ToString(),
                                surfaceType
                            });
                        }
                        // Only reads were made, so committing ends the transaction without
                        // recording changes.
                        tr.Commit();
                    }

                    // count is the number of collected surfaces, at most 500, not the total number
                    // in the drawing.
                    return (object)new {
                        success = true,
                        count = surfaces.Count,
                        truncated,
                        surfaces
                    };
                } catch (System.Exception ex) {
                    return (object)new { success = false, error = ex.Message };
                }
            }, timeoutMs: 30000);

        [PilotTool("get_surface_info",
            "Inspect one CIVIL 3D surface by its hex handle. Casts to a TIN surface and returns its name " +
            "plus general properties: minimum, maximum and mean elevation, and the number of points and " +
            "triangles when available. Every property read is individually guarded, so a statistic that is " +
            "unavailable on this Civil 3D build (or on an unbuilt surface) comes back as null rather than " +
            "failing the call. Read-only.",
            ReadOnly = true, Category = "Civil", Summary = "Name + general properties of a TIN surface")]
        public static Task<object> GetSurfaceInfo(
            [PilotParam("Hex handle of the surface (from list_surfaces).")] string handle) =>
            AcadApiBridge.InvokeAsync(doc => {
                try {
                    // Blank or whitespace handles are rejected before any database work.
                    if (string.IsNullOrWhiteSpace(handle))
                        return (object)new { success = false, error = "handle is required." };

                    var db = doc.Database;
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        // The handle is resolved inside the transaction so the id can be opened at
                        // once. A null or erased id is reported as not found below, and any
                        // exception during resolution falls to the outer catch.
                        var id = AcadToolHelpers.ResolveHandle(db, handle);
                        if (id.IsNull || id.IsErased)
                            return (object)new { success = false, error = "No surface found for handle '" + handle + "'." };

                        var surface = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                        // A valid handle that points at a non-surface object gets its own error
                        // message, separate from the not-found case.
                        if (surface == null)
                            return (object)new { success = false, error = "Handle '" + handle + "' does not reference a Civil 3D surface." };

                        string name = null;
                        try { name = surface.Name; } catch { name = null; }

                        string surfaceType = null;
                        try { surfaceType = id.ObjectClass.DxfName; } catch { surfaceType = null; }
                        if (string.IsNullOrEmpty(surfaceType)) {
                            try { surfaceType = surface.GetType().Name; } catch { surfaceType = null; }
                        }

                        // Non-TIN surfaces still succeed, but every statistic is left null and a
                        // note explains why.
                        TinSurface tin = surface as TinSurface;
                        bool isTin = tin != null;

                        object minElev = null, maxElev = null, meanElev = null;
                        object pointCount = null, triangleCount = null;
                        if (isTin) {
                            // Read the elevation range and mean elevation from the
                            // general properties, defensively.
                            try {
                                // The outer try covers GetGeneralProperties itself throwing. The
                                // inner tries isolate each property, so one failure does not blank
                                // the other two.
                                var gen = tin.GetGeneralProperties();
                                try { minElev = gen.MinimumElevation; } catch { minElev = null; }
                                try { maxElev = gen.MaximumElevation; } catch { maxElev = null; }
                                try { meanElev = gen.MeanElevation; } catch { meanElev = null; }
                            } catch { /* general properties unavailable on this surface/build */ }

                            // Terrain properties carry point/triangle counts; read them via
                            // reflection because the property shape varies across builds.
                            object terrain = InvokeGetter(tin, "GetTerrainProperties");
                            // Candidate names are tried in order, and the first one that exists
                            // with a non-null value wins. An integer count such as 1200 comes back
                            // as 1200L.
                            pointCount = ReadNumber(terrain, "NumberOfPoints", "PointsCount");
                            triangleCount = ReadNumber(terrain, "NumberOfTriangles", "TrianglesCount");
                            // When the terrain properties gave no count, the code counts the
                            // Vertices collection directly. Triangles are handled the same way
                            // just below.
                            if (pointCount == null)
                                pointCount = ReadCollectionCount(tin, "Vertices");
                            if (triangleCount == null)
                                triangleCount = ReadCollectionCount(tin, "Triangles");
                        }

                        tr.Commit();

                        // Statistic fields are null rather than absent when unreadable, so the
                        // response shape is the same for TIN and non-TIN surfaces.
                        return (object)new {
                            success = true,
                            handle = surface.Handle.ToString(),
                            name,
                            surfaceType,
                            isTin,
                            minElevation = minElev,
                            maxElevation = maxElev,
                            meanElevation = meanElev,
                            pointCount = pointCount,
                            triangleCount = triangleCount,
                            note = isTin ? (string)null : "Surface is not a TIN surface; detailed statistics are unavailable."
                        };
                    }
                } catch (System.Exception ex) {
                    return (object)new { success = false, error = ex.Message };
                }
            }, timeoutMs: 30000);

        [PilotTool("sample_surface_elevation",
            "Sample the elevation (Z) of a CIVIL 3D TIN surface at a plan (X,Y) location, in drawing units. " +
            "Give the surface's hex handle and the X and Y coordinates. Returns the interpolated elevation. " +
            "If the point falls outside the surface boundary the surface cannot report an elevation there, " +
            "so this returns success=false with a clear message rather than throwing. Read-only.",
            ReadOnly = true, Category = "Civil", Summary = "Interpolated TIN elevation at an XY point")]
        public static Task<object> SampleSurfaceElevation(
            [PilotParam("Hex handle of the TIN surface (from list_surfaces).")] string handle,
            [PilotParam("X (easting) of the sample point, in drawing units.")] double x,
            [PilotParam("Y (northing) of the sample point, in drawing units.")] double y) =>
            AcadApiBridge.InvokeAsync(doc => {
                try {
                    // The same handle validation as get_surface_info runs before any database
                    // work.
                    if (string.IsNullOrWhiteSpace(handle))
                        return (object)new { success = false, error = "handle is required." };

                    var db = doc.Database;
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        var id = AcadToolHelpers.ResolveHandle(db, handle);
                        if (id.IsNull || id.IsErased)
                            return (object)new { success = false, error = "No surface found for handle '" + handle + "'." };

                        // The object is cast straight to TinSurface, so any other surface type or
                        // non-surface object gets the same not-a-TIN error.
                        var tin = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                        if (tin == null)
                            return (object)new { success = false, error = "Handle '" + handle + "' is not a TIN surface; sample_surface_elevation supports TIN surfaces." };

                        double elevation;
                        try {
                            // x and y are passed exactly as given, in drawing coordinates, with no
                            // transformation.
                            elevation = tin.FindElevationAtXY(x, y);
                        } catch (System.Exception ex) {
                            // Sampling fails when the point lies outside the surface boundary.
                            return (object)new {
                                // Any sampling exception is reported as a likely boundary miss
                                // with the underlying message appended. The doubles are
                                // concatenated with the current culture, so x=1000.5 may appear as
                                // 1000,5 under some locales.
                                success = false,
                                error = "Could not sample an elevation at (" + x + ", " + y + "); the point is likely outside the surface boundary. (" + ex.Message + ")"
                            };
                        }

                        tr.Commit();

                        // The input point is echoed back so a caller can match each result to its
                        // request.
                        return (object)new {
                            success = true,
                            handle = tin.Handle.ToString(),
                            point = new { x = x, y = y },
                            elevation
                        };
                    }
                } catch (System.Exception ex) {
                    return (object)new { success = false, error = ex.Message };
                }
            }, timeoutMs: 30000);

        [PilotTool("get_surface_statistics",
            "Return statistics for a CIVIL 3D TIN surface by its hex handle: minimum, maximum and mean " +
            "elevation plus the 2D (planimetric) and 3D (draped) surface area, in drawing units. Values " +
            "are pulled from the surface's general and terrain properties; each is read defensively, so any " +
            "statistic unavailable on this Civil 3D build comes back as null while the call still succeeds. Read-only.",
            ReadOnly = true, Category = "Civil", Summary = "Elevation range/mean and 2D/3D area of a TIN surface")]
        public static Task<object> GetSurfaceStatistics(
            [PilotParam("Hex handle of the TIN surface (from list_surfaces).")] string handle) =>
            AcadApiBridge.InvokeAsync(doc => {
                try {
                    if (string.IsNullOrWhiteSpace(handle))
                        return (object)new { success = false, error = "handle is required." };

                    var db = doc.Database;
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        var id = AcadToolHelpers.ResolveHandle(db, handle);
                        if (id.IsNull || id.IsErased)
                            return (object)new { success = false, error = "No surface found for handle '" + handle + "'." };

                        // As in sample_surface_elevation, only TIN surfaces pass this cast.
                        var tin = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                        if (tin == null)
                            return (object)new { success = false, error = "Handle '" + handle + "' is not a TIN surface; get_surface_statistics supports TIN surfaces." };

                        string name = null;
                        try { name = tin.Name; } catch { name = null; }

                        // General properties: min/max/mean elevation. Read defensively.
                        object minElev = null, maxElev = null, meanElev = null;
                        // generalProps holds the general-properties object, or null if fetching it
                        // failed, so the area probes below can reuse it without a second call.
                        object generalProps = null;
                        try {
                            var gen = tin.GetGeneralProperties();
                            generalProps = gen;
                            try { minElev = gen.MinimumElevation; } catch { minElev = null; }
                            try { maxElev = gen.MaximumElevation; } catch { maxElev = null; }
                            try { meanElev = gen.MeanElevation; } catch { meanElev = null; }
                        } catch { /* general properties unavailable */ }

                        // 2D / 3D surface area: probe the general properties first,
                        // then the terrain properties, defensively.
                        object area2d = null, area3d = null;
                        // The terrain properties are fetched once up front, even when both areas
                        // end up coming from the general properties.
                        object terrain = InvokeGetter(tin, "GetTerrainProperties");

                        // Three spellings per area are tried against the general properties first
                        // and then the terrain properties, and the first non-null numeric value
                        // wins. Passing a null source simply returns null, so no guards are needed
                        // here.
                        area2d = ReadNumber(generalProps, "SurfaceArea2D", "Area2D", "Surface2DArea");
                        if (area2d == null)
                            area2d = ReadNumber(terrain, "SurfaceArea2D", "Area2D", "Surface2DArea");

                        area3d = ReadNumber(generalProps, "SurfaceArea3D", "Area3D", "Surface3DArea");
                        if (area3d == null)
                            area3d = ReadNumber(terrain, "SurfaceArea3D", "Area3D", "Surface3DArea");

                        tr.Commit();

                        // Each unreadable statistic is null while success stays true. Areas arrive
                        // as double, or as long when the underlying property is integral.
                        return (object)new {
                            success = true,
                            handle = tin.Handle.ToString(),
                            name,
                            minElevation = minElev,
                            maxElevation = maxElev,
                            meanElevation = meanElev,
                            surfaceArea2D = area2d,
                            surfaceArea3D = area3d
                        };
                    }
                } catch (System.Exception ex) {
                    return (object)new { success = false, error = ex.Message };
                }
            }, timeoutMs: 30000);

        /// <summary>
        /// Read the first of several candidate properties off an object via reflection,
        /// as a double (floating-point values) or long (integer values). Returns null if
        /// none exist on this build or the object is null — never throws.
        /// </summary>
        private static object ReadNumber(object src, params string[] candidateNames) {
            // A null source, as when InvokeGetter failed, short-circuits to null so callers can
            // chain probes without their own checks.
            if (src == null || candidateNames == null)
                return null;
            var t = src.GetType();
            foreach (var candidate in candidateNames) {
                try {
                    // GetProperty matches public properties by exact, case-sensitive name. An
                    // ambiguous match throws, the catch swallows it, and the next candidate is
                    // tried.
                    var p = t.GetProperty(candidate);
                    if (p == null)
                        continue;
                    var v = p.GetValue(src, null);
                    // A null value does not end the search, so later candidates still get their
                    // chance.
                    if (v == null)
                        continue;
                    // Floating types come back as double and common integer types as long. For
                    // example, an int 1200 returns 1200L and a float 3.5f returns 3.5.
                    if (v is double d) return d;
                    if (v is float f) return (double)f;
                    if (v is int i) return (long)i;
                    if (v is long l) return l;
                    if (v is uint ui) return (long)ui;
                    if (v is short sh) return (long)sh;
                    return System.Convert.ToDouble(v);
                } catch {
                    // try the next candidate
                }
            }
            // Reached when no candidate produced a value.
            return null;
        }

        /// <summary>Invoke a parameterless getter method via reflection; null on failure.</summary>
        private static object InvokeGetter(object src, string methodName) {
            if (src == null || string.IsNullOrEmpty(methodName))
                return null;
            try {
                // Only a public method with no parameters matches, so overloads that take
                // arguments are ignored.
                var m = src.GetType().GetMethod(methodName, System.Type.EmptyTypes);
                if (m == null)
                    return null;
                // An exception thrown by the invoked method arrives wrapped in
                // TargetInvocationException and is swallowed below, yielding null.
                return m.Invoke(src, null);
            } catch {
                return null;
            }
        }

        /// <summary>Read the Count of a collection-valued property; null if unavailable.</summary>
        private static object ReadCollectionCount(object src, string propertyName) {
            if (src == null || string.IsNullOrEmpty(propertyName))
                return null;
            try {
                var p = src.GetType().GetProperty(propertyName);
                if (p == null)
                    return null;
                var coll = p.GetValue(src, null);
                if (coll == null)
                    return null;
                // Count is looked up on the runtime type of the collection value, so any
                // collection exposing a public Count property works, whatever the declared
                // property type.
                var countProp = coll.GetType().GetProperty("Count");
                if (countProp == null)
                    return null;
                var count = countProp.GetValue(coll, null);
                if (count == null)
                    return null;
                // Convert.ToInt64 normalises the count to long, the same integer shape ReadNumber
                // returns.
                return System.Convert.ToInt64(count);
            } catch {
                return null;
            }
        }
    }
}

/*
 * Creates Civil 3D profile objects along an existing alignment: an existing-ground profile sampled
 * from a surface, a profile view graphic, an empty layout profile, and PVIs on a layout profile.
 * Each method works inside AcadApiBridge.InvokeAsync, validates its inputs and resolves hex
 * handles with AcadToolHelpers.ResolveHandle. It checks that each id opens as the expected Civil
 * type, calls the Civil 3D factory or PVI method, commits, and returns an anonymous object with a
 * success flag. The methods chain by handle: an alignment handle feeds the three create methods,
 * and the handle CreateLayoutProfile returns is the input of AddProfilePvi. Exceptions become
 * success=false results carrying the message.
 */
using System;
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
    /// Civil 3D profile CREATION — the EG (existing ground) profile sampled from a surface, the profile view that draws on
    /// an alignment, and layout (design) profiles with their PVIs.
    /// </summary>
    internal static class CivilProfileCreateTools
    {
        [PilotTool("create_surface_profile", "CIVIL 3D: create an existing-ground (EG) profile by sampling a surface along an alignment — the terrain profile under a road. Give the alignment's hex handle and the surface's hex handle and a name. Draw it afterwards with create_profile_view. Returns the new profile's hex handle.",
            ReadOnly = false, Category = "Civil", Summary = "Sample a surface into an EG profile along an alignment")]
        public static Task<object> CreateSurfaceProfile(
            [PilotParam("Hex handle of the alignment (from list_alignments).")] string alignmentHandle,
            [PilotParam("Hex handle of the surface to sample (from list_surfaces).")] string surfaceHandle,
            [PilotParam("Name for the new profile.")] string name)
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    // Both handles are checked before name, so a call missing a handle and the
                    // name reports the handle error first.
                    if (string.IsNullOrWhiteSpace(alignmentHandle) || string.IsNullOrWhiteSpace(surfaceHandle))
                        return new { success = false, error = "alignmentHandle and surfaceHandle are required." };
                    if (string.IsNullOrWhiteSpace(name))
                        return new { success = false, error = "name is required." };

                    var db = doc.Database;
                    // The civil document is taken from doc's own database, so the styles used
                    // below come from the same drawing the transaction writes to. A null result
                    // stops the call before any transaction starts.
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    if (civilDoc == null)
                        return new { success = false, error = "No active Civil 3D document." };

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var alignId = AcadToolHelpers.ResolveHandle(db, alignmentHandle);
                        var surfId = AcadToolHelpers.ResolveHandle(db, surfaceHandle);
                        // Each check short-circuits. A null or erased id never reaches GetObject,
                        // and an object of another type fails the as cast, so a wrong handle gives
                        // a type error instead of an exception.
                        if (alignId.IsNull || alignId.IsErased || tr.GetObject(alignId, OpenMode.ForRead) as Alignment == null)
                            return new { success = false, error = "alignmentHandle does not reference an alignment." };
                        // Surface is fully qualified because the imported
                        // Autodesk.AutoCAD.DatabaseServices namespace has its own Surface type.
                        if (surfId.IsNull || surfId.IsErased || tr.GetObject(surfId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface == null)
                            return new { success = false, error = "surfaceHandle does not reference a surface." };

                        // CreateFromSurface puts the profile on this database's layer 0 and takes
                        // style and label-set ids from CivilStyleDefaults for this civil document.
                        // It returns the new profile's id.
                        ObjectId newId = Profile.CreateFromSurface(name, alignId, surfId, db.LayerZero,
                                                                   CivilStyleDefaults.ProfileStyle(civilDoc),
                                                                   CivilStyleDefaults.ProfileLabelSet(civilDoc));

                        // If the new id does not open as a Profile, the id's own handle is used,
                        // so a handle is returned either way.
                        var profile = tr.GetObject(newId, OpenMode.ForRead) as Profile;
                        string handle = profile != null ? profile.Handle.ToString() : newId.Handle.ToString();
                        tr.Commit();

                        // name echoes the requested name; it is not read back from the created
                        // profile.
                        return new { success = true, handle, name };
                    }
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("create_profile_view", "CIVIL 3D: draw a profile view (the station-vs-elevation grid graphic) for an alignment at an insertion point. Give the alignment's hex handle and the X,Y of the lower-left insertion point in drawing units. Uses the drawing's default profile-view style/band set. Returns the new profile view's hex handle.",
            ReadOnly = false, Category = "Civil", Summary = "Draw a profile view for an alignment")]
        public static Task<object> CreateProfileView(
            [PilotParam("Hex handle of the alignment (from list_alignments).")] string alignmentHandle,
            [PilotParam("Insertion point X (drawing units).")] double x,
            [PilotParam("Insertion point Y (drawing units).")] double y)
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(alignmentHandle))
                        return new { success = false, error = "alignmentHandle is required." };

                    var db = doc.Database;
                    // Only the presence of a civil document is checked; no style ids are passed to
                    // ProfileView.Create below.
                    if (CivilDocument.GetCivilDocument(db) == null)
                        return new { success = false, error = "No active Civil 3D document." };

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var alignId = AcadToolHelpers.ResolveHandle(db, alignmentHandle);
                        if (alignId.IsNull || alignId.IsErased || tr.GetObject(alignId, OpenMode.ForRead) as Alignment == null)
                            return new { success = false, error = "alignmentHandle does not reference an alignment." };

                        // The insertion point is placed at Z = 0 regardless of terrain, and only x
                        // and y are echoed back in location.
                        ObjectId newId = ProfileView.Create(alignId, new Point3d(x, y, 0));

                        var pv = tr.GetObject(newId, OpenMode.ForRead) as ProfileView;
                        // Same fallback as for profiles: the new id's own handle is returned if it
                        // does not open as a ProfileView.
                        string handle = pv != null ? pv.Handle.ToString() : newId.Handle.ToString();
                        tr.Commit();

                        return new { success = true, handle, location = new { x, y } };
                    }
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("create_layout_profile", "CIVIL 3D: create an EMPTY design (layout / FG) profile on an alignment — the proposed vertical grade line. Give the alignment's hex handle and a name. Add grade breaks with add_profile_pvi. Uses the drawing's default style. Returns the new profile's hex handle.",
            ReadOnly = false, Category = "Civil", Summary = "Create an empty design (layout) profile")]
        public static Task<object> CreateLayoutProfile(
            [PilotParam("Hex handle of the alignment (from list_alignments).")] string alignmentHandle,
            [PilotParam("Name for the new design profile.")] string name)
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    // Only name is pre-validated here. The alignment handle goes straight to
                    // ResolveHandle, and anything that throws there surfaces through the outer
                    // catch as success=false.
                    if (string.IsNullOrWhiteSpace(name))
                        return new { success = false, error = "name is required." };

                    var db = doc.Database;
                    var civilDoc = CivilDocument.GetCivilDocument(db);
                    if (civilDoc == null)
                        return new { success = false, error = "No active Civil 3D document." };

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var alignId = AcadToolHelpers.ResolveHandle(db, alignmentHandle);
                        // The id must resolve and open as an Alignment, or the call stops before
                        // any profile is created.
                        if (alignId.IsNull || tr.GetObject(alignId, OpenMode.ForRead) as Alignment == null)
                            return new { success = false, error = "alignmentHandle is not an alignment." };

                        // CreateByLayout makes a profile with no PVIs, using the same layer and
                        // style defaults as CreateSurfaceProfile. Grade breaks come only from
                        // later AddProfilePvi calls on the returned handle.
                        ObjectId newId = Profile.CreateByLayout(name, alignId, db.LayerZero,
                                                                CivilStyleDefaults.ProfileStyle(civilDoc),
                                                                CivilStyleDefaults.ProfileLabelSet(civilDoc));

                        var profile = tr.GetObject(newId, OpenMode.ForRead) as Profile;
                        string handle = profile != null ? profile.Handle.ToString() : newId.Handle.ToString();
                        tr.Commit();

                        return new { success = true, handle, name };
                    }
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("add_profile_pvi", "CIVIL 3D: add a PVI (point of vertical intersection = a grade break) to a design/layout profile at a station and elevation (drawing units). If verticalCurveLength > 0, a symmetric parabolic vertical curve of that length is placed at the PVI (crest/sag curve). Give the profile's hex handle (from create_layout_profile). Returns success.",
            ReadOnly = false, Category = "Civil", Summary = "Add a PVI / vertical curve to a design profile")]
        public static Task<object> AddProfilePvi(
            [PilotParam("Hex handle of the design profile.")] string profileHandle,
            [PilotParam("Station along the alignment (drawing units).")] double station,
            [PilotParam("Elevation at the PVI (drawing units).")] double elevation,
            [PilotParam("Vertical curve length; 0 for a sharp grade break. Default 0.", Required = false)] double verticalCurveLength = 0.0)
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    var db = doc.Database;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var profId = AcadToolHelpers.ResolveHandle(db, profileHandle);
                        // A null or erased id gives null without calling GetObject, and an object
                        // of another type gives null through the as cast. Both cases produce the
                        // same error. The profile is opened ForWrite because its PVI collection is
                        // modified below.
                        var profile = profId.IsNull || profId.IsErased ? null : tr.GetObject(profId, OpenMode.ForWrite) as Profile;
                        if (profile == null)
                            return new { success = false, error = "profileHandle is not a profile." };

                        // The length picks the kind of PVI. Zero or any negative value adds a
                        // sharp grade break with AddPVI, and a positive value calls
                        // AddPVISymParabola. Example: length 0 adds a plain PVI at (station,
                        // elevation), while length 50 adds a PVI carrying a 50-unit symmetric
                        // parabolic curve.
                        if (verticalCurveLength > 0)
                            profile.PVIs.AddPVISymParabola(station, elevation, verticalCurveLength);
                        else
                            profile.PVIs.AddPVI(station, elevation);

                        // Commit keeps the new PVI. An exception from either Add call skips
                        // Commit, so the transaction rolls back on disposal.
                        tr.Commit();
                        // The response only echoes the inputs and the handle; it does not report
                        // the resulting grades or curve.
                        return new { success = true, handle = profile.Handle.ToString(), station, elevation, verticalCurveLength };
                    }
                }
                catch (Exception ex)
                {
                    // The hint is keyed only on the substring "range" in the exception message,
                    // compared case-insensitively, and any other message is returned unchanged.
                    // Example: a message containing "Range" gets the station-range advice appended
                    // after it.
                    string hint = ex.Message.IndexOf("range", StringComparison.OrdinalIgnoreCase) >= 0
                        ? " (the station must be within the alignment's station range; a vertical curve also needs PVIs on both sides of it)"
                        : "";
                    return new { success = false, error = ex.Message + hint };
                }
            }, 30000);
        }
    }
}

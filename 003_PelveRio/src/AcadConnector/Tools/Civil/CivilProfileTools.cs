/*
 * Lists every vertical profile in the drawing and inspects a single one by handle, each inside one
 * read transaction run through AcadApiBridge.InvokeAsync. ListProfiles walks the alignments, then
 * each alignment's profile ids. For each profile it emits the alignment name, profile name, handle
 * and station range, capped at MaxResults with a truncated flag. GetProfileInfo resolves one of
 * those handles back to an id and reports the same fields plus the profile type. Property reads
 * are guarded one by one, so an unreadable name, station or type becomes null or 0 instead of
 * failing the call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil
{
    /// <summary>
    /// Civil 3D vertical Profile read tools. Every AutoCAD object access runs on the main thread via
    /// <see cref="AcadApiBridge.InvokeAsync{T}(Func{Document, T}, int, bool)"/>; handles are returned as AutoCAD hex
    /// handle strings so they can be echoed back to get_profile_info.
    /// </summary>
    internal static class CivilProfileTools
    {
        /// <summary>
        /// Cap on profiles returned across all alignments combined, not per alignment.
        /// </summary>
        private const int MaxResults = 500;

        [PilotTool("list_profiles", "CIVIL 3D: list every vertical Profile in the drawing, grouped by its parent " +
             "Alignment. Iterates all alignments (civilDoc.GetAlignmentIds()) and, for each, all of its profiles " +
             "(Alignment.GetProfileIds()). Returns per profile: parent alignmentName, profileName, the profile's " +
             "hex handle (use it with get_profile_info), and its startingStation/endingStation in drawing units. " +
             "Use this to discover profiles before inspecting one. Capped at 500 results (truncated=true if more exist).",
            ReadOnly = true, Category = "Civil", Summary = "List all vertical profiles grouped by alignment")]
        public static Task<object> ListProfiles()
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    var db = doc.Database;
                    var civilDoc = CivilApplication.ActiveDocument;
                    // A missing civil document is reported before any transaction is opened.
                    if (civilDoc == null)
                        return new { success = false, error = "No active Civil 3D document." };

                    var list = new List<object>();
                    bool truncated = false;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // The outer loop runs over alignment ids and the inner loop over that
                        // alignment's profile ids, so profiles are emitted alignment by alignment.
                        foreach (ObjectId alignId in civilDoc.GetAlignmentIds())
                        {
                            // The inner loop's break leaves only the inner loop. This test ends
                            // the outer loop at the next alignment once truncated is set.
                            if (truncated) break;
                            if (alignId.IsNull || alignId.IsErased) continue;

                            var align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                            if (align == null) continue;

                            string alignName;
                            // A failed name read leaves alignmentName null on every profile of
                            // this alignment.
                            try { alignName = align.Name; } catch { alignName = null; }

                            ObjectIdCollection profileIds;
                            // If the profile ids cannot be read, the alignment is skipped
                            // entirely, contributing no entries and no error.
                            try { profileIds = align.GetProfileIds(); }
                            catch { continue; }
                            if (profileIds == null) continue;

                            foreach (ObjectId profId in profileIds)
                            {
                                if (profId.IsNull || profId.IsErased) continue;

                                var profile = tr.GetObject(profId, OpenMode.ForRead) as Profile;
                                if (profile == null) continue;

                                string profileName;
                                try { profileName = profile.Name; } catch { profileName = null; }

                                double starting;
                                // Station reads fall back to 0, so a reported 0 can mean either a
                                // real station 0 or an unreadable value.
                                try { starting = profile.StartingStation; } catch { starting = 0; }

                                double ending;
                                try { ending = profile.EndingStation; } catch { ending = 0; }

                                // The cap is tested after this profile's properties are read but
                                // before it is added. With 500 entries listed, the next readable
                                // profile sets truncated. Example: three alignments of 200
                                // profiles each give 500 entries, and the 101st profile of the
                                // third sets truncated=true.
                                if (list.Count >= MaxResults)
                                {
                                    truncated = true;
                                    break;
                                }

                                list.Add(new
                                {
                                    alignmentName = alignName,
                                    profileName = profileName,
                                    handle = profile.Handle.ToString(),
                                    startingStation = starting,
                                    endingStation = ending
                                });
                            }
                        }
                        tr.Commit();
                    }

                    return new { success = true, count = list.Count, truncated, profiles = list };
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }

        [PilotTool("get_profile_info", "CIVIL 3D: return details for one vertical Profile addressed by its hex " +
             "handle (from list_profiles): name, startingStation, endingStation (drawing units), and profileType " +
             "(e.g. ExistingGround / FinishGround) when the API exposes it. Use this after list_profiles to inspect " +
             "a specific profile.",
            ReadOnly = true, Category = "Civil", Summary = "Get one profile's name, station range and type by handle")]
        public static Task<object> GetProfileInfo(
            [PilotParam("Hex handle of the Profile to inspect (as returned by list_profiles).")] string handle)
        {
            return AcadApiBridge.InvokeAsync<object>(doc =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(handle))
                        return new { success = false, error = "handle is required." };

                    var db = doc.Database;
                    var civilDoc = CivilApplication.ActiveDocument;
                    if (civilDoc == null)
                        return new { success = false, error = "No active Civil 3D document." };

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // A null id and an erased object share one not-found error; a handle to a
                        // non-Profile object gets the separate type error below.
                        var id = AcadToolHelpers.ResolveHandle(db, handle);
                        if (id.IsNull || id.IsErased)
                            return new { success = false, error = $"No object found for handle '{handle}'." };

                        var profile = tr.GetObject(id, OpenMode.ForRead) as Profile;
                        if (profile == null)
                            return new { success = false, error = $"Handle '{handle}' does not reference a Civil 3D Profile." };

                        string name;
                        try { name = profile.Name; } catch { name = null; }

                        double starting;
                        try { starting = profile.StartingStation; } catch { starting = 0; }

                        double ending;
                        try { ending = profile.EndingStation; } catch { ending = 0; }

                        string profileType = null;
                        // ProfileType is reported as its enum name via ToString. If reading it
                        // throws, profileType stays null.
                        try { profileType = profile.ProfileType.ToString(); } catch { profileType = null; }

                        // The result is assembled before Commit, while the profile is still open
                        // in the transaction.
                        var result = new
                        {
                            success = true,
                            handle = profile.Handle.ToString(),
                            name = name,
                            startingStation = starting,
                            endingStation = ending,
                            profileType = profileType
                        };

                        tr.Commit();
                        return result;
                    }
                }
                catch (Exception ex) { return new { success = false, error = ex.Message }; }
            }, 30000);
        }
    }
}

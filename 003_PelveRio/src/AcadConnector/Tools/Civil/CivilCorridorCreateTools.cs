using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PelveRio.AcadConnector.Core;

namespace PelveRio.AcadConnector.Tools.Civil;

/// <summary>
/// Create a Civil 3D corridor from an alignment + profile + assembly — the core road model.
///
/// All Civil operations run via <see cref="AcadApiBridge"/>. Creation can throw if inputs are inconsistent or a
/// Baseline lacks a valid alignment/profile/assembly, so it catches and returns {success:false, message}.
///
/// Handle-addressed, consistent with the AutoCAD tools in this plugin.
/// </summary>
internal static class CivilCorridorCreateTools
{
    /// <summary>
    /// Writes to the drawing; the new corridor has one baseline and one region and no model until
    /// rebuild_corridor runs.
    /// </summary>
    [PilotTool("create_corridor",
        "CIVIL 3D: create a corridor from an alignment, a profile and an assembly — the core road model. " +
        "Give the alignment's hex handle, the baseline profile's hex handle, and the assembly NAME (must already exist in the drawing). " +
        "One baseline + one region spanning the alignment is created with that assembly. Returns the new corridor's hex handle; run rebuild_corridor to " +
        "generate the model.",
        ReadOnly = false, Category = "Civil",
        Summary = "Create a corridor from alignment+profile+assembly")]
    public static Task<object> CreateCorridor(
        [PilotParam("Name for the new corridor.")] string name,
        [PilotParam("Hex handle of the alignment (from list_alignments).")] string alignmentHandle,
        [PilotParam("Hex handle of the baseline profile (from list_profiles).")] string profileHandle,
        [PilotParam("Name of the assembly to apply (must exist in the drawing).")] string assemblyName)
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                // The two handles are not checked for blank here; ResolveHandle returning null for
                // them is caught by the type checks below.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(assemblyName))
                    return new { success = false, message = "name and assemblyName are required." };

                var db = doc.Database;
                // Uses the document's own database rather than the active document, unlike the
                // other Civil tools.
                var civilDoc = CivilDocument.GetCivilDocument(db);
                if (civilDoc == null) return new { success = false, message = "No active Civil 3D document." };

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var alignmentId = AcadToolHelpers.ResolveHandle(db, alignmentHandle);
                    var profileId = AcadToolHelpers.ResolveHandle(db, profileHandle);

                    // Validate the alignment id is a real alignment and the profile id really is a profile.
                    if (alignmentId.IsNull || !(tr.GetObject(alignmentId, OpenMode.ForRead) is Alignment))
                        return new { success = false, message = "alignmentHandle is not an alignment." };
                    // A profile from a different alignment is not rejected here;
                    // CorridorCollection.Add may throw, which the outer catch reports.
                    if (profileId.IsNull || !(tr.GetObject(profileId, OpenMode.ForRead) is Profile))
                        return new { success = false, message = "profileHandle is not a profile." };

                    // Look the assembly up by name. A fresh drawing has NO assemblies — they are built in Civil's UI
                    // (Home > Assembly) — so resolve it from the collection and fail with guidance when it isn't there.
                    var asmId = FindAssemblyByName(civilDoc, tr, assemblyName, out var availableAssemblies);
                    // Lookup uses the same transaction so assembly names are read consistently
                    // with the handles above.
                    if (asmId.IsNull)
                    {
                        // The message depends on whether any named assemblies exist: with names,
                        // list them; with none, explain the one-time manual setup.
                        var hint = availableAssemblies.Count > 0
                            ? $"Assembly '{assemblyName}' not found. Available assemblies: {string.Join(", ", availableAssemblies)}." +
                              " Pass one of these (see list_assemblies)."
                            : "No assemblies in this drawing. An assembly (the corridor cross-section: lanes / curb / daylight) is built once in Civil's UI — " +
                              "Home tab > Assembly, then drag subassemblies from the Tool Palette onto it — then named. " +
                              "Build one and retry create_corridor with its name. (Stock subassemblies can't be synthesised through the API; this is a one-time manual setup.)";
                        // availableAssemblies is returned as data too, so a caller can retry
                        // without parsing the message.
                        return new { success = false, message = hint, availableAssemblies };
                    }

                    // CorridorCollection.Add(name, baselineName, alignmentId, profileId, regionName, assemblyId) creates a
                    // corridor with its first baseline + region. The returned ObjectId is the new corridor.
                    var corridorId = civilDoc.CorridorCollection.Add(
                        name, "BL - " + name, alignmentId, profileId, "RG - " + name, asmId);

                    // Reopened to get its handle; if the cast fails, the id's own handle is used,
                    // so a handle is always returned.
                    var corridor = tr.GetObject(corridorId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                    var handle = corridor != null ? ((DBObject)corridor).Handle.ToString() : corridorId.Handle.ToString();

                    // Without this commit the new corridor would be rolled back when the
                    // transaction is disposed.
                    tr.Commit();

                    return new
                    {
                        success = true,
                        handle,
                        name,
                        message = "Run rebuild_corridor to generate the corridor model."
                    };
                }
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 30000);
    }

    [PilotTool("list_assemblies",
        "CIVIL 3D: list the assemblies (corridor cross-section templates) already in the drawing — name, hex handle and how many " +
        "subassembly groups each has (0 = empty/unusable). Use an assembly's name with create_corridor. Assemblies are built once in " +
        "Civil's UI (Home > Assembly + Tool Palette subassemblies); this tool finds the ones already present.",
        ReadOnly = true, Category = "Civil", Summary = "List corridor assemblies in the drawing")]
    public static Task<object> ListAssemblies()
    {
        return AcadApiBridge.InvokeAsync(doc =>
        {
            try
            {
                var db = doc.Database;
                var civilDoc = CivilDocument.GetCivilDocument(db);
                if (civilDoc == null) return new { success = false, message = "No active Civil 3D document." };

                var items = new List<object>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId asmId in civilDoc.AssemblyCollection)
                    {
                        if (asmId.IsNull || asmId.IsErased) continue;
                        var asm = tr.GetObject(asmId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Assembly;
                        if (asm == null) continue;
                        string name = null;
                        try { name = ((Autodesk.Civil.DatabaseServices.Entity)asm).Name; } catch { }
                        var groups = 0;
                        // Groups is counted by enumeration; 0 means the assembly has no
                        // subassembly groups and is unusable for a corridor.
                        try { foreach (var _ in asm.Groups) groups++; } catch { }
                        items.Add(new { name, handle = ((DBObject)asm).Handle.ToString(), groupCount = groups });
                    }
                    tr.Commit();
                }
                return new { success = true, count = items.Count, items };
            }
            catch (System.Exception ex) { return new { success = false, message = ex.Message }; }
        }, 30000);
    }

    /// <summary>
    /// Resolve an assembly by NAME from the drawing's AssemblyCollection (case-insensitive). Returns its id,
    /// or ObjectId.Null when not found — <paramref name="available"/> is filled with the names that ARE present so the
    /// caller can report a useful error (typically empty, since a fresh drawing has no assemblies).
    /// </summary>
    private static ObjectId FindAssemblyByName(CivilDocument civilDoc, Transaction tr, string name, out List<string> available)
    {
        // Filled before any lookup so the out parameter is always non-null, even when the
        // enumeration throws.
        available = new List<string>();
        try
        {
            foreach (ObjectId asmId in civilDoc.AssemblyCollection)
            {
                if (asmId.IsNull || asmId.IsErased) continue;
                var asm = tr.GetObject(asmId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Assembly;
                if (asm == null) continue;
                string asmName = null;
                try { asmName = ((Autodesk.Civil.DatabaseServices.Entity)asm).Name; } catch { }
                // Unnamed assemblies are skipped, so they are neither listed as available nor
                // matched.
                if (string.IsNullOrEmpty(asmName)) continue;
                available.Add(asmName);
                // Returns on the first case-insensitive match, so with names differing only by
                // case the earlier one in the collection wins, and later names are not added to
                // available.
                if (string.Equals(asmName, name, StringComparison.OrdinalIgnoreCase)) return asmId;
            }
        }
        catch { }
        return ObjectId.Null;
    }
}

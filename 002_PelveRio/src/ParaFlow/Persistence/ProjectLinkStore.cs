using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.UI.Events;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.ParaFlow.Persistence;

/// <summary>
/// Persists a snapshot ↔ (active project) binding. For each project the
/// SAME snapshot can hold a DIFFERENT Excel file path and a DIFFERENT
/// Relative-vs-Absolute choice — the same-name-different-disk scenario
/// common in multi-project offices.
///
/// Cost per access: one SHA-256 over a few strings (&lt;1 ms) to compute
/// the filename leaf, then File.ReadAllText (&lt;1 ms typical). No Revit
/// API calls beyond reading project info on the doc-switch path.
///
/// File layout: %AppData%\Roaming\ParaFlow\Links\{docKey}\{snapshotName}.json
/// </summary>
public static class ProjectLinkStore
{
    private const string Feature = "ParaFlow";
    private const string LinksSubfolder = "Links";
    private const string UnsavedKey = "__unsaved__";

    /// <summary>
    /// Stable per-project identity key — never embeds the raw path, so
    /// pathological filenames can’t escape the folder. Derived from
    /// &lt;c&gt;PathName.ToLowerInvariant()|ProjectInfo.UniqueId&lt;/c&gt; through SHA-256,
    /// truncated to 24 chars. Empty inputs (unsaved + no project info
    /// set) collapse to a shared sentinel so the following linker
    /// session can still get a persistent identity within the session.
    /// </summary>
    public static string GetProjectKey(Autodesk.Revit.DB.Document doc)
    {
        // A null document gets the shared sentinel rather than a hash, so every caller without a
        // document shares one folder.
        if (doc == null) return UnsavedKey;

        // Both parts default to empty so a throwing or blank source still feeds the hash as an
        // empty segment instead of aborting.
        string path = "";
        try
        {
            // Lower-casing the path makes the key case-insensitive, so "C:\A.rvt" and "c:\a.rvt"
            // map to the same folder.
            string raw = doc.PathName;
            if (!string.IsNullOrWhiteSpace(raw))
                path = raw.ToLowerInvariant();
        }
        catch { /* PathName can throw for certain embedded document states */ }

        string uid = "";
        try
        {
            Autodesk.Revit.DB.ProjectInfo pi = doc.ProjectInformation;
            if (pi != null && !string.IsNullOrWhiteSpace(pi.UniqueId))
                uid = pi.UniqueId;
        }
        catch { }

        // Only when both parts are empty does the sentinel apply; a saved file with no project
        // info still hashes as "path|".
        if (string.IsNullOrEmpty(path) && string.IsNullOrEmpty(uid))
            return UnsavedKey;

        // The "|" separator keeps path and uid apart, so moving characters between them changes
        // the hash.
        string combined = path + "|" + uid;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            // 32 hash bytes give 64 hex chars; keeping the first 24 gives 96 bits, which is enough
            // to keep projects apart.
            return sb.ToString().Substring(0, 24);
        }
    }

    /// <summary>
    /// Loads the binding for `projectKey` × `profileName`. Returns
    /// null if no binding exists, the file is unreadable, or the
    /// inputs are invalid — callers fall back to explicit path
    /// resolution without surfacing an error on the normal cold path.
    /// </summary>
    public static ProjectLinkBinding? Load(string projectKey, string profileName)
    {
        // Blank inputs return null before touching disk, matching Save and Delete, which also
        // ignore blank keys.
        if (string.IsNullOrWhiteSpace(projectKey) ||
            string.IsNullOrWhiteSpace(profileName))
            return null;
        // Any IO or JSON failure becomes null, so a corrupt file reads the same as a missing
        // binding.
        try
        {
            string file = GetLinkFilePath(projectKey, profileName);
            if (!System.IO.File.Exists(file)) return null;
            string json = System.IO.File.ReadAllText(file);
            return JsonConvert.DeserializeObject<ProjectLinkBinding>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes or replaces the binding. Does not prompt, does not
    /// raise — bad inputs are no-ops; filesystem failures are
    /// swallowed (the fallback path then resolves the path from
    /// live Revit state).
    ///
    /// Pass null to delete the binding (callers that want a fresh
    /// "pick any file" flow should Delete first rather than relying
    /// on Save(null)).
    /// </summary>
    public static void Save(
        string projectKey,
        string profileName,
        ProjectLinkBinding? binding)
    {
        // Blank keys make Save a silent no-op; nothing is written under the "_" sanitised name.
        if (string.IsNullOrWhiteSpace(projectKey) ||
            string.IsNullOrWhiteSpace(profileName))
            return;

        // A null binding is routed to Delete, so Save(null) removes any existing file rather than
        // writing "null".
        if (binding == null)
        {
            Delete(projectKey, profileName);
            return;
        }

        try
        {
            string file = GetLinkFilePath(projectKey, profileName);
            // The project folder may not exist yet on first save for a project, so it is created
            // before writing.
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(file) ?? "");
            string json = JsonConvert.SerializeObject(binding, Formatting.Indented);
            // WriteAllText overwrites in place; a failure partway can leave a truncated file,
            // which Load then treats as missing.
            System.IO.File.WriteAllText(file, json);
        }
        catch
        {
            // Non-fatal.
        }
    }

    /// <summary>
    /// Removes the binding file for this (project, snapshot) pair.
    /// Used by right-click → "Clear Relative link" so the resolver
    /// falls back to a Ctrl+Click-style file picker the next time
    /// the user hits Live Edit on this project.
    /// </summary>
    public static bool Delete(string projectKey, string profileName)
    {
        if (string.IsNullOrWhiteSpace(projectKey) ||
            string.IsNullOrWhiteSpace(profileName))
            return false;
        try
        {
            string file = GetLinkFilePath(projectKey, profileName);
            if (System.IO.File.Exists(file))
            {
                System.IO.File.Delete(file);
                // True only when a file existed and was removed; absent files and IO errors both
                // return false.
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Enumerates all snapshot bindings for a given project — used
    /// by the right-click menu on the Snapshots tree to display
    /// "Linked to: &lt;path&gt;" beside projects that have one.
    /// Returns an empty dictionary for a project with no bindings.
    /// </summary>
    public static Dictionary<string, ProjectLinkBinding> ListForProject(
        string projectKey)
    {
        // Case-insensitive keys match Windows file names, so snapshot names differing only by case
        // share one entry.
        var result = new Dictionary<string, ProjectLinkBinding>(
            StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(projectKey)) return result;
        try
        {
            string root = GetProjectDir(projectKey);
            if (!System.IO.Directory.Exists(root)) return result;
            foreach (string file in System.IO.Directory
                .GetFiles(root, "*.json", System.IO.SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // The key is the sanitised leaf name, so a profile whose name held invalid
                    // characters comes back with "_" in their place.
                    string profile = System.IO.Path.GetFileNameWithoutExtension(file);
                    string json = System.IO.File.ReadAllText(file);
                    var b = JsonConvert.DeserializeObject<ProjectLinkBinding>(json);
                    // Per-file try lets one corrupt binding be skipped without losing the others.
                    if (b != null) result[profile] = b;
                }
                catch { }
            }
        }
        catch { }
        return result;
    }

    // =====================================================
    // Paths.
    // =====================================================

    private static string GetLinksRoot()
    {
        string root = System.IO.Path.Combine(VelmetixAppData.RoamingDir(Feature), LinksSubfolder);
        // Creating the root on every path lookup lets later Exists and Write calls assume it is
        // there; failure is left for those calls to surface.
        try { System.IO.Directory.CreateDirectory(root); } catch { }
        return root;
    }

    private static string GetProjectDir(string projectKey)
    {
        // The keys produced by GetProjectKey are already FS-safe (hex),
        // but callers can pass any string — sanitise defensively so we
        // never stamp a path like "../../foo" into the folder tree.
        return System.IO.Path.Combine(
            GetLinksRoot(),
            SanitiseFileNamePart(projectKey));
    }

    private static string GetLinkFilePath(string projectKey, string profileName)
    {
        string dir = GetProjectDir(projectKey);
        string leaf = SanitiseFileNamePart(profileName) + ".json";
        return System.IO.Path.Combine(dir, leaf);
    }

    /// <summary>
    /// Replaces all OS-invalid filename characters with “_” and
    /// trims to a safe length. Idempotent; a FS-sane input
    /// returns unchanged.
    /// </summary>
    private static string SanitiseFileNamePart(string s)
    {
        // Blank input maps to "_", so all blank names would share one file; the public methods
        // reject blanks before reaching here.
        if (string.IsNullOrWhiteSpace(s)) return "_";
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        // 100 chars leaves headroom for a \Links\{24-char key}\ prefix
        // while staying well under MAX_PATH for a user on a standard
        // Windows layout.
        if (s.Length > 100) s = s.Substring(0, 100);
        return s;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.ParaFlow.Persistence;

/// <summary>
/// On-disk .xlsx binding for one schedule in one project.
/// </summary>
public class ScheduleLinkBinding
{
    /// <summary>
    /// May be relative or absolute; IsRelativePath records which, and callers resolve it against
    /// the project.
    /// </summary>
    public string? LinkedFilePath { get; set; }
    public bool IsRelativePath { get; set; }
    public bool AutoSync { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public DateTime? FileLastModifiedUtc { get; set; }
    /// <summary>
    /// Compared against a fresh hash to tell whether the spreadsheet still reflects the last
    /// export.
    /// </summary>
    public string? LastExportSnapshotHash { get; set; }
}

/// <summary>
/// Persists an on-disk .xlsx binding for a (project, ViewSchedule) pair
/// so a Live-Edit schedule table can be (re)written and its mtime
/// tracked without the user re-picking the file on every click.
///
/// Mirrors the Snapshot binding model (ProjectLinkStore) but is keyed on
/// the ViewSchedule's UniqueId rather than a snapshot name. Snapshot
/// bindings and schedule bindings live in different Roaming folders so
/// there's no accidental cross-contamination on profile-name collisions.
///
/// Cost per access: one File.ReadAllText / File.WriteAllText on a &lt;1 KB
/// JSON blob; callers never invoke Revit per-call.
///
/// File layout:
///   %AppData%\Roaming\ParaFlow\ScheduleLinks\{docKey}\{uid}.json
/// </summary>
public static class ScheduleLinkStore
{
    private const string Feature = "ParaFlow";
    /// <summary>
    /// A separate subfolder from snapshot links, so a schedule UniqueId and a snapshot name can
    /// never land on the same file.
    /// </summary>
    private const string LinksSubfolder = "ScheduleLinks";

    /// <summary>
    /// Returns null for blank inputs, a missing file or unreadable JSON, so callers treat all three
    /// as "not bound".
    /// </summary>
    public static ScheduleLinkBinding? Load(string projectKey, string scheduleUid)
    {
        if (string.IsNullOrWhiteSpace(projectKey) ||
            string.IsNullOrWhiteSpace(scheduleUid))
            return null;
        try
        {
            string file = GetLinkFilePath(projectKey, scheduleUid);
            if (!System.IO.File.Exists(file)) return null;
            string json = System.IO.File.ReadAllText(file);
            return JsonConvert.DeserializeObject<ScheduleLinkBinding>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same contract as the snapshot store: blank keys are ignored, a null binding deletes, IO
    /// failures are swallowed.
    /// </summary>
    public static void Save(
        string projectKey,
        string scheduleUid,
        ScheduleLinkBinding? binding)
    {
        if (string.IsNullOrWhiteSpace(projectKey) ||
            string.IsNullOrWhiteSpace(scheduleUid))
            return;

        if (binding == null)
        {
            Delete(projectKey, scheduleUid);
            return;
        }

        try
        {
            string file = GetLinkFilePath(projectKey, scheduleUid);
            // Creates the per-project folder on first save for that project.
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(file) ?? "");
            string json = JsonConvert.SerializeObject(binding, Formatting.Indented);
            System.IO.File.WriteAllText(file, json);
        }
        catch
        {
            // Non-fatal.
        }
    }

    /// <summary>
    /// True only if a file was actually removed.
    /// </summary>
    public static bool Delete(string projectKey, string scheduleUid)
    {
        if (string.IsNullOrWhiteSpace(projectKey) ||
            string.IsNullOrWhiteSpace(scheduleUid))
            return false;
        try
        {
            string file = GetLinkFilePath(projectKey, scheduleUid);
            if (System.IO.File.Exists(file))
            {
                System.IO.File.Delete(file);
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    public static Dictionary<string, ScheduleLinkBinding> ListForProject(
        string projectKey)
    {
        // Keys are the file leaf names, matched case-insensitively as Windows does.
        var result = new Dictionary<string, ScheduleLinkBinding>(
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
                    string uid = System.IO.Path.GetFileNameWithoutExtension(file);
                    string json = System.IO.File.ReadAllText(file);
                    var b = JsonConvert.DeserializeObject<ScheduleLinkBinding>(json);
                    // Corrupt files are skipped one by one rather than emptying the whole list.
                    if (b != null) result[uid] = b;
                }
                catch { }
            }
        }
        catch { }
        return result;
    }

    private static string GetLinksRoot()
    {
        string root = System.IO.Path.Combine(VelmetixAppData.RoamingDir(Feature), LinksSubfolder);
        try { System.IO.Directory.CreateDirectory(root); } catch { }
        return root;
    }

    private static string GetProjectDir(string projectKey)
        => System.IO.Path.Combine(GetLinksRoot(), SanitiseFileNamePart(projectKey));

    private static string GetLinkFilePath(string projectKey, string scheduleUid)
    {
        string dir = GetProjectDir(projectKey);
        string leaf = SanitiseFileNamePart(scheduleUid) + ".json";
        return System.IO.Path.Combine(dir, leaf);
    }

    /// <summary>
    /// Kept identical to the snapshot store's rule so both stores map the same key to the same
    /// folder name.
    /// </summary>
    private static string SanitiseFileNamePart(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "_";
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        if (s.Length > 100) s = s.Substring(0, 100);
        return s;
    }
}

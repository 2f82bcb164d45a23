using System;
using System.Collections.Generic;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.ParaFlow.Persistence;

/// <summary>
/// A preset's values as last exported or imported: "element UniqueId → { parameter-name: value }",
/// the baseline ConflictDetector compares the sheet and the model against.
///
/// Stored as JSON at %AppData%\Roaming\PelveRio\ParaFlow\Snapshots\{profile}.json.
/// </summary>
public class ProfileSnapshot
{
    public string ProfileName { get; set; }
    public DateTime CapturedUtc { get; set; }

    public Dictionary<string, Dictionary<string, string>> Values { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

public static class SnapshotStore
{
    public static void Save(ProfileSnapshot snapshot)
    {
        // Snapshots without a name are dropped, since the name is the file name.
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.ProfileName)) return;
        try
        {
            string path = ParaFlowPaths.SnapshotFile(snapshot.ProfileName);
            string json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
            // The Settings folder is not created here, so a save fails silently if ParaFlowPaths
            // has not created it.
            System.IO.File.WriteAllText(path, json);
        }
        catch { /* silent */ }
    }

    public static ProfileSnapshot? Load(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName)) return null;
        try
        {
            string path = ParaFlowPaths.SnapshotFile(profileName);
            if (!System.IO.File.Exists(path)) return null;
            string json = System.IO.File.ReadAllText(path);
            return JsonConvert.DeserializeObject<ProfileSnapshot>(json);
        }
        catch
        {
            return null;
        }
    }

    public static bool Delete(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName)) return false;
        try
        {
            string path = ParaFlowPaths.SnapshotFile(profileName);
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
                return true;
            }
        }
        catch { /* silent */ }
        return false;
    }

    /// <summary>
    /// Compute a content-hash snapshot so the UI can detect "the captured
    /// snapshot is stale" without keeping a deep copy around. Stable across
    /// runs — sorted entries.
    /// </summary>
    public static string ComputeHash(ProfileSnapshot snapshot)
    {
        // An empty or missing Values map hashes to "", so all empty snapshots compare equal.
        if (snapshot?.Values == null || snapshot.Values.Count == 0) return "";
        var lines = new List<string>();
        foreach (var kv in snapshot.Values)
        {
            // Null inner maps add nothing, so they hash the same as an absent option.
            var option = kv.Key; var paramSettings = kv.Value;
            if (paramSettings == null) continue;
            foreach (var ps in paramSettings)
                lines.Add($"{option}|{ps.Key}|{ps.Value ?? ""}");
        }
        // Ordinal sort removes dependence on dictionary order, e.g. {B,A} and {A,B} give the same
        // text and hash.
        lines.Sort(StringComparer.Ordinal);
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            // Joining with "\n" stops line boundaries from shifting between entries.
            var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines)));
            var sb = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}

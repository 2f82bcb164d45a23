using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.ModelDoctor.History
{
    /// <summary>One check's result in a stored run.</summary>
    public sealed class CheckSnap
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Count { get; set; }
        public string Severity { get; set; }
        public bool Supported { get; set; }
        public bool HasError { get; set; }
        public string Description { get; set; }
    }

    /// <summary>One silent scan of a model - stored so the Dashboard can chart and
    ///     compare across sessions.</summary>
    public sealed class HistoryEntry
    {
        public string Ts { get; set; }                    // ISO timestamp
        public int Score { get; set; }
        public int Total { get; set; }
        public int Critical { get; set; }
        public Dictionary<string, int> Counts { get; set; }     // CheckId -> count
        public List<CheckSnap> Checks { get; set; }       // full per-check detail
    }

    /// <summary>Append-only silent snapshots per Revit project, persisted as JSON
    ///     in the roaming ModelDoctor\history folder. Each project gets its own file
    ///     (filename = project name plus a hash of the project key). The legacy
    ///     single-file store is still read as a fallback so old data isn't lost.</summary>
    public static class ModelDoctorHistory
    {
        private const int MaxPerProject = 200;
        private const string LegacyFile = "history.json";

        private static string Dir()
        {
            // The folder is created on a best-effort basis; if that fails, the later reads and
            // writes fail and are swallowed by their callers.
            string dir = Path.Combine(VelmetixAppData.RoamingDir("ModelDoctor"), "history");
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        private static string FileFor(string project)
        {
            // Stable hash of the project key so the filename stays short & filesystem-safe.
            string key = Key(project);
            string hashHex;
            try
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    // The key is lowercased before hashing, so paths that differ only in case map
                    // to the same file.
                    var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(key.ToLowerInvariant()));
                    // Keeps 16 hex characters, which is 64 bits of the MD5 digest.
                    hashHex = BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16);
                }
            }
            catch { hashHex = Math.Abs(key.ToLowerInvariant().GetHashCode()).ToString(); }
            string safeName;
            // For a path key the name is the file name without its extension; for a title key it
            // is the title cut at its last dot.
            try { safeName = Path.GetFileNameWithoutExtension(key); } catch { safeName = "project"; }
            if (string.IsNullOrEmpty(safeName)) safeName = "project";
            foreach (char c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
            // The name is capped at 40 characters; the hash alone keeps files apart.
            if (safeName.Length > 40) safeName = safeName.Substring(0, 40);
            return Path.Combine(Dir(), safeName + "." + hashHex + ".json");
        }

        private static List<HistoryEntry> Load(string project)
        {
            try
            {
                string p = FileFor(project);
                if (File.Exists(p))
                {
                    // Empty or corrupt JSON, including a "null" document, falls through to the
                    // legacy store.
                    var list = JsonConvert.DeserializeObject<List<HistoryEntry>>(File.ReadAllText(p));
                    if (list != null) return list;
                }
            }
            catch { }
            // Fallback: pull from the legacy single-file store (pre-per-project layout).
            return LoadLegacy(project);
        }

        private static List<HistoryEntry> LoadLegacy(string project)
        {
            try
            {
                string p = Path.Combine(VelmetixAppData.RoamingDir("ModelDoctor"), LegacyFile);
                if (!File.Exists(p)) return new List<HistoryEntry>();
                var map = JsonConvert.DeserializeObject<Dictionary<string, List<HistoryEntry>>>(File.ReadAllText(p));
                List<HistoryEntry> e;
                // Legacy lookups use the exact key, so they are case-sensitive, unlike the hashed
                // filename.
                if (map != null && map.TryGetValue(Key(project), out e) && e != null) return e;
            }
            catch { }
            return new List<HistoryEntry>();
        }

        private static void Save(string project, List<HistoryEntry> list)
        {
            string path = FileFor(project);
            string tmp = path + ".tmp";
            try
            {
                // Best-effort atomic replace: write temp first, then swap. If the
                // write fails (disk full, permissions) the original file stays intact.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(list));
                if (File.Exists(path))
                {
                    // File.Replace is atomic on NTFS; fall back to copy+delete if
                    // the platform/FS refuses (e.g. cross-volume).
                    try { File.Replace(tmp, path, null); }
                    catch { File.Copy(tmp, path, true); try { File.Delete(tmp); } catch { } }
                }
                else File.Move(tmp, path);
            }
            catch
            {
                // A failed save loses only this entry; the temp file is removed so stale data is
                // not left behind.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        private static string Key(string project)
        {
            // Null and empty project names share the "(untitled)" history.
            return !string.IsNullOrEmpty(project) ? project : "(untitled)";
        }

        /// <summary>Project key for a document - saved path, else title.</summary>
        public static string ProjectKeyFor(Document doc)
        {
            if (doc == null) return null;
            try { if (!string.IsNullOrEmpty(doc.PathName)) return doc.PathName; } catch { }
            try { return doc.Title; } catch { }
            return null;
        }

        public static int? LastScore(string project)
        {
            var list = Load(project);
            return (list != null && list.Count > 0) ? (int?)list[list.Count - 1].Score : null;
        }

        public static void Append(string project, int score, int total, int critical,
                                  Dictionary<string, int> counts = null,
                                  List<CheckSnap> checks = null)
        {
            try
            {
                var list = Load(project) ?? new List<HistoryEntry>();
                list.Add(new HistoryEntry
                {
                    Ts = DateTime.Now.ToString("o"),
                    Score = score,
                    Total = total,
                    Critical = critical,
                    Counts = counts,
                    Checks = checks
                });
                // Trims the oldest entries so at most 200 are kept; for example, 201 entries drop
                // the first one.
                if (list.Count > MaxPerProject)
                    list.RemoveRange(0, list.Count - MaxPerProject);
                Save(project, list);
            }
            catch { /* history is best-effort */ }
        }

        public static List<HistoryEntry> Recent(string project, int n)
        {
            var list = Load(project) ?? new List<HistoryEntry>();
            // A zero or negative n returns an empty list, and an n larger than the count returns
            // all entries.
            int start = Math.Max(0, list.Count - n);
            return list.GetRange(start, list.Count - start);
        }
    }
}

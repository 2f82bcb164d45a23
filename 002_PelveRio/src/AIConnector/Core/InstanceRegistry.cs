using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;

namespace PelveRio.AIConnector.Core {
    /// <summary>
    /// File-backed registry of the running Revit instances that host the pilot MCP server. Each
    /// instance publishes a small JSON descriptor so peers can be listed and an agent can be
    /// handed the right port.
    ///
    /// Descriptors live under PilotConfiguration.GetConfigDirectory() + "/instances/<pid>.json".
    /// The folder sits inside the per-user config dir, so it is per-Windows-user.
    /// </summary>
    internal static class InstanceRegistry {
        private const string FolderName = "instances";
        private static readonly object _lock = new object();

        /// <summary>
        /// Fixed pool of claimable slot ids. An instance claims ONE id at startup, exclusively among
        /// live peers, and keeps it for its whole life (re-launching Revit frees it).
        /// </summary>
        private static readonly string[] Slots = { "a", "b", "c" };

        /// <summary>JSON DTO persisted to disk for each running Revit instance.</summary>
        internal sealed class InstanceRecord {
            [JsonProperty("pid")]        public int    Pid        { get; set; }
            [JsonProperty("port")]       public int    Port       { get; set; }
            [JsonProperty("version")]    public string Version    { get; set; }
            [JsonProperty("docTitle")]   public string DocTitle   { get; set; }
            [JsonProperty("label")]      public string Label      { get; set; }
            /// <summary>Claimed pool slot id (e.g. "a").</summary>
            [JsonProperty("claimedSlot")] public string ClaimedSlot { get; set; }
            [JsonProperty("startedAt")]  public string StartedAt  { get; set; }
            [JsonProperty("updatedAt")]  public string UpdatedAt  { get; set; }
        }

        /// <summary>
        /// Resolves the per-user instances directory. The directory is not created here.
        /// </summary>
        public static string GetInstancesDirectory() =>
            Path.Combine(PilotConfiguration.GetConfigDirectory(), FolderName);

        private static int CurrentPid {
            // A failure yields pid 0, which makes this instance write and read "0.json" and be
            // treated as live by ListAll.
            get { try { return Process.GetCurrentProcess().Id; } catch { return 0; } }
        }

        private static string CurrentFilePath() =>
            Path.Combine(GetInstancesDirectory(), $"{CurrentPid}.json");

        /// <summary>
        /// Publishes this instance's descriptor and claims a free pool slot under a SHARED
        /// cross-process lock, so parallel Revit instances each take a DISTINCT slot. Returns the
        /// claimed slot id, or null when none could be claimed.
        /// </summary>
        public static string PublishAndClaim(int port, string version, string docTitle, string label) {
            string slot = null;
            FileStream claimLock = null;
            try {
                Directory.CreateDirectory(GetInstancesDirectory());
                // Shared lock: only one instance computes its claim at a time. Creating the lock file
                // with CreateNew is atomic, so peers serialize across processes.
                claimLock = TryAcquireClaimLock();
                // Without the lock the instance still publishes, but with an empty slot, so two
                // unlocked peers can never end up with the same slot.
                if (claimLock != null) {
                    slot = ComputeClaim();   // first free pool slot exclusive among live peers
                    Publish(port, version, docTitle, label, slot);
                } else {
                    PilotLog.Warn("InstanceRegistry: claim lock unavailable; publishing without a pool slot to avoid a slot collision.");
                    Publish(port, version, docTitle, label, null);
                }
            } catch (Exception ex) { PilotLog.Warn("InstanceRegistry.PublishAndClaim failed: " + ex.Message); }
            finally { try { claimLock?.Dispose(); } catch { } }
            return slot;
        }

        /// <summary>First free pool slot id, exclusive among live peers' claimed slots.</summary>
        private static string ComputeClaim() {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in ListAll())
                if (r.Pid != CurrentPid && !string.IsNullOrEmpty(r.ClaimedSlot)) taken.Add(r.ClaimedSlot);
            foreach (var s in Slots)
                if (!taken.Contains(s)) return s;
            return null; // pool exhausted — caller publishes with an unclaimed slot
        }

        /// <summary>
        /// Tries to take the cross-process claim lock: an exclusive, atomically-created file under
        /// the instances folder. Deleted on dispose. Returns null if it could not be held within ~1s.
        /// </summary>
        private static FileStream TryAcquireClaimLock() {
            string lockPath = Path.Combine(GetInstancesDirectory(), ".claim.lock");
            // Fifty attempts with a 20 ms sleep after each IOException gives roughly one second;
            // any other exception gives up at once.
            for (int i = 0; i < 50; i++) { // ~1s at 20ms
                try {
                    // CreateNew fails when the lock file already exists, which is what makes
                    // concurrent claimers wait; DeleteOnClose removes it when disposed, so a clean
                    // release needs no separate delete.
                    return new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                        FileOptions.DeleteOnClose);
                }
                catch (IOException) { Thread.Sleep(20); }
                catch { return null; }
            }
            return null;
        }

        /// <summary>Writes/refreshes this instance's descriptor (temp-file rename) and claimed slot.</summary>
        public static void Publish(int port, string version, string docTitle, string label, string claimedSlot = null) {
            try {
                var record = new InstanceRecord {
                    Pid        = CurrentPid,
                    Port       = port,
                    Version    = version ?? "",
                    DocTitle   = docTitle ?? "",
                    Label      = label ?? "",
                    ClaimedSlot = claimedSlot ?? "",
                    StartedAt  = DateTime.UtcNow.ToString("o"),
                    UpdatedAt  = DateTime.UtcNow.ToString("o"),
                };
                WriteRecord(record);
                PilotLog.Info($"Instance published: port={port} slot='{claimedSlot}' version='{version}' doc='{docTitle}'");
            } catch (Exception ex) { PilotLog.Warn("InstanceRegistry.Publish failed: " + ex.Message); }
        }

        /// <summary>
        /// Refreshes the docTitle/label/updatedAt fields of this instance's descriptor WITHOUT
        /// re-running the slot claim — so the active document can be reflected after opening/creating
        /// a project, with no port change.
        /// </summary>
        public static void UpdateDoc(string docTitle, string label) {
            try {
                string filePath = CurrentFilePath();
                // UpdateDoc never creates a descriptor, so it must run after Publish or
                // PublishAndClaim.
                if (!File.Exists(filePath)) return; // not published yet; nothing to update
                var record = ReadRecord(filePath);
                // An unreadable existing file is replaced by a fresh record, which drops the port,
                // version, slot and start time it held.
                if (record == null) { record = new InstanceRecord { Pid = CurrentPid }; }
                record.DocTitle  = docTitle ?? "";
                record.Label     = label ?? "";
                record.UpdatedAt = DateTime.UtcNow.ToString("o");
                WriteRecord(record);
                PilotLog.Debug($"Instance doc updated: label='{label}' doc='{docTitle}'");
            } catch (Exception ex) { PilotLog.Warn("InstanceRegistry.UpdateDoc failed: " + ex.Message); }
        }

        /// <summary>The slot id claimed by this instance, or an empty string if none.</summary>
        public static string GetCurrentSlot() {
            try { return ReadRecord(CurrentFilePath())?.ClaimedSlot ?? ""; }
            catch { return ""; }
        }

        /// <summary>Removes this instance's descriptor file. Idempotent.</summary>
        public static void Remove() {
            try {
                string filePath = CurrentFilePath();
                if (File.Exists(filePath)) File.Delete(filePath);
                PilotLog.Debug("Instance descriptor removed.");
            } catch (Exception ex) { PilotLog.Warn("InstanceRegistry.Remove failed: " + ex.Message); }
        }

        /// <summary>
        /// Removes descriptor files whose PID no longer has a live Process — so a hard crash does not
        /// leave phantom instances. The current instance is live, so its own file is preserved.
        /// </summary>
        public static void CleanStale() {
            try {
                string dir = GetInstancesDirectory();
                if (!Directory.Exists(dir)) return;
                foreach (var filePath in Directory.GetFiles(dir, "*.json")) {
                    try {
                        int pid = ParsePidFromFileName(filePath);
                        // Files whose name is not an integer pid parse to -1 and are deleted here,
                        // though ListAll would still have read them.
                        if (pid <= 0 || !IsProcessAlive(pid)) {
                            File.Delete(filePath);
                            PilotLog.Debug("Pruned stale instance file: " + Path.GetFileName(filePath));
                        }
                    } catch { /* per-file tolerance */ }
                }
            } catch (Exception ex) { PilotLog.Warn("InstanceRegistry.CleanStale failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns all instances whose process is still alive, ordered ascending by port.
        /// </summary>
        public static IReadOnlyList<InstanceRecord> ListAll() {
            var result = new List<InstanceRecord>();
            try {
                string dir = GetInstancesDirectory();
                if (!Directory.Exists(dir)) return result;
                foreach (var filePath in Directory.GetFiles(dir, "*.json")) {
                    var record = ReadRecord(filePath);
                    if (record == null) continue; // unreadable — skip
                    // Keep only live instances; pid==0 has no process identity to verify.
                    if (record.Pid <= 0 || IsProcessAlive(record.Pid)) result.Add(record);
                }
            } catch (Exception ex) { PilotLog.Warn("InstanceRegistry.ListAll failed: " + ex.Message); }
            // Ordering by port gives peers a stable list regardless of directory enumeration
            // order.
            return result.OrderBy(r => r.Port).ToList();
        }

        // ---- file I/O helpers ----

        private static void WriteRecord(InstanceRecord record) {
            // The lock only serializes writers within this process; cross-process writes rely on
            // each process writing only its own pid file.
            lock (_lock) {
                string dir      = GetInstancesDirectory();
                Directory.CreateDirectory(dir);
                string filePath = Path.Combine(dir, $"{record.Pid}.json");
                string tempPath = filePath + ".tmp";
                string json     = JsonConvert.SerializeObject(record, Formatting.Indented);
                // Writing to a temp file first means a reader never sees half-written JSON in the
                // final file.
                File.WriteAllText(tempPath, json);
                // Replace: delete previous first (File.Move does not overwrite by default).
                if (File.Exists(filePath)) File.Delete(filePath);
                File.Move(tempPath, filePath);
            }
        }

        private static InstanceRecord ReadRecord(string path) {
            try {
                string json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<InstanceRecord>(json);
            } catch { return null; }
        }

        private static int ParsePidFromFileName(string filePath) {
            // The stem is the pid because WriteRecord names each file after record.Pid.
            string stem = Path.GetFileNameWithoutExtension(filePath);
            return int.TryParse(stem, out int pid) ? pid : -1;
        }

        private static bool IsProcessAlive(int pid) {
            try {
                using (var p = Process.GetProcessById(pid)) return true;
            } catch (ArgumentException) {
                return false; // no such process
            } catch {
                // Only ArgumentException counts as dead; access-denied and similar errors keep the
                // descriptor, so a stale file may survive until the next check.
                return true; // unexpected error — assume alive rather than prune a live instance
            }
        }
    }
}

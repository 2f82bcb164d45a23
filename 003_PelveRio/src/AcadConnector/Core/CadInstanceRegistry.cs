using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>
    /// One JSON file per running window in the connector's instances folder (the folder the bridge
    /// reads): port, pid, claimed pool slot, drawing. A window claims the first of a/b/c that no
    /// live peer holds.
    /// </summary>
    internal static class CadInstanceRegistry
    {
        private static readonly string[] Slots = DrareRa.Clients.ConnectorSetup.PoolSlots;
        private static int Pid => Process.GetCurrentProcess().Id;
        private static string Dir => DrareRa.Profiles.ConnectorProfile.Cad.InstancesDir;
        private static string OwnFile => Path.Combine(Dir, Pid + ".json");

        /// <summary>Publishes this window's record and returns the claimed slot, or null when all are taken.</summary>
        public static string? PublishAndClaim(int port)
        {
            Directory.CreateDirectory(Dir);
            var taken = Directory.GetFiles(Dir, "*.json").Where(f => f != OwnFile).Select(Read)
                .Where(r => r != null && IsAlive((int?)r["pid"] ?? 0)).Select(r => (string?)r!["claimedSlot"]).ToList();
            string? slot = Slots.FirstOrDefault(s => !taken.Contains(s));
            var now = DateTime.UtcNow.ToString("o");
            var rec = new JObject
            {
                ["port"] = port, ["pid"] = Pid, ["claimedSlot"] = slot, ["label"] = "",
                ["startedAt"] = now, ["updatedAt"] = now, ["docTitle"] = CadDocState.Title ?? "", ["version"] = ConnectorHost.Version,
            };
            File.WriteAllText(OwnFile, rec.ToString());
            return slot;
        }

        public static void Remove() { if (File.Exists(OwnFile)) File.Delete(OwnFile); }

        private static JObject? Read(string file) { try { return JObject.Parse(File.ReadAllText(file)); } catch { return null; } }

        private static bool IsAlive(int pid)
        {
            if (pid <= 0) return false;
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; } catch { return false; }
        }
    }
}

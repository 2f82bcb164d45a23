using System.IO;
using PelveRio.Core.Infrastructure;

namespace PelveRio.ParaFlow.Persistence
{
    /// <summary>
    /// ParaFlow user-data paths, rooted under VelmetixAppData (%APPDATA%\Roaming\PelveRio\ParaFlow).
    /// Keeps the pre-foundation subfolder "Snapshots" on disk so existing
    /// Roaming\PelveRio\ParaFlow\Snapshots folders remain found.
    /// </summary>
    internal static class ParaFlowPaths
    {
        private const string Feature         = "ParaFlow";
        private const string SnapshotsSubfolder = "Snapshots";

        public static string RoamingDir()
        {
            // The path comes from VelmetixAppData; unlike ProfileManager, this class does not build
            // the path itself.
            return VelmetixAppData.RoamingDir(Feature);
        }

        public static string SnapshotsDir()
        {
            var dir = Path.Combine(RoamingDir(), SnapshotsSubfolder);
            // Errors are swallowed, so the returned path may not exist.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        public static string SnapshotFile(string profileName)
        {
            return Path.Combine(SnapshotsDir(), SanitizeFileName(profileName) + ".json");
        }

        /// <summary>
        /// Must give the same result as ProfileManager.SanitizeFileName so that a snapshot and its
        /// profile file share one base name; names that collide there collide here too.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Profile";

            foreach (var ch in Path.GetInvalidFileNameChars())
                name = name.Replace(ch, '_');

            if (name.Length > 120) name = name.Substring(0, 120);
            return name.Trim();
        }

    }
}

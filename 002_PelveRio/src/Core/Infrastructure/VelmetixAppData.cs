using System;
using System.IO;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>
    /// Per-user data folders of the add-in: ..\AppData\Roaming\PelveRio\&lt;Feature&gt;\ for settings
    /// that follow the user, ..\AppData\Local\PelveRio\&lt;Feature&gt;\ for machine-local caches, and the
    /// one-time moves out of the older flat ..\Roaming\PelveRio\ layout.
    /// </summary>
    internal static class VelmetixAppData
    {
        public static string RoamingRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelveRio");

        public static string LocalRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelveRio");

        /// <summary>The feature's roaming folder, created when missing.</summary>
        public static string RoamingDir(string feature) => Ensure(Path.Combine(RoamingRoot, feature));

        /// <summary>The feature's local folder, created when missing.</summary>
        public static string LocalDir(string feature) => Ensure(Path.Combine(LocalRoot, feature));

        /// <summary>Where a file or folder of the old flat layout sat.</summary>
        public static string LegacyRoaming(string name) => Path.Combine(RoamingRoot, name);

        /// <summary>Moves a legacy file to its new place when it exists there and the new one does not.</summary>
        public static void MigrateFile(string oldPath, string newPath)
        {
            try
            {
                if (!File.Exists(oldPath) || File.Exists(newPath)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                File.Move(oldPath, newPath);
            }
            catch { /* the old copy stays; the feature starts from defaults */ }
        }

        /// <summary>Moves a legacy folder to its new place when the new one does not exist yet.</summary>
        public static void MigrateDirectory(string oldDir, string newDir)
        {
            try
            {
                if (!Directory.Exists(oldDir) || Directory.Exists(newDir)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(newDir));
                Directory.Move(oldDir, newDir);
            }
            catch { }
        }

        private static string Ensure(string dir)
        {
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
    }
}

/*
 * Builds every per-user folder and file path the feature uses, keeping roaming settings apart from
 * local snapshots and cache. Several properties create their folder each time they are read.
 * LinkCacheDir confines a link's cache to a direct child of the cache root, and the page PNG and
 * content snapshot names are built inside it.
 */
using System.IO;
using PelveRio.Core.Infrastructure;

namespace PelveRio.SheetBridge.Persistence
{
    internal static class SheetBridgePaths
    {
        public const string FeatureName = "SheetBridge";

        public static string RoamingDir => VelmetixAppData.RoamingDir(FeatureName);

        public static string LinksRegistry => Path.Combine(RoamingDir, "links.json");

        public static string StylesDir
        {
            get
            {
                var dir = Path.Combine(RoamingDir, "Styles");
                // Creation failures are swallowed here and in the other getters, so the path is
                // returned even when the folder does not exist.
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        public static string LocalDir => VelmetixAppData.LocalDir(FeatureName);

        public static string SnapshotsDir
        {
            get
            {
                var dir = Path.Combine(LocalDir, "Snapshots");
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        public static string CacheDir
        {
            get
            {
                var dir = Path.Combine(LocalDir, "Cache");
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        public static string LinkCacheDir(string linkId)
        {
            var root = CacheDir;
            var dir = Path.Combine(root, linkId ?? "_unkeyed");
            // An id that is null or would land outside the cache root, such as one containing ..\
            // or a separator, falls back to the shared _unkeyed folder.
            if (!IsDirectChildOf(root, dir)) dir = Path.Combine(root, "_unkeyed");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        private static bool IsDirectChildOf(string root, string dir)
        {
            try
            {
                var parent = Path.GetDirectoryName(Path.GetFullPath(dir));
                var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The comparison ignores case, and trailing separators are trimmed from the root
                // so it matches the form GetDirectoryName returns.
                return string.Equals(parent, rootFull, System.StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static string PageCachePng(string linkId, int pageIndex, int dpi)
        {
            var d = dpi > 0 ? dpi : 200;
            // Page 3 at 200 dpi becomes page_0003_200dpi.png; the number is used as given, and
            // DocumentRasterCache passes it 1-based.
            return Path.Combine(LinkCacheDir(linkId), $"page_{pageIndex:D4}_{d}dpi.png");
        }

        public static string ContentSnapshotJson(string linkId)
            => Path.Combine(LinkCacheDir(linkId), "content.json");
    }
}

/*
 * Keeps timestamped copies of a link's file in a per-link folder under
 * SheetBridgePaths.SnapshotsDir, outside the Revit model. Save picks the file to copy by source
 * type, copies it, then has Prune trim that folder by count and total size. ClearLink deletes the
 * whole folder, and GetLinkSnapshotDir returns its path, creating the folder if needed. Save and
 * ClearLink log failures instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Persistence;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Saves per-link point-in-time copies of a link's source file, so an earlier version can
    /// be inspected without rolling back the model. Lives entirely outside the Revit element
    /// graph.
    /// </summary>
    internal static class SnapshotService
    {
        /// <summary>
        /// The number of newest copies kept per link. MaxTotalBytes caps each link's folder at 200
        /// MB, counted from the newest copy down.
        /// </summary>
        public const int MaxKept = 10;
        private const long MaxTotalBytes = 200L * 1024 * 1024;

        public static void Save(BridgeLink link)
        {
            // Links without an Id are ignored, because the Id names the snapshot folder.
            if (link == null || string.IsNullOrEmpty(link.Id)) return;
            try
            {
                string srcPath;
                // Image and Model sources copy the file at RenderCachePath; every other source
                // copies SourcePath. If the chosen file is missing, no snapshot is taken.
                switch (link.Source)
                {
                    case SourceType.Image:
                    case SourceType.Model:
                        // Snapshot the cached render, not the raw source file.
                        srcPath = link.RenderCachePath;
                        if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath)) return;
                        break;
                    default:
                        srcPath = link.SourcePath;
                        if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath)) return;
                        break;
                }

                string dir = Path.Combine(SheetBridgePaths.SnapshotsDir, link.Id);
                Directory.CreateDirectory(dir);

                // The stamp is sortable, so name order matches time order. Two saves in the same
                // millisecond with the same extension overwrite each other, because Copy is told
                // to overwrite.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                string ext = Path.GetExtension(srcPath);
                string dst = Path.Combine(dir, stamp + ext);

                File.Copy(srcPath, dst, true);
                // Pruning runs after each copy, so the new file is included in both limits.
                Prune(dir);
                SheetBridgeLog.Write("Snapshot", "saved " + Path.GetFileName(dst));
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("Snapshot.Save", ex);
            }
        }

        /// <summary>
        /// The folder is created on demand, so callers get an existing directory even before the
        /// first snapshot. A creation failure is ignored, and the path is still returned.
        /// </summary>
        public static string GetLinkSnapshotDir(string linkId)
        {
            if (string.IsNullOrEmpty(linkId)) return null;
            string dir = Path.Combine(SheetBridgePaths.SnapshotsDir, linkId);
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        public static void ClearLink(string linkId)
        {
            if (string.IsNullOrEmpty(linkId)) return;
            try
            {
                string dir = Path.Combine(SheetBridgePaths.SnapshotsDir, linkId);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception ex) { SheetBridgeLog.Exception("Snapshot.Clear", ex); }
        }

        private static void Prune(string dir)
        {
            try
            {
                // Sorting by name in descending order puts the newest stamp first.
                var files = Directory.GetFiles(dir)
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.Name)
                    .ToList();

                long total = 0;
                for (int i = 0; i < files.Count; i++)
                {
                    total += files[i].Length;
                    // Example: twelve 1 MB files lose the two oldest, at indices 10 and 11. Three
                    // 150 MB files keep only the newest, because the running total reaches 300 MB
                    // at the second. A single newest file over 200 MB is deleted as well.
                    if (i >= MaxKept || total > MaxTotalBytes)
                    {
                        try { files[i].Delete(); } catch { }
                    }
                }
            }
            catch { }
        }
    }
}

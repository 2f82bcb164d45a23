using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// Walks an InventoryResult and copies every non-excluded linked file into the
    /// bundle subfolder structure:
    /// <code>
    /// {bundleRoot}\
    ///   Links\                   LinkedRvt
    ///   CAD\                     LinkedCad
    ///   Images\                  LinkedImage
    ///   PDFs\                    LinkedPdf
    ///   PointClouds\             PointCloud
    ///   Resources\               KeynoteFile, SharedParameterFile
    ///     LookupTables\          LookupTable
    ///   Textures\                MaterialTexture
    ///   Decals\                  Decal
    /// </code>
    ///
    /// When two source files end up at the same target path, the copier suffixes
    /// the second-and-later copies with " (n)" before the extension so neither
    /// overwrites the other. Suffix numbering is per-target, not global.
    /// </summary>
    public static class PackageCopier
    {
        public class CopyResult
        {
            public List<string> CopiedFiles { get; } = new List<string>();
            public List<string> SkippedItems { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
            public List<string> Errors { get; } = new List<string>();

            /// <summary>Free-form progress / decision log.</summary>
            public List<string> Infos { get; } = new List<string>();

            /// <summary>Total bytes actually copied.</summary>
            public long TotalBytes { get; set; }

            /// <summary>Path the host was saved to.</summary>
            public string HostBundlePath { get; set; } = "";

            /// <summary>Source path of each locally copied item, mapped to the path it was copied to.</summary>
            public Dictionary<string, string> SourceToTarget { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies each non-excluded inventory item into its kind's subfolder under bundleRoot.
        /// Problems are recorded in the result rather than thrown, so one bad item never stops the
        /// rest. A null options argument is replaced with defaults.
        /// </summary>
        public static CopyResult CopyLinksAndAssets(
            string bundleRoot,
            string hostBundlePath,
            InventoryResult inventory,
            TransmitOptions options,
            Autodesk.Revit.ApplicationServices.Application app = null,
            Document hostDoc = null,
            IProgress<TransmitProgress> progress = null,
            System.Threading.CancellationToken cancel = default)
        {
            var result = new CopyResult { HostBundlePath = hostBundlePath };

            if (string.IsNullOrWhiteSpace(bundleRoot))
            {
                result.Errors.Add("Copier: bundle root is empty.");
                return result;
            }
            if (inventory == null)
            {
                result.Errors.Add("Copier: inventory is null.");
                return result;
            }
            options = options ?? new TransmitOptions();

            // Target-name dedup, case-insensitive because Windows file systems are.
            var writtenThisRun = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                Directory.CreateDirectory(bundleRoot);

                // BytesTotal is the inventory total, which may count excluded, skipped or cloud
                // items, so BytesDone may never reach it.
                var totalBytes = inventory.TotalSizeBytes;
                foreach (var item in inventory.Items.Where(i => !i.Excluded))
                {
                    // Cancellation is checked only between items; a copy already in progress runs
                    // to completion.
                    if (cancel.IsCancellationRequested)
                    {
                        result.Warnings.Add("Cancelled mid-copy; partial bundle left in place.");
                        break;
                    }

                    progress?.Report(new TransmitProgress
                    {
                        Phase = "Copying links",
                        Status = $"{item.Kind}: {item.DisplayName}",
                        BytesDone = result.TotalBytes,
                        BytesTotal = totalBytes,
                    });

                    if (string.IsNullOrWhiteSpace(item.OriginalPath))
                    {
                        // No source path to copy from — skipping is correct here, not an error.
                        result.SkippedItems.Add($"{item.Kind}: '{item.DisplayName}' — no source path available.");
                        continue;
                    }

                    // Embedded sources signal themselves with a sentinel path. No file
                    // to copy.
                    if (item.OriginalPath.StartsWith("(", StringComparison.Ordinal))
                    {
                        result.SkippedItems.Add($"{item.Kind}: '{item.DisplayName}' — embedded, no separate file.");
                        continue;
                    }

                    // Cloud-resident sources have no local file to copy. Linked RVTs are
                    // downloaded to a local .rvt; other kinds are skipped.
                    if (item.IsCloud)
                    {
                        // A cloud RVT with no app or host document falls through to the plain skip
                        // below rather than being downloaded.
                        if (item.Kind == LinkContentKind.LinkedRvt && app != null && hostDoc != null)
                        {
                            // Re-resolve the external file reference by unique key.
                            var cloudRef = TryFindCloudExternalFileReference(hostDoc, item.UniqueKey);
                            if (cloudRef == null)
                            {
                                result.SkippedItems.Add($"{item.Kind}: '{item.DisplayName}' — cloud reference unresolvable.");
                                continue;
                            }

                            var linksDir = Path.Combine(bundleRoot, "Links");
                            // Downloaded files do not go through ResolveTarget and are not added
                            // to writtenThisRun, so a later local copy with the same name can
                            // overwrite them.
                            var outPath = CloudDownloader.DownloadLinkedRvt(app, cloudRef, linksDir, item.DisplayName, result.Warnings);
                            // A null or empty result means the download did not produce a file;
                            // whatever went wrong is left to the downloader's warnings.
                            if (!string.IsNullOrEmpty(outPath))
                            {
                                result.CopiedFiles.Add(outPath);
                                try { result.TotalBytes += new FileInfo(outPath).Length; } catch { }
                            }
                            continue;
                        }

                        result.SkippedItems.Add($"{item.Kind}: '{item.DisplayName}' — cloud-resident, not bundled.");
                        continue;
                    }

                    if (!File.Exists(item.OriginalPath))
                    {
                        result.Warnings.Add($"{item.Kind}: '{item.DisplayName}' — source file not found at '{item.OriginalPath}'.");
                        continue;
                    }

                    // Kinds not listed in SubfolderFor go to "Other".
                    var subfolder = SubfolderFor(item.Kind);

                    var kindDir = Path.Combine(bundleRoot, subfolder);
                    Directory.CreateDirectory(kindDir);

                    var fileName = Path.GetFileName(item.OriginalPath);
                    var desired = Path.Combine(kindDir, fileName);
                    // Two sources with the same file name, e.g. A\plan.dwg and B\plan.dwg, become
                    // CAD\plan.dwg and CAD\plan (2).dwg.
                    var target = ResolveTarget(desired, writtenThisRun);

                    try
                    {
                        // Read-only attributes survive a copy, so clear them before and after.
                        HostSaver.ClearReadOnly(target);
                        File.Copy(item.OriginalPath, target, overwrite: true);
                        HostSaver.ClearReadOnly(target);
                        // Recorded only after a successful copy, so a failed target name is free
                        // to be used again later.
                        writtenThisRun.Add(target);
                        result.CopiedFiles.Add(target);
                        result.SourceToTarget[item.OriginalPath] = target;
                        try { result.TotalBytes += new FileInfo(target).Length; } catch { }
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"{item.Kind}: '{item.DisplayName}' copy failed — {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add("Copier walk threw: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Rewrites the host bundle's <c>TransmissionData</c> so every external
        /// reference whose name matches a bundled copy points at the bundle subfolder
        /// (e.g. <c>Links\foo.rvt</c>). Runs after the host has been written into the bundle.
        /// </summary>
        public static void RewriteLinkPaths(string hostBundlePath, CopyResult copyResult, TransmitOptions options)
        {
            if (string.IsNullOrWhiteSpace(hostBundlePath)) return;
            if (!File.Exists(hostBundlePath))
            {
                copyResult?.Warnings.Add("Path rewrite skipped — host not present at: " + hostBundlePath);
                return;
            }
            options = options ?? new TransmitOptions();

            // This check runs after the existence check, so a missing host is reported even when
            // relative paths are turned off.
            if (!options.SetLinkPathsRelative) return;

            ModelPath hostModelPath;
            TransmissionData td;
            HashSet<string> bundled;
            int rewritten;
            try
            {
                hostModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(hostBundlePath);
            }
            catch (Exception ex)
            {
                copyResult?.Warnings.Add("Path rewrite — invalid host path: " + ex.Message);
                return;
            }

            try
            {
                td = TransmissionData.ReadTransmissionData(hostModelPath);
            }
            catch (Exception ex)
            {
                copyResult?.Warnings.Add("Path rewrite — ReadTransmissionData failed: " + ex.Message);
                return;
            }
            // A null result is returned silently, with no warning and no info line.
            if (td == null)
            {
                // No existing transmission data — nothing to rewrite.
                return;
            }

            // Holds leaf names only, compared without regard to case, to match how Windows stores
            // file names.
            bundled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (copyResult != null)
                foreach (var f in copyResult.CopiedFiles)
                {
                    var leaf = Path.GetFileName(f);
                    if (!string.IsNullOrWhiteSpace(leaf)) bundled.Add(leaf);
                }

            rewritten = 0;
            try
            {
                foreach (var id in td.GetAllExternalFileReferenceIds())
                {
                    try
                    {
                        var er = td.GetLastSavedReferenceData(id);
                        if (er == null) continue;

                        // Only touch reference types we bundle; everything else is left alone.
                        var subfolder = SubfolderForRefType(er.ExternalFileReferenceType);
                        if (subfolder == null) continue;

                        // Pull the file name out of the absolute path Revit stored.
                        string absPath = "";
                        try
                        {
                            var ap = er.GetAbsolutePath();
                            if (ap != null) absPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(ap);
                        }
                        catch { }
                        if (string.IsNullOrWhiteSpace(absPath)) continue;

                        var leaf = Path.GetFileName(absPath);
                        if (string.IsNullOrWhiteSpace(leaf)) continue;
                        if (!bundled.Contains(leaf)) continue;   // We didn't copy this one
                        if (copyResult != null && copyResult.SourceToTarget.TryGetValue(absPath, out string mapped))
                            leaf = Path.GetFileName(mapped);

                        // The relative form is the subfolder and leaf, e.g. "Links\foo.rvt",
                        // resolved against the host's own folder once loaded.
                        var newModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath($@"{subfolder}\{leaf}");
                        if (newModelPath == null) continue;

                        td.SetDesiredReferenceData(
                            id,
                            newModelPath,
                            PathType.Relative,
                            true);
                        rewritten++;
                    }
                    catch (Exception ex)
                    {
                        // Per-reference failures don't invalidate the rest of the pass.
                        copyResult?.Warnings.Add("Path rewrite — one reference failed: " + ex.Message);
                    }
                }

                // Marks the file as transmitted even when no reference was rewritten.
                td.IsTransmitted = true;

                // Clear a read-only attribute on the host right before the write.
                try
                {
                    var attrs = File.GetAttributes(hostBundlePath);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(hostBundlePath, attrs & ~FileAttributes.ReadOnly);
                }
                catch { }

                // Nothing reaches disk until this single write; any failure before it leaves the
                // host file unchanged.
                TransmissionData.WriteTransmissionData(hostModelPath, td);
            }
            catch (Exception ex)
            {
                // Reports the inner exception when there is one, as it usually carries the real
                // cause.
                var inner = ex.InnerException ?? ex;
                copyResult?.Warnings.Add(
                    $"Path rewrite — TransmissionData.Write failed: {inner.GetType().Name} — {inner.Message}. " +
                    $"Recipient may see absolute paths until manually re-linked.");
                return;
            }

            copyResult?.Infos.Add($"Path rewrite — {rewritten} link reference(s) flipped to relative paths.");
        }

        /// <summary>
        /// Maps an ExternalFileReferenceType to a bundle subfolder, or null for types we
        /// don't bundle. Matches by enum name.
        /// </summary>
        private static string SubfolderForRefType(ExternalFileReferenceType t)
        {
            string s;
            try { s = t.ToString(); } catch { return null; }
            if (string.Equals(s, "RevitLink",       StringComparison.OrdinalIgnoreCase)) return "Links";
            if (string.Equals(s, "CADLink",         StringComparison.OrdinalIgnoreCase)) return "CAD";
            if (string.Equals(s, "DWFMarkup",       StringComparison.OrdinalIgnoreCase)) return "CAD";
            if (string.Equals(s, "Image",           StringComparison.OrdinalIgnoreCase)) return "Images";
            if (string.Equals(s, "RasterImage",     StringComparison.OrdinalIgnoreCase)) return "Images";
            if (string.Equals(s, "Decal",           StringComparison.OrdinalIgnoreCase)) return "Decals";
            if (string.Equals(s, "DecalImage",      StringComparison.OrdinalIgnoreCase)) return "Decals";
            if (string.Equals(s, "KeynoteTable",    StringComparison.OrdinalIgnoreCase)) return "Resources";
            if (string.Equals(s, "PointCloud",      StringComparison.OrdinalIgnoreCase)) return "PointClouds";
            return null;
        }

        // ------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------

        /// <summary>
        /// Resolves a linked model's external file reference by its unique id. Used by
        /// the cloud-link download path.
        /// </summary>
        private static ExternalFileReference TryFindCloudExternalFileReference(Document doc, string uniqueId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(uniqueId)) return null;
            try
            {
                // Only RevitLinkType elements are resolved; any other element, or an unknown id,
                // gives null.
                if (doc.GetElement(uniqueId) is RevitLinkType rlt)
                    return rlt.GetExternalFileReference();
                return null;
            }
            catch { return null; }
        }

        private static string SubfolderFor(LinkContentKind kind)
        {
            switch (kind)
            {
                case LinkContentKind.LinkedRvt:            return "Links";
                case LinkContentKind.LinkedCad:            return "CAD";
                case LinkContentKind.LinkedImage:          return "Images";
                case LinkContentKind.LinkedPdf:            return "PDFs";
                case LinkContentKind.PointCloud:           return "PointClouds";
                case LinkContentKind.KeynoteFile:          return "Resources";
                case LinkContentKind.SharedParameterFile:  return "Resources";
                case LinkContentKind.LookupTable:          return "Resources\\LookupTables";
                case LinkContentKind.MaterialTexture:      return "Textures";
                case LinkContentKind.Decal:                return "Decals";
                default:                                   return "Other";
            }
        }

        /// <summary>
        /// If <paramref name="desired"/> has already been written this run, append
        /// " (n)" before the extension. A file left on disk by a previous run is
        /// overwritten.
        /// </summary>
        private static string ResolveTarget(string desired, HashSet<string> writtenThisRun)
        {
            if (writtenThisRun == null || !writtenThisRun.Contains(desired))
                return desired;

            var dir = Path.GetDirectoryName(desired) ?? "";
            var stem = Path.GetFileNameWithoutExtension(desired);
            var ext = Path.GetExtension(desired);
            // Tries " (2)" up to " (999)", then uses an eight-hex-digit random suffix such as
            // "plan-1a2b3c4d.dwg".
            for (var n = 2; n < 1000; n++)
            {
                var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
                if (!writtenThisRun.Contains(candidate)) return candidate;
            }
            // Pathologically many same-named refs — fall back to a random suffix so
            // we still make forward progress.
            return Path.Combine(dir, $"{stem}-{Guid.NewGuid().ToString("N").Substring(0, 8)}{ext}");
        }
    }
}

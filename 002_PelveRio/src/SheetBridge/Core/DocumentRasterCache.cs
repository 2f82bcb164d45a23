/*
 * Turns a link's PDF or other document source into per-page PNG files cached in that link's cache
 * directory. EnsureMeta finds the page count and records it on disk, first converting any non-PDF
 * source to source.xps through WordInterop. EnsurePagePng calls EnsureMeta, clamps the requested
 * page into range, and rasterises only when no reusable PNG exists. Reuse depends on a
 * source.stamp file holding the source's write time and length, and for XPS sources also on the
 * PNG being newer than the XPS. The first call to EnsureMeta and every twentieth after it sweep
 * the cache root down to a size cap, deleting the least recently written link folders first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Persistence;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.Core
{
    internal static class DocumentRasterCache
    {
        /// <summary>
        /// 500 × 1024 × 1024 = 524,288,000 bytes; the sweep keeps deleting until the summed file
        /// size is at or below this.
        /// </summary>
        private const long MaxCacheBytes = 500L * 1024 * 1024;
        private static int _sweepCounter;

        public static bool EnsureMeta(BridgeLink link, out int pageCount, out string error)
        {
            pageCount = 0;
            error = null;
            // The sweep runs before any argument check, so calls for a missing link still count
            // toward it.
            MaybeSweepCache();

            if (link == null || string.IsNullOrEmpty(link.SourcePath) || !File.Exists(link.SourcePath))
            {
                error = "Source file not found.";
                return false;
            }

            // A PDF's page count is read from the file on every call; CachePageCount writes the
            // pagecount file, but this branch never reads it back.
            if (link.Source == SourceType.PDF)
            {
                pageCount = WindowsPdfRasterizer.GetPageCount(link.SourcePath, out error);
                if (pageCount <= 0)
                {
                    if (string.IsNullOrEmpty(error)) error = "PDF contains no pages.";
                    return false;
                }
                CachePageCount(link.Id, pageCount);
                return true;
            }

            // Every non-PDF source goes through WordInterop, and the call fails before touching
            // the cache when it reports itself unavailable.
            if (!WordInterop.IsAvailable())
            {
                error = "Microsoft Word is required to import Word documents. Install Office or convert the file to an image first.";
                return false;
            }

            string xpsPath;
            // EnsureXps runs before the pagecount file is trusted because a changed source makes
            // it delete that file, so a count from an older source is not reused.
            if (!EnsureXps(link, out xpsPath, out error)) return false;

            var countFile = Path.Combine(SheetBridgePaths.LinkCacheDir(link.Id), "pagecount");
            int cached;
            // A cached count is used only when it parses as a positive integer; a missing, blank
            // or zero file falls through to counting the XPS pages.
            if (File.Exists(countFile) && int.TryParse(File.ReadAllText(countFile).Trim(), out cached) && cached > 0)
            {
                pageCount = cached;
                return true;
            }

            pageCount = XpsRasterizer.GetPageCount(xpsPath);
            if (pageCount <= 0)
            {
                error = "XPS contains no pages.";
                return false;
            }
            CachePageCount(link.Id, pageCount);
            return true;
        }

        public static bool EnsurePagePng(BridgeLink link, int pageNumber1Based, out string pngPath, out string error)
        {
            pngPath = null;
            error = null;

            int pageCount;
            if (!EnsureMeta(link, out pageCount, out error)) return false;

            // Out-of-range pages are clamped, not rejected: for a 5-page source, page 0 becomes 1
            // and page 9 becomes 5.
            if (pageNumber1Based < 1) pageNumber1Based = 1;
            if (pageNumber1Based > pageCount) pageNumber1Based = pageCount;

            // A non-positive Dpi falls back to 200, and the same value goes into the cache file
            // name, so PNGs at different DPIs sit side by side.
            int dpiVal = link.Dpi > 0 ? link.Dpi : 200;
            var pngCache = SheetBridgePaths.PageCachePng(link.Id, pageNumber1Based, dpiVal);

            if (link.Source == SourceType.PDF)
            {
                // Each cache is tied to the source file's version stamp. A stamp mismatch purges the
                // link's page caches and rasterises fresh.
                var stampFile = Path.Combine(SheetBridgePaths.LinkCacheDir(link.Id), "source.stamp");
                var stamp = StampFor(link.SourcePath);
                bool stampOk = File.Exists(stampFile)
                    && string.Equals((TryRead(stampFile) ?? string.Empty).Trim(), stamp, StringComparison.Ordinal);

                if (File.Exists(pngCache) && stampOk)
                {
                    pngPath = pngCache;
                    return true;
                }

                // Only a stamp mismatch purges; with a matching stamp and a missing PNG, just this
                // one page is rendered.
                if (!stampOk) PurgePageCache(link.Id);

                // The rasteriser takes a zero-based page index, hence the minus one.
                if (!WindowsPdfRasterizer.RenderPageToPng(link.SourcePath, pageNumber1Based - 1, pngCache, dpiVal, out error))
                    return false;

                // The stamp is written only after a successful render, and a failed write is
                // ignored, so the next call purges and renders again.
                try { File.WriteAllText(stampFile, stamp); } catch { }
                pngPath = pngCache;
                return true;
            }

            var linkCacheDir = SheetBridgePaths.LinkCacheDir(link.Id);
            string xpsPath = Path.Combine(linkCacheDir, "source.xps");
            // Conversion is repeated here only when source.xps has disappeared, because EnsureMeta
            // has already run EnsureXps during this same call.
            if (!File.Exists(xpsPath))
            {
                if (!EnsureXps(link, out xpsPath, out error)) return false;
            }

            // Freshness compares write times: a PNG written at or after the XPS is reused, while
            // one older than a newly converted XPS is rendered again.
            if (File.Exists(pngCache) && IsFresh(pngCache, xpsPath))
            {
                pngPath = pngCache;
                return true;
            }

            if (!XpsRasterizer.RenderPageToPng(xpsPath, pageNumber1Based - 1, pngCache, dpiVal))
            {
                error = "Failed to rasterise page " + pageNumber1Based + ".";
                return false;
            }
            pngPath = pngCache;
            return true;
        }

        private static void CachePageCount(string linkId, int count)
        {
            try
            {
                var file = Path.Combine(SheetBridgePaths.LinkCacheDir(linkId), "pagecount");
                File.WriteAllText(file, count.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Removes page PNGs at every DPI plus the page count, but keeps the stamp and the XPS; the
        /// first error ends the purge silently.
        /// </summary>
        private static void PurgePageCache(string linkId)
        {
            try
            {
                var dir = SheetBridgePaths.LinkCacheDir(linkId);
                foreach (var f in Directory.GetFiles(dir, "page_*.png")) File.Delete(f);
                var meta = Path.Combine(dir, "pagecount");
                if (File.Exists(meta)) File.Delete(meta);
            }
            catch { }
        }

        private static string TryRead(string path)
        {
            try { return File.ReadAllText(path); } catch { return null; }
        }

        /// <summary>
        /// Deletes the whole per-link folder, including the content snapshot, stamp and XPS;
        /// failures are logged rather than thrown.
        /// </summary>
        public static void ClearLinkCache(string linkId)
        {
            if (string.IsNullOrEmpty(linkId)) return;
            try
            {
                var dir = SheetBridgePaths.LinkCacheDir(linkId);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("DocumentRasterCache.Clear", ex);
            }
        }

        private static void MaybeSweepCache()
        {
            // Increment returns 1 on the first call, so calls 1, 21, 41 and so on sweep, and all
            // other calls return at once.
            if (Interlocked.Increment(ref _sweepCounter) % 20 != 1) return;
            try
            {
                var root = SheetBridgePaths.CacheDir;
                if (!Directory.Exists(root)) return;

                var dirs = new List<CacheDirInfo>();
                long total = 0;
                foreach (var d in Directory.GetDirectories(root))
                {
                    long size = 0;
                    DateTime last = DateTime.MinValue;
                    try
                    {
                        // Only top-level files are counted, and a folder that errors partway
                        // through keeps the size gathered up to that point.
                        foreach (var f in Directory.GetFiles(d))
                        {
                            var fi = new FileInfo(f);
                            size += fi.Length;
                            if (fi.LastWriteTimeUtc > last) last = fi.LastWriteTimeUtc;
                        }
                    }
                    catch { }
                    // A folder with no files keeps Last at DateTime.MinValue, so it sorts first
                    // for deletion.
                    dirs.Add(new CacheDirInfo { Path = d, Size = size, Last = last });
                    total += size;
                }

                if (total <= MaxCacheBytes) return;

                // Folders are sorted oldest first by last write: with 600 MB cached, folders are
                // deleted from the oldest until the total reaches 500 MB or below, and a folder
                // that fails to delete leaves the total unchanged.
                dirs.Sort((a, b) => a.Last.CompareTo(b.Last));
                foreach (var d in dirs)
                {
                    if (total <= MaxCacheBytes) break;
                    try
                    {
                        Directory.Delete(d.Path, true);
                        total -= d.Size;
                    }
                    catch { }
                }
            }
            catch { }
        }

        private sealed class CacheDirInfo
        {
            public string Path;
            public long Size;
            public DateTime Last;
        }

        /// <summary>
        /// Returns the cached source.xps for this link, re-converting only when the source file's
        /// version stamp (LastWriteTimeUtc + Length) no longer matches the cached one.
        /// The stamp is recorded only after a successful conversion, so a failed conversion is
        /// retried rather than served stale forever.
        /// </summary>
        private static bool EnsureXps(BridgeLink link, out string xpsPath, out string error)
        {
            error = null;
            var cacheDir = SheetBridgePaths.LinkCacheDir(link.Id);
            xpsPath = Path.Combine(cacheDir, "source.xps");
            var stampFile = Path.Combine(cacheDir, "source.stamp");
            var stamp = StampFor(link.SourcePath);

            if (File.Exists(xpsPath) && File.Exists(stampFile))
            {
                try
                {
                    if (string.Equals(File.ReadAllText(stampFile).Trim(), stamp, StringComparison.Ordinal))
                        return true;
                }
                catch { }
            }

            // Source changed (or stamp missing/mismatched): drop stale renders + page count before rebuilding.
            try
            {
                // Old PNGs and the page count are deleted before conversion, so no render of the
                // previous source is left behind even if conversion then fails.
                foreach (var f in Directory.GetFiles(cacheDir, "page_*.png")) File.Delete(f);
                var count = Path.Combine(cacheDir, "pagecount");
                if (File.Exists(count)) File.Delete(count);
            }
            catch { }

            if (!WordInterop.ConvertToXps(link.SourcePath, xpsPath, out error))
                return false;

            try { File.WriteAllText(stampFile, stamp); } catch { }
            return true;
        }

        /// <summary>
        /// For example, a file last written at tick 638000000000000000 with 4096 bytes gets the
        /// stamp 638000000000000000:4096.
        /// </summary>
        private static string StampFor(string sourcePath)
        {
            try
            {
                var fi = new FileInfo(sourcePath);
                return fi.LastWriteTimeUtc.Ticks.ToString() + ":" + fi.Length;
            }
            catch { return "0:0"; }
        }

        /// <summary>
        /// An error reading either time counts as stale, which forces a re-render.
        /// </summary>
        private static bool IsFresh(string pngPath, string xpsPath)
        {
            try
            {
                return File.GetLastWriteTimeUtc(pngPath) >= File.GetLastWriteTimeUtc(xpsPath);
            }
            catch { return false; }
        }
    }
}

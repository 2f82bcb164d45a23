/*
 * Gives PDFs the same reader interface as spreadsheets, with pages standing in for worksheets.
 * Each call builds a throwaway BridgeLink with a unique id and hands it to DocumentRasterCache.
 * ReadMeta asks the cache for the page count and lists the pages as "Page 1".."Page N".
 * ReadPreview turns the worksheet name back into a page number, asks the cache for that page's
 * PNG, and returns a one-cell preview carrying its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// PDF reader. Uses DocumentRasterCache to count pages and to rasterize
    /// the selected page into a cached PNG, whose absolute path is handed to
    /// the preview as its thumbnail image.
    /// </summary>
    public sealed class PdfSourceReader : ISourceReader
    {
        public SourceType SourceType { get { return SourceType.PDF; } }

        public bool CanRead(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = System.IO.Path.GetExtension(path);
            return !string.IsNullOrEmpty(ext) && ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        public SourceMeta ReadMeta(string path)
        {
            if (!CanRead(path) || !File.Exists(path)) return null;

            // The random id keeps this probe's cache entries apart from real links and other
            // probes; the finally block clears them even if EnsureMeta throws.
            BridgeLink probe = new BridgeLink
            {
                Id         = "preview_" + Guid.NewGuid().ToString("N"),
                SourcePath = path,
                Source     = SourceType.PDF
            };

            int pageCount = 0;
            try
            {
                string stderr;
                // A failed count still yields one page, so the caller always gets a usable list.
                if (!DocumentRasterCache.EnsureMeta(probe, out pageCount, out stderr))
                    pageCount = 1;
            }
            finally
            {
                DocumentRasterCache.ClearLinkCache(probe.Id);
            }

            SourceMeta m = new SourceMeta();
            // Math.Max keeps "Page 1" present when the count comes back as 0; these names are what
            // ParsePageNumber later reads back.
            for (int i = 1; i <= Math.Max(1, pageCount); i++)
                m.Worksheets.Add("Page " + i);

            // Details sit under a single fixed key rather than per page name, and UsedRowCount
            // holds the raw count, which can be 0 while Worksheets lists one page.
            m.WorksheetDetails["__pdf__"] = new WorksheetMeta
            {
                HasUsedRange    = true,
                UsedRowCount    = pageCount,
                UsedColumnCount = 1
            };
            return m;
        }

        public PreviewData ReadPreview(string path, string worksheet,
            RegionType region, string regionName,
            int maxRows = 50, int maxCols = 20)
        {
            if (!CanRead(path) || !File.Exists(path)) return null;
            int pageNumber = ParsePageNumber(worksheet);
            BridgeLink probe = new BridgeLink
            {
                Id         = "preview_" + Guid.NewGuid().ToString("N"),
                SourcePath = path,
                Source     = SourceType.PDF,
                SelectedPage = pageNumber
            };

            string cachedPath, stderr;
            bool ok = DocumentRasterCache.EnsurePagePng(probe, pageNumber, out cachedPath, out stderr);
            // Failure still returns a one-cell placeholder, not null, just without a thumbnail
            // path.
            if (!ok)
            {
                return new PreviewData
                {
                    RowCount = 1, ColumnCount = 1, FullRowCount = 1, FullColumnCount = 1,
                    Cells = new List<List<PreviewCell>>
                    {
                        new List<PreviewCell> { new PreviewCell { Text = "[PDF preview failed]" } }
                    }
                };
            }

            return new PreviewData
            {
                RowCount        = 1,
                ColumnCount     = 1,
                FullRowCount    = 1,
                FullColumnCount = 1,
                Cells = new List<List<PreviewCell>>
                {
                    new List<PreviewCell> { new PreviewCell
                    {
                        Text = "[PDF page " + pageNumber + ": " + System.IO.Path.GetFileName(path) + "]"
                    } }
                },
                ThumbnailImagePath = cachedPath
            };
        }

        /// <summary>
        /// Returns the trailing number, or 1 when there is none. For example, "Page 05" gives 5,
        /// "Page" gives 1, "Page 0" gives 1, and "12" gives 12. A digit run too long for int fails
        /// TryParse and also gives 1.
        /// </summary>
        private static int ParsePageNumber(string worksheet)
        {
            if (string.IsNullOrEmpty(worksheet)) return 1;

            // Accept formats like "Page 1", "Page 05", "Page5", "Sheet 12".
            // Walk the tail of the string collecting digits.
            for (int i = worksheet.Length - 1; i >= 0; i--)
            {
                // Skip the trailing digits, stopping at the last non-digit.
                if (char.IsDigit(worksheet[i])) continue;
                string tail = worksheet.Substring(i + 1).Trim();
                int parsed;
                if (int.TryParse(tail, out parsed) && parsed > 0) return parsed;
                return 1;
            }
            // No non-digit char anywhere; whole string is a number.
            int whole;
            // Reached only when every character is a digit.
            if (!int.TryParse(worksheet.Trim(), out whole) || whole <= 0) return 1;
            return whole;
        }
    }
}

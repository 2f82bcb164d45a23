using System;
using System.Collections.Generic;
using System.IO;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// Source reader for Word documents (.docx, .doc, .docm). Each
    /// "worksheet" this reader reports is one page of the document, rendered
    /// via <see cref="DocumentRasterCache.EnsurePagePng"/> and placed as an
    /// image by <see cref="ImageViewRenderer"/> rather than mapped
    /// cell-by-cell.
    ///
    /// Page counting uses <see cref="DocumentRasterCache.EnsureMeta"/>; when
    /// it fails a single page is assumed.
    ///
    /// <see cref="ReadPreview"/> returns a <see cref="PreviewData"/> with a
    /// single text cell describing the page, and
    /// <see cref="PreviewData.ThumbnailImagePath"/> set to the page's PNG path.
    /// </summary>
    public sealed class WordSourceReader : ISourceReader
    {
        /// <summary>
        /// Extensions are matched case-insensitively, so ".DOCX" is accepted.
        /// </summary>
        static readonly HashSet<string> Exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".docx", ".doc", ".docm",
        };

        public SourceType SourceType => SourceType.Word;

        public bool CanRead(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path);
            return !string.IsNullOrEmpty(ext) && Exts.Contains(ext);
        }

        public SourceMeta ReadMeta(string path)
        {
            if (!CanRead(path) || !File.Exists(path)) return null;
            // A throwaway link with a unique id, used only to count pages and dropped from the
            // cache afterwards.
            var link = new BridgeLink
            {
                Id         = "preview_" + Guid.NewGuid().ToString("N"),
                SourcePath = path,
                Source     = SourceType.Word,
            };
            int pageCount = 0;
            try
            {
                string renderError;
                if (!DocumentRasterCache.EnsureMeta(link, out pageCount, out renderError))
                    pageCount = 1;
            }
            finally
            {
                // Runs even when EnsureMeta throws, so the throwaway link never stays in the
                // render cache.
                DocumentRasterCache.ClearLinkCache(link.Id);
            }

            var meta = new SourceMeta();
            // At least one page is always listed, even when the reported count is zero.
            for (int i = 1; i <= Math.Max(1, pageCount); i++)
                meta.Worksheets.Add("Page " + i);
            // A single details entry for the whole document, carrying its page count.
            meta.WorksheetDetails["__word__"] = new WorksheetMeta
            {
                HasUsedRange    = true,
                UsedRowCount    = pageCount,
                UsedColumnCount = 1,
            };
            return meta;
        }

        public PreviewData ReadPreview(string path, string worksheet, RegionType region, string regionName, int maxRows = 50, int maxCols = 20)
        {
            if (!CanRead(path) || !File.Exists(path))
                return null;

            // Pages are 1-based; labels that can't be parsed fall back to page 1.
            int pageNumber = ParsePageNumber(worksheet);
            var link = new BridgeLink
            {
                Id           = "preview_" + Guid.NewGuid().ToString("N"),
                SourcePath   = path,
                Source       = SourceType.Word,
                SelectedPage = pageNumber,
            };

            string pagePngPath;
            string ensureErr;
            bool ok = DocumentRasterCache.EnsurePagePng(link, pageNumber, out pagePngPath, out ensureErr);

            // On failure the preview still has a single cell holding a message, but no thumbnail.
            if (!ok)
            {
                return new PreviewData
                {
                    RowCount      = 1,
                    ColumnCount   = 1,
                    FullRowCount  = 1,
                    FullColumnCount = 1,
                    Cells         = new List<List<PreviewCell>> {
                        new List<PreviewCell> { new PreviewCell { Text = "[Word preview failed — is Office installed?]" } },
                    },
                };
            }

            return new PreviewData
            {
                RowCount        = 1,
                ColumnCount     = 1,
                FullRowCount    = 1,
                FullColumnCount = 1,
                Cells           = new List<List<PreviewCell>> {
                    new List<PreviewCell> { new PreviewCell { Text = "[Word page " + pageNumber + ": " + Path.GetFileName(path) + "]" } },
                },
                ThumbnailImagePath = pagePngPath,
            };
        }

        /// <summary>
        /// Parses a 1-based page number out of <paramref name="worksheet"/> —
        /// accepts the exact "Page N" label this reader's own ReadMeta
        /// advertises, falling back to a trailing number for other naming, or
        /// 1 when nothing parseable is given.
        /// </summary>
        static int ParsePageNumber(string worksheet)
        {
            if (string.IsNullOrEmpty(worksheet)) return 1;
            // Walks back over trailing digits, and at the first non-digit parses what follows it;
            // "Page 12" yields 12 and "Page" yields 1.
            for (int i = worksheet.Length - 1; i >= 0; i--)
            {
                if (char.IsDigit(worksheet[i])) continue;
                if (int.TryParse(worksheet.Substring(i + 1).Trim(), out int trailing) && trailing > 0)
                    return trailing;
                return 1;
            }
            // Only reached when the whole string is digits, for example "3".
            int direct;
            if (int.TryParse(worksheet.Trim(), out direct) && direct > 0) return direct;
            return 1;
        }
    }
}

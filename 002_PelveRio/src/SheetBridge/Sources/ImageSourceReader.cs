using System;
using System.Collections.Generic;
using System.IO;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Sources
{
    /// <summary>
    /// Treats a raster image as a degenerate "sheet" of one cell (A1). The
    /// overlay renderer detects the .png/.jpg/.bmp/etc. extension at render
    /// time and emits a Revit Image element instead of a Text Note grid.
    /// </summary>
    public sealed class ImageSourceReader : ISourceReader
    {
        /// <summary>
        /// Extension matching is case-insensitive, so ".PNG" matches.
        /// </summary>
        private static readonly HashSet<string> Exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"
        };

        public SourceType SourceType { get { return SourceType.Image; } }

        public bool CanRead(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = System.IO.Path.GetExtension(path);
            // Only the extension is checked; the file contents are not opened.
            return !string.IsNullOrEmpty(ext) && Exts.Contains(ext);
        }

        public SourceMeta ReadMeta(string path)
        {
            if (!CanRead(path) || !File.Exists(path)) return null;
            // The sheet list holds one entry named after the file without its extension. Its
            // details describe a 1×1 used range.
            string baseName = System.IO.Path.GetFileNameWithoutExtension(path) ?? "Image";
            SourceMeta m = new SourceMeta();
            m.Worksheets.Add(baseName);
            m.WorksheetDetails[baseName] = new WorksheetMeta
            {
                HasUsedRange    = true,
                UsedRowCount    = 1,
                UsedColumnCount = 1
            };
            return m;
        }

        public PreviewData ReadPreview(string path, string worksheet,
            RegionType region, string regionName,
            int maxRows = 50, int maxCols = 20)
        {
            // The file is only checked for existence; its pixels are never read. worksheet, region
            // and the caps are ignored.
            if (!CanRead(path) || !File.Exists(path)) return null;
            // Images get a 1x1 placeholder preview naming the file.
            return new PreviewData
            {
                RowCount        = 1,
                ColumnCount     = 1,
                FullRowCount    = 1,
                FullColumnCount = 1,
                Cells = new List<List<PreviewCell>>
                {
                    new List<PreviewCell> { new PreviewCell { Text = "[Image: " + System.IO.Path.GetFileName(path) + "]" } }
                }
            };
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using Syncfusion.XlsIO;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Renders a worksheet region of an .xlsx / .xlsm file to a flat PNG via
    /// Syncfusion.XlsIO.IWorksheet.ConvertToImage(...).
    ///
    /// The region is first exported as a metafile, then re-rendered to a
    /// clean PNG at the target DPI so the captured overlay has predictable
    /// resolution. XlsIO's raster export is the fallback.
    /// </summary>
    internal static class ExcelImageRasterizer
    {
        /// <param name="sourcePath">Absolute path to the .xlsx / .xlsm workbook.</param>
        /// <param name="worksheetName">Worksheet name. When null, uses the first sheet.</param>
        /// <param name="region">Region type (used range / print area / named range).</param>
        /// <param name="regionName">Named-range identifier. Required when <paramref name="region"/> is NamedRange.</param>
        /// <param name="dpi">Target pixels-per-inch. Values ≤ 0 default to 200.</param>
        /// <param name="outputPng">Absolute path to write the literal flat-image PNG.</param>
        /// <param name="error">Reason the call failed, if any.</param>
        public static bool Render(
            string sourcePath,
            string worksheetName,
            RegionType region,
            string regionName,
            int dpi,
            string outputPng,
            out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            {
                error = "Excel file not found: " + sourcePath;
                return false;
            }
            if (string.IsNullOrEmpty(outputPng))
            {
                error = "Output PNG path not provided.";
                return false;
            }
            // A non-positive DPI would make the bitmap size zero or negative, so it is replaced
            // with 200.
            if (dpi <= 0) dpi = 200;

            // Path.GetDirectoryName returns null for a root path and CreateDirectory throws on
            // that. The catch is safe because a bad path still fails at save time.
            try { Directory.CreateDirectory(Path.GetDirectoryName(outputPng)); }
            catch { /* PNG write below throws if the path is unusable */ }

            try
            {
                // A licence registration failure is not fatal here; any resulting XlsIO error is
                // caught by the outer handler and reported.
                PelveRio.ParaFlow.LiveEdit.SyncfusionLicenseRegistrar.EnsureRegistered();
            }
            catch { /* ignore; first XlsIO call may throw if missing */ }

            try
            {
                using (ExcelEngine xlp = new ExcelEngine())
                {
                    IApplication app = xlp.Excel;
                    app.DefaultVersion = ExcelVersion.Excel2016;
                    IWorkbook wb;
                    // FileShare.ReadWrite lets the workbook open while Excel holds it. The stream
                    // can close after Open because the workbook is read into memory.
                    using (var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        wb = app.Workbooks.Open(fs);
                    if (wb == null || wb.Worksheets.Count == 0)
                    {
                        error = "Workbook has no worksheets.";
                        return false;
                    }

                    IWorksheet ws = ResolveWorksheet(wb, worksheetName);
                    if (ws == null) { error = "Worksheet not found: " + (worksheetName ?? "(default)"); return false; }

                    int firstRow, firstCol, lastRow, lastCol;
                    if (!ResolveRange(wb, ws, region, regionName, out firstRow, out firstCol, out lastRow, out lastCol, out error))
                        return false;

                    // This guards against a range whose last index comes before its first, which
                    // would give a zero or negative image.
                    if (lastRow < firstRow || lastCol < firstCol)
                    {
                        error = "Selected range is empty.";
                        return false;
                    }

                    SheetBridgeLog.Write("ExcelImageRasterizer",
                        "rendering range r" + firstRow + "..r" + lastRow
                        + " c" + firstCol + "..c" + lastCol
                        + " sheet=" + ws.Name);

                    // Export the region as a metafile into a seekable
                    // MemoryStream, then re-render it to PNG at our target DPI.
                    using (var ms = new MemoryStream())
                    {
                        try
                        {
                            ws.ConvertToImage(firstRow, firstCol, lastRow, lastCol, ImageType.Metafile, ms);
                        }
                        catch (Exception metaEx)
                        {
                            SheetBridgeLog.Write("ExcelImageRasterizer",
                                "EMF render failed: " + metaEx.Message + " — falling back to raster");
                            // Returning from inside the using blocks still disposes the stream and
                            // the engine, and the final PNG check is skipped on this path.
                            return FallbackRasterRender(ws, firstRow, firstCol, lastRow, lastCol, dpi, outputPng, out error);
                        }

                        if (ms.Length == 0)
                        {
                            // Nothing was exported — use the raster export instead.
                            return FallbackRasterRender(ws, firstRow, firstCol, lastRow, lastCol, dpi, outputPng, out error);
                        }

                        // Rewinding is required because ConvertToImage leaves the position at the
                        // end; Metafile would otherwise read nothing.
                        ms.Position = 0;
                        // Read the EMF header to work out its bounding-box
                        // dimensions IN INCHES, then size the output bitmap for
                        // target DPI from INCHES — not from raw EMF pixel counts.
                        //
                        // Guards:
                        //  - Non-positive header DPI defaults to 96; a
                        //    non-positive or NaN size falls back to fixed inches.
                        //  - Floor the target to 600 px on the longer axis so a
                        //    tiny input doesn't produce a near-empty PNG.
                        //  - Cap the output bitmap at 10,000 px on either axis
                        //    so a huge input doesn't consume gigabytes.
                        //    Scale down proportionally if hit.
                        using (var metafile = new System.Drawing.Imaging.Metafile(ms))
                        {
                            // Use the metafile header to determine native dims.
                            var hdr = metafile.GetMetafileHeader();
                            float metaDpiX = hdr.DpiX > 0 ? hdr.DpiX : 96f;
                            float metaDpiY = hdr.DpiY > 0 ? hdr.DpiY : 96f;

                            // Header bounds are in device units at the header DPI, so dividing by
                            // DPI gives inches; e.g. 1600 units at 96 dpi is about 16.67 in.
                            double widthIn  = hdr.Bounds.Width  / (double)metaDpiX;
                            double heightIn = hdr.Bounds.Height / (double)metaDpiY;
                            // The fixed inches keep the size math finite when the header reports
                            // zero or NaN bounds, so the aspect ratio below never divides by zero.
                            if (widthIn  <= 0 || double.IsNaN(widthIn))  widthIn  = 8.27;   // A4 portrait width fallback
                            if (heightIn <= 0 || double.IsNaN(heightIn)) heightIn = 0.5;    // single-row height fallback

                            // Pixels come from inches times target DPI; e.g. 4 in wide at 200 dpi
                            // gives 800 px. Ceiling keeps a fractional pixel from truncating the
                            // edge.
                            int width  = (int)Math.Ceiling(widthIn  * dpi);
                            int height = (int)Math.Ceiling(heightIn * dpi);

                            // The aspect ratio is taken from the inch sizes rather than the
                            // rounded pixel counts, so the floor and cap below keep the true
                            // proportions.
                            double ar = (double)widthIn / heightIn;
                            // The floor applies only when both sides are under 600; e.g. 2 x 0.5
                            // in at 200 dpi gives 400x100, ar 4, which becomes 600x150.
                            if (width < 600 && height < 600)
                            {
                                if (ar >= 1.0) { width = 600; height = (int)Math.Ceiling(600d / ar); }
                                else            { height = 600; width = (int)Math.Ceiling(600d * ar); }
                            }

                            // Keep the longest side within 10,000 px.
                            if (width > 10000 || height > 10000)
                            {
                                // One factor scales both sides so the aspect ratio is kept; e.g.
                                // 20000x5000 becomes 10000x2500. Max(1, ...) keeps a very thin
                                // side from reaching zero width, which Bitmap rejects.
                                double capScale = 10000d / Math.Max(width, height);
                                width  = Math.Max(1, (int)(width * capScale));
                                height = Math.Max(1, (int)(height * capScale));
                            }

                            SheetBridgeLog.Write("ExcelImageRasterizer",
                                "EMF native=" + hdr.Bounds.Width + "x" + hdr.Bounds.Height + "u @ " + metaDpiX + "x" + metaDpiY + "dpi "
                                + "→ " + widthIn.ToString("F2") + "x" + heightIn.ToString("F2") + "in → target "
                                + width + "x" + height + "px @ " + dpi + "dpi");

                            using (var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                            {
                                // Stamping the DPI on the bitmap makes the PNG carry the target
                                // resolution, so consumers read the intended physical size.
                                bitmap.SetResolution(dpi, dpi);
                                using (var rg = Graphics.FromImage(bitmap))
                                {
                                    // A metafile has a transparent background on a 32bpp ARGB
                                    // bitmap, so a white fill makes the overlay look like the
                                    // sheet.
                                    rg.Clear(Color.White);
                                    rg.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                    rg.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                    rg.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                    rg.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                    rg.TextRenderingHint  = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                                    // Drawing into the full rectangle stretches the vector
                                    // metafile to the computed size, so the output stays sharp at
                                    // any DPI.
                                    rg.DrawImage(metafile, new Rectangle(0, 0, width, height));
                                }
                                bitmap.Save(outputPng, System.Drawing.Imaging.ImageFormat.Png);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = "Excel rasterise failed: " + ex.Message;
                SheetBridgeLog.Exception("ExcelImageRasterizer.Render", ex);
                return false;
            }

            // Every path that returns true without an error still has its PNG checked here,
            // including the raster fallback. An empty file counts as failure.
            if (!File.Exists(outputPng) || new FileInfo(outputPng).Length == 0)
            {
                error = "Rasterise completed but PNG was not produced.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Names match case-insensitively. An unknown or empty name falls back to the first sheet
        /// and never returns null, so the caller's null check only fires for an empty workbook, and
        /// that case is rejected earlier.
        /// </summary>
        private static IWorksheet ResolveWorksheet(IWorkbook wb, string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                for (int i = 0; i < wb.Worksheets.Count; i++)
                {
                    var w = wb.Worksheets[i];
                    if (string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)) return w;
                }
            }
            return wb.Worksheets[0];
        }

        private static bool ResolveRange(IWorkbook wb, IWorksheet ws,
            RegionType region, string regionName,
            out int firstRow, out int firstCol, out int lastRow, out int lastCol,
            out string error)
        {
            firstRow = firstCol = lastRow = lastCol = 0;
            error = null;
            try
            {
                switch (region)
                {
                    case RegionType.PrintArea:
                    {
                        var pa = ws.PageSetup?.PrintArea;
                        // A missing or unparsable print area falls through to the used range
                        // instead of failing.
                        if (string.IsNullOrEmpty(pa)) goto default;
                        var rng = ws[pa];
                        if (rng == null) goto default;
                        firstRow = rng.Row; firstCol = rng.Column;
                        lastRow = rng.LastRow; lastCol = rng.LastColumn;
                        return true;
                    }
                    case RegionType.NamedRange:
                    {
                        if (string.IsNullOrEmpty(regionName)) { error = "Named range not specified."; return false; }
                        IName nm = null;
                        // Sheet-scoped names are searched before workbook-scoped ones, so a
                        // sheet-local definition wins when both exist.
                        foreach (IName n in ws.Names)
                            if (string.Equals(n.Name, regionName, StringComparison.OrdinalIgnoreCase)) { nm = n; break; }
                        if (nm == null)
                            foreach (IName n in wb.Names)
                                if (string.Equals(n.Name, regionName, StringComparison.OrdinalIgnoreCase)) { nm = n; break; }
                        if (nm?.RefersToRange == null) { error = "Named range '" + regionName + "' not found."; return false; }
                        var rng = nm.RefersToRange;
                        firstRow = rng.Row; firstCol = rng.Column;
                        lastRow = rng.LastRow; lastCol = rng.LastColumn;
                        return true;
                    }
                    case RegionType.UsedRange:
                    default:
                    {
                        var used = ws.UsedRange;
                        if (used == null) { error = "Worksheet has no used range."; return false; }
                        firstRow = used.Row; firstCol = used.Column;
                        lastRow = used.LastRow; lastCol = used.LastColumn;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                error = "Range resolution failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fallback when XlsIO's metafile export fails or yields nothing.
        /// Uses the raster ws.ConvertToImage(range) export and resamples it
        /// to the target DPI when that is above 96.
        /// </summary>
        private static bool FallbackRasterRender(IWorksheet sheet,
            int firstRow, int firstCol, int lastRow, int lastCol,
            int dpi, string outputPng, out string error)
        {
            error = null;
            try
            {
                using (var img = sheet.ConvertToImage(firstRow, firstCol, lastRow, lastCol))
                {
                    if (img == null) { error = "XlsIO raster fallback returned no image."; return false; }
                    // Only Bitmap images are resampled. Other image types, or a DPI of 96 or
                    // lower, are saved at XlsIO's native size.
                    if (dpi > 96 && img is Bitmap src)
                    {
                        using (var resampled = ResampleToDpi(src, dpi))
                            resampled.Save(outputPng, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    else
                    {
                        img.Save(outputPng, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "Raster fallback failed: " + ex.Message;
                return false;
            }
        }

        private static Bitmap ResampleToDpi(Bitmap src, int dpi)
        {
            // XlsIO raster output is treated as 96 dpi; e.g. 200 dpi gives a ratio of about 2.083,
            // so 480 px becomes 1000 px.
            double ratio = dpi / 96.0;
            int w = Math.Max(1, (int)Math.Ceiling(src.Width * ratio));
            int h = Math.Max(1, (int)Math.Ceiling(src.Height * ratio));
            var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            bmp.SetResolution(dpi, dpi);
            using (var rg = Graphics.FromImage(bmp))
            {
                rg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                rg.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                rg.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                rg.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                rg.DrawImage(src, new Rectangle(0, 0, w, h));
            }
            return bmp;
        }
    }
}

/*
 * Renders one page of a PDF file on disk into a GDI+ bitmap through the Windows Runtime PDF API,
 * blocking on each asynchronous call. A missing file, an empty document or any exception yields
 * false with a null bitmap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PelveRio.AcadEmbed
{
    internal static class PdfRasterizer
    {
        public static bool TryRender(string pdfPath, int pageIndex, double targetWidthPx, out Bitmap bitmap)
        {
            bitmap = null;
            try
            {
                if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath))
                {
                    return false;
                }

                var file = StorageFile.GetFileFromPathAsync(pdfPath).AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
                if (file == null)
                {
                    return false;
                }

                var doc = PdfDocument.LoadFromFileAsync(file).AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
                if (doc == null || doc.PageCount == 0)
                {
                    return false;
                }

                // Clamps the requested page into range, so -3 gives page 0 and 10 on a 4-page
                // document gives page 3.
                int pi = Math.Max(0, Math.Min(pageIndex, (int)doc.PageCount - 1));
                using (var page = doc.GetPage((uint)pi))
                {
                    // Clamps the width to 400–2600 pixels, so 150 becomes 400 and 5000 becomes
                    // 2600.
                    uint w = (uint)Math.Max(400, Math.Min(2600, targetWidthPx));
                    var options = new PdfPageRenderOptions { DestinationWidth = w };
                    using (var ras = new InMemoryRandomAccessStream())
                    {
                        page.RenderToStreamAsync(ras, options).AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
                        // Rewinds after rendering so the decoder reads from the start.
                        ras.Seek(0);
                        using (var s = ras.AsStreamForRead())
                        using (var tmp = new Bitmap(s))
                        {
                            // Copies the image, since a Bitmap loaded from a stream needs that
                            // stream open, and this stream is disposed next.
                            bitmap = new Bitmap(tmp);
                        }
                    }
                }

                return bitmap != null;
            }
            catch
            {
                try { bitmap?.Dispose(); } catch { }
                bitmap = null;
                return false;
            }
        }
    }
}

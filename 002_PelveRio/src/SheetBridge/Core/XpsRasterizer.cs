/*
 * Turns document pages into PNG images by two separate routes that share no state. XpsRasterizer
 * opens an XPS package with WPF, takes the requested page from its paginator and draws that page's
 * visual into a bitmap sized for the DPI. WindowsPdfRasterizer writes its embedded PowerShell
 * script to a temp file and runs powershell.exe with the arguments built in BuildArgs. It then
 * reads the page count from a "PAGES=" output line, or checks that a non-empty PNG was written.
 * Each public method reports failure through its return value and its error text instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Rasterizes one page of an XPS file to PNG via the XPS DocumentPaginator and a
    /// WPF RenderTargetBitmap at the requested DPI.
    /// </summary>
    internal static class XpsRasterizer
    {
        /// <summary>Returns the page count of an XPS file, or 0 on failure.</summary>
        public static int GetPageCount(string xpsPath)
        {
            // A missing path gives the same 0 as a document with no pages, so callers cannot tell
            // the two cases apart.
            if (string.IsNullOrEmpty(xpsPath) || !File.Exists(xpsPath)) return 0;
            try
            {
                using (var doc = new XpsDocument(xpsPath, FileAccess.Read))
                {
                    // Each null-conditional step falls through to 0 when the package holds no
                    // fixed document sequence or no paginator.
                    return doc.GetFixedDocumentSequence()?.DocumentPaginator?.PageCount ?? 0;
                }
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("XpsRasterizer.PageCount", ex);
                return 0;
            }
        }

        /// <summary>
        /// Renders <paramref name="pageIndex"/> (0-based) from the XPS at
        /// <paramref name="xpsPath"/> to a PNG file at <paramref name="outputPng"/>.
        /// Returns false when the file, the page or the output path is missing, or on failure.
        /// </summary>
        public static bool RenderPageToPng(string xpsPath, int pageIndex, string outputPng, int dpi = 200)
        {
            if (string.IsNullOrEmpty(xpsPath) || !File.Exists(xpsPath))
            {
                SheetBridgeLog.Write("XpsRasterizer", "source xps not found: " + xpsPath);
                return false;
            }
            if (string.IsNullOrEmpty(outputPng)) return false;

            try
            {
                using (var doc = new XpsDocument(xpsPath, FileAccess.Read))
                {
                    var paginator = doc.GetFixedDocumentSequence()?.DocumentPaginator;
                    if (paginator == null) return false;
                    // An out-of-range index is refused here. The PDF script instead clamps the
                    // index to the nearest valid page.
                    if (pageIndex < 0 || pageIndex >= paginator.PageCount) return false;

                    var page = paginator.GetPage(pageIndex);
                    if (page == null) return false;

                    try
                    {
                        var size = page.Size;
                        // WPF lays pages out in 96-per-inch device-independent units. For example,
                        // a 600 by 800 unit page at 150 dpi scales by 1.5625 and comes out 938 by
                        // 1250 pixels, because 937.5 rounds up.
                        double scale = dpi / 96.0;
                        // Math.Max keeps both sides at least 1 pixel, since a zero-sized page
                        // would otherwise ask RenderTargetBitmap for an empty bitmap.
                        int width = Math.Max(1, (int)Math.Ceiling(size.Width * scale));
                        int height = Math.Max(1, (int)Math.Ceiling(size.Height * scale));

                        // The bitmap DPI is set to the requested value, so the page visual keeps
                        // its physical size and fills the enlarged pixel grid.
                        var rtb = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
                        rtb.Render(page.Visual);

                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(rtb));
                        // FileMode.Create overwrites any existing PNG at the output path.
                        // FileShare.None keeps other readers out until the encoder has finished
                        // writing.
                        using (var fs = new FileStream(outputPng, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            encoder.Save(fs);
                        }
                        return true;
                    }
                    finally
                    {
                        // The page is disposed on both the success path and the exception path,
                        // before the XPS package itself is closed by the using block.
                        try { page.Dispose(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("XpsRasterizer.RenderPage", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Invokes Windows.Data.Pdf via a generated PowerShell script to rasterize a PDF
    /// page to PNG. Why a .ps1 file rather than inline -Command:
    ///   - Avoids quoting/escaping landmines.
    ///   - Easier to debug (let user run the same script directly).
    /// </summary>
    internal static class WindowsPdfRasterizer
    {
        /// <summary>
        /// PowerShell script that:
        ///   1. Loads the PDF via Windows.Data.Pdf.
        ///   2. Renders a single page at the requested DPI.
        ///   3. Writes the PNG bytes back out.
        /// With -countOnly it only reports the page count.
        /// </summary>
        private const string PowerShellScript = @"
param([string]$pdfPath, [int]$pageIndex, [string]$outputPng, [int]$dpi = 200, [switch]$countOnly)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Runtime.WindowsRuntime

$asTaskOp = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]
function AwaitOp($asyncOp, $type) {
    $m = $asTaskOp.MakeGenericMethod($type)
    $t = $m.Invoke($null, @($asyncOp))
    $t.Wait(-1) | Out-Null
    $t.Result
}
$asTaskAct = ([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncAction' })[0]
function AwaitAct($asyncAction) {
    $t = $asTaskAct.Invoke($null, @($asyncAction))
    $t.Wait(-1) | Out-Null
}

[Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf, ContentType=WindowsRuntime] | Out-Null
[Windows.Storage.Streams.InMemoryRandomAccessStream, Windows.Storage.Streams, ContentType=WindowsRuntime] | Out-Null

$fs = [IO.File]::OpenRead($pdfPath)
$ras = [System.IO.WindowsRuntimeStreamExtensions]::AsRandomAccessStream($fs)
$pdfDoc = AwaitOp ([Windows.Data.Pdf.PdfDocument]::LoadFromStreamAsync($ras)) ([Windows.Data.Pdf.PdfDocument])

Write-Output ('PAGES=' + $pdfDoc.PageCount)

if ($countOnly) { exit 0 }

if ($pageIndex -lt 0) { $pageIndex = 0 }
if ($pageIndex -ge $pdfDoc.PageCount) { $pageIndex = $pdfDoc.PageCount - 1 }
$page = $pdfDoc.GetPage([uint32]$pageIndex)

$scale = $dpi / 96.0
$targetW = [uint32][Math]::Ceiling($page.Size.Width * $scale)
$opts = New-Object Windows.Data.Pdf.PdfPageRenderOptions
$opts.DestinationWidth = $targetW

$stream = New-Object Windows.Storage.Streams.InMemoryRandomAccessStream
AwaitAct ($page.RenderToStreamAsync($stream, $opts))

$inputStream = $stream.GetInputStreamAt(0)
$netStream = [System.IO.WindowsRuntimeStreamExtensions]::AsStreamForRead($inputStream)
$ms = New-Object System.IO.MemoryStream
$netStream.CopyTo($ms)
[IO.File]::WriteAllBytes($outputPng, $ms.ToArray())
$fs.Dispose()
Write-Output ('BYTES=' + $ms.Length)
";

        public static bool IsAvailable
        {
            get
            {
                // The check only looks at the reported OS major version; it does not probe for
                // powershell.exe or the WinRT types.
                try
                {
                    // WinRT PDF lives on Win10+ (NT 10.0).
                    return Environment.OSVersion.Platform == PlatformID.Win32NT
                        && Environment.OSVersion.Version.Major >= 10;
                }
                catch { return false; }
            }
        }

        /// <summary>Returns 0 on parse failure or if PowerShell isn't available.</summary>
        public static int GetPageCount(string pdfPath, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath))
            {
                error = "PDF file not found: " + pdfPath;
                return 0;
            }

            // In count-only mode the script stops right after printing the PAGES line, so the page
            // index, output path and DPI passed here are never used.
            if (!RunScript(pdfPath, 0, string.Empty, 200, true, out var stdout, out var stderr, out error))
                return 0;

            int pages = ParsePagesLine(stdout);
            // A script that succeeds without printing a parsable PAGES line is treated the same as
            // one reporting zero pages.
            if (pages <= 0)
            {
                error = "Could not parse PDF page count. stdout: " + Truncate(stdout, 200) + " stderr: " + Truncate(stderr, 200);
                return 0;
            }
            return pages;
        }

        /// <summary>
        /// Renders 0-based <paramref name="pageIndex0"/> at <paramref name="dpi"/>.
        /// Returns true on success; <paramref name="error"/> on failure.
        /// </summary>
        public static bool RenderPageToPng(string pdfPath, int pageIndex0, string outputPng, int dpi, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath))
            {
                error = "PDF file not found.";
                return false;
            }
            if (string.IsNullOrEmpty(outputPng))
            {
                error = "Output path not provided.";
                return false;
            }

            // A zero or negative DPI would make the script compute a zero or negative destination
            // width, so it falls back to 200.
            if (dpi <= 0) dpi = 200;

            try
            {
                // When the path has no directory part, CreateDirectory throws. That is swallowed
                // here, and the failure instead shows up when the script tries to write the file.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPng));
            }
            catch { /* RunScript will surface the real error */ }

            if (!RunScript(pdfPath, pageIndex0, outputPng, dpi, false, out var stdout, out var stderr, out error))
                return false;

            // A zero exit code alone is not trusted. The PNG must exist and hold at least one byte
            // before the call counts as a success.
            if (!File.Exists(outputPng) || new FileInfo(outputPng).Length == 0)
            {
                error = "PowerShell ran but produced no PNG. stdout: " + Truncate(stdout, 200) + " stderr: " + Truncate(stderr, 200);
                return false;
            }

            return true;
        }

        private static bool RunScript(string pdfPath, int pageIndex0, string outputPng, int dpi, bool countOnly,
                                      out string stdout, out string stderr, out string error)
        {
            stdout = string.Empty;
            stderr = string.Empty;
            error = null;

            string scriptPath = null;
            try
            {
                // The temp script path is recorded before anything else can fail, so the finally
                // block can remove the file on every exit path.
                scriptPath = WriteScriptToTemp();

                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                var argList = new List<string>();
                BuildArgs(argList, scriptPath, pdfPath, pageIndex0, outputPng, dpi, countOnly);
                // Each argument is wrapped in double quotes so that paths containing spaces reach
                // PowerShell as single parameters.
                psi.Arguments = string.Join(" ", argList.Select(a => "\"" + a + "\""));

                using (var proc = Process.Start(psi))
                {
                    if (proc == null)
                    {
                        error = "Failed to start powershell.exe";
                        return false;
                    }

                    var sbOut = new StringBuilder();
                    var sbErr = new StringBuilder();
                    // Output is collected asynchronously on both streams. Reading only one of them
                    // synchronously could stall the child once the other stream's pipe buffer
                    // fills.
                    proc.OutputDataReceived += (s, e) => { if (e.Data != null) sbOut.AppendLine(e.Data); };
                    proc.ErrorDataReceived  += (s, e) => { if (e.Data != null) sbErr.AppendLine(e.Data); };
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    // The process is killed if it has not exited after 60 seconds, so a stuck
                    // WinRT call cannot block the caller indefinitely.
                    if (!proc.WaitForExit(60000))
                    {
                        try { proc.Kill(); } catch { }
                        error = "PowerShell timed out after 60s.";
                        return false;
                    }
                    // The parameterless WaitForExit also waits until the redirected output events
                    // have drained, so the buffers are complete before they are read below.
                    proc.WaitForExit();

                    stdout = sbOut.ToString();
                    stderr = sbErr.ToString();

                    // The script sets ErrorActionPreference to Stop, so an error inside it aborts
                    // the script and produces a nonzero exit code. That code is reported here
                    // together with the start of stderr.
                    if (proc.ExitCode != 0)
                    {
                        error = "PowerShell exit " + proc.ExitCode + " — " + Truncate(stderr, 300);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                SheetBridgeLog.Exception("WindowsPdfRasterizer.RunScript", ex);
                return false;
            }
            finally
            {
                // Deletion errors are ignored, so a locked temp script never turns a successful
                // render into a failure.
                if (!string.IsNullOrEmpty(scriptPath))
                {
                    try { File.Delete(scriptPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes PowerShellScript into a per-invocation temp file. Returns the temp path;
        /// caller deletes it.
        /// </summary>
        private static string WriteScriptToTemp()
        {
            // A fresh GUID in each file name keeps concurrent calls from overwriting each other's
            // script file.
            string path = Path.Combine(Path.GetTempPath(),
                "velmetix_pdf_render_" + Guid.NewGuid().ToString("N") + ".ps1");
            // The script is written as UTF-8 without a byte order mark.
            File.WriteAllText(path, PowerShellScript, new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// The switch names match the param block of the embedded script. -ExecutionPolicy Bypass
        /// lets the unsigned temp script run, and -NoProfile skips the user's profile scripts.
        /// </summary>
        private static void BuildArgs(IList<string> args, string scriptPath, string pdfPath, int pageIndex0, string outputPng, int dpi, bool countOnly)
        {
            args.Add("-NoProfile");
            args.Add("-ExecutionPolicy");
            args.Add("Bypass");
            args.Add("-File");
            args.Add(scriptPath);
            args.Add("-pdfPath");
            args.Add(pdfPath);
            args.Add("-pageIndex");
            args.Add(pageIndex0.ToString());
            args.Add("-outputPng");
            // A null output path becomes an empty argument, so the parameter position still lines
            // up with the script's param block.
            args.Add(outputPng ?? string.Empty);
            args.Add("-dpi");
            args.Add(dpi.ToString());
            // The -countOnly switch is appended only when needed, because the script checks for
            // its presence rather than a value.
            if (countOnly) args.Add("-countOnly");
        }

        private static int ParsePagesLine(string stdout)
        {
            if (string.IsNullOrEmpty(stdout)) return 0;
            // Lines are split on either CR or LF with empties dropped, so CRLF output yields no
            // blank entries. The first PAGES line that parses wins; for example, "PAGES=12" yields
            // 12.
            foreach (var raw in stdout.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                if (line.StartsWith("PAGES=", StringComparison.Ordinal))
                {
                    // Index 6 skips exactly the six characters of the "PAGES=" prefix.
                    if (int.TryParse(line.Substring(6), out int n)) return n;
                }
            }
            return 0;
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            // Longer text is cut to max characters plus an ellipsis; for example, a 250-character
            // stderr with max 200 keeps the first 200. Null input becomes an empty string.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
    }
}

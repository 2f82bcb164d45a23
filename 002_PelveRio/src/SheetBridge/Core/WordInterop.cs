using System;
using System.Runtime.InteropServices;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Minimal late-bound Microsoft Word automation: just enough to convert a document
    /// on disk to an XPS file. Nothing here needs registered COM Interop type libraries,
    /// so it's all done via <see cref="Type"/> +
    /// <see cref="Activator.CreateInstance(Type)"/> + <see cref="System.Reflection"/>
    /// InvokeMember.
    ///
    /// CAVEAT: this drives the real installed Word application with Visible = False.
    /// A password-protected document, a document that requires macro consent, or a
    /// corrupt file can still pop a Word dialog or throw mid-open.
    /// </summary>
    internal static class WordInterop
    {
        /// <summary>ExportAsFixedFormat format constant for XPS.</summary>
        private const int wdExportFormatXPS = 18;

        /// <summary>Export range — the entire document.</summary>
        private const int wdExportAllDocument = 0;

        /// <summary>Export optimized for print.</summary>
        private const int wdExportOptimizeForPrint = 0;

        /// <summary>
        /// Used to close the temporary document and quit Word without saving.
        /// </summary>
        private const int wdDoNotSaveChanges = 0;

        /// <summary>True if a Word.Application ProgID resolves on this machine.</summary>
        public static bool IsAvailable()
        {
            try
            {
                var t = Type.GetTypeFromProgID("Word.Application");
                return t != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Opens <paramref name="sourcePath"/> in the HIDDEN Word app and exports it to
        /// XPS at <paramref name="xpsOutPath"/>. Returns false (sets <paramref name="error"/>)
        /// on any failure.
        /// </summary>
        public static bool ConvertToXps(string sourcePath, string xpsOutPath, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(sourcePath) || !System.IO.File.Exists(sourcePath))
            {
                error = "Source file not found: " + sourcePath;
                return false;
            }
            if (string.IsNullOrEmpty(xpsOutPath))
            {
                error = "Output path not provided.";
                return false;
            }

            object word = null;
            object docs = null;
            object doc = null;

            try
            {
                var wordType = Type.GetTypeFromProgID("Word.Application");
                if (wordType == null)
                {
                    error = "Microsoft Word is not installed (Word.Application ProgID missing).";
                    return false;
                }

                // Each call starts its own Word instance and quits it in the finally block, so
                // nothing is shared between conversions.
                word = Activator.CreateInstance(wordType);

                // Headless: never show Word's UI. ScreenUpdating=False stops layout
                // recalc on every element shift — meaningful win for multi-page docs.
                Set(word, "Visible", false);
                // DisplayAlerts and ScreenUpdating are set before any document is opened, so they
                // already apply during Open.
                Set(word, "DisplayAlerts", 0);          // wdAlertsNone — suppress modal dialogs
                Set(word, "ScreenUpdating", false);

                // Set separately so an environment that rejects this property does not stop the
                // conversion.
                try { Set(word, "AutomationSecurity", 3); } catch { /* ignore when unsupported */ }

                docs = Get(word, "Documents");

                // Thirteen positional arguments match Word's Open parameters in order;
                // Type.Missing keeps Word's default for each skipped one.
                doc = Invoke(docs, "Open",
                    sourcePath,           // FileName
                    Type.Missing,
                    true,                 // ReadOnly — no edits, no save
                    false,                // AddToRecentFiles
                    "\x01VELMETIX_NO_PASSWORD\x01",   // PasswordDocument — dummy sentinel
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    false);

                // A null return is handled separately from an exception thrown by Open.
                if (doc == null)
                {
                    error = "Word could not open: " + sourcePath;
                    return false;
                }

                // Positional order matters: OutputFileName, ExportFormat, OpenAfterExport,
                // OptimizeFor, ExportRange, then the optional ones.
                Invoke(doc, "ExportAsFixedFormat",
                    xpsOutPath,           // OutputFileName
                    wdExportFormatXPS,    // ExportFormat = 18 (XPS)
                    false,                // OpenAfterExport — don't auto-launch the XPS viewer
                    wdExportOptimizeForPrint, // OptimizeFor
                    wdExportAllDocument,  // ExportRange — entire document (not a page range)
                    Type.Missing,         // From
                    Type.Missing,         // To
                    Type.Missing,         // Item
                    true,                 // IncludeDocProps
                    true,                 // KeepIRM
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    false);

                // The export call returning is not taken as success; the file must actually exist.
                if (!System.IO.File.Exists(xpsOutPath))
                {
                    error = "Word ran but no XPS was produced at: " + xpsOutPath;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                SheetBridgeLog.Exception("WordInterop.ConvertToXps", ex);
                return false;
            }
            finally
            {
                // Close the document WITHOUT saving before Word.Quit().
                if (doc != null)
                {
                    // Closing the document comes before Quit so that Quit never hits an open
                    // document that holds unsaved changes.
                    try { Invoke(doc, "Close", wdDoNotSaveChanges); } catch { /* already closed / Word wedged */ }
                    SafeRelease(ref doc);
                }

                // ReleaseComObject reference so the Word.exe process can exit cleanly.
                SafeRelease(ref docs);
                // Quit is attempted even when conversion failed, so a failed run does not leave a
                // hidden Word process behind.
                if (word != null)
                {
                    try { Invoke(word, "Quit", wdDoNotSaveChanges); } catch { /* Word may have died already */ }
                    SafeRelease(ref word);
                }

                // Purge any RCW finalizer queue.
                try
                {
                    // Collect and wait run after the releases so remaining wrappers are finalized
                    // before this method returns.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch { /* ignore */ }
            }
        }

        private static object Get(object obj, string name)
            => obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty,
                                          null, obj, null);

        private static void Set(object obj, string name, object value)
            => obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty,
                                          null, obj, new object[] { value });

        private static object Invoke(object obj, string name, params object[] args)
            => obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod,
                                          null, obj, args);

        /// <summary>
        /// Releases a COM reference if its backing object still exists. Nulls the passed
        /// reference so the caller's `finally{}` can check it.
        /// </summary>
        private static void SafeRelease(ref object com)
        {
            if (com == null) return;
            try
            {
                // Non-COM objects are skipped because ReleaseComObject only accepts COM wrappers.
                if (Marshal.IsComObject(com))
                    Marshal.ReleaseComObject(com);
            }
            catch { /* RCW double-release on GC-collection timing */ }
            // The reference is nulled even when release throws, so no later step uses it again.
            com = null;
        }
    }
}

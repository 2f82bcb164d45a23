/*
 * Launches the Column Swap tool from a ribbon command and wraps the launch in crash diagnostics.
 * Execute checks activation, subscribes an AppDomain-wide first-chance listener, then calls
 * Inner.Run. Any exception escaping Run is reported through ReportCrash, with the earliest
 * first-chance exception treated as the root cause. Log appends timestamped lines to the first log
 * path that accepts a write. ReportCrash and DumpException build a text report that goes to both
 * the log and a Revit task dialog. Inner.Run reuses a modeless window tracked in a static field,
 * which is cleared when that window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Coordination.ColumnSwap
{
    /// <summary>
    /// Revit external command that opens the modeless Column Swap window.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class Cmd_ColumnSwap : IExternalCommand
    {
        // Set while the first-chance handler runs on this thread, so exceptions raised by its own
        // logging do not re-enter it.
        [ThreadStatic] static bool _inFirstChance;

        /// <summary>
        /// On .NET Framework this attribute lets the catch below also receive corrupted-state
        /// exceptions such as access violations; newer .NET runtimes ignore it.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A null commandData passes a null application to the gate. When the gate returns
            // false the command ends as Cancelled before anything is logged or any window type is
            // touched.
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(commandData?.Application))
            {
                return Result.Cancelled;
            }
            // Diagnostic scope — see what reaches us before a crash. Writes
            // to %TEMP%, or to %LOCALAPPDATA%\PelveRio\Logs\ when %TEMP% is
            // not writable.
            Log("--- Execute reached (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ") ---");
            // The version is read in its own try so that a failing API call costs only this log
            // line and does not abort the command.
            try { Log("Revit version: " + commandData?.Application?.Application?.VersionNumber); }
            catch (Exception vex) { Log("Could not read VersionNumber: " + vex.Message); }

            // Captured by the handler lambda and read in the catch block, so it is shared state
            // between the listener and Execute.
            Exception firstChance = null;
            EventHandler<FirstChanceExceptionEventArgs> handler = (s, e) =>
            {
                // The handler itself calls Log, and Log swallows its own exceptions; those still
                // raise first-chance events, so without this flag each one would re-enter the
                // handler.
                if (_inFirstChance) return;
                _inFirstChance = true;
                try
                {
                    // Only the earliest exception is kept as the candidate root cause; every later
                    // one is just logged.
                    if (firstChance == null) firstChance = e.Exception;
                    Log("FirstChance: " + e.Exception.GetType().FullName + " | " + e.Exception.Message);
                }
                finally { _inFirstChance = false; }
            };
            // The event is AppDomain-wide, so while subscribed it records exceptions from any
            // thread, including ones that other code catches and handles itself.
            AppDomain.CurrentDomain.FirstChanceException += handler;
            try
            {
                Log("Calling Inner.Run (deferred type load)...");
                // Any exception from Run, including a failure to load the window or handler types,
                // lands in the catch below rather than escaping to Revit.
                Result r = Inner.Run(commandData);
                Log("Inner.Run returned: " + r);
                return r;
            }
            catch (Exception ex)
            {
                Log("CAUGHT: " + ex.GetType().FullName + " | " + ex.Message);
                // If Run threw a wrapper around an earlier exception, firstChance holds the
                // earlier one and the report leads with it. Without any first-chance record, the
                // caught exception is used.
                var rootCause = firstChance ?? ex;
                ReportCrash(commandData, rootCause, ex);
                // Revit shows this message to the user when the command returns Failed.
                message = rootCause.Message;
                return Result.Failed;
            }
            finally
            {
                // Unsubscribing in finally keeps the listener and its closure from outliving this
                // call and logging every later exception in the process.
                AppDomain.CurrentDomain.FirstChanceException -= handler;
                Log("--- Execute finished ---");
            }
        }

        /// <summary>
        /// Order matters: Log tries the temp-folder file first and uses the local application data
        /// file only when that write throws.
        /// </summary>
        static readonly string[] LogPaths = new[]
        {
            Path.Combine(Path.GetTempPath(), "PelveRio_ColumnSwap.log"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelveRio", "Logs", "columnswap.log")
        };

        /// <summary>
        /// Each line gets a millisecond timestamp and a newline; all I/O errors are swallowed, so
        /// logging can never throw into the caller. If both paths fail, the line is dropped.
        /// </summary>
        static void Log(string line)
        {
            string s = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + Environment.NewLine;
            foreach (string path in LogPaths)
            {
                try
                {
                    string dir = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                        System.IO.Directory.CreateDirectory(dir);
                    File.AppendAllText(path, s);
                    // Stops after the first successful write, so each line lands in one file only.
                    return;
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a plain-text report with environment details and the exception chain or chains,
        /// writes it line by line to the log, then shows it in a task dialog. Missing version data
        /// is shown as "?".
        /// </summary>
        static void ReportCrash(ExternalCommandData ctx, Exception rootException, Exception caughtException)
        {
            string revitVer = "?";
            string buildTag = "?";
            try
            {
                revitVer = ctx?.Application?.Application?.VersionNumber ?? "?";
                buildTag = ctx?.Application?.Application?.VersionBuild ?? "?";
            }
            catch { }

            var sb = new StringBuilder();
            sb.AppendLine("VELMETIX Tools — Column Swap crash report");
            sb.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Revit: " + revitVer + "  (build " + buildTag + ")");
            sb.AppendLine("Runtime: " + Environment.Version?.ToString() + "  (OS " + Environment.OSVersion?.ToString() + ")");
            sb.AppendLine();
            sb.AppendLine("── First-chance exception ──");
            // The root exception is always dumped; the caught exception is added only when it is a
            // different object.
            DumpException(sb, rootException);
            if (caughtException != null && caughtException != rootException)
            {
                sb.AppendLine();
                sb.AppendLine("── Caught (re-thrown) exception ──");
                DumpException(sb, caughtException);
            }

            // Log writes each line to the first writable log path, so the
            // report survives when one of the locations is not writable.
            Log("=== ReportCrash ===");
            // Splitting on '\n' and trimming '\r' handles CRLF text, so each report line is logged
            // with its own timestamp.
            foreach (var line in sb.ToString().Split('\n')) Log("  " + line.TrimEnd('\r'));

            try
            {
                // The full report goes into the expandable section, while the main content shows
                // only the first log path and the root exception.
                var td = new TaskDialog("VELMETIX Tools — Column Swap error");
                td.MainInstruction = "Column Swap couldn't start in this Revit version.";
                td.MainContent =
                    "Diagnostic written to:\n" + LogPaths[0] + "\n\n" +
                    "Exception: " + rootException.GetType().FullName + "\n" + rootException.Message;
                td.ExpandedContent = sb.ToString();
                td.CommonButtons = TaskDialogCommonButtons.Close;
                td.DefaultButton = TaskDialogResult.Close;
                td.Show();
            }
            catch { /* if even the task dialog fails, the log still has it */ }
        }

        /// <summary>
        /// Recursively appends type, message and stack, indenting two spaces per depth level; for
        /// example, an inner exception two levels down is prefixed with four spaces. A null
        /// exception adds nothing.
        /// </summary>
        static void DumpException(StringBuilder sb, Exception ex, int depth = 0)
        {
            if (ex == null) return;
            string pad = new string(' ', depth * 2);
            sb.AppendLine(pad + "Type:    " + ex.GetType().FullName);
            sb.AppendLine(pad + "Message: " + ex.Message);
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                sb.AppendLine(pad + "Stack:");
                foreach (var line in ex.StackTrace.Split('\n'))
                    sb.AppendLine(pad + "  " + line.TrimEnd('\r'));
            }
            // An AggregateException lists every entry of InnerExceptions with its index. Its
            // InnerException property exposes only the first, so the else branch would lose the
            // rest.
            if (ex is AggregateException agg && agg.InnerExceptions != null)
            {
                int i = 0;
                foreach (var inner in agg.InnerExceptions)
                {
                    sb.AppendLine(pad + "── Inner [" + i + "] ──");
                    DumpException(sb, inner, depth + 1);
                    i++;
                }
            }
            else if (ex.InnerException != null)
            {
                sb.AppendLine(pad + "── Inner ──");
                DumpException(sb, ex.InnerException, depth + 1);
            }
        }

        /// <summary>
        /// Stack-local holder for the deferred Column Swap. Holding the type reference
        /// inside this nested class means the CLR doesn't verify <c>Cmd_ColumnSwap</c>'s
        /// metadata down to <see cref="ColumnSwapWindow"/> and <see cref="ColumnSwapHandler"/>
        /// until <see cref="Run"/> first executes — by which point the outer try/catch in
        /// <c>Execute</c> is already live.
        /// </summary>
        static class Inner
        {
            // Single-window guard: re-pressing the button focuses the open
            // palette instead of opening a second one. Cleared on Closed.
            static ColumnSwapWindow _openWindow;

            /// <summary>
            /// MethodImpl(NoInlining) keeps the JIT from inlining Run back
            /// into its caller, which would pull ColumnSwapWindow / ColumnSwapHandler
            /// into the verified code path before the try/catch in
            /// Cmd_ColumnSwap.Execute is live.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Result Run(ExternalCommandData commandData)
            {
                // Validates that a project document is active, then either re-focuses the tracked
                // window or builds a new one with its handler and ExternalEvent, shows it
                // modelessly and returns Succeeded.
                Log("Inner.Run entered");
                UIApplication uiapp = commandData.Application;
                Document doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    Log("No active document — cancelling");
                    PelveRio.Common.UI.VelmetixConfirmDialog.ShowInfo("VELMETIX Tools — Column Swap", "No project document is open", "Open a project document and try again.", PelveRio.Common.UI.VelmetixConfirmIntent.Warning, PelveRio.Common.UI.RevitWindowOwner.Handle);
                    return Result.Cancelled;
                }

                if (doc.IsFamilyDocument)
                {
                    Log("Active document is a family — cancelling");
                    PelveRio.Common.UI.VelmetixConfirmDialog.ShowInfo("VELMETIX Tools — Column Swap", "Not available in family documents", "This tool works only in project documents.", PelveRio.Common.UI.VelmetixConfirmIntent.Warning, PelveRio.Common.UI.RevitWindowOwner.Handle);
                    return Result.Cancelled;
                }

                // A tracked window means an earlier run's window has not raised Closed yet.
                if (_openWindow != null)
                {
                    try
                    {
                        Log("Re-focusing existing window");
                        _openWindow.Activate();
                        _openWindow.Focus();
                        return Result.Succeeded;
                    }
                    catch (Exception fex)
                    {
                        Log("Re-focus failed: " + fex.Message);
                        // When re-focusing throws, the stale reference is dropped and execution
                        // falls through to open a fresh window.
                        _openWindow = null;
                    }
                }

                Log("Collecting arch column families...");
                // The families are collected once here and handed to the window.
                var families = ColumnSwapRunner.GetArchColumnFamilies(doc);
                Log("Family count: " + families.Count);

                Log("Creating handler + ExternalEvent...");
                var handler = new ColumnSwapHandler();
                // ExternalEvent.Create must be called from a valid API context, which is why it
                // happens inside the command rather than later from the window.
                ExternalEvent extEvent = ExternalEvent.Create(handler);

                Log("Constructing ColumnSwapWindow...");
                var win = new ColumnSwapWindow(uiapp, handler, extEvent, families);
                // Native Revit owner hookup: UIApplication.MainWindowHandle,
                // falling back to the process main window handle.
                try
                {
                    var hook = new System.Windows.Interop.WindowInteropHelper(win);
                    nint ownerHwnd = System.IntPtr.Zero;
                    try { ownerHwnd = uiapp.MainWindowHandle; } catch { }
                    // A zero handle from Revit, or an exception reading it, falls back to the
                    // process main window.
                    if (ownerHwnd == System.IntPtr.Zero) ownerHwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    hook.Owner = ownerHwnd;
                }
                catch (Exception ex) { Log("Owner hook failed (non-fatal): " + ex.Message); }
                _openWindow = win;
                // Closing releases the single-window guard and disposes the ExternalEvent created
                // for this window.
                win.Closed += (s, e) =>
                {
                    // The identity check keeps an older window's Closed event from clearing the
                    // field after it already points at a newer window.
                    if (_openWindow == win) _openWindow = null;
                    try { extEvent?.Dispose(); } catch { }
                };
                Log("Showing window...");
                PelveRio.Common.UI.RevitWindowDocGuard.Attach(win, commandData.Application);
                // Show is non-blocking, so the command returns while the window stays open;
                // further work happens through the ExternalEvent.
                win.Show();
                Log("Window shown");
                return Result.Succeeded;
            }
        }
    }
}

using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using PelveRio.Core.Infrastructure;
using PelveRio.TabTinter.Core;

namespace PelveRio.TabTinter
{
    /// <summary>
    /// VELMETIX Tools — Tab Tinter.
    ///
    /// EXE-CRASH HARDENED: the real body runs behind
    /// <see cref="System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptionsAttribute"/>
    /// so a CSE from an off-thread Revit touch (or any native AV) returns a
    /// clean Result.Failed instead of killing the host process.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Cmd_TabTinter : IExternalCommand
    {
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // License gate — runs inline before anything else.
            if (!LicenseGate.EnsureActivated(commandData?.Application)) return Result.Cancelled;

            TabTinterLog.Info("Execute reached.");
            try
            {
                return Inner.Run(commandData);
            }
            catch (Exception ex)
            {
                TabTinterLog.Error("Cmd_TabTinter.Execute failed", ex);
                message = ex.Message;
                // The dialog itself can fail; that must not replace the Failed result already
                // being returned.
                try
                {
                    new TaskDialog("VELMETIX Tools — Tab Tinter")
                    {
                        MainInstruction = "Tab Tinter could not start.",
                        MainContent = ex.GetType().FullName + "\n" + ex.Message,
                        CommonButtons = TaskDialogCommonButtons.Close,
                    }.Show();
                }
                catch { }
                return Result.Failed;
            }
        }

        private static class Inner
        {
            private static TabTinter.UI.TabTinterWindow _openWindow;

            /// <summary>
            /// NoInlining keeps this body a separate frame, so anything it throws surfaces in
            /// Execute's catch.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static Result Run(ExternalCommandData commandData)
            {
                var uiapp = commandData?.Application;
                // Without a UIApplication there is nothing to bind or own the window, so cancel
                // rather than fail.
                if (uiapp == null) return Result.Cancelled;

                // Bind the service singleton on the Revit thread BEFORE
                // any window construction.
                TabTinter.Core.TabTinterService.Instance.Bind(uiapp);

                // If already open, focus it instead of stacking.
                if (_openWindow != null)
                {
                    // If the cached window can no longer be activated, for example because it was
                    // already closed, drop it and fall through to build a fresh one.
                    try { _openWindow.Activate(); _openWindow.Focus(); return Result.Succeeded; }
                    catch { _openWindow = null; }
                }

                var win = new UI.TabTinterWindow();

                // Parent the window to Revit (natural z-order: stays above
                // Revit, below other apps).
                try
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(win);
                    IntPtr owner = IntPtr.Zero;
                    // MainWindowHandle may throw or return zero; either way, fall back to the
                    // current process's main window handle.
                    try { owner = uiapp.MainWindowHandle; } catch { }
                    if (owner == IntPtr.Zero)
                        owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    helper.Owner = owner;
                }
                catch (Exception ownerEx)
                {
                    TabTinterLog.Warn("Owner hook failed (non-fatal): " + ownerEx.Message);
                }

                // Store the window before Show so a second invocation during start-up focuses it
                // rather than opening a duplicate.
                _openWindow = win;
                // Clear the field only if it still points at this window, so a late Closed event
                // from an older window cannot wipe the reference to a newer one.
                win.Closed += (s, e) => { if (_openWindow == win) _openWindow = null; };
                win.Show();

                return Result.Succeeded;
            }
        }
    }
}

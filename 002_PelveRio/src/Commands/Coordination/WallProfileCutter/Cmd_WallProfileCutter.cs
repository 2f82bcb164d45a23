/*
 * Opens the wall cutter as a single modeless window for the active project document, after a
 * license check. A static field remembers the open window, so running the command again brings
 * that window forward instead of creating a second one. The window's Closed handler clears the
 * field and disposes the ExternalEvent. Each new window gets its own WallCutterHandler and
 * ExternalEvent, so edits requested from the window run later in Revit's API context rather than
 * inside this command.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using PelveRio.Common;
using PelveRio.Common.UI;
using PelveRio.Core.Infrastructure;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace PelveRio.Commands.Coordination.WallProfileCutter
{
    [Transaction(TransactionMode.Manual)]
    public class Cmd_WallProfileCutter : IExternalCommand
    {
        /// <summary>
        /// Shared across invocations; non-null only while a window created here has not yet closed.
        /// </summary>
        private static WallCutterWindow? _openWindow;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // Returns Cancelled when the gate reports no activation, so no document check or
            // window creation happens.
            if (!LicenseGate.EnsureActivated(commandData?.Application)) return Result.Cancelled;
            UIApplication uiApp = commandData.Application;
            Document? doc = uiApp.ActiveUIDocument?.Document;

            // Family documents are rejected along with a missing document; both show the warning
            // and return Cancelled.
            if (doc == null || doc.IsFamilyDocument)
            {
                VelmetixConfirmDialog.ShowInfo(
                    "VELMETIX Tools — Wall Cutter",
                    "No project document is open",
                    "Open a project document and try again.",
                    VelmetixConfirmIntent.Warning,
                    RevitWindowOwner.Handle);
                return Result.Cancelled;
            }

            // Single-instance modeless window. If one is already showing, just bring
            // it forward instead of launching a second copy.
            if (_openWindow != null)
            {
                // If the remembered window can no longer be activated, the catch forgets it and a
                // fresh window is built below.
                try
                {
                    _openWindow.Activate();
                    _openWindow.Focus();
                    return Result.Succeeded;
                }
                catch
                {
                    _openWindow = null;
                }
            }

            // The handler and event are created per window and handed to it, so the window can
            // queue work for Revit's API thread.
            var handler = new WallCutterHandler();
            var extEvent = ExternalEvent.Create(handler);

            var win = new WallCutterWindow(uiApp, handler, extEvent);

            // Parent to Revit so the modeless window stays above it and shares its taskbar grouping.
            try
            {
                var helper = new WindowInteropHelper(win);
                IntPtr owner = IntPtr.Zero;
                // MainWindowHandle may throw or return zero; the process main window handle is the
                // second choice.
                try { owner = uiApp.MainWindowHandle; } catch { }
                if (owner == IntPtr.Zero)
                    owner = Process.GetCurrentProcess().MainWindowHandle;
                helper.Owner = owner;
            }
            catch
            {
                // Fall back to unowned window.
            }

            _openWindow = win;

            // The reference check keeps a newer window registered if an older one closes after
            // being replaced.
            win.Closed += (s, e) =>
            {
                if (ReferenceEquals(_openWindow, win))
                    _openWindow = null;

                try { extEvent?.Dispose(); } catch { }
            };

            RevitWindowDocGuard.Attach(win, commandData.Application);
            win.Show();
            return Result.Succeeded;
        }
    }
}

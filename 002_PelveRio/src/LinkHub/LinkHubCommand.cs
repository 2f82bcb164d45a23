/*
 * Opens the LinkHub modeless window for the active project, or brings an already open one to the
 * front instead of opening a second. The static window field is shared across runs of the command
 * and is cleared by the window's Closed handler, so a later run builds a fresh window. Each new
 * window receives its view model, the UI application, a request handler bound to the document and
 * an ExternalEvent created from that handler.
 */
using System;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.LinkHub.Events;
using PelveRio.Common.UI;

namespace PelveRio.LinkHub
{
    [Transaction(TransactionMode.Manual)]
    public class LinkHubCommand : IExternalCommand
    {
        /// <summary>
        /// Holds the one open window across command runs; null before the first run and after that
        /// window closes.
        /// </summary>
        private static UI.LinkHubWindow _window;
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The command stops with Cancelled when the license gate call returns false.
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(commandData?.Application)) { return Result.Cancelled; }
            UIApplication ui = commandData.Application;
            Document doc = ui?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                message = "Open a project to link models into, then run LinkHub.";
                return Result.Cancelled;
            }
            try
            {
                // A loaded window is restored if minimized and then focused, so a repeated click
                // does not open a second window.
                if (_window != null && _window.IsLoaded)
                {
                    if (_window.WindowState == System.Windows.WindowState.Minimized) { _window.WindowState = System.Windows.WindowState.Normal; }
                    _window.Activate();
                    return Result.Succeeded;
                }
                // The handler captures the document that is active at launch, and the
                // ExternalEvent is created here in the command's API context.
                LinkHubRequestHandler handler = new LinkHubRequestHandler { Doc = doc };
                ExternalEvent ev = ExternalEvent.Create(handler);
                LinkHubViewModel vm = new LinkHubViewModel();

                UI.LinkHubWindow win = new UI.LinkHubWindow(vm, ui, handler, ev);
                _window = win;
                // The field is cleared only if it still points at this window, so a late Closed
                // event cannot wipe out a newer window.
                win.Closed += (s, e) => { if (ReferenceEquals(_window, win)) { _window = null; } };
                // The window is parented to the Revit main window; if that fails it is ignored and
                // the window still opens unowned.
                try { new System.Windows.Interop.WindowInteropHelper(win).Owner = ui.MainWindowHandle; } catch { }
                RevitWindowDocGuard.Attach(win, ui);
                win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                UI.LinkHubDialog.Show("LinkHub failed to start", Flatten(ex), "OK", "VELMETIX LinkHub", PelveRio.Deliver.UI.DeliverDialogIcon.Error);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Joins the message of the exception and of each inner exception, with an arrow prefix
        /// before every message after the first. For example, an outer 'A' wrapping 'B' gives 'A\n↳
        /// B'.
        /// </summary>
        private static string Flatten(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            Exception cur = ex;
            while (cur != null)
            {
                if (sb.Length > 0) { sb.Append("\n↳ "); }
                sb.Append(cur.Message);
                cur = cur.InnerException;
            }
            return sb.ToString();
        }
    }
}

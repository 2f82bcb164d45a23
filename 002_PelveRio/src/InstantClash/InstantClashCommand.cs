using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.InstantClash.UI;
using System.Windows;

namespace PelveRio.InstantClash;

[Transaction(TransactionMode.Manual)]
public class InstantClashCommand : IExternalCommand
{
    /// <summary>
    /// Static, so one window instance is shared across command runs for the whole Revit session.
    /// </summary>
    static QuickCheckWindow? _window;

    public Autodesk.Revit.UI.Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        // Without activation, the command returns Cancelled before any window is created.
        if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(commandData?.Application)) return Autodesk.Revit.UI.Result.Cancelled;
        try
        {
            var uiApp = commandData.Application;

            // If a QuickCheckWindow is already open, bring it to front instead of
            // opening a second one (which would lose the ClashMarker visuals of the
            // original).
            if (_window != null)
            {
                try
                {
                    // Activate on a closed window throws, which is how a stale reference is
                    // detected.
                    _window.Activate();
                    _window.Focus();
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                catch
                {
                    // _window handle is stale. Fall through to open a fresh one.
                    _window = null;
                }
            }

            _window = new QuickCheckWindow(uiApp);
            // Setting the Revit main window as owner keeps the modeless window above Revit and
            // minimised with it.
            new System.Windows.Interop.WindowInteropHelper(_window) { Owner = PelveRio.Common.UI.RevitWindowOwner.Resolve(uiApp) };
            // Clearing the field on close lets the next run open a new window.
            _window.Closed += (_, _) => _window = null;
            PelveRio.Common.UI.RevitWindowDocGuard.Attach(_window, commandData.Application);
            // Show rather than ShowDialog, so the user can work in Revit while the window stays
            // open.
            _window.Show();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Autodesk.Revit.UI.Result.Failed;
        }
    }

}

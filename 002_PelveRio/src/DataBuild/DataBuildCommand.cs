using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.DataBuild.UI;

namespace PelveRio.DataBuild
{
    /// <summary>
    /// DataBuild — opens the parameters hub (Data, Assignment, Audit, SP Library).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DataBuildCommand : IExternalCommand
    {
        /// <summary>One window per process; null once it has closed.</summary>
        private static DataBuildWindow? _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;
            try
            {
                Show(commandData!.Application);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                return Result.Failed;
            }
        }

        /// <summary>Opens (or brings forward) the window on its Audit tab; Model Doctor calls this.</summary>
        public static void ShowAtAudit(UIApplication uiapp)
        {
            Show(uiapp).Vm.SelectedTabIndex = 2;
        }

        private static DataBuildWindow Show(UIApplication uiapp)
        {
            if (_window == null || !_window.IsLoaded)
            {
                _window = new DataBuildWindow(uiapp);
                _window.Closed += (_, _) => _window = null;
                new System.Windows.Interop.WindowInteropHelper(_window)
                {
                    Owner = PelveRio.Common.UI.RevitWindowOwner.Resolve(uiapp),
                };
                PelveRio.Common.UI.RevitWindowDocGuard.Attach(_window, uiapp);
                _window.Show();
            }
            else
            {
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                    _window.WindowState = System.Windows.WindowState.Normal;
                _window.Activate();
            }
            return _window;
        }
    }
}

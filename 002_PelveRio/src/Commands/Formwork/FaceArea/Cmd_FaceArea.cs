/*
 * Opens the Surface Area window from a Revit command and keeps at most one instance in a static
 * field. If a loaded window already exists, it is brought forward instead of a new one being
 * created. The command returns Cancelled when the license check fails and Succeeded once the
 * window is shown. Otherwise it returns Failed with the exception message, after showing the full
 * error.
 */
using Autodesk.Revit.Attributes;

using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Structure;

using Autodesk.Revit.UI;

using PelveRio.Common.UI;

using PelveRio.Core.Infrastructure;



namespace PelveRio.Commands.Formwork.FaceArea

{
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class Cmd_FaceArea : IExternalCommand

    {

        /// <summary>
        /// Shared across command runs; a window whose IsLoaded is false is treated as gone and
        /// replaced.
        /// </summary>
        private static FaceAreaWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)

        {

            if (!LicenseGate.EnsureActivated(commandData?.Application))
                return Result.Cancelled;

            try

            {
                UIApplication uiapp = commandData.Application;


                if (_window == null || !_window.IsLoaded)

                {

                    _window = new FaceAreaWindow(uiapp);
                    PelveRio.Common.UI.RevitWindowDocGuard.Attach(_window, commandData.Application);
                    _window.Show();

                }

                else

                {

                    _window.ShowAndActivate();

                }

                return Result.Succeeded;

            }

            catch (System.Exception ex)

            {

                // If the styled dialog throws, the plain Revit TaskDialog is the fallback, so the
                // error is still shown.
                try { VelmetixConfirmDialog.ShowInfo("VELMETIX Tools — Surface Area", "Surface Area could not be started.", ex.ToString(), VelmetixConfirmIntent.Danger, RevitWindowOwner.Handle); }
                catch { Autodesk.Revit.UI.TaskDialog.Show("Surface Area - ERROR", ex.ToString()); }
                message = ex.Message;

                return Result.Failed;

            }

        }

    }

}

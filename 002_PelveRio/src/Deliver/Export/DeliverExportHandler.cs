/*
 * Revit external event handler that runs a Deliver export inside Revit's API context and then
 * reports the outcome. Execute reads the request, progress sink, cancellation token and progress
 * window from its properties, so they must be set before the event is raised. The exporter run is
 * wrapped in PrintWarningSuppressor.Run. After it finishes, the progress window is closed and a
 * result window opens. Any exception instead closes the progress window and shows an error dialog.
 */
using System;
using System.Threading;
using Autodesk.Revit.UI;
using PelveRio.Deliver.UI;
namespace PelveRio.Deliver.Export
{
    public class DeliverExportHandler : IExternalEventHandler
    {
        public DeliverRequest Request { get; set; }
        public string OutputFolder { get; set; }
        public IProgress<DeliverProgress> Progress { get; set; }
        public CancellationToken Cancel { get; set; }
        public DeliverProgressWindow ProgressWindow { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                var exporter = new DeliverExporter();
                DeliverRunResult result = null;
                PrintWarningSuppressor.Run(app, () =>
                {
                    result = exporter.Run(app, Request, Progress, Cancel);
                });
                // Closing the progress window may itself throw; that is swallowed so the result
                // window still appears.
                try { ProgressWindow?.RequestClose(); } catch { }
                var resultWindow = new UI.DeliverResultWindow(result, OutputFolder);
                var help = new System.Windows.Interop.WindowInteropHelper(resultWindow);
                // Owning the WPF result window by Revit's main window handle ties it to Revit's
                // window rather than leaving it free-floating.
                help.Owner = app.MainWindowHandle;
                resultWindow.Show();
            }
            catch (Exception ex)
            {
                try { ProgressWindow?.RequestClose(); } catch { }
                DeliverConfirmDialog.Show(
                    "Export error",
                    ex.Message,
                    "OK",
                    "VELMETIX Deliver",
                    icon: DeliverDialogIcon.Error);
            }
        }

        public string GetName() => "VELMETIX Deliver Export";
    }
}

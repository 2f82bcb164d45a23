/*
 * Runs a formwork calculation inside Revit's API context when its external event is raised.
 * Callers set the public properties first. Execute then passes them, together with the active
 * document and view, to FormworkRunner.Run.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Formwork
{
    public class FormworkExternalEventHandler : IExternalEventHandler
    {
        public IList<BuiltInCategory> Categories { get; set; }
        public string AreaParamName { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public bool CreateDirectShapes { get; set; }
        public bool SkipNonConcrete { get; set; } = true;
        public System.IntPtr RevitMainHandle { get; set; }
        public bool ScopeIsSelection { get; set; }
        public IList<ElementId> PickedElementIds { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                // With no open document there is nothing to run, so it returns without any
                // message.
                var uidoc = app?.ActiveUIDocument;
                if (uidoc == null) return;

                var doc  = uidoc.Document;
                var view = uidoc.ActiveView;

                FormworkRunner.Run(doc, view, Categories, AreaParamName, MaterialId,
                    CreateDirectShapes, RevitMainHandle, ScopeIsSelection, PickedElementIds,
                    SkipNonConcrete);
            }
            catch (System.Exception ex)
            {
                // Unexpected errors appear in an error dialog owned by the Revit window handle. If
                // showing that dialog also throws, the exception is swallowed so nothing escapes
                // Execute.
                try
                {
                    FormworkConfirmDialog.Show(
                        "Formwork failed",
                        "An unexpected error occurred during calculation.\n\n" + ex.Message,
                        windowTitle: "VELMETIX Tools — Formwork",
                        ownerHandle: RevitMainHandle,
                        icon: FormworkConfirmDialog.DialogIcon.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Name that Revit uses to identify this handler.
        /// </summary>
        public string GetName() => "PelveRio.Formwork.Runner";
    }
}

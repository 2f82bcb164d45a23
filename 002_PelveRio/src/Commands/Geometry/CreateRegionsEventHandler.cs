using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace PelveRio.Commands.Geometry
{
    /// <summary>
    /// Lets the user pick elements in the active view, then builds their regions with
    /// <see cref="CreateRegionsFromSelectionCommand.RunEngine"/> inside Revit's API context.
    /// </summary>
    public class CreateRegionsEventHandler : IExternalEventHandler
    {
        public FilledRegionType RegionType { get; set; }
        public GraphicsStyle LineStyle { get; set; }
        public bool DrawBoundary { get; set; }

        /// <summary>Called with the run's result; null when the pick was cancelled.</summary>
        internal Action<CreateRegionsResult> Completed { get; set; }

        public void Execute(UIApplication app)
        {
            CreateRegionsResult result = null;
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                if (uiDoc == null) return;
                IList<Reference> refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                    "Select elements to outline with filled regions. Press Finish or Esc when done.");
                result = new CreateRegionsResult();
                CreateRegionsFromSelectionCommand.RunEngine(uiDoc.Document, uiDoc.ActiveView, refs,
                    RegionType, LineStyle, DrawBoundary, result);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { result = null; }
            finally
            {
                try { Completed?.Invoke(result); } catch { }
            }
        }

        public string GetName() => "VELMETIX Tools — Create Regions";
    }
}

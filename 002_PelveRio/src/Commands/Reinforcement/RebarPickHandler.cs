/*
 * Runs rebar picking in Revit's API context when raised as an external event. The caller sets
 * Mode, and Execute picks either one reference bar or several moving bars through a filter that
 * admits only Rebar elements. Results stay on the handler's properties, and a cancel or an error
 * sets WasCancelled. Mode is reset to None before OnPickFinished is called in every outcome, so
 * the caller reads the results from that callback.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelveRio.Common.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveRio.Commands.Reinforcement
{
    public class RebarPickHandler : IExternalEventHandler
    {
        // ---------- Selection filter: Accept only Rebar instances ----------
        private class RebarFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Rebar;
            public bool AllowReference(Reference r, XYZ p) => true;
        }

        public RebarPickMode Mode { get; set; }
        public Rebar PickedReference { get; private set; }
        public List<Rebar> PickedMoving { get; private set; } = new List<Rebar>();
        public bool WasCancelled { get; private set; }
        public Action OnPickFinished { get; set; }

        public string GetName() => "VELMETIX Tools — Rebar Pick Handler";

        /// <summary>
        /// Reset also drops the callback, so a new OnPickFinished has to be set after each Reset.
        /// </summary>
        public void Reset()
        {
            PickedReference = null;
            PickedMoving = new List<Rebar>();
            WasCancelled = false;
            OnPickFinished = null;
        }

        public void Execute(UIApplication app)
        {
            // A cancelled pick does not clear earlier results; PickedReference and PickedMoving
            // keep their previous values, and only WasCancelled tells whether they are fresh.
            WasCancelled = false;
            UIDocument uidoc = app.ActiveUIDocument;
            var mode = Mode;

            try
            {
                // With Mode None neither branch runs, yet the callback still fires with nothing
                // new picked.
                if (mode == RebarPickMode.Reference)
                {
                    Reference r = uidoc.Selection.PickObject(
                        ObjectType.Element,
                        new RebarFilter(),
                        "Select REFERENCE rebar (fixed — will not move). ESC to cancel.");

                    if (uidoc.Document.GetElement(r) is Rebar rb)
                        PickedReference = rb;
                }
                else if (mode == RebarPickMode.Moving)
                {
                    IList<Reference> refs = uidoc.Selection.PickObjects(
                        ObjectType.Element,
                        new RebarFilter(),  // Only Rebar
                        "Select MOVING rebars (press FINISH when done).");

                    // References that do not resolve to a Rebar are dropped, so the list can be
                    // shorter than the selection.
                    PickedMoving = refs
                        .Select(r => uidoc.Document.GetElement(r) as Rebar)
                        .Where(r => r != null)
                        .ToList();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // ESC / Cancel
                WasCancelled = true;
            }
            catch (Exception ex)
            {
                // Unexpected error — also report as cancelled
                WasCancelled = true;
                VelmetixConfirmDialog.ShowInfo("Rebar Overlap Align", "Selection error", ex.Message, VelmetixConfirmIntent.Danger, RevitWindowOwner.Handle);
            }
            finally
            {
                Mode = RebarPickMode.None;
                OnPickFinished?.Invoke();
            }
        }
    }
}

/*
 * Carries one run's inputs from the dialog to the align handler; MovingBarEndIndex follows the
 * dialog order: 0 Auto, 1 Start, 2 End.
 */
namespace PelveRio.Commands.Reinforcement
{
    public class RebarAlignRequest
    {
        public Autodesk.Revit.DB.Structure.Rebar ReferenceBar { get; set; }
        public System.Collections.Generic.List<Autodesk.Revit.DB.Structure.Rebar> MovingBars { get; set; }
        public string OverlapText { get; set; }
        public bool RefBarEndIsStart { get; set; } = true;
        public int MovingBarEndIndex { get; set; } = 0;
    }
}

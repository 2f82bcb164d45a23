using Autodesk.Revit.DB;



namespace PelveRio.Commands.Formwork.FaceArea
{
    internal class PickRecord
    {
        public ElementId HostId { get; set; } // host element id
        /// <summary>
        /// Internal units, square feet. Convert only for display.
        /// </summary>
        public double AreaInternal { get; set; } // internal units (ft²)
    }
}

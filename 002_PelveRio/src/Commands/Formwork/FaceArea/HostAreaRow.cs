/*
 * Display row for one host element in the surface area list, with every value preformatted as text
 * except the face count.
 */
using Autodesk.Revit.DB;



namespace PelveRio.Commands.Formwork.FaceArea
{
    public class HostAreaRow
    {
        public string Category { get; set; }
        public string FamilyName { get; set; }
        public string ElementId { get; set; }
        public int FaceCount { get; set; }
        public string TotalAreaFormatted { get; set; }
        public string Status { get; set; }
    }
}

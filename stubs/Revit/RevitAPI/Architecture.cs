// Stand-in for Revit's API (RevitAPI): architecture namespace, written from this add-in's calls.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double UnboundedHeight { get; set; }
        public double Volume { get; set; }
        public double Perimeter { get; set; }
        public bool IsPointInRoom(XYZ p) { var b = BoundingBox; return b != null && new Outline(b.Min, b.Max).Contains(p, 0); }
    }

    public class RoomTag : IndependentTag
    {
        public Room Room { get; set; }
        public bool IsInRoom => Room != null;
    }
}

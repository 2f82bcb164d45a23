// Stand-in for Revit's API (RevitAPI): architecture namespace, written from this add-in's calls.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double Volume { get; set; }
        public double Perimeter { get; set; }
    }

    public class RoomTag : SpatialElementTag
    {
        public Room Room { get; set; }
    }
}

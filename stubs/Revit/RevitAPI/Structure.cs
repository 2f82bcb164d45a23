// Stand-in for Revit's API (RevitAPI): structure namespace (rebar and reinforcement), written from this add-in's calls.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
    public enum RebarDeformationType { Deformed, Plain }

    public class RebarBarType : ElementType
    {
        public double BarNominalDiameter { get; set; }
        public double BarModelDiameter { get; set; }
        public double StandardBendDiameter { get; set; }
        public double StandardHookBendDiameter { get; set; }
        public double StirrupTieBendDiameter { get; set; }
        public RebarDeformationType DeformationType { get; set; }
        public static RebarBarType Create(Document doc) { var t = new RebarBarType(); doc.AddElement(t); return t; }
    }

    public class RebarShape : ElementType { }

    public class Rebar : Element
    {
        public List<Curve> Centerline { get; } = new List<Curve>();
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public ElementId ShapeId { get; set; } = ElementId.InvalidElementId;
        public int NumberOfBarPositions { get; set; } = 1;
        public int Quantity => NumberOfBarPositions;
        public ElementId GetHostId() => HostId;
        public ElementId GetShapeId() => ShapeId;
        public IList<ElementId> GetAllRebarShapeIds() => new List<ElementId> { ShapeId };
        public ElementId GetHookTypeId(int end) => ElementId.InvalidElementId;
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex) => Centerline.ToList();
    }

    public class RebarInSystem : Element
    {
        public ElementId SystemId { get; set; } = ElementId.InvalidElementId;
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public int NumberOfBarPositions { get; set; } = 1;
        public int Quantity => NumberOfBarPositions;
        public ElementId GetHostId() => HostId;
        public ElementId GetShapeId() => ElementId.InvalidElementId;
    }

    public class AreaReinforcement : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetHostId() => HostId;
        public IList<ElementId> GetRebarInSystemIds() => Document.All.OfType<RebarInSystem>().Where(r => r.SystemId == Id).Select(r => r.Id).ToList();
    }

    public class PathReinforcement : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetHostId() => HostId;
        public IList<ElementId> GetRebarInSystemIds() => Document.All.OfType<RebarInSystem>().Where(r => r.SystemId == Id).Select(r => r.Id).ToList();
    }

    public class FabricSheet : Element { public ElementId HostId { get; set; } = ElementId.InvalidElementId; public ElementId GetHostId() => HostId; }
    public class FabricArea : Element { public ElementId HostId { get; set; } = ElementId.InvalidElementId; }
}

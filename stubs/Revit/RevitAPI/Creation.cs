// Stand-in for Revit's API (RevitAPI): element creation factories, written from this add-in's calls.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet cats) => new InstanceBinding(cats);
        public TypeBinding NewTypeBinding(CategorySet cats) => new TypeBinding(cats);
    }

    public partial class Document
    {
        protected readonly DB.Document _doc;
        public Document(DB.Document doc) { _doc = doc; }
        /// <summary>
        /// The structural type is ignored in every overload here. Revit uses it to decide how the
        /// instance behaves structurally.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol symbol, DB.Structure.StructuralType st) => Place(new FamilyInstance { Location = new LocationPoint(p) }, symbol, null);
        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol symbol, Level level, DB.Structure.StructuralType st) => Place(new FamilyInstance { Location = new LocationPoint(p) }, symbol, level);
        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol symbol, Element host, DB.Structure.StructuralType st) => Place(new FamilyInstance { Location = new LocationPoint(p), Host = host }, symbol, null);
        public FamilyInstance NewFamilyInstance(Curve c, FamilySymbol symbol, Level level, DB.Structure.StructuralType st) => Place(new FamilyInstance { Location = new LocationCurve(c) }, symbol, level);
        private FamilyInstance Place(FamilyInstance fi, FamilySymbol symbol, Level level)
        {
            fi.TypeId = symbol.Id; fi.Category = symbol.Category; fi.Name = symbol.Name;
            if (level != null) fi.LevelId = level.Id;
            _doc.AddElement(fi); return fi;
        }
        public DetailCurve NewDetailCurve(View view, Curve c) { var d = new DetailLine { Location = new LocationCurve(c), OwnerViewId = view.Id, Category = Category.Of(BuiltInCategory.OST_Lines) }; _doc.AddElement(d); return d; }
        public Dimension NewDimension(View view, Line line, ReferenceArray refs) { var d = new Dimension { OwnerViewId = view.Id, Curve = line }; d.References.AddRange(refs); _doc.AddElement(d); return d; }
        public Dimension NewDimension(View view, Line line, ReferenceArray refs, DimensionType type) { var d = NewDimension(view, line, refs); d.TypeId = type.Id; return d; }
        /// <summary>
        /// The point is ignored, and the room gets no boundary, area or volume. Revit places the
        /// room at the point and bounds it by the surrounding walls.
        /// </summary>
        public DB.Architecture.Room NewRoom(Level level, UV point) { var r = new DB.Architecture.Room { LevelId = level.Id, Category = Category.Of(BuiltInCategory.OST_Rooms) }; _doc.AddElement(r); return r; }
        public DB.Architecture.RoomTag NewRoomTag(LinkElementId room, UV point, ElementId viewId) { var t = new DB.Architecture.RoomTag { OwnerViewId = viewId, Room = _doc.GetElement(room.HostElementId) as DB.Architecture.Room }; _doc.AddElement(t); return t; }
        public AreaTag NewAreaTag(ViewPlan areaView, Area area, UV point) { var t = new AreaTag { OwnerViewId = areaView.Id }; _doc.AddElement(t); return t; }
    }

    public partial class Document
    {
        public FootPrintRoof NewFootPrintRoof(CurveArray footprint, Level level, RoofType type, out ModelCurveArray mapping)
        { mapping = new ModelCurveArray(); var r = new FootPrintRoof { LevelId = level.Id, TypeId = type.Id, Category = Category.Of(BuiltInCategory.OST_Roofs) }; _doc.AddElement(r); return r; }
        public Opening NewOpening(Wall wall, XYZ p0, XYZ p1) { var o = new Opening { Host = wall, BoundingBox = new BoundingBoxXYZ { Min = p0, Max = p1 } }; _doc.AddElement(o); return o; }
        public ModelCurveArray NewRoomBoundaryLines(SketchPlane plane, CurveArray curves, View view)
        { var a = new ModelCurveArray(); foreach (var c in curves) { var m = new ModelCurve { Location = new LocationCurve(c), OwnerViewId = view.Id, Category = Category.Of(BuiltInCategory.OST_RoomSeparationLines) }; _doc.AddElement(m); a.Add(m); } return a; }
        /// <summary>
        /// The connectors are ignored, so the system has no members. Revit adds the given
        /// connectors to the new system.
        /// </summary>
        public DB.Plumbing.PipingSystem NewPipingSystem(Connector baseConnector, ConnectorSet connectors, PipeSystemType t) { var s = new DB.Plumbing.PipingSystem(); _doc.AddElement(s); return s; }
        public DB.Mechanical.MechanicalSystem NewMechanicalSystem(Connector baseConnector, ConnectorSet connectors, DuctSystemType t) { var s = new DB.Mechanical.MechanicalSystem(); _doc.AddElement(s); return s; }
    }

}

namespace Autodesk.Revit.DB
{
    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public ElementId HostElementId { get; }
    }

    public class SketchPlane : Element
    {
        public static SketchPlane Create(Document doc, Plane plane) { var s = new SketchPlane(); doc.AddElement(s); return s; }
    }

    public class CurveArray : RevitArray<Curve> { }
}

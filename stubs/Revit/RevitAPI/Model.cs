// Stand-in for Revit's API (RevitAPI): building elements and model utilities, written from this add-in's calls.
namespace Autodesk.Revit.DB
{
    public class HostObject : Element { }
    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get; set; }
        public double Width { get; set; }
        public CompoundStructure GetCompoundStructure() => Kind == WallKind.Basic ? new CompoundStructure(Width) : null;
    }
    public enum WallLocationLine { WallCenterline, CoreCenterline, FinishFaceExterior, FinishFaceInterior, CoreExterior, CoreInterior }
    /// <summary>A single-layer structure: the core is the whole width, centred on the wall.</summary>
    public class CompoundStructure
    {
        private readonly double _width;
        internal CompoundStructure(double width) { _width = width; }
        public double GetOffsetForLocationLine(WallLocationLine line) => line switch
        {
            WallLocationLine.FinishFaceExterior or WallLocationLine.CoreExterior => _width / 2,
            WallLocationLine.FinishFaceInterior or WallLocationLine.CoreInterior => -_width / 2,
            _ => 0,
        };
    }
    public class HostObjAttributes : ElementType { }
    /// <summary>
    /// Revit's WallKind also has Curtain = 1, which this stub leaves out.
    /// </summary>
    public enum WallKind { Unknown = -1, Basic, Stacked = 2 }

    public class Wall : HostObject
    {
        public WallType WallType { get => Document?.GetElement(TypeId) as WallType; set => TypeId = value.Id; }
        public XYZ Orientation { get; set; } = XYZ.BasisY;
        /// <summary>
        /// The structural flag is ignored and no wall type is set, unlike Revit, which applies the
        /// default wall type and the structural usage.
        /// </summary>
        public static Wall Create(Document doc, Curve curve, ElementId levelId, bool structural)
        { var w = new Wall { Location = new LocationCurve(curve), LevelId = levelId, Category = Category.Of(BuiltInCategory.OST_Walls) }; doc.AddElement(w); return w; }
        /// <summary>
        /// Height, offset and flip are ignored, unlike Revit, which sets the wall's unconnected
        /// height and base offset from them and flips the wall when asked.
        /// </summary>
        public static Wall Create(Document doc, Curve curve, ElementId typeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        { var w = Create(doc, curve, levelId, structural); w.TypeId = typeId; return w; }
    }

    public class FloorType : HostObjAttributes { }

    public class Floor : HostObject
    {
        /// <summary>
        /// The curve loops are ignored, so the floor gets no boundary or location, unlike Revit,
        /// which builds the floor's profile from them.
        /// </summary>
        public static Floor Create(Document doc, IList<CurveLoop> loops, ElementId typeId, ElementId levelId)
        { var f = new Floor { TypeId = typeId, LevelId = levelId, Category = Category.Of(BuiltInCategory.OST_Floors) }; doc.AddElement(f); return f; }
    }

    public class RoofType : HostObjAttributes { }
    public class RoofBase : HostObject { }

    public class CurveElement : Element
    {
        public GraphicsStyle LineStyle { get; set; }
    }
    public class ModelCurve : CurveElement { }
    public class DetailCurve : CurveElement { }
    public class DetailLine : DetailCurve { }

    public class ReferencePlane : Element
    {
        public XYZ BubbleEnd { get; set; } = XYZ.Zero;
        public XYZ FreeEnd { get; set; } = XYZ.BasisX;
        public Reference GetReference() => new Reference(this);
    }

    public class Grid : Element
    {
        public Curve Curve { get; set; }
        public static Grid Create(Document doc, Line line) { var g = new Grid { Curve = line, Category = Category.Of(BuiltInCategory.OST_Grids) }; doc.AddElement(g); return g; }
    }

    public class Phase : Element { }
    public class PhaseArray : RevitArray<Phase> { internal PhaseArray With(IEnumerable<Phase> items) { AddRange(items); return this; } }
    public class ProjectLocationSet : RevitArray<ProjectLocation> { internal ProjectLocationSet With(IEnumerable<ProjectLocation> items) { AddRange(items); return this; } }
    public class Opening : Element { public Element Host { get => _host; set { _host = value; OwnerId = value?.Id ?? ElementId.InvalidElementId; } } private Element _host; }
    public class FootPrintRoof : RoofBase { }
    public class ModelCurveArray : RevitArray<ModelCurve> { }

    public class DirectShape : Element
    {
        public List<GeometryObject> Shape { get; } = new List<GeometryObject>();
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";
        public void SetShape(IList<GeometryObject> shape) { Shape.Clear(); Shape.AddRange(shape); }
        public static DirectShape CreateElement(Document doc, ElementId categoryId) { var d = new DirectShape { Category = Category.GetCategory(doc, categoryId) }; doc.AddElement(d); return d; }
    }

    public class MEPCurve : Element
    {
        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();
    }
    public class MEPSystem : Element { }

    public class ConnectorManager { public ConnectorSet Connectors { get; } = new ConnectorSet(); }
    public class ConnectorSet : RevitSet<Connector> { }
    public class Connector
    {
        public bool IsConnected => !AllRefs.IsEmpty;
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public Domain Domain { get; set; }
    }

    public class ProjectLocation : Instance
    {
        private ProjectPosition _pos = new ProjectPosition(0, 0, 0, 0);
        /// <summary>
        /// The point is ignored and the position is always all zero, unlike Revit, which gives the
        /// location's shared coordinates at that point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => _pos;
        public Transform GetTotalTransform() => Transform.CreateRotation(XYZ.BasisZ, _pos.Angle).Multiply(Transform.CreateTranslation(new XYZ(_pos.EastWest, _pos.NorthSouth, _pos.Elevation)));
    }

    public class ProjectPosition
    {
        public ProjectPosition(double ew, double ns, double elev, double angle) { EastWest = ew; NorthSouth = ns; Elevation = elev; Angle = angle; }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public class BasePoint : Element
    {
        public bool IsShared { get; set; }
        public XYZ Position { get; set; } = XYZ.Zero;
        public XYZ SharedPosition { get; set; } = XYZ.Zero;
        public static BasePoint GetProjectBasePoint(Document doc) => doc.All.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared);
        public static BasePoint GetSurveyPoint(Document doc) => doc.All.OfType<BasePoint>().FirstOrDefault(b => b.IsShared);
    }

    public class SpatialElement : Element
    {
        public double Area { get; set; }
        public string Number { get; set; } = "";
        public Level Level => Document?.GetElement(LevelId) as Level;
        public IList<IList<BoundarySegment>> Boundary { get; } = new List<IList<BoundarySegment>>();
        /// <summary>
        /// The options are ignored, unlike Revit, where they choose which boundary face the
        /// segments follow.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions o) => Boundary.ToList();
    }

    public class Area : SpatialElement { }
    public class AreaScheme : Element { }

    public class BoundarySegment
    {
    }

    public class SpatialElementBoundaryOptions { }

    public class DesignOption : Element { public bool IsPrimary { get; set; } }
    public class GenericForm : Element { }

    public enum MultiplanarOption { IncludeAllMultiplanarCurves = 1 }

    public static class JoinGeometryUtils
    {
        private static readonly List<(Document d, ElementId a, ElementId b, bool swapped)> _joins = new List<(Document, ElementId, ElementId, bool)>();
        private static int Find(Document d, Element a, Element b) => _joins.FindIndex(j => j.d == d && (j.a == a.Id && j.b == b.Id || j.a == b.Id && j.b == a.Id));
        public static bool AreElementsJoined(Document doc, Element a, Element b) => Find(doc, a, b) >= 0;
        public static void JoinGeometry(Document doc, Element a, Element b)
        {
            // No check is made that the two elements can be joined, unlike Revit, which also
            // throws when they cannot.
            if (a.Id == b.Id || Find(doc, a, b) >= 0) throw new Exceptions.ArgumentException("The elements are already joined.");
            _joins.Add((doc, a.Id, b.Id, false));
            doc.Log(() => _joins.RemoveAll(j => j.d == doc && j.a == a.Id && j.b == b.Id));
        }
        public static void UnjoinGeometry(Document doc, Element a, Element b)
        {
            int i = Find(doc, a, b);
            if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            var j = _joins[i]; _joins.RemoveAt(i); doc.Log(() => _joins.Add(j));
        }
        public static ICollection<ElementId> GetJoinedElements(Document doc, Element e) =>
            _joins.Where(j => j.d == doc && (j.a == e.Id || j.b == e.Id)).Select(j => j.a == e.Id ? j.b : j.a).ToList();
        public static bool IsCuttingElementInJoin(Document doc, Element a, Element b) { int i = Find(doc, a, b); return i >= 0 && (_joins[i].a == a.Id) != _joins[i].swapped; }
        public static void SwitchJoinOrder(Document doc, Element a, Element b)
        {
            int i = Find(doc, a, b);
            if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            var j = _joins[i]; _joins[i] = (j.d, j.a, j.b, !j.swapped); doc.Log(() => _joins[_joins.IndexOf((j.d, j.a, j.b, !j.swapped))] = j);
        }
    }

    public static class ElementTransformUtils
    {
        private static void Move(Element e, XYZ v)
        {
            if (e.Location is LocationPoint lp) lp.Point = lp.Point + v;
            else if (e.Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(Transform.CreateTranslation(v));
            if (e.BoundingBox != null) e.BoundingBox = new BoundingBoxXYZ { Min = e.BoundingBox.Min + v, Max = e.BoundingBox.Max + v };
            Bars(e, Transform.CreateTranslation(v));
        }
        // A rebar's centreline goes with the bar.
        private static void Bars(Element e, Transform t) { if (e is Structure.Rebar rb) for (int i = 0; i < rb.Centerline.Count; i++) rb.Centerline[i] = rb.Centerline[i].CreateTransformed(t); }
        public static void MoveElement(Document doc, ElementId id, XYZ v) => Move(doc.GetElement(id), v);
        public static void MoveElements(Document doc, ICollection<ElementId> ids, XYZ v) { foreach (var id in ids) MoveElement(doc, id, v); }
        public static void RotateElement(Document doc, ElementId id, Line axis, double angle)
        {
            var e = doc.GetElement(id); var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            if (e.Location is LocationPoint lp) { lp.Point = t.OfPoint(lp.Point); lp.Rotation += angle; }
            else if (e.Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(t);
            // The bounding box stays where it was, unlike Revit, where an element's bounding box
            // follows its rotated geometry.
            Bars(e, t);
        }
        public static void RotateElements(Document doc, ICollection<ElementId> ids, Line axis, double angle) { foreach (var id in ids) RotateElement(doc, id, axis, angle); }
        public static ICollection<ElementId> CopyElement(Document doc, ElementId id, XYZ v)
        {
            var c = doc.AddElement(doc.GetElement(id).Copy());
            Move(c, v);
            return new List<ElementId> { c.Id };
        }
        public static IList<ElementId> MirrorElements(Document doc, ICollection<ElementId> ids, Plane plane, bool mirrorCopies)
        {
            XYZ M(XYZ p) => p - plane.Normal * (2 * plane.Normal.DotProduct(p - plane.Origin));
            var targets = mirrorCopies ? CopyElements(doc, ids, XYZ.Zero).ToList() : ids.ToList();
            foreach (var e in targets.Select(doc.GetElement))
            {
                if (e.Location is LocationPoint lp) lp.Point = M(lp.Point);
                else if (e.Location is LocationCurve lc) lc.Curve = Line.CreateBound(M(lc.Curve.GetEndPoint(0)), M(lc.Curve.GetEndPoint(1)));
                if (e is FamilyInstance fi) fi.Mirrored = !fi.Mirrored;
            }
            return mirrorCopies ? targets : new List<ElementId>();
        }
        public static ICollection<ElementId> CopyElements(Document doc, ICollection<ElementId> ids, XYZ v) => ids.SelectMany(i => CopyElement(doc, i, v)).ToList();
    }
}

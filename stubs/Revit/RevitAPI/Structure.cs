// Stand-in for Revit's API (RevitAPI): structure namespace (rebar and reinforcement), written from this add-in's calls.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column }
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
        public ElementId GetHostId() => HostId;
        public ElementId GetShapeId() => ShapeId;
        public IList<ElementId> GetAllRebarShapeIds() => new List<ElementId> { ShapeId };
        /// <summary>
        /// Always the invalid id, whatever the end, unlike Revit, which gives the hook type set at
        /// that end of the bar.
        /// </summary>
        public ElementId GetHookTypeId(int end) => ElementId.InvalidElementId;
        /// <summary>
        /// All arguments are ignored and the stored centreline is returned as is, unlike Revit,
        /// which shapes the curves by hooks, bend radius and the chosen bar position.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex) => Centerline.ToList();
        private readonly List<ElementId> _unobscured = new List<ElementId>(), _solid = new List<ElementId>();
        public bool IsUnobscuredInView(View view) => _unobscured.Contains(view.Id);
        public void SetUnobscuredInView(View view, bool unobscured) => ViewFlags.Set(this, _unobscured, view, unobscured);
        public void SetSolidInView(View3D view, bool solid) => ViewFlags.Set(this, _solid, view, solid);
    }

    public class RebarInSystem : Element
    {
        public ElementId SystemId { get; set; } = ElementId.InvalidElementId;
        private readonly List<ElementId> _unobscured = new List<ElementId>(), _solid = new List<ElementId>();
        public bool IsUnobscuredInView(View view) => _unobscured.Contains(view.Id);
        public void SetUnobscuredInView(View view, bool unobscured) => ViewFlags.Set(this, _unobscured, view, unobscured);
        public void SetSolidInView(View3D view, bool solid) => ViewFlags.Set(this, _solid, view, solid);
    }

    // A bar's per-view flags (unobscured, solid): the views it is set in, undone with the transaction.
    internal static class ViewFlags
    {
        internal static void Set(Element bar, List<ElementId> views, View view, bool on)
        {
            if (views.Contains(view.Id) == on) return;
            if (on) views.Add(view.Id); else views.Remove(view.Id);
            bar.Document?.Log(() => { if (on) views.Remove(view.Id); else views.Add(view.Id); });
        }
    }

    public class AreaReinforcement : Element
    {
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

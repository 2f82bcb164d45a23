// Stand-in for Revit's API (RevitAPI): geometry and model utilities; booleans work on the solids' boxes (results are box solids with faces and edges), cuts only record the relation, written from this add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Instance : Element
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => Transform;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = new UV(0, 0);
        public UV Max { get; set; } = new UV(0, 0);
    }

    public class IntersectionResult
    {
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public XYZ XYZ { get; set; }
    }

    public class Arc : Curve
    {
        private readonly XYZ _a, _b, _mid;
        private Arc(XYZ a, XYZ b, XYZ mid) { _a = a; _b = b; _mid = mid; }
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc) => new Arc(end0, end1, pointOnArc);
        public override XYZ GetEndPoint(int index) => index == 0 ? _a : _b;
        /// <summary>
        /// The length is the sum of the two chords through the middle point, so it is shorter than
        /// the true arc length Revit returns.
        /// </summary>
        public override double Length => _a.DistanceTo(_mid) + _mid.DistanceTo(_b);
        public override IList<XYZ> Tessellate() => new List<XYZ> { _a, _mid, _b };
        public override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(_a), t.OfPoint(_b), t.OfPoint(_mid));
    }

    public class Frame
    {
        public Frame(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        /// <summary>
        /// Only X against Y is tested for orthogonality, and handedness is not checked, while Revit
        /// requires an orthonormal right-handed frame.
        /// </summary>
        public static bool CanDefineRevitGeometry(Frame f) => Math.Abs(f.BasisX.DotProduct(f.BasisY)) < 1e-9 && new[] { f.BasisX, f.BasisY, f.BasisZ }.All(v => Math.Abs(v.GetLength() - 1) < 1e-9);
    }

    public static class GeometryCreationUtilities
    {
        private static Solid Box(IList<CurveLoop> loops, XYZ dir, double height)
        {
            var pts = loops.SelectMany(l => l.SelectMany(c => c.Tessellate())).ToList();
            if (pts.Count == 0) return new Solid();
            var o = new Outline(pts[0], pts[0]);
            foreach (var p in pts) { o.AddPoint(p); o.AddPoint(p + dir.Normalize() * height); }
            return new Solid(o);
        }
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ direction, double distance) => Box(profile, direction, distance);
        /// <summary>
        /// The start and end angles and the axis direction are ignored: the result is always a full
        /// upright box around the frame origin.
        /// </summary>
        public static Solid CreateRevolvedGeometry(Frame axis, IList<CurveLoop> profile, double startAngle, double endAngle)
        {
            var pts = profile.SelectMany(l => l.SelectMany(c => c.Tessellate())).ToList();
            double r = pts.Count == 0 ? 0 : pts.Max(p => Math.Sqrt(Math.Pow(p.X - axis.Origin.X, 2) + Math.Pow(p.Y - axis.Origin.Y, 2)));
            double zMin = pts.Count == 0 ? 0 : pts.Min(p => p.Z), zMax = pts.Count == 0 ? 0 : pts.Max(p => p.Z);
            return new Solid(new Outline(new XYZ(axis.Origin.X - r, axis.Origin.Y - r, zMin), new XYZ(axis.Origin.X + r, axis.Origin.Y + r, zMax)));
        }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid s, Transform t) => s.Box == null ? new Solid() : new Solid(s.Box, t.Multiply(s.Place));
    }

    public enum BooleanOperationsType { Union, Intersect = 2 }

    public static class BooleanOperationsUtils
    {
        // Works on the solids' boxes, the only shape this stand-in keeps.
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType t)
        {
            var x = a.GetBoundingBox(); var y = b.GetBoundingBox();
            switch (t)
            {
                case BooleanOperationsType.Intersect:
                    var min = new XYZ(Math.Max(x.Min.X, y.Min.X), Math.Max(x.Min.Y, y.Min.Y), Math.Max(x.Min.Z, y.Min.Z));
                    var max = new XYZ(Math.Min(x.Max.X, y.Max.X), Math.Min(x.Max.Y, y.Max.Y), Math.Min(x.Max.Z, y.Max.Z));
                    return min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z ? new Solid(new Outline(min, max)) : new Solid();
                case BooleanOperationsType.Union:
                    var o = new Outline(x.Min, x.Max); o.AddPoint(y.Min); o.AddPoint(y.Max); return new Solid(o);
                default:
                    return new Solid(new Outline(x.Min, x.Max));
            }
        }
    }

    public class ExtrusionAnalyzer
    {
        private ExtrusionAnalyzer(Face f) { _face = f; }
        private readonly Face _face;
        // The base is the planar face looking most against the direction, laid into the plane.
        public static ExtrusionAnalyzer Create(Solid s, Plane plane, XYZ direction)
        {
            var f = s.Faces.OfType<PlanarFace>().OrderBy(x => x.FaceNormal.DotProduct(direction.Normalize())).FirstOrDefault();
            if (f == null) return new ExtrusionAnalyzer(new PlanarFace());
            XYZ P(XYZ p) => p - plane.Normal * (p - plane.Origin).DotProduct(plane.Normal);
            var loops = f.GetEdgesAsCurveLoops().Select(l => CurveLoop.Create(l.Select(c => (Curve)Line.CreateBound(P(c.GetEndPoint(0)), P(c.GetEndPoint(1)))).ToList())).ToList();
            return new ExtrusionAnalyzer(new PlanarFace(loops) { FaceNormal = f.FaceNormal, Origin = P(f.Origin), Area = f.Area });
        }
        public Face GetExtrusionBase() => _face;
    }

    public enum CutFailureReason { CutAllowed, CutIsNotPossible = 2, CutAlreadyExists = 4 }

    public static class SolidSolidCutUtils
    {
        private static readonly List<(Document d, ElementId cutting, ElementId cut)> _cuts = new List<(Document, ElementId, ElementId)>();
        /// <summary>
        /// Any non-type element in a model category passes here; Revit also checks whether the
        /// element's geometry supports solid cuts.
        /// </summary>
        public static bool IsAllowedForSolidCut(Element e) => e != null && !(e is ElementType) && e.Category?.CategoryType == CategoryType.Model;
        public static bool CanElementCutElement(Element cutter, Element target, out CutFailureReason reason)
        {
            // Only a self-cut or a repeated pair is refused; Revit also tests geometry and
            // category compatibility.
            reason = cutter.Id == target.Id ? CutFailureReason.CutIsNotPossible : _cuts.Any(c => c.d == cutter.Document && c.cutting == cutter.Id && c.cut == target.Id) ? CutFailureReason.CutAlreadyExists : CutFailureReason.CutAllowed;
            return reason == CutFailureReason.CutAllowed;
        }
        public static void AddCutBetweenSolids(Document doc, Element target, Element cutter)
        {
            if (!CanElementCutElement(cutter, target, out var r)) throw new Exceptions.ArgumentException(r.ToString());
            var c = (doc, cutter.Id, target.Id); _cuts.Add(c); doc.Log(() => _cuts.Remove(c));
        }
        public static void RemoveCutBetweenSolids(Document doc, Element a, Element b)
        {
            var gone = _cuts.Where(c => c.d == doc && (c.cut == a.Id && c.cutting == b.Id || c.cut == b.Id && c.cutting == a.Id)).ToList();
            foreach (var c in gone) { _cuts.Remove(c); doc.Log(() => _cuts.Add(c)); }
        }
        public static ICollection<ElementId> GetCuttingSolids(Element e) => _cuts.Where(c => c.d == e.Document && c.cut == e.Id).Select(c => c.cutting).ToList();
    }

    public static class InstanceVoidCutUtils
    {
        private static readonly List<(Document d, ElementId cutting, ElementId cut)> _cuts = new List<(Document, ElementId, ElementId)>();
        public static bool CanBeCutWithVoid(Element e) => e != null && !(e is ElementType);
        public static void AddInstanceVoidCut(Document doc, Element target, Element cutter)
        {
            if (_cuts.Any(c => c.d == doc && c.cut == target.Id && c.cutting == cutter.Id)) throw new Exceptions.ArgumentException("The element is already cut by this instance.");
            var c = (doc, cutter.Id, target.Id); _cuts.Add(c); doc.Log(() => _cuts.Remove(c));
        }
        public static void RemoveInstanceVoidCut(Document doc, Element target, Element cutter)
        {
            var gone = _cuts.Where(c => c.d == doc && c.cut == target.Id && c.cutting == cutter.Id).ToList();
            foreach (var c in gone) { _cuts.Remove(c); doc.Log(() => _cuts.Add(c)); }
        }
        public static ICollection<ElementId> GetCuttingVoidInstances(Element e) => _cuts.Where(c => c.d == e.Document && c.cut == e.Id).Select(c => c.cutting).ToList();
    }

    public enum CheckoutStatus { OwnedByOtherUser = 1, NotOwned }

    public static class WorksharingUtils
    {
        /// <summary>
        /// Every element reports NotOwned here, whereas Revit reports real ownership in workshared
        /// models.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id) => CheckoutStatus.NotOwned;
    }

    public enum ElementTypeGroup { TextNoteType }

    public class Revision : Element
    {
        public string Description { get; set; } = "";
        public string RevisionDate { get; set; } = "";
        public int SequenceNumber { get; set; }
        public bool Issued { get; set; }
        public string IssuedBy { get; set; } = "";
        public string IssuedTo { get; set; } = "";
        public static Revision Create(Document doc) { var r = new Revision { Category = Category.Of(BuiltInCategory.OST_Revisions), SequenceNumber = doc.All.OfType<Revision>().Count() + 1 }; doc.AddElement(r); return r; }
    }

    public class KeynoteTable : Element
    {
        public ExternalFileReference Reference { get; set; }
        public ExternalFileReference GetExternalFileReference() => Reference;
        public static KeynoteTable GetKeynoteTable(Document doc) => doc.All.OfType<KeynoteTable>().FirstOrDefault();
    }

    public class ReinforcementSettings : Element
    {
        public RebarRoundingManager RoundingManager { get; } = new RebarRoundingManager();
        public RebarRoundingManager GetRebarRoundingManager() => RoundingManager;
        public static ReinforcementSettings GetReinforcementSettings(Document doc) => doc.All.OfType<ReinforcementSettings>().FirstOrDefault() ?? doc.AddElement(new ReinforcementSettings());
    }

    public class RebarRoundingManager { public double ApplicableSegmentLengthRounding { get; set; } }

    public static class ExternalFileUtils
    {
        public static bool IsExternalFileReference(Document doc, ElementId id) => GetExternalFileReference(doc, id) != null;
        public static ExternalFileReference GetExternalFileReference(Document doc, ElementId id) => doc.GetElement(id)?.ExternalReference;
    }

    public class ExternalResourceType
    {
        public ExternalResourceType(Guid g) { }
    }

    public class ExternalResourceReference
    {
        public ExternalResourceReference(string path) { InSessionPath = path; }
        public string InSessionPath { get; }
    }

    public class BasicFileInfo
    {
        public string Format { get; set; } = "";
        public bool IsWorkshared { get; set; }
        public bool IsCentral { get; set; }
        public bool IsSavedInCurrentVersion { get; set; } = true;
        public bool IsSavedInLaterVersion { get; set; }
        /// <summary>
        /// Only existence is checked; the file is never read, so every field keeps its fixed
        /// default instead of describing the file as in Revit.
        /// </summary>
        public static BasicFileInfo Extract(string path) { if (!System.IO.File.Exists(path)) throw new Exceptions.ArgumentException("The file does not exist."); return new BasicFileInfo(); }
    }

    public class TransmissionData
    {
        private readonly Dictionary<ElementId, ExternalFileReference> _last = new Dictionary<ElementId, ExternalFileReference>();
        private readonly Dictionary<ElementId, (ModelPath path, PathType type, bool load)> _desired = new Dictionary<ElementId, (ModelPath, PathType, bool)>();
        private static readonly Dictionary<string, TransmissionData> _files = new Dictionary<string, TransmissionData>();
        public bool IsTransmitted { get; set; }
        public ICollection<ElementId> GetAllExternalFileReferenceIds() => _last.Keys.ToList();
        public ExternalFileReference GetLastSavedReferenceData(ElementId id) => _last.TryGetValue(id, out var r) ? r : null;
        public void SetDesiredReferenceData(ElementId id, ModelPath path, PathType type, bool shouldLoad) { _desired[id] = (path, type, shouldLoad); }
        /// <summary>
        /// Data lives in a process-wide in-memory table keyed by the path text, not in the model
        /// file as in Revit, so nothing persists between sessions.
        /// </summary>
        public static TransmissionData ReadTransmissionData(ModelPath path) { lock (_files) return _files.TryGetValue(path.ToString(), out var t) ? t : null; }
        public static void WriteTransmissionData(ModelPath path, TransmissionData data) { lock (_files) _files[path.ToString()] = data; }
    }

    public enum Domain { Undefined, DomainHvac, DomainPiping = 3 }
    public enum ExportUnit { Default, Foot = 2, Meter = 5 }
    public enum ExportColorMode { IndexColors, TrueColor, TrueColorPerView }
    public enum SolidGeometry { Polymesh }

    public interface IOpenFromCloudCallback { }
    public class DefaultOpenFromCloudCallback : IOpenFromCloudCallback { }

    public abstract class FilterRule { public virtual ElementId GetRuleParameter() => ElementId.InvalidElementId; }

    public class ParameterValueRule : FilterRule
    {
        internal ParameterValueRule(ElementId parameterId, Func<Parameter, bool> test) { ParameterId = parameterId; Test = test; }
        public ElementId ParameterId { get; }
        internal Func<Parameter, bool> Test { get; }
        public override ElementId GetRuleParameter() => ParameterId;
    }

    public static class ParameterFilterRuleFactory
    {
        private static string S(Parameter p) => p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        public static FilterRule CreateEqualsRule(ElementId id, string v) => new ParameterValueRule(id, p => string.Equals(S(p), v, StringComparison.OrdinalIgnoreCase));
        public static FilterRule CreateContainsRule(ElementId id, string v) => new ParameterValueRule(id, p => S(p).IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public class ElementParameterFilter : ElementSlowFilter
    {
        private readonly IList<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }) { }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules; }
        public IList<FilterRule> GetRules() => _rules.ToList();
        protected override bool Test(Element e) => _rules.OfType<ParameterValueRule>().All(r =>
        {
            var p = e._params.FirstOrDefault(x => x.Id == r.ParameterId);
            return p != null && r.Test(p);
        });
    }
}

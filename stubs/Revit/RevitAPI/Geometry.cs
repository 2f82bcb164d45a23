// Stand-in for Revit's API (RevitAPI): geometry values and locations, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Models vectors, transforms, boxes, lines, planes and box-shaped solids with plain double
    /// arithmetic, so the add-in's geometry code runs without Revit. A solid is built from an
    /// outline and a placing transform, and its faces and edges come out as bound lines.
    /// </summary>
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0), BasisX = new XYZ(1, 0, 0), BasisY = new XYZ(0, 1, 0), BasisZ = new XYZ(0, 0, 1);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ p) => (this - p).GetLength();
        public XYZ Normalize() { var l = GetLength(); return l == 0 ? this : this / l; }
        public XYZ Add(XYZ p) => this + p;
        public XYZ Negate() => -this;
        public XYZ Multiply(double d) => this * d;
        public XYZ Divide(double d) => this / d;
        public double DotProduct(XYZ p) => X * p.X + Y * p.Y + Z * p.Z;
        public XYZ CrossProduct(XYZ p) => new XYZ(Y * p.Z - Z * p.Y, Z * p.X - X * p.Z, X * p.Y - Y * p.X);
        public bool IsAlmostEqualTo(XYZ p) => IsAlmostEqualTo(p, 1e-9);
        public bool IsAlmostEqualTo(XYZ p, double tol) => DistanceTo(p) <= tol;
        public bool IsZeroLength() => GetLength() < 1e-9;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator *(double d, XYZ a) => a * d;
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator *(UV a, double d) => new UV(a.U * d, a.V * d);
        public static UV operator /(UV a, double d) => new UV(a.U / d, a.V / d);
    }

    public class Transform
    {
        public static Transform Identity => new Transform();
        public Transform() { }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Inverse
        {
            get
            {
                // The inverse is taken by transposing the basis, which equals a true inverse only
                // when the basis is orthonormal; Revit inverts any invertible transform.
                var t = new Transform { BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X), BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y), BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z) };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
        public Transform Multiply(Transform r) => new Transform { Origin = OfPoint(r.Origin), BasisX = OfVector(r.BasisX), BasisY = OfVector(r.BasisY), BasisZ = OfVector(r.BasisZ) };
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var a = axis.Normalize(); double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ R(XYZ v) => v * c + a.CrossProduct(v) * s + a * (a.DotProduct(v) * (1 - c));
            var t = new Transform { BasisX = R(XYZ.BasisX), BasisY = R(XYZ.BasisY), BasisZ = R(XYZ.BasisZ) };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool Intersects(Outline o, double tol) =>
            MinimumPoint.X <= o.MaximumPoint.X + tol && o.MinimumPoint.X <= MaximumPoint.X + tol &&
            MinimumPoint.Y <= o.MaximumPoint.Y + tol && o.MinimumPoint.Y <= MaximumPoint.Y + tol &&
            MinimumPoint.Z <= o.MaximumPoint.Z + tol && o.MinimumPoint.Z <= MaximumPoint.Z + tol;
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
    }

    public abstract class GeometryObject
    {
    }


    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public virtual double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
        public double ApproximateLength => Length;
        public virtual XYZ Evaluate(double parameter, bool normalized) { var a = GetEndPoint(0); var b = GetEndPoint(1); return a + (b - a) * (normalized ? parameter : parameter / Math.Max(Length, 1e-12)); }
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        public double GetEndParameter(int index) => index == 0 ? 0 : Length;
        public Transform ComputeDerivatives(double parameter, bool normalized) => new Transform { Origin = Evaluate(parameter, normalized), BasisX = (GetEndPoint(1) - GetEndPoint(0)) / (normalized ? 1 : Math.Max(Length, 1e-12)) };
        public IntersectionResult Project(XYZ point)
        {
            var a = GetEndPoint(0); var dir = (GetEndPoint(1) - a).Normalize();
            double t = Math.Max(0, Math.Min(Length, (point - a).DotProduct(dir)));
            return new IntersectionResult { Parameter = t, XYZ = a + dir * t };
        }
        public abstract Curve CreateTransformed(Transform t);
    }

    public class Line : Curve
    {
        private readonly XYZ _a, _b;
        protected Line(XYZ a, XYZ b) { _a = a; _b = b; }
        /// <summary>
        /// Rejects only endpoints within 1e-9 of each other, a far smaller length than Revit's
        /// short-curve tolerance, so short lines that Revit refuses are accepted here.
        /// </summary>
        public static Line CreateBound(XYZ a, XYZ b) => a.IsAlmostEqualTo(b) ? throw new Exceptions.ArgumentException("Curve length is too small.") : new Line(a, b);
        public XYZ Origin => _a;
        public XYZ Direction => (_b - _a).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? _a : _b;
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_a), t.OfPoint(_b));
    }

    public class Plane : GeometryObject
    {
        public XYZ Origin { get; private set; } = XYZ.Zero;
        public XYZ Normal { get; private set; } = XYZ.BasisZ;
        public XYZ XVec { get; private set; } = XYZ.BasisX;
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : n.CrossProduct(XYZ.BasisX).CrossProduct(n).Normalize();
            return new Plane { Normal = n, Origin = origin, XVec = x };
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        /// <summary>
        /// Accepts any curve without checking that it starts where the previous one ends, whereas
        /// Revit's CurveLoop.Append throws for a non-contiguous curve.
        /// </summary>
        public void Append(Curve c) => _curves.Add(c);
        public int NumberOfCurves() => _curves.Count;
        public bool IsOpen() => _curves.Count == 0 || !_curves[0].GetEndPoint(0).IsAlmostEqualTo(_curves[_curves.Count - 1].GetEndPoint(1), 1e-6);
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); foreach (var c in curves) l.Append(c); return l; }
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items = new List<GeometryObject>();
        public GeometryElement() { }
        public GeometryElement(IEnumerable<GeometryObject> items) { _items.AddRange(items); }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryElement SymbolGeometry { get; set; } = new GeometryElement();
        /// <summary>
        /// Returns the symbol geometry as it is, without applying any instance transform, unlike
        /// Revit, which gives the geometry in model coordinates.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => SymbolGeometry;
    }

    // A box solid (the only shape this stand-in keeps), placed by a transform: six planar faces and twelve edges.
    public class Solid : GeometryObject
    {
        internal readonly Outline Box;
        internal readonly Transform Place = Transform.Identity;
        public Solid() { }
        public Solid(Outline box) : this(box, Transform.Identity) { }
        internal Solid(Outline box, Transform place)
        {
            Box = box; Place = place; XYZ min = box.MinimumPoint, max = box.MaximumPoint, d = max - min;
            Volume = d.X * d.Y * d.Z;
            XYZ C(int i) => place.OfPoint(new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z));
            double[] size = { d.X, d.Y, d.Z };
            XYZ[] axes = { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ };
            for (int a = 0; a < 3; a++)
                for (int side = 0; side < 2; side++)
                {
                    int b1 = 1 << ((a + 1) % 3), b2 = 1 << ((a + 2) % 3), c0 = side << a;
                    var ring = side == 1 ? new[] { c0, c0 | b1, c0 | b1 | b2, c0 | b2 } : new[] { c0, c0 | b2, c0 | b1 | b2, c0 | b1 };
                    var loop = new CurveLoop();
                    for (int k = 0; k < 4; k++) loop.Append(Line.CreateBound(C(ring[k]), C(ring[(k + 1) % 4])));
                    Faces.Add(new PlanarFace(new List<CurveLoop> { loop }) { FaceNormal = place.OfVector(axes[a] * (side == 1 ? 1 : -1)), Origin = C(c0), Area = size[(a + 1) % 3] * size[(a + 2) % 3] });
                }
            for (int a = 0; a < 3; a++)
                for (int i = 0; i < 8; i++)
                    if ((i & (1 << a)) == 0)
                    {
                        int a1 = (a + 1) % 3, a2 = (a + 2) % 3;
                        Edges.Add(new Edge { Curve = Line.CreateBound(C(i), C(i | (1 << a))), Faces = new[] { Faces[a1 * 2 + ((i >> a1) & 1)], Faces[a2 * 2 + ((i >> a2) & 1)] } });
                    }
        }
        /// <summary>
        /// Settable here, though read-only in Revit.
        /// </summary>
        public double Volume { get; set; }
        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();
        public BoundingBoxXYZ GetBoundingBox()
        {
            if (Box == null) return new BoundingBoxXYZ();
            var pts = Edges.SelectMany(e => new[] { e.Curve.GetEndPoint(0), e.Curve.GetEndPoint(1) }).ToList();
            var o = new Outline(pts[0], pts[0]); foreach (var p in pts) o.AddPoint(p);
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }
    }

    public class Face : GeometryObject
    {
        private readonly IList<CurveLoop> _loops = new List<CurveLoop>();
        public Face() { }
        internal Face(IList<CurveLoop> loops) { _loops = loops; }
        public double Area { get; set; }
        public Reference Reference { get; set; }
        public virtual XYZ ComputeNormal(UV uv) => XYZ.BasisZ;
        public BoundingBoxUV BoundingBoxUV { get; set; } = new BoundingBoxUV();
        public BoundingBoxUV GetBoundingBox() => BoundingBoxUV;
        /// <summary>
        /// Maps (u, v) straight to (u, v, 0) and Project drops the point's Z, whatever the face's
        /// real position; Revit evaluates on the face's actual surface.
        /// </summary>
        public XYZ Evaluate(UV uv) => new XYZ(uv.U, uv.V, 0);
        public IntersectionResult Project(XYZ p) => new IntersectionResult { UVPoint = new UV(p.X, p.Y) };
        public IList<CurveLoop> GetEdgesAsCurveLoops() => _loops.ToList();
    }

    public class PlanarFace : Face
    {
        public PlanarFace() { }
        internal PlanarFace(IList<CurveLoop> loops) : base(loops) { }
        public XYZ FaceNormal { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public override XYZ ComputeNormal(UV uv) => FaceNormal;
    }

    public class Edge : GeometryObject
    {
        public Curve AsCurve() => Curve;
        public Curve Curve { get; set; }
        public Face[] Faces { get; set; } = new Face[2];
        public Face GetFace(int index) => Faces[index];
    }

    public class FaceArray : RevitArray<Face> { }
    public class EdgeArray : RevitArray<Edge> { }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        internal Reference(ElementId id) { ElementId = id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
        /// <summary>
        /// The string is only the element's UniqueId, or its id when no element is found, so it
        /// never names a face or edge inside the element as Revit's stable representations can.
        /// </summary>
        public string ConvertToStableRepresentation(Document doc) => doc.GetElement(ElementId)?.UniqueId ?? ElementId.ToString();
        public static Reference ParseFromStableRepresentation(Document doc, string s) => new Reference(doc.GetElement(s)?.Id ?? ElementId.InvalidElementId);
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ p) { Point = p; }
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve c) { Curve = c; }
        public Curve Curve { get; set; }
    }

}

// Stand-in for AutoCAD's drawable entities (AcDbMgd.dll): plain geometry that transforms, explodes and measures itself.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    public sealed class Color
    {
        private Color(ColorMethod m, short index, byte r, byte g, byte b) { ColorMethod = m; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByAci && (index < 0 || index > 256)) throw new ArgumentException("eInvalidInput: colour index " + index);
            if (method == ColorMethod.ByAci && index == 256) return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
            if (method == ColorMethod.ByAci && index == 0) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
            return new Color(method, method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index, 0, 0, 0);
        }
        public string ColorNameForDisplay => ColorMethod == ColorMethod.ByLayer ? "BYLAYER" : ColorMethod == ColorMethod.ByBlock ? "BYBLOCK"
            : ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorIndex.ToString();
        public override string ToString() => ColorNameForDisplay;
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public ObjectId LayerId
        {
            get { var lt = Db?.LayerTableId.Obj as LayerTable; return lt != null && lt.Has(Layer) ? lt[Layer] : ObjectId.Null; }
        }

        /// <summary>Takes the current layer of the working (or owning) drawing.</summary>
        public void SetDatabaseDefaults()
        {
            var db = Db ?? HostApplicationServices.WorkingDatabase;
            if (db != null && db.Clayer.Obj is LayerTableRecord l) Layer = l.Name;
        }

        public virtual void TransformBy(Matrix3d transform) => throw new InvalidOperationException("eNotApplicable");
        public virtual Extents3d GeometricExtents => throw new InvalidOperationException("eInvalidExtents");
        public virtual void Explode(DBObjectCollection entitySet) => throw new InvalidOperationException("eNotApplicable");

        internal override IEnumerable<ObjectId> References() { var l = LayerId; if (!l.IsNull) yield return l; }
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
        public virtual bool Closed { get; set; }
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) => throw new InvalidOperationException("eNotApplicable");
    }

    public sealed class Line : Curve
    {
        private Point3d _s, _e;
        public Line(Point3d pointer1, Point3d pointer2) { _s = pointer1; _e = pointer2; }
        public override Point3d StartPoint => _s;
        public override Point3d EndPoint => _e;
        public override void TransformBy(Matrix3d m) { _s = m.Apply(_s); _e = m.Apply(_e); }
        public override Extents3d GeometricExtents => Extents3d.Of(new[] { _s, _e });
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            var n = new Vector3d(-(_e.Y - _s.Y), _e.X - _s.X, 0).GetNormal() * d;
            var c = new DBObjectCollection();
            c.Add(new Line(_s + n, _e + n) { Layer = Layer, Color = Color });
            return c;
        }
    }

    public sealed class Polyline : Curve
    {
        private List<(Point2d p, double bulge)> _v = new List<(Point2d, double)>();
        public int NumberOfVertices => _v.Count;
        public double Elevation { get; set; }
        public override bool Closed { get; set; }
        /// <summary>
        /// In this stub startWidth and endWidth are ignored and only the point and bulge are
        /// stored. AutoCAD's Polyline keeps the widths for each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _v.Count) throw new ArgumentOutOfRangeException(nameof(index));
            _v.Insert(index, (pt, bulge));
        }
        public Point2d GetPoint2dAt(int i) => _v[i].p;
        public Point3d GetPoint3dAt(int i) => new Point3d(_v[i].p.X, _v[i].p.Y, Elevation);
        public override Point3d StartPoint => GetPoint3dAt(0);
        public override Point3d EndPoint => Closed ? GetPoint3dAt(0) : GetPoint3dAt(_v.Count - 1);
        protected override void CopyDeep() => _v = new List<(Point2d, double)>(_v);

        private IEnumerable<Curve> Segments()
        {
            int n = Closed ? _v.Count : _v.Count - 1;
            for (int i = 0; i < n; i++)
            {
                var a = GetPoint3dAt(i); var b = GetPoint3dAt((i + 1) % _v.Count); double bulge = _v[i].bulge;
                if (Math.Abs(bulge) < 1e-12) { yield return new Line(a, b) { Layer = Layer, Color = Color }; continue; }
                // A bulge is tan(angle/4); the arc runs counter-clockwise for a positive bulge.
                double chord = a.DistanceTo(b), theta = 4 * Math.Atan(bulge), r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
                var mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, a.Z);
                var dir = (b - a).GetNormal(); var left = new Vector3d(-dir.Y, dir.X, 0);
                double h = r * Math.Cos(theta / 2) * Math.Sign(bulge);
                var c = mid + left * (Math.Abs(theta) > Math.PI ? -h : h);
                double sa = Math.Atan2(a.Y - c.Y, a.X - c.X), ea = Math.Atan2(b.Y - c.Y, b.X - c.X);
                yield return bulge > 0 ? new Arc(c, r, sa, ea) { Layer = Layer, Color = Color } : new Arc(c, r, ea, sa) { Layer = Layer, Color = Color };
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            bool flip = m.IsMirror;
            for (int i = 0; i < _v.Count; i++)
            {
                var p = m.Apply(GetPoint3dAt(i));
                _v[i] = (new Point2d(p.X, p.Y), flip ? -_v[i].bulge : _v[i].bulge);
            }
            if (_v.Count > 0) Elevation = m.Apply(GetPoint3dAt(0)).Z;
        }

        public override Extents3d GeometricExtents
        {
            get { var e = Extents3d.Of(Enumerable.Range(0, _v.Count).Select(GetPoint3dAt)); foreach (var s in Segments()) e.AddExtents(s.GeometricExtents); return e; }
        }

        public override void Explode(DBObjectCollection set) { foreach (var s in Segments()) set.Add(s); }

        /// <summary>Offsets a straight-segment polyline by mitring its vertices; arc segments are not offset.</summary>
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            if (_v.Any(v => Math.Abs(v.bulge) > 1e-12)) throw new InvalidOperationException("eNotImplemented: offset of arc segments");
            var res = new Polyline { Closed = Closed, Elevation = Elevation, Layer = Layer, Color = Color };
            int n = _v.Count;
            for (int i = 0; i < n; i++)
            {
                Vector3d Seg(int a, int b) { var p = _v[b].p; var q = _v[a].p; var t = new Vector3d(p.X - q.X, p.Y - q.Y, 0).GetNormal(); return new Vector3d(-t.Y, t.X, 0); }
                bool hasPrev = Closed || i > 0, hasNext = Closed || i < n - 1;
                var nPrev = hasPrev ? Seg((i - 1 + n) % n, i) : Seg(i, i + 1);
                var nNext = hasNext ? Seg(i, (i + 1) % n) : nPrev;
                var bis = (nPrev + nNext).GetNormal();
                double cos = bis.DotProduct(nNext);
                var off = bis * (d / (Math.Abs(cos) < 1e-9 ? 1 : cos));
                res.AddVertexAt(i, new Point2d(_v[i].p.X + off.X, _v[i].p.Y + off.Y), 0, 0, 0);
            }
            var c = new DBObjectCollection(); c.Add(res); return c;
        }
    }

    public sealed class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public override Point3d StartPoint => Center + new Vector3d(Radius, 0, 0);
        public override Point3d EndPoint => StartPoint;
        public override bool Closed { get => true; set { } }
        public override void TransformBy(Matrix3d m) { Center = m.Apply(Center); Radius *= m.ScaleFactor; }
        public override Extents3d GeometricExtents => new Extents3d(Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0));
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            if (Radius + d <= 0) throw new InvalidOperationException("eInvalidInput: offset collapses the circle");
            var c = new DBObjectCollection(); c.Add(new Circle(Center, Normal, Radius + d) { Layer = Layer, Color = Color }); return c;
        }
    }

    public sealed class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        private double _sa, _ea;
        public double StartAngle { get => _sa; set => _sa = Norm(value); }
        public double EndAngle { get => _ea; set => _ea = Norm(value); }
        private static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        public double TotalAngle => Norm(_ea - _sa);
        private Point3d At(double a) => new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z);
        public override Point3d StartPoint => At(_sa);
        public override Point3d EndPoint => At(_ea);
        public override void TransformBy(Matrix3d m)
        {
            var s = m.Apply(StartPoint); var e = m.Apply(EndPoint);
            Center = m.Apply(Center); Radius *= m.ScaleFactor;
            double a1 = Math.Atan2(s.Y - Center.Y, s.X - Center.X), a2 = Math.Atan2(e.Y - Center.Y, e.X - Center.X);
            if (m.IsMirror) { StartAngle = a2; EndAngle = a1; } else { StartAngle = a1; EndAngle = a2; }
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var pts = new List<Point3d> { StartPoint, EndPoint };
                for (int q = 0; q < 4; q++) { double a = q * Math.PI / 2; if (Norm(a - _sa) <= TotalAngle) pts.Add(At(a)); }
                return Extents3d.Of(pts);
            }
        }
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            if (Radius + d <= 0) throw new InvalidOperationException("eInvalidInput: offset collapses the arc");
            var c = new DBObjectCollection(); c.Add(new Arc(Center, Radius + d, _sa, _ea) { Layer = Layer, Color = Color }); return c;
        }
    }

    public sealed class Ellipse : Curve
    {
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            if (radiusRatio <= 0 || radiusRatio > 1) throw new ArgumentException("eInvalidInput: radius ratio must be in (0,1]");
            Center = center; Normal = unitNormal; MajorAxis = majorAxis; RadiusRatio = radiusRatio; StartAngle = startAngle; EndAngle = endAngle;
        }
        public Point3d Center { get; private set; }
        public Vector3d Normal { get; private set; } = Vector3d.ZAxis;
        public Vector3d MajorAxis { get; private set; }
        public Vector3d MinorAxis => Normal.CrossProduct(MajorAxis) * RadiusRatio;
        public double RadiusRatio { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }
        private Point3d At(double t) => Center + MajorAxis * Math.Cos(t) + MinorAxis * Math.Sin(t);
        public override Point3d StartPoint => At(StartAngle);
        public override Point3d EndPoint => At(EndAngle);
        public override void TransformBy(Matrix3d m) { Center = m.Apply(Center); MajorAxis = m.Apply(MajorAxis); }
        public override Extents3d GeometricExtents
        {
            get { double ax = MajorAxis.X, ay = MajorAxis.Y, bx = MinorAxis.X, by = MinorAxis.Y;
                  var h = new Vector3d(Math.Sqrt(ax * ax + bx * bx), Math.Sqrt(ay * ay + by * by), 0);
                  return new Extents3d(Center - h, Center + h); }
        }
    }

    public sealed class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override string DxfName => "POINT";
        public override void TransformBy(Matrix3d m) => Position = m.Apply(Position);
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
    }

    public enum HatchLoopTypes { Outermost = 16 }
    public enum HatchPatternType { PreDefined = 1 }

    public sealed class Hatch : Entity
    {
        private List<(HatchLoopTypes type, List<ObjectId> ids)> _loops = new List<(HatchLoopTypes, List<ObjectId>)>();
        internal override string DxfName => "HATCH";
        public bool Associative { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        protected override void CopyDeep() => _loops = _loops.Select(l => (l.type, new List<ObjectId>(l.ids))).ToList();

        /// <summary>
        /// This stub only checks that a name is given and stores nothing. AutoCAD's Hatch records
        /// the pattern type and name for later evaluation.
        /// </summary>
        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
            if (string.IsNullOrWhiteSpace(patName)) throw new ArgumentException("eInvalidInput");
        }

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            foreach (ObjectId id in dbObjIds)
                if (!(id.Obj is Curve c) || !c.Closed) throw new InvalidOperationException("eInvalidInput: a hatch loop needs closed boundary curves");
            _loops.Add((loopType, dbObjIds.ToList()));
        }

        /// <summary>
        /// This stub only throws when no loop was appended and draws no pattern lines. AutoCAD's
        /// EvaluateHatch computes the hatch pattern inside the boundary loops.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
            if (_loops.Count == 0) throw new InvalidOperationException("eInvalidInput: no boundary loops");
        }

        /// <summary>
        /// This stub moves only the elevation, so loops, pattern and position in the plane stay as
        /// they were. AutoCAD's Hatch.TransformBy transforms the whole hatch with the matrix.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Elevation = m.Apply(new Point3d(0, 0, Elevation)).Z;
        public override Extents3d GeometricExtents
        {
            get
            {
                var ents = _loops.SelectMany(l => l.ids).Select(i => i.Obj).OfType<Entity>().ToList();
                if (ents.Count == 0) throw new InvalidOperationException("eInvalidExtents");
                var e = ents[0].GeometricExtents; foreach (var x in ents) e.AddExtents(x.GeometricExtents); return e;
            }
        }
    }

    public class DBText : Entity
    {
        internal override string DxfName => "TEXT";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1.0;
        public string TextString { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        public override void TransformBy(Matrix3d m)
        {
            var dir = m.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            Position = m.Apply(Position); AlignmentPoint = m.Apply(AlignmentPoint);
            Height *= m.ScaleFactor; Rotation = Math.Atan2(dir.Y, dir.X);
        }
        /// <summary>Approximate box: each character is taken as 0.6 of the height wide.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                double w = Math.Max(1, TextString.Length) * Height * 0.6 * WidthFactor;
                var u = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0); var v = new Vector3d(-u.Y, u.X, 0);
                return Extents3d.Of(new[] { Position, Position + u * w, Position + v * Height, Position + u * w + v * Height });
            }
        }
        internal override IEnumerable<ObjectId> References() { foreach (var r in base.References()) yield return r; if (!TextStyleId.IsNull) yield return TextStyleId; }
    }

    public sealed class MText : Entity
    {
        internal override string DxfName => "MTEXT";
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        /// <summary>The contents without format codes.</summary>
        public string Text => System.Text.RegularExpressions.Regex.Replace(Contents.Replace("\\P", "\n"), @"\\[A-Za-z][^;]*;|[{}]", "");
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public override void TransformBy(Matrix3d m)
        {
            var dir = m.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            Location = m.Apply(Location); TextHeight *= m.ScaleFactor; Width *= m.ScaleFactor; Rotation = Math.Atan2(dir.Y, dir.X);
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var lines = Text.Split('\n');
                double w = Width > 0 ? Width : lines.Max(l => l.Length) * TextHeight * 0.6;
                return Extents3d.Of(new[] { Location, Location + new Vector3d(w, -lines.Length * TextHeight * 1.5, 0) });
            }
        }
        internal override IEnumerable<ObjectId> References() { foreach (var r in base.References()) yield return r; if (!TextStyleId.IsNull) yield return TextStyleId; }
    }

    public sealed class AttributeDefinition : DBText
    {
        internal override string DxfName => "ATTDEF";
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
    }

    public sealed class AttributeReference : DBText
    {
        internal override string DxfName => "ATTRIB";
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }

        /// <summary>Copies the definition's tag, text and look, placed through the block's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attDef, Matrix3d blockTransform)
        {
            Tag = attDef.Tag; TextString = attDef.TextString; Height = attDef.Height; Rotation = attDef.Rotation;
            WidthFactor = attDef.WidthFactor; TextStyleId = attDef.TextStyleId; Layer = attDef.Layer; Invisible = attDef.Invisible;
            Position = attDef.Position; AlignmentPoint = attDef.AlignmentPoint;
            TransformBy(blockTransform);
        }
    }

    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        internal List<ObjectId> Ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public ObjectId AppendAttribute(AttributeReference attr)
        {
            if (_owner.Database == null) throw new InvalidOperationException("eNoDatabase: append the block reference first");
            var id = _owner.Database.Register(attr, _owner.ObjectId);
            Ids.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Ids.Where(i => !i.IsErased).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockReference : Entity, IOwner
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position; BlockTableRecord = blockTableRecord; AttributeCollection = new AttributeCollection(this);
        }
        internal override string DxfName => "INSERT";
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public ObjectId BlockTableRecord { get; set; }
        public AttributeCollection AttributeCollection { get; private set; }
        /// <summary>
        /// This stub always gives false, so no reference here is seen as a dynamic block. AutoCAD
        /// gives true for references to dynamic blocks.
        /// </summary>
        public bool IsDynamicBlock => false;
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public string Name => (BlockTableRecord.Obj as BlockTableRecord)?.Name ?? "";

        public Matrix3d BlockTransform
        {
            get
            {
                var s = ScaleFactors;
                var scale = new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
                var origin = (BlockTableRecord.Obj as BlockTableRecord)?.Origin ?? Point3d.Origin;
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                       * scale * Matrix3d.Displacement(-origin.GetAsVector());
            }
        }

        protected override void CopyDeep() => AttributeCollection = new AttributeCollection(this);

        public override void TransformBy(Matrix3d m)
        {
            var dir = m.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            double f = m.ScaleFactor;
            Position = m.Apply(Position); Rotation = Math.Atan2(dir.Y, dir.X);
            ScaleFactors = new Scale3d(ScaleFactors.X * f, ScaleFactors.Y * f, ScaleFactors.Z * f);
            foreach (var id in AttributeCollection) (id.Obj as Entity)?.TransformBy(m);
        }

        private IEnumerable<Entity> Pieces() =>
            (BlockTableRecord.Obj as BlockTableRecord)?.Select(i => i.Obj).OfType<Entity>() ?? Enumerable.Empty<Entity>();

        public override Extents3d GeometricExtents
        {
            get
            {
                var boxes = new List<Point3d>();
                foreach (var p in Pieces())
                {
                    var c = (Entity)p.Clone(); c.TransformBy(BlockTransform);
                    try { var e = c.GeometricExtents; boxes.Add(e.MinPoint); boxes.Add(e.MaxPoint); } catch { }
                }
                if (boxes.Count == 0) boxes.Add(Position);
                return Extents3d.Of(boxes);
            }
        }

        public override void Explode(DBObjectCollection set)
        {
            foreach (var p in Pieces())
            {
                var c = (Entity)p.Clone(); c.TransformBy(BlockTransform); set.Add(c);
            }
        }

        void IOwner.Forget(ObjectId id) => AttributeCollection.Ids.Remove(id);
        internal override IEnumerable<ObjectId> References() { foreach (var r in base.References()) yield return r; yield return BlockTableRecord; }
    }

    public sealed class Cell
    {
        public string TextString { get; set; } = "";
    }

    public sealed class CellRange
    {
        private readonly Table _t;
        internal CellRange(Table t) { _t = t; }
        public Cell this[int row, int column] =>
            row >= 0 && row < _t.Rows && column >= 0 && column < _t.Columns ? _t.Grid[row, column] : throw new ArgumentOutOfRangeException("eInvalidIndex");
    }

    public sealed class Table : Entity
    {
        internal Cell[,] Grid = new Cell[0, 0];
        public Table() { Cells = new CellRange(this); }
        internal override string DxfName => "ACAD_TABLE";
        public CellRange Cells { get; private set; }
        public int Rows => Grid.GetLength(0);
        public int Columns => Grid.GetLength(1);
        public Point3d Position { get; set; }
        public ObjectId TableStyle { get; set; }
        public double RowHeight { get; private set; } = 1;
        public double ColumnWidth { get; private set; } = 1;
        public void SetSize(int rows, int cols)
        {
            if (rows < 1 || cols < 1) throw new ArgumentException("eInvalidInput");
            var g = new Cell[rows, cols];
            for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) g[r, c] = r < Rows && c < Columns ? Grid[r, c] : new Cell();
            Grid = g;
        }
        public void SetRowHeight(double h) => RowHeight = h;
        public void SetColumnWidth(double w) => ColumnWidth = w;
        /// <summary>
        /// The body is empty in this stub, so no cell sizes or layout are recomputed. AutoCAD's
        /// Table.GenerateLayout rebuilds the table layout from its contents and sizes.
        /// </summary>
        public void GenerateLayout() { }
        protected override void CopyDeep()
        {
            var g = new Cell[Rows, Columns];
            for (int r = 0; r < Rows; r++) for (int c = 0; c < Columns; c++) g[r, c] = new Cell { TextString = Grid[r, c].TextString };
            Grid = g; Cells = new CellRange(this);
        }
        public override void TransformBy(Matrix3d m) { Position = m.Apply(Position); RowHeight *= m.ScaleFactor; ColumnWidth *= m.ScaleFactor; }
        public override Extents3d GeometricExtents => Extents3d.Of(new[] { Position, Position + new Vector3d(Columns * ColumnWidth, -Rows * RowHeight, 0) });
    }

    public abstract class Dimension : Entity
    {
        internal override string DxfName => "DIMENSION";
        public string DimensionText { get; set; } = "";
        public ObjectId DimensionStyle { get; set; }
        public abstract double Measurement { get; }
        internal abstract Point3d[] Points { get; set; }
        public override void TransformBy(Matrix3d m) => Points = Points.Select(m.Apply).ToArray();
        public override Extents3d GeometricExtents => Extents3d.Of(Points);
        public override void Explode(DBObjectCollection set)
        {
            var p = Points;
            for (int i = 0; i + 1 < p.Length; i++) set.Add(new Line(p[i], p[i + 1]) { Layer = Layer });
        }
        internal override IEnumerable<ObjectId> References() { foreach (var r in base.References()) yield return r; if (!DimensionStyle.IsNull) yield return DimensionStyle; }
    }

    public sealed class RotatedDimension : Dimension
    {
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        { Rotation = rotation; Points = new[] { line1Point, line2Point, dimensionLinePoint }; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public double Rotation { get; set; }
        internal override Point3d[] Points { get; set; }
        public override double Measurement => Math.Abs((Points[1] - Points[0]).DotProduct(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0)));
    }

    public sealed class AlignedDimension : Dimension
    {
        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        { Points = new[] { line1Point, line2Point, dimensionLinePoint }; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        internal override Point3d[] Points { get; set; }
        public override double Measurement => Points[0].DistanceTo(Points[1]);
    }

    public sealed class RadialDimension : Dimension
    {
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        { Points = new[] { center, chordPoint }; LeaderLength = leaderLength; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public double LeaderLength { get; set; }
        internal override Point3d[] Points { get; set; }
        public override double Measurement => Points[0].DistanceTo(Points[1]);
    }

    public sealed class DiametricDimension : Dimension
    {
        public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        { Points = new[] { chordPoint, farChordPoint }; LeaderLength = leaderLength; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public double LeaderLength { get; set; }
        internal override Point3d[] Points { get; set; }
        public override double Measurement => Points[0].DistanceTo(Points[1]);
    }

    public sealed class Point3AngularDimension : Dimension
    {
        public Point3AngularDimension(Point3d centerPoint, Point3d xLine1Point, Point3d xLine2Point, Point3d arcPoint, string dimensionText, ObjectId dimensionStyle)
        { Points = new[] { xLine1Point, centerPoint, xLine2Point, arcPoint }; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        internal override Point3d[] Points { get; set; }
        public override double Measurement => (Points[0] - Points[1]).GetAngleTo(Points[2] - Points[1]);
    }

    public sealed class Viewport : Entity
    {
        internal override string DxfName => "VIEWPORT";
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool On { get; set; }
        public double CustomScale { get; set; } = 1.0;
        public override void TransformBy(Matrix3d m) { CenterPoint = m.Apply(CenterPoint); Width *= m.ScaleFactor; Height *= m.ScaleFactor; }
        public override Extents3d GeometricExtents =>
            new Extents3d(CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0));
    }

    public sealed class RasterImageDef : DBObject
    {
        internal override string DxfName => "IMAGEDEF";
        public string SourceFileName { get; set; } = "";
    }

    public sealed class RasterImage : Entity
    {
        internal override string DxfName => "IMAGE";
        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; private set; } = new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public double Width => Orientation.Xaxis.Length;
        public double Height => Orientation.Yaxis.Length;
        public bool SetOrientation(Point3d origin, Vector3d uCorner, Vector3d vOnPlane) { Orientation = new CoordinateSystem3d(origin, uCorner, vOnPlane); return true; }
        public override void TransformBy(Matrix3d m) { var o = Orientation; Orientation = new CoordinateSystem3d(m.Apply(o.Origin), m.Apply(o.Xaxis), m.Apply(o.Yaxis)); }
        public override Extents3d GeometricExtents
        {
            get { var o = Orientation; return Extents3d.Of(new[] { o.Origin, o.Origin + o.Xaxis, o.Origin + o.Yaxis, o.Origin + o.Xaxis + o.Yaxis }); }
        }
    }

    public abstract class UnderlayDefinition : DBObject
    {
        public string SourceFileName { get; set; } = "";
    }

    public sealed class PdfDefinition : UnderlayDefinition { internal override string DxfName => "PDFDEFINITION"; }

    public abstract class UnderlayReference : Entity
    {
        public ObjectId DefinitionId { get; set; }
        public Point3d Position { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        /// <summary>Sheet size of the underlaid page in drawing units.</summary>
        public Vector3d PageSize { get; set; } = new Vector3d(1, 1, 0);
        public override void TransformBy(Matrix3d m) { Position = m.Apply(Position); double f = m.ScaleFactor; ScaleFactors = new Scale3d(ScaleFactors.X * f, ScaleFactors.Y * f, ScaleFactors.Z * f); }
        public override Extents3d GeometricExtents => Extents3d.Of(new[] { Position, Position + new Vector3d(PageSize.X * ScaleFactors.X, PageSize.Y * ScaleFactors.Y, 0) });
    }

    public sealed class PdfReference : UnderlayReference { internal override string DxfName => "PDFUNDERLAY"; }

    /// <summary>An embedded OLE object shown in a rectangle.</summary>
    public sealed class Ole2Frame : Entity
    {
        internal override string DxfName => "OLE2FRAME";
        public Point3d Corner1 { get; set; }
        public Point3d Corner2 { get; set; } = new Point3d(1, 1, 0);
        public override void TransformBy(Matrix3d m) { Corner1 = m.Apply(Corner1); Corner2 = m.Apply(Corner2); }
        public override Extents3d GeometricExtents => Extents3d.Of(new[] { Corner1, Corner2 });
    }
}

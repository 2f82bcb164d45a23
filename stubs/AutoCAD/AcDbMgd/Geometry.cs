// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry types (AcDbMgd.dll): plain vector maths.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        public override string ToString() => $"({X},{Y})";
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public bool IsEqualTo(Point3d p) => DistanceTo(p) <= Tolerance.EqualPoint;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object o) => o is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d GetPerpendicularVector() => Math.Abs(X) < 1e-12 && Math.Abs(Y) < 1e-12 ? XAxis : new Vector3d(-Y, X, 0).GetNormal();
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        /// <summary>Angle of the vector in the plane, counter-clockwise from the plane's X axis.</summary>
        public double AngleOnPlane(Plane plane) { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; }
        public double GetAngleTo(Vector3d v) { double d = Length * v.Length; return d == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d))); }
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
    }

    public struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class Line3d
    {
        public Line3d(Point3d a, Point3d b) { StartPoint = a; EndPoint = b; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
    }

    public sealed class Plane
    {
        /// <summary>
        /// The origin and normal are dropped in this stub, unlike AutoCAD, whose Plane keeps them,
        /// so AngleOnPlane measures from world X and Y whatever plane is passed.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal) { }
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d x, Vector3d y) { Origin = origin; Xaxis = x; Yaxis = y; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
    }

    /// <summary>Row-major 4x4 affine matrix.</summary>
    public struct Matrix3d
    {
        private readonly double[] _m;
        public Matrix3d(double[] data) { if (data == null || data.Length != 16) throw new ArgumentException("16 values needed."); _m = (double[])data.Clone(); }
        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public double this[int r, int c] => M[r * 4 + c];
        public double[] ToArray() => (double[])M.Clone();
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Scaling(double s, Point3d c) =>
            new Matrix3d(new double[] { s, 0, 0, c.X * (1 - s), 0, s, 0, c.Y * (1 - s), 0, 0, s, c.Z * (1 - s), 0, 0, 0, 1 });
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d c)
        {
            var n = axis.GetNormal();
            double cos = Math.Cos(angle), sin = Math.Sin(angle), t = 1 - cos, x = n.X, y = n.Y, z = n.Z;
            var r = new double[]
            {
                t * x * x + cos, t * x * y - sin * z, t * x * z + sin * y, 0,
                t * x * y + sin * z, t * y * y + cos, t * y * z - sin * x, 0,
                t * x * z - sin * y, t * y * z + sin * x, t * z * z + cos, 0,
                0, 0, 0, 1,
            };
            return Displacement(c.GetAsVector()) * new Matrix3d(r) * Displacement(-c.GetAsVector());
        }
        /// <summary>Reflection in the vertical plane through the line.</summary>
        public static Matrix3d Mirroring(Line3d line)
        {
            var d = (line.EndPoint - line.StartPoint).GetNormal();
            double a = d.X, b = d.Y;
            var r = new double[] { 2 * a * a - 1, 2 * a * b, 0, 0, 2 * a * b, 2 * b * b - 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            var p = line.StartPoint.GetAsVector();
            return Displacement(p) * new Matrix3d(r) * Displacement(-p);
        }
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix3d(r);
        }
        internal Point3d Apply(Point3d p) => new Point3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);
        internal Vector3d Apply(Vector3d v) => new Vector3d(
            this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
            this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
            this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);
        /// <summary>Uniform scale factor of the matrix (length of the transformed X axis).</summary>
        internal double ScaleFactor => Apply(Vector3d.XAxis).Length;
        internal bool IsMirror => Apply(Vector3d.XAxis).CrossProduct(Apply(Vector3d.YAxis)).Z < 0;
    }

    public static class Tolerance
    {
        public const double EqualPoint = 1e-10;
    }
}

// Stand-in for Rhino's RhinoCommon (Rhino is a CAD system that is not to be had here): the points,
// vectors, planes and transforms that the plug-in, the host example and the tests use.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }

        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }

        public double DistanceTo(Point3d other) { return (this - other).Length; }

        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3d operator +(Point3d a, Vector3d v) { return new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z); }
        public static Point3d operator -(Point3d a, Vector3d v) { return new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        }
    }

    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }

        public static Vector3d Zero { get { return new Vector3d(0, 0, 0); } }
        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
        public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }

        // Rhino's unset marker value in every coordinate.
        public static Vector3d Unset { get { return new Vector3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308); } }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public bool Unitize()
        {
            double l = Length;
            if (l < 1e-300) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double l = a.Length * b.Length;
            if (l < 1e-300) return 0.0;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, a * b / l)));
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.X, -a.Y, -a.Z); }
        public static double operator *(Vector3d a, Vector3d b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static Vector3d operator *(Vector3d a, double s) { return new Vector3d(a.X * s, a.Y * s, a.Z * s); }
    }

    // Mesh vertices and normals are stored in single precision, as in Rhino.
    public struct Point3f
    {
        public float X, Y, Z;

        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3f
    {
        public float X, Y, Z;

        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Interval
    {
        public double Min, Max;

        /// <summary>
        /// The ends are sorted here, so an interval can never run downward; Rhino's Interval keeps
        /// t0 and t1 in the given order as T0 and T1 and can be decreasing, with Min and Max
        /// derived from them.
        /// </summary>
        public Interval(double t0, double t1) { Min = Math.Min(t0, t1); Max = Math.Max(t0, t1); }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (Point3d p in points)
            {
                Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
                Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
            }
        }

        public static BoundingBox Empty
        {
            get { return new BoundingBox(new Point3d(double.MaxValue, double.MaxValue, double.MaxValue), new Point3d(double.MinValue, double.MinValue, double.MinValue)); }
        }

        public bool IsValid { get { return Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z; } }
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        // Z is the normal; X is any direction square to it (world X for a horizontal plane).
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            ZAxis = normal;
            ZAxis.Unitize();
            XAxis = Vector3d.CrossProduct(Math.Abs(ZAxis.Z) > 0.9 ? Vector3d.YAxis : Vector3d.ZAxis, ZAxis);
            XAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection;
            XAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(xDirection, yDirection);
            ZAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }

        public static Plane WorldXY { get { return new Plane(Point3d.Origin, Vector3d.ZAxis); } }

        // Signed distance along the normal.
        public double DistanceTo(Point3d point) { return (point - Origin) * ZAxis; }
    }

    public struct Transform
    {
        // Row-major 4x4; a null array is the identity.
        private readonly double[] _m;

        private Transform(double[] m) { _m = m; }

        private double M(int row, int col) { return _m == null ? (row == col ? 1.0 : 0.0) : _m[row * 4 + col]; }

        public static Transform Identity { get { return new Transform(null); } }

        public static Transform Translation(double dx, double dy, double dz)
        {
            return new Transform(new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1 });
        }

        // Right-handed rotation by angle (radians) about an axis through centre.
        public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1.0 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            var r = new Transform(new double[]
            {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1
            });
            Point3d moved = r * center;
            return Multiply(Translation(center.X - moved.X, center.Y - moved.Y, center.Z - moved.Z), r);
        }

        // Maps plane a's frame onto plane b's.
        public static Transform PlaneToPlane(Plane a, Plane b)
        {
            Vector3d[] from = { a.XAxis, a.YAxis, a.ZAxis };
            Vector3d[] to = { b.XAxis, b.YAxis, b.ZAxis };
            var m = new double[16];
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    double sum = 0.0;
                    for (int i = 0; i < 3; i++) sum += Get(to[i], row) * Get(from[i], col);
                    m[row * 4 + col] = sum;
                }
            }
            m[15] = 1.0;
            Point3d moved = new Transform(m) * a.Origin;
            m[3] = b.Origin.X - moved.X;
            m[7] = b.Origin.Y - moved.Y;
            m[11] = b.Origin.Z - moved.Z;
            return new Transform(m);
        }

        private static double Get(Vector3d v, int i) { return i == 0 ? v.X : i == 1 ? v.Y : v.Z; }

        // Apply b, then a.
        public static Transform Multiply(Transform a, Transform b)
        {
            var m = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    double sum = 0.0;
                    for (int i = 0; i < 4; i++) sum += a.M(row, i) * b.M(i, col);
                    m[row * 4 + col] = sum;
                }
            }
            return new Transform(m);
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            double w = t.M(3, 0) * p.X + t.M(3, 1) * p.Y + t.M(3, 2) * p.Z + t.M(3, 3);
            return new Point3d(
                (t.M(0, 0) * p.X + t.M(0, 1) * p.Y + t.M(0, 2) * p.Z + t.M(0, 3)) / w,
                (t.M(1, 0) * p.X + t.M(1, 1) * p.Y + t.M(1, 2) * p.Z + t.M(1, 3)) / w,
                (t.M(2, 0) * p.X + t.M(2, 1) * p.Y + t.M(2, 2) * p.Z + t.M(2, 3)) / w);
        }
    }

    public struct Circle
    {
        public Plane Plane;
        public double Radius;

        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    }

    public struct Cylinder
    {
        private readonly Circle _base;
        private readonly double _height;

        public Cylinder(Circle baseCircle, double height) { _base = baseCircle; _height = height; }

        // A 16-sided prism stands in for the round cylinder.
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            // Rhino's Cylinder.ToBrep gives a brep whose side is a true cylindrical surface, so
            // areas, bounding boxes and meshes of this prism differ slightly from Rhino's.
            return Brep.Prism(_base.Plane, _base.Radius, _height, capBottom, capTop);
        }
    }

    public enum PipeCapMode
    {
        None,
        Flat,
        Round
    }

    public abstract class GeometryBase
    {
        public abstract GeometryBase Duplicate();

        // Every point that spans the geometry; its bounding box holds them.
        internal abstract IEnumerable<Point3d> Points();

        // Moves every point; false when the geometry cannot be moved point by point.
        internal abstract bool Map(Func<Point3d, Point3d> move);

        /// <summary>
        /// The accurate flag is ignored, and the box is always the exact box of all points; in
        /// Rhino, passing false may give a looser, estimated box.
        /// </summary>
        public virtual BoundingBox GetBoundingBox(bool accurate)
        {
            return new BoundingBox(Points());
        }

        public virtual bool Transform(Transform xform)
        {
            return Map(p => xform * p);
        }
    }

    public abstract class SpaceMorph
    {
        public abstract Point3d MorphPoint(Point3d point);

        public bool Morph(GeometryBase geometry)
        {
            return geometry != null && geometry.Map(MorphPoint);
        }
    }
}

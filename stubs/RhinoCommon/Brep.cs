// Stand-in for Rhino's RhinoCommon (Rhino is a CAD system that is not to be had here): boundary
// representations whose faces are four-corner (bilinear) surfaces or planar faces trimmed by a polygon.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    // Bilinear through four corners in order around the face: PointAt(0,0), (1,0), (1,1), (0,1).
    public class Surface : GeometryBase
    {
        private Point3d[] _corners;

        protected Surface() { }

        internal Surface(Point3d a, Point3d b, Point3d c, Point3d d) { _corners = new[] { a, b, c, d }; }

        /// <summary>
        /// Domain is 0 to 1 in either direction in this stub, unlike RhinoCommon, where each
        /// surface keeps its own parameter interval.
        /// </summary>
        public Interval Domain(int direction) { return new Interval(0.0, 1.0); }

        public Point3d PointAt(double u, double v)
        {
            Point3d[] k = _corners;
            double wa = (1 - u) * (1 - v), wb = u * (1 - v), wc = u * v, wd = (1 - u) * v;
            return new Point3d(
                wa * k[0].X + wb * k[1].X + wc * k[2].X + wd * k[3].X,
                wa * k[0].Y + wb * k[1].Y + wc * k[2].Y + wd * k[3].Y,
                wa * k[0].Z + wb * k[1].Z + wc * k[2].Z + wd * k[3].Z);
        }

        public Vector3d NormalAt(double u, double v)
        {
            Point3d[] k = _corners;
            Vector3d du = (k[1] - k[0]) * (1 - v) + (k[2] - k[3]) * v;
            Vector3d dv = (k[3] - k[0]) * (1 - u) + (k[2] - k[1]) * u;
            Vector3d n = Vector3d.CrossProduct(du, dv);
            n.Unitize();
            return n;
        }

        public override GeometryBase Duplicate()
        {
            var s = (Surface)MemberwiseClone();
            s._corners = (Point3d[])_corners.Clone();
            return s;
        }

        public virtual Brep ToBrep() { return Brep.CreateFromCornerPoints(_corners[0], _corners[1], _corners[2], _corners[3], 0.0); }

        internal override IEnumerable<Point3d> Points() { return _corners; }

        internal override bool Map(Func<Point3d, Point3d> move)
        {
            for (int i = 0; i < 4; i++) _corners[i] = move(_corners[i]);
            return true;
        }
    }

    // A closed planar polyline pushed along its normal, held as the brep that makes.
    public class Extrusion : Surface
    {
        private Brep _brep;

        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            var face = new BrepFace(planarCurve.Pts.GetRange(0, planarCurve.Pts.Count - 1), false);
            Vector3d n = face.Normal();
            n.Unitize();
            return new Extrusion { _brep = Brep.Slab(face.Loop, face.Loop.ConvertAll(p => p + n * height), false, cap, cap) };
        }

        public override Brep ToBrep() { return (Brep)_brep.Duplicate(); }

        public override GeometryBase Duplicate() { return new Extrusion { _brep = ToBrep() }; }

        internal override IEnumerable<Point3d> Points() { return _brep.Points(); }

        internal override bool Map(Func<Point3d, Point3d> move) { return _brep.Map(move); }
    }

    public class BrepFace
    {
        // The four corners of an untrimmed face, or the trimming polygon of a planar one.
        internal readonly List<Point3d> Loop;

        internal BrepFace(IEnumerable<Point3d> loop, bool isSurface)
        {
            Loop = new List<Point3d>(loop);
            IsSurface = isSurface;
        }

        public bool IsSurface { get; private set; }

        // Faces are built facing the way their own loop turns.
        public bool OrientationIsReversed { get { return false; } }

        public Surface UnderlyingSurface()
        {
            if (IsSurface) return new Surface(Loop[0], Loop[1], Loop[2], Loop[3]);

            // The rectangle of the face's plane that holds the trimming polygon.
            Vector3d n = Normal();
            n.Unitize();
            var pl = new Plane(Loop[0], Loop[1] - Loop[0], Vector3d.CrossProduct(n, Loop[1] - Loop[0]));
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            foreach (Point3d p in Loop)
            {
                double x = (p - pl.Origin) * pl.XAxis, y = (p - pl.Origin) * pl.YAxis;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            Func<double, double, Point3d> at = (x, y) => pl.Origin + pl.XAxis * x + pl.YAxis * y;
            return new Surface(at(x0, y0), at(x1, y0), at(x1, y1), at(x0, y1));
        }

        // Newell's normal: twice the area of a planar loop, along its normal.
        internal Vector3d Normal()
        {
            var n = Vector3d.Zero;
            for (int i = 0; i < Loop.Count; i++)
            {
                Point3d a = Loop[i], b = Loop[(i + 1) % Loop.Count];
                n = n + new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            return n;
        }

        internal double Area()
        {
            if (!IsSurface) return 0.5 * Normal().Length;
            double area = 0.0;
            Mesh m = ToMesh(0.0, 8);
            foreach (MeshFace f in m.Faces.Items)
            {
                area += 0.5 * Vector3d.CrossProduct(m.P(f.B) - m.P(f.A), m.P(f.C) - m.P(f.A)).Length;
                area += 0.5 * Vector3d.CrossProduct(m.P(f.C) - m.P(f.A), m.P(f.D) - m.P(f.A)).Length;
            }
            return area;
        }

        internal bool IsPlanar()
        {
            Vector3d n = Normal();
            n.Unitize();
            foreach (Point3d p in Loop)
            {
                if (Math.Abs((p - Loop[0]) * n) > 1e-9) return false;
            }
            return true;
        }

        // A grid of cells no longer than maxEdge (0: one cell, or at least minCells a side) on an
        // untrimmed face, each side split by its longer edge, so faces that share an edge put the same
        // points on it where their edges across the seam match; a fan from the first corner on a trimmed
        // face (the convex caps built here).
        internal Mesh ToMesh(double maxEdge, int minCells = 1)
        {
            var m = new Mesh();
            if (!IsSurface)
            {
                foreach (Point3d p in Loop) m.Vertices.Add(p);
                for (int i = 1; i + 1 < Loop.Count; i++) m.Faces.AddFace(0, i, i + 1);
                return m;
            }
            Surface s = UnderlyingSurface();
            int nu = Cells(Math.Max(Loop[0].DistanceTo(Loop[1]), Loop[3].DistanceTo(Loop[2])), maxEdge, minCells);
            int nv = Cells(Math.Max(Loop[0].DistanceTo(Loop[3]), Loop[1].DistanceTo(Loop[2])), maxEdge, minCells);
            for (int j = 0; j <= nv; j++)
            {
                for (int i = 0; i <= nu; i++) m.Vertices.Add(s.PointAt((double)i / nu, (double)j / nv));
            }
            for (int j = 0; j < nv; j++)
            {
                for (int i = 0; i < nu; i++)
                {
                    int a = j * (nu + 1) + i;
                    m.Faces.AddFace(a, a + 1, a + nu + 2, a + nu + 1);
                }
            }
            return m;
        }

        private static int Cells(double length, double maxEdge, int minCells)
        {
            if (maxEdge <= 0.0) return minCells;
            return Math.Max(minCells, (int)Math.Ceiling(length / maxEdge - 1e-9));
        }
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        internal readonly List<BrepFace> Items = new List<BrepFace>();

        public int Count { get { return Items.Count; } }
        public BrepFace this[int index] { get { return Items[index]; } }

        public IEnumerator<BrepFace> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }

        public static AreaMassProperties Compute(BrepFace face)
        {
            return new AreaMassProperties { Area = face.Area() };
        }
    }

    public class Brep : GeometryBase
    {
        public Brep() { Faces = new BrepFaceList(); }

        public BrepFaceList Faces { get; private set; }

        // Closed when every edge of every face loop is shared by exactly two faces.
        public bool IsSolid
        {
            get
            {
                var edges = new Dictionary<string, int>();
                foreach (BrepFace f in Faces)
                {
                    for (int i = 0; i < f.Loop.Count; i++)
                    {
                        string a = Key(f.Loop[i]), b = Key(f.Loop[(i + 1) % f.Loop.Count]);
                        string k = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
                        int n;
                        edges.TryGetValue(k, out n);
                        edges[k] = n + 1;
                    }
                }
                foreach (int n in edges.Values)
                {
                    if (n != 2) return false;
                }
                return edges.Count > 0;
            }
        }

        private static string Key(Point3d p)
        {
            return new Point3d(Math.Round(p.X, 9) + 0.0, Math.Round(p.Y, 9) + 0.0, Math.Round(p.Z, 9) + 0.0).ToString();
        }

        private static Brep Of(params BrepFace[] faces)
        {
            var b = new Brep();
            b.Faces.Items.AddRange(faces);
            return b;
        }

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            return Of(new BrepFace(new[] { corner1, corner2, corner3, corner4 }, true));
        }

        // Joins the other brep's faces into this one, as a polysurface.
        public void Append(Brep other)
        {
            foreach (BrepFace f in other.Faces) Faces.Items.Add(new BrepFace(f.Loop, f.IsSurface));
        }

        // A planar face trimmed by the closed polyline; null when the loop is open or not planar.
        public static Brep[] CreatePlanarBreps(Curve inputLoop)
        {
            if (inputLoop == null || !inputLoop.IsClosed) return null;
            var face = new BrepFace(inputLoop.Pts.GetRange(0, inputLoop.Pts.Count - 1), false);
            if (face.Normal().Length < 1e-12 || !face.IsPlanar()) return null;
            return new[] { Of(face) };
        }

        // A planar face moved along its normal; as a solid, the closed slab between its
        // positions at -d (with bothSides) or 0 and +d.
        public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
        {
            // A face that is not planar gives null in this stub, while RhinoCommon offsets curved
            // faces too; the offset tolerance is ignored here.
            if (!face.IsPlanar()) return null;
            Vector3d n = face.Normal();
            n.Unitize();
            var low = new List<Point3d>();
            var high = new List<Point3d>();
            foreach (Point3d p in face.Loop)
            {
                low.Add(p + n * (bothSides ? -offsetDistance : 0.0));
                high.Add(p + n * offsetDistance);
            }
            if (!createSolid) return Of(new BrepFace(high, face.IsSurface));
            return Slab(low, high, face.IsSurface, true, true);
        }

        // Bottom face (turned outward), top face and a four-corner side per loop edge.
        internal static Brep Slab(List<Point3d> low, List<Point3d> high, bool cornerCaps, bool capLow, bool capHigh)
        {
            var b = new Brep();
            for (int i = 0; i < low.Count; i++)
            {
                int j = (i + 1) % low.Count;
                b.Faces.Items.Add(new BrepFace(new[] { low[i], low[j], high[j], high[i] }, true));
            }
            var reversed = new List<Point3d>(low);
            reversed.Reverse();
            if (capLow) b.Faces.Items.Add(new BrepFace(reversed, cornerCaps));
            if (capHigh) b.Faces.Items.Add(new BrepFace(high, cornerCaps));
            return b;
        }

        // A 16-sided prism standing on the plane, along its Z axis.
        internal static Brep Prism(Plane basePlane, double radius, double height, bool capBottom, bool capTop)
        {
            var low = new List<Point3d>();
            var high = new List<Point3d>();
            for (int k = 0; k < 16; k++)
            {
                double a = 2.0 * Math.PI * k / 16;
                Point3d p = basePlane.Origin + basePlane.XAxis * (radius * Math.Cos(a)) + basePlane.YAxis * (radius * Math.Sin(a));
                low.Add(p);
                high.Add(p + basePlane.ZAxis * height);
            }
            return Slab(low, high, false, capBottom, capTop);
        }

        // A straight closed tube from the rail's start to its end (the scaffold rails are lines);
        // any capped mode gets flat caps.
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap,
                                        bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            // Only the rail's two ends count here, and the blending, fit and tolerance arguments
            // are ignored; RhinoCommon sweeps a round section along the whole rail.
            Vector3d along = rail.PointAtEnd - rail.PointAtStart;
            if (along.Length < 1e-12 || radius <= 0.0) return new Brep[0];
            return new[] { Prism(new Plane(rail.PointAtStart, along), radius, along.Length, cap != PipeCapMode.None, cap != PipeCapMode.None) };
        }

        public override GeometryBase Duplicate()
        {
            var b = new Brep();
            b.Append(this);
            return b;
        }

        internal override IEnumerable<Point3d> Points()
        {
            foreach (BrepFace f in Faces)
            {
                foreach (Point3d p in f.Loop) yield return p;
            }
        }

        internal override bool Map(Func<Point3d, Point3d> move)
        {
            foreach (BrepFace f in Faces)
            {
                for (int i = 0; i < f.Loop.Count; i++) f.Loop[i] = move(f.Loop[i]);
            }
            return true;
        }
    }
}

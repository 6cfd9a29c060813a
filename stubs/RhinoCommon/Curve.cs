// Stand-in for Rhino's RhinoCommon (Rhino is a CAD system that is not to be had here): polyline
// curves, and the mesh and brep sections by a plane.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
    }

    // Every curve here is a polyline; as in Rhino, parameter t runs from 0 at its first point to one more at each next point.
    public abstract class Curve : GeometryBase
    {
        internal List<Point3d> Pts;

        protected Curve(IEnumerable<Point3d> points) { Pts = new List<Point3d>(points); }

        public Point3d PointAtStart { get { return Pts[0]; } }
        public Point3d PointAtEnd { get { return Pts[Pts.Count - 1]; } }

        public bool IsClosed { get { return Pts.Count > 3 && PointAtStart.DistanceTo(PointAtEnd) < 1e-12; } }

        public Point3d PointAt(double t)
        {
            int i = Math.Max(0, Math.Min(Pts.Count - 2, (int)Math.Floor(t)));
            return Pts[i] + (Pts[i + 1] - Pts[i]) * (t - i);
        }

        public double GetLength()
        {
            double length = 0.0;
            for (int i = 0; i + 1 < Pts.Count; i++) length += Pts[i].DistanceTo(Pts[i + 1]);
            return length;
        }

        // Parameters of the points that split the curve into segmentCount pieces of equal length.
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            double total = GetLength();
            if (segmentCount < 1 || total <= 0.0) return null;
            var result = new List<double>();
            int seg = 0;
            double before = 0.0;
            for (int k = includeEnds ? 0 : 1; k <= (includeEnds ? segmentCount : segmentCount - 1); k++)
            {
                double want = total * k / segmentCount;
                double len = Pts[seg].DistanceTo(Pts[seg + 1]);
                while (seg < Pts.Count - 2 && before + len < want)
                {
                    before += len;
                    seg++;
                    len = Pts[seg].DistanceTo(Pts[seg + 1]);
                }
                result.Add(seg + (len > 0.0 ? Math.Min(1.0, (want - before) / len) : 0.0));
            }
            return result.ToArray();
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(Pts);
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var c = (Curve)MemberwiseClone();
            c.Pts = new List<Point3d>(Pts);
            return c;
        }

        internal override IEnumerable<Point3d> Points() { return Pts; }

        internal override bool Map(Func<Point3d, Point3d> move)
        {
            for (int i = 0; i < Pts.Count; i++) Pts[i] = move(Pts[i]);
            return true;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }

        public int PointCount { get { return Pts.Count; } }

        public Point3d Point(int index) { return Pts[index]; }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        // Each triangle (quads as two) that the plane crosses gives a segment; segments are chained
        // end to end by position, so an unwelded mesh still gives whole polylines.
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            var segments = new List<Point3d[]>();
            foreach (MeshFace f in mesh.Faces.Items)
            {
                Cut(mesh, plane, f.A, f.B, f.C, segments);
                if (f.IsQuad) Cut(mesh, plane, f.A, f.C, f.D, segments);
            }

            var at = new Dictionary<Point3d, List<int>>();
            for (int s = 0; s < segments.Count; s++)
            {
                foreach (Point3d p in segments[s])
                {
                    List<int> list;
                    if (!at.TryGetValue(p, out list)) at[p] = list = new List<int>();
                    list.Add(s);
                }
            }

            // Open chains start at a loose end; what is left over are closed loops.
            var used = new bool[segments.Count];
            var result = new List<Polyline>();
            for (int pass = 0; pass < 2; pass++)
            {
                for (int s = 0; s < segments.Count; s++)
                {
                    if (used[s]) continue;
                    Point3d start = segments[s][0];
                    if (pass == 0)
                    {
                        if (at[segments[s][1]].Count == 1) start = segments[s][1];
                        else if (at[start].Count != 1) continue;
                    }
                    var line = new Polyline { start };
                    int cur = s;
                    while (cur >= 0)
                    {
                        used[cur] = true;
                        Point3d next = segments[cur][0].Equals(line[line.Count - 1]) ? segments[cur][1] : segments[cur][0];
                        line.Add(next);
                        cur = -1;
                        foreach (int o in at[next])
                        {
                            if (!used[o]) { cur = o; break; }
                        }
                    }
                    result.Add(line);
                }
            }
            return result.ToArray();
        }

        private static void Cut(Mesh mesh, Plane plane, int a, int b, int c, List<Point3d[]> segments)
        {
            var hits = new List<Point3d>();
            int[] v = { a, b, c };
            for (int i = 0; i < 3; i++)
            {
                Point3d p = mesh.P(v[i]), q = mesh.P(v[(i + 1) % 3]);
                double dp = plane.DistanceTo(p), dq = plane.DistanceTo(q);
                if ((dp >= 0) == (dq >= 0)) continue;

                // Work from the lower point of the edge, so both faces of an edge give the same point.
                if (Less(q, p))
                {
                    Point3d t = p; p = q; q = t;
                    double td = dp; dp = dq; dq = td;
                }
                hits.Add(p + (q - p) * (dp / (dp - dq)));
            }
            if (hits.Count == 2 && !hits[0].Equals(hits[1])) segments.Add(hits.ToArray());
        }

        private static bool Less(Point3d p, Point3d q)
        {
            return p.X != q.X ? p.X < q.X : p.Y != q.Y ? p.Y < q.Y : p.Z < q.Z;
        }

        // The section of each face: one curve per face that the plane crosses.
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            var curves = new List<Curve>();
            foreach (BrepFace face in brep.Faces)
            {
                Mesh m = face.ToMesh(0.0, face.IsPlanar() ? 1 : 16);
                foreach (Polyline pl in MeshPlane(m, plane))
                {
                    if (pl.Count >= 2) curves.Add(new PolylineCurve(pl));
                }
            }
            intersectionCurves = curves.ToArray();
            intersectionPoints = new Point3d[0];
            return true;
        }
    }
}

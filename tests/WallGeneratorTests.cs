using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace ClimbingWallGenerator.Tests
{
    public class WallGeneratorTests
    {
        // The skin point nearest to p, with the normal of the triangle it lies on.
        private static Tuple<Point3d, Vector3d> Nearest(Mesh skin, Point3d p)
        {
            Tuple<Point3d, Vector3d> best = null;
            double bestD = double.MaxValue;
            for (int i = 0; i < skin.Faces.Count; i++)
            {
                MeshFace f = skin.Faces[i];
                Point3d a = new Point3d(skin.Vertices[f.A]), b = new Point3d(skin.Vertices[f.B]), c = new Point3d(skin.Vertices[f.C]);
                Vector3d n = Vector3d.CrossProduct(b - a, c - a);
                n.Unitize();
                Point3d q = p - n * ((p - a) * n);
                bool inside = Vector3d.CrossProduct(b - a, q - a) * n > -1e-6
                              && Vector3d.CrossProduct(c - b, q - b) * n > -1e-6
                              && Vector3d.CrossProduct(a - c, q - c) * n > -1e-6;
                if (inside && p.DistanceTo(q) < bestD)
                {
                    bestD = p.DistanceTo(q);
                    best = Tuple.Create(q, n);
                }
            }
            return best;
        }

        [Fact]
        public void FlatSurfaceGivesATriangleSkinWithBoltsOnIt()
        {
            Host.NewDocument();
            var wall = Host.Wall01(Host.Wall(Host.Flat));

            Mesh skin = Host.Out<Mesh>(wall, "FacetedMesh").Single();
            Assert.All(Enumerable.Range(0, skin.Faces.Count), i => Assert.False(skin.Faces[i].IsQuad));
            List<Point3d> bolts = Host.Out<Point3d>(wall, "BoltPts");
            List<Plane> planes = Host.Out<Plane>(wall, "BoltPlanes");
            Assert.Equal(240, bolts.Count);
            Assert.Equal(bolts.Count, planes.Count);
            for (int i = 0; i < bolts.Count; i++)
            {
                Tuple<Point3d, Vector3d> onSkin = Nearest(skin, bolts[i]);
                Assert.True(bolts[i].DistanceTo(onSkin.Item1) < 1e-4);
                Assert.True(Math.Abs(planes[i].ZAxis * onSkin.Item2) > 0.9999);
                Assert.True(planes[i].Origin.DistanceTo(bolts[i]) < 1e-9);
            }

            // The thick wall is closed and wound one way: each edge is walked once in each direction.
            Mesh thick = Host.Out<Mesh>(wall, "ThickWall").Single();
            var edges = new HashSet<Tuple<int, int>>();
            for (int i = 0; i < thick.Faces.Count; i++)
            {
                MeshFace f = thick.Faces[i];
                Assert.True(edges.Add(Tuple.Create(f.A, f.B)) & edges.Add(Tuple.Create(f.B, f.C)) & edges.Add(Tuple.Create(f.C, f.A)));
            }
            Assert.All(edges, e => Assert.Contains(Tuple.Create(e.Item2, e.Item1), edges));

            string info = Host.Out<string>(wall, "Info").Single();
            Assert.StartsWith("Facets: 4 x 4 (32 triangles), panels about 5.00 x 3.00", info);
            Assert.Contains("Bolts: 240 (20 x 12 grid, staggered)", info);
            Assert.EndsWith("\n" + TrialBuild.Notice, info);
            Assert.Contains(TrialBuild.FullVersionUrl, TrialBuild.Notice);
        }

        [Fact]
        public void AnotherSeedMovesTheFacetPoints()
        {
            Host.NewDocument();
            List<Point3d> one = Host.Out<Point3d>(Host.Wall01(Host.Wall(Host.Flat), 1), "OffsetPts");
            List<Point3d> again = Host.Out<Point3d>(Host.Wall01(Host.Wall(Host.Flat), 1), "OffsetPts");
            List<Point3d> two = Host.Out<Point3d>(Host.Wall01(Host.Wall(Host.Flat), 2), "OffsetPts");

            Assert.Equal(one, again);
            Assert.Equal(one.Count, two.Count);
            Assert.Contains(Enumerable.Range(0, one.Count), i => one[i].DistanceTo(two[i]) > 1e-6);
        }

        [Fact]
        public void FoldedPolysurfaceGivesOneWeldedSkinWithBoltsOnBothFaces()
        {
            Host.NewDocument();
            var wall = Host.Wall01(Host.Wall(
                Host.Face("0,0,0 10,0,0 10,0,12 0,0,12"), Host.Face("10,0,0 18,-6,0 18,-6,12 10,0,12")));

            // Faces joined where they share a corner position: one piece, no gap along the fold.
            Mesh skin = Host.Out<Mesh>(wall, "FacetedMesh").Single();
            var group = Enumerable.Range(0, skin.Faces.Count).ToArray();
            Func<int, int> root = null;
            root = i => group[i] == i ? i : root(group[i]);
            var firstAt = new Dictionary<string, int>();
            for (int i = 0; i < skin.Faces.Count; i++)
            {
                MeshFace f = skin.Faces[i];
                foreach (int v in new[] { f.A, f.B, f.C })
                {
                    Point3f p = skin.Vertices[v];
                    string key = string.Format("{0:0.0000},{1:0.0000},{2:0.0000}", p.X, p.Y, p.Z);
                    int other;
                    if (firstAt.TryGetValue(key, out other)) group[root(i)] = root(other);
                    else firstAt[key] = i;
                }
            }
            Assert.Single(Enumerable.Range(0, skin.Faces.Count).Select(root).Distinct());

            List<Point3d> bolts = Host.Out<Point3d>(wall, "BoltPts");
            Assert.Contains(bolts, p => p.X < 9.0);
            Assert.Contains(bolts, p => p.X > 11.0);
            string info = Host.Out<string>(wall, "Info").Single();
            Assert.StartsWith("Polysurface wall: 2 brep face(s)", info);

            // Each strut from the surface ends on the thick wall's inner skin, along the fold too.
            Mesh thick = Host.Out<Mesh>(wall, "ThickWall").Single();
            List<Curve> scaffold = Host.Out<Curve>(wall, "ScaffoldLines");
            Assert.All(scaffold, l => Assert.True(
                scaffold.Any(s => s.PointAtStart.DistanceTo(l.PointAtEnd) < 1e-9)
                || Enumerable.Range(0, thick.Vertices.Count).Any(i => new Point3d(thick.Vertices[i]).DistanceTo(l.PointAtEnd) < 1e-4)));
            Assert.EndsWith("\n" + TrialBuild.Notice, info);
        }

        [Fact]
        public void NoSurfaceAsksForOne()
        {
            Host.NewDocument();
            var wall = Host.Solve(new WallGeneratorComponent());

            Assert.Equal("No surface. Wire one flat surface into Srf.", Host.Out<string>(wall, "Info").Single());
            Assert.Empty(Host.Out<Mesh>(wall, "FacetedMesh"));
            Assert.Empty(Host.Out<Point3d>(wall, "BoltPts"));
        }
    }
}

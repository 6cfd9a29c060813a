using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace ClimbingWallGenerator.Tests
{
    public class SectionsTests
    {
        private static readonly Point3d[][] Fold =
        {
            Host.Face("0,0,0 10,0,0 10,0,12 0,0,12"), Host.Face("10,0,0 18,-6,0 18,-6,12 10,0,12")
        };

        private static List<Point3d> Points(Curve c)
        {
            Polyline pl;
            c.TryGetPolyline(out pl);
            return pl;
        }

        // A flat skin of two triangles through four corners.
        private static Mesh Skin(params Point3d[] corners)
        {
            var m = new Mesh();
            foreach (Point3d p in corners) m.Vertices.Add(p);
            m.Faces.AddFace(0, 1, 2);
            m.Faces.AddFace(0, 2, 3);
            return m;
        }

        // 04 on 01's skin of the wall, with the wall as BaseSrf when asked.
        private static SectionsComponent OnWall(Point3d[][] faces, bool baseSrf)
        {
            Host.NewDocument();
            Brep wall = Host.Wall(faces);
            var sections = new SectionsComponent();
            Host.Wire(Host.Wall01(wall), "FacetedMesh", sections, "FacetedMesh");
            if (baseSrf) Host.Set(sections, "BaseSrf", wall);
            return Host.Solve(sections);
        }

        [Fact]
        public void FlatWallSectionsEachGetAClosedInfillProfileSurfaceAndSolid()
        {
            SectionsComponent sections = OnWall(new[] { Host.Flat }, true);

            List<Curve> cuts = Host.Out<Curve>(sections, "SectionCrves");
            List<Plane> planes = Host.Out<Plane>(sections, "SectionPlanes");
            List<Curve> infill = Host.Out<Curve>(sections, "InfillCrves");
            Assert.Equal(5, cuts.Count);
            Assert.Equal(new[] { "W0 M0 S0", "W0 M0 S1", "W0 M0 S2", "W0 M0 S3", "W0 M0 S4" }, Host.Out<string>(sections, "SectionTags"));
            Assert.Equal(5, infill.Count);
            for (int i = 0; i < cuts.Count; i++)
            {
                Assert.All(Points(cuts[i]), p => Assert.True(Math.Abs(planes[i].DistanceTo(p)) < 1e-9));
                Assert.True(cuts[i].GetLength() >= 12.0);
                Assert.True(infill[i].IsClosed);
                Assert.All(Points(infill[i]), p => Assert.True(Math.Abs(planes[i].DistanceTo(p)) < 1e-9));
            }
            Assert.Equal(5, Host.Out<Brep>(sections, "InfillSurfaces").Count);
            List<Brep> solids = Host.Out<Brep>(sections, "InfillSolids");
            Assert.Equal(5, solids.Count);
            Assert.All(solids, b => Assert.True(b.IsSolid));
            Assert.Contains("Wall 0 mesh 0: 5 sections at 4.00 spacing, cut in the OG plane normal direction per face, 5 infill profiles", Host.Out<string>(sections, "Info").Single());
        }

        [Fact]
        public void ThicknessSetsTheWallChainBack()
        {
            foreach (double thickness in new[] { 0.0, 0.05 })
            {
                Host.NewDocument();
                var sections = new SectionsComponent();
                Host.Set(sections, "FacetedMesh", Skin(Host.Face("0,-0.2,0 20,-0.2,0 20,-0.2,12 0,-0.2,12")));
                Host.Set(sections, "BaseSrf", Host.Wall(Host.Flat));
                Host.Set(sections, "Thickness", thickness);
                Host.Solve(sections);

                List<Curve> infill = Host.Out<Curve>(sections, "InfillCrves");
                Assert.Equal(5, infill.Count);
                Assert.All(infill, c => Assert.Equal(-0.2 + thickness, Points(c).Min(p => p.Y), 6));
            }
        }

        [Fact]
        public void WithoutBaseSrfThereAreSectionsOnly()
        {
            SectionsComponent sections = OnWall(new[] { Host.Flat }, false);

            Assert.NotEmpty(Host.Out<Curve>(sections, "SectionCrves"));
            Assert.Empty(Host.Out<Curve>(sections, "InfillCrves"));
            Assert.Contains("No BaseSrf wired: sections only, no infill profiles.", Host.Out<string>(sections, "Info").Single());
        }

        [Fact]
        public void AMeshThatNoFaceMatchesIsCutSquareToItsBottomEdge()
        {
            Host.NewDocument();
            var sections = new SectionsComponent();
            Host.Set(sections, "FacetedMesh", Skin(Host.Face("0,0,0 0,8,0 0,8,6 0,0,6")));
            Host.Set(sections, "BaseSrf", Host.Wall(Host.Flat));
            Host.Solve(sections);

            List<Plane> planes = Host.Out<Plane>(sections, "SectionPlanes");
            Assert.Equal(2, planes.Count);
            Assert.All(planes, pl => Assert.Equal(1.0, Math.Abs(pl.ZAxis * Vector3d.YAxis), 9));
            Assert.Contains("cut perpendicular to the bottom edge (fallback)", Host.Out<string>(sections, "Info").Single());
        }

        [Fact]
        public void PolysurfaceWallGetsAFamilyOfCutsPerFace()
        {
            SectionsComponent sections = OnWall(Fold, true);

            List<Vector3d> normals = Host.Out<Plane>(sections, "SectionPlanes").Select(p => p.ZAxis).ToList();
            Assert.Contains(normals, n => Math.Abs(n * Vector3d.XAxis) > 0.999);
            Vector3d along = new Vector3d(8, -6, 0) * 0.1;
            Assert.Contains(normals, n => Math.Abs(n * along) > 0.999);
            Assert.Equal(normals.Count, Host.Out<Brep>(sections, "InfillSolids").Count);
        }

        [Fact]
        public void NoFacetedMeshIsReported()
        {
            Host.NewDocument();
            Assert.Equal("No FacetedMesh input.", Host.Out<string>(Host.Solve(new SectionsComponent()), "Info").Single());
        }
    }
}

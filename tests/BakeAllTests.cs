using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace ClimbingWallGenerator.Tests
{
    public class BakeAllTests
    {
        // 06 wired to 01, 02 and 04 on a flat wall, as the example definition wires them.
        private static BakeAllComponent Chain(out List<Color> routeColours)
        {
            Brep wall = Host.Wall(Host.Flat);
            WallGeneratorComponent wall01 = Host.Wall01(wall);
            var holds = new HoldsAndRoutesComponent();
            Host.Wire(wall01, "BoltPts", holds, "BoltPts");
            Host.Wire(wall01, "BoltPlanes", holds, "BoltPlanes");
            Host.Set(holds, "HoldLibrary", Host.Box(0.3, 0.2, 0.1), Host.Box(0.2, 0.2, 0.2));
            routeColours = Host.Out<Color>(Host.Solve(holds), "RouteColors");
            var sections = new SectionsComponent();
            Host.Wire(wall01, "FacetedMesh", sections, "FacetedMesh");
            Host.Set(sections, "BaseSrf", wall);
            Host.Solve(sections);

            var bake = new BakeAllComponent();
            Host.Wire(wall01, "ThickWall", bake, "ThickWall");
            Host.Wire(holds, "PreviewMeshes", bake, "HoldMeshes");
            Host.Wire(holds, "HoldColors", bake, "HoldColors");
            Host.Wire(sections, "InfillSolids", bake, "InfillSolids");
            return bake;
        }

        private static string Info(BakeAllComponent bake) { return Host.Out<string>(Host.Solve(bake), "Info").Single(); }

        private static RhinoObject[] Objects(RhinoDoc doc, string layer)
        {
            int index = doc.Layers.FindName(layer).Index;
            return doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Where(o => o.Attributes.LayerIndex == index).ToArray();
        }

        [Fact]
        public void BakeNamesWallsHoldsAndInfillOnTheirLayersInRouteColours()
        {
            RhinoDoc doc = Host.NewDocument();
            List<Color> routeColours;
            BakeAllComponent bake = Chain(out routeColours);
            Assert.Equal("Idle. Press BAKE ALL to bake. Ready: 1 wall item(s), 72 hold(s), 5 infill solid(s).", Info(bake));
            Assert.Equal(0, doc.Layers.Count);

            Host.Set(bake, "Bake", true);
            Assert.StartsWith("Baked 1 wall(s) [thick wall mesh from 01] -> CW_Baked_Walls and 72 hold(s) -> CW_Baked_Holds and 5 infill solid(s) -> CW_Baked_Infill", Info(bake));

            Assert.Equal(new[] { "CWBAKE_Wall_0" }, Objects(doc, "CW_Baked_Walls").Select(o => o.Name));
            Assert.IsType<Mesh>(Objects(doc, "CW_Baked_Walls")[0].Geometry);
            Assert.Equal(Enumerable.Range(0, 5).Select(s => "CWBAKE_Infill_W0_S0" + s), Objects(doc, "CW_Baked_Infill").Select(o => o.Name));
            RhinoObject[] holds = Objects(doc, "CW_Baked_Holds");
            Assert.Equal(Enumerable.Range(0, 6).SelectMany(r => Enumerable.Range(0, 12).Select(h => "CWBAKE_R" + r + "_H" + h)), holds.Select(o => o.Name));
            foreach (RhinoObject hold in holds)
            {
                Color route = routeColours[int.Parse(hold.Name.Substring(8, 1))];
                Assert.Equal(ObjectColorSource.ColorFromObject, hold.Attributes.ColorSource);
                Assert.Equal(route, hold.Attributes.ObjectColor);
                var mesh = (Mesh)hold.Geometry;
                Assert.Equal(mesh.Vertices.Count, mesh.VertexColors.Count);
                Assert.All(Enumerable.Range(0, mesh.VertexColors.Count), i => Assert.Equal(route, mesh.VertexColors[i]));
            }
        }

        [Fact]
        public void SecondBakeReplacesTheFirstAndLeavesOtherObjects()
        {
            RhinoDoc doc = Host.NewDocument();
            List<Color> routeColours;
            BakeAllComponent bake = Chain(out routeColours);
            Host.Set(bake, "Bake", true);
            Info(bake);
            int mine = doc.Layers.Add(new Layer { Name = "Mine" });
            doc.Objects.AddMesh(Host.Box(1, 1, 1), new ObjectAttributes { LayerIndex = doc.Layers.FindName("CW_Baked_Walls").Index, Name = "Sketch" });
            doc.Objects.AddMesh(Host.Box(1, 1, 1), new ObjectAttributes { LayerIndex = mine, Name = "CWBAKE_Mine" });

            Assert.EndsWith("Replaced 78 object(s) from the previous bake.", Info(bake));
            string[] names = doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Select(o => o.Name).ToArray();
            Assert.Equal(80, names.Length);
            Assert.Contains("Sketch", names);
            Assert.Contains("CWBAKE_Mine", names);
            Assert.Equal(4, doc.Layers.Count);
        }

        [Fact]
        public void HoledWallNothingToBakeAndNoDocument()
        {
            RhinoDoc doc = Host.NewDocument();
            var bake = new BakeAllComponent();
            Host.Set(bake, "Bake", true);
            Assert.StartsWith("Nothing to bake yet", Info(bake));
            Assert.Equal(0, doc.Layers.Count);

            Host.Set(bake, "ThickWall", Host.Box(1, 1, 1));
            Host.Set(bake, "HoledWall", Host.Wall(Host.Flat));
            Assert.StartsWith("Baked 1 wall(s) [holed wall from 04]", Info(bake));
            Assert.IsType<Brep>(Objects(doc, "CW_Baked_Walls").Single().Geometry);

            RhinoDoc.ActiveDoc = null;
            Assert.StartsWith("Idle.", Info(bake));
            Assert.Equal(new[] { "No active Rhino document to bake into." }, bake.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }
    }
}

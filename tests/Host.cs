using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Xunit;

// The Rhino document, the Grasshopper instances and the plug-in's menu flag are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClimbingWallGenerator.Tests
{
    // Wires and solves components as the Grasshopper canvas does.
    internal static class Host
    {
        public static readonly Point3d[] Flat = Face("0,0,0 20,0,0 20,0,12 0,0,12");

        public static Point3d[] Face(string corners)
        {
            return corners.Split(' ').Select(p => p.Split(',').Select(double.Parse).ToArray())
                .Select(v => new Point3d(v[0], v[1], v[2])).ToArray();
        }

        // One face, or a polysurface of several.
        public static Brep Wall(params Point3d[][] faces)
        {
            Brep wall = null;
            foreach (Point3d[] f in faces)
            {
                Brep b = Brep.CreateFromCornerPoints(f[0], f[1], f[2], f[3], 0.001);
                if (wall == null) wall = b;
                else wall.Append(b);
            }
            return wall;
        }

        public static RhinoDoc NewDocument()
        {
            RhinoDoc.ActiveDoc = new RhinoDoc();
            return RhinoDoc.ActiveDoc;
        }

        private static IGH_Param In(GH_Component c, string name) { return c.Params.Input.Single(p => p.Name == name); }

        public static void Set(GH_Component c, string input, params object[] items)
        {
            In(c, input).ClearData();
            for (int i = 0; i < items.Length; i++) In(c, input).AddVolatileData(new GH_Path(0), i, items[i]);
        }

        public static void Wire(GH_Component from, string output, GH_Component to, string input)
        {
            In(to, input).AddSource(from.Params.Output.Single(p => p.Name == output));
        }

        public static T Solve<T>(T c) where T : GH_Component
        {
            c.CollectData();
            c.ComputeData();
            return c;
        }

        // The output's items per branch, unwrapped from their goo.
        public static List<List<T>> Branches<T>(GH_Component c, string output)
        {
            GH_Structure<IGH_Goo> data = c.Params.Output.Single(p => p.Name == output).VolatileData;
            return data.Paths.Select(p => data.get_Branch(p).Select(g => g is T ? (T)(object)g : (T)g.ScriptVariable()).ToList()).ToList();
        }

        public static List<T> Out<T>(GH_Component c, string output)
        {
            return Branches<T>(c, output).SelectMany(b => b).ToList();
        }

        public static WallGeneratorComponent Wall01(Brep wall, int seed = 0)
        {
            var c = new WallGeneratorComponent();
            Set(c, "Srf", wall);
            if (seed != 0) Set(c, "Seed", seed);
            return Solve(c);
        }

        // A closed box hold standing on the origin.
        public static Mesh Box(double x, double y, double z)
        {
            var m = new Mesh();
            foreach (double pz in new[] { 0.0, z })
            {
                m.Vertices.Add(new Point3d(0, 0, pz));
                m.Vertices.Add(new Point3d(x, 0, pz));
                m.Vertices.Add(new Point3d(x, y, pz));
                m.Vertices.Add(new Point3d(0, y, pz));
            }
            m.Faces.AddFace(0, 3, 2, 1);
            m.Faces.AddFace(4, 5, 6, 7);
            for (int i = 0; i < 4; i++) m.Faces.AddFace(i, (i + 1) % 4, (i + 1) % 4 + 4, i + 4);
            return m;
        }
    }
}

/*
 * Drives a Grasshopper plug-in from the command line and prints what each step produces. It parses
 * the options, loads the plug-in assembly from the executable's folder, and creates its assembly
 * info, components and priority loaders by reflection. It then shows a document editor and builds
 * one Brep from the given faces in a new active Rhino document. Four components are looked up by
 * nickname in a shared dictionary, fed with AddVolatileData and wired with Wire. Each is solved by
 * Solve only after its sources, because CollectData copies whatever the sources hold at that
 * moment. Finally it lists every document layer with the names of the objects on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ClimbingWallHost
{
    // Does Grasshopper's part: loads the plug-in, runs its priority loader, opens the editor with its
    // canvas, then wires 01 -> 02 -> 04 -> 06 on the user's input, solves them and prints what they output.
    //   --open-example       click Climbing Wall > Open Example Definition
    //   --face "x,y,z x,y,z x,y,z x,y,z"   a wall face, corners in order around it (repeat for a polysurface)
    //   --seed N             into 01's and 02's Seed
    //   --spacing S          into 04's Spacing
    //   --bake               one press of BAKE ALL (repeat to press again)
    internal static class Program
    {
        /// <summary>
        /// Every number is parsed and formatted with the invariant culture. A value such as "1.5"
        /// then reads the same under any system locale, and the comma stays free as the coordinate
        /// separator in --face.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Windows Forms expects the thread that shows the editor window to be a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            bool openExample = false;
            int bakes = 0;
            string seed = null, spacing = null;
            var faces = new List<Point3d[]>();
            // Each value option reads the argument after it through args[++i] and skips it in the
            // loop, so an option given last without a value throws IndexOutOfRangeException.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--open-example": openExample = true; break;
                    // Each --bake adds one press, so "--bake --bake" gives bakes = 2.
                    case "--bake": bakes++; break;
                    case "--seed": seed = args[++i]; break;
                    case "--spacing": spacing = args[++i]; break;
                    case "--face": faces.Add(ParseFace(args[++i])); break;
                    // An unknown option stops the run with exit code 2 before the assembly is
                    // loaded.
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        return 2;
                }
            }

            // The plug-in must sit next to the executable, because the path is built from the
            // application base directory.
            Assembly gha = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClimbingWallGenerator.gha"));
            // Abstract types are dropped so that every type picked below can be passed to
            // Activator.CreateInstance.
            Type[] types = gha.GetTypes().Where(t => !t.IsAbstract).ToArray();
            // Single throws unless the assembly holds exactly one concrete GH_AssemblyInfo type.
            var info = (GH_AssemblyInfo)Activator.CreateInstance(types.Single(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)));
            Console.WriteLine("{0} {1}", info.Name, info.Version);
            Console.WriteLine("Author: {0} ({1})", info.AuthorName, info.AuthorContact);
            Console.WriteLine(info.Description);
            var components = new Dictionary<string, GH_Component>();
            // Components are created in ordinal name order, so the printout order is stable.
            foreach (GH_Component c in types.Where(t => typeof(GH_Component).IsAssignableFrom(t))
                .Select(t => (GH_Component)Activator.CreateInstance(t)).OrderBy(c => c.Name, StringComparer.Ordinal))
            {
                // The key is the nickname. A later component with the same nickname replaces an
                // earlier one in the dictionary.
                components[c.NickName] = c;
                Console.WriteLine("Component {0} [{1}] in {2} > {3}, icon {4}x{5}", c.Name, c.NickName, c.Category, c.SubCategory,
                    c.Icon_24x24.Width, c.Icon_24x24.Height);
                Console.WriteLine("  in:  " + string.Join(", ", c.Params.Input.Select(p => p.Name)));
                Console.WriteLine("  out: " + string.Join(", ", c.Params.Output.Select(p => p.Name)));
            }
            foreach (Type t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
            {
                // Each priority loader is created and run once, and its GH_LoadingInstruction is
                // printed.
                Console.WriteLine("Priority load: " + ((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad());
            }

            var editor = new GH_DocumentEditor();
            editor.Show();
            // Processes pending window messages once so the shown editor is in place before its
            // menu strip is read.
            Application.DoEvents();
            Console.WriteLine("Menu bar:");
            // The foreach casts every top-level item to ToolStripMenuItem, so an item of another
            // type in the menu bar throws InvalidCastException.
            foreach (ToolStripMenuItem menu in editor.MainMenuStrip.Items)
            {
                Console.WriteLine("  {0}: {1}", menu.Text, string.Join(", ", menu.DropDownItems.Cast<ToolStripItem>().Select(m => m.Text)));
            }
            if (openExample)
            {
                foreach (ToolStripMenuItem menu in editor.MainMenuStrip.Items)
                {
                    foreach (ToolStripItem item in menu.DropDownItems)
                    {
                        // Both the menu text and the item text must match exactly. Every matching
                        // item is clicked.
                        if (menu.Text == "Climbing Wall" && item.Text == "Open Example Definition") item.PerformClick();
                    }
                }
                // Prints "(none opened)" when the active canvas holds no document after the click.
                GH_Document opened = Instances.ActiveCanvas.Document;
                Console.WriteLine("Example definition: " + (opened == null ? "(none opened)" : opened.FilePath));
            }

            // The new document must be active before the faces are built, because their tolerance
            // comes from it. Block definitions, layers and objects are later read back from the
            // same document.
            RhinoDoc.ActiveDoc = new RhinoDoc();
            Brep wall = null;
            foreach (Point3d[] f in faces)
            {
                // Only the first four points of a face are used. ParseFace returns as many points
                // as it finds, so a face with fewer than four throws and extra points are ignored.
                Brep face = Brep.CreateFromCornerPoints(f[0], f[1], f[2], f[3], RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                // The first face becomes the wall and later faces are appended into it, giving one
                // polysurface. With no --face the wall stays null, and the Srf and BaseSrf inputs
                // are left empty.
                if (wall == null) wall = face;
                else wall.Append(face);
            }

            // Indexing throws KeyNotFoundException if the plug-in has no component with one of
            // these nicknames.
            GH_Component wallGen = components["WallGenerator"], holds = components["HoldsAndRoutes"];
            GH_Component sections = components["Sections"], bakeAll = components["BakeAll"];
            if (wall != null) Input(wallGen, "Srf").AddVolatileData(new GH_Path(0), 0, wall);
            // The same seed string goes into both components. int.Parse throws on a value that is
            // not an integer, such as "3.5".
            if (seed != null) Input(wallGen, "Seed").AddVolatileData(new GH_Path(0), 0, int.Parse(seed, Inv));
            // This solve must come before the wiring below, because downstream components copy
            // this output when they collect data.
            Solve(wallGen);

            Wire(wallGen, "BoltPts", holds, "BoltPts");
            Wire(wallGen, "BoltPlanes", holds, "BoltPlanes");
            // Two sample holds share branch {0} at indices 0 and 1: a 0.3 by 0.2 by 0.1 box and a
            // pyramid on a 0.25 square base, 0.15 high.
            Input(holds, "HoldLibrary").AddVolatileData(new GH_Path(0), 0, Box(0.3, 0.2, 0.1));
            Input(holds, "HoldLibrary").AddVolatileData(new GH_Path(0), 1, Pyramid(0.25, 0.15));
            if (seed != null) Input(holds, "Seed").AddVolatileData(new GH_Path(0), 0, int.Parse(seed, Inv));
            Solve(holds);
            // Each route colour is expected to be GH_Colour and prints as "r,g,b". Any other item
            // type makes the cast throw.
            Console.WriteLine("Route colours: " + string.Join(" ", Items(holds, "RouteColors").Select(g => Rgb(((GH_Colour)g).Value))));
            var idefs = RhinoDoc.ActiveDoc.InstanceDefinitions;
            // Read after the holds solve, so it shows any block definitions that solve added to
            // the document.
            Console.WriteLine("Block definitions: " + string.Join(", ", Enumerable.Range(0, idefs.Count).Select(i => idefs[i].Name)));

            Wire(wallGen, "FacetedMesh", sections, "FacetedMesh");
            // The same Brep instance is passed to both components, so a change one makes to it is
            // seen by the other.
            if (wall != null) Input(sections, "BaseSrf").AddVolatileData(new GH_Path(0), 0, wall);
            if (spacing != null) Input(sections, "Spacing").AddVolatileData(new GH_Path(0), 0, double.Parse(spacing, Inv));
            Solve(sections);

            Wire(wallGen, "ThickWall", bakeAll, "ThickWall");
            Wire(holds, "PreviewMeshes", bakeAll, "HoldMeshes");
            Wire(holds, "HoldColors", bakeAll, "HoldColors");
            Wire(sections, "InfillSolids", bakeAll, "InfillSolids");
            // The loop always solves at least once. With no --bake, BakeAll runs once with Bake
            // unset; with two --bake options, it runs twice, each time with Bake set to true at
            // index 0.
            for (int press = 0; press < Math.Max(1, bakes); press++)
            {
                if (bakes > 0) Input(bakeAll, "Bake").AddVolatileData(new GH_Path(0), 0, true);
                Solve(bakeAll);
            }
            var layers = RhinoDoc.ActiveDoc.Layers;
            // One snapshot of all objects, taken after every bake press.
            RhinoObject[] objects = RhinoDoc.ActiveDoc.Objects.GetObjectList(new ObjectEnumeratorSettings()).ToArray();
            for (int i = 0; i < layers.Count; i++)
            {
                // An object counts for a layer when its layer index equals that layer's Index. A
                // null object name joins as an empty string.
                string[] names = objects.Where(o => o.Attributes.LayerIndex == layers[i].Index).Select(o => o.Name).ToArray();
                Console.WriteLine("Layer {0}: {1} object(s): {2}", layers[i].Name, names.Length, string.Join(", ", names));
            }
            // The exit code is 0 even when a component reported warnings or errors.
            editor.Close();
            return 0;
        }

        /// <summary>
        /// Splits on spaces into points, and each point on commas into numbers. For example, "0,0,0
        /// 1,0,0 1,0,1 0,0,1" gives four points. A token with fewer than three numbers throws, and
        /// a fourth number is ignored.
        /// </summary>
        private static Point3d[] ParseFace(string text)
        {
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(',').Select(v => double.Parse(v, Inv)).ToArray())
                .Select(v => new Point3d(v[0], v[1], v[2])).ToArray();
        }

        /// <summary>
        /// Single throws when no parameter, or more than one, has that name. Output does the same.
        /// </summary>
        private static IGH_Param Input(GH_Component c, string name) { return c.Params.Input.Single(p => p.Name == name); }

        private static IGH_Param Output(GH_Component c, string name) { return c.Params.Output.Single(p => p.Name == name); }

        /// <summary>
        /// Only records the link. No data moves until the receiving component's CollectData runs.
        /// </summary>
        private static void Wire(GH_Component from, string output, GH_Component to, string input)
        {
            Input(to, input).AddSource(Output(from, output));
        }

        /// <summary>
        /// Flattens the output into one sequence, branch by branch in the order Paths gives.
        /// </summary>
        private static IEnumerable<IGH_Goo> Items(GH_Component c, string output)
        {
            GH_Structure<IGH_Goo> data = Output(c, output).VolatileData;
            return data.Paths.SelectMany(p => data.get_Branch(p));
        }

        /// <summary>
        /// Pure red, for example, gives "255,0,0".
        /// </summary>
        private static string Rgb(System.Drawing.Color c) { return string.Format(Inv, "{0},{1},{2}", c.R, c.G, c.B); }

        // Solves the component, then prints its text outputs in full, the item count per branch of
        // the others (with the face count of meshes) and its runtime messages.
        private static void Solve(GH_Component c)
        {
            // Collecting first refreshes the wired inputs from their sources. Without it,
            // ComputeData would see data from an earlier collect.
            c.CollectData();
            c.ComputeData();
            Console.WriteLine("== " + c.Name);
            foreach (IGH_Param p in c.Params.Output)
            {
                GH_Structure<IGH_Goo> data = p.VolatileData;
                // Only the first item of the first branch decides whether an output is text. A
                // text output is printed item by item; any other output is summarised.
                if (data.DataCount > 0 && data.get_Branch(data.Paths[0])[0] is GH_String)
                {
                    foreach (IGH_Goo goo in Items(c, p.Name)) Console.WriteLine(goo);
                    continue;
                }
                var branches = data.Paths.Select(path =>
                {
                    List<IGH_Goo> items = data.get_Branch(path);
                    int faces = items.OfType<GH_Mesh>().Sum(m => m.Value.Faces.Count);
                    // A branch {0} with 3 meshes of 8 faces each prints "{0} 3 (24 faces)".
                    // Branches without meshes print only their count.
                    return string.Format(Inv, "{0} {1}{2}", path, items.Count, faces > 0 ? " (" + faces + " faces)" : "");
                });
                // An empty output prints "0" instead of an empty branch list.
                Console.WriteLine("{0}: {1}", p.Name, data.DataCount == 0 ? "0" : string.Join(", ", branches));
            }
            // Only warnings and errors are printed; remarks and blank messages are skipped.
            foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error })
            {
                foreach (string m in c.RuntimeMessages(level)) Console.WriteLine("{0}: {1}", level, m);
            }
        }

        // A closed box standing on the origin.
        private static Mesh Box(double x, double y, double z)
        {
            var m = new Mesh();
            foreach (double pz in new[] { 0.0, z })
            {
                m.Vertices.Add(new Point3d(0, 0, pz));
                m.Vertices.Add(new Point3d(x, 0, pz));
                m.Vertices.Add(new Point3d(x, y, pz));
                m.Vertices.Add(new Point3d(0, y, pz));
            }
            // The bottom quad runs 0,3,2,1, clockwise seen from above, so its normal points down.
            // The top runs 4,5,6,7 counter-clockwise, so its normal points up.
            m.Faces.AddFace(0, 3, 2, 1);
            m.Faces.AddFace(4, 5, 6, 7);
            // Side i joins bottom edge i to i+1 with the top vertices above them, and %4 wraps the
            // last side to 3,0,4,7. For i = 0, the edges (x,0,0) and (0,0,z) give a normal along
            // -Y, out of the box.
            for (int i = 0; i < 4; i++) m.Faces.AddFace(i, (i + 1) % 4, (i + 1) % 4 + 4, i + 4);
            return m;
        }

        // A closed square pyramid standing on the origin.
        private static Mesh Pyramid(double side, double height)
        {
            var m = new Mesh();
            m.Vertices.Add(new Point3d(0, 0, 0));
            m.Vertices.Add(new Point3d(side, 0, 0));
            m.Vertices.Add(new Point3d(side, side, 0));
            m.Vertices.Add(new Point3d(0, side, 0));
            // The apex stands over the centre of the base at the given height.
            m.Vertices.Add(new Point3d(side / 2, side / 2, height));
            m.Faces.AddFace(0, 3, 2, 1);
            // Each side is a triangle from base edge i to i+1 up to the apex, and %4 closes the
            // last one as 3,0,4. With the base wound 0,3,2,1 facing down, all faces point outward.
            for (int i = 0; i < 4; i++) m.Faces.AddFace(i, (i + 1) % 4, 4);
            return m;
        }
    }
}

using System;
using System.Drawing;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace ClimbingWallGenerator
{
    public class ClimbingWallInfo : GH_AssemblyInfo
    {
        public override string Name
        {
            get { return "Climbing Wall Generator"; }
        }

        public override string Description
        {
            get
            {
                return (TrialBuild.IsTrial
                            ? "TRIAL VERSION (feature-limited: no Panel Layout component, Wall Generator exposes only the surface and seed with its other settings locked, trial example and 2 sample holds bundled). "
                            : "")
                       + "Faceted climbing wall generator: parametric wall skin with bulges and leans, route setting with your own hold library, holed walls, document bake, "
                       + "true sections with infill panels, and a numbered panel layout with DXF export. No third-party plugins required.";
            }
        }

        public override string AuthorName
        {
            get { return "Jordan Vale"; }
        }

        public override string AuthorContact
        {
            get { return "https://shop.example/l/climbing-wall-generator"; }
        }

        public override string Version
        {
            get { return TrialBuild.IsTrial ? "1.3.5-trial.3" : "1.3.5"; }
        }

        public override Bitmap Icon
        {
            get { return Icons.Get("assembly"); }
        }
    }

    // Once there is a canvas, adds a "Climbing Wall" menu to the Grasshopper main menu
    // with an "Open Example Definition" item.
    public class ClimbingWallPriority : GH_AssemblyPriority
    {
        private static bool _menuAdded;

        public override GH_LoadingInstruction PriorityLoad()
        {
            Instances.CanvasCreated += OnCanvasCreated;
            return GH_LoadingInstruction.Proceed;
        }

        private static void OnCanvasCreated(GH_Canvas canvas)
        {
            if (_menuAdded) return;
            try
            {
                GH_DocumentEditor editor = Instances.DocumentEditor;
                if (editor == null || editor.MainMenuStrip == null) return;

                foreach (System.Windows.Forms.ToolStripItem existing in editor.MainMenuStrip.Items)
                {
                    if (existing.Text == "Climbing Wall") { _menuAdded = true; return; }
                }

                System.Windows.Forms.ToolStripMenuItem menu = new System.Windows.Forms.ToolStripMenuItem("Climbing Wall");
                System.Windows.Forms.ToolStripMenuItem openExample = new System.Windows.Forms.ToolStripMenuItem("Open Example Definition");
                openExample.Click += delegate { OpenExample(); };
                menu.DropDownItems.Add(openExample);
                editor.MainMenuStrip.Items.Add(menu);
                _menuAdded = true;
            }
            catch
            {
                // Never let menu creation affect Grasshopper startup.
            }
        }

        private static void OpenExample()
        {
            try
            {
                string fileName = TrialBuild.IsTrial ? "ClimbingWallGenerator_Trial_Example.gh" : "ClimbingWallGenerator_Example.gh";
                string assemblyDir = System.IO.Path.GetDirectoryName(typeof(ClimbingWallPriority).Assembly.Location);
                string path = assemblyDir == null ? null : System.IO.Path.Combine(assemblyDir, fileName);

                if (path == null || !System.IO.File.Exists(path))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "The example definition was not found next to the plugin.\nIt ships inside the Climbing Wall Generator package; reinstall the package to restore it.",
                        "Climbing Wall Generator", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                GH_DocumentIO io = new GH_DocumentIO();
                if (io.Open(path))
                {
                    GH_Canvas canvas = Instances.ActiveCanvas;
                    if (canvas != null && io.Document != null)
                    {
                        canvas.Document = io.Document;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Could not open the example definition.\n" + ex.Message,
                    "Climbing Wall Generator", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
    }
}

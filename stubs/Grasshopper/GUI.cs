// Stand-in for Grasshopper (Rhino's visual programming host, not to be had here): the editor window
// with its menu bar, and the canvas, whose creation is announced to plug-ins.
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

        public static event CanvasCreatedEventHandler CanvasCreated;

        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_Canvas ActiveCanvas { get; internal set; }

        internal static void OnCanvasCreated(GH_Canvas canvas)
        {
            ActiveCanvas = canvas;
            CanvasCreatedEventHandler handler = CanvasCreated;
            if (handler != null) handler(canvas);
        }
    }
}

namespace Grasshopper.GUI
{
    // The Grasshopper window: a real form whose menu bar plug-ins add to, around the canvas.
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            MainMenuStrip = new MenuStrip();
            Instances.DocumentEditor = this;
            Controls.Add(new GH_Canvas { Dock = DockStyle.Fill });
            Controls.Add(MainMenuStrip);
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas : Control
    {
        // A new canvas becomes the active one and is announced through Instances.CanvasCreated.
        public GH_Canvas()
        {
            Instances.OnCanvasCreated(this);
        }

        public GH_Document Document { get; set; }
    }
}

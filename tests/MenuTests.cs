using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;

namespace ClimbingWallGenerator.Tests
{
    public class MenuTests
    {
        [Fact]
        public void PriorityLoadAddsOneClimbingWallMenuThatOpensTheExample()
        {
            Assert.Equal(GH_LoadingInstruction.Proceed, new ClimbingWallPriority().PriorityLoad());
            var editor = new GH_DocumentEditor();
            new GH_Canvas();

            ToolStripMenuItem menu = editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "Climbing Wall");
            ToolStripItem open = Assert.Single(menu.DropDownItems.Cast<ToolStripItem>());
            Assert.Equal("Open Example Definition", open.Text);

            open.PerformClick();
            string path = Instances.ActiveCanvas.Document.FilePath;
            Assert.Equal("ClimbingWallGenerator_Trial_Example.gh", Path.GetFileName(path));
            Assert.True(File.Exists(path));
        }
    }
}

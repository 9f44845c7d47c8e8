using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Calnodex;
using Xunit;

// Scripts share the program's static state (F.Current, F.Local, F.Hash, F.F11): run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calnodex.Tests
{
    public class StartTests
    {
        // The start: F21 opens a script file, runs it, and the window it builds takes a click.
        [Fact]
        public void ScriptFileOpensWindowWhoseButtonChangesLabel()
        {
            string file = Path.Combine(Path.GetTempPath(), "start-" + System.Guid.NewGuid().ToString("N") + ".t");
            File.WriteAllText(file, "Window(\"Demo\", '<label id=\"msg\" left=12 top=12>Not clicked</label><btn id=\"b\" left=12 top=50 onclick=\"#msg.text=`Clicked`\">Click me</btn>')");
            using (F21 form = new F21(file))
            {
                Bitmap bmp = new Bitmap(1000, 700);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    form.Doc._Paint(form, new PaintEventArgs(g, new Rectangle(0, 0, 1000, 700)));
                }
                DOM label = (DOM)F.Hash.Dic["msg"];
                DOM button = (DOM)F.Hash.Dic["b"];
                Assert.Equal("Not clicked", label.GetValue("text"));
                DrObj d = button.Draw;
                MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, (int)(d.X + d.Width / 2), (int)(d.Y + d.Height / 2), 0);
                form.Doc._OnMouseDown(form, click);
                form.Doc._OnMouseUp(form, click);
                Assert.Equal("Clicked", label.GetValue("text"));
            }
        }
    }
}

/*
 * Stand-in for the web-browser window in which PopClient.ReadMessage shows an HTML mail. A browser
 * engine is a renderer this program does not carry (Mono's WebBrowser control has none on Linux),
 * so the window shows the mail's HTML as text: Title sets the caption, HTML the text shown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Calnodex
{
    public class TestWebBrowser : Form
    {
        private TextBox view = new TextBox();

        public TestWebBrowser()
        {
            ClientSize = new Size(800, 600);
            view.Multiline = true;
            view.ReadOnly = true;
            view.ScrollBars = ScrollBars.Both;
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
        }

        public void Title(string title)
        {
            Text = title;
        }

        public void HTML(string html)
        {
            view.Text = html;
        }
    }
}

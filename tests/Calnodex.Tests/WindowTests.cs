using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Calnodex;
using Xunit;

namespace Calnodex.Tests
{
    // The main window's markup document: markup in, the Doc's own event methods fired, the DOM
    // and the drawn bitmap checked.
    public class WindowTests
    {
        static F21 Open(string markup)
        {
            F21 form = new F21("");
            form.Doc.HTML = markup;
            Paint(form);
            return form;
        }

        static Bitmap Paint(F21 form)
        {
            Bitmap bmp = new Bitmap(1000, 700);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                form.Doc._Paint(form, new PaintEventArgs(g, new Rectangle(0, 0, 1000, 700)));
            }
            return bmp;
        }

        static DOM Id(string id)
        {
            return (DOM)F.Hash.Dic[id];
        }

        static MouseEventArgs At(DOM d, MouseButtons button = MouseButtons.Left, int delta = 0)
        {
            DrObj r = d.Draw;
            return new MouseEventArgs(button, 1, (int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2), delta);
        }

        static void Click(F21 form, DOM d, MouseButtons button = MouseButtons.Left)
        {
            form.Doc._OnMouseDown(form, At(d, button));
            form.Doc._OnMouseUp(form, At(d, button));
        }

        static void Key(F21 form, Keys key)
        {
            form.Doc._OnKeyDown(form, new KeyEventArgs(key));
        }

        static void Type(F21 form, string text)
        {
            foreach (char c in text)
            {
                form.Doc._OnKeyDown(form, new KeyEventArgs(Keys.A));
                form.Doc._OnKeyPress(form, new KeyPressEventArgs(c));
            }
        }

        static Color Pixel(Bitmap bmp, DOM d)
        {
            DrObj r = d.Draw;
            return bmp.GetPixel((int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2));
        }

        static bool Same(Color a, string hex)
        {
            Color b = ColorTranslator.FromHtml(hex);
            return a.R == b.R && a.G == b.G && a.B == b.B;
        }

        [Fact]
        public void MarkupIsLaidOutAndPaintedWithStyleHoverAndTheme()
        {
            using (F21 form = Open("<box id='a' left=10 top=20 width=200 height=100 fill='#ff0000' border='blue' padding=10 hover={fill='#00ff00'}><box id='c' dock='fill' fill='#0000ff'/></box><btn id='b' left=10 top=200>Theme</btn>"))
            {
                DOM a = Id("a");
                Assert.Equal(10f, a.Draw.X);
                Assert.Equal(20f, a.Draw.Y);
                Assert.Equal(200f, a.Draw.Width);
                Assert.Equal(20f, Id("c").Draw.X);
                Assert.Equal(180f, Id("c").Draw.Width);
                Bitmap bmp = Paint(form);
                Assert.True(Same(bmp.GetPixel(15, 25), "#ff0000"));
                Assert.True(Same(Pixel(bmp, Id("c")), "#0000ff"));
                // theme.txt gives btn its fill
                Assert.True(Same(bmp.GetPixel((int)Id("b").Draw.X + 5, (int)(Id("b").Draw.Y + Id("b").Draw.Height / 2)), "#e1e1e1"));
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 500, 500, 0));
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 15, 25, 0));
                Bitmap hovered = Paint(form);
                Assert.True(Same(hovered.GetPixel(15, 25), "#00ff00"));
            }
        }

        [Fact]
        public void TemplateShowsDataInMarkup()
        {
            Obj script = new Obj();
            Fi.RunAll("<card>\n<label id='t' left=5 top=5>${name} is ${age}</label>\n</card>", script);
            Obj data = new Obj();
            data.SetValue("name", "Ann");
            data.SetValue("age", 7);
            using (F21 form = new F21(""))
            {
                form.Doc.Show(script.GetValue("card"), data);
                Paint(form);
                Assert.Equal("Ann is 7", Id("t").GetValue("text"));
            }
        }
    }
}

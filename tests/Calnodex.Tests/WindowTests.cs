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

        static MouseEventArgs At(DOM d, MouseButtons button = MouseButtons.Left)
        {
            return At(d.Draw, button);
        }

        static MouseEventArgs At(DrObj r, MouseButtons button = MouseButtons.Left, int delta = 0)
        {
            return new MouseEventArgs(button, 1, (int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2), delta);
        }

        static void Click(F21 form, DOM d)
        {
            Click(form, d.Draw);
        }

        static void Click(F21 form, DrObj d, MouseButtons button = MouseButtons.Left)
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
                // The first move of the mouse lands straight on the box.
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 15, 25, 0));
                Assert.True(Same(Paint(form).GetPixel(15, 25), "#00ff00"));
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 500, 500, 0));
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 15, 25, 0));
                Bitmap hovered = Paint(form);
                Assert.True(Same(hovered.GetPixel(15, 25), "#00ff00"));
                Assert.Same(Id("a").Prepend("<box/>").Draw, Id("a").Draw.Childs[0]);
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
        // The element showing text, searched through the drawn tree (grid cells have no place in the DOM).
        static DrObj Find(F21 form, string text)
        {
            return Find(form.Doc.dom.Draw, text);
        }

        static DrObj Find(DrObj root, string text)
        {
            if (root == null)
                return null;
            if (text == root.Text && root.IsVisible)
                return root;
            foreach (DrObj child in root.Childs)
            {
                DrObj found = Find(child, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        [Fact]
        public void MouseHandlersAndMenuRunWithCtr()
        {
            using (F21 form = Open("<box id='m' left=10 top=10 width=120 height=40 fill='#eeeeee' onmousedown='ctr.text=`down`' onmouseup='#l.text=`up`' menu='One:#l.text=\"one\";Two:#l.text=\"two\"'/><label id='l' left=10 top=100>none</label>"))
            {
                form.Doc._OnMouseDown(form, At(Id("m")));
                Assert.Equal("down", Id("m").GetValue("text"));
                form.Doc._OnMouseUp(form, At(Id("m")));
                Click(form, Id("m").Draw, MouseButtons.Right);
                Paint(form);
                DrObj two = Find(form, "Two");
                Assert.NotNull(two);
                Click(form, two);
                Assert.Equal("two", Id("l").GetValue("text"));
                Assert.Null(Find(form, "Two"));
            }
        }

        [Fact]
        public void DragMovesAndResizes()
        {
            using (F21 form = Open("<box id='d' left=10 top=10 width=100 height=100 fill='red' drag='move'><box id='h' right=0 bottom=0 width=10 height=10 fill='blue' drag='.resize'/></box>"))
            {
                MouseEventArgs down = At(Id("d"));
                form.Doc._OnMouseDown(form, down);
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.Left, 0, down.X + 30, down.Y + 20, 0));
                form.Doc._OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, down.X + 30, down.Y + 20, 0));
                Paint(form);
                Assert.Equal(40f, Id("d").Draw.X);
                Assert.Equal(30f, Id("d").Draw.Y);
                down = At(Id("h"));
                form.Doc._OnMouseDown(form, down);
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.Left, 0, down.X + 50, down.Y + 10, 0));
                form.Doc._OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, down.X + 50, down.Y + 10, 0));
                Bitmap bmp = Paint(form);
                Assert.Equal(150f, Id("d").Draw.Width);
                Assert.Equal(110f, Id("d").Draw.Height);
                Assert.True(Same(bmp.GetPixel(185, 135), "#0000ff"));
            }
        }

        [Fact]
        public void WheelScrollsTheHoveredBox()
        {
            using (F21 form = Open("<box id='s' left=10 top=10 width=100 height=100 scroll='y' isclip=true fill='white'><box id='in' left=0 top=0 width=100 height=500 fill='green'/></box>"))
            {
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 500, 500, 0));
                form.Doc._OnMouseMove(form, At(Id("s")));
                form.Doc._OnMouseWheel(form, new MouseEventArgs(MouseButtons.None, 0, 60, 60, -120));
                Paint(form);
                Assert.Equal(6f, Id("s").Draw.ScrollV);
                Assert.Equal(4f, Id("in").Draw.Y);
            }
        }

        [Fact]
        public void KeysMoveFocusAndRunKeyHandlers()
        {
            using (F21 form = Open("<txbox id='a' left=10 top=10 onenter='#l.text=`enter`' onctrls='#l.text=`saved`'/><txbox id='b' left=10 top=60 onfocus='#l.text=`focus b`'/><label id='l' left=10 top=120>none</label>"))
            {
                Assert.True(Id("a").Draw.IsFocus);
                Key(form, Keys.Tab);
                Assert.True(Id("b").Draw.IsFocus);
                Assert.False(Id("a").Draw.IsFocus);
                Assert.Equal("focus b", Id("l").GetValue("text"));
                form.Doc._OnKeyDown(form, new KeyEventArgs(Keys.Tab | Keys.Shift));
                Assert.True(Id("a").Draw.IsFocus);
                Key(form, Keys.Enter);
                Assert.Equal("enter", Id("l").GetValue("text"));
                Key(form, Keys.S | Keys.Control);
                Assert.Equal("saved", Id("l").GetValue("text"));
            }
        }

        [Fact]
        public void F11TogglesFullScreenAndF12TheDeveloperView()
        {
            using (F21 form = Open("<label id='l' left=10 top=10>hello</label>"))
            {
                Key(form, Keys.F11);
                Assert.True(form.FullScreen);
                Key(form, Keys.F11);
                Assert.False(form.FullScreen);
                int before = form.Doc.dom.Childs.Count;
                Key(form, Keys.F12);
                Assert.Equal(before + 1, form.Doc.dom.Childs.Count);
                Paint(form);
                Assert.NotNull(Find(form, "Developer"));
                Key(form, Keys.F12);
                Assert.Equal(before, form.Doc.dom.Childs.Count);
            }
        }
        // Dark pixels inside the element: text, not just a caret.
        static bool HasInk(Bitmap bmp, DrObj r)
        {
            int n = 0;
            for (int x = (int)r.X + 2; x < (int)(r.X + r.Width) - 2; x++)
            {
                for (int y = (int)r.Y + 2; y < (int)(r.Y + r.Height) - 2; y++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.R < 100 && c.G < 100 && c.B < 100)
                        n++;
                }
            }
            return n > 40;
        }

        [Fact]
        public void EditTypesSelectsCopiesPastesAndUndoes()
        {
            using (F21 form = Open("<txbox id='t' left=10 top=10 width=300 onchange='#l.text=ctr.text'/><label id='l' left=10 top=60>none</label>"))
            {
                Assert.False(HasInk(Paint(form), Id("t").Draw));
                Type(form, "hello world");
                Assert.Equal("hello world", Id("t").GetValue("text"));
                Assert.Equal("hello world", Id("l").GetValue("text"));
                Assert.True(HasInk(Paint(form), Id("t").Draw));
                for (int i = 0; i < 5; i++)
                    form.Doc._OnKeyDown(form, new KeyEventArgs(Keys.Left | Keys.Shift));
                Key(form, Keys.C | Keys.Control);
                Assert.Equal("world", Clipboard.GetText());
                Key(form, Keys.End);
                Key(form, Keys.V | Keys.Control);
                Assert.Equal("hello worldworld", Id("t").GetValue("text"));
                Key(form, Keys.Z | Keys.Control);
                Assert.Equal("hello world", Id("t").GetValue("text"));
                Key(form, Keys.Y | Keys.Control);
                Assert.Equal("hello worldworld", Id("t").GetValue("text"));
                Key(form, Keys.A | Keys.Control);
                Key(form, Keys.Back);
                Assert.Equal("", Id("t").GetValue("text"));
                // Copying with nothing selected leaves the clipboard as it was.
                Key(form, Keys.C | Keys.Control);
                Id("t").CopyText();
                Id("l").CopyText();
                Assert.Equal("world", Clipboard.GetText());
            }
        }

        [Fact]
        public void LookupListsMatchesAndInsertsTheChosenOne()
        {
            Obj data = new Obj();
            data.SetValue("words", new System.Collections.Generic.List<string> { "apple", "banana", "apricot" });
            using (F21 form = new F21(""))
            {
                form.Doc.Show("<txbox id='t' left=10 top=10 width=300 edit='text' lookup=words lookupmode='insert'/>", data);
                Paint(form);
                Type(form, "ap");
                Paint(form);
                Assert.Null(Find(form, "banana"));
                DrObj apricot = Find(form, "apricot");
                Assert.NotNull(apricot);
                Click(form, apricot);
                Assert.Equal("apricot", Id("t").GetValue("text"));
                Assert.Equal(LookupType.Insert, Id("t").Draw.sedit.LookupMode);
                Assert.Null(Find(form, "apple"));
            }
        }
        [Fact]
        public void ContainerScrollsByWheelAndThumbDrag()
        {
            using (F21 form = Open("<box id='c' left=0 top=0 width=200 height=100 container=true mousewheel='scroll'><box id='in' left=0 top=0 width=150 height=400 fill='green'/></box>"))
            {
                Paint(form);
                DrCon con = (DrCon)Id("c").Draw.Parent;
                Assert.True(con.BarV.IsVisible);
                Assert.False(con.BarH.IsVisible);
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 500, 500, 0));
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 50, 50, 0));
                form.Doc._OnMouseWheel(form, new MouseEventArgs(MouseButtons.None, 0, 50, 50, -120));
                Paint(form);
                Assert.True(con.Body.ScrollV > 0);
                Assert.Equal(-con.Body.ScrollV, Id("in").Draw.Y);
                // the thumb drawn at the right edge, dragged to the end of its track
                Bitmap bmp = Paint(form);
                Assert.True(Same(bmp.GetPixel(195, 5), "#d3d3d3"));
                MouseEventArgs down = new MouseEventArgs(MouseButtons.Left, 1, 195, (int)(con.BtnV.Y + 2), 0);
                form.Doc._OnMouseDown(form, down);
                form.Doc._OnMouseMove(form, new MouseEventArgs(MouseButtons.Left, 0, 195, down.Y + 200, 0));
                form.Doc._OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, 195, down.Y + 200, 0));
                Paint(form);
                Assert.Equal(con.Body.ScrollVMax, con.Body.ScrollV);
            }
        }

        static Obj Row(string name, int qty)
        {
            Obj o = new Obj();
            o.SetValue("name", name);
            o.SetValue("qty", qty);
            return o;
        }

        static F21 Grid()
        {
            Objs rows = new Objs();
            rows.Add(Row("Bob", 2));
            rows.Add(Row("Ann", 5));
            rows.Add(Row("Cid", 1));
            Obj data = new Obj();
            data.SetValue("rows", rows);
            F21 form = new F21("");
            form.Doc.Show("<table id='g' left=0 top=0 width=600 height=300 table=rows/>", data);
            Paint(form);
            Paint(form);
            return form;
        }

        [Fact]
        public void GridShowsRowsAndSortsFromTheHeaderMenu()
        {
            using (F21 form = Grid())
            {
                Bitmap bmp = Paint(form);
                DrObj bob = Find(form, "Bob"), ann = Find(form, "Ann");
                Assert.True(bob.Y < ann.Y);
                Assert.True(HasInk(bmp, bob));
                DrObj header = Find(form, "name");
                Click(form, header, MouseButtons.Right);
                Paint(form);
                Click(form, Find(form, "DES"));
                Paint(form);
                DrObj cid = Find(form, "Cid");
                bob = Find(form, "Bob");
                ann = Find(form, "Ann");
                Assert.True(cid.Y < bob.Y && bob.Y < ann.Y);
                // New rows replace the old ones on screen.
                Objs rows = new Objs();
                rows.Add(Row("Dan", 3));
                Id("g").SetValue("table", rows);
                Paint(form);
                Paint(form);
                Assert.NotNull(Find(form, "Dan"));
                Assert.Null(Find(form, "Bob"));
            }
            // A table with no rows yet leaves the rest of the page drawn.
            using (F21 form = Open("<table id='g' left=0 top=0 width=600 height=300/><label id='l' left=10 top=400>after</label>"))
            {
                Paint(form);
                Assert.Equal(400f, Id("l").Draw.Y);
            }
        }

        [Fact]
        public void GridFiltersSumsCopiesAndQueries()
        {
            using (F21 form = Grid())
            {
                DOM g = Id("g");
                g.Fire("filter", "name;B");
                Paint(form);
                Assert.NotNull(Find(form, "Bob"));
                Assert.Null(Find(form, "Ann"));
                g.Fire("filter", "name;");
                g.Fire("sum", "qty");
                Paint(form);
                Assert.NotNull(Find(form, "qty Sum = 8"));
                g.Fire("copy", "No");
                Assert.Contains("Ann\t5", Clipboard.GetText());
                g.Fire("showquery", "No");
                Paint(form);
                g.Fire("query", "name");
                Paint(form);
                Assert.NotNull(Find(form, "Query"));
            }
        }
        [Fact]
        public void GridQueryFromTheHeaderMenuOpensItsWindow()
        {
            using (F21 form = Grid())
            {
                DrObj header = Find(form, "No");
                Click(form, header, MouseButtons.Right);
                Paint(form);
                Click(form, Find(form, "Query"));
                Paint(form);
                DOM win = (DOM)form.Doc.dom.GetByTag("win1")[0];
                Assert.Equal(600f, win.Draw.Width);
                Assert.Null(Find(form, "Export"));
            }
        }

        [Fact]
        public void GridFilterBoxTakesTypingAndFiltersOnEnter()
        {
            using (F21 form = Grid())
            {
                DrObj header = Find(form, "name");
                Click(form, header, MouseButtons.Right);
                Paint(form);
                Click(form, Find(form, "Filter"));
                Paint(form);
                Type(form, "n");
                Paint(form);
                Assert.NotNull(Find(form, "n"));
                Key(form, Keys.Enter);
                Paint(form);
                Assert.NotNull(Find(form, "Ann"));
                Assert.Null(Find(form, "Bob"));
                Assert.NotNull(Find(form, "Count=1"));
                // a filter no row matches leaves no rows
                Id("g").Fire("filter", "name;x");
                Paint(form);
                Assert.Null(Find(form, "Ann"));
                Assert.NotNull(Find(form, "Count=0"));
            }
        }

        [Fact]
        public void ScriptOverlaysAndWindowChrome()
        {
            using (F21 form = Open("<label left=10 top=10>base</label>"))
            {
                Fi.RunAll("Notify(\"saved\") Message(\"hello there\") Window(\"Win\", '<label id=\"wl\" left=5 top=5>inside</label>')", new Obj());
                Paint(form);
                Assert.NotNull(Find(form, "saved"));
                Assert.NotNull(Find(form, "hello there"));
                DOM win = (DOM)form.Doc.dom.GetByTag("win1")[0];
                Assert.Equal(500f, win.Draw.Width);
                Assert.True(Id("wl").Draw.X > win.Draw.X);
                // maximise fills the window, a second click brings the size back
                Click(form, (DOM)win.GetByTag("full")[0]);
                Paint(form);
                Assert.Equal(1000f, win.Draw.Width);
                Click(form, (DOM)win.GetByTag("full")[0]);
                Paint(form);
                Assert.Equal(500f, win.Draw.Width);
                // Minimised with no winbar, it leaves a button that brings it back.
                win.Tougle("min");
                Paint(form);
                Assert.False(win.Draw.IsVisible);
                Click(form, (DOM)form.Doc.dom.GetByTag("btn")[0]);
                Paint(form);
                Assert.True(win.Draw.IsVisible);
                Click(form, (DOM)win.GetByTag("close")[0]);
                Paint(form);
                Assert.Equal(0, form.Doc.dom.GetByTag("win1").Count);
                Assert.Null(Find(form, "inside"));
                form.Doc.Win3("Note", "plain words");
                Paint(form);
                Assert.Equal(1, form.Doc.dom.GetByTag("tabox").Count);
                Assert.NotNull(Find(form, "Note"));
                Assert.NotNull(Find(form, "plain words"));
            }
        }

        [Fact]
        public void TickRemovesExpiredElementsRunsDelayedScriptsAndAnimates()
        {
            using (F21 form = Open("<box id='gone' left=10 top=10 width=50 height=50 fill='red' exist=300/><box id='a' left=0 top=100 width=50 height=50 fill='blue' animation={left=200 duration=300}/><label id='l' left=10 top=200>none</label>"))
            {
                form.Doc.Tasks.Add(new Task { Type = TaskType.DelayRun, Command = "#l.text=`later`", When = DateTime.Now.AddMilliseconds(300) });
                form.Doc._Tick(form, EventArgs.Empty);
                Assert.NotNull(Find(form, "none"));
                Assert.True(form.Doc.dom.Childs.Contains(Id("gone")));
                System.Threading.Thread.Sleep(450);
                form.Doc._Tick(form, EventArgs.Empty);
                Bitmap bmp = Paint(form);
                Assert.False(form.Doc.dom.Childs.Contains(Id("gone")));
                Assert.True(Same(bmp.GetPixel(30, 30), "#ffffff"));
                Assert.Equal("later", Id("l").GetValue("text"));
                Assert.Equal(200f, Id("a").Draw.X);
                Assert.True(Same(bmp.GetPixel(225, 125), "#0000ff"));
                Assert.Empty(form.Doc.Animations);
            }
        }

        [Fact]
        public void CaptureSavesTheWholeDocument()
        {
            using (F21 form = Open("<box left=0 top=650 width=1000 height=50 fill='#ff0000'/>"))
            {
                string file = Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    form.Doc.Capture(file).Dispose();
                    using (Bitmap saved = new Bitmap(file))
                    {
                        Assert.Equal(1000, saved.Width);
                        Assert.Equal(700, saved.Height);
                        Assert.True(Same(saved.GetPixel(500, 680), "#ff0000"));
                        Assert.True(Same(saved.GetPixel(500, 100), "#ffffff"));
                    }
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void VideoElementShowsItsFirstFrame()
        {
            string dir = Path.Combine(Path.GetTempPath(), "video-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "clip.mp4");
            try
            {
                System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ffmpeg", "-nostdin -v error -f lavfi -i color=c=0x00ff00:s=64x48:d=1 -pix_fmt yuv420p \"" + file + "\"") { UseShellExecute = false });
                p.WaitForExit();
                Obj data = new Obj();
                data.SetValue("clip", file);
                using (F21 form = new F21(""))
                {
                    form.Doc.Show("<box id='v' left=10 top=10 width=64 height=48 video=clip onclick='ctr.Play()'/>", data);
                    Bitmap bmp = Paint(form);
                    Color c = bmp.GetPixel(42, 34);
                    Assert.True(c.G > 200 && c.R < 60 && c.B < 60, c.ToString());
                    // a click starts the player over the element, a resize moves it, Stop ends it
                    Click(form, Id("v"));
                    System.Diagnostics.Process player = (System.Diagnostics.Process)Id("v").PP;
                    Id("v").SetValue("width", 80);
                    Paint(form);
                    Id("v").Stop();
                    Assert.True(player.WaitForExit(5000));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
        [Fact]
        public void ChangedElementsSerialiseBackToMarkup()
        {
            using (F21 form = Open("<box id='p' left=5 top=5 width=200 height=80><label id='x'>one</label><label id='y'>two</label></box>"))
            {
                Id("x").Swap(Id("y"));
                string html = Id("p").Html;
                DOM copy = new DOM();
                copy.Html = html;
                copy.ParserNoRun();
                Assert.Equal("box", copy.Tag);
                Assert.Equal("label", ((DOM)copy.Childs[0]).Tag);
                Assert.Contains(">two</label>", ((DOM)copy.Childs[0]).Html);
                // A tag with no closing tag holds no body; the text after it is read once.
                DOM line = new DOM();
                line.Html = "<box>a<br>b</box>";
                line.ParserNoRun();
                Assert.Equal("b", ((DOM)line.Childs[line.Childs.Count - 1]).Html);
                Id("p").Append("<box id='br'>a<br>b</box>");
                Assert.Equal("b", ((DOM)Id("br").Childs[Id("br").Childs.Count - 1]).Html);
            }
        }

        [Fact]
        public void KeysWithNothingFocusedDoNothing()
        {
            using (F21 form = Open("<label id='l' left=10 top=10>only text</label>"))
            {
                Key(form, Keys.Enter);
                Key(form, Keys.Space);
                Key(form, Keys.Escape);
                Assert.True(HasInk(Paint(form), Id("l").Draw));
            }
        }
        [Fact]
        public void CodeColourPaintsKeywordsNumbersAndComments()
        {
            using (F21 form = Open("<txbox id='t' left=12 top=12 width=420 height=60 text=\"if (n > 10) s = 'txt' + -3 // done\" color='code' />"))
            {
                Bitmap bmp = Paint(form);
                DrObj r = Id("t").Draw;
                foreach (string hex in new string[] { "#1B65D2", "#008000", "#ff0000", "#2CBB93" })
                {
                    bool found = false;
                    for (int x = (int)r.X; x < (int)(r.X + r.Width); x++)
                        for (int y = (int)r.Y; y < (int)(r.Y + r.Height); y++)
                            found |= Same(bmp.GetPixel(x, y), hex);
                    Assert.True(found, hex);
                }
            }
        }

        [Fact]
        public void StartShowsAMarkupFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "markup-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "<box left=12 top=12 width=80 height=40 fill=\"#3366ff\"/>");
            try
            {
                using (F21 form = new F21(file))
                    Assert.True(Same(Paint(form).GetPixel(50, 30), "#3366ff"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void GradientImageAndTextSizes()
        {
            using (F21 form = Open("<box id='g' left=0 top=0 width=200 height=40 fill='0,#ff0000 0,#0000ff 1'/><box id='i' left=0 top=50 width=40 height=40 img='close.png'/><label id='s' left=0 top=100 fontsize=8>Small</label><label id='b' left=0 top=150 fontsize=24 color='#ff0000'>Big</label><box left=0 top=200 width=100 height=30 fontstyle='bold'><label id='r' fontstyle='regular'>Plain</label></box>"))
            {
                Bitmap bmp = Paint(form);
                Color left = bmp.GetPixel(5, 20), right = bmp.GetPixel(195, 20);
                Assert.True(left.R > 200 && left.B < 60, left.ToString());
                Assert.True(right.B > 200 && right.R < 60, right.ToString());
                Assert.True(HasInk(bmp, Id("i").Draw));
                Assert.True(Id("b").Draw.Height > Id("s").Draw.Height + 10);
                Assert.False(Id("r").Draw.TextStyle.TextFont.Bold);
                bool red = false;
                for (int x = 0; x < 60; x++)
                    for (int y = 150; y < 185; y++)
                        red |= Same(bmp.GetPixel(x, y), "#ff0000");
                Assert.True(red);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Calnodex;
using Calnodex.Chart;
using Calnodex.Draw;
using Calnodex.Video;
using Xunit;

namespace Calnodex.Tests
{
    public class DrawingTests : IDisposable
    {
        // The window's start points CF.Path at the test host; the shipped images are beside
        // the tests.
        readonly string oldPath = CF.Path;

        public DrawingTests()
        {
            CF.Path = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        }

        public void Dispose()
        {
            CF.Path = oldPath;
        }

        static bool IsColor(Bitmap bmp, int x, int y, Color c)
        {
            Color p = bmp.GetPixel(x, y);
            return Math.Abs(p.R - c.R) < 8 && Math.Abs(p.G - c.G) < 8 && Math.Abs(p.B - c.B) < 8;
        }

        static bool HasDarkPixel(Bitmap bmp, Rectangle r)
        {
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    if (bmp.GetPixel(x, y).GetBrightness() < 0.3f)
                        return true;
            return false;
        }

        // A shape tree follows its parent's size through anchors, is drawn by DrawOn with
        // each child offset by its parent, clipped to rounded paths, and hit tested deepest first.
        [Fact]
        public void ShapeTreeAnchorsDrawsAndHitTests()
        {
            DrawObj root = new DrawObj(0, 0, 200, 100, Color.White);
            DrawObj corner = new DrawObj(150, 60, 40, 30, Color.Red);
            corner.Anchor = "right,bottom";
            DrawObj bar = new DrawObj(10, 80, 100, 10, Color.Green);
            bar.Anchor = "width";
            DrawObj grand = new DrawObj(0, 0, 20, 10, Color.Green);
            grand.Anchor = "width";
            bar.Add(grand);
            DrawObj round = new DrawObj(10, 10, 60, 60, Color.Blue);
            round.SetRound(20);
            DrawTextObj text = new DrawTextObj(80, 10, "Hi", Color.Black, 14);
            DrawTextBoxObj box = new DrawTextBoxObj(0, 0, 60, 40, "ab\ncd", Color.Black, 10);
            box.TextAlign = "right";
            DrawObj panel = new DrawObj(120, 0, 60, 40, Color.LightGray);
            panel.Add(box);
            root.Add(corner);
            root.Add(bar);
            root.Add(round);
            root.Add(text);
            root.Add(panel);
            root.Width = 300;
            root.Height = 150;
            Assert.Equal(250, corner.X);
            Assert.Equal(110, corner.Y);
            Assert.Equal(200, bar.Width);
            Assert.Equal(120, grand.Width);

            Bitmap bmp = new Bitmap(300, 150);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                DrawOn.Draw(g, root);
            }
            Assert.True(IsColor(bmp, 270, 125, Color.Red));
            Assert.True(IsColor(bmp, 150, 85, Color.Green));
            Assert.True(IsColor(bmp, 40, 40, Color.Blue));
            Assert.True(IsColor(bmp, 11, 11, Color.White));
            Assert.True(text.Width > 10 && HasDarkPixel(bmp, new Rectangle(80, 10, (int)text.Width, (int)text.Height)));
            Assert.True(HasDarkPixel(bmp, new Rectangle(150, 0, 30, 40)));
            Assert.False(HasDarkPixel(bmp, new Rectangle(120, 0, 25, 40)));

            Assert.Same(corner, DrawOn.HitObj(root, 270, 125));
            Assert.Same(box, DrawOn.HitObj(root, 130, 20));
            Assert.Same(root, DrawOn.HitObj(root, 5, 140));
            Assert.Null(DrawOn.HitObj(root, 400, 5));
        }

        // The scrolling container grows its body over the children, clamps the scroll
        // offset, shows the bar with its arrow images only on the axis that overflows.
        [Fact]
        public void ContainerClampsScrollAndShowsOneBar()
        {
            DrawContainerObj ca = new DrawContainerObj(0, 0, 100, 80, Color.Yellow);
            ca.Body.Add(new DrawObj(0, 0, 300, 50, Color.Green));
            ca.Body.X = -1000;
            ca.Validate();
            Assert.Equal(300, ca.Body.Width);
            Assert.Equal(-200, ca.Body.X);

            Bitmap bmp = new Bitmap(100, 80);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                DrawOn.Draw(g, ca);
            }
            Assert.True(IsColor(bmp, 50, 20, Color.Green));
            Assert.True(IsColor(bmp, 50, 60, Color.Yellow));
            Assert.True(IsColor(bmp, 50, 74, Color.WhiteSmoke));
            Assert.True(IsColor(bmp, 95, 20, Color.Green));
            DrawObj track = DrawOn.HitObj(ca, 50, 74);
            Assert.Same(ca, track.Parent);
            DrawImageObj arrow = (DrawImageObj)DrawOn.HitObj(ca, 3, 74);
            Assert.Equal(12, arrow.img.Width);
            // With both bars the body scrolls clear of them.
            ca = new DrawContainerObj(0, 0, 100, 80, Color.Yellow);
            ca.Body.Add(new DrawObj(0, 0, 300, 200, Color.Green));
            ca.Body.X = -1000;
            ca.Body.Y = -1000;
            ca.Validate();
            Assert.Equal(-212, ca.Body.X);
            Assert.Equal(-132, ca.Body.Y);
        }

        // DrawDemo's scene with its web images at an address where nothing answers: the
        // images stay blank, the rest is drawn, and the pointer finds the object under it.
        [Fact]
        public void DrawDemoDrawsSceneWithBlankImages()
        {
            string old = DrawOn.DemoImages;
            DrawOn.DemoImages = "http://127.0.0.1:9/";
            try
            {
                DrawOn.cha = null;
                DrawOn.MouseX = 300;
                DrawOn.MouseY = 550;
                Bitmap bmp = new Bitmap(700, 620);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    DrawOn.DrawDemo(g);
                }
                Assert.Same(DrawOn.cha, DrawOn.hover1);
                Assert.True(IsColor(bmp, 300, 550, Color.Blue));
                Assert.True(IsColor(bmp, 515, 300, Color.Yellow));
                // The translucent rounded box over the container: red at alpha 0x77 on yellow.
                Color p = bmp.GetPixel(300, 300);
                Assert.True(p.R > 240 && p.G > 110 && p.G < 160 && p.B < 20, p.ToString());
            }
            finally
            {
                DrawOn.DemoImages = old;
                DrawOn.cha = null;
            }
        }

        // An image shape with a web address gets a blank image at once; Cache fetches the
        // image from this machine into its Temp folder, and the next shape of that address shows it.
        [Fact]
        public void WebImageComesThroughCacheForLaterShapes()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            MemoryStream png = new MemoryStream();
            new Bitmap(30, 20).Save(png, ImageFormat.Png);
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            server.BeginGetContext(r =>
            {
                HttpListenerContext c = server.EndGetContext(r);
                c.Response.OutputStream.Write(png.ToArray(), 0, (int)png.Length);
                c.Response.Close();
            }, null);
            string url = "http://127.0.0.1:" + port + "/pic.png";
            string file = Path.Combine(CF.Path, "Temp", F.ToFileNameUnique(url));
            try
            {
                Assert.Equal(1, new DrawImageObj(0, 0, 50, 50, url).img.Width);
                for (int i = 0; i < 100 && !File.Exists(file); i++)
                    System.Threading.Thread.Sleep(50);
                System.Threading.Thread.Sleep(200);
                Assert.Equal(30, new DrawImageObj(0, 0, 100, url).Width);
            }
            finally
            {
                server.Close();
                Cache.Images.Remove(F.ToFileNameUnique(url));
                File.Delete(file);
            }
        }

        // SvgObj elements set up by script through F1.Block1/F1.Solve1, laid out by
        // Location relative to the parent, drawn by DD.Draw and found by id, name and point.
        [Fact]
        public void SvgObjParsedLaidOutDrawnAndFound()
        {
            SvgObj root = new SvgObj();
            root.Parser("Tag='rect' Width=200 Height=100 Fill='red'");
            SvgObj box = new SvgObj(root);
            root.Childs.Add(box);
            box.Parser("Tag='rect' Id='Box' Name='First' Left=20 Top=10 Width=50 Height=30 Fill='blue'");
            SvgObj tri = new SvgObj(root);
            root.Childs.Add(tri);
            tri.Parser("Tag='path' D='M 0 0 L 40 0 L 0 40 Z' Left=100 Top=50 Fill='#00ff00'");
            SvgObj line = new SvgObj();
            line.Parser("Tag='line' X1=20 Y1=95 X2=90 Y2=95 Stroke='black' StrokeWidth=3");
            root.X = 10;
            root.UpdateLoc();
            Assert.Equal(30, box.X);
            Assert.Equal(110, tri.X);
            // A word wider than the line and without a space is kept whole.
            DD.Draw d = new DD.Draw();
            d.Rect = new RectangleF(0, 0, 20, 100);
            Assert.Equal("abcdefgh", d.WrapText("abcdefgh"));
            Assert.Empty(d.WrapTextIndex("abcdefgh"));

            Bitmap bmp = new Bitmap(220, 110);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                F1.Draw1.DrawSvg(g, root);
                F1.Draw1.DrawSvg(g, line);
            }
            Assert.True(IsColor(bmp, 15, 5, Color.Red));
            Assert.True(IsColor(bmp, 50, 25, Color.Blue));
            Assert.True(IsColor(bmp, 115, 55, Color.Lime));
            Assert.True(IsColor(bmp, 145, 85, Color.Red));
            Assert.True(IsColor(bmp, 5, 5, Color.White));
            Assert.True(IsColor(bmp, 50, 95, Color.Black));

            Assert.Same(box, root.GetById("Box"));
            Assert.Same(box, root.GetByName("first"));
            Assert.Null(root.GetById("none"));
            Assert.Same(box, root.GetByXY(50, 25));
            Assert.Same(root, root.GetByXY(15, 90));
        }

        // GDraw keeps line starts, draws the visible lines with the selection behind them,
        // puts the caret after the Start character and maps a point back to that index; a
        // GDrawHandle takes over the drawing of each line.
        [Fact]
        public void GDrawDrawsSelectsAndHitsText()
        {
            Bitmap bmp = new Bitmap(200, 80);
            GDraw gd = new GDraw();
            gd.g = Graphics.FromImage(bmp);
            gd.F = new Font("Arial", 12);
            gd.Text = "abc\nde";
            gd.UpdateLineStart();
            gd.LineHeight = AM.Height(gd.F);
            gd.Height = 80;
            gd.TextBrush = Brushes.Black;
            gd.BackBrush = Brushes.Yellow;
            gd.Start = 5;
            gd.Length = -3;
            gd.DrawMultiLineAndBack(10, 10);
            float d = AM.MeasureWidth("d", gd.F);
            Assert.Equal(new List<int> { 0, 4 }, gd.LineStartAt);
            Assert.Equal(1, gd.CurrentLine);
            Assert.Equal(10 + d, gd.Pointer.X, 2);
            Assert.Equal(10 + gd.LineHeight, gd.Pointer.Y, 2);
            float c = 10 + AM.MeasureWidth("ab", gd.F) + AM.MeasureWidth("c", gd.F) / 2;
            Assert.True(IsColor(bmp, (int)c, (int)(10 + gd.LineHeight - 2), Color.Yellow));
            Assert.Equal(5, gd.HitCheck(10 + d + 2, 10 + gd.LineHeight + 2));
            Assert.Equal(3, gd.HitCheck(150, 12));

            gd.TextAlign = TextAlignType.Right;
            gd.DrawMultiLineAndBackRight(190, 10);
            Assert.Equal(190 - AM.MeasureWidth("e", gd.F), gd.Pointer.X, 2);
            Assert.Equal(4, gd.HitCheck(190 - AM.MeasureWidth("de", gd.F) - 1, 10 + gd.LineHeight + 2));

            List<string> lines = new List<string>();
            gd.Handle = true;
            gd.DrawHandle = (g1, t, x, y) => lines.Add(t + "@" + y);
            gd.DrawMultiLine(0, 0);
            Assert.Equal(new List<string> { "abc@0", "de@" + gd.LineHeight }, lines);

            float wrap = AM.MeasureWidth("aaa bbb", gd.F) + 1;
            Assert.Equal("aaa bbb \nccc", gd.BreakWrap("aaa bbb ccc", wrap, "\n"));
        }

        // The document's text metrics and the code colours of a text box.
        [Fact]
        public void DrawExMeasuresAndColoursCode()
        {
            Font f = new Font("Arial", 12);
            float ii = DrawEx.MeasureStringLine("ii", f).Width;
            float ww = DrawEx.MeasureStringLine("WW", f).Width;
            Assert.True(ii > 0 && ww > ii);
            Assert.Equal(DrawEx.MeasureChar("W", f).Width * 2, ww, 2);
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, DrawEx.GetFontStyle("b i"));
            int tall = DrawEx.CalculateFontSize("Hi", f, 30, 1000, 0);
            Assert.True(DrawEx.Height(new Font("Arial", tall)) <= 30 && DrawEx.Height(new Font("Arial", tall + 1)) > 30);
            int narrow = DrawEx.CalculateFontSize("Hello world", f, 30, 60, 0);
            Assert.True(narrow < tall);
            Assert.InRange(DrawEx.MeasureStringLine("Hello world", new Font("Arial", narrow)).Width, 45, 66);

            string code = "if x = \"a b\" -5 + 12 // note";
            byte[] colours = DrawEx.FormatColor(code);
            Assert.Equal(code.Length, colours.Length);
            Assert.Equal(4, colours[0]);
            Assert.Equal(0, colours[3]);
            Assert.Equal(1, colours[code.IndexOf('"') + 2]);
            Assert.Equal(3, colours[code.IndexOf('-')]);
            Assert.Equal(2, colours[code.IndexOf("12")]);
            Assert.Equal(5, colours[code.IndexOf("note")]);

            // Centred text with a character handler draws its first line at the top, y 0.
            int chars = 0;
            DrawCharHandle count = delegate (Graphics g1, string ch, ref int i, ref float x, ref float y, ref Brush b, ref Font f1, RectangleF r, int line) { chars++; };
            using (Bitmap bmp = new Bitmap(60, 60))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                DrawEx.TextCenter(g, count, "ab\ncd", 30, 0, Brushes.Black, f, 20);
                DrawEx.TextCenter(g, count, "ab\ncd", 30, 0, Brushes.Black, f, 20, count);
            }
            Assert.Equal(4 + 8, chars);
        }

        // A colour code becomes a t×t bitmap; gradients keep every row aligned whatever
        // the stride of the bitmap.
        [Fact]
        public void BlockColorDecodesCodesIntoBitmaps()
        {
            BlockColor bc = new BlockColor();
            bc.Cal(5);
            bc.Decode(new byte[] { 2, 0, 0, 0, 0, 0, 200 });
            Bitmap h = (Bitmap)bc.ToImage();
            for (int y = 0; y < 5; y++)
            {
                for (int x = 0; x < 5; x++)
                {
                    Assert.Equal(Color.FromArgb(255, x * 50, 0, 0), h.GetPixel(x, y));
                }
            }
            bc.Decode(new byte[] { 3, 0, 100, 0, 0, 200, 0 });
            Bitmap v = (Bitmap)bc.ToImage();
            Assert.Equal(Color.FromArgb(255, 0, 100, 0), v.GetPixel(4, 0));
            Assert.Equal(Color.FromArgb(255, 0, 200, 0), v.GetPixel(3, 4));
            bc.Decode(new byte[] { 1, 255, 0, 0 });
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), ((Bitmap)bc.ToImage()).GetPixel(2, 3));

            ColorElement a = new ColorElement(100, 100, 100);
            Assert.True(a.IsSame(new ColorElement(104, 96, 100), 4));
            Assert.False(a.IsSame(new ColorElement(100, 100, 105), 4));
        }

        // Chart figures grouped by key, scaled, sorted, summed per month and labelled.
        [Fact]
        public void ChartsGroupScaleSortAndFormat()
        {
            ListDic rows = new ListDic();
            string[] names = { "apple", "pear", "apple" };
            int[] qty = { 3, 5, 7 };
            for (int i = 0; i < names.Length; i++)
            {
                Obj o = new Obj("r" + i);
                o.SetValue("fruit", names[i]);
                o.SetValue("qty", qty[i]);
                rows.SetValue(o.ID, o);
            }
            ChartData cd = new ChartData();
            cd.Load(rows, "fruit", "qty");
            Assert.Equal(new List<string> { "apple", "pear" }, cd.Keys);
            Assert.Equal(10, cd.Values["apple"]);
            Assert.Equal(2, cd.Counts["apple"]);
            Assert.Equal(3, cd.Mins["apple"]);
            cd.CalA(200);
            Assert.Equal(100, cd.A["pear"]);
            cd.CalAB(200);
            Assert.Equal(200, cd.A["apple"]);
            Assert.Equal(100, cd.A["pear"]);
            cd.SortName();
            cd.Values["pear"] = 20;
            cd.SortValue();
            Assert.Equal("pear", cd.Keys[0]);

            Objs sales = new Objs();
            object[][] data =
            {
                new object[] { new DateTime(2024, 1, 3), 5 },
                new object[] { new DateTime(2024, 1, 20), "2.5" },
                new object[] { new DateTime(2023, 12, 31), 1.25m },
                new object[] { "not a date", 100 },
            };
            foreach (object[] d in data)
            {
                Obj o = new Obj();
                o.SetValue("day", d[0]);
                o.SetValue("amount", d[1]);
                sales.Add(o);
            }
            ChartDataMonth m = new ChartDataMonth();
            m.Load(sales, "day", "amount");
            Assert.Equal(7.5m, m.GetValue(2024, 1));
            Assert.Equal(1.25m, m.GetValue(2023, 12));
            Assert.Equal(0m, m.GetValue(2024, 2));
            Assert.Equal(2023, m.MinYear);
            Assert.Equal(7.5m, m.MaxValue);

            SeriesData s = new SeriesData();
            s.Add("a", 950);
            s.Add("b", 1500);
            s.Add("c", 2500000);
            s.Add("d", -2340000);
            s.Calculate(100);
            Assert.Equal(0.06, s.DrawValue[1], 3);
            SeriesData sorted = s.SortValue();
            Assert.Equal(new List<string> { "c", "b", "a", "d" }, sorted.Point);
            Assert.Equal(new[] { "2.5M", "1.5K", "950", "-2.34M" }, sorted.FormatValue("short"));
            Assert.Equal(new List<string> { "d", "c", "b", "a" }, s.Revert().Point);
        }

        // Gray and skin filters, and the colour masks with their set operations and
        // rectangles, over a 24-bit bitmap whose rows are padded.
        [Fact]
        public void ImageFiltersAndMasks()
        {
            Bitmap src = new Bitmap(2, 1, PixelFormat.Format32bppArgb);
            src.SetPixel(0, 0, Color.FromArgb(200, 120, 90));
            src.SetPixel(1, 0, Color.FromArgb(0, 0, 255));
            ImageFilter gray = new ImageFilterGray();
            gray.Before = src;
            gray.Filter();
            Assert.Equal(Color.FromArgb(29, 29, 29), gray.Affer.GetPixel(1, 0));
            Assert.Equal(Color.FromArgb(0, 0, 255), src.GetPixel(1, 0));
            ImageFilterSkin skin = new ImageFilterSkin();
            skin.Before = src;
            skin.Filter();
            Assert.Equal(Color.FromArgb(200, 120, 90), skin.Affer.GetPixel(0, 0));
            Assert.Equal(Color.FromArgb(0, 0, 0), skin.Affer.GetPixel(1, 0));

            Bitmap bmp = new Bitmap(3, 2, PixelFormat.Format24bppRgb);
            Color[] px = { Color.FromArgb(10, 100, 30), Color.FromArgb(200, 95, 0), Color.FromArgb(0, 0, 250),
                           Color.FromArgb(12, 18, 31), Color.FromArgb(210, 0, 0), Color.FromArgb(0, 150, 245) };
            for (int i = 0; i < px.Length; i++)
                bmp.SetPixel(i % 3, i / 3, px[i]);
            ImageMark green = new ImageMarkGreen();
            green.Set("100,10");
            green.Load(bmp);
            Assert.Equal(3, green.Width);
            Assert.Equal(new[] { true, true, false, false, false, false }, green.Mark);
            ImageMark range = new ImageMarkColorRange();
            range.Set("10,20,30,2");
            range.Load(bmp);
            Assert.Equal(new[] { false, false, false, true, false, false }, range.Mark);
            ImageMark red = new ImageMarkRed();
            red.Set("205,5");
            red.Load(bmp);
            Assert.Equal(new[] { false, true, false, false, true, false }, red.Mark);
            ImageMark blue = new ImageMarkBlue();
            blue.Set("247,3");
            blue.Load(bmp);
            Assert.Equal(new[] { false, false, true, false, false, true }, blue.Mark);

            red.Or(blue.Mark);
            Assert.Equal(new[] { false, true, true, false, true, true }, red.Mark);
            red.And(green.Mark);
            Assert.Equal(new[] { false, true, false, false, false, false }, red.Mark);
            blue.Cut(new[] { false, false, true, false, false, false });
            Assert.Equal(new[] { false, false, false, false, false, true }, blue.Mark);
            blue.AddRect(1, 1, 3, 2);
            Assert.Equal(new[] { false, false, false, false, true, true }, blue.Mark);
            blue.RemoveRect(2, 0, 3, 2);
            Assert.Equal(new[] { false, false, false, false, true, false }, blue.Mark);
        }

        // YUY2 camera data to a 32-bit bitmap and to PNG bytes.
        [Fact]
        public void YuvDecodesToBitmapAndPng()
        {
            byte[] yuy2 = { 235, 128, 16, 128, 81, 90, 81, 240 };
            byte[] bgra = YUV.DecompressYUY2(yuy2, 2, 2);
            Bitmap bmp = YUV.ParserBitmap(bgra, 2, 2);
            Assert.Equal(Color.FromArgb(255, 255, 255, 255), bmp.GetPixel(0, 0));
            Assert.Equal(Color.FromArgb(255, 0, 0, 0), bmp.GetPixel(1, 0));
            Color red = bmp.GetPixel(0, 1);
            Assert.True(red.R > 240 && red.G < 10 && red.B < 10, red.ToString());
            using (Bitmap png = new Bitmap(new MemoryStream(YUV.BitmapPNG(bgra, 2, 2))))
            {
                Assert.Equal(red, png.GetPixel(1, 1));
                Assert.Equal(Color.FromArgb(255, 255, 255, 255), png.GetPixel(0, 0));
            }
        }

        // Paragraph cuts text at tabs and line ends into spans; the text run of the
        // document keeps its lines as DrText records with the same Start and Length.
        [Fact]
        public void ParagraphAndDrTextSpans()
        {
            List<PointerM> spans = new Paragraph().BreakLine("\nab\nc\td");
            List<string> parts = new List<string>();
            foreach (PointerM p in spans)
                parts.Add(p.Index + ":" + p.Length);
            Assert.Equal(new List<string> { "1:2", "4:1", "6:1" }, parts);

            DrString run = new DrString();
            run.BreakLine("ab\nc", new Font("Arial", 10));
            Assert.Equal(2, run.Lines.Count);
            Assert.Equal(3, run.Lines[1].Start);
            Assert.Equal(1, run.Lines[1].Length);
            Assert.Equal(1, run.Lines[1].LineIndex);
            Assert.Equal("c", run.Lines[1].Text);
        }
    }
}

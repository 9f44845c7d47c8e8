using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Calnodex;
using Calnodex.AI;
using Calnodex.Code;
using Calnodex.Control;
using Calnodex.Data;
using Calnodex.F0;
using Calnodex.Lang;
using Calnodex.Zlib;
using Xunit;

namespace Calnodex.Tests
{
    public class LibraryTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "library-" + Guid.NewGuid().ToString("N"));
        private readonly string oldPath = CF.Path;

        public LibraryTests()
        {
            Directory.CreateDirectory(dir);
            // The program's folder, where the word lists ship in Resource (a window started
            // earlier may have pointed it elsewhere).
            CF.Path = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        }

        public void Dispose()
        {
            CF.Path = oldPath;
            try { Directory.Delete(dir, true); } catch { }
        }

        // The shipped envn.txt answers exact (spaces and case ignored), prefix and
        // substring lookups; a miss is "404".
        [Fact]
        public void TranlateLooksUpShippedEnglishWordList()
        {
            Tranlate t = new Tranlate();
            Assert.Equal("chào buổi sáng", t.Tran("Good  Morning"));
            Assert.True(F1.TranEnVn);
            Assert.Equal("good:tốt\ngood morning:chào buổi sáng\ngood night:chúc ngủ ngon\n", t.TranStar("good"));
            Assert.Equal("good morning:chào buổi sáng\nmorning:buổi sáng\n", t.Search("rning"));
            Assert.Equal("404", t.Tran("spaceship"));
            Assert.Equal("404", t.TranStar("zz"));
        }

        // Vnen.txt; input without accents lists every accented entry it can stand for, an
        // accented input gives its own meaning, and AddValue joins both tables.
        [Fact]
        public void TranlateVnEnFindsAccentedWordsFromPlainInput()
        {
            TranlateVnEn t = new TranlateVnEn();
            Assert.Equal("bạn : friend\r\nbàn : table", t.Tran(" ban "));
            Assert.True(F1.TranVnEn);
            Assert.Equal("table", t.Tran("bàn"));
            Assert.Equal("đường : road", t.Tran("duong"));
            t.AddValue("bàn  phím", "keyboard");
            Assert.Equal("bàn phím : keyboard", t.Tran("ban phim"));
            Assert.Equal("404", t.Tran("khong co"));
            t.AddValue("bàn", "desk");
            Assert.Equal("bạn : friend\r\nbàn : desk", t.Tran("ban"));
        }

        // Between two known keys the answer mixes both by distance, in the last interval
        // too; outside the keys the nearest key answers alone.
        [Fact]
        public void DecisionLinearInterpolatesBetweenKeys()
        {
            DecisionLinear d = new DecisionLinear();
            Assert.Equal("No Data to detect", d.Detect(1m));
            d.Add(10m, "cold");
            d.Add(20m, "mild", 3);
            d.Add(20m, "warm");
            d.Add(30m, "hot");
            Assert.Equal("mild 75.00%; warm 25.00%;", d.Detect(20m));
            Assert.Equal("cold 80.0%;mild 15.00%; warm 5.00%;", d.Detect(12m));
            Assert.Equal("mild 60.0%; warm 20.0%;hot 20.0%;", d.Detect(22m));
            Assert.Equal("hot 100%;", d.Detect(99m));
            Assert.Equal("cold 100%;", d.Detect(-5m));
        }

        // Exact key, unknown key (the last key answers) and keys containing the text,
        // weighted by how often each occurred.
        [Fact]
        public void DecisionSampleCountsOutcomes()
        {
            DecisionSample d = new DecisionSample();
            d.Add("rain morning", "umbrella", 3);
            d.Add("rain morning", "coat");
            d.Add("rain night", "stay");
            d.Add("sun", "hat");
            Assert.Equal("umbrella 75.00%; coat 25.00%;", d.Detect("rain morning"));
            Assert.Equal("hat 100%;", d.Detect("snow"));
            Assert.Equal("umbrella 50.0%; coat 16.666666666666666666666666670%;stay 16.666666666666666666666666670%;", d.DelectLike("rain"));
        }

        private string WriteCsv(string name, string text)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllBytes(file, Encoding.UTF8.GetPreamble());
            File.AppendAllText(file, text);
            return file;
        }

        // Csv reads a small file once (not twice) with a BOM-free first column, filters
        // rows, sums a column and exports what it holds.
        [Fact]
        public void CsvLoadsQueriesSumsAndExports()
        {
            string file = WriteCsv("shop.csv", "name,city,amount\r\napple,Hue,1.5\r\npear,Hanoi,2\r\nplum,Hue,4\r\n");
            Csv all = new Csv();
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                all.Open(fs);
                all.LoadSynAll();
                Assert.True(all.Done);
                System.Threading.Thread.Sleep(200);
            }
            Assert.Equal(3, all.Rows.Count);
            Assert.Equal(0, all.IndexOfColumn("name"));
            Assert.Equal(7.5m, all.Sum("amount"));

            Csv hue = new Csv();
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                hue.Open(fs);
                hue.Load("city", "Hue");
                Assert.Equal("Total rows = 2 Sum amount = 5.5", hue.CalSum("amount", "city", "Hue"));
            }
            Assert.Equal(new object[] { "plum", "Hue", "4" }, hue.Rows[1]);

            CF.Path = dir;
            hue.Export("hue.csv");
            Assert.Equal("name,city,amount\napple,Hue,1.5\nplum,Hue,4", File.ReadAllText(Path.Combine(dir, "hue.csv")));
        }

        // AData keeps one escaped line per record: add, read back (accents and line breaks
        // survive), update in place only when it fits, blank a record, and reopen.
        [Fact]
        public void ADataAddsUpdatesClearsAndReopens()
        {
            CF.Path = dir;
            AData a = new AData("notes.dat");
            Assert.Equal(0, a.Add("Hà Nội\nline2"));
            Assert.Equal(1, a.Add("hello \\ world"));
            Assert.Equal(2, a.Add("third"));
            Assert.Equal("Hà Nội\nline2", a.Get(0));
            Assert.Equal("H\\u00E0 N\\u1ED9i\\nline2", a.GetBase(0));
            Assert.Equal("third", a.Get(-1));
            Assert.True(a.Update(1, "hi"));
            Assert.False(a.Update(2, "much longer text"));
            Assert.True(a.Update(-1, "t"));
            Assert.True(a.ClearAt(2));

            AData b = new AData("notes.dat");
            Assert.Equal(3, b.Count());
            Assert.Equal("hi".PadRight(14), b.Get(1));
            Assert.Equal("     ", b.Get(2));
            Assert.Equal("Hà Nội\nline2", b.Get(0));
            Assert.StartsWith("Hà Nội\nline2\r\nhi ", b.GetAll());
            b.ClearAll();
            Assert.Equal("", b.GetAll());
            Assert.Equal("", b.Get(0));
        }

        // BlockMeta reads fields of a binary file in the order its description lists them.
        [Fact]
        public void BlockMetaReadsFieldsFromAStream()
        {
            BlockMeta m = new BlockMeta();
            m.Read("magic char 4\r\nversion int\r\n-flags short\r\nkey keylength 2\r\nmeta metadata");
            byte[] data = new byte[] { (byte)'M', (byte)'O', (byte)'C', (byte)'3', 7, 0, 0, 0, 2, 1, (byte)'K', (byte)'Y', 5, 0, 0, 0, 9, 0x10, 0x02, 0x00 };
            m.Cal(new MemoryStream(data));
            Assert.Equal("0 4 magic MOC3\r\n4 4 version 7\r\n8 2 flags 258\r\n10 7 key KY\r\n16 532 meta", m.Show());
        }

        private const string Page =
            "<div class='menu' id='m'><span>Home</span><span>News</span></div>" +
            "<div class='body' id='b'><span>Story <b>one</b></span></div>";

        // HtmlA queries elements whose attributes pass a condition run through Cal, and
        // descends with "," into the kept elements.
        [Fact]
        public void HtmlAQueriesElementsWithConditions()
        {
            List<Obj> divs = HtmlA.Query(Page, "div id=='b'");
            Assert.Single(divs);
            Assert.Equal("body", divs[0].GetValue("class"));
            Assert.Equal(new List<string> { "Home", "News" }, HtmlA.QueryInfo(Page, "div class=='menu',text"));
            Assert.Equal(new List<string> { "<span>Story one" }, HtmlA.QueryInfo(Page, "div id=='b',tagtext"));
            Assert.Equal(new List<string> { "<div class='body' id='b'><span>" }, HtmlA.QueryInfo(Page, "div id=='b'"));
            Assert.Equal(3, HtmlA.Query(Page, "span", "").Count);
            Assert.Equal(2, HtmlA.Query("<br/><p>x</p>", "*").Count);
            Assert.Equal(new List<string> { "<div class='menu' id='m'><span>Home</span><span>News</span></div>" }, HtmlA.Query(Page, "div", "id=='m'"));
        }

        // Table text: a th header spread over two rows by rowspan/colspan, then the data
        // rows under those names.
        [Fact]
        public void HtmlAReadsTableRowsUnderTheirHeaders()
        {
            string table = "<table><tr><th rowspan=2>Name</th><th colspan=2>Score</th></tr>" +
                "<tr><th>Math</th><th>Art</th></tr>" +
                "<tr><td>An</td><td>9</td><td>7</td></tr><tr><td>Binh</td><td><b>8</b></td><td>6</td></tr></table>";
            Objs rows = HtmlA.GetTableObjs(table);
            Assert.Equal(2, HtmlA.HeaderRow);
            Assert.Equal(2, rows.Count);
            Assert.Equal("I000002", rows[1].ID);
            Assert.Equal("Binh", rows[1].GetValue("Name"));
            Assert.Equal("8", rows[1].GetValue("ScoreMath"));
            Assert.Equal("6", rows[1].GetValue("Art"));
            // A data row written in bare th cells is read from them.
            Objs bare = HtmlA.GetTableObjs("<table><tr><th>Name</th><th>Age</th></tr><tr><td>An</td><td>9</td></tr><tr><th>Sum</th><th>9</th></tr></table>");
            Assert.Equal("Sum", bare[1].GetValue("Name"));
            Assert.Equal("9", bare[1].GetValue("Age"));
            // A cell past the header columns is left out and the rows after it are kept.
            Objs wide = HtmlA.GetTableObjs("<table><tr><th>Name</th></tr><tr><td>An</td><td>9</td></tr><tr><td>Binh</td></tr></table>");
            Assert.Equal(2, wide.Count);
            Assert.Equal("Binh", wide[1].GetValue("Name"));
            Objs none = HtmlA.GetTableObjs("<table><tr><td>A</td><td>B</td></tr></table>");
            Assert.Equal("Temp", none[0].ID);
            Assert.Equal(0, none[0].GetValue("B"));
        }

        private static TagNode Node(string tag, string head, string body, params TagNode[] childs)
        {
            TagNode n = new TagNode();
            n.Tag = tag;
            n.Head = head;
            n.Body = body;
            foreach (TagNode c in childs)
            {
                n.Childs.AddObj(c);
            }
            return n;
        }

        // A parsed table tree (TagNode): rows found under tbody, a two-row header, right
        // aligned cells as numbers and a picture cell giving its src.
        [Fact]
        public void HtmlAReadsParsedTableTree()
        {
            TagNode th1 = Node("th", " rowspan=2", "Item");
            th1.SetValue("rowspan", "2");
            TagNode th2 = Node("th", "", "Price");
            TagNode img = Node("img", " src='a.png'", "");
            img.SetValue("src", "a.png");
            TagNode table = Node("table", "", "",
                Node("tbody", "", "",
                    Node("tr", "", "", th1, th2),
                    Node("tr", "", "", Node("th", "", "VND")),
                    Node("tr", "", "", Node("td", "", "Tea"), Node("td", " align='right'", "12.5")),
                    Node("tr", "", "", Node("td", "", "", img), Node("td", " align='right'", "x"))));
            Objs rows = HtmlA.GetHtmlTableData(table);
            Assert.Equal(2, rows.Count);
            Assert.Equal("Tea", rows[0].GetValue("Item"));
            Assert.Equal(12.5m, rows[0].GetValue("Price VND"));
            Assert.Equal("a.png", rows[1].GetValue("Item"));
            Assert.Equal("x", rows[1].GetValue("Price VND"));
        }

        // XmlNode parses markup into a tree of offsets: children in order, an empty
        // element, a self-closing tag, and text after the last child (not a child itself).
        [Fact]
        public void XmlNodeParsesMarkupIntoATree()
        {
            string xml = "<div id='a'><p><p>in</p></p><i></i><br/>tail</div>";
            XmlNode root = new XmlNode(xml);
            Assert.Equal(xml.Length, root.Parser(0));
            Assert.Equal("div", root.Tag);
            Assert.Equal("<div id='a'>", root.OpenTag);
            Assert.Equal("</div>", root.CloseTag);
            Assert.Equal(3, root.Childs.Count);
            Assert.Equal("<p><p>in</p></p>", root.Childs[0].ToString());
            Assert.Equal("in", root.Childs[0].Childs[0].InnerContent);
            Assert.Equal("<i></i>", root.Childs[1].ToString());
            Assert.Equal("br/", root.Childs[2].Tag);
            Assert.Same(root, root.Childs[1].Parent);
        }

        public class Person
        {
            public int Age { get; set; }
            public string Name { get; set; }
            public string Code { get { return "P1"; } }
        }

        // Binds read and commit values to an Obj field, a .NET property, a list item and
        // a field of a list item; Commit types the text like the last value.
        [Fact]
        public void BindsReadAndCommitValues()
        {
            Obj o = new Obj("o");
            o.SetValue("city", "Hue");
            o.SetValue("count", 1);
            List<Bind> fields = new Bind(new DataSource(o)).AutoBind();
            Assert.Equal(2, fields.Count);
            Assert.Equal("Hue", fields[0].GetValue());
            fields[1].LastValue = fields[1].GetValue();
            Assert.True(fields[1].Commit("42"));
            Assert.Equal(42, o.GetValue("count"));

            Person p = new Person();
            List<Bind> props = new Bind(new DataSource(p)).ListBind(new string[] { "Code", "Age" });
            Assert.True(props[0].ReadOnly);
            props[1].SetValue("31");
            Assert.Equal(31, p.Age);

            Obj item = new Obj("i");
            DataSource list = new DataSource(new List<object> { "a", item });
            BindListItem bi = new BindListItem(list);
            Assert.Equal("a", bi.GetValue());
            bi.SetValue("b");
            BindListItemField bf = new BindListItemField(list, "price");
            Assert.Null(bf.GetValue());
            list.Index = 1;
            bf.LastValue = 1.5m;
            Assert.False(bf.Commit("abc"));
            Assert.True(bf.Commit("2.5"));
            Assert.Equal(2.5m, item.GetValue("price"));
            Assert.Same(item, bi.GetValue());
            Assert.Equal("b", ((List<object>)list.Target)[0]);
        }

        // MouseAreaEvents hands on the wrapped mouse event.
        [Fact]
        public void MouseAreaEventsWrapsMouseEvent()
        {
            MouseAreaEvents e = new MouseAreaEvents(new MouseEventArgs(MouseButtons.Right, 2, 30, 40, 120));
            Assert.Equal(MouseButtons.Right, e.Button);
            Assert.Equal(2, e.Clicks);
            Assert.Equal(new System.Drawing.Point(30, 40), e.Location);
            Assert.Equal(120, e.Delta);
        }

        // ListDicCube sorts the fields of a record set into text, number and date fields
        // and keeps each field's distinct values.
        [Fact]
        public void ListDicCubeTypesFields()
        {
            Objs data = new Objs();
            string[] cities = { "Hue", "Hanoi", "Hue" };
            for (int i = 0; i < 3; i++)
            {
                Obj o = new Obj((i + 1).ToString());
                o.SetValue("city", cities[i]);
                o.SetValue("qty", i + 1);
                o.SetValue("price", 10m * (3 - i));
                o.SetValue("day", new DateTime(2024, 1, i + 1));
                data.AddObj(o);
            }
            ListDicCube cube = new ListDicCube(data);
            Assert.Equal(new List<string> { "city" }, cube.TextFields);
            Assert.Equal(new List<string> { "qty", "price" }, cube.NumberFields);
            Assert.Equal("price", cube.DefaultNumberField);
            Assert.Equal("day", cube.DefaultDateField);
            Assert.Equal(2, cube.DistinstCount["city"]);
            Assert.Equal("number", cube.Types["qty"]);
        }

        // ObjTrack: a Changing subscriber can veto a write; Changed hears stored writes.
        [Fact]
        public void ObjTrackVetoesAndReportsChanges()
        {
            ObjTrack t = new ObjTrack("t");
            List<string> changed = new List<string>();
            t.Changed += (s, n, v) => { changed.Add(n + "=" + v); return false; };
            t.SetValue("a", 1);
            t.Changing += (s, n, v) => n == "locked";
            t.SetValue("locked", 2);
            t.SetValue("b", 3);
            Assert.Equal(1, t.GetValue("a"));
            Assert.Null(t.GetValue("locked"));
            Assert.Equal(new List<string> { "a=1", "b=3" }, changed);
        }

        // ObjTrackCount counts uses per value in a data file that survives reopening.
        [Fact]
        public void ObjTrackCountKeepsUseCountsInDataFile()
        {
            CF.Path = dir;
            string file = "use.json";
            ObjTrackCount c = new ObjTrackCount();
            c.TrackField = "Word";
            c.Open(file);
            c.UpdateTable();
            c.AddTrackCount("tea");
            c.AddTrackCount("rice");
            c.AddTrackCount("tea");
            Assert.Equal(new string[] { "rice", "tea" }, c.List());
            c.Save();
            Cache.CloseFile(file);
            Assert.Contains("rice", File.ReadAllText(Path.Combine(dir, file)));

            ObjTrackCount d = new ObjTrackCount();
            d.TrackField = "Word";
            d.Open(file);
            d.UpdateTable();
            Assert.Equal(2, d.Childs.Count);
            d.AddTrackCount("tea");
            Assert.Equal(new string[] { "rice", "tea" }, d.List());
            Cache.CloseFile(file);
        }

        // F3 reads display properties with defaults; FCurrent.Load fills its lists and
        // finds the shipped word lists.
        [Fact]
        public void F3AndFCurrentReadSettings()
        {
            Obj o = new Obj("o");
            o.SetValue("Type", "btn");
            o.SetValue("X", "12.5");
            o.SetValue("Width", 30);
            Assert.Equal("btn", F3.GetType(o));
            Assert.Equal("", F3.GetText(o));
            Assert.Equal(12.5f, F3.GetX(o));
            Assert.Equal(0f, F3.GetY(o));
            Assert.Equal(30f, F3.GetWidth(o));

            F1.TranEnVn = false;
            F1.TranVnEn = false;
            FCurrent.Load();
            Assert.Contains("Visible", FCurrent.SkipTrue);
            Assert.Contains("while", FCurrent.KeyWord);
            Assert.True(F1.TranEnVn);
            Assert.True(F1.TranVnEn);
            Assert.False(FCurrent.CheckResource("missing.txt"));
        }

        private enum Size
        {
            [Description("extra large")]
            XL,
            Small
        }

        // EnumUtil gives and parses an enum's description, falling back to its name.
        [Fact]
        public void EnumUtilUsesDescriptions()
        {
            Type util = typeof(F).Assembly.GetType("Calnodex.EnumUtil");
            MethodInfo describe = util.GetMethod("GetDescription", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo parse = util.GetMethod("Parse", BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(Type), typeof(string), typeof(bool) }, null);
            Assert.Equal("extra large", describe.Invoke(null, new object[] { Size.XL }));
            Assert.Equal("Small", describe.Invoke(null, new object[] { Size.Small }));
            Assert.Equal(Size.XL, parse.Invoke(null, new object[] { typeof(Size), "Extra Large", true }));
            Assert.Equal(Size.Small, parse.Invoke(null, new object[] { typeof(Size), "Small", false }));
        }

        // Mane walks a cursor over Objs, string[] and object[], and duplicates and deletes
        // records of an Objs.
        [Fact]
        public void ManeMovesOverLists()
        {
            Mane m = new Mane();
            m.Data = new string[] { "a", "b", "c" };
            Assert.Equal("a", m.First());
            Assert.Equal("b", m.Next());
            Assert.Equal("c", m.Last());
            Assert.Equal("c", m.Next());
            Assert.Equal("b", m.Previous());
            Assert.Equal("1/3:b", m.ToString());

            m.Data = new object[] { 1, 2 };
            Assert.Equal(2, m.Last());

            Objs objs = new Objs();
            Obj x = new Obj("1");
            x.SetValue("n", "x");
            objs.AddObj(x);
            objs.AddObj(new Obj("2"));
            Mane k = new Mane();
            k.Data = objs;
            Assert.Same(x, k.First());
            Obj copy = (Obj)k.Duplicate();
            Assert.Equal(3, objs.Count);
            Assert.Equal("x", copy.GetValue("n"));
            Assert.Same(copy, k.Current);
            Assert.Same(x, k.ID("1"));
            Assert.Same(x, k.Delete());
            Assert.Equal(2, objs.Count);
            Assert.Null(k.ID("1"));
        }

        // Validators accept their kinds (and null where named so).
        [Fact]
        public void ValidatorsCheckValueKinds()
        {
            ValidateBase[] v = { new ValidateBoolNull(), new ValidateDateNull(), new ValidateNumber(), new ValidateNumberNull() };
            Assert.Equal(new[] { true, true, false, true }, Array.ConvertAll(v, x => x.Check(null)));
            Assert.Equal(new[] { true, false, false, false }, Array.ConvertAll(v, x => x.Check(true)));
            Assert.Equal(new[] { false, true, false, false }, Array.ConvertAll(v, x => x.Check("2024-01-31")));
            Assert.Equal(new[] { false, false, true, true }, Array.ConvertAll(v, x => x.Check(3.5m)));
            Assert.Equal("is not Number or Null", v[3].ToString());
        }

        // ChangePercent shows a change with its percent, or nothing when unchanged.
        [Fact]
        public void ChangePercentShowsChange()
        {
            ChangePercent c = new ChangePercent();
            c.Percent = 5m;
            Assert.Equal("", c.ToString());
            c.Change = -3.5m;
            c.Percent = 12.345m;
            Assert.Equal((-3.5m).ToString() + "(" + (12.35m).ToString("#.00") + "%)", c.ToString());
        }

        // The checksums give their standard check values.
        [Fact]
        public void ChecksumsGiveStandardValues()
        {
            byte[] digits = Encoding.ASCII.GetBytes("123456789");
            Crc32 crc = new Crc32();
            Assert.Equal(0xCBF43926u, crc.ComputeChecksum(digits));
            Assert.Equal(BitConverter.GetBytes(0xCBF43926u), crc.ComputeChecksumBytes(digits));
            Assert.Equal(0u, crc.ComputeChecksum(new byte[0]));
            byte[] wiki = Encoding.ASCII.GetBytes("Wikipedia");
            Assert.Equal(0x11E60398u, Adler.Adler32(1, wiki, 0, wiki.Length));
            uint part = Adler.Adler32(1, wiki, 0, 4);
            Assert.Equal(0x11E60398u, Adler.Adler32(part, wiki, 4, wiki.Length - 4));
            byte[] big = new byte[10000];
            for (int i = 0; i < big.Length; i++) big[i] = 0xFF;
            Assert.Equal(SlowAdler(big), Adler.Adler32(1, big, 0, big.Length));
            Assert.Equal(1u, Adler.Adler32(5, null, 0, 0));
        }

        private static uint SlowAdler(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        // The QR exceptions are argument errors carrying their message.
        [Fact]
        public void QRExceptionsCarryMessage()
        {
            System.Action fail = () => { throw new Calnodex.QRCode.ExceptionHandler.DecodingFailedException("no finder"); };
            ArgumentException e = Assert.Throws<Calnodex.QRCode.ExceptionHandler.DecodingFailedException>(fail);
            Assert.Equal("no finder", e.Message);
            Assert.Equal("no pattern", new Calnodex.QRCode.ExceptionHandler.AlignmentPatternNotFoundException("no pattern").Message);
        }
    }
}

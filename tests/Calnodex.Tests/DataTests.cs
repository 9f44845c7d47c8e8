using System;
using System.Drawing;
using System.IO;
using System.Text;
using Calnodex;
using Xunit;

namespace Calnodex.Tests
{
    // Data files through Cache.GetFile and ObjIO, each test in its own temp folder set as CF.Path.
    public class DataTests : IDisposable
    {
        readonly string dir;
        readonly string oldPath;

        public DataTests()
        {
            dir = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            oldPath = CF.Path;
            CF.Path = dir;
        }

        public void Dispose()
        {
            foreach (string name in new System.Collections.Generic.List<string>(Cache.FileIO.Keys))
            {
                if (name.StartsWith(dir.Replace('/', '\\')))
                {
                    Cache.FileIO[name].Close();
                    Cache.FileIO.Remove(name);
                }
            }
            CF.Path = oldPath;
            F.Current = null;
            Directory.Delete(dir, true);
        }

        string Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
            return name;
        }

        static ObjIO Reopen(string name)
        {
            Cache.CloseFile(name);
            return Cache.GetFile(name);
        }

        // A script edits a record through \"file", then records are added and deleted; all reads back.
        [Fact]
        public void RecordFileChangedAddedDeletedAndSavedReadsBack()
        {
            Write("p.sellanex", "p1: name=\"Ann\" age=30\r\n\tc1: toy=\"ball\"\r\np2: name=\"Bob\" age=41\r\n");
            Fi.RunAll("f = \\\"p.sellanex\"\np = f.Data.GetMatch(\"name\", \"Ann\")\np.age = 31\nf.Save()", new Obj());
            ObjIO io = Reopen("p.sellanex");
            Assert.Equal(31, io.Data.Key["p1"].GetValue("age"));
            Assert.Equal("ball", io.Data.Key["p1"].Childs[0].GetValue("toy"));

            Obj n = new Obj("p3");
            n.SetValue("name", "Chi");
            io.Data.AddObj(n);
            io.Data.Delete(io.Data.Key["p2"]);
            Assert.True(io.Save());

            io = Reopen("p.sellanex");
            Assert.Equal(new[] { "p1", "p3" }, io.Data.ConvertAll(o => o.ID).ToArray());
            Assert.Equal("Chi", io.Data.Key["p3"].GetValue("name"));
        }

        // Offsets in the Map are bytes: a BOM and multi-byte text before a record don't shift rewrites.
        // Non-ASCII is written as \uXXXX, keeping line breaks and TABs, and a rewrite fits in place
        // only if its escaped text does.
        [Fact]
        public void RecordRewriteAfterBomAndNonAsciiText()
        {
            File.WriteAllBytes(Path.Combine(dir, "b.sellanex"), Encoding.UTF8.GetBytes("\uFEFFp1: name=\"Bé\"\r\np2: name=\"Cy\"\r\n\tc: n=1\r\np3: name=\"Diiiii\"\r\np4: name=\"Fo\"\r\n"));
            ObjIO io = Cache.GetFile("b.sellanex");
            io.Data.Key["p2"].SetValue("name", "Hà Nội");
            io.Data.Key["p3"].SetValue("name", "Ẻm");
            io.Save();

            io = Reopen("b.sellanex");
            Assert.Equal(4, io.Data.Count);
            Assert.Equal("Bé", io.Data.Key["p1"].GetValue("name"));
            Assert.Equal("Hà Nội", io.Data.Key["p2"].GetValue("name"));
            Assert.Equal(1, io.Data.Key["p2"].Childs[0].GetValue("n"));
            Assert.Equal("Ẻm", io.Data.Key["p3"].GetValue("name"));
            Assert.Equal("Fo", io.Data.Key["p4"].GetValue("name"));
        }

        // Record rules: an escaped line break stays in its field, a child line after a deeper one
        // goes to the parent of its depth, and the first of two records with one ID is the key.
        [Fact]
        public void RecordRulesEscapedBreakNestingAndDuplicateKey()
        {
            Write("r.sellanex", "a1: note=\"one\\ntwo\"\n\tc1: n=1\n\t\tg1: n=2\n\t\t\tx1: n=3\n\t\tg2: n=4\na1: note=\"again\"\n");
            Objs d = Cache.GetFile("r.sellanex").Data;

            Assert.Equal(2, d.Count);
            Assert.Equal("one\ntwo", d[0].GetValue("note"));
            Obj c1 = d[0].Childs[0];
            Assert.Equal(new[] { "g1", "g2" }, c1.Childs.ConvertAll(o => o.ID).ToArray());
            Assert.Same(c1, c1.Childs[1].Parent);
            Assert.Single(d.Key);
            Assert.Equal("one\ntwo", d.Key["A1"].GetValue("note"));
        }

        // A missing file loads empty; saving a record creates it.
        [Fact]
        public void MissingRecordFileIsEmptyAndSaveCreatesIt()
        {
            ObjIO io = Cache.GetFile("new.sellanex");
            Assert.Equal("NotExists", io.ST);
            Assert.Empty(io.Data);

            Obj o = new Obj("x1");
            o.SetValue("a", 1);
            io.Data.AddObj(o);
            io.Save();

            Assert.True(File.Exists(Path.Combine(dir, "new.sellanex")));
            Assert.Equal(1, Reopen("new.sellanex").Data.Key["x1"].GetValue("a"));
        }

        [Fact]
        public void DictionaryFileGivesLowerCaseKeysAndText()
        {
            Write("w.dic", "Hello: xin chao\r\nBye: tam biet\r\n");
            Objs d = Cache.GetFile("w.dic").Data;
            ObjText t = (ObjText)d.GetMatch("ID", "hello");
            Assert.Equal("xin chao", t.Text);
            Assert.Equal("bye:tam biet", d[1].ToString());
        }

        // CSV: BOM-free header names, typed columns (Auto), quoted separators and quotes; Save writes
        // F.ToCSV.
        [Fact]
        public void CsvFileLoadsTypedAndSavesBack()
        {
            File.WriteAllBytes(Path.Combine(dir, "c.csv"), Encoding.UTF8.GetBytes("\uFEFFname,age,joined,note\r\nAnn,30,2020/01/31,\"a, b\"\r\nBob,41,2021/12/01,\"say \"\"hi\"\"\"\r\n"));
            ObjIO io = Cache.GetFile("c.csv");
            Obj ann = io.Data[0];
            Assert.Equal("Ann", ann.GetValue("name"));
            Assert.Equal(30, ann.GetValue("age"));
            Assert.Equal(new DateTime(2020, 1, 31), ann.GetValue("joined"));
            Assert.Equal("a, b", ann.GetValue("note"));
            Assert.Equal("say \"hi\"", io.Data[1].GetValue("note"));

            ann.SetValue("age", 31);
            io.Save();
            Objs back = Reopen("c.csv").Data;
            Assert.Equal(31, back[0].GetValue("age"));
            Assert.Equal("say \"hi\"", back[1].GetValue("note"));
        }

        [Fact]
        public void JsonFileLoadsAndSavesBack()
        {
            Write("j.json", "[{\"id\":\"a\",\"n\":1},{\"id\":\"b\",\"n\":2}]");
            ObjIO io = Cache.GetFile("j.json");
            Assert.Equal("b", io.Data[1].ID);
            io.Data[0].SetValue("n", 5);
            io.Save();
            Objs d = Reopen("j.json").Data;
            Assert.Equal(5, Convert.ToInt32(d[0].GetValue("n")));
            Assert.Equal(2, d.Count);
        }

        // Cache: one ObjIO a path, file bytes pooled until the file is written, a blank bitmap for a
        // missing image, a data: image on first use, idle files closed by CloseTimeOut.
        [Fact]
        public void CacheSharesFilesPoolsBytesAndClosesIdleFiles()
        {
            Write("a.sellanex", "a1: n=1\r\n");
            ObjIO io = Cache.GetFile("a.sellanex");
            Assert.Same(io, Cache.GetFile("a.sellanex"));

            Cache.GetFileBinary("a.sellanex");
            Assert.True(Cache.FilePools.ContainsKey(io.FileName));
            io.WriteAllByte(Encoding.ASCII.GetBytes("a1: n=2\r\n"));
            Assert.False(Cache.FilePools.ContainsKey(io.FileName));

            Image img = Cache.GetImage("none-" + Guid.NewGuid().ToString("N") + ".png");
            Assert.Equal(new Size(1, 1), img.Size);
            using (MemoryStream png = new MemoryStream())
            {
                new Bitmap(2, 3).Save(png, System.Drawing.Imaging.ImageFormat.Png);
                Assert.Equal(new Size(2, 3), Cache.GetImage("data:image/png;base64," + Convert.ToBase64String(png.ToArray())).Size);
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                File.WriteAllBytes(file, png.ToArray());
                Assert.Equal(new Size(2, 3), Image.FromStream(new MemoryStream(Cache.GetImageBytes(file))).Size);
                File.Delete(file);
            }

            io.Open();
            io.Last = DateTime.Now.AddMinutes(-1);
            Cache.CloseTimeOut();
            Assert.Equal(ObjIO.FMode.Close, io.fmode);
        }

        // The main window's script file runs again when it changes on disk.
        [Fact]
        public void MainWindowScriptRunsAgainWhenItsFileChanges()
        {
            string file = Path.Combine(dir, "s.t");
            File.WriteAllText(file, "x = 1");
            using (F21 form = new F21(file))
            {
                Assert.Equal(1, form.io.Value.GetValue("x"));
                File.WriteAllText(file, "x = 22");
                File.SetLastWriteTime(file, DateTime.Now.AddSeconds(5));
                form.io.Open();
                form.io.Close();
                Assert.Equal(22, form.io.Value.GetValue("x"));
            }
        }
    }
}

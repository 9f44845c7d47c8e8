using System;
using System.Collections.Generic;
using Calnodex;
using Xunit;

namespace Calnodex.Tests
{
    // Objs queries and Obj values, on lists made from record text (F.TextToObjs, as ObjIO reads it).
    public class ObjsTests : IDisposable
    {
        public void Dispose()
        {
            F.Current = null;
        }

        static Objs People()
        {
            return F.TextToObjs("a1: name=\"Ann\" city=\"HN\" age=30 pay=10\na2: name=\"Bob\" city=\"SG\" age=41 pay=20\na3: name=\"Cy\" city=\"HN\" age=25 pay=5");
        }

        static string Ids(Objs list)
        {
            return string.Join(",", list.ConvertAll(o => o.ID));
        }

        [Fact]
        public void QueriesFilterSortPageGroupPivotAndAggregate()
        {
            Objs d = People();
            Assert.Equal("a1,a2", Ids(d.Filter("age>26")));
            Obj root = new Obj("root");
            root.SetValue("list", d);
            Assert.Equal("a2", Ids((Objs)Fi.RunAll("list.Filter(x=>x.pay>15)", root)));
            Assert.Equal(35, Convert.ToInt32(d.Sum("pay")));
            Assert.Equal(41, d.Max("age"));
            Assert.Equal(25, d.Min("age"));
            Assert.Equal(15m, Convert.ToDecimal(People().Top(2).Avg("pay"))); // 10 and 20, before sorting

            Assert.Equal("a3,a1,a2", Ids(d.Sort("age")));
            Assert.Equal("a3,a2,a1", Ids(d.SortD("name")));
            Assert.Equal("a1", Ids(d.Page(2, 2)));

            Objs byCity = d.Columns("city,Sum(pay) as total");
            Assert.Equal(15, Convert.ToInt32(byCity.GetMatch("city", "HN").GetValue("total")));
            Assert.Equal(2, d.GroupBy("city").Count);
            Objs pivot = d.Pivot("city", "name", "pay");
            Assert.Equal(20, Convert.ToInt32(pivot.GetMatch("city", "SG").GetValue("Bob")));
        }

        // GetMatch and ContainValue on a value nobody has: null and false, not an exception.
        [Fact]
        public void MatchOnMissingValueGivesNull()
        {
            Objs d = People();
            Assert.Null(d.GetMatch("name", "Zed"));
            Assert.Equal("a2", d.GetMatch("name", "Bob").ID);
            Assert.Null(d.GetMatch("name", "Zed"));
            Assert.False(d.ContainValue("city", "XX"));
            Assert.True(d.ContainValue("city", "SG"));
        }

        // Auto types text columns: d/m/y dates, ints, decimals, phone stays text; "1.234,5" columns read
        // the Vietnamese way.
        [Fact]
        public void AutoTypesTextColumns()
        {
            Objs d = F.TextToObjs("r1: day=\"25/12/2020\" n=\"7\" price=\"1.5\" phone=\"0901\"\nr2: day=\"01/02/2021\" n=\"8\" price=\"2.25\" phone=\"0902\"");
            d.Auto();
            Obj r = d[0];
            Assert.Equal(new DateTime(2020, 12, 25), r.GetValue("day"));
            Assert.Equal(new DateTime(2021, 2, 1), d[1].GetValue("day"));
            Assert.Equal(7, r.GetValue("n"));
            Assert.Equal(1.5m, r.GetValue("price"));
            Assert.Equal("0901", r.GetValue("phone"));

            Objs vn = F.TextToObjs("r1: vn=\"1.234,5\"\nr2: vn=\"2.000,25\"");
            vn.Auto();
            Assert.Equal(1234.5m, Convert.ToDecimal(vn[0].GetValue("vn")));

            Objs gap = F.TextToObjs("r1: day=\"01/02/2021\"\nr2: day=\"\"\nr3: day=\"25/12/2020\"");
            gap.Auto();
            Assert.Equal(new DateTime(2020, 12, 25), gap[2].GetValue("day"));
        }

        [Fact]
        public void ExportsCsvJsonAndHtml()
        {
            Objs d = F.TextToObjs("k1: name=\"A, \\\"B\\\"\" n=1\nk2: name=\"<C>\" n=2");
            Assert.Equal("name,n\r\n\"A, \"\"B\"\"\",1\r\n<C>,2\r\n", F.ToCSV(d, ","));
            Assert.Equal("[{\"name\":\"A, \\\"B\\\"\",\"n\":1},{\"name\":\"<C>\",\"n\":2}]", F.ToJSONList(d));
            string html = F.ToHtmlTableWithKey(d, " class=\"datatable\"");
            Assert.StartsWith("<table class=\"datatable\">", html);
            Assert.Contains("<tr><th>key</th><th>name</th><th>n</th></tr>", html);
            Assert.Contains("<tr><td>k2</td><td>&lt;C&gt;</td><td>2</td></tr>", html);
        }

        // Fields keep their order and ignore case; removing by another case leaves no stale key;
        // an edit marks the record changed.
        [Fact]
        public void FieldsOrderedCaseInsensitiveAndEditsMarkChange()
        {
            Obj o = new Obj("x");
            o.SetValue("Name", "A");
            o.SetValue("b", 2);
            o.SetValue("a", 1);
            Assert.Equal("{x: Name=\"A\" b=2 a=1}", o.ToString());
            Assert.Equal("A", o.GetValue("NAME"));
            Assert.Equal(2, o.ChangeMode);

            o.SetValue("NAME", null);
            Assert.Equal(new List<string> { "b", "a" }, o.Field.Keys);
            Assert.Equal("{x: b=2 a=1}", o.ToString());
        }

        // Formula fields, values read through Inherit, and a Changing handler that vetoes a name.
        [Fact]
        public void FormulaInheritAndChangingVeto()
        {
            Obj f = new Obj("f");
            f.SetValue("p", 3);
            f.SetValue("q", 4);
            f.SetValue("t", "=p*q");
            Assert.Equal(12, f.UpdateValueView("t"));
            Assert.Equal(12, f.GetValueView("t"));

            Obj parent = new Obj("parent");
            parent.SetValue("color", "red");
            Obj child = new Obj("child");
            child.Inherit = parent;
            child.InheritGet = true;
            child.SetValue("size", 2);
            Assert.Equal("red", child.GetValue("color"));
            Assert.Equal(2, child.GetValue("size"));

            Obj v = new Obj("v");
            v.Changing += (obj, name, value) => name == "locked";
            v.SetValue("locked", 1);
            v.SetValue("free", 2);
            Assert.Null(v.GetValue("locked"));
            Assert.Equal(2, v.GetValue("free"));
        }

        // ObjJoin reads the joined record's field; ObjLink reads a file's record keyed by the current
        // record's field. A key with no record gives null.
        [Fact]
        public void JoinAndLinkLookups()
        {
            Objs d = People();
            Objs cities = F.TextToObjs("HN: full=\"Ha Noi\"\nSG: full=\"Sai Gon\"");
            cities.CheckUpdate(); // the ID index, as ObjIO builds it when it reads a file
            ObjJoin join = d.Join(cities, "c", "city", "ID");
            join.AObj = d[1];
            Assert.Equal("Sai Gon", join.GetValue("full"));
            Assert.Same(join, d.Joins["c"]);
            join.AObj = new Obj("z");
            join.AObj.SetValue("city", "XX");
            Assert.Null(join.GetValue("full"));

            ObjIO io = new ObjIO("none");
            io.Data = cities;
            ObjLink link = io.Link("cty", "Key", "city");
            Assert.Same(link, F.Local.GetValue("cty"));
            F.Current = d[0];
            Assert.Equal("Ha Noi", link.GetValue("full"));
            F.Current = join.AObj;
            Assert.Null(link.GetValue("full"));
            F.Local.Remove("cty");
        }

        // ObjDic indexes by an expression (first wins) and Load runs "key: script" lines, merging keys.
        [Fact]
        public void ObjDicIndexesByExpressionAndLoadsScriptLines()
        {
            ObjDic byCity = new ObjDic();
            byCity.Source = People();
            byCity.UpdateDicKey("city");
            Assert.Equal(2, byCity.Count);
            Assert.Equal("a1", byCity["hn"].ID);

            ObjDic theme = new ObjDic();
            theme.Load("btn: fill=\"red\" width=10\r\nlabel: fill=\"blue\"\r\nbtn: height=5");
            Assert.Equal("{btn: fill=\"red\" width=10 height=5}", theme["BTN"].ToString());
            Assert.Equal("blue", theme["label"].GetValue("fill"));
        }

        public class Person
        {
            public string Name { get; set; }
            public int Age { get; set; }
        }

        // ObjWrap reads and writes a .NET object's properties; ObjCheck runs its check rule on a record.
        [Fact]
        public void WrapAndCheck()
        {
            Person p = new Person { Name = "N", Age = 3 };
            ObjWrap w = new ObjWrap();
            w.Target = p;
            w.Load();
            Assert.Equal(3, w.GetValue("Age"));
            w.SetValue("Age", "42");
            Assert.Equal(42, p.Age);
            Assert.Equal(new List<string> { "Name", "Age" }, w.Field.Keys);

            ObjCheck check = new ObjCheck();
            check.SetValue("check", "age>26");
            Objs d = People();
            Assert.True(check.Checking(d[0]));
            Assert.False(check.Checking(d[2]));
        }
    }
}

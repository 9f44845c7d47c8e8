using System;
using Calnodex;
using Xunit;

namespace Calnodex.Tests
{
    // The Cal engine as web templates and attribute scripts run it: Cal.Run on a context Obj.
    public class CalTests
    {
        [Fact]
        public void ArithmeticFollowsPriorityAndNumberTypes()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(18, Cal.Run("(2 + 3) * 4 - 10 / 4", o));
            Assert.Equal(3.5m, Cal.Run("7 / 2.0", o));
            Assert.Equal(1024, Cal.Run("2 ^ 10", o));
            Assert.Equal(3.0, Convert.ToDouble(Cal.Run("9 ^ 0.5", o)));
            Assert.Equal("1099511627776", Cal.Run("2 ^ 40", o).ToString());
            Assert.Equal("24691357802469135780246", Cal.Run("12345678901234567890123 * 2", o).ToString());
            Assert.IsType<BigInteger>(Cal.Run("12345678901234567890123 * 2", o));
        }

        [Fact]
        public void LinesAssignFieldsAndLastLineGivesTheValue()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(10, Cal.Run("n = 4\ntotal = n * (n + 1) / 2\ntotal", o));
            Assert.Equal(4, o.GetValue("n"));
            Assert.Equal(10, o.GetValue("total"));
            Assert.Equal(2, Cal.Run("a = \"x\"\nb = 2\nb", o));
            Assert.Equal(20, Cal.Run("l = [10,20,30]\nl[1]", o));
            Assert.IsType<LObj>(o.GetValue("l"));
            Assert.Equal(3, Cal.Run("i = 1, i++, i++\ni", o));
        }

        [Fact]
        public void UnaryMinusNegatesNamesAndGroups()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(-5, Cal.Run("x = 5\ny = -x\ny", o));
            Assert.Equal(-5, Cal.Run("-(2 + 3)", o));
            Assert.Equal(-6, Cal.Run("a = 2\na * -3", o));
        }

        [Fact]
        public void IfElseOnItsOwnLine()
        {
            Obj o = new Obj("ctx");
            Assert.Equal("odd", Cal.Run("x = 7\nif (x % 2 == 0) { \"even\" } else { \"odd\" }", o));
            Assert.Equal(1, Cal.Run("x = 7\nif (x > 1) { r = 1 }\nr", o));
            Assert.Equal(1, o.GetValue("r"));
        }

        [Fact]
        public void WhileAndForLoops()
        {
            Obj o = new Obj("ctx");
            Assert.Null(Cal.Run("i = 0\ns = 0\nwhile (i < 5) {\n  s = s + i\n  i = i + 1\n}", o));
            Assert.Equal(5, o.GetValue("i"));
            Assert.Equal(10, o.GetValue("s"));
            Assert.Equal(6, Cal.Run("t = 0\nfor (v in [1,2,3]) { parent.t = t + v }\nt", o));
        }

        [Fact]
        public void SwitchPicksTheCase()
        {
            Obj o = new Obj("ctx");
            string sw = "switch (x) { case 1: r = \"one\" break case 2: r = \"two\" break default: r = \"many\" break }";
            Cal.Run("x = 2\n" + sw, o);
            Assert.Equal("two", o.GetValue("r"));
            Cal.Run("x = 9\n" + sw, o);
            Assert.Equal("many", o.GetValue("r"));
            // The last branch may end the block without a break.
            Cal.Run("x = 2\nswitch (x) { case 1: r = \"one\" break case 2: r = \"last\" }", o);
            Assert.Equal("last", o.GetValue("r"));
            Cal.Run("x = 9\nswitch (x) { case 1: r = \"one\" break default: r = \"other\" }", o);
            Assert.Equal("other", o.GetValue("r"));
        }

        [Fact]
        public void LambdasAndFunctionsSeeTheCallersScope()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(50, Cal.Run("sq = { p0 * p0 }\nsq(7) + 1", o));
            Assert.IsType<Statement>(o.GetValue("sq"));
            Assert.Equal(4, Cal.Run("k = 3\nf = { p0 + k }\nf(1)", o));
            Assert.Equal(50, Cal.Run("function sq2(a) { a * a }\nsq2(7) + 1", o));
            Assert.IsType<Funcment>(o.GetValue("sq2"));
        }

        [Fact]
        public void ReturnStopsTheScriptAndRestoresTheContext()
        {
            Obj o = new Obj("ctx");
            object before = F.Current;
            Cal.Run("r = 1\nreturn\nr = 2", o);
            Assert.Equal(1, o.GetValue("r"));
            Cal.Run("f = { return }\nf()", o);
            Assert.Same(before, F.Current);
        }

        [Fact]
        public void PrefixesReachLocalThisAndParent()
        {
            Obj o = new Obj("ctx");
            try
            {
                Assert.Equal(5, Cal.Run("$g = 4\n$g + 1", o));
                Assert.Equal(4, F.Local.GetValue("g"));
                Assert.Equal("ctx", Cal.Run("this.ID", o));
            }
            finally
            {
                F.Local.Dic.Remove("g");
            }
        }

        [Fact]
        public void HashNameIsSetAndReadUnderTheSameName()
        {
            try
            {
                Assert.Equal(9, Cal.Run("#hv = 8\n#hv + 1", new Obj("ctx")));
            }
            finally
            {
                F._Var.Dic.Remove("hv");
            }
        }

        [Fact]
        public void ContextColonSelectsOrCreatesObjInCurrentIO()
        {
            Obj o = new Obj("ctx");
            ObjIO oldIO = F.CurrentIO;
            object oldParent = F.CurrentParent;
            Obj oldObj = F.CurrentObj;
            try
            {
                F.CurrentIO = new ObjIO("cal-test");
                Cal.Run("p: x = 1, y = 2", o);
                Obj p = F.CurrentIO.Data.Key["p"];
                Assert.Equal(1, p.GetValue("x"));
                Assert.Equal(2, p.GetValue("y"));
                Assert.Null(o.GetValue("x"));
                // Siblings at one depth share their parent.
                Cal.Run("top:\n| a: x = 1\n| b: y = 2\n|| c: z = 3\n|| d: w = 4", o);
                Obj b = F.CurrentIO.Data.Key["top"].Childs.Key["b"];
                Assert.Equal(2, b.GetValue("y"));
                Assert.Equal(4, b.Childs.Key["d"].GetValue("w"));
                Cal.Run("q = this\nq::", o);
                Assert.Same(o, F.CurrentParent);
                Assert.Same(o, F.CurrentObj);
            }
            finally
            {
                F.CurrentIO = oldIO;
                F.CurrentParent = oldParent;
                F.CurrentObj = oldObj;
            }
        }

        [Fact]
        public void BackslashPathReadsAFileOfTheProgramFolder()
        {
            string name = "cal" + Guid.NewGuid().ToString("N") + ".txt";
            string file = System.IO.Path.Combine(CF.Path.Replace('\\', System.IO.Path.DirectorySeparatorChar), name);
            System.IO.File.WriteAllText(file, "hello file");
            try
            {
                object io = Cal.Run("f = \\" + name + "\nf", new Obj("ctx"));
                Assert.IsType<ObjIO>(io);
                Assert.Equal("hello file", ((ObjIO)io).Text());
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }

        [Fact]
        public void FormulaFieldsEvalAndCastNumber()
        {
            Obj o = new Obj("ctx");
            o.SetValue("price", 4);
            o.SetValue("num", 3);
            o.SetValue("total", "=price*num");
            Assert.Equal(12, Cal.RunExpression("total", o));
            Assert.Equal(12, o.FieldExpression.GetValue("total"));
            Assert.Equal(14, Cal.Eval("2+3*4"));
            Assert.Equal("abc", Cal.Eval("\"abc\""));
            Assert.Equal(-12, Cal.CastNumber("-12"));
            Assert.Equal(1.5m, Cal.CastNumber("1.5"));
            Assert.Equal(12345678901L, Cal.CastNumber("12345678901"));
        }

        [Fact]
        public void ConditionsOverObjsGoThroughToPhaseAndCalPhase()
        {
            Objs items = F.TextToObjs("a: price=2\nb: price=5");
            Assert.True(items.Exists("price > 4"));
            Assert.False(items.Exists("price > 9"));
        }

        [Fact]
        public void OperatorLibraryHandlesEachType()
        {
            Assert.Equal(3.5m, FS.Add(1.5m, 2));
            Assert.Equal("ab", FS.Add("a", "b"));
            Assert.Equal(5L, FS.Add(2L, 3));
            Assert.Equal(3.5m, FS.Add(1, 2.5));
            Assert.Equal(3000000001m, FS.Add(1, 3000000000L));
            Assert.Equal(2.5f, FS.Add(1f, 1.5f));
            Assert.Equal(1, FS.Module(7, 2));
            Assert.Equal(true, FS.Equal("a", "a"));
            Assert.Equal(true, FS.Greater(3, 2));
            Assert.Equal(-4, FS.Negative(4));
            Assert.Equal(8, FS.LeftShift(1, 3));
            Assert.Equal(true, Cal.Run("\"abc\" %% \"B\"", new Obj()));
            Assert.Equal(true, Cal.Run("\"abc\" %> \"ab\"", new Obj()));
            Assert.Equal(true, Cal.Run("true && !false", new Obj()));
            Assert.Equal(new DateTime(2020, 1, 3), FS.Add(new DateTime(2020, 1, 1), 2));
        }

        [Fact]
        public void MissingNameAndBrokenScriptGiveNullWithoutHanging()
        {
            Obj o = new Obj("ctx");
            Assert.Null(Cal.Run("nosuch", o));
            Assert.Equal(1, Cal.Run("nosuch + 1", o));
            Assert.Equal("Error:if", Cal.Run("if (x", o));
            Assert.Equal("Error:if", Cal.Run("if (x > 1)", o));
            foreach (string bad in new string[] { "a = (1 +", "if (", "x = [1, 2", "f = { p0", "\"abc" })
            {
                System.Threading.Tasks.Task<object> t = System.Threading.Tasks.Task.Run(() => Cal.Run(bad, o));
                Assert.True(t.Wait(5000), bad);
            }
        }
    }
}

using System;
using System.IO;
using Calnodex;
using Calnodex.Code;
using Xunit;

namespace Calnodex.Tests
{
    // The Block/Solve engine: new Block(text).ParserChild() then Solve.Do, with F.Current the
    // Obj the statements work on, as Objs.Kind/GetKinds and SvgObj.Parser run it.
    public class SolveTests
    {
        static object Do(string text, Obj root)
        {
            F.Current = root;
            Block b = new Block(text);
            b.ParserChild();
            Solve s = new Solve();
            s.Do(b);
            return s.Output;
        }

        [Fact]
        public void ExpressionAssignsAndFollowsPriority()
        {
            object old = F.Current;
            try
            {
                Obj root = new Obj("root");
                Assert.Equal(7, Do("a=1+2*3", root));
                Assert.Equal(7, root.GetValue("a"));
                Assert.Equal(7, Do("x=2\ny=x*3+1", root));
                Assert.Equal(7, root.GetValue("y"));
                Assert.Equal(11, Do("2+3^2", root));
                Assert.Equal(18, Do("2*3^2", root));
                Do("c=1\nc+=2\nc*=5\nd=6&3|8\ne=1<<3", root);
                Assert.Equal(15, root.GetValue("c"));
                Assert.Equal(10, root.GetValue("d"));
                Assert.Equal(8, root.GetValue("e"));
                Do("a=(1)<2", root);
                Assert.Equal(true, root.GetValue("a"));
            }
            finally
            {
                F.Current = old;
            }
        }

        [Fact]
        public void IfElseEvaluatesItsCondition()
        {
            object old = F.Current;
            try
            {
                Obj root = new Obj("root");
                Do("a=2\nif(a>1){b=5}else{b=6}", root);
                Assert.Equal(5, root.GetValue("b"));
                Do("a=0\nif(a>1){b=5}else{b=6}", root);
                Assert.Equal(6, root.GetValue("b"));
            }
            finally
            {
                F.Current = old;
            }
        }

        [Fact]
        public void TreeDefinitionCreatesChildrenAndSwitchesContext()
        {
            object old = F.Current;
            try
            {
                Obj root = new Obj("root");
                Assert.Equal(2, Do("p: x=1, y=2", root));
                Obj p = root.GetChild("p");
                Assert.Equal(1, p.GetValue("x"));
                Assert.Equal(2, p.GetValue("y"));
                Assert.Same(p, F.Current);
                Do("p: x=1\n:\nq: y=3", root);
                Assert.Equal(3, root.GetChild("q").GetValue("y"));
                Do("c := {z=4}", root);
                Assert.Equal(4, root.GetChild("c").GetValue("z"));
                Assert.Equal(3, Do("a := 1+2", root));
            }
            finally
            {
                F.Current = old;
            }
        }

        [Fact]
        public void FileSwitchSelectsTheFilesObjIO()
        {
            object old = F.Current;
            ObjIO oldIO = F.CurrentIO;
            string file = Path.Combine(Path.GetTempPath(), "solve-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "");
            try
            {
                Do("\"" + file + "\"::", new Obj("root"));
                Assert.NotNull(F.CurrentIO);
                Assert.Same(F.CurrentIO, F.Current);
                Assert.Same(F.CurrentIO, Cache.GetFile(file));
            }
            finally
            {
                F.Current = old;
                F.CurrentIO = oldIO;
                File.Delete(file);
            }
        }

        [Fact]
        public void ObjsKindGetKindsAndSumCuRunTheExpressionOverEachObj()
        {
            Objs items = F.TextToObjs("a: price=2, num=3\nb: price=5, num=4\nc: price=2, num=3");
            LObj kinds = items.GetKinds("price*num");
            Assert.Equal(new object[] { 6, 20 }, kinds.ToArray());
            Assert.Equal(2, items.Kind("price*num"));
            Block b = new Block("price*num");
            b.ParserChild();
            Assert.Equal(32, items.SumCu(b));
            LObj objs = items.GetKinds("{v=3}");
            Assert.Equal(3, objs.Count);
            Assert.All(objs, k => Assert.Equal(3, ((Obj)k).GetValue("v")));
        }

        [Fact]
        public void SvgObjParserSetsPropertiesThroughBlock1AndSolve1()
        {
            object old = F.Current;
            SvgObj svg = new SvgObj();
            svg.Parser("Text=\"hi\", X1=2+3");
            Assert.Equal("hi", svg.Text);
            Assert.Equal(5f, svg.X1);
            Assert.NotNull(F1.Block1);
            Assert.Same(old, F.Current);
        }

        [Fact]
        public void FunctionDefinitionIsCompiledAndCalled()
        {
            object old = F.Current;
            try
            {
                Obj root = new Obj("root");
                Do("add3(int a, int b){return a+b+3;}", root);
                Assert.True(Cache.Methods.ContainsKey("add3"));
                Assert.Equal(8, Do("r=add3(2,3)", root));
                Assert.Equal(8, root.GetValue("r"));
            }
            finally
            {
                F.Current = old;
            }
        }
    }
}

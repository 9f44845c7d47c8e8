using System;
using System.IO;
using Calnodex;
using Xunit;

namespace Calnodex.Tests
{
    // The Fi engine, run as the program runs a script file or a markup attribute: Fi.RunAll on a
    // current Obj, whose fields the script reads and sets.
    public class FiTests
    {
        static object Run(string script, Obj o)
        {
            return Fi.RunAll(script, o);
        }

        [Fact]
        public void ArithmeticFollowsPriorityAndAssignmentSetsField()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(14, Run("a=2+3*4", o));
            Assert.Equal(14, o.GetValue("a"));
            Assert.Equal(5, Run("1+2*3-4/2", o));
            Assert.Equal(10, Run("6&3|8", o));
            Assert.Equal(true, Run("x=false\ny=!x || false\ny", o));
            Assert.Equal(true, Run("2+3 > 4 && 1 == 1", o));
            // || and && leave the names they read unchanged.
            Assert.Equal(false, Run("x=false\nz=x || true\nx", o));
            Assert.Equal(true, Run("y=true\nz=y && false\ny", o));
        }

        [Fact]
        public void CompoundAssignmentsUpdateTheField()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(3, Run("a=10\na-=3\na*=2\na/=4\na%=4\na", o));
            Assert.Equal(3, o.GetValue("a"));
            Assert.Equal("ab", Run("s=\"a\"\ns+=\"b\"\ns", o));
        }

        [Fact]
        public void UserFunctionReturnsValueOfItsExpressionOrName()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(5, Run("add(a,b){return a+b}\nadd(2,3)", o));
            Assert.Equal("s", Run("f(a){return a}\nf(\"s\")", o));
            Assert.Equal(12, Run("k=2\ng(a){return a*k}\ng(6)", o));
        }

        [Fact]
        public void UserFunctionWithSeveralStatementsReturnsItsValue()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(8, Run("two(k){s=k*2; return s}\ntwo(4)", o));
            Assert.Equal(10, Run("three(k){\nq=k*5\nreturn q\n}\nthree(2)", o));
            Assert.Equal(9, Run("four(k){var s=k*2; return s+1}\nfour(4)", o));
            Assert.Equal("two", Run("pick(k){switch(k){case 1: return \"one\" case 2: return \"two\" default: return \"other\"}}\npick(2)", o));
            Assert.Equal("other", Run("pick(5)", o));
        }

        [Fact]
        public void LambdasBareAndInParentheses()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(16, Run("sq=x=>x*x\nsq(4)", o));
            Assert.Equal(2, Run("inc=(x=>x+1)\ninc(1)", o));
            Assert.Equal(12, Run("mul=((a,b)=>a*b)\nmul(3,4)", o));
        }

        [Fact]
        public void IfElseRunsTheMatchingBranch()
        {
            Obj o = new Obj("ctx");
            Assert.Equal("big", Run("x=5\nif(x>3){y=\"big\"}else{y=\"small\"}\ny", o));
            Assert.Equal("small", Run("x=1\nif(x>3){y=\"big\"}else{y=\"small\"}\ny", o));
            Assert.Equal("mid", Run("x=2\nif(x>3){\"big\"}else if(x>1){\"mid\"}", o));
            Assert.Equal(7, Run("x=2\nif(x>1) 7", o));
            Assert.Equal("n", Run("x=0\n(x>0)?\"p\":\"n\"", o));
        }

        [Fact]
        public void ConditionalWithoutBracketsGivesItsValue()
        {
            Obj o = new Obj("ctx");
            Assert.Equal("yes", Run("u = 5>3 ? \"yes\" : \"no\"\nu", o));
        }

        [Fact]
        public void ForInLoopSeesAndSetsOuterVariables()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(6, Run("sum=0\nfor(v in [1,2,3]){sum+=v}\nsum", o));
            Assert.Equal(12, Run("p=0\nfor(v in [1,2,3]){parent.p+=v*2}\np", o));
            Assert.Null(o.GetValue("v"));
        }

        [Fact]
        public void WhileLoopRunsItsBodyUntilTheConditionFails()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(10, Run("i=0\ns=0\nwhile(i<5){s+=i\ni+=1}\ns", o));
            Assert.Equal(5, o.GetValue("i"));
            Assert.Equal(3, Run("j=0\nwhile(j<9){j+=1\nif(j==3){break}}\nj", o));
            // A member assignment in the body sets the member on each pass.
            Assert.Equal(2, Run("p={}\nk=0\nwhile(k<3){p.n=k\nk+=1}\np.n", o));
        }

        [Fact]
        public void SwitchPicksCaseOrDefault()
        {
            Obj o = new Obj("ctx");
            string sw = "\nswitch(x){case 1: r=\"one\" break case 2: r=\"two\" break default: r=\"many\" break}\nr";
            Assert.Equal("two", Run("x=2" + sw, o));
            Assert.Equal("many", Run("x=7" + sw, o));
            Assert.Null(Run("x=5\nswitch(x){case 1: r=\"one\" break}", o));
        }

        [Fact]
        public void ListObjectAndChildLiterals()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(3, Run("l=[1,2,3]\np={x=1, y=\"two\"}\nl[1]+p.x", o));
            Assert.IsType<LObj>(o.GetValue("l"));
            Assert.Equal("two", ((Obj)o.GetValue("p")).GetValue("y"));
            Run("[c: v=4]", o);
            Assert.Equal(4, o.Childs.Key["c"].GetValue("v"));
            Assert.Equal(6, Run("k=5\nq={z=k+1}\nq.z", o));
        }

        [Fact]
        public void PrefixesReachLocalHashThisAndUserData()
        {
            Obj o = new Obj("ctx");
            ObjIO oldUser = F.UserIO;
            try
            {
                Assert.Equal(9, Run("$g=4\n#h=5\n$g+#h", o));
                Assert.Equal(4, F.Local.GetValue("g"));
                Assert.Equal(5, F.Hash.GetValue("h"));
                Assert.Equal(3, Run("this.k=3\nk", o));
                Assert.Same(o, Run("this", o));
                F.UserIO = new ObjIO("user");
                Obj ann = new Obj("ann");
                ann.SetValue("age", 30);
                F.UserIO.Data.Add(ann);
                F.UserIO.Data.UpdateKey();
                Assert.Equal(30, Run("@ann.age", o));
            }
            finally
            {
                F.Local.Dic.Remove("g");
                F.Hash.Dic.Remove("h");
                F.UserIO = oldUser;
            }
        }

        [Fact]
        public void AtNameIsReadUnderTheNameItWasSet()
        {
            ObjIO oldUser = F.UserIO;
            try
            {
                F.UserIO = new ObjIO("user");
                Assert.Equal(5, Run("@newkey=5\n@newkey", new Obj("ctx")));
            }
            finally
            {
                F.Local.Dic.Remove("newkey");
                F.UserIO = oldUser;
            }
        }

        [Fact]
        public void TemplatesFillInExpressions()
        {
            Obj o = new Obj("ctx");
            o.SetValue("name", "Ann");
            Assert.Equal("Hello Ann, 3!", Fi.Template("Hello ${name}, ${1+2}!", o));
            Assert.Equal("Hi Ann!", Run("t=`Hi ${name}!`\nt(this)", o));
            Assert.Equal("Hi Bo", Run("<b>Hi ${n}</b>\nb({n=\"Bo\"})", o));
            Objs list = F.TextToObjs("a: n=\"x\"\nb: n=\"y\"");
            Assert.Equal("[x][y]", Fi.TemplateList("[${n}${nosuch}]", list));
        }

        [Fact]
        public void CollectionCallsOnObjsRunLambdasAndExpressions()
        {
            Obj o = new Obj("ctx");
            Run("[a: price=2, n=1]\n[b: price=5, n=2]\n[c: price=7, n=2]\nitems=this.Childs", o);
            Assert.Equal(2, Run("items.Filter(x=>x.price>3).Count", o));
            Assert.Equal(2, Run("items.Filter(\"price>3\").Count", o));
            Assert.Equal(14, Run("items.Sum(\"price\")", o));
            Assert.Equal(7, Run("items.Max(\"price\")", o));
            Assert.Equal(2, Run("items.Min(\"price\")", o));
            Assert.Equal(14m, Run("items.Avg(\"price*3\")", o));
            Assert.Equal(14, Run("items.Reduce((s,x)=>s+x.price)", o));
            Assert.Equal(2, Run("items.GroupBy(\"n\").Count", o));
            Assert.Equal(3, Run("items.Select(\"price\").Count", o));
            Objs mapped = (Objs)Run("items.Map(x=>{d=x.price*2})", o);
            Assert.Equal(10, mapped[1].GetValue("d"));
            Assert.Null(mapped[1].Inherit);
        }

        [Fact]
        public void CallsReachFStaticsAndValueMethods()
        {
            Obj o = new Obj("ctx");
            Assert.Equal(43, Run("ToInt(\"42\")+1", o));
            Assert.Equal("ABC", Run("\"abc\".ToUpper()", o));
            Assert.Equal(3, Run("\"abc\".Length", o));
        }

        [Fact]
        public void ValueMethodWithOneArgumentOverloadsIsFound()
        {
            Obj o = new Obj("ctx");
            Run("[a: pay=12]\n[b: pay=3]\nd=this.Childs", o);
            Assert.Equal(true, Run("d.Exists(\"pay>10\")", o));
            Assert.Equal("b", Run("d.Sort(\"pay\")[0].ID", o));
        }

        [Fact]
        public void FindWithLambdaReachesObjsFind()
        {
            Obj o = new Obj("ctx");
            Run("[a: pay=900]\n[b: pay=1500]\nd=this.Childs", o);
            Objs found = (Objs)Run("d.Find(x=>x.pay<1000)", o);
            Assert.Equal("a", Assert.Single(found).ID);
        }

        [Fact]
        public void FormulaFieldIsComputedByGetValue()
        {
            Obj o = new Obj("ctx");
            o.SetValue("price", 4);
            o.SetValue("total", "=price*2+1");
            Assert.Equal(9, o.UpdateValueView("total"));
            Assert.Equal(9, o.GetValueView("total"));
            Assert.Equal(5, Fi.GetValue(o, "price+1"));
        }

        [Fact]
        public void MissingNameReadsAsNull()
        {
            Obj o = new Obj("ctx");
            Assert.Null(Run("nosuch", o));
            Assert.Equal(1, Run("nosuch+1", o));
            Assert.Null(Run("nosuch(1)", o));
        }

        [Fact]
        public void ScriptWithSyntaxErrorEndsWithoutHanging()
        {
            Obj o = new Obj("ctx");
            foreach (string bad in new string[] { "f(a){", "\"abc", "a=(1+", "if(", "x=[1,2", "(1)?2", "x>0?1:2" })
            {
                System.Threading.Tasks.Task<object> t = System.Threading.Tasks.Task.Run(() => Run(bad, o));
                Assert.True(t.Wait(5000), bad);
            }
            Assert.Null(Run("f(a){", o));
        }

        // The example script opened as the program opens it: its window shows the computed values.
        [Fact]
        public void ExampleScriptShowsItsValuesInTheWindow()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string file = Path.GetFullPath(Path.Combine(dir, "..", "..", "..", "..", "..", "examples", "script.t"));
            using (F21 form = new F21(file))
            {
                Objs labels = (Objs)Run("$$(\"tag==\\\"label\\\"\")", new Obj("ctx"));
                string shown = "";
                foreach (Obj l in labels)
                {
                    shown += l.GetValue("text") + "|";
                }
                Assert.Equal("Sum of squares of 1..4: 30|5 factorial: 120|The sum is: big|Template: Hello Calnodex!|", shown);
            }
        }

        [Fact]
        public void DollarSelectorsFindElementsOfTheMainWindow()
        {
            string file = Path.Combine(Path.GetTempPath(), "fi-" + Guid.NewGuid().ToString("N") + ".t");
            File.WriteAllText(file, "Window(\"Demo\", '<label id=\"msg\" left=12 top=12>One</label><label id=\"m2\" left=12 top=40>Two</label>')");
            try
            {
                using (F21 form = new F21(file))
                {
                    Obj o = new Obj("ctx");
                    DOM msg = (DOM)F.Hash.Dic["msg"];
                    Assert.Same(msg, Run("$(\"id==\\\"msg\\\"\")", o));
                    Assert.Equal(2, Run("$$(\"tag==\\\"label\\\"\").Count", o));
                    Run("$(\"id==\\\"msg\\\"\", \"text=`Changed`\")", o);
                    Assert.Equal("Changed", msg.GetValue("text"));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

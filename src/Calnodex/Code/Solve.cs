/*
 * Evaluates parsed Block trees for an expression language. DoChild splits a block's children into
 * statements. Run reduces each statement, a flat list of operand Blocks and operator Tokens, by
 * priority. Merger folds one operator and its neighbours into a single value. GetValue turns
 * individual blocks into values, often through a nested Solve, and SetValue writes assignments
 * into Obj trees, ListDic, dictionaries or reflected properties. Navigation context lives in the
 * shared F.Current, F.CurrentIO, F.CurrentP and F.QueryList plus the instance fields Output and
 * lv, so ':' and '::' affect every statement after them; Build compiles user functions at runtime
 * with CodeDom into Cache.Methods for DoMethodF to call.
 */
using Microsoft.CSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Data;

namespace Calnodex.Code
{
    /// <summary>
    /// One instance holds the statement being reduced in its run and list fields, so it must not be
    /// re-entered while a statement is in progress; GetValue gives each nested block its own Solve
    /// for that reason.
    /// </summary>
    public class Solve
    {
        /// <summary>
        /// Children of the block that DoChild or BreakCommand is currently splitting; the statement
        /// loop indexes into it.
        /// </summary>
        private List<Block> list;
        /// <summary>
        /// Working list for one statement: Block operands and Token operators, reduced in place by
        /// Merger until one value remains at index 0.
        /// </summary>
        private List<object> run;

        /// <summary>
        /// Value of the last statement, and also the receiver GetValue uses for '.name', '[..]',
        /// '(..)' and '.method(..)'. That second role is why callers clear it before starting an
        /// unrelated statement.
        /// </summary>
        public object Output;
        /// <summary>
        /// When non-null, receives Output after each statement. GetValue sets it on nested
        /// instances to gather call arguments and list elements, so '[1, 2]' yields two entries.
        /// </summary>
        public List<object> Outputs;
        /// <summary>
        /// When true, Print writes the run list to the console after each reduction step.
        /// </summary>
        public bool Show;
        /// <summary>
        /// Set to 1 when ':' resolved a name into an Obj. Set back to 0 when a leading ':' or a
        /// ':=' moves to the parent. GetCurrentChild reads it to decide whether the next lookup
        /// goes among the current object's siblings or into its own children.
        /// </summary>
        private int lv;

        #region Do

        /// <summary>
        /// Dispatches by block shape. Expression, Brace and Bracket blocks are evaluated as one
        /// value without touching Outputs. A leaf block without children is echoed, evaluated and
        /// appended to Outputs. Anything else is split into statements by DoChild.
        /// </summary>
        public void Do(Block code)
        {
            if (code.Type == BlockType.Expression || code.Type == BlockType.Brace || code.Type == BlockType.Bracket)
            {
                Output = GetValue(code);
                return;
            }
            if (code.Childs == null)
            {
                // Writes the block to the console whether or not Show is set.
                Console.WriteLine(code);
                Output = GetValue(code);
                if (Outputs != null)
                {
                    Outputs.Add(Output);
                }
                return;
            }
            DoChild(code);
        }

        /// <summary>
        /// Splits code.Childs into statements and runs each in turn. A statement ends at ',' or ';'
        /// (dropped), after ':' or '::' (kept as its last token), after a block flagged LineAfter,
        /// or between two adjacent non-token blocks. For 'a: b = 1' the first statement is 'a :',
        /// which makes a current, and 'b = 1' then assigns inside a, because the context persists
        /// between statements.
        /// </summary>
        public void DoChild(Block code)
        {
            list = code.Childs;

            run = new List<object>();

            int i = 0;
            // One outer pass per statement; the inner loop moves i past the terminator before
            // breaking out.
            while (i < list.Count)
            {
                while (i < list.Count)
                {
                    Block b = list[i];
                    if (b.IsToken)
                    {
                        string s = b.ToString();

                        // ':' and '::' close the statement but stay in it, so Merger sees them
                        // with their left operand and can switch the context before the next
                        // statement runs.
                        if (s == ":" || s == "::")
                        {
                            i++;
                            run.Add(new Token(b.ToString()));
                            break;

                        }
                        // Separators end the statement without being stored. With two separators
                        // in a row the statement is empty, Run leaves Output null, and that null
                        // is still appended to Outputs.
                        if (s == "," || s == ";")
                        {
                            i++;
                            break;
                        }
                        run.Add(new Token(b.ToString()));
                    }
                    else
                    {
                        // A block marked LineAfter always ends the statement, even when an
                        // operator token follows it.
                        if (b.LineAfter)
                        {
                            run.Add(b);
                            i++;
                            break;
                        }
                        // Two operands side by side cannot be joined by an operator, so the first
                        // one ends its statement; children 'x' 'y' run as two statements.
                        if (i + 1 < list.Count)
                        {
                            Block nb = list[i + 1];
                            if (!nb.IsToken)
                            {
                                run.Add(b);
                                i++;
                                break;
                            }
                        }
                        run.Add(b);
                    }

                    i++;
                }

                // Trace, then reduce the collected statement; Run stores its result in Output,
                // which is then appended to Outputs when collecting.
                Print();

                Run();

                run.Clear();

                if (Outputs != null)
                {
                    Outputs.Add(Output);
                }
            }
        }

        /// <summary>
        /// Splits code.Childs into statements like DoChild but returns them instead of running
        /// them, so Runs, RunForEach and RunOne can execute the same commands repeatedly. It also
        /// joins split colon tokens: ':' followed by ':' becomes one '::' token that ends the
        /// statement, and ':' followed by '=' becomes ':=', which does not. A block followed by
        /// 'as' and a third block is kept as one group, and empty statements are dropped.
        /// </summary>
        public List<List<object>> BreakCommand(Block code)
        {
            list = code.Childs;
            List<List<object>> cs = new List<List<object>>();

            // This local list hides the run field, so building commands leaves the field
            // untouched; the list field, however, is overwritten.
            List<object> run = new List<object>();

            int i = 0;
            while (i < list.Count)
            {
                while (i < list.Count)
                {
                    Block b = list[i];
                    if (b.IsToken)
                    {
                        string s = b.ToString();

                        if (s == ":")
                        {
                            if (i + 1 < list.Count)
                            {
                                Block nb = list[i + 1];
                                if (nb.IsToken)
                                {
                                    string ns = nb.ToString();
                                    if (ns == ":")
                                    {
                                        run.Add(new Token("::"));
                                        i += 2;
                                        break;

                                    }
                                    // ':=' does not end the statement. i moves onto '=' here and
                                    // the shared i++ at the bottom of the loop skips it, so both
                                    // characters are consumed and scanning continues with the
                                    // right-hand side.
                                    if (ns == "=")
                                    {
                                        run.Add(new Token(":="));
                                        i++;
                                    }
                                    else
                                    {
                                        run.Add(new Token(s));
                                        i++;
                                        break;
                                    }
                                }
                                else
                                {
                                    run.Add(new Token(s));
                                    i++;
                                    break;
                                }
                            }
                            else
                            {
                                run.Add(new Token(s));
                                i++;
                                break;
                            }
                        }
                        else if (s == "," || s == ";")
                        {
                            i++;
                            break;
                        }
                        else
                        {
                            run.Add(new Token(s));
                        }
                    }
                    else
                    {
                        if (b.LineAfter)
                        {
                            run.Add(b);
                            i++;
                            break;
                        }
                        if (i + 1 < list.Count)
                        {
                            Block nb = list[i + 1];
                            // 'x as y' is taken whole and ends the statement, but only when a
                            // third block exists after 'as'.
                            if (nb.ToString() == "as")
                            {
                                if (i + 2 < list.Count)
                                {
                                    run.Add(b);
                                    run.Add(nb);
                                    run.Add(list[i + 2]);
                                    i += 3;
                                    break;
                                }
                            }
                            if (!nb.IsToken)
                            {
                                run.Add(b);
                                i++;
                                break;
                            }
                        }
                        run.Add(b);
                    }

                    i++;
                }

                // Only non-empty statements are kept, so ';;' produces no command.
                if (run.Count > 0)
                {
                    cs.Add(run);
                }
                // A new list per statement, because the previous one is now held by cs.
                run = new List<object>();

            }

            return cs;
        }

        /// <summary>
        /// Executes prepared commands in order and returns one Output per command. Each command is
        /// copied into run because Run removes and inserts items as it reduces; working on the
        /// stored list would destroy the command for its next use.
        /// </summary>
        public List<object> Runs(List<List<object>> commands)
        {
            List<object> list = new List<object>();
            for (int i = 0; i < commands.Count; i++)
            {
                run = new List<object>();
                run.AddRange(commands[i].ToArray());

                // Cleared so the previous command's value is not taken as the receiver of '.name',
                // '(..)' or '[..]' in this one.
                Output = null;

                Run();

                list.Add(Output);
            }
            return list;
        }

        /// <summary>
        /// Runs the same command once per item of list with F.Current set to that item, so bare
        /// names in the command resolve against each item's fields. The result list is
        /// index-aligned with list.
        /// </summary>
        public List<object> RunForEach(Objs list, List<object> command)
        {
            List<object> output = new List<object>();
            for (int i = 0; i < list.Count; i++)
            {
                Obj o = list[i];
                F.Current = o;
                run = new List<object>();
                run.AddRange(command.ToArray());

                Output = null;

                Run();

                output.Add(Output);
            }
            return output;
        }

        /// <summary>
        /// Single-item form of RunForEach: sets F.Current to o, runs a copy of command and returns
        /// its value.
        /// </summary>
        public object RunOne(Obj o, List<object> command)
        {
            F.Current = o;
            run = new List<object>();
            run.AddRange(command.ToArray());

            Output = null;

            Run();

            return Output;
        }

        /// <summary>
        /// Reduces run to a single value in three stages. First it fuses adjacent operator tokens
        /// and marks unary minus. Then it evaluates Function blocks. Finally it repeatedly picks
        /// the highest priority present and lets Merger fold one occurrence, until no operator
        /// above priority 0 remains; the item left at index 0 becomes Output.
        /// </summary>
        private void Run()
        {
            // A one-item statement needs no precedence pass: a lone token such as ':' goes
            // straight to Merger at index 0, and anything else is evaluated directly.
            if (run.Count == 1)
            {
                if (run[0] is Token)
                {
                    Merger(0);
                }
                else
                {
                    Output = GetValue(run[0]);
                }
                return;
            }

            int i;

            for (i = 0; i < run.Count; i++)
            {
                object r = run[i];
                if (r is Token)
                {
                    Token t = (Token)r;
                    #region Check 2 characters
                    // Two tokens in a row are fused when their concatenated text is one of the
                    // F1.ListFSymbol2 entries. Otherwise a '-' right after another operator has no
                    // left operand and becomes the unary '±'; for '3 * - 2', if '*-' is not
                    // listed, the minus binds to 2 before the multiply.
                    if (i + 1 < run.Count)
                    {
                        if (run[i + 1] is Token)
                        {
                            Token t2 = (Token)run[i + 1];
                            if (Array.IndexOf(F1.ListFSymbol2, t + t2.ToString()) > -1)
                            {
                                t.Value += t2.ToString();
                                // After the second token is removed, the loop next examines the
                                // item that followed it.
                                run.RemoveAt(i + 1);
                            }
                            else
                            {
                                if (t2.Value == "-")
                                {
                                    t2.Value = "±";
                                }
                            }
                        }
                    }

                    // A leading minus, as in '-x + 1', is unary as well.
                    if (i == 0 && t.Value == "-")
                    {
                        t.Value = "±";
                    }

                    #endregion

                    // Tokens whose text has no entry in Priority get 0 and are never merged.
                    t.Priority = Priority(t.Value);
                }
            }

            #region Functions
            // Function calls are evaluated before any operator, so they act as plain operands; an
            // 'if' call becomes null here.
            for (i = 0; i < run.Count; i++)
            {
                if (run[i] is Block)
                {
                    Block b = (Block)run[i];
                    if (b.Type == BlockType.Function)
                    {
                        run[i] = GetValue(b);
                    }
                }
            }
            #endregion

            //execute
            int k = 1;
            // Each pass finds the highest priority k still present; the loop ends when only
            // priority 0 items remain.
            while (k > 0)
            {
                k = 0;
                for (int j = 0; j < run.Count; j++)
                {
                    if (run[j] is Token)
                    {
                        k = Math.Max(k, ((Token)run[j]).Priority);
                    }
                }

                if (k > 0)
                {
                    // Priority 15 (unary '±', '!', and '^') and priority 1 (the ':' family and
                    // assignments) fold the rightmost occurrence first, giving right association.
                    // '2 ^ 3 ^ 2' folds 3 ^ 2 first. '-2 ^ 2' folds '^' before '±', giving the
                    // negation of 2 ^ 2. 'a = b = 1' assigns b before a.
                    if (k == 15 || k == 1)
                    {
                        for (int j = run.Count - 1; j >= 0; j--)
                        {
                            if (run[j] is Token)
                            {
                                if (k == ((Token)run[j]).Priority)
                                {
                                    Merger(j);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Other priorities fold the leftmost occurrence and then rescan from the
                        // start. So '8 - 3 - 2' becomes '5 - 2' and then 3, keeping left
                        // association.
                        for (int j = 0; j < run.Count; j++)
                        {
                            if (run[j] is Token)
                            {
                                if (k == ((Token)run[j]).Priority)
                                {
                                    Merger(j);
                                    j = 0;
                                }
                            }
                        }
                    }
                }
            }

            // If several items remain after reduction, only the first is the statement's value.
            Output = Return();
        }

        #endregion

        #region GetCurrentChild
        /// <summary>
        /// Picks the collection in which ':' and the Suggest methods look up a name, and records
        /// its owner in F.CurrentP. At lv 1 the current Obj was itself reached by name, so the
        /// lookup goes to its parent's children, that is, its siblings. Otherwise the lookup goes
        /// into the current Obj's own children. Returns null when F.Current is not an Obj or, at lv
        /// 1, has no parent.
        /// </summary>
        private Objs GetCurrentChild()
        {
            if (F.Current is Obj)
            {
                Obj o = (Obj)F.Current;
                if (lv == 1)
                {
                    if (o.Parent != null)
                    {
                        F.CurrentP = o.Parent;
                        return o.Parent.Childs;
                    }
                    else
                    {
                        F.CurrentP = o.Parent;
                        return null;
                    }
                }
                else
                {
                    F.CurrentP = o;
                    return o.Childs;
                }
            }
            return null;
        }

        #endregion

        #region Merger

        /// <summary>
        /// Folds the operator token at index i with its operands and writes the result back into
        /// run. Binary operators evaluate run[i - 1] and run[i + 1] and replace all three items
        /// with the result at i - 1. Unary '±' and '!' replace only themselves and their right
        /// operand. The context operators ':' and '::' put their result at index 0 and return
        /// early.
        /// </summary>
        private void Merger(int i)
        {
            Token t = (Token)run[i];
            object child = null;
            string s;
            object old;

            switch (t.Value)
            {
                #region =

                // The unevaluated left Block goes to SetValue, so the name itself, not its value,
                // is the target. SetValue returns the assigned value, which becomes the result.
                case "=":
                    if (i + 1 < run.Count)
                    {
                        child = SetValue(run[i - 1], GetValue(run[i + 1]));
                    }
                    else
                    {
                        // 'x =' with nothing after it drops the name and the operator and yields
                        // no value.
                        run.RemoveRange(i - 1, 2);
                        return;
                    }
                    break;

                #endregion

                #region :=

                // Defines a named child. The right side is evaluated with Output cleared, and
                // afterwards F.Current, lv and Output are restored, so navigation done by the
                // right side does not leak out. If the context was reached by name (lv 1), the
                // definition goes into its parent instead. An Obj result gets the left name as its
                // ID and is stored with SetChild; other values are produced but not stored.
                case ":=":
                    // The left operand is read as raw text and never evaluated, so the name does
                    // not need to exist yet.
                    s = run[i - 1].ToString();
                    old = F.Current;
                    object oldOutput = Output;
                    int lvOld = lv;

                    Output = null;
                    child = GetValue(run[i + 1]);

                    F.Current = old;
                    lv = lvOld;
                    Output = oldOutput;

                    if (F.Current is Obj)
                    {
                        Obj o = (Obj)F.Current;
                        if (lv == 1)
                        {
                            o = o.Parent;
                            F.Current = o;
                            lv = 0;
                        }

                        if (child is Obj)
                        {
                            Obj item = (Obj)child;
                            item.ID = s;
                            o.SetChild(s, child);
                        }
                    }
                    break;

                #endregion

                #region :

                // Selects a navigation context. With nothing on the left, ':' steps F.Current up
                // to its parent and resets lv. Otherwise an Obj on the left becomes current
                // directly. Any other value is turned to text and looked up by ID in
                // GetCurrentChild's collection; when absent, a new Obj with that ID is created and
                // registered, and lv becomes 1.
                case ":":
                    if (i == 0)
                    {
                        if (F.Current is Obj)
                        {
                            Obj o1 = (Obj)F.Current;
                            F.Current = o1.Parent;
                        }
                        lv = 0;
                        return;
                    }
                    object obj1 = GetValue(run[i - 1]);
                    // A name that evaluates to null is taken as its literal text, so an undefined
                    // 'items' still selects or creates 'items'; only the word null itself yields
                    // no context.
                    if (obj1 == null)
                    {
                        obj1 = run[i - 1].ToString();
                        if (obj1.Equals("null"))
                        {
                            obj1 = null;
                        }
                    }

                    if (obj1 != null)
                    {
                        if (obj1 is Obj)
                        {
                            child = obj1;
                        }
                        else
                        {
                            string id = obj1.ToString();

                            Obj p = null;
                            Objs subs = GetCurrentChild();
                            // Without a collection, a temporary empty Objs is used, so the created
                            // Obj is reachable through F.Current but not stored under any existing
                            // parent.
                            if (subs == null)
                            {
                                subs = new Objs();
                            }

                            if (subs.Key.ContainsKey(id))
                            {
                                p = subs.Key[id];
                            }
                            else
                            {
                                p = new Obj(id);
                                // F.CurrentP was set to the owner of the searched collection by
                                // the GetCurrentChild call just above.
                                p.Parent = F.CurrentP;
                                subs.AddObj(p);
                                subs.CheckUpdate();
                            }

                            lv = 1;
                            child = p;

                        }
                        F.Current = child;
                    }
                    else
                    {
                        child = null;
                        F.Current = null;
                    }
                    // Removes the left operand and the ':' and puts the selected object first,
                    // where Return finds it when the statement ends.
                    run.RemoveRange(i - 1, 2);

                    run.Insert(0, child);
                    return;

                #endregion

                #region ::

                // Switches to a file. The left value is turned to text and passed to
                // Cache.GetFile, and the returned ObjIO becomes both F.CurrentIO and F.Current, so
                // following names and 'thisfile' refer to it.
                case "::":
                    string path = GetValue(run[i - 1]).ToString();
                    ObjIO file = Cache.GetFile(path);

                    F.CurrentIO = file;
                    F.Current = file;

                    child = file;

                    run.RemoveRange(i - 1, 2);
                    run.Insert(0, child);
                    return;

                #endregion

                #region ±

                // Unary minus only has a right operand, so just two items are replaced, at index i
                // itself.
                case "±":
                    child = FS.Negative(GetValue(run[i + 1]));
                    run.RemoveRange(i, 2);
                    run.Insert(i, child);
                    Print();
                    return;

                #endregion

                #region +

                // Arithmetic, logic and comparison operators share one pattern. Both neighbours
                // are evaluated and handed to the matching FS method, and the common code after
                // the switch places the result.
                case "+":
                    child = FS.Add(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region -

                case "-":
                    child = FS.Subtract(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region *

                case "*":
                    child = FS.Multify(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region /

                case "/":
                    child = FS.Division(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region %

                case "%":
                    child = FS.Module(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region ^

                case "^":
                    child = FS.Power(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region &&

                case "&&":
                    child = FS.And(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region ||

                case "||":
                    child = FS.Or(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region ==

                case "==":
                    child = FS.Equal(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region !=

                case "!=":
                    child = FS.NotEqual(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region >

                case ">":
                    child = FS.Greater(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region >=

                case ">=":
                    child = FS.GreaterEqual(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region <

                case "<":
                    child = FS.Smaller(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region <=

                case "<=":
                    child = FS.SmallerEqual(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;
                #endregion

                #region %%

                case "%%":
                    child = FS.Contains(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                #region %<

                // '%<' and '%>' pass the text forms of both operands to F.StartWith and F.EndWith.
                case "%<":
                    child = F.StartWith(GetValue(run[i - 1]).ToString(), GetValue(run[i + 1]).ToString());
                    break;

                #endregion

                #region %>

                case "%>":
                    child = F.EndWith(GetValue(run[i - 1]).ToString(), GetValue(run[i + 1]).ToString());
                    break;

                #endregion

                #region !

                // Like '±', '!' is unary and replaces only itself and its right operand.
                case "!":
                    child = FS.Not(GetValue(run[i + 1]));
                    run.RemoveRange(i, 2);
                    run.Insert(i, child);
                    Print();
                    return;

                #endregion

                #region += -= *= /= & | << >>

                // Compound assignments read the target's current value with GetValue, combine it
                // with the right value, and pass the unevaluated left Block to SetValue. With x
                // holding 5, 'x += 2' stores and yields FS.Add(5, 2).
                case "+=":
                    child = SetValue(run[i - 1], FS.Add(GetValue(run[i - 1]), GetValue(run[i + 1])));
                    break;
                case "-=":
                    child = SetValue(run[i - 1], FS.Subtract(GetValue(run[i - 1]), GetValue(run[i + 1])));
                    break;
                case "*=":
                    child = SetValue(run[i - 1], FS.Multify(GetValue(run[i - 1]), GetValue(run[i + 1])));
                    break;
                case "/=":
                    child = SetValue(run[i - 1], FS.Division(GetValue(run[i - 1]), GetValue(run[i + 1])));
                    break;
                // '&', '|', '<<' and '>>' do not assign; they only compute a value from both
                // operands.
                case "&":
                    child = FS.BitAnd(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;
                case "|":
                    child = FS.BitOr(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;
                case "<<":
                    child = FS.LeftShift(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;
                case ">>":
                    child = FS.RightShift(GetValue(run[i - 1]), GetValue(run[i + 1]));
                    break;

                #endregion

                default:
                    break;
            }

            // Common tail for binary operators: 'left op right' at i - 1 .. i + 1 collapses into
            // one item holding child. In '2 + 3 * 4', '3 * 4' is folded first, leaving '2 +
            // value'.
            run.RemoveRange(i - 1, 3);
            run.Insert(i - 1, child);
            Print();
        }

        /// <summary>
        /// First remaining item of run, or null when the statement was empty.
        /// </summary>
        private object Return()
        {
            if (run != null && run.Count > 0)
            {
                return run[0];
            }
            return null;
        }

        /// <summary>
        /// Produces completion candidates for the partly typed block b. bcio and bc set up file and
        /// object context the same way '::' and ':' would. For an Expression, all children but the
        /// last are evaluated as a chain, and the last one's text chooses the kind: '.' lists
        /// members of the value and '[' lists keys. For any other block its own text decides, and
        /// '\\' lists files and folders. F.Current is put back before a list is returned.
        /// </summary>
        public List<string> Suggest(Block b, Block bcio, Block bc)
        {
            object lastCurrent = F.Current;
            if (bcio != null)
            {
                // The file path expression is evaluated to text and opened through Cache.GetFile.
                // Without it, both file and object context are cleared.
                string fp = GetValue(bcio).ToString();
                F.Current = F.CurrentIO = Cache.GetFile(fp);
            }
            else
            {
                F.CurrentIO = null;
                F.Current = null;
            }

            if (bc != null)
            {
                object cp = null;

                object id = GetValue(bc);
                // Same fallback as ':': an undefined name counts as its own text, and the word
                // null clears the context.
                if (id == null)
                {
                    id = bc.ToString();
                    if (id.Equals("null"))
                    {
                        id = null;
                    }
                }

                if (id != null)
                {
                    if (id is Obj)
                    {
                        cp = id;
                    }
                    else
                    {
                        string idStr = id.ToString();

                        Obj p = null;
                        Objs subs = GetCurrentChild();
                        if (subs == null)
                        {
                            subs = new Objs();
                        }

                        if (subs.Key.ContainsKey(idStr))
                        {
                            p = subs.Key[idStr];
                        }
                        else
                        {
                            p = new Obj(idStr);
                            subs.AddObj(p);
                            subs.CheckUpdate();
                        }

                        cp = p;

                    }

                    F.Current = cp;
                }
                else
                {
                    cp = null;
                    F.Current = null;
                }
            }

            if (b.Type == BlockType.Expression)
            {
                int i = 0;
                // A leading '.' child means the chain starts at the current object rather than at
                // whatever Output held.
                if (b.Childs[0].ToString() == ".")
                {
                    Output = F.Current;
                }

                // Every child except the last is evaluated, each on the previous result through
                // Output. The last, incomplete part is only used as a prefix.
                while (i < b.Childs.Count - 1)
                {
                    Block cb = b.Childs[i];
                    Output = GetValue(cb);
                    i++;
                }

                Block last = b.Childs[b.Childs.Count - 1];
                string name = last.ToString();

                List<string> fs = new List<string>();

                // For a last part '.na', the members of Output are listed and narrowed by
                // FilterList to those matching 'na'.
                if (name.StartsWith("."))
                {
                    fs = ReflectAll(Output);
                    name = name.Substring(1);
                    if (name.Length > 0)
                    {
                        fs = FilterList(fs, name);
                    }
                }
                // '[' after at least one earlier part lists the keys of Output's children or of a
                // string-keyed dictionary, narrowed by the text after '['.
                if (name.StartsWith("[") && b.Childs.Count > 1)
                {
                    if (Output is Obj)
                    {
                        Output = ((Obj)Output).Childs;
                    }
                    if (Output is Objs)
                    {
                        Objs subs = (Objs)Output;
                        fs.AddRange(subs.Key.Keys);
                    }
                    if (Output is Dictionary<string, object>)
                    {
                        Dictionary<string, object> dics = (Dictionary<string, object>)Output;
                        fs.AddRange(dics.Keys);
                    }
                    name = name.Substring(1);
                    if (name.Length > 0)
                    {
                        fs = FilterList(fs, name);
                    }
                }
                F.Current = lastCurrent;
                return fs;
            }

            string s = b.ToString();
            // Number text gets no lookup, so Output keeps its earlier value.
            if (!F.IsNumberString(s))
            {
                if (s.StartsWith("."))
                {
                    Output = F.Current;
                }
                else if (s.StartsWith("["))
                {

                }
                else if (s.StartsWith("\\"))
                {
                    // Any non-null value lets a '\\' path pass the null check below; its
                    // candidates come from F.GetFileNameAndFolders, not from Output.
                    Output = 1;
                }
                else
                {
                    Output = GetValue(b);
                }
            }

            if (Output == null)
            {
                return null;
            }

            List<string> list = new List<string>();

            if (s.StartsWith("."))
            {
                list = ReflectAll(Output);
                s = s.Substring(1);
                if (s.Length > 0)
                {
                    list = FilterList(list, s);
                }
            }

            // '@' alone also lists keys, matching GetValue, where '@' with no name returns
            // F.UserIO.Data.
            if (s.StartsWith("[") || s == "@")
            {
                if (Output is Objs)
                {
                    Objs subs = (Objs)Output;
                    list.AddRange(subs.Key.Keys);
                }

                if (Output is Dictionary<string, object>)
                {
                    Dictionary<string, object> dics = (Dictionary<string, object>)Output;
                    list.AddRange(dics.Keys);
                }
            }

            if (s.StartsWith("\\"))
            {
                list.AddRange(F.GetFileNameAndFolders("\\"));
                s = s.Substring(1);
                if (s.Length > 0)
                {
                    list = FilterList(list, s);
                }
            }

            // A ListDic value contributes its keys whatever the prefix.
            if (Output is ListDic)
            {
                list.AddRange(((ListDic)Output).Keys);
            }

            F.Current = lastCurrent;
            return list;
        }

        /// <summary>
        /// Lists names for completion from a collection. The collection is the file's Data when
        /// bcio is given, or the Objs that the leading parts of an Expression evaluate to. Context
        /// set-up matches Suggest. For a non-expression b the result is null when no file was
        /// given.
        /// </summary>
        public List<string> SuggestName(Block b, Block bcio, Block bc)
        {
            _ = F.Current;
            Objs thisObjs = null;

            if (bcio != null)
            {
                string fp = GetValue(bcio).ToString();
                F.Current = F.CurrentIO = Cache.GetFile(fp);
                thisObjs = F.CurrentIO.Data;
            }
            else
            {
                F.CurrentIO = null;
                F.Current = null;
            }

            if (bc != null)
            {
                object cp = null;

                object id = GetValue(bc);
                if (id == null)
                {
                    id = bc.ToString();
                    if (id.Equals("null"))
                    {
                        id = null;
                    }
                }

                if (id != null)
                {
                    if (id is Obj)
                    {
                        cp = id;
                    }
                    else
                    {
                        string idStr = id.ToString();

                        Obj p = null;
                        Objs subs = GetCurrentChild();
                        if (subs == null)
                        {
                            subs = new Objs();
                        }

                        if (subs.Key.ContainsKey(idStr))
                        {
                            p = subs.Key[idStr];
                        }
                        else
                        {
                            p = new Obj(idStr);
                            subs.AddObj(p);
                            subs.CheckUpdate();
                        }

                        cp = p;

                    }

                    F.Current = cp;
                }
                else
                {
                    cp = null;
                    F.Current = null;
                }
            }

            if (b.Type == BlockType.Expression)
            {
                int i = 0;
                if (b.Childs[0].ToString() == ".")
                {
                    Output = F.Current;
                }

                while (i < b.Childs.Count - 1)
                {
                    Block cb = b.Childs[i];
                    Output = GetValue(cb);
                    i++;
                }

                Block last = b.Childs[b.Childs.Count - 1];
                string name = last.ToString();

                List<string> fs = new List<string>();
                // If the chain did not end in an Objs, the file's Data is used instead.
                if (Output is Objs)
                {
                    thisObjs = (Objs)Output;
                }

                fs.AddRange(thisObjs.GetNames());

                return fs;
            }

            string s = b.ToString();
            if (thisObjs == null)
            {
                return null;
            }

            List<string> list = new List<string>();

            list.AddRange(thisObjs.GetNames());

            return list;
        }

        /// <summary>
        /// Same context handling as SuggestName. For a plain block, however, it lists the text
        /// forms of the non-null entries returned by thisObjs.GetKinds for the block's text,
        /// instead of names.
        /// </summary>
        public List<string> SuggestValue(Block b, Block bcio, Block bc)
        {
            _ = F.Current;
            Objs thisObjs = null;

            if (bcio != null)
            {
                string fp = GetValue(bcio).ToString();
                F.Current = F.CurrentIO = Cache.GetFile(fp);
                thisObjs = F.CurrentIO.Data;
            }
            else
            {
                F.CurrentIO = null;
                F.Current = null;
            }

            if (bc != null)
            {
                object cp = null;

                object id = GetValue(bc);
                if (id == null)
                {
                    id = bc.ToString();
                    if (id.Equals("null"))
                    {
                        id = null;
                    }
                }

                if (id != null)
                {
                    if (id is Obj)
                    {
                        cp = id;
                    }
                    else
                    {
                        string idStr = id.ToString();

                        Obj p = null;
                        Objs subs = GetCurrentChild();
                        if (subs == null)
                        {
                            subs = new Objs();
                        }

                        if (subs.Key.ContainsKey(idStr))
                        {
                            p = subs.Key[idStr];
                        }
                        else
                        {
                            p = new Obj(idStr);
                            subs.AddObj(p);
                            subs.CheckUpdate();
                        }

                        cp = p;

                    }

                    F.Current = cp;
                }
                else
                {
                    cp = null;
                    F.Current = null;
                }
            }

            if (b.Type == BlockType.Expression)
            {
                int i = 0;
                if (b.Childs[0].ToString() == ".")
                {
                    Output = F.Current;
                }

                while (i < b.Childs.Count - 1)
                {
                    Block cb = b.Childs[i];
                    Output = GetValue(cb);
                    i++;
                }

                Block last = b.Childs[b.Childs.Count - 1];
                string name = last.ToString();

                List<string> fs = new List<string>();
                if (Output is Objs)
                {
                    thisObjs = (Objs)Output;
                }

                fs.AddRange(thisObjs.GetNames());

                return fs;
            }

            string s = b.ToString();
            if (thisObjs == null)
            {
                return null;
            }

            List<string> list = new List<string>();

            // Null entries are skipped so every candidate has text.
            LObj ks = thisObjs.GetKinds(s);
            foreach (object o in ks)
            {
                if (o != null)
                {
                    list.Add(o.ToString());
                }
            }

            return list;
        }

        /// <summary>
        /// Case-insensitive filtering for completion. Entries whose lowercased text F.StartWith
        /// accepts against the lowercased filter come first. If fewer than 10 result, entries
        /// containing the filter at a position beyond 1 are appended. With filter 'na', 'Name' is
        /// kept as a prefix match and 'Banana' (match at 2) is appended, while 'Ana' (match at 1)
        /// is not. A null list stays null, and an empty filter returns the list unchanged.
        /// </summary>
        private List<string> FilterList(List<string> list, string filter)
        {
            if (list == null)
            {
                return null;
            }

            if (filter.Length == 0)
            {
                return list;
            }

            filter = filter.ToLower();

            List<string> list2 = new List<string>();
            foreach (string s in list)
            {
                if (F.StartWith(s.ToLower(), filter))
                {
                    list2.Add(s);
                }
            }

            if (list2.Count < 10)
            {
                foreach (string s in list)
                {
                    if (s.ToLower().IndexOf(filter) > 1)
                    {
                        list2.Add(s);
                    }
                }
            }

            return list2;
        }

        /// <summary>
        /// Trace output enabled by Show: writes the non-null items of run on one line after each
        /// step.
        /// </summary>
        private void Print()
        {
            if (Show)
            {
                foreach (object r in run)
                {
                    if (r != null)
                    {
                        Console.Write(r.ToString() + " ");
                    }
                }
                Console.WriteLine();
            }
        }

        #endregion

        #region GetValue

        /// <summary>
        /// Turns one item into a value. Non-Block items, such as results already placed in run, are
        /// returned as they are. For Blocks the Type chooses the rule. Several rules read Output as
        /// the receiver left by the previous step of a chain, which is how '.name', '[..]', '(..)'
        /// and '.method(..)' apply to the value before them.
        /// </summary>
        public object GetValue(object o)
        {
            if (o is Block)
            {
                Block b = (Block)o;

                if (b.Type == BlockType.Number)
                {
                    string s = b.ToString();
                    // Number text picks the smallest fitting type. With a '.' it goes to
                    // F.StringToDecimal. More than 19 characters becomes BigInteger. Ten to 19
                    // characters becomes long if it parses, otherwise BigInteger;
                    // 9999999999999999999 exceeds long's maximum. Up to 9 digits always fits int.
                    if (s.IndexOf('.') > -1)
                    {
                        return F.StringToDecimal(s);
                    }
                    else if (s.Length > 19)
                    {
                        if (s.IndexOf('.') == -1)
                        {
                            return new BigInteger(s, 10);
                        }
                        else
                        {
                            return double.NaN;
                        }
                    }
                    else if (s.Length > 9)
                    {
                        long l = 0;
                        if (!long.TryParse(s, out l)) return new BigInteger(s, 10);
                        return l;
                    }

                    return int.Parse(s);
                }

                if (b.Type == BlockType.String || b.Type == BlockType.String1)
                {
                    // String and String1 bodies pass through F.Decode; String3 bodies are used
                    // verbatim.
                    return F.Decode(b.Body);
                }

                if (b.Type == BlockType.String3)
                {
                    return b.Body;
                }

                if (b.Type == BlockType.Text)
                {
                    // Keywords of the language; 'this' and 'thisfile' read the navigation context
                    // set by ':' and '::'.
                    switch (b.ToString())
                    {
                        case "true":
                            return true;
                        case "false":
                            return false;
                        case "null":
                            return null;
                        case "this":
                            return F.Current;
                        case "thisfile":
                            return F.CurrentIO;
                    }
                    // Any other text is permanently retyped as Name, so later evaluations of the
                    // same block skip the keyword check and go straight to the lookup below.
                    b.Type = BlockType.Name;
                }

                if (b.Type == BlockType.Parenthesis)
                {
                    // Parentheses after a collection act as a filter over it through F1.Filter;
                    // otherwise they are a grouped sub-expression run by its own Solve.
                    if (Output is Objs)
                    {
                        return F1.Filter((Objs)Output, b);
                    }

                    if (b.Childs == null)
                    {
                        return null;
                    }
                    else
                    {
                        Solve s = new Solve();
                        s.DoChild(b);
                        Print();
                        return s.Output;
                    }
                }

                if (b.Type == BlockType.Brace)
                {
                    // A brace after a collection runs its content once per item through DoList.
                    // With no preceding value it is an object literal. After any other value it is
                    // evaluated as a nested block.
                    if (Output is Objs)
                    {
                        return DoList((Objs)Output, b);
                    }
                    else if (Output == null)
                    {
                        // Object literal: F.Current points at the new Obj while the content runs,
                        // so 'a = 1' inside the braces sets a field on it, and the previous
                        // context is restored afterwards. '{}' gives an empty Obj without a child
                        // collection.
                        object cp = F.Current;

                        Obj o1 = new Obj();

                        if (b.Childs == null)
                            return o1;

                        o1.Childs = new Objs();

                        F.Current = o1;

                        Solve s1 = new Solve();
                        // The type is switched to None only for the nested run and restored
                        // afterwards, so the block still reads as a brace the next time it is
                        // evaluated.
                        b.Type = BlockType.None;
                        s1.DoChild(b);
                        b.Type = BlockType.Brace;
                        Print();

                        F.Current = cp;

                        return o1;
                    }
                    else
                    {
                        Solve s = new Solve();
                        s.DoChild(b);
                        Print();
                        return s.Output;
                    }
                }

                if (b.Type == BlockType.Expression)
                {
                    // A chain: each child is evaluated with Output holding the previous child's
                    // value, and the last value is returned. F.Current is saved and restored so
                    // ':' inside the chain does not change the outer context.
                    object cp = F.Current;
                    if (b.Childs[0].ToString().StartsWith("."))
                    {
                        Output = F.Current;
                    }
                    foreach (Block cb in b.Childs)
                    {
                        Output = GetValue(cb);
                    }
                    F.Current = cp;
                    return Output;
                }

                if (b.Type == BlockType.Name)
                {
                    string s = b.ToString();
                    // '.' alone is the value of the previous step.
                    if (s == ".")
                    {
                        return Output;
                    }


                    // '.name' reads a field of an Obj receiver, or a property or GetValue method
                    // of any other receiver by reflection. With no receiver it falls through to
                    // the final reflection lookup, which gives null for a null Output.
                    if (s.Length > 0 && s[0] == '.')
                    {
                        s = s.Substring(1);
                        if (Output != null)
                        {
                            if (Output is Obj)
                            {
                                return ((Obj)Output).GetValue(s);
                            }
                            else
                            {
                                return GetPropertyValue(Output, s);
                            }
                        }
                    }
                    else
                    {
                        if (s.Length > 0)
                        {
                            // '@name' reads from F.UserIO.Data and '$name' from F.Local. The bare
                            // prefix returns the whole collection, and a missing key gives null.
                            if (s[0] == '@')
                            {
                                s = s.Substring(1);
                                if (s.Trim().Length == 0)
                                {
                                    return F.UserIO.Data;
                                }

                                if (F.UserIO.Data.Key.ContainsKey(s))
                                {
                                    return F.UserIO.Data.Key[s];
                                }
                                else
                                {
                                    return null;
                                }
                            }

                            if (s[0] == '$')
                            {
                                s = s.Substring(1);
                                if (s.Trim().Length == 0)
                                {
                                    return F.Local;
                                }

                                if (F.Local.ContainsKey(s))
                                {
                                    return F.Local.Dic[s];
                                }
                                else
                                {
                                    return null;
                                }
                            }
                        }
                        // Plain names resolve against the current object. For an Obj lacking that
                        // field, a join of the same name registered on F.QueryList is returned
                        // instead, with its AObj set to the current Obj.
                        if (F.Current != null)
                        {
                            if (F.Current is Obj)
                            {
                                Obj obj = (Obj)F.Current;
                                object o1 = obj.GetValue(s);
                                if (o1 == null)
                                {
                                    if (F.QueryList != null)
                                    {
                                        if (F.QueryList.Joins.ContainsKey(s))
                                        {
                                            ObjJoin j = F.QueryList.Joins[s];
                                            j.AObj = obj;
                                            return j;
                                        }
                                    }
                                }

                                return o1;
                            }
                            else
                            {
                                return GetPropertyValue(F.Current, s);
                            }
                        }

                    }
                    // With no context the name is read by reflection from Output.
                    return GetPropertyValue(Output, s);
                }

                // Name1 holds a quoted name: its body passes through F.Decode and is looked up on
                // the current object only, giving null when there is no context.
                if (b.Type == BlockType.Name1)
                {
                    {
                        string s = F.Decode(b.Body);
                        if (F.Current != null)
                        {
                            if (F.Current is Obj)
                            {
                                return ((Obj)F.Current).GetValue(s);
                            }
                            else
                            {
                                return GetPropertyValue(F.Current, s);
                            }
                        }
                        return null;
                    }
                }

                if (b.Type == BlockType.Bracket)
                {
                    // Empty brackets with no receiver run a new Solve on the block and wrap its
                    // Outputs in an LObj. After a file or an Obj they step into its Data or
                    // Childs, and that collection becomes Output.
                    if (b.Childs == null || b.Childs.Count == 0)
                    {
                        if (Output == null)
                        {
                            Solve s = new Solve();
                            s.Outputs = new List<object>();
                            s.DoChild(b);
                            LObj oj = new LObj();
                            oj.AddRange(s.Outputs.ToArray());
                            return oj;
                        }
                        else
                        {
                            if (Output is ObjIO)
                            {
                                Output = ((ObjIO)Output).Data;
                                return Output;
                            }

                            if (Output is Obj)
                            {
                                Output = ((Obj)Output).Childs;
                                return Output;
                            }

                            return Output;
                        }
                    }
                    {
                        // Non-empty brackets after a receiver index it with the last statement's
                        // value through GetItem, by int position or string key. With no receiver,
                        // each statement's value becomes an element of a new LObj, so '[1, 2, 3]'
                        // is a three-item list.
                        Solve s = new Solve();
                        s.Outputs = new List<object>();
                        s.DoChild(b);

                        if (Output != null)
                        {
                            return GetItem(Output, s.Output);
                        }
                        else
                        {
                            LObj oj = new LObj();
                            oj.AddRange(s.Outputs.ToArray());
                            return oj;
                        }

                    }
                }

                // An Array block pairs a name with an index, as in 'tbl[2]'. A leading '.' starts
                // from the current object, the name is looked up as an ordinary Name, and the
                // first child supplies the index for GetItem. An empty index returns the current
                // Output, unwrapped to Data for a file.
                if (b.Type == BlockType.Array)
                {
                    string s = b.Name;
                    if (s.StartsWith("."))
                    {
                        Output = F.Current;
                        s = s.Substring(1);
                    }

                    if (b.Childs[0].Childs == null)
                    {
                        if (Output is ObjIO)
                        {
                            Output = ((ObjIO)Output).Data;
                            return Output;
                        }
                        return Output;
                    }

                    Block table = new Block(s);
                    table.Type = BlockType.Name;
                    Output = GetValue(table);

                    Block cb = b.Childs[0];
                    Solve sub = new Solve();
                    sub.DoChild(cb);

                    // A null index value returns the named value itself.
                    if (sub.Output != null)
                    {
                        return GetItem(Output, sub.Output);
                    }
                    else
                    {
                        return Output;
                    }
                }

                if (b.Type == BlockType.Function)
                {
                    // 'if' takes up to three child blocks: condition, then-branch and else-branch.
                    // Only a condition that Equals true runs the second block. Any other non-null
                    // value runs the third block when exactly three are present, and a null
                    // condition runs neither. The call itself always yields null, so branches act
                    // through side effects.
                    if (b.Name == "if")
                    {
                        if (b.Childs != null && b.Childs.Count > 0)
                        {
                            Block cb = b.Childs[0];
                            Solve sub = new Solve();
                            sub.DoChild(cb);

                            object bo = sub.Output;
                            if (bo != null)
                            {
                                if (bo.Equals(true))
                                {
                                    if (b.Childs.Count > 1)
                                    {
                                        sub.DoChild(b.Childs[1]);
                                    }
                                }
                                else
                                {
                                    if (b.Childs.Count == 3)
                                    {
                                        sub.DoChild(b.Childs[2]);
                                    }
                                }
                            }
                        }
                        return null;

                    }
                    {
                        // A call block with two children is a function definition. Build compiles
                        // it under its name, and the definition yields null.
                        if (b.Childs.Count == 2)
                        {
                            Build(b.Name, b.ToString());
                            return null;
                        }

                        // '.name(..)' calls a method on Output. A public method taking exactly one
                        // Block receives the argument block unevaluated, so it can interpret it
                        // itself. Otherwise the arguments are evaluated one per statement and
                        // matched by count in DoMethod.
                        if (b.Name[0] == '.')
                        {
                            string s = b.Name.Substring(1);

                            Block cb = b.Childs[0];
                            if (cb.Childs != null)
                            {
                                MethodInfo mi = GetDoMethod(Output, s);
                                if (mi != null)
                                {
                                    return mi.Invoke(Output, new object[] { cb });
                                }

                                Solve sub = new Solve();
                                sub.Outputs = new List<object>();
                                sub.DoChild(cb);
                                return DoMethod(Output, s, sub.Outputs.ToArray());
                            }
                            else
                            {
                                return DoMethod(Output, s, new object[] { });
                            }
                        }
                        else
                        {
                            // Free function calls evaluate their arguments the same way and are
                            // resolved by DoMethodF, which checks Build-compiled functions before
                            // the public methods of F.
                            Block cb = b.Childs[0];
                            if (cb.Childs != null)
                            {
                                Solve sub = new Solve();
                                sub.Outputs = new List<object>();
                                sub.DoChild(cb);
                                return DoMethodF(b.Name, sub.Outputs.ToArray());
                            }
                            else
                            {
                                return DoMethodF(b.Name, new object[] { });
                            }
                        }
                    }
                }

                if (b.Type == BlockType.Binary)
                {
                    // Binary literals drop their first two characters and pass the remaining text
                    // to F.FromHex.
                    return F.FromHex(b.ToString().Substring(2));
                }

            }

            return o;
        }

        /// <summary>
        /// Runs job once per item, with F.Current set to the item and F.QueryList set to the whole
        /// list, so name lookups inside can reach QueryList joins. Both are restored afterwards.
        /// The same list is returned, so results come from side effects of job such as assignments.
        /// </summary>
        public Objs DoList(Objs list, Block job)
        {
            object cp = F.Current;
            Objs old = F.QueryList;

            F.QueryList = list;

            // One Solve serves every item; clearing its Output keeps the previous item's value
            // from being used as a receiver.
            Solve s = new Solve();
            foreach (Obj o in list)
            {
                F.Current = o;
                s.Output = null;
                s.DoChild(job);

            }

            F.QueryList = old;
            F.Current = cp;

            return list;
        }

        /// <summary>
        /// Maps each Obj of list to the value of item evaluated with that Obj as F.Current,
        /// collecting one result per item into an LObj; item's Type is set to None before the loop.
        /// </summary>
        public LObj MapList(Objs list, Block item)
        {
            LObj oj = new LObj();
            object cp = F.Current;
            Solve s = new Solve();
            item.Type = BlockType.None;
            foreach (Obj o in list)
            {
                F.Current = o;
                s.Output = null;
                s.DoChild(item);
                oj.Add(s.Output);
            }
            F.Current = cp;

            return oj;
        }

        #endregion

        #region SetValue

        /// <summary>
        /// Assigns on the current object; used by '=' and the compound assignments.
        /// </summary>
        public object SetValue(object a, object v)
        {
            return SetValue(F.Current, a, v);
        }

        /// <summary>
        /// Writes v to the target named by the Block a, starting from object o. A '$' or '#' prefix
        /// redirects the write to F.Local, and a leading '.' is ignored; the write then goes to
        /// Obj.SetValue, ListDic.SetValue or a reflected property. An Expression target is walked
        /// to its last part first, and an Array target writes one element. v is returned in every
        /// case, which is what lets 'a = b = 1' chain.
        /// </summary>
        public object SetValue(object o, object a, object v)
        {
            if (a is Block)
            {
                Block b = (Block)a;
                if (b.Type == BlockType.Text || b.Type == BlockType.Name)
                {
                    string s = b.ToString();
                    if (s.Length > 0)
                    {
                        if (s[0] == '$')
                        {
                            s = s.Substring(1);
                            o = F.Local;
                        }
                        if (s[0] == '#')
                        {
                            s = s.Substring(1);
                            o = F.Local;
                        }
                        if (s[0] == '.')
                        {
                            s = s.Substring(1);
                        }
                    }

                    if (o != null)
                    {
                        if (o is Obj)
                        {
                            Obj obj = (Obj)o;
                            obj.SetValue(s, v);
                        }
                        else
                        {
                            if (o is ListDic)
                            {
                                ListDic di = (ListDic)o;
                                di.SetValue(s, v);
                            }
                            else
                            {
                                SetPropertyValue(o, s, v);
                            }
                        }

                    }
                }
                else
                {
                    if (b.Type == BlockType.Expression)
                    {
                        // For 'p.q.r = v', p and then p.q are evaluated into Output, and r is set
                        // on that value by a recursive call.
                        for (int i = 0; i < b.Childs.Count - 1; i++)
                        {
                            Output = GetValue(b.Childs[i]);
                        }

                        SetValue(Output, b.Childs[b.Childs.Count - 1], v);

                        return v;
                    }
                    else if (b.Type == BlockType.Array)
                    {
                        // For 'name[i] = v' the container is looked up as a Name, and the first
                        // item inside the brackets is the index. An int index replaces an element
                        // of an LObj, or of an Objs when v is an Obj. A string key adds or
                        // replaces an entry of a string-keyed dictionary.
                        Block table = new Block(b.Name);
                        table.Type = BlockType.Name;
                        object obj = GetValue(table);

                        object index = GetValue(b.Childs[0].Childs[0]);
                        if (obj != null && index != null)
                        {
                            if (index is int)
                            {
                                int i = (int)index;

                                if (obj is LObj)
                                {
                                    LObj lst = (LObj)obj;
                                    lst[i] = v;
                                    return v;
                                }

                                if (obj is Objs)
                                {
                                    if (v is Obj)
                                    {
                                        Objs lst = (Objs)obj;
                                        lst[i] = (Obj)v;
                                    }
                                    return v;
                                }
                            }

                            if (index is string)
                            {
                                string name = index.ToString();

                                if (obj is Dictionary<string, object>)
                                {
                                    Dictionary<string, object> ts = (Dictionary<string, object>)obj;
                                    if (ts.ContainsKey(name))
                                    {
                                        ts[name] = v;
                                    }
                                    else
                                    {
                                        ts.Add(name, v);
                                    }
                                }
                                return v;

                            }

                        }


                    }
                }
            }

            return v;
        }

        #endregion

        #region Priority

        /// <summary>
        /// Binding strength of each operator; higher levels fold first. Run folds level 15 (unary
        /// '±', '!' and also '^') and level 1 (':', '::', ':=' and the assignments) from the right,
        /// and every other level from the left; an unlisted symbol gets 0 and is never folded. 'a =
        /// x + 2 * 3 == 9' folds '*' (14), then '+' (13), then '==' (7), and assigns last (1).
        /// </summary>
        private int Priority(string sym)
        {
            string s = sym;
            switch (s)
            {
                case "±":
                    return 15;
                case "!":
                    return 15;
                case "*":
                    return 14;
                case "/":
                    return 14;
                case "+":
                    return 13;
                case "-":
                    return 13;
                case "%":
                    return 14;
                case "<<":
                    return 12;
                case ">>":
                    return 12;
                case ">>>":
                    return 12;
                case "&":
                    return 11;
                case "^":
                    return 15;
                case "|":
                    return 9;

                case "%<":
                    return 12;
                case "%>":
                    return 12;
                case "%%":
                    return 12;

                case "<":
                    return 8;
                case "<=":
                    return 8;
                case ">":
                    return 8;
                case ">=":
                    return 8;
                case "==":
                    return 7;
                case "!=":
                    return 7;
                case "&&":
                    return 6;
                case "||":
                    return 5;

                case ":":
                    return 1;
                case "::":
                    return 1;
                case ":=":
                    return 1;
                case "=":
                    return 1;

                case "+=":
                    return 1;
                case "-=":
                    return 1;
                case "*=":
                    return 1;
                case "/=":
                    return 1;
            }
            return 0;
        }

        #endregion

        #region Method

        /// <summary>
        /// Resolves a free function call. Functions compiled by Build are looked up first in
        /// Cache.Methods and are called only when the argument count matches; otherwise null is
        /// returned without trying F. Next, the public methods of F are searched, and the first
        /// with this name and argument count is invoked statically after argument conversion.
        /// </summary>
        private object DoMethodF(string name, object[] para)
        {
            if (Cache.Methods.ContainsKey(name))
            {
                MethodInfo m1 = Cache.Methods[name];
                ParameterInfo[] pa1 = m1.GetParameters();
                if (para.Length == pa1.Length)
                {
                    para = ChangeParamType(para, pa1);
                    return m1.Invoke(null, para);
                }

                return null;
            }

            Type t = typeof(F);
            foreach (MethodInfo m in t.GetMethods())
            {
                if (m.Name == name)
                {
                    ParameterInfo[] pa = m.GetParameters();
                    if (para.Length == pa.Length)
                    {
                        para = ChangeParamType(para, pa);
                        return m.Invoke(null, para);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds a public method on obj's type with exactly one Block parameter, for methods that
        /// take their argument unevaluated.
        /// </summary>
        private MethodInfo GetDoMethod(object obj, string name)
        {
            if (obj == null)
            {
                return null;
            }
            Type type = obj.GetType();
            return type.GetMethod(name, new Type[] { typeof(Block) });
        }

        /// <summary>
        /// Invokes the first public method on obj's type with the given name and parameter count,
        /// after converting the arguments; overloads with the same count are not told apart by
        /// type. Returns null for a null receiver or no match.
        /// </summary>
        private object DoMethod(object obj, string name, object[] para)
        {
            if (obj == null)
            {
                return null;
            }
            Type type = obj.GetType();
            foreach (System.Reflection.MethodInfo m in type.GetMethods())
            {
                if (m.Name == name)
                {
                    ParameterInfo[] pa = m.GetParameters();
                    if (para.Length == pa.Length)
                    {
                        para = ChangeParamType(para, pa);
                        return m.Invoke(obj, para);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a property by reflection after removing any '[]' from the name. A Type receiver
        /// reads a static property. When obj has no such property but has a public GetValue method,
        /// that method is called with the original name.
        /// </summary>
        private object GetPropertyValue(object obj, string name)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is Type)
            {
                Type t = (Type)obj;
                PropertyInfo pi1 = t.GetProperty(name.Replace("[]", ""));
                if (pi1 == null)
                {
                    return null;
                }
                return pi1.GetValue(null, null);
            }

            PropertyInfo pi = obj.GetType().GetProperty(name.Replace("[]", ""));
            if (pi == null)
            {
                MethodInfo mi = obj.GetType().GetMethod("GetValue");
                if (mi != null)
                {
                    return mi.Invoke(obj, new object[] { name });
                }

                return null;
            }
            return pi.GetValue(obj, null);
        }

        /// <summary>
        /// Writes a property found case-insensitively by GetPropertyName1, converting with
        /// Convert.ChangeType when the value's type differs, so an int 3 written to a double
        /// property becomes 3.0. Without such a property, a public SetValue method is called with
        /// name and value if present. A null value goes through F.ToFloat for float properties.
        /// </summary>
        private void SetPropertyValue(object obj, string name, object value)
        {
            if (obj == null)
            {
                return;
            }

            PropertyInfo pi = GetPropertyName1(obj, name.Replace("[]", ""));

            if (pi == null)
            {
                MethodInfo mi = obj.GetType().GetMethod("SetValue");
                if (mi != null)
                {
                    mi.Invoke(obj, new object[] { name, value });
                }
                return;
            }
            if (value != null)
            {
                if (pi.PropertyType.Equals(value.GetType()))
                {
                    pi.SetValue(obj, value, null);
                }
                else
                {
                    pi.SetValue(obj, Convert.ChangeType(value, pi.PropertyType), null);
                }
            }
            else
            {
                if (pi.PropertyType.Equals(typeof(float)))
                {
                    pi.SetValue(obj, F.ToFloat(value), null);
                }
                else
                {
                    pi.SetValue(obj, value, null);
                }
            }
        }

        /// <summary>
        /// Case-insensitive search: returns the first public property whose lowercased name equals
        /// the lowercased name.
        /// </summary>
        private PropertyInfo GetPropertyName1(object obj, string name)
        {
            name = name.ToLower();
            PropertyInfo[] pis = obj.GetType().GetProperties();
            foreach (PropertyInfo pi in pis)
            {
                if (pi.Name.ToLower() == name)
                {
                    return pi;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks the enumerator to the given position; index 2 takes three MoveNext calls. Returns
        /// null when the sequence is shorter.
        /// </summary>
        private object GetArrayValue(object obj, int index)
        {
            IEnumerator em = ((IEnumerable)obj).GetEnumerator();
            if (!em.MoveNext())
            {
                return null;
            }
            for (int i = 0; i < index; i++)
            {
                if (!em.MoveNext())
                {
                    return null;
                }
            }
            return em.Current;
        }

        /// <summary>
        /// Indexes a value by position or key. An int on an Obj picks from its Childs, and on
        /// anything else the enumerated element. A string on an Obj looks in its Childs; otherwise
        /// it looks in Objs keys, string-keyed dictionaries or a ListDic. Missing keys, unsupported
        /// types and null give null.
        /// </summary>
        private object GetItem(object obj, object nameOrIndex)
        {
            if (obj == null)
            {
                return null;
            }

            if (nameOrIndex != null)
            {
                if (nameOrIndex is int)
                {
                    if (obj is Obj)
                    {
                        return ((Obj)obj).Childs[(int)nameOrIndex];
                    }
                    else
                    {
                        return GetArrayValue(obj, (int)nameOrIndex);
                    }
                }

                if (nameOrIndex is string)
                {
                    string name = nameOrIndex.ToString();

                    if (obj is Obj)
                    {
                        obj = ((Obj)obj).Childs;
                    }

                    if (obj is Objs)
                    {
                        Objs ts = (Objs)obj;
                        if (ts.Key.ContainsKey(name))
                        {
                            return ts.Key[name];
                        }
                        else
                        {
                            return null;
                        }
                    }

                    if (obj is Dictionary<string, object>)
                    {
                        Dictionary<string, object> o = (Dictionary<string, object>)obj;
                        if (o.ContainsKey(name))
                        {
                            return o[name];
                        }
                        else
                        {
                            return null;
                        }
                    }

                    if (obj is Dictionary<string, Obj>)
                    {
                        Dictionary<string, Obj> o = (Dictionary<string, Obj>)obj;
                        if (o.ContainsKey(name))
                        {
                            return o[name];
                        }
                        else
                        {
                            return null;
                        }
                    }

                    if (obj is ListDic)
                    {
                        ListDic o = (ListDic)obj;
                        return o.GetValue(name);
                    }

                    if (obj is Dictionary<string, string>)
                    {
                        Dictionary<string, string> o = (Dictionary<string, string>)obj;
                        if (o.ContainsKey(name))
                        {
                            return o[name];
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Lists members for '.' completion. Obj values show only their field names, and files show
        /// everything through ReflectAllObjFull. Other values show the public instance methods
        /// declared on their own type as 'Name(p1,p2)' plus all property names, sorted. Entries
        /// containing '_' are skipped, which drops accessors such as get_Name. A Type lists the
        /// members of that type, and an FWrap lists the methods from FF.GetMethods().
        /// </summary>
        private List<string> ReflectAll(object o)
        {
            if (o == null)
            {
                return null;
            }

            if (o is ObjIO)
            {
                return ReflectAllObjFull(o);
            }

            if (o is Obj)
            {
                return ReflectObj(o);
            }

            Type type = o.GetType();

            if (o is Type)
            {
                type = (Type)o;
            }

            MethodInfo[] mias = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);

            if (o is FWrap)
            {
                mias = ((FWrap)o).FF.GetMethods();
            }

            List<string> list = new List<string>();

            foreach (MethodInfo mi in mias)
            {
                string s = mi.Name;
                string p = "";
                foreach (ParameterInfo pi in mi.GetParameters())
                {
                    p += pi.Name + ",";
                }
                s += "(" + p.TrimEnd(',') + ")";

                if (s.IndexOf('_') == -1)
                {
                    list.Add(s);
                }

            }

            {
                PropertyInfo[] pias = type.GetProperties();
                foreach (PropertyInfo pi in pias)
                {
                    list.Add(pi.Name);
                }

            }

            list.Sort();

            return list;
        }

        /// <summary>
        /// Member list for files: all public instance methods including inherited ones, all
        /// properties and the object's field names, minus GetType(), GetHashCode() and Equals(obj).
        /// The cast to Obj means the value must be an Obj.
        /// </summary>
        private List<string> ReflectAllObjFull(object o)
        {
            if (o == null)
            {
                return null;
            }

            MethodInfo[] mias = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);

            List<string> list = new List<string>();

            foreach (MethodInfo mi in mias)
            {
                string s = mi.Name;
                string p = "";
                foreach (ParameterInfo pi in mi.GetParameters())
                {
                    p += pi.Name + ",";
                }
                s += "(" + p.TrimEnd(',') + ")";

                if (s.IndexOf('_') == -1)
                {
                    list.Add(s);
                }

            }

            {
                PropertyInfo[] pias = o.GetType().GetProperties();
                foreach (PropertyInfo pi in pias)
                {
                    list.Add(pi.Name);
                }

            }

            Obj obj = (Obj)o;
            foreach (string s in obj.Field.Keys)
            {
                list.Add(s);
            }

            list.Remove("GetType()");
            list.Remove("GetHashCode()");
            list.Remove("Equals(obj)");

            list.Sort();

            return list;
        }

        /// <summary>
        /// Sorted field names of an Obj.
        /// </summary>
        private List<string> ReflectObj(object o)
        {
            if (o == null)
            {
                return null;
            }

            List<string> list = new List<string>();
            Obj obj = (Obj)o;
            foreach (string s in obj.Field.Keys)
            {
                list.Add(s);
            }

            list.Sort();

            return list;
        }

        /// <summary>
        /// Converts each argument in place to the declared parameter type with Convert.ChangeType,
        /// so a long 5 for an int parameter becomes int 5. A failing conversion leaves the argument
        /// unchanged and the later Invoke decides. The passed array itself is modified and
        /// returned.
        /// </summary>
        private object[] ChangeParamType(object[] param, ParameterInfo[] pa)
        {
            for (int i = 0; i < pa.Length; i++)
            {
                try
                {
                    object o = param[i];
                    param[i] = Convert.ChangeType(o, pa[i].ParameterType);
                }
                catch
                {

                }
            }
            return param;
        }

        #endregion

        #region Build

        /// <summary>
        /// Compiles a user-written function at runtime. func is inserted as a public static member
        /// of class Sellanex.Addin. It returns object when the text contains 'return' anywhere and
        /// void otherwise, so 'Twice(int x){return x*2;}' becomes 'public static object Twice(int
        /// x){return x*2;}'. The source is compiled in memory against this assembly, and the method
        /// named name is registered. name must match the method name inside func for GetMethod to
        /// find it.
        /// </summary>
        private void Build(string name, string func)
        {
            string code = "using System;using Calnodex;namespace Sellanex{public class Addin{//}}";
            if (func.Contains("return"))
            {
                code = code.Replace("//", "public static object " + func);
            }
            else
            {
                code = code.Replace("//", "public static void " + func);
            }

            CSharpCodeProvider cp = new CSharpCodeProvider();
            CompilerParameters para = new CompilerParameters();
            para.ReferencedAssemblies.Add(typeof(Solve).Assembly.Location);
            para.GenerateInMemory = true;
            para.GenerateExecutable = false;

            CompilerResults r = cp.CompileAssemblyFromSource(para, code);

            // All compiler errors are collected into one exception message, and nothing is
            // registered.
            if (r.Errors.HasErrors)
            {
                StringBuilder sb = new StringBuilder();
                foreach (CompilerError er in r.Errors)
                {
                    sb.AppendLine(String.Format("Error ({0}): {1}",
                    er.ErrorNumber, er.ErrorText));
                }
                throw new InvalidOperationException(sb.ToString());
            }

            Assembly a = r.CompiledAssembly;

            Type t = a.GetType("Sellanex.Addin");
            MethodInfo m = t.GetMethod(name);
            // Removing an earlier definition first lets the same name be redefined, and keeps
            // Cache.Methods and Cache.MethodCodes in step.
            if (Cache.Methods.ContainsKey(name))
            {
                Cache.Methods.Remove(name);
                Cache.MethodCodes.Remove(name);
            }

            Cache.Methods.Add(name, m);
            Cache.MethodCodes.Add(name, func);
        }

        #endregion
    }
}

/*
 * Applies each operator symbol to a shared Stack<object>. Solve dispatches on the symbol text.
 * Each helper pops its operands, right operand first, then left. It resolves PartA, FieldName and
 * Expression entries to values through PopExpression or Eval against F.Current, then pushes one
 * result. Assignment forms write back through SetPartValue, which walks a parsed part chain to
 * variables, locals, Obj members, ListDic entries or reflected properties. The ':' and '::'
 * operators change the shared F.Current, F.CurrentObj, F.CurrentIO and F.CurrentParent context
 * that later evaluations read. HandleIf, HandleFor, HandleWhile and HandleSwitch run tokenized
 * statements through Cal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Calnodex
{
    /// <summary>
    /// Holds no state of its own; everything it reads or changes between calls lives in static
    /// members of F.
    /// </summary>
    public static class CalSolve
    {
        /// <summary>
        /// Binary operators expect the left operand deeper in the stack than the right one, so 'a -
        /// b' arrives with b on top. A symbol with no case falls through the switch and leaves the
        /// stack untouched.
        /// </summary>
        public static void Solve(Stack<object> oo, F0.MathSymbol ms)
        {
            switch (ms.Value)
            {
                case "=":
                    Set(oo, ms);
                    break;

                case ":=":
                    SetEqual(oo, ms);
                    break;

                case ":":
                    SetCurrent(oo, ms);
                    break;

                case "::":
                    // '::' consumes one operand, resolved to a value, and makes it the parent
                    // context; nothing is pushed back.
                    var o9 = PopExpression(oo);
                    SetParent(o9);
                    break;

                case "+":
                    Add(oo, ms);
                    break;

                case "-":
                    Subtract(oo, ms);
                    break;

                case "*":
                    Multify(oo, ms);
                    break;

                case "/":
                    Division(oo, ms);
                    break;

                case "%":
                    Module(oo, ms);
                    break;

                case "**":
                case "^":
                    Power(oo, ms);
                    break;

                case "+=":
                    AddEqual(oo, ms);
                    break;

                case "-=":
                    SubtractEqual(oo, ms);
                    break;

                case "*=":
                    MultifyEqual(oo, ms);
                    break;

                case "/=":
                    DivisionEqual(oo, ms);
                    break;

                case "%=":
                    ModuleEqual(oo, ms);
                    break;

                case "^=":
                    PowerEqual(oo, ms);
                    break;

                case ">":
                    Greater(oo, ms);
                    break;

                case ">>":
                    RightShift(oo, ms);
                    break;

                case ">=":
                    GreaterEqual(oo, ms);
                    break;

                case "<":
                    Smaller(oo, ms);
                    break;

                case "<<":
                    LeftShift(oo, ms);
                    break;

                case "<=":
                    SmallerEqual(oo, ms);
                    break;

                case "==":
                    Equal(oo, ms);
                    break;

                case "%%":
                    Contains(oo, ms);
                    break;

                case "%>":
                    StartWith(oo, ms);
                    break;

                case "%<":
                    EndWith(oo, ms);
                    break;

                case "!=":
                    NotEqual(oo, ms);
                    break;

                case "++":
                    {
                        // Peek keeps the raw token before PopExpression turns it into a value, so
                        // the token's text can still name the write-back target. Example: a
                        // FieldName for x holding 4 gives r = FS.Add(4, 1), which is stored back
                        // under that text and pushed.
                        var mt2 = oo.Peek();
                        var mt = PopExpression(oo);
                        var r = FS.Add(mt, 1);
                        // Only named targets are written back; for a literal operand the result is
                        // pushed with no store.
                        if (mt2 is PartA || mt2 is FieldName || mt2 is Expression)
                        {
                            var mv2 = SetPartValue(mt2.ToString(), F.Current, r);
                        }
                        oo.Push(r);
                    }
                    break;

                case "--":
                    {
                        // Mirrors '++': the raw token is kept for write-back while the decremented
                        // value is pushed as the expression result.
                        var mtt2 = oo.Peek();
                        var mtt = PopExpression(oo);
                        var r = FS.Subtract(mtt, 1);
                        if (mtt2 is PartA || mtt2 is FieldName || (mtt2 is Expression))
                        {
                            var mv2 = SetPartValue(mtt2.ToString(), F.Current, r);
                        }
                        oo.Push(r);
                    }
                    break;

                case "±":
                    {
                        // Unary operators pop exactly one operand, so anything below it on the
                        // stack stays for the enclosing operator.
                        var mtt3 = PopExpression(oo);
                        var r3 = FS.Negative(mtt3);
                        oo.Push(r3);
                    }
                    break;

                case "!":
                    {
                        var mtt3 = PopExpression(oo);
                        var r3 = FS.Not(mtt3);
                        oo.Push(r3);
                    }
                    break;

                case "&&":
                    And(oo, ms);
                    break;

                case "||":
                    Or(oo, ms);
                    break;
            }
        }

        /// <summary>
        /// Handles '='. The value on top is resolved first, and the target beneath it is popped raw
        /// so its name survives. A FieldName starting with '#', '$' or '@' is routed through
        /// SetPartValue; any other FieldName is stored on F.Current when that is an Obj. Either
        /// way one result is pushed. Expressions go through SetPartValue and PartA stores
        /// directly. Any other target kind stores nothing and pushes nothing.
        /// </summary>
        private static void Set(Stack<object> oo, F0.MathSymbol ms)
        {
            var value = PopExpression(oo);
            var mt = oo.Pop();
            if (mt is FieldName)
            {
				var fn = (FieldName)mt;
				if (fn.Value[0] == '#' || fn.Value[0] == '$' || fn.Value[0] == '@')
				{
					oo.Push(SetPartValue(mt.ToString(), F.Current, value));
				}
				else
				{
					if (F.Current is Obj)
					{
						((Obj)(F.Current)).SetValue(mt.ToString(), value);
					}
					oo.Push(value);
				}

			}
            else if (mt is Expression)
            {
                oo.Push(SetPartValue(mt.ToString(), F.Current, value));
            }
            else if (mt is PartA)
            {
                ((PartA)mt).SetValue(value);
                oo.Push(value);
            }
        }

        private static void SetEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var value1 = PopExpression(oo);
            var mt1 = oo.Pop();
        }

        /// <summary>
        /// Handles ':'. It replaces the evaluation context with the popped operand, or with an Obj
        /// found or created for it. An empty stack returns at once and leaves the context
        /// unchanged.
        /// </summary>
        private static void SetCurrent(Stack<object> oo, F0.MathSymbol ms)
        {
            if (oo.Count == 0)
            {
                return;
            }
            var mt = oo.Pop();
            if (mt is PartA)
            {
                var fd = (PartA)mt;
                // With exactly one entry in fd.P that entry's text is interpreted below; otherwise
                // the part is resolved through GetValue.
                if (fd.P.Count == 1)
                {
                    var fd1 = fd.P[0];
					// Text containing '#' or a backslash is run as a script against the current
					// context, and its result becomes the new context.
					if (fd1.IndexOf('#') >= 0 || fd1.IndexOf('\\') >= 0)
					{
						mt = Cal.RunDemo(fd1, F.Current);
					}
					else if (fd1.StartsWith("|"))
                    {
                        // Leading '|' characters give the nesting depth. For '|| item', level is 2
                        // and Substring(3) yields 'item', so the one character after the bars is
                        // always dropped.
                        var level = CountDoc(fd1);
                        fd1 = fd1.Substring(level + 1);                        
                        if(F.CurrentObj != null)
                        {
                            // While level - 1 is below the current Obj's _Level, the context
                            // climbs one Parent link. Example: level 2 against _Level 2 climbs (1
                            // < 2), while level 3 does not (2 < 2 is false).
                            while(level-1 < F.CurrentObj._Level && F.CurrentObj.Parent != null)
                            {
                                F.CurrentObj = F.CurrentObj.Parent;
                            }
                            var ctx = F.CurrentObj;
                            // Childs is created on demand so the first nested entry under an Obj
                            // can be registered.
                            if (ctx.Childs == null)
                            {
                                ctx.Childs = new Objs();
                            }
                            // An existing child with the same key is reused, so repeating a name
                            // re-enters it instead of duplicating it. New children record their
                            // depth and parent for later climbs.
                            if (ctx.Childs.Key.ContainsKey(fd1))
                            {
                                mt = ctx.Childs.Key[fd1];
                            }
                            else
                            {
                                var nd = new Obj(fd1);
                                nd._Level = level;
                                nd.Parent = ctx;
                                ctx.Childs.UpdateKey(nd);
                                mt = nd;
                            }
                        }
                    }
                    else if(F.CurrentIO.Data != null)
                    {
                        // Plain names are looked up in the current IO's Data, and an empty Obj is
                        // created and registered when absent. If Data is null, mt stays the PartA
                        // itself.
                        if (F.CurrentIO.Data.Key.ContainsKey(fd1))
                        {
                            mt = F.CurrentIO.Data.Key[fd1];
                        }
                        else
                        {
                            var nd = new Obj(fd1);
                            F.CurrentIO.Data.UpdateKey(nd);
                            mt = nd;
                        }
                    }
                }
                else
                {
                    mt = fd.GetValue();
                }

            }
            else
            {
                // Non-PartA operands are keyed by their string form and found or created in the
                // same way.
                var key = mt.ToString();
                if (F.CurrentIO.Data != null)
                {
                    if (F.CurrentIO.Data.Key.ContainsKey(key))
                    {
                        mt = F.CurrentIO.Data.Key[key];
                    }
                    else
                    {
                        var nd = new Obj(key);
                        F.CurrentIO.Data.UpdateKey(nd);
                        mt =  nd;
                    }
                }
            }

            // An ObjIO updates F.Current and F.CurrentIO, and an Obj updates F.Current and
            // F.CurrentObj. Anything else updates only F.Current, so later lookups keep using the
            // last selected IO and Obj.
            if (mt is ObjIO)
            {
                F.Current = F.CurrentIO = (ObjIO)mt;
            }
            else if (mt is Obj)
            {
                F.Current = F.CurrentObj = (Obj)mt;
            }
            else if (mt is Objs)
            {
                F.Current = ((Objs)mt);
            }
            else
            {
                F.Current = mt;
            }
        }

        /// <summary>
        /// Alternative ':' handling without '|' nesting or an empty-stack check. The name 'default'
        /// calls SetCurrentDefault and returns with the context unchanged. New names are registered
        /// with AddObj instead of UpdateKey.
        /// </summary>
        private static void SetCurrentBK1(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt = oo.Pop();
            if (mt is PartA)
            {
                var fd = (PartA)mt;
                if (fd.P.Count == 1)
                {
                    var fd1 = fd.P[0];
                    if (fd1.IndexOf('#') >= 0 || fd1.IndexOf('\\') >= 0)
                    {
                        mt = Cal.RunDemo(fd1,F.Current);
                    }
                    else
                    {
                        if (fd1 == "default")
                        {
                            SetCurrentDefault();
                            return;
                        }                        
                        if (F.CurrentIO.Data != null)
                        {
                            if (F.CurrentIO.Data.Key.ContainsKey(fd1))
                            {
                                mt = F.CurrentIO.Data.Key[fd1];
                            }
                            else
                            {
                                var nd = new Obj(fd1);
                                F.CurrentIO.Data.AddObj(nd);
                                mt = nd;
                            }
                        }
                    }
                }
                else
                {
                    mt = fd.GetValue();
                }

            }
            if (mt is ObjIO)
            {
                F.Current = F.CurrentIO = (ObjIO)mt;
            }
            else if (mt is Obj)
            {
                F.Current = F.CurrentObj = (Obj)mt;
            }
            else if (mt is Objs)
            {
                F.Current = ((Objs)mt);
            }
            else
            {
                F.Current = mt;
            }
        }

        public static void SetCurrentDefault()
        {
        }

        /// <summary>
        /// Alternative ':' handling that acts only on Expression operands; any other popped operand
        /// is discarded. With no parent context, the expression is evaluated against F.Current and
        /// a Reflector result is unwrapped with GetValue.
        /// </summary>
        private static void SetCurrentBK(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt = oo.Pop();
            if (mt is Expression)
            {
                if (F.CurrentParent == null)
                {
                    mt = ((Expression)mt).Eval(F.Current);
                    if (mt is Reflector)
                    {
                        mt = ((Reflector)mt).GetValue();
                    }
                    F.Current = mt;
                }
                else
                {
                    var key = (Expression)mt;
                    // Leading underscores give the depth: '__name' gives level 2 and key 'name'. A
                    // deeper level nests under the current Obj, and an equal level becomes a
                    // sibling under the same parent. A shallower level moves to the parent, climbs
                    // while that node's _Level is below the new level, then attaches under that
                    // node's parent.
                    if (key.Value.Length > 0 && key.Value[0] == '_' && F.Current is Obj)
                    {
                        var cur = (Obj)F.Current;
                        var level = CountDash(key.Value);
                        var realKey = key.Value.Substring(level);
                        var obj = new Obj(realKey);
                        obj._Level = level;
                        if (level > cur._Level)
                        {
                            obj.Parent = cur;
                            cur.Childs.AddObj(obj);
                        }
                        else if (level == cur._Level)
                        {
                            obj.Parent = cur.Parent;
                            cur.Parent.Childs.AddObj(obj);
                        }
                        else
                        {
                            cur = cur.Parent;
                            while (cur._Level < level)
                            {
                                cur = cur.Parent;
                            }
                            obj.Parent = cur.Parent;
                            cur.Parent.Childs.AddObj(obj);
                        }
                        mt = obj;
                    }
                    else if (!F.CurrentObj.Childs.Key.ContainsKey(key.Value))
                    {
                        // Names without underscores are found among F.CurrentObj's children, or
                        // created there with it as parent.
                        var obj = new Obj(key.Value);
                        F.CurrentObj.Childs.AddObj(obj);
                        obj.Parent = F.CurrentObj;
                        mt = obj;
                    }
                    else
                    {
                        mt = F.CurrentObj.Childs.Key[key.Value];
                    }
                    F.Current = mt;
                }
            }
        }

        /// <summary>
        /// The right operand is popped first. When the left value resolves to an Objs, the right
        /// operand reaches FS.Add unresolved, so an Expression or PartA is passed as it is;
        /// otherwise both sides are resolved. A null left operand is passed to FS.Add as null.
        /// </summary>
        private static void Add(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = oo.Pop();
            var obj = oo.Pop();
            if (obj != null)
            {
                if (obj is Expression)
                {
                    obj = ((Expression)obj).Eval(F.Current);
                }
                if (obj is PartA)
                {
                    obj = ((PartA)obj).GetValue();
                }
            }
            if (obj is Objs)
            {
                oo.Push(FS.Add(obj, mt1));
            }
            else
            {

                if (mt1 != null && mt1 is Expression)
                {
                    mt1 = ((Expression)mt1).Eval(F.Current);
                }
                if (mt1 is PartA)
                {
                    mt1 = ((PartA)mt1).GetValue();
                }


                oo.Push(FS.Add(obj, mt1));
            }
        }

        /// <summary>
        /// Same resolution order as Add, including passing the right operand unresolved when the
        /// left side is an Objs.
        /// </summary>
        private static void Subtract(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = oo.Pop();
            var obj = oo.Pop();

            if (obj != null)
            {
                if (obj is Expression)
                {
                    obj = ((Expression)obj).Eval(F.Current);
                }
                if (obj is PartA)
                {
                    obj = ((PartA)obj).GetValue();
                }
            }
            if (obj is Objs)
            {
                oo.Push(FS.Subtract(obj, mt1));
            }
            else
            {
                if (mt1 != null && mt1 is Expression)
                {
                    mt1 = ((Expression)mt1).Eval(F.Current);
                }
                if (mt1 is PartA)
                {
                    mt1 = ((PartA)mt1).GetValue();
                }
                oo.Push(FS.Subtract(obj, mt1));
            }
        }

        /// <summary>
        /// Same resolution order as Add, with FS.Multify doing the combination.
        /// </summary>
        private static void Multify(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = oo.Pop();
            var obj = oo.Pop();

            if (obj != null)
            {
                if (obj is Expression)
                {
                    obj = ((Expression)obj).Eval(F.Current);
                }
                if (obj is PartA)
                {
                    obj = ((PartA)obj).GetValue();
                }
            }
            if (obj is Objs)
            {
                oo.Push(FS.Multify(obj, mt1));
            }
            else
            {

                if (mt1 != null && mt1 is Expression)
                {
                    mt1 = ((Expression)mt1).Eval(F.Current);
                }
                if (mt1 is PartA)
                {
                    mt1 = ((PartA)mt1).GetValue();
                }
                oo.Push(FS.Multify(obj, mt1));
            }
        }

        /// <summary>
        /// Both operands are fully resolved through PopExpression here, unlike Add, Subtract and
        /// Multify, which special-case Objs.
        /// </summary>
        private static void Division(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            oo.Push(FS.Division(obj, mt1));
        }

        /// <summary>
        /// Resolves both operands like Division and pushes FS.Module of left and right.
        /// </summary>
        private static void Module(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            oo.Push(FS.Module(obj, mt1));
        }

        /// <summary>
        /// Serves both '**' and '^'; the deeper operand is the base passed first to FS.Power.
        /// </summary>
        private static void Power(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            oo.Push(FS.Power(obj, mt1));
        }

        /// <summary>
        /// The right side is resolved and the target popped raw. An Expression target is read,
        /// combined with FS.Add and written back through SetPartValue. A PartA is read and written
        /// in place. Any other target is read and written through a reflected property on
        /// F.Current, and the sum is pushed.
        /// </summary>
        private static void AddEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = oo.Pop();
            
            if (obj is Expression)
            {
                var k = ((Expression)obj).Eval(F.Current);
                var mt3 = FS.Add(k, mt1);
                oo.Push(SetPartValue(obj.ToString(), F.Current, mt3));
            }
            else if (obj is PartA)
            {
                var fd = (PartA)obj;
                var mt2 = FS.Add(fd.GetValue(), mt1);
                fd.SetValue(mt2);
                oo.Push(mt2);
            }
            else
            {
                var mt4 = FS.Add(GetPropertyValue(F.Current, obj.ToString()), mt1);
                SetPropertyValue(F.Current, obj.ToString(), mt4);
                oo.Push(mt4);
            }
        }

        /// <summary>
        /// Same three target cases as AddEqual, combining with FS.Subtract.
        /// </summary>
        private static void SubtractEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = oo.Pop();
            if (obj is Expression)
            {
                var k = ((Expression)obj).Eval(F.Current);
                var mt3 = FS.Subtract(k, mt1);
                oo.Push(SetPartValue(obj.ToString(), F.Current, mt3));
            }
            else if (obj is PartA)
            {
                var fd = (PartA)obj;
                var mt2 = FS.Subtract(fd.GetValue(), mt1);
                fd.SetValue(mt2);
                oo.Push(mt2);
            }
            else
            {
                var mt4 = FS.Subtract(GetPropertyValue(F.Current, obj.ToString()), mt1);
                SetPropertyValue(F.Current, obj.ToString(), mt4);
                oo.Push(mt4);
            }
        }

        /// <summary>
        /// Same three target cases as AddEqual, combining with FS.Multify.
        /// </summary>
        private static void MultifyEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = oo.Pop();

            if (obj is Expression)
            {
                var k = ((Expression)obj).Eval(F.Current);
                var mt3 = FS.Multify(k, mt1);
                oo.Push(SetPartValue(obj.ToString(), F.Current, mt3));
            }
            else if (obj is PartA)
            {
                var fd = (PartA)obj;
                var mt2 = FS.Multify(fd.GetValue(), mt1);
                fd.SetValue(mt2);
                oo.Push(mt2);
            }
            else
            {
                var mt4 = FS.Multify(GetPropertyValue(F.Current, obj.ToString()), mt1);
                SetPropertyValue(F.Current, obj.ToString(), mt4);
                oo.Push(mt4);
            }
        }

        /// <summary>
        /// Same three target cases as AddEqual, combining with FS.Division.
        /// </summary>
        private static void DivisionEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = oo.Pop();

            if (obj is Expression)
            {
                var k = ((Expression)obj).Eval(F.Current);
                var mt3 = FS.Division(k, mt1);
                oo.Push(SetPartValue(obj.ToString(), F.Current, mt3));
            }
            else if (obj is PartA)
            {
                var fd = (PartA)obj;
                var mt2 = FS.Division(fd.GetValue(), mt1);
                fd.SetValue(mt2);
                oo.Push(mt2);
            }
            else
            {
                var mt4 = FS.Division(GetPropertyValue(F.Current, obj.ToString()), mt1);
                SetPropertyValue(F.Current, obj.ToString(), mt4);
                oo.Push(mt4);
            }
        }

        /// <summary>
        /// Same three target cases as AddEqual, combining with FS.Module.
        /// </summary>
        private static void ModuleEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = oo.Pop();
            if (obj is Expression)
            {
                var k = ((Expression)obj).Eval(F.Current);
                var mt3 = FS.Module(k, mt1);
                oo.Push(SetPartValue(obj.ToString(), F.Current, mt3));
            }
            else if (obj is PartA)
            {
                var fd = (PartA)obj;
                var mt2 = FS.Module(fd.GetValue(), mt1);
                fd.SetValue(mt2);
                oo.Push(mt2);
            }
            else
            {
                var mt4 = FS.Module(GetPropertyValue(F.Current, obj.ToString()), mt1);
                SetPropertyValue(F.Current, obj.ToString(), mt4);
                oo.Push(mt4);
            }
        }

        /// <summary>
        /// Same three target cases as AddEqual, combining with FS.Power.
        /// </summary>
        private static void PowerEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = oo.Pop();

            if (obj is Expression)
            {
                var k = ((Expression)obj).Eval(F.Current);
                var mt3 = FS.Power(k, mt1);
                oo.Push(SetPartValue(obj.ToString(), F.Current, mt3));
            }
            else if (obj is PartA)
            {
                var fd = (PartA)obj;
                var mt2 = FS.Power(fd.GetValue(), mt1);
                fd.SetValue(mt2);
                oo.Push(mt2);
            }
            else
            {
                var mt4 = FS.Power(GetPropertyValue(F.Current, obj.ToString()), mt1);
                SetPropertyValue(F.Current, obj.ToString(), mt4);
                oo.Push(mt4);
            }
        }

        /// <summary>
        /// Comparison and shift helpers resolve both sides and push whatever FS returns; the deeper
        /// entry goes first, so 'a &gt; b' calls FS.Greater(a, b).
        /// </summary>
        private static void Greater(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.Greater(obj, mt1);
            oo.Push(r);
        }

        private static void RightShift(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.RightShift(obj, mt1);
            oo.Push(r);
        }

        private static void GreaterEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.GreaterEqual(obj, mt1);
            oo.Push(r);
        }

        private static void Smaller(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.Smaller(obj, mt1);
            oo.Push(r);
        }

        private static void LeftShift(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.LeftShift(obj, mt1);
            oo.Push(r);
        }

        private static void SmallerEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.SmallerEqual(obj, mt1);
            oo.Push(r);
        }

        private static void Equal(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.Equal(obj, mt1);
            oo.Push(r);
        }

        /// <summary>
        /// The deeper operand is passed first, so '%%' asks FS.Contains(left, right).
        /// </summary>
        private static void Contains(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.Contains(obj, mt1);
            oo.Push(r);
        }

        private static void StartWith(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            // Both operands are converted with ToString, so a null operand throws
            // NullReferenceException here.
            var r = F.StartWith(obj.ToString(), mt1.ToString());
            oo.Push(r);
        }

        private static void EndWith(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = F.EndWith(obj.ToString(), mt1.ToString());
            oo.Push(r);
        }

        private static void NotEqual(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var obj = PopExpression(oo);
            var r = FS.NotEqual(obj, mt1);
            oo.Push(r);
        }

        /// <summary>
        /// The right operand is popped and resolved first. A left operand that is null or false
        /// then yields false without calling FS.And. The left is evaluated only when it is an
        /// Expression; a PartA on the left reaches FS.And unresolved.
        /// </summary>
        private static void And(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var x1 = oo.Pop();
            if (x1 is Expression)
            {
                x1 = ((Expression)x1).Eval(F.Current);
            }
            if (x1 == null || x1.Equals(false))
            {
                oo.Push(false);
                return;
            }
            if (mt1 is Expression)
            {
                mt1 = ((Expression)mt1).Eval(F.Current);
            }
            var r = FS.And(x1, mt1);
            oo.Push(r);
        }

        /// <summary>
        /// Mirrors And: a left operand equal to true yields true without calling FS.Or. A null left
        /// goes on to FS.Or.
        /// </summary>
        private static void Or(Stack<object> oo, F0.MathSymbol ms)
        {
            var mt1 = PopExpression(oo);
            var x1 = oo.Pop();
            if (x1 is Expression)
            {
                x1 = ((Expression)x1).Eval(F.Current);
            }
            if (x1 != null && x1.Equals(true))
            {
                oo.Push(true);
                return;
            }
            if (mt1 is Expression)
            {
                mt1 = ((Expression)mt1).Eval(F.Current);
            }
            var r = FS.Or(x1, mt1);
            oo.Push(r);
        }

        /// <summary>
        /// ps[1] is the condition with one character stripped from each end, and ps[2] is the
        /// then-body. With five tokens, ps[3] 'else' and ps[4] give the else-body. Bodies lose
        /// braces only when both ends have one. Only a result equal to true runs the then-body;
        /// null, false or anything else takes the else path. Returns the body's result, or null.
        /// </summary>
        public static object HandleIf(List<string> ps)
        {
            var cmp = ps[1];
            var b = Cal.RunDemo(cmp.Substring(1, cmp.Length - 2),F.Current);
            if (b != null && (b.Equals(true)))
            {
                var act = ps[2];
                if (act[0] == '{' && act[act.Length - 1] == '}')
                {
                    act = act.Substring(1, act.Length - 2);
                }
                return Cal.RunDemo(act,F.Current);
            }
            else
            {
                if (ps.Count == 5 && ps[3] == "else")
                {
                    var act = ps[4];
                    if (act[0] == '{' && act[act.Length - 1] == '}')
                    {
                        act = act.Substring(1, act.Length - 2);
                    }
                    return Cal.RunDemo(act,F.Current);
                }
            }
            return null;
        }

        /// <summary>
        /// ps[1] and ps[2] each lose their first and last characters and are parsed by
        /// Cal.ToPhaseM1. A one-phase header runs the body once per item, with the item as context.
        /// A three-phase 'x in list' header binds each item to x in a scope Obj instead. Any other
        /// header shape runs nothing. Always returns null, so Break and Return stop only this loop.
        /// </summary>
        public static object HandleFor(List<string> ps)
        {
            var a1 = ps[1];
            a1 = a1.Substring(1, a1.Length - 2);
            var exp1 = Cal.ToPhaseM1(a1);
            var a2 = ps[2];
            a2 = a2.Substring(1, a2.Length - 2);
            var exp2 = Cal.ToPhaseM1(a2);
            if (exp1.Length == 1)
            {                
                var obj1 = Cal.RunM(exp1, F.Current);
                object mr = null;
                if (obj1 is Objs)
                {
                    // Each element is cast to Obj, so an Objs holding anything else throws
                    // InvalidCastException here.
                    foreach (Obj o in (Objs)obj1)
                    {
                        mr = Cal.RunM(exp2, o);
                        if (mr != null)
						{
							// The loop stops when the body result equals F0.Syntax.Break or
							// F0.Syntax.Return; any other result, null included, continues.
							if (mr.Equals(F0.Syntax.Break)|| mr.Equals(F0.Syntax.Return))
                            {
                                break;
                            }
                        }
                    }
                    
                    return null;
                }
                else if(obj1 is System.Collections.IEnumerable)
                {
                    // Any other enumerable, such as a list or a string, is walked element by
                    // element, and the element itself becomes the body's context.
                    var iter = ((System.Collections.IEnumerable)obj1).GetEnumerator();
                    while (iter.MoveNext())
                    {
                        mr = Cal.RunM(exp2, iter.Current);
                        if (mr != null)
                        {
							if (mr.Equals(F0.Syntax.Break)|| mr.Equals(F0.Syntax.Return))
                            {
                                break;
                            }
                        }
                    }
                    return null;
                }
            }
            if (exp1.Length == 3 && exp1[1].ToString() == "in")
            {
                var p = exp1[0];
                if (p != null)
                {
                    if (p is PartA)
                    {
                        var pS = (PartA)p;
                        var key = pS.ToString();
                        // One scope Obj is shared by every iteration and overwritten under the
                        // loop name each pass. Its Inherit and Parent are the current Obj when F.Current is
                        // one, and InheritGet is set on it.
                        var ss = new Obj("function");
                        ss.InheritGet = true;
                        if(F.Current != null && F.Current is Obj)
                        {
                            ss.Inherit = ss.Parent = (Obj)F.Current;
                        }
                        // The collection phase is wrapped alone in an array so Cal.RunM evaluates
                        // just that phase against the outer context.
                        var o1 = new object[] { exp1[2] };
                        var obj1 = Cal.RunM(o1, F.Current);
                        object mrr = null;
                        if (obj1 is Objs)
                        {
                            foreach (Obj o in (Objs)obj1)
                            {
                                ss.SetValue(key, o);
                                mrr = Cal.RunM(exp2, ss);
                                if (mrr != null)
								{
									if (mrr.Equals(F0.Syntax.Break)|| mrr.Equals(F0.Syntax.Return))
                                    {
                                        break;
                                    }
                                }
                            }
                            return null;
                        }
                        else if (obj1 is System.Collections.IEnumerable)
                        {
                            var iter = ((System.Collections.IEnumerable)obj1).GetEnumerator();
                            while (iter.MoveNext())
                            {
                                ss.SetValue(key, iter.Current);
                                mrr = Cal.RunM(exp2, ss);
                                if (mrr != null)
                                {
									if (mrr.Equals(F0.Syntax.Break)|| mrr.Equals(F0.Syntax.Return))
                                    {
                                        break;
                                    }
                                }
                            }
                            return null;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The condition is re-run before each pass and the loop continues only while it yields
        /// exactly true; null or a non-boolean ends it. Condition and body both use F.Current as it
        /// is at that moment, so a body that changes the context changes what the condition sees.
        /// Returns null.
        /// </summary>
        public static object HandleWhile(List<string> ps)
        {
            var a1 = ps[1];
            a1 = a1.Substring(1, a1.Length - 2);
            var exp1 = Cal.ToPhaseM1(a1);
            var a2 = ps[2];
            a2 = a2.Substring(1, a2.Length - 2);
            var exp2 = Cal.ToPhaseM1(a2);
            var r =  Cal.RunM(exp1, F.Current);
            object mr = null  ;
            while (r != null && r.Equals(true))
            {                
                mr = Cal.RunM(exp2, F.Current);
                if(mr != null)
				{
					if(mr.Equals(F0.Syntax.Break)|| mr.Equals(F0.Syntax.Return))
					{
						break;
					}
				}
                
                r = Cal.RunM(exp1, F.Current);
            }
            return null;
        }

        /// <summary>
        /// ps[1] is the switch value script and ps[2] the case block, each stripped of one outer
        /// character per end. A 'case' part matches when its evaluated label p.P[1] equals the
        /// value, or when any element of an LObj label does. A null switch value throws at
        /// r.Equals. With no match, the last 'default' part found runs.
        /// </summary>
        public static object HandleSwitch(List<string> ps)
        {
            var a1 = ps[1];
            var r = Cal.RunDemo(a1.Substring(1, a1.Length - 2),F.Current);
            var a2 = ps[2];
            a2 = a2.Substring(1, a2.Length - 2);
            var exp = Cal.ToPhaseM1(a2);
            PartA dict = null;
            for (var i = 0; i < exp.Length; i++)
            {
                var obj = exp[i];
                if (obj is PartA)
                {
                    var p = (PartA)obj;
                    if (p.P[0] == "case")
                    {
                        var caseO = Cal.RunDemo(p.P[1],F.Current);
                        if (caseO is LObj)
                        {
                            var lo = (LObj)caseO;
                            foreach (var o in lo)
                            {
                                if (r.Equals(o))
                                {
                                    // A matched case with three entries in p.P runs p.P[2] and
                                    // returns its result; shorter cases fall through like stacked
                                    // labels.
                                    if (p.P.Count == 3)
                                    {
                                        return Cal.RunDemo(p.P[2],F.Current);
                                    }
                                    else
                                    {
                                        // Fall-through scans forward from the next token. A
                                        // non-PartA token keeps the previous p. If no later part
                                        // has three entries, the switch returns null without
                                        // trying default.
                                        i++;
                                        for (; i < exp.Length; i++)
                                        {
                                            obj = exp[i];
                                            if (obj is PartA)
                                            {
                                                p = (PartA)obj;
                                            }
                                            if (p.P.Count == 3)
                                            {
                                                return Cal.RunDemo(p.P[2],F.Current);
                                            }
                                        }
                                        return null;
                                    }

                                }
                            }
                        }
                        else
                        {
                            if (r.Equals(caseO))
                            {
                                if (p.P.Count == 3)
                                {
                                    return Cal.RunDemo(p.P[2],F.Current);
                                }
                                else
                                {
                                    i++;
                                    for (; i < exp.Length; i++)
                                    {
                                        obj = exp[i];
                                        if (obj is PartA)
                                        {
                                            p = (PartA)obj;
                                        }
                                        if (p.P.Count == 3)
                                        {
                                            return Cal.RunDemo(p.P[2],F.Current);
                                        }
                                    }
                                    return null;
                                }

                            }
                        }
                    }
                    // Checked for every PartA after the case test, so a 'default' part is
                    // remembered even when it precedes the cases.
                    if (p.P[0] == "default")
                    {
                        dict = p;
                    }
                }

            }
            if (dict != null)
            {
                // Runs dict.P[2], so a default part is expected to carry a third entry.
                return Cal.RunDemo(dict.P[2],F.Current);
            }
            return null;
        }

        /// <summary>
        /// Resolves one stack entry to a value. PartA uses GetValue, and FieldName is wrapped in an
        /// Expression and evaluated against F.Current. Expression uses Eval, and null or plain
        /// values pass through unchanged.
        /// </summary>
        private static object PopExpression(Stack<object> oo)
        {
            var mt = oo.Pop();
            if (mt != null)
            {
                if (mt is PartA)
                {
                    return ((PartA)mt).GetValue();
                }
                if (mt is FieldName)
                {
                    mt = new Expression(mt.ToString());
                }
                if (mt is Expression)
                {
                    return ((Expression)mt).Eval(F.Current);
                }
            }
            return mt;
        }

        /// <summary>
        /// Reads a public property by reflection after removing every '[]' from the name, so
        /// 'Items[]' reads Items. A null target or unknown property yields null.
        /// </summary>
        public static object GetPropertyValue(Object target, string name)
        {
            if (target == null)
            {
                return null;
            }
            
            var p = target.GetType().GetProperty(name.Replace("[]",""));
            
            if (p == null)
            {
                return null;
            }
            return p.GetValue(target, null);
        }

        /// <summary>
        /// A Type target has the property looked up on that type instead of on System.Type, which
        /// reaches its static properties. A null target or missing property is ignored.
        /// PropertyInfo.SetValue throws when the value does not fit the property type.
        /// </summary>
        public static void SetPropertyValue(Object target, string name, Object value)
        {
            if (target == null)
            {
                return;
            }
            if(target is Type)
            {
                var tt = (Type)target;
                var p2 = tt.GetProperty(name.Replace("[]",""));
                if (p2 == null)
                {
                    return;
                }
                p2.SetValue(target, value, null);
                return;
            }
            var p = target.GetType().GetProperty(name.Replace("[]", ""));

            if (p == null)
            {
                return;
            }
            p.SetValue(target, value, null);
        }
        /// <summary>
        /// A null parent clears F.CurrentObj, and an Obj parent also becomes F.CurrentObj. Any
        /// other value leaves F.CurrentObj as it was.
        /// </summary>
        public static void SetParent(object o2)
        {
            F.CurrentParent = o2;

            if (o2 == null)
            {
                F.CurrentObj = null;
            }
            else
            if (F.CurrentParent is Obj)
            {
                F.CurrentObj = (Obj)F.CurrentParent;
            }
        }

        /// <summary>
        /// Writes sValue to the location described by content, parsed with Cal.ToPart, and returns
        /// sValue, or null when a link in the chain is null. value is the object the first part is
        /// read from; every caller here passes F.Current.
        /// </summary>
        private static object SetPartValue(string content, object value, object sValue)
        {
            var p = Cal.ToPart(content);
            
            if (p.Child == null)
            {
                // A single part is routed by its Type character: '#' writes to F._Var, '$' to
                // F.Local, and anything unlisted is stored on value through SetPartValue1.
                switch ((char)p.Type)
                {
                    case '#':
                        F._Var.SetValue(p.Name, sValue);
                        break;

                    case '$':
                        F.Local.SetValue(p.Name, sValue);
                        break;

					case '@':
						//field name cannot be assigned value.
						break;
					default:
                        SetPartValue1(value, p.Name, sValue);
                        break;
                }
                return sValue;
            }
            // For a chain, each part's Value is the previous part's result, and every part, the
            // last included, is read with Cal.PartValue. For three parts, the first two are read
            // and the third name is written on the second's result. A null result before the last
            // step returns null and writes nothing.
            p.Value = value;
			var v = Cal.PartValue(p);
			
			while (p.Child != null)
            {
                if (v == null)
                {
                    return null;
                }
                p = p.Child;
                p.Value = v;
                v = Cal.PartValue(p);                
            }

            // A final '#' part whose owner is an ObjIO adds sValue to that IO's Data. A non-null
            // sValue that is not an Obj throws InvalidCastException at the cast.
            if(p.Type == '#')
            {
                if (p.Value != null && p.Value is ObjIO)
                {
                    var io = (ObjIO)p.Value;
                    io.Data.AddObj((Obj)sValue);
                }
                else
                {
                    SetPartValue1(p.Value, p.Name, sValue);
                }                
            }
            else
            {
                SetPartValue1(p.Value, p.Name, sValue);
            }
            return sValue;
        }

        /// <summary>
        /// With no target, the value goes to F.Current when that is an Obj, and otherwise nowhere.
        /// An ObjIO is left untouched, Obj and ListDic use their own SetValue, and any other object
        /// goes through SetPropertyValue.
        /// </summary>
        private static void SetPartValue1(Object target, string name, Object value)
        {
            if(target == null)
            {
                if (F.Current is Obj)
                {
                    ((Obj)F.Current).SetValue(name, value);
                }
                return;
            }
            if (target is Obj)
            {
                if (target is ObjIO)
                {
                    // can not set value into objio. that is current io not something else.
                    return;
                }
                ((Obj)target).SetValue(name, value);
                return;
            }
            if (target is ListDic)
            {
                ((ListDic)target).SetValue(name, value);
                return;
            }
            SetPropertyValue(target, name, value);
            target = value;
        }

        /// <summary>
        /// Runs cmd through Cal.CalAllPhase once per element, with F.Current set to that element. A
        /// non-enumerable value runs nothing. The previous context is restored only on normal
        /// completion, since an exception skips the final assignment.
        /// </summary>
        public static void DoIEnumerableList(object value, object[] cmd)
        {
            var ll = new List<string>();
            var fd = F.Current;
            if (value is IEnumerable)
            {
                IEnumerator iter = ((IEnumerable)value).GetEnumerator();
                while (iter.MoveNext())
                {
                    F.Current = iter.Current;
                    Cal.CalAllPhase(cmd);
                }
            }
            F.Current = fd;
        }

        /// <summary>
        /// Counts leading underscores only: '__a_b' gives 2 and an empty string gives 0.
        /// </summary>
        public static int CountDash(string key)
        {
            var i = 0;
            while (i < key.Length && key[i] == '_')
            {
                i++;
            }
            return i;
        }

        /// <summary>
        /// Counts leading '|' characters the same way: '|| x' gives 2, which SetCurrent uses as the
        /// nesting level.
        /// </summary>
        public static int CountDoc(string key)
        {
            var i = 0;
            while (i < key.Length && key[i] == '|')
            {
                i++;
            }
            return i;
        }
    }
}

/*
 * Keeps a list of Obj records together with lookup indexes and helpers to query, aggregate,
 * convert and export them. Key indexes records by ID, but AddObj only appends and sets
 * NeedUpdateKey, so CheckUpdate or UpdateKey has to run before Key reflects new records. FKey
 * caches one ObjDic per field name for ContainValue and GetMatch. When KeyAutoNumber is on,
 * KeyNumber supplies the ID for records added without one. The expression-based members save
 * F.Current before evaluating and put it back afterward. Subsets built by Top, Bottom, Page and
 * similar members get the same Names list instance as their source.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Calnodex.Code;
using System.Data;
using DataTable = System.Data.DataTable;
using Calnodex;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calnodex
{
    public class Objs : List<Obj>
    {
        /// <summary>
        /// 是否需要更新索引
        /// </summary>
        public bool NeedUpdateKey = false;
        /// <summary>
        /// 该集合的属性，可用来描述该集合的字段，和字段的类型（int，double，date，datetime等）
        /// </summary>
        public ObjIO Source;
        /// <summary>
        /// 使ID自动编号
        /// </summary>
        bool _KeyAutoNumber = false;
        /// <summary>
        /// Turning this on scans the existing records to seed KeyNumber; turning it off or setting
        /// it on again leaves KeyNumber as it is.
        /// </summary>
        public bool KeyAutoNumber
        {
            get
            {
                return _KeyAutoNumber;
            }
            set
            {
                // Every digit in an ID is joined into one number, whatever lies between the
                // digits. For example, "A12B3" gives 123 and an ID with no digits gives 0. Each
                // result is stored in the record's _IDNumber, and KeyNumber becomes the largest
                // result plus 1.
                if (value && _KeyAutoNumber == false)
                {
                    long id = 0;
                    foreach (Obj g in this)
                    {
                        string n = "";
                        for (int x = 0; x < g.ID.Length; x++)
                        {
                            if (Char.IsDigit(g.ID[x]))
                            {
                                n = n + g.ID[x];
                            }
                        }
                        long nID = n != "" ? long.Parse(n) : 0;
                        g._IDNumber = (int)nID;

                        id = Math.Max(id, nID);
                    }

                    this.KeyNumber = id + 1;
                }
                _KeyAutoNumber = value;
            }
        }

        /// <summary>
        /// 检查是否需要重建对象键值索引
        /// </summary>
        public void CheckUpdate()
        {
            // A count mismatch also catches records added through the base List methods, which do
            // not set NeedUpdateKey.
            if (Key.Count != Count || NeedUpdateKey)
                UpdateKey();
        }
        /// <summary>
        /// 根据对象ID键值重建索引
        /// </summary>
        public void UpdateKey()
        {
            // Source has to point at this list before UpdateDicKey runs, so that the rebuild reads
            // the current records.
            Key.Source = this;
            Key.UpdateDicKey();
            NeedUpdateKey = false;
        }

        /// <summary>
        /// 是否存在值
        /// </summary>
        /// <param name="name">字段名</param>
        /// <param name="value">字段值</param>
        /// <returns>存在则真</returns>
        public bool ContainValue(string name, object value)
        {
            try
            {
                // A null value is never reported as present.
                if (value == null)
                    return false;

                // The first lookup on a field builds and caches an index for it in FKey. Later
                // lookups rebuild that cached index on every call, so they see current field
                // values. Values are compared through their ToString text.
                if (!FKey.ContainsKey(name))
                {
                    ObjDic d = new ObjDic();
                    d.Source = this;
                    d.UpdateDicKey(name);
                    this.FKey.Add(name, d);
                    return d.ContainsKey(value.ToString());
                }
                else
                {
                    ObjDic d0 = this.FKey[name];
                    d0.UpdateDicKey(name);
                    return d0.ContainsKey(value.ToString());
                }

            }
            catch (Exception ex)
            {
                // Any exception during lookup is printed and the method falls through to return
                // false.
                Console.WriteLine(ex.Message);
            }
            return false;
        }

        public Obj GetMatch(string name, object value)
        {
            if (value == null)
                return null;
            // Shares the FKey cache with ContainValue and also matches on ToString text. It
            // returns the record stored under that text in the field's index, or null when there
            // is none.
            if (!FKey.ContainsKey(name))
            {
                ObjDic d = new ObjDic();
                d.Source = this;
                d.UpdateDicKey(name);
                this.FKey.Add(name, d);
                return d.ContainsKey(value.ToString()) ? d[value.ToString()] : null;
            }
            else
            {
                ObjDic d0 = this.FKey[name];
                // A cached index is rebuilt only when its entry count differs from Count. A field
                // edit that leaves Count unchanged is not picked up until a later rebuild.
                if (d0.Count != this.Count)
                    d0.UpdateDicKey(name);
                if (d0.ContainsKey(value.ToString()))
                    return d0[value.ToString()];
            }
            return null;
        }
        /// <summary>
        /// 找个匹配该值的对象个数
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public int CountMatch(string key, object value)
        {
            // A fresh ObjDic is built on every call and not stored in FKey, so each count scans
            // the whole list again.
            ObjDic dv = new ObjDic() { Source = this };
            return dv.CountValue(key, value);
        }

        /// <summary>
        /// 将对象添加到集合中
        /// </summary>
        /// <param name="o">添加的对象</param>
        public void AddObj(Obj o)
        {
            // When HaveKey is false, records are appended with no ID numbering and no index flag.
            if (HaveKey)
            {
                if (KeyAutoNumber)
                {
                    // A record with no ID takes the current KeyNumber. For example, with KeyNumber
                    // at 5 it gets ID "5" and KeyNumber moves to 6.
                    if (o.ID == null || o.ID.Length == 0)
                    {
                        o.ID = KeyNumber.ToString();
                        KeyNumber++;

                    }
                    else
                    {
                        int nid = 0;
                        // A purely numeric ID pushes KeyNumber past it. For example, ID "20" with
                        // KeyNumber 6 makes KeyNumber 21. An ID such as "A7" fails int.TryParse
                        // and leaves KeyNumber unchanged.
                        if (int.TryParse(o.ID, out nid))
                        {
                            KeyNumber = Math.Max(KeyNumber, (long)nid + 1);
                        }
                    }
                }
                this.Add(o);
                NeedUpdateKey = true;
            }
            else
            {
                this.Add(o);
            }
        }
        /// <summary>
        /// 更新键值字典
        /// </summary>
        /// <param name="o"></param>
        public void UpdateKey(Obj o)
        {
            // A record already indexed under the same ID is removed from both the list and Key.
            // The new record is then appended at the end, so the replaced record's position is not
            // kept.
            if (Key.ContainsKey(o.ID))
            {
                Remove(Key[o.ID]);
                Key.Remove(o.ID);
            }

            Add(o);
            if (!Key.ContainsKey(o.ID))
            {
                Key.Add(o.ID, o);
            }
        }
        /// <summary>
        /// 获取集合的原数据
        /// </summary>
        /// <returns></returns>
        public Meta GetMeta()
        {
            // A new Meta is built and loaded from the current records on every call, so Info and
            // Info(field) recompute from scratch each time.
            Calnodex.Meta m = new Meta();
            m.Source = this;
            m.Load();
            return m;
        }
        /// <summary>
        /// 此集合的原信息，包括字段列表，字段类型，类型的值范围等
        /// </summary>
        /// <returns></returns>
        public string Info()
        {
            Meta m = GetMeta();
            return m.Info();
        }

        /// <summary>
        /// 获取指定字段信息
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public string Info(string field)
        {
            return GetMeta().InfoField(field);
        }


        public Objs Sort(string sortField)
        {
            // Returns this same instance rather than a copy, so calls can be chained.
            F.SortAscending(this, sortField);
            return this;
        }

        public Objs SortD(string sortField)
        {
            F.SortDescending(this, sortField);
            return this;
        }


        public void SortAscending(string sortField){
            F.SortAscending(this, sortField);
        }

        public void SortDescending(string sortField)
        {
            F.SortDescending(this, sortField);
        }

        public void SortKey()
        {
            // z > a
            // 10 > 2
            this.Sort((a, b) =>
            {
                // Records are ordered by _IDName first, then by _IDNumber through subtraction. For
                // example, with equal names, numbers 2 and 10 compare as 2 - 10 = -8, so 2 comes
                // first.
                if (a._IDName != b._IDName)
                {
                    return a._IDName.CompareTo(b._IDName);
                }
                else
                {
                    return a._IDNumber - b._IDNumber;
                }
            });
        }

        /// <summary>
        /// 删除指定对象
        /// </summary>
        /// <param name="obj"></param>
        public void Delete(Obj obj)
        {
            // The record is removed from the list, from Key, and from the backing Source when one
            // is attached, so all three stay consistent after a delete.
            this.Remove(obj);
            Key.Remove(obj.ID);
            if (Source != null)
                Source.RemoveObj(obj.ID);
        }


 
        /// <summary>
        /// 对本集合的结果进行求和，按表达式 从本集合的每个成员中取值求和
        /// </summary>
        /// <param name="expression">求解表达式，如price*num</param>
        /// <returns>和</returns>
        public object SumCu(Code.Block expression)
        {
            object current = F.Current;
            Code.Solve solve = new Code.Solve();
            // Only the first command that BreakCommand returns is evaluated; RunForEach yields one
            // value per record and those values are passed to F1.Sum as an array.
            object sum = F1.Sum(solve.RunForEach(this, solve.BreakCommand(expression)[0]).ToArray());

            F.Current = current;
            return sum;
        }
        /// <summary>
        /// 对指定字段名求和
        /// </summary>
        /// <param name="sum">字符串，包含字段名，如price be</param>
        /// <returns>和</returns>
        public object Sum(object sum)
        {
            // The argument is turned into text with ToString before Fi.Params reads it against
            // this list.
            object result = F1.Sum(Fi.Params(sum.ToString(), this));
            return result;
        }

        /// <summary>
        /// 求平均值
        /// </summary>
        /// <param name="expression">求解表达式，如price be</param>
        /// <returns>平均值</returns>
        public object Avg(string expression)
        {
            object result = F1.Avg(Fi.Params(expression.ToString(), this));
            return result;
        }
        /// <summary>
        /// 求最大值
        /// </summary>
        /// <param name="expression">求解表达式，如price be</param>
        /// <returns>最大值</returns>
        public object Max(string expression)
        {
            object result = F1.Max(Fi.Params(expression.ToString(), this));
            return result;
        }
        /// <summary>
        /// 求最小值
        /// </summary>
        /// <param name="expression">求解表达式，如price be</param>
        /// <returns>最小值</returns>
        public object Min(string expression)
        {
            object result = F1.Min(Fi.Params(expression.ToString(), this));
            return result;
        }
        /// <summary>
        /// 求指定表达式的和
        /// </summary>
        /// <param name="expression">求解表达式，如price*num</param>
        /// <returns>和</returns>
        public object Kind(string expression)
        {
            object current = F.Current;
            // Unlike SumCu, the expression arrives as text and is parsed into a Block with
            // ParserChild before it is evaluated.
            Code.Block block = new Code.Block(expression);
            block.ParserChild();
            Code.Solve solve = new Code.Solve();
            object sum = F1.Kind(solve.RunForEach(this, solve.BreakCommand(block)[0]).ToArray());
            F.Current = current;
            return sum;
        }
        /// <summary>
        /// 获取指定表达式中的所有取值
        /// </summary>
        /// <param name="expression">求解表达式，如price*num</param>
        /// <returns>所有取值</returns>
        public LObj GetKinds(string expression)
        {
            object current = F.Current;
            Code.Block block = new Code.Block(expression);
            block.ParserChild();
            Code.Solve solve = new Code.Solve();
            List<Object> sum = solve.RunForEach(this, solve.BreakCommand(block)[0]);
            Dictionary<object, int> dic = new Dictionary<object, int>();
            LObj d = new LObj();
            foreach (var g in sum)
            {
                // Duplicates are dropped with IndexOf, which compares through Equals and keeps
                // values in the order they were first seen.
                if (d.IndexOf(g) == -1)
                {
                    d.Add(g);
                }
            }
            try
            {
                // List.Sort throws when two values cannot be compared, for example with mixed
                // types. That failure is ignored, and the values keep their first-seen order.
                d.Sort();
            }
            catch
            {

            }
            F.Current = current;
            return d;
        }

        /// <summary>
        /// 返回前count个对象的集合
        /// </summary>
        /// <param name="count"></param>
        public Objs Top(int count)
        {
            Objs p = new Objs();
            // The requested count is clamped to the list size, so Top(5) on three records returns
            // all three, and a negative count returns none.
            count = Math.Min(count, Count);
            p.Names = this.Names;
            for (int i = 0; i < count; i++)
            {
                p.Add(this[i]);
            }
            return p;
        }

        public Objs Bottom(int count)
        {
            Objs p = new Objs();
            count = Math.Min(count, Count);
            p.Names = this.Names;
            // Takes the last count records in their existing order. For example, with 10 records
            // and count 3, the indexes are 7, 8 and 9.
            int start = Count - count;
            for (int i = start; i < start + count; i++)
            {
                p.Add(this[i]);
            }
            return p;
        }

        public Objs Page(int page, int pagesize)
        {
            Objs p = new Objs();
            p.Names = this.Names;
            if (page <= 0)
                return p;
            // Pages are numbered from 1. For example, page 3 with pagesize 10 starts at index 20
            // and takes up to index 29, stopping early at Count. A page past the end gives an
            // empty result.
            int start = (page - 1) * pagesize;

            if (start < Count)
            {
                for (int i = start; i < Math.Min(Count, (start + pagesize)); i++)
                {
                    p.Add(this[i]);
                }
                return p;
            }
            else
            {
                return p;
            }
        }
        public Objs PageReverse(int page, int pagesize)
        {
            Objs p = new Objs();
            p.Names = this.Names;
            if (page <= 0)
                return p;

            int start = (page - 1) * pagesize;
            if (start < Count)
            {
                for (int i = start; i < Math.Min(Count, (start + pagesize)); i++)
                {
                    // The same window as Page, counted from the end. For example, with 25 records,
                    // page 1 of size 10 returns the records at indexes 24 down to 15.
                    p.Add(this[Count - i - 1]);
                }
                return p;
            }
            else
            {
                return p;
            }
        }

        public Objs TopList(string field, int count)
        {
            // SortDescending is called on this collection itself before the first count records
            // are copied out.
            SortDescending(field);
            Objs p = new Objs();
            p.Names = this.Names;
            count = Math.Min(count, Count);
            for (int i = 0; i < count; i++)
                p.Add(this[i]);

            return p;
        }
        public Objs BottomList(string field, int count)
        {
            // SortAscending is called on this collection itself, so the receiver is left in that
            // order after the call.
            SortAscending(field);
            Objs p = new Objs();
            p.Names = this.Names;
            count = Math.Min(count, Count);
            for (int i = 0; i < count; i++)
                p.Add(this[i]);

            return p;
        }

        bool FilterCheck(object[] pp)
        {
            for (int i = 0; i < pp.Length; i++)
            {
                if (pp[i] is Runment)
                {
                    Runment run = (Runment)pp[i];
                    bool ck = FilterCheck(run.Cmd);
                    if (ck)
                        return ck;
                }
                else if (pp[i] is F0.MathSymbol)
                {
                    string sym = pp[i].ToString();
                    if (sym == "=" || sym == ":=")
                        return true;
                }
            }
            return false;
        }

        public bool Exists(string condition)
        {
            // Only the top-level items of the parsed tree are checked for "=" and ":=". Such a
            // symbol throws before any record is evaluated.
            object[] tree = Cal.ToPhase(condition);
            for (int j = 0; j < tree.Length; j++)
            {

                if (tree[j] is F0.MathSymbol)
                {
                    string sign = tree[j].ToString();
                    if (sign == "=" || sign == ":=")
                    {
                        throw new Exception("Not allow " + sign + " in filter");
                    }
                }
            }
            object _Current = F.Current;
            foreach (Obj o in this)
            {
                // Each record becomes F.Current before the tree is evaluated. A record matches
                // only when the result equals boolean true. On the first match the previous
                // F.Current is restored and true is returned.
                F.Current = o;
                object r = Cal.CalPhase(tree);
                if (r != null && r.Equals(true))
                {
                    F.Current = _Current;
                    return true;
                }
            }
            F.Current = _Current;
            return false;
        }

        /// <summary>
        /// 根据条件过滤此集合
        /// </summary>
        /// <param name="filter">可以是lambda表达式，返回此集合的某子集合；也可以是表达式，返回此集合的某子集合</param>
        /// <returns>子集合</returns>
        public Objs Filter(object filter)
        {
            if (filter is Calnodex.Code.Tiken)
            {
                Code.Tiken tw = (Code.Tiken)filter;
                // Function arguments depend on the declared parameter count: one parameter gets
                // the record, two get the record and its index, and three also get this list. A
                // record is kept only when the result equals true.
                if (tw.Type == TikenType.Function)
                {
                    Objs pp = new Objs();
                    object r = null;

                    if (tw.ParamC.Count == 1)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {

                            Calnodex.Obj o = this[i];

                            r = Fi.RunFunction3(tw, new object[] { o });
                            if (r != null && r.Equals(true))
                            {
                                pp.Add(o);
                            }
                        }
                        return pp;
                    }
                    else if (tw.ParamC.Count == 2)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {

                            Calnodex.Obj o = this[i];

                            r = Fi.RunFunction3(tw, new object[] { o, i });
                            if (r != null && r.Equals(true))
                            {
                                pp.Add(o);
                            }
                        }
                        return pp;
                    }
                    else if (tw.ParamC.Count == 3)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {

                            Calnodex.Obj o = this[i];

                            r = Fi.RunFunction3(tw, new object[] { o, i, this });
                            if (r != null && r.Equals(true))
                            {
                                pp.Add(o);
                            }
                        }
                        return pp;
                    }

                }
            }
            // Non-function input and functions with any other parameter count fall through to this
            // path, which reads the input as trimmed text.
            return Fi.FilterTree(filter.ToString().Trim(), this);
        }

        /// <summary>
        /// 筛选此集合，仅保留指定列
        /// </summary>
        /// <param name="select">列选择，如a,b,c</param>
        /// <returns></returns>
        public Objs Select(object select)
        {
            if (select is string)
            {
                // Only string selections are handled; any other argument type returns null.
                return Fi.ParamForObjs(select.ToString(), this);
            }
            return null;
        }

        /// <summary>
        /// 对此集合的每行进行映射，返回处理后的结果
        /// </summary>
        /// <param name="map">ax*2等表达式</param>
        /// <returns>映射后的结果</returns>
        public Objs Map(object map)
        {
            // Each output record is a new Obj that keeps the source record's ID and is passed to
            // Fi.RunFunction2 alongside the arguments. The arguments follow the same 1, 2 or 3
            // parameter scheme as Filter.
            if (map is Code.Tiken)
            {
                Code.Tiken tw = (Code.Tiken)map;
                if (tw.Type == TikenType.Function)
                {
                    Objs pp = new Objs();
                    if (tw.ParamC.Count == 1)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {
                            Calnodex.Obj o = this[i];

                            Calnodex.Obj t = new Obj(o.ID);
                            Fi.RunFunction2(tw, new object[] { o }, t);
                            pp.Add(t);
                        }
                        return pp;

                    }
                    else if (tw.ParamC.Count == 2)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {
                            Calnodex.Obj o = this[i];
                            Calnodex.Obj t = new Obj(o.ID);
                            Fi.RunFunction2(tw, new object[] { o, i }, t);
                            pp.Add(t);
                        }
                        return pp;
                    }
                    else if (tw.ParamC.Count == 3)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {
                            Calnodex.Obj o = this[i];

                            Calnodex.Obj t = new Obj(o.ID);
                            Fi.RunFunction2(tw, new object[] { o, i, this }, t);

                            pp.Add(t);
                        }
                        return pp;
                    }
                    // A function with any other parameter count returns an empty list, while a
                    // non-function argument returns null.
                    return pp;
                }
            }

            return null;
        }

        /// <summary>
        /// 按指定函数进行聚集运算
        /// </summary>
        /// <param name="reducer">自定义函数</param>
        /// <returns></returns>
        public object Reduce(object reducer)
        {
            // The default starting value is the integer 0.
            return Reduce(reducer, 0);
        }

        /// <summary>
        /// 按指定函数进行迭代，每次迭代运算中带入上次迭代的累积值，第一次带入initialValue的值
        /// </summary>
        /// <param name="reducer">自定义函数</param>
        /// <param name="inialValue">初始值</param>
        /// <returns></returns>
        public object Reduce(object reducer, object inialValue)
        {
            if (reducer is Code.Tiken)
            {
                Code.Tiken tw = (Code.Tiken)reducer;
                if (tw.Type == TikenType.Function)
                {
                    // The accumulator comes first: two parameters get (accumulator, record) and
                    // three get (accumulator, record, index). Each call's result becomes the next
                    // accumulator. On an empty list the initial value is returned unchanged.
                    if (tw.ParamC.Count == 2)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {

                            Calnodex.Obj o = this[i];

                            inialValue = Fi.RunFunction3(tw, new object[] { inialValue, o });
                        }
                        return inialValue;
                    }
                    else if (tw.ParamC.Count == 3)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {
                            Calnodex.Obj o = this[i];
                            inialValue = Fi.RunFunction3(tw, new object[] { inialValue, o, i });
                        }
                        return inialValue;
                    }

                }
            }

            // Non-function reducers, and functions taking a number of parameters other than 2 or
            // 3, give null.
            return null;
        }

        public Objs Find(object condition)
        {
            // Same per-record test as the function branch of Filter. There is no fallback to text
            // conditions: unsupported parameter counts give an empty list and non-function
            // conditions give null.
            if (condition is Code.Tiken)
            {
                Code.Tiken tw = (Code.Tiken)condition;
                if (tw.Type == TikenType.Function)
                {
                    Objs pp = new Objs();
                    if (tw.ParamC.Count == 1)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {
                            Calnodex.Obj o = this[i];

                            object r = Fi.RunFunction3(tw, new object[] { o });
                            if (r != null && r.Equals(true))
                            {
                                pp.Add(o);
                            }
                        }
                        return pp;

                    }
                    else if (tw.ParamC.Count == 2)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {

                            Calnodex.Obj o = this[i];
                            object r = Fi.RunFunction3(tw, new object[] { o, i });
                            if (r != null && r.Equals(true))
                            {
                                pp.Add(o);
                            }
                        }
                        return pp;
                    }
                    else if (tw.ParamC.Count == 3)
                    {
                        for (int i = 0; i < this.Count; i++)
                        {
                            Calnodex.Obj o = this[i];

                            object r = Fi.RunFunction3(tw, new object[] { o, i, this });
                            if (r != null && r.Equals(true))
                            {
                                pp.Add(o);
                            }
                        }
                        return pp;
                    }
                    return pp;
                }
            }

            return null;
        }

        Objs ContrainText1(string filter)
        {
            if (Cal.IsReflection)
            {
                return new Objs();
            }
            Objs pp = new Objs();
            // Terms are separated by '&' and must all match. A term that contains '|' is kept as a
            // set of alternatives in strsOr; other terms get a null placeholder, so both lists
            // share the same index.
            string[] strs = filter.Split('&');
            int k = 0;
            List<string[]> strsOr = new List<string[]>();
            for (k = 0; k < strs.Length; k++)
            {
                string[] ss = strs[k].Split('|');
                //or
                if (ss.Length > 1)
                {
                    strsOr.Add(ss);
                }
                else
                {
                    strsOr.Add(null);
                }
            }
            int m = 0;
            foreach (Obj obj in this)
            {
                string cs = obj.ToString();
                m = 0;
                for (k = 0; k < strs.Length; k++)
                {

                    if (strsOr[k] == null)
                    {
                        // Plain terms are matched as case-insensitive substrings of the record's
                        // ToString text, using current-culture comparison. ContrainText itself
                        // uses ordinal comparison.
                        if (cs.IndexOf(strs[k], System.StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            m++;
                        }
                    }
                    else
                    {
                        if (FS.ContainsOneWord(cs, strsOr[k]))
                        {
                            m++;
                        }
                    }
                }

                // A record is kept only when every '&' term scored a hit. For example,
                // "red|blue&large" has two terms and needs m == 2.
                if (m == strs.Length)
                {
                    pp.Add(obj);
                }
            }
            return pp;
        }

        /// <summary>
        /// 简单语法，用于满足IN条件的子集合
        /// </summary>
        /// <param name="filter">语法表达式</param>
        /// <returns></returns>
        public Objs ContrainText(string filter)
        {
            if (Cal.IsReflection)
            {
                return new Objs();
            }
            Objs pp = new Objs();
            // Splitting on both separators at once is correct only for the pure forms below; a
            // filter that mixes them is handed to ContrainText1.
            string[] strs = filter.Split('|', '&');
            int m = 0;

            if (filter.IndexOf('&') >= 0)
            {
                if (filter.IndexOf('|') >= 0)
                {
                    return ContrainText1(filter);
                }
                foreach (Obj v in this)
                {
                    m = 0;
                    string cs = v.ToString();
                    for (int k = 0; k < strs.Length; k++)
                    {
                        // In the pure '&' form, every term must occur in the record's text,
                        // compared ordinally and ignoring case.
                        if (cs.IndexOf(strs[k], System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            m++;
                        }
                    }
                    if (m == strs.Length)
                    {
                        pp.Add(v);
                    }
                }
            }
            else
            {
                foreach (Obj v in this)
                {
                    string cs = v.ToString();
                    for (int k = 0; k < strs.Length; k++)
                    {
                        // With no '&', any single matching term is enough. The break keeps a
                        // record from being added once per matching term.
                        if (cs.IndexOf(strs[k], System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            pp.Add(v);
                            break;
                        }
                    }
                }
            }
            return pp;
        }

        public Objs Columns(string cols)
        {
            // An empty column list returns this same instance, not a copy.
            if (cols.Length == 0)
                return this;
            return F.ToColumns(this, cols);
        }
        Objs C(Calnodex.Code.Block columnExpression)
        {
            if (columnExpression == null || columnExpression.Childs == null || columnExpression.Childs.Count == 0)
            {
                return this;
            }
            return F1.ToColumns1(this, columnExpression);
        }
        Objs Fil(Calnodex.Code.Block filternExpression)
        {
            if (filternExpression == null || filternExpression.Childs == null || filternExpression.Childs.Count == 0)
            {
                return this;
            }
            return F1.Filter(this, filternExpression);
        }



        /// <summary>
        /// 获取此集合的所有列名
        /// </summary>
        /// <returns>列名列表</returns>
        public List<string> GetNames()
        {
            return GetNames(Count);
        }
        /// <summary>
        /// 获取此集合前端部分的所有列名
        /// </summary>
        /// <param name="deep"></param>
        /// <returns></returns>
        public List<string> GetNames(int deep)
        {
            // A non-empty Names is returned as the same list instance, so changes the caller makes
            // to it alter Names. Otherwise field keys of the first deep records are merged in
            // first-seen order.
            if (Names.Count > 0)
            {
                return Names;
            }
            int n = Math.Min(deep, Count);
            List<string> names = new List<string>();
            for (int i = 0; i < n; i++)
            {
                var o = this[i];
                foreach (var key in o.Field.Keys)
                {
                    if (!names.Contains(key))
                    {
                        names.Add(key);
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// 获取此集合的指定列的所有值列
        /// </summary>
        /// <param name="name">列名</param>
        /// <returns>值列表</returns>
        public List<object> GetValues(string name)
        {
            return GetValues(-1, name);
        }

        public List<object> GetValues(int deep, string name)
        {
            // deep of -1 means all records, a larger deep is clamped to Count, and any other
            // negative value yields no records. Null values are included.
            int n = Math.Min(deep, Count);

            if (deep == -1)
            {
                n = Count;
            }

            List<object> values = new List<object>();
            for (int i = 0; i < n; i++)
            {
                var o = this[i];


                values.Add(o.GetValue(name));

            }

            return values;
        }



        public List<object> GetDistinctValues(int deep, string name)
        {
            int n = Math.Min(deep, Count);

            if (deep == -1)
            {
                n = Count;
            }

            List<object> values = new List<object>();
            for (int i = 0; i < n; i++)
            {
                var o = this[i];

                object v = o.GetValue(name);


                // Distinctness uses Equals on the boxed values, so an int 1 and a decimal 1 count
                // as two different values.
                if (!values.Contains(v))
                {
                    values.Add(v);
                }
            }

            return values;
        }

        /// <summary>
        /// 获取此集合的指定列的所有值列
        /// </summary>
        /// <param name="deep">前多少个对象，-1为全部</param>
        /// <param name="name">列名</param>
        /// <returns>值列表</returns>
        public List<object> GetDistinctNotNullValues(int deep, string name)
        {
            int n = Math.Min(deep, Count);

            if (deep == -1)
            {
                n = Count;
            }

            List<object> values = new List<object>();
            for (int i = 0; i < n; i++)
            {
                var o = this[i];

                object v = o.GetValue(name);

                // Null values and empty strings are skipped; strings made only of whitespace are
                // kept.
                if (v != null && !v.Equals(""))
                {
                    if (!values.Contains(v))
                    {
                        values.Add(v);
                    }
                }
            }

            return values;
        }
        /// <summary>
        /// 清变更状态
        /// </summary>
        public void ClearMode()
        {
            foreach (Obj o in this)
            {
                o.ChangeMode = 0;
                o.ChangeLog = "";
                // Child collections are cleared recursively, so a whole tree of records is reset
                // in one call.
                if (o.Childs != null)
                {
                    o.Childs.ClearMode();
                }
            }
        }

        public Objs GroupBy(string group)
        {
            Objs result = Calnodex.Fi.Group(group, this);
            return result;
        }
        public Objs GroupBy(string group, string groupExpression)
        {
            Objs result = Calnodex.Fi.Group(group, this, groupExpression);
            return result;
        }
        Objs G(Calnodex.Code.Block groupExpression)
        {
            return F1.Group2(this, groupExpression);
        }

        /// <summary>
        /// 向最后添加求和行
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sums"></param>
        public static void AddSumRowToList(Objs list, List<string> sums)
        {
            Obj sumObj = new Obj("SUM");

            for (int i = 0; i < sums.Count; i++)
            {
                // Each column total starts from decimal 0 and adds only non-null values through
                // FS.Add.
                object sum = (decimal)0;

                string sumC = sums[i];
                for (int n = 0; n < list.Count; n++)
                {
                    var g = list[n];
                    object v1 = g.GetValue(sumC);
                    if (v1 != null)
                    {
                        sum = Calnodex.FS.Add(sum, v1);
                    }
                }
                sumObj.SetValue(sumC, sum);
            }
            // The totals are computed before the row is added, so the SUM row is not counted in
            // its own totals. The row goes through AddObj, so it sets NeedUpdateKey. Its
            // non-numeric ID "SUM" leaves KeyNumber unchanged.
            list.AddObj(sumObj);

        }
        /// <summary>
        /// 添加求和列
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sums"></param>
        public static void AddSumColumnToList(Objs list, List<string> sums)
        {

            for (int n = 0; n < list.Count; n++)
            {
                var g = list[n];
                // Per record, the listed fields are added from decimal 0, skipping nulls, and the
                // total is written to that record's "SUM" field.
                object sum = (decimal)0;
                for (int i = 0; i < sums.Count; i++)
                {
                    string field = sums[i];

                    object v1 = g.GetValue(field);
                    if (v1 != null)
                    {
                        sum = Calnodex.FS.Add(sum, v1);
                    }
                }

                g.SetValue("SUM", sum);
            }

        }

        public Objs Auto()
        {
            return AutoDataTypeCast(this);
        }

        public static Objs AutoDataTypeCast(Objs list)
        {
            if (list.Count == 0)
                return list;
            // Type detection samples at most the first 100 records, but once a type is chosen, the
            // conversions below rewrite every record.
            int count = Math.Min(list.Count, 100);
            //对自动的字段值类型转换
            Obj obj = list[0];
            bool changeDecimalVn = false;
            string v = "";
            List<string> decimals = new List<string>();
            // names is the same list instance as list.Names, so filling it from the first record's
            // keys also fills the collection's Names.
            List<string> names = list.Names;
            if (names.Count == 0)
            {
                for (int j = 0; j < obj.Field.Keys.Count; j++)
                {
                    string n = obj.Field.Keys[j];
                    names.Add(n);
                }
            }
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];

                object cv = obj.GetValue(name);
                Console.WriteLine("name:" + name);
                if (cv == null || (cv is string && cv.ToString().Trim().Equals("")))
                {
                    // When the sampled value is null or blank, later records up to the sample
                    // limit are tried in turn. obj is not reset to the first record between
                    // fields, so the next field begins from whichever record obj last pointed to.
                    for (int k = 1; k < count && (cv == null || (cv is string && cv.ToString().Trim().Equals(""))); k++)
                    {
                        obj = list[k];
                        cv = obj.GetValue(name);
                    }
                }
                if (cv != null && cv is string)
                {
                    v = cv.ToString().Trim();
                    //year/month/day
                    if (F.IsDateString(v) && v.IndexOf(':') == -1)
                    {

                        string[] items = v.Split(new char[] { '/', '\\', '-' });
                        //默认为m/d/y
                        int type = 0; //1 y/m/d   2 m/d/y    3 d/m/y
                        // A four-digit first part marks year/month/day. Otherwise every date
                        // string in the field is examined: a first part above 12 gives
                        // day/month/year (type 3), and a second part above 12 gives month/day/year
                        // (type 2). If neither appears, month/day/year is assumed.
                        if (items[0].Length == 4)
                        {
                            type = 1;
                        }
                        else
                        {
                            //再用别的验证
                            for (int k = 0; k < list.Count; k++)
                            {
                                obj = list[k];
                                cv = obj.GetValue(name);
                                if (cv != null && cv is string && F.IsDateString(cv.ToString()))
                                {
                                    v = cv.ToString().Trim();
                                    items = v.Split(new char[] { '/', '\\', '-' });
                                    if (int.Parse(items[0]) > 12)
                                    {
                                        type = 3;
                                        break;

                                    }
                                    if (int.Parse(items[1]) > 12)
                                    {
                                        type = 2;
                                        break;
                                    }
                                }
                            }
                            if (type == 0)
                            {
                                type = 2;
                            }
                        }


                        switch (type)
                        {
                            // Each case rewrites every string value in the field with the parser
                            // for the chosen order; values that are not strings are left as they
                            // are.
                            case 1:
                                for (int k = 0; k < list.Count; k++)
                                {
                                    obj = list[k];
                                    cv = obj.GetValue(name);
                                    if (cv != null && cv is string)
                                    {
                                        v = cv.ToString().Trim();
                                        obj.SetValue(name, F.YMDPasrser(v));
                                    }
                                }
                                //日期，转换
                                break;
                            case 2:
                                for (int k = 0; k < list.Count; k++)
                                {
                                    obj = list[k];
                                    cv = obj.GetValue(name);
                                    if (cv != null && cv is string)
                                    {
                                        v = cv.ToString().Trim();
                                        obj.SetValue(name, F.MDYPasrser(v));
                                    }
                                }
                                //日期，转换
                                break;
                            case 3:
                                for (int k = 0; k < list.Count; k++)
                                {
                                    obj = list[k];
                                    cv = obj.GetValue(name);
                                    if (cv != null && cv is string)
                                    {
                                        v = cv.ToString().Trim();
                                        obj.SetValue(name, F.DMYPasrser(v));
                                    }
                                }
                                //日期，转换
                                break;
                        }
                    }
                    else if (F.IsDateTimeString(v))
                    {
                        // Reached for values that are not plain dates, including date strings with
                        // a ':'. Every string value in the field goes through F.YMDHMSPasrser.
                        for (int k = 0; k < list.Count; k++)
                        {
                            obj = list[k];
                            cv = obj.GetValue(name);
                            if (cv != null && cv is string)
                            {
                                v = cv.ToString().Trim();
                                obj.SetValue(name, F.YMDHMSPasrser(v));
                            }
                        }
                    }



                    else if (F.IsNumberStringVn(v))
                    {

                        int statusLabel = 0;
                        for (int n = 0; n < count; n++)
                        {
                            obj = list[n];
                            cv = obj.GetValue(name);
                            if (cv != null && cv is string)
                            {
                                v = cv.ToString().Trim();
                                int kj = v.IndexOf('.');
                                int dh = v.IndexOf(',');
                                // A comma that comes after a dot marks the dot as a thousands
                                // separator. For example, "1.234,5" has the dot at index 1 and the
                                // comma at index 5, so statusLabel becomes 2 and the scan stops.
                                if (dh >= 0 && !(kj > 0 && dh > kj))
                                {
                                    if (statusLabel == 0)
                                        statusLabel = 1;
                                    //第一个找到，那就先假设是。作为分割符，但如果后面有一个是不是，需要为false.
                                }
                                else if (kj > 0 && dh > kj)
                                {
                                    statusLabel = 2;
                                    break;
                                }

                            }
                        }
                        if (statusLabel == 2)
                        {
                            // changeDecimalVn is one flag for the whole list, so a single field
                            // with that pattern sends every field in decimals through
                            // F.ToDecimalVn.
                            changeDecimalVn = true;
                        }
                        decimals.Add(name);
                    }
                }
                else if (F.IsNumberType(cv))
                {
                    // Fields that already hold number types are listed too, but the conversion
                    // loops touch only string values, so their values stay as they are.
                    decimals.Add(name);
                }


            }
            if (changeDecimalVn)
            {
                foreach (string name in decimals)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        obj = list[i];
                        object cv = obj.GetValue(name);
                        if (cv != null && cv is string)
                        {
                            v = cv.ToString().Trim();
                            obj.SetValue(name, F.ToDecimalVn(v));

                        }
                    }
                }

            }
            else
            {
                foreach (string name in decimals)
                {
                    bool allow = true;
                    for (int i = 0; i < F.AvoidNumber.Length; i++)
                    {
                        // The field name is lowercased and checked against every entry of
                        // F.AvoidNumber; any hit leaves the field's strings unconverted.
                        if (name.ToLower().IndexOf(F.AvoidNumber[i]) >= 0)
                        {
                            allow = false;
                        }
                    }
                    if (allow)
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            obj = list[i];
                            object cv = obj.GetValue(name);
                            if (cv != null && cv is string)
                            {
                                v = cv.ToString().Trim();
                                // A string with a '.' goes through F.StringToDecimal, for example
                                // "12.50", and any other string goes through F.ToInt, for example
                                // "12".
                                if (v.IndexOf('.') >= 0)
                                {
                                    obj.SetValue(name, F.StringToDecimal(v));
                                }
                                else
                                {
                                    obj.SetValue(name, F.ToInt(v));
                                }

                            }
                        }
                    }
                }
            }
            return list;
        }

        public Objs Pivot(string row, string col, string sum)
        {
            // A comma in row, meaning more than one row field, selects F.PivotB; a single row
            // field selects F.PivotA.
            if (row.IndexOf(',') >= 0)
            {
                return F.PivotB(this, row, col, sum);
            }
            else
            {
                return F.PivotA(this, row, col, sum);
            }
        }
        /// <summary>
        /// 集合转模型
        /// </summary>
        /// <param name="pattern">模型</param>
        /// <returns>转换后的内容</returns>
        public string Merger(object pattern)
        {
            return F.Merger(this, pattern);
        }

        /// <summary>
        /// 将某集合以某键名称进行注册
        /// </summary>
        /// <param name="key"></param>
        public void Reg(string key)
        {
            // Any existing entry under the key is removed before this collection is stored in
            // F.Local under that key.
            if (Calnodex.F.Local.ContainsKey(key))
            {
                Calnodex.F.Local.Remove(key);
            }
            F.Local.SetValue(key, this);
        }

        /// <summary>
        /// 左链接（根据指定属性连接另外某集合）
        /// </summary>
        /// <param name="list"></param>
        /// <param name="bAlias"></param>
        /// <param name="akey"></param>
        /// <param name="bkey"></param>
        /// <returns></returns>
        public ObjJoin Join(Objs list, string bAlias, string akey, string bkey)
        {
            ObjJoin js = new ObjJoin();
            js.AKey = akey;
            js.BList = list;
            js.BKey = bkey;
            // Dictionary.Remove does not throw on a missing key, so this clears any previous join
            // under the alias and Add cannot hit a duplicate.
            Joins.Remove(bAlias);
            Joins.Add(bAlias, js);
            return js;
        }



        public void Export(string filename)
        {
            string type = "";
            // The extension is the text after the last dot. p > 0 means a name that starts with
            // its only dot, such as ".csv", has no extension.
            int p = filename.LastIndexOf('.');
            if (p > 0)
            {
                type = filename.Substring(p + 1);
            }
            string data = "";
            switch (type.ToLower())
            {
                case "csv":
                    data = F.ToCSV(this, ",");
                    break;
                case "json":
                    data = F.ToJSONList(this);
                    break;
                case "xls":
                    data = F.ToExcel(this);
                    break;
                default:
                    // csv, json and xls are matched case-insensitively, but this check is
                    // case-sensitive. So "out.txt" and "out.SELLANEX" are both renamed with
                    // ".sellanex", and "out" becomes "out.sellanex".
                    if (type != "sellanex")
                    {
                        if (type == "")
                        {
                            filename = filename + ".sellanex";
                        }
                        else
                        {
                            filename = filename.Substring(0, p) + ".sellanex";
                        }
                    }
                    data = F.ToSellanex(this);
                    break;
            }
            // The chosen text is written out as UTF-8 bytes.
            F.DumpFileSilent(Encoding.UTF8.GetBytes(data), filename);
        }
        public override string ToString()
        {
            StringBuilder data = new StringBuilder();
            data.Append("[\r\n");
            foreach(Obj obj in this)
            {
                data.Append(obj.ToString() +",\r\n");
            }
            // TrimEnd strips the trailing comma and line breaks after the last record. An empty
            // list gives "[\r\n]".
            return data.ToString().TrimEnd(',','\r','\n')+"\r\n]";
        }

        /// <summary>
        /// ID index rebuilt by UpdateKey; AddObj does not keep it in step, so it can lag behind the
        /// list until CheckUpdate runs.
        /// </summary>
        public ObjDic Key = new ObjDic();
        /// <summary>
        /// When false, AddObj neither numbers IDs nor sets NeedUpdateKey.
        /// </summary>
        public bool HaveKey = true;
        /// <summary>
        /// Per-field indexes keyed by field name, created on the first ContainValue or GetMatch
        /// lookup for that field and reused afterwards.
        /// </summary>
        public Dictionary<string, ObjDic> FKey = new Dictionary<string, ObjDic>();
        /// <summary>
        /// Joins keyed by alias; Join replaces any existing entry with the same alias.
        /// </summary>
        public Dictionary<string, ObjJoin> Joins = new Dictionary<string, ObjJoin>();
        /// <summary>
        /// Next automatic ID. It starts at 1, is seeded by the KeyAutoNumber setter and is advanced
        /// by AddObj.
        /// </summary>
        long KeyNumber = 1;
        /// <summary>
        /// Column names for the collection. When non-empty, GetNames returns this list instead of
        /// scanning records, and subsets share this same instance.
        /// </summary>
        public List<string> Names = new List<string>();
    }
}

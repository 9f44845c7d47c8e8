/*
 * Holds a name path split into parts and reads, assigns or suggests completions along it. GetValue
 * reads the path's value through Cal. SetValue resolves the parent from every part but the last
 * and stores the value on it through the private Set. SuggestFilter lists member names, dictionary
 * keys or file and folder names for the part being typed. Set chooses its route by the parent's
 * runtime type, so Objs, Obj, ListDic, LObj and other objects are each handled differently.
 */
using System.Collections.Generic;
using Calnodex.Code;
namespace Calnodex
{
    /// <summary>
    /// ข้อมูลชุดแรกของ Name Parts ของ Name Separators ใน Syntax Structure
    /// </summary>
    public class PartA
    {
        public List<string> P=new List<string>();
        /// <summary>
        /// คำนวณค่าทางขวาหรือ Right
        /// </summary>
        public object Value;

        /// <summary>
        /// Joins the parts with no separator, so ["a", ".b"] gives "a.b".
        /// </summary>
        public override string ToString()
        {
            string T = "";
            for (int i = 0; i < P.Count; i++)
                T += P[i];
            return T;
        }
        /// <summary>
        /// คำนวณค่า A ของส่วนแรกของ Name Set Part
        /// </summary>
        /// <returns></returns>
        public object GetValue()
        {
            // A lone part in parentheses is run as an expression against F.Current: "(1+2)" runs
            // "1+2", while "()" has nothing inside and returns null.
            if (P.Count == 1 && P[0][0] == '(')
            {
                string t = P[0];
                if (t.Length > 2)
                {
                    return Cal.RunDemo(t.Substring(1, t.Length - 2), F.Current);
                }
                return null;
            }
            return Cal.GetValuePartA(P);
        }

        public void SetValue(object value)
        {
            if (P.Count == 0) return;
             
            if (P.Count == 1)
            {

                string s = P[0];

                // A leading dot is dropped, then the first character picks the target: '$' sets on
                // F.Local, '@' sets on F.UserIO, '#' on F._Var, and anything else sets on F.Current, each without
                // its prefix.
                if (s.StartsWith("."))
                    s = s.Substring(1);

                if (s[0] == '$')
                    Set(F.Local, s.Substring(1), value);
                else if (s[0] == '@')
                    Set(F.UserIO, s.Substring(1), value);
                else if (s[0] == '#')
                    Set(F._Var, s.Substring(1), value);
                else
                    Set(F.Current, s, value);
            }
            else
            {
                // With "_" as the first part, the second part loses its first and last characters
                // and is passed through F.Decode. Spaces then become underscores before the name
                // is set on F.Current. Math.Max keeps a one-character part from giving a negative
                // length.
                if (P[0] == "_")
                {//convert a special variable indicated with _ คือตัวแปรชั่วคราวที่เก็บไว้ใน F.Current
                    string vv = P[1];
                    vv = vv.Substring(1, System.Math.Max(0, vv.Length - 2));
                    vv = F.Decode(vv).Replace(' ', '_');
                    Set(F.Current, vv, value);
                    return;
                }

                // Otherwise the parent is evaluated from every part but the last, so ["a", ".b",
                // ".c"] reads the value of ["a", ".b"] and sets member "c" on it.
                List<string> name = new List<string>();
                for (int i = 0; i < P.Count - 1; i++)
                {
                    name.Add(P[i]);
                }
                object obj = Cal.GetValuePartA(name);//หาค่าของพาเรน้ท

                string my = P[P.Count - 1];
                if (my.StartsWith("."))
                    my = my.Substring(1);
                Set(obj, my, value);
            }
        }


        /// <summary>
        /// เตรียมที่จะให้ User เลือกใน Suggest
        /// </summary>
        /// <returns></returns>
        public string[] SuggestFilter()
        {
            if (P.Count == 0)
                return null;
            // Cal.IsReflection is raised while the path is evaluated and set back to false before
            // most of the returns below.
            Cal.IsReflection = true;
            if (P.Count == 1)
            {
                #region
                string s = P[0];

                if (s.StartsWith("."))
                    s = s.Substring(1);
                // A part starting with a backslash is a folder path. A quoted last segment is
                // unwrapped first: it is decoded when bare or prefixed with '_', and taken as
                // written when prefixed with '@'.
                if (s.StartsWith("\\"))
                {
                    string s2 = s.Substring(1);

                    if (s2.Length > 1 && s2.EndsWith("\""))
                    {//Fixหา/พิม เวลาที่มีการ filter จะพิมพ์ \"แฟ้มย่อย"\ แต่การคำนวนต้องการ Decode แบบ\"แฟ้มย่อย"
                        if (s2.StartsWith("\""))
                        {
                            s2 = F.Decode(s2.Substring(1, s2.Length - 2));//_\"PathX"
                        }
                        else if (s2.Length > 2 && s2[1] == '"')
                        {
                            if (s2[0] == '_')
                            {
                                s2 = F.Decode(s2.Substring(2, s2.Length - 3));
                            }
                            else if (s2[0] == '@')
                            {
                                s2 = s2.Substring(2, s2.Length - 3);
                            }
                        }

                        s = "\\" + s2;
                    }

                    // The path splits at its last backslash only when that backslash is beyond
                    // index 1: "\docs\re" gives folder "\docs" and filter "re". A trailing
                    // backslash leaves the filter empty, so the whole folder is listed.
                    int n = s.LastIndexOf('\\');
                    string p = s, f = "";
                    if (n > 1)
                    {
                        p = s.Substring(0, n);
                        f = s.Substring(n + 1);
                    }
                    if (f.Length > 0)
                    {
                        Cal.IsReflection = false;
                        return Cal.FilterAB(F.GetFileNameAndFolders(p), f);
                    }
                    else
                    {
                        Cal.IsReflection = false;
                        return F.GetFileNameAndFolders(p);
                    }
                }

                object obj = Cal.GetValuePartA(P);
                if (s.StartsWith("."))
                    s = s.Substring(1);


                List<string> rList = new List<string>();
                // Only Obj results are filtered by the typed text; Objs, ListDic and dictionary
                // results return all their keys. An Objs that has no keys yet calls UpdateKey
                // first.
                if (obj is Obj)
                {
                    Cal.IsReflection = false;
                    return Cal.FilterAB(Fef.ReflectAllObjFull(obj), s);
                }
                else if (obj is Objs)
                {
                    Objs o = (Objs)obj;
                    if (o.Key.MyKeys.Count == 0)
                        o.UpdateKey();
                    Cal.IsReflection = false;
                    return o.Key.MyKeys.ToArray();
                }
                else if (obj is ListDic)
                {
                    Cal.IsReflection = false;
                    return ((ListDic)obj).Keys.ToArray();
                }
                else if (obj is System.Collections.IDictionary)
                {
                    System.Collections.IDictionaryEnumerator objer = ((System.Collections.IDictionary)obj).GetEnumerator();

                    while (objer.MoveNext())
                    {
                        rList.Add(objer.Key.ToString());
                    }
                    return rList.ToArray();
                }

                return null;
                #endregion
            }
            else
            {
                string s = P[P.Count - 1];
                List<string> name = new List<string>();
                int cou = P.Count - 1;
                // When the last part is only "#", "$" or "@", it stays in the parent path and the
                // filter becomes empty, so ["a", "$"] lists everything under that whole path.
                if (s == "#" || s == "$" || s == "@")
                {
                    cou++;
                    s = "";
                }

                for (int i = 0; i < cou; i++)
                {
                    name.Add(P[i]);
                }
                object obj = Cal.GetValuePartA(name);
                // The leading dot is stripped only when more text follows, so a lone "." survives
                // and means every member is listed without filtering. A Type goes to
                // ReflectAllFullType instead of ReflectAllFull.
                if (s.Length > 1 && s.StartsWith("."))
                    s = s.Substring(1);

                List<string> L = new List<string>();
                if (obj is Obj)
                {
                    if (s == ".")
                    {
                        Cal.IsReflection = false;
                        return Cal.FilterAB(Fef.ReflectAllObjFull(obj), "");
                    }
                    else
                    {
                        Cal.IsReflection = false;
                        return Cal.FilterAB(Fef.ReflectAllObjFull(obj), s);
                    }
                }

                else
                {
                    if (s == ".")
                    {
                        if (obj is System.Type)
                        {
                            Cal.IsReflection = false;
                            return Fef.ReflectAllFullType((System.Type)obj);

                        }
                        else
                        {
                            Cal.IsReflection = false;
                            return Fef.ReflectAllFull(obj);
                        }
                    }
                }

                if (obj is Objs)
                {
                    Objs o = (Objs)obj;
                    if (o.Key.MyKeys.Count == 0)
                        o.UpdateKey();
                    return o.Key.MyKeys.ToArray();
                }
                else if (obj is ListDic)
                {

                    return ((ListDic)obj).Keys.ToArray();
                }
                else if (obj is System.Collections.IDictionary)
                {
                    System.Collections.IDictionaryEnumerator objer = ((System.Collections.IDictionary)obj).GetEnumerator();
                    while (objer.MoveNext())
                    {

                        L.Add(objer.Key.ToString());
                    }
                    return L.ToArray();
                }

                // Any other object falls back to its reflected members, filtered by the typed
                // text.
                return Cal.FilterAB(Fef.ReflectAllFull(obj), s);
            }
        }

        #region ทดลองใช้ optMemory

        private void Set(object parent, string name, object value)
        {
            // A null parent makes the assignment do nothing.
            if (parent == null) return;

            // Assigning an Obj into an Objs adds it to the collection and ignores the name.
            if (parent is Objs && value is Obj)
            {
                ((Objs)parent).Add(((Obj)value));
            }
            else if (parent is Obj)
            {
                Obj o = (Obj)parent;
                o.SetValue(name, value);
            }
            else if (parent is ListDic)
            {
                ((ListDic)parent).SetValue(name, value);
            }
            else if (parent is LObj)
            {

                LObj l = (LObj)parent;
                // For an LObj, the name must be a bracketed expression that evaluates to an int
                // index. Negative indexes count from the end, so with 5 items -1 becomes 4.
                // Out-of-range or non-int indexes change nothing.
                if (name.Length > 2 && name[0] == '[' && name[name.Length - 1] == ']')
                {
                    object k = Cal.RunDemo(name.Substring(1, name.Length - 2), F.Current);
                    if (k is int)
                    {
                        int K = (int)k;
                        if (K >= 0)
                        {
                            if (K < l.Count)
                                l[K] = value;
                        }
                        else
                        {
                            K = l.Count + K;
                            if (K >= 0 && K < l.Count)
                                l[K] = value;
                        }
                    }
                }
            }
            else
            {
                // Any other parent has the named property set through CalSolve.SetPropertyValue.
                CalSolve.SetPropertyValue(parent, name, value);
            }
        }

        #endregion  //ทดลองใช้ optMemory
    }

}

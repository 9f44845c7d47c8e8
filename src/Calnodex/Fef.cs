/*
 * Reflection helpers for the script languages: member-name lists for code completion and the
 * "a#name" child lookup. The lists are sorted and hold each entry once; "Full" lists write
 * methods with their parameter names, e.g. "Substring(startIndex,length)", while the short lists
 * hold plain member names. The "Obj" lists put an Obj's field names in front of its members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Calnodex
{
    public static class Fef
    {
        /// <summary>
        /// Finds the child called name under value: a child Obj of an Obj, an item of Objs by
        /// key, an Obj of an ObjIO's data, an entry of a ListDic or dictionary, or a control of a
        /// window by its Name. Anything else, or no such child, gives null.
        /// </summary>
        public static object GetChildByName(object value, string name)
        {
            if (value == null || name == null)
            {
                return null;
            }
            if (value is Obj)
            {
                Obj o = (Obj)value;
                if (o.Childs == null)
                {
                    return null;
                }
                return o.GetChild(name);
            }
            if (value is Objs)
            {
                Objs os = (Objs)value;
                os.CheckUpdate();
                if (os.Key.ContainsKey(name))
                {
                    return os.Key[name];
                }
                return null;
            }
            if (value is ObjIO)
            {
                Objs data = ((ObjIO)value).Data;
                if (data != null && data.Key.ContainsKey(name))
                {
                    return data.Key[name];
                }
                return null;
            }
            if (value is ListDic)
            {
                return ((ListDic)value).GetValue(name);
            }
            if (value is IDictionary)
            {
                IDictionary dic = (IDictionary)value;
                if (dic.Contains(name))
                {
                    return dic[name];
                }
                return null;
            }
            if (value is System.Windows.Forms.Control)
            {
                System.Windows.Forms.Control[] found = ((System.Windows.Forms.Control)value).Controls.Find(name, true);
                if (found.Length > 0)
                {
                    return found[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Joins the names with ", "; null gives "".
        /// </summary>
        public static string JoinString(string[] list)
        {
            if (list == null)
            {
                return "";
            }
            return string.Join(", ", list);
        }

        /// <summary>
        /// The public instance properties, fields and methods of o, by name only. For a Type, its
        /// public static members are listed.
        /// </summary>
        public static string[] ReflectAll(object o)
        {
            if (o == null)
            {
                return new string[0];
            }
            if (o is Type)
            {
                return Reflect((Type)o, BindingFlags.Public | BindingFlags.Static, false);
            }
            return Reflect(o.GetType(), BindingFlags.Public | BindingFlags.Instance, false);
        }

        /// <summary>
        /// The public instance properties and fields of o, and its methods with their parameter
        /// names.
        /// </summary>
        public static string[] ReflectAllFull(object o)
        {
            if (o == null)
            {
                return new string[0];
            }
            return Reflect(o.GetType(), BindingFlags.Public | BindingFlags.Instance, true);
        }

        /// <summary>
        /// The public static properties and fields of the type, and its static methods with their
        /// parameter names.
        /// </summary>
        public static string[] ReflectAllFullType(Type type)
        {
            if (type == null)
            {
                return new string[0];
            }
            return Reflect(type, BindingFlags.Public | BindingFlags.Static, true);
        }

        /// <summary>
        /// An Obj's field names followed by its member names (see ReflectAll).
        /// </summary>
        public static string[] ReflectAllObj(object o)
        {
            return JoinFields(o, ReflectAll(o));
        }

        /// <summary>
        /// An Obj's field names followed by its members with parameter names (see ReflectAllFull).
        /// </summary>
        public static string[] ReflectAllObjFull(object o)
        {
            return JoinFields(o, ReflectAllFull(o));
        }

        private static string[] JoinFields(object o, string[] members)
        {
            List<string> list = new List<string>();
            if (o is Obj)
            {
                Obj obj = (Obj)o;
                List<string> fields = new List<string>();
                for (int i = 0; i < obj.Field.Keys.Count; i++)
                {
                    string key = obj.Field.Keys[i];
                    if (key.Length > 0 && !fields.Contains(key))
                    {
                        fields.Add(key);
                    }
                }
                fields.Sort(StringComparer.OrdinalIgnoreCase);
                list.AddRange(fields);
            }
            for (int i = 0; i < members.Length; i++)
            {
                if (!list.Contains(members[i]))
                {
                    list.Add(members[i]);
                }
            }
            return list.ToArray();
        }

        private static string[] Reflect(Type type, BindingFlags flags, bool full)
        {
            List<string> list = new List<string>();
            foreach (PropertyInfo pi in type.GetProperties(flags))
            {
                if (pi.GetIndexParameters().Length == 0 && !list.Contains(pi.Name))
                {
                    list.Add(pi.Name);
                }
            }
            foreach (FieldInfo fi in type.GetFields(flags))
            {
                if (!fi.IsSpecialName && !list.Contains(fi.Name))
                {
                    list.Add(fi.Name);
                }
            }
            foreach (MethodInfo mi in type.GetMethods(flags))
            {
                if (mi.IsSpecialName || mi.DeclaringType == typeof(object))
                {
                    continue;
                }
                string name = mi.Name;
                if (full)
                {
                    string p = "";
                    foreach (ParameterInfo pa in mi.GetParameters())
                    {
                        if (p.Length > 0)
                        {
                            p += ",";
                        }
                        p += pa.Name;
                    }
                    name += "(" + p + ")";
                }
                if (!list.Contains(name))
                {
                    list.Add(name);
                }
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list.ToArray();
        }
    }
}

/*
 * Implements a dynamic object whose named values live either in public properties, found by
 * reflection, or in the Field dictionary, with optional read fall-through to an Inherit object and
 * a lazily created child collection indexed by ID. Writes go through SetValue, which lets Changing
 * handlers veto before Set routes the value to a property, a special name or Field. Copy, Update
 * and Extend move Field values between objects, and ToString and the Tree methods serialize an
 * object and its descendants as bracketed text.
 */
using System;
using System.Linq;
using System.Text;

namespace Calnodex
{
    public class Obj
    {
        public string _ID;
        public int _IDNumber = 0;
        public bool SetIDField = false;
        /// <summary>
        /// Stays 0 until Set stores a name in Field, which switches it to 2; a nonzero value
        /// already set is kept.
        /// </summary>
        private int _ChangeMode = 0;
        public int _Level = 0;

        public ListDic Field = new ListDic();
        public ListDic FieldExpression = new ListDic();
        public Objs _Childs;
        private Obj _Parent = null;
        private OnSetValue _OnSetValue;
        private Obj _Inherit;

        public bool InheritSet = true;
        public bool InheritGet = false;

        public string ID
        {
            get { return _ID; }
            // The value must not be null because its Length is read; this class assigns _ID
            // directly whenever the id is null.
            set
            {
                _ID = value;
                _IDName = "";
                string sn = "";
                // For "item12b", _IDName becomes "itemb" and the digits "12" go through F.Num into
                // _IDNumber; with no digits _IDNumber is 0.
                for (int i = 0; i < _ID.Length; i++)
                {
                    if (Char.IsDigit(_ID[i]))
                        sn += _ID[i].ToString();
                    else _IDName += _ID[i].ToString();
                }
                if (sn.Length > 0)
                    _IDNumber = F.Num(sn);
                else _IDNumber = 0;
            }
        }

        public int ChangeMode
        {
            get { return _ChangeMode; }
            set { _ChangeMode = value; }
        }

        public Objs Childs
        {
            get
            {
                // The first read builds the collection through LoadChilds, which subclasses can
                // override.
                if (_Childs == null) LoadChilds();
                return _Childs;
            }
            set
            {
                _Childs = value;
            }
        }

        public Obj Parent
        {
            get { return _Parent; }
            set { _Parent = value; }
        }

        /// <summary>
        /// Handlers return bool; with several attached, only the last handler's result decides
        /// whether SetValue skips the write.
        /// </summary>
        public event OnSetValue Changing
        {
            add { _OnSetValue += value; }
            remove { _OnSetValue -= value; }
        }
        public Obj Inherit
        {
            get { return _Inherit; }
            set { _Inherit = value; }
        }
        #region Constructors

        public Obj()
        {
        }

        public Obj(string id)
        {
            // Storing _ID first lets a null id skip the setter, which cannot handle null.
            _ID = id;
            if (id != null) ID = id;
        }
        #endregion

        public string _IDName = "";
        public string ChangeLog = "";
        #region Fields
        /// <summary>
        /// Lookup order: "id" in any case returns ID, then a public property with the exact name,
        /// then the Field entry.
        /// </summary>
        public virtual object GetValue(string name)
        {
            if (InheritGet)
            {
                return GetValueInherit(name);
            }
            else
            {
                if (name.ToLower() == "id") return ID;
                System.Reflection.PropertyInfo pi = GetType().GetProperty(name);
                if (pi != null) return pi.GetValue(this, null);
                return Field.GetValue(name);
            }
        }
        /// <summary>
        /// Same property-then-Field order, but a name found in neither is asked of Inherit, whose
        /// own GetValue may keep walking its chain; null if nothing matches.
        /// </summary>
        public object GetValueInherit(string name)
        {
            System.Reflection.PropertyInfo pi = GetType().GetProperty(name);
            if (pi != null) return pi.GetValue(this, null);
            if (Field.ContainsKey(name)) return Field.GetValue(name);
            if (Inherit != null) return Inherit.GetValue(name);
            return null;
        }
        public object GetValueView(string name)
        {
            if (FieldExpression.ContainsKey(name))
                return FieldExpression.GetValue(name);
            return GetValue(name);
        }
        public object UpdateValueView(string name)
        {
            object obj = GetValue(name);
            if (obj is String)
            {
                string args = (string)obj;
                // Only strings longer than one character starting with '=' are expressions: "=a+b"
                // sends "a+b" to Fi.GetValue, caches the result in FieldExpression and returns it;
                // anything else returns null and leaves the cache alone.
                if (args.Length > 1 && args[0] == '=')
                {
                    object result = Fi.GetValue(this, args.Substring(1));
                    FieldExpression.SetValue(name, result);
                    return result;
                }
            }
            return null;
        }
        public virtual void SetValue(string name, object value)
        {
            // A handler returning true cancels the write; with no handlers the value always
            // reaches Set.
            if (_OnSetValue != null)
                if (_OnSetValue(this, name, value)) return;
            Set(name, value);
        }
        public void Set(string name, object value)
        {
            System.Reflection.PropertyInfo pi = GetType().GetProperty(name);
            if (pi != null && pi.CanWrite)
            {
                if (name == "Childs" && value is LObj)
                {
                    LObj childs = (LObj)value;
                    // Reading Childs creates the collection if needed, so the loop can add
                    // straight to _Childs; list items that are not Obj are dropped.
                    this.Childs.Clear();
                    foreach (object o in childs)
                    {
                        if (o is Obj)
                            _Childs.Add((Obj)o);
                    }
                    return;
                }
                // ID is a string property, so a non-string id such as 5 becomes "5" before
                // reflection assigns it.
                if (name.ToLower() == "id" && value != null) value = value.ToString();
                pi.SetValue(this, value, null);
            }
            else
            {
                // GetProperty matches case-sensitively, so names like "id" or "parent" reach this
                // switch, which compares them in lower case.
                switch (name.ToLower())
                {
                    case "id":
                        string sv = value == null ? null : value.ToString();
                        if (sv != _ID)
                        {
                            // Null is stored directly because the ID setter cannot take it; an
                            // unchanged id skips re-parsing.
                            if (sv != null) ID = sv;
                            else _ID = sv;
                        }
                        // With SetIDField the id is also kept as a Field entry, so Field-based
                        // copies and serialization include it.
                        if (SetIDField) Field.SetValue(name, value);
                        break;
                    case "changemode":
                        break;
                    case "parent":
                        if (value is Obj)
                            _Parent = (Obj)value;
                        break;
                    case "childs":
                        break;
                    default:
                        Field.SetValue(name, value);
                        // Marks the object as changed only while the mode is still 0, so an
                        // existing mode survives later writes.
                        if (_ChangeMode == 0) _ChangeMode = 2;
                        break;
                }
            }
        }
        #endregion
        #region Childs
        public virtual Objs LoadChilds()
        {
            if (_Childs == null)
                _Childs = new Objs();
            return _Childs;
        }
        public bool ContainsChild(string id)
        {
            // Each lookup calls CheckUpdate on Childs before consulting its Key map.
            Childs.CheckUpdate();
            return Childs.Key.ContainsKey(id);
        }
        public Obj GetChild(string id)
        {
            Childs.CheckUpdate();
            if (Childs.Key.ContainsKey(id)) return Childs.Key[id];
            return null;
        }
        public object SetChild(string key, object value)
        {
            Childs.CheckUpdate();
            // Non-Obj values are returned without being stored; an existing key has its Key entry
            // replaced, otherwise the object is added with AddObj.
            if (value is Obj)
            {
                if (Childs.Key.ContainsKey(key))
                    Childs.Key[key] = (Obj)value;
                else Childs.AddObj((Obj)value);
            }
            return value;
        }
        #endregion

        #region Operator
        public override string ToString()
        {
            // With ID "a" the result is "{a:" followed by NoID's space-prefixed entries and "}"; a
            // null or empty ID drops the "a:" part.
            if (_ID != null && _ID.Length > 0) return "{" + _ID + ":" + NoID() + "}";
            return "{" + NoID() + "}";
        }
        private string NoID()
        {
            string result = "";
            // Public properties other than ID, ChangeMode, Parent and Childs are written as "
            // name=value", skipping nulls, before the Field entries.
            System.Reflection.PropertyInfo[] ps = GetType().GetProperties();
            foreach (System.Reflection.PropertyInfo pi in ps)
            {
                string name = pi.Name;
                if (name == "ID")
                    continue;
                if (name == "ChangeMode")
                    continue;
                if (name == "Parent")
                    continue;
                if (name == "Childs")
                    continue;

                object value = pi.GetValue(this, null);
                if (value != null)
                    result += " " + name + "=" + F.ToViewCodeString(value);
            }
            for (int i = 0; i < Field.Keys.Count; i++)
            {
                string key = Field.Keys[i];
                if (key.Length > 0)
                {
                    object value = GetValue(key);
                    // Keys containing a space, an arithmetic operator, a parenthesis or a dot are
                    // written as _" plus their F.Encode form and a closing quote.
                    if (FS.ContainsOne(key, " +-*/%()."))
                        key = "_\"" + F.Encode(key) + "\"";
                    if (value != null)
                        result += " " + key + "=" + F.ToViewCodeString(value);
                }
            }
            return result;
        }
        /// <summary>
        /// Same content as NoID(), but each entry sits on its own CRLF-terminated line prefixed by
        /// p, and "Key" is skipped instead of "ID", so the ID property appears as a line.
        /// </summary>
        private string NoID(string p)
        {
            string result = "";
            System.Reflection.PropertyInfo[] ps = GetType().GetProperties();
            foreach (System.Reflection.PropertyInfo pi in ps)
            {
                string name = pi.Name;
                if (name == "Key")
                    continue;
                if (name == "ChangeMode")
                    continue;
                if (name == "Parent")
                    continue;
                if (name == "Childs")
                    continue;

                object value = pi.GetValue(this, null);
                if (value != null)
                    result += p + name + "=" + F.ToViewCodeString(value) + "\r\n";
            }
            for (int i = 0; i < Field.Keys.Count; i++)
            {
                string key = Field.Keys[i];
                if (key.Length > 0)
                {
                    object value = GetValue(key);
                    if (FS.ContainsOne(key, " +-*/%()."))
                        key = "_\"" + F.Encode(key) + "\"";
                    if (value != null)
                        result += p + key + "=" + F.ToViewCodeString(value) + "\r\n";
                }
            }
            return result;
        }

        public Obj Copy()
        {
            // Returns a plain Obj with the same ID holding only the Field entries, read with
            // GetValue so a same-named property wins; children, Parent, Inherit and the runtime
            // type are not carried over.
            Obj o = new Obj(ID);
            for (int i = 0; i < Field.Keys.Count; i++)
            {
                string key = Field.Keys[i];
                if (key.Length > 0)
                {
                    object value = GetValue(key);
                    o.SetValue(key, value);
                }
            }
            return o;
        }
        public Obj Copy(string fields)
        {
            Obj o = new Obj(ID);
            // Names are split on ';' or ',' and empty pieces are skipped, so "a;;b," copies a and
            // b; names may also be properties.
            string[] names = fields.Split(';', ',');
            foreach (string key in names)
            {
                if (key.Length > 0)
                {
                    object value = GetValue(key);
                    o.SetValue(key, value);
                }
            }
            return o;
        }
        public Obj Update(Obj o)
        {
            for (int i = 0; i < o.Field.Keys.Count; i++)
            {
                string key = o.Field.Keys[i];
                if (key.Length > 0)
                {
                    object value = o.GetValue(key);
                    // The string "null" becomes a real null; every write goes through SetValue, so
                    // Changing handlers can veto it.
                    if (value != null && value.Equals("null"))
                        SetValue(key, null);
                    else SetValue(key, value);
                }
            }
            return this;
        }
        public Obj Extend(Obj obj)
        {
            // Works on a copy, leaving this object unchanged.
            Obj newobj = Copy();
            return newobj.Update(obj);
        }
        public void Empty()
        {
            Field.Clear();
        }
        public virtual Obj Delete()
        {
            return this;
        }
        public string Tree()
        {
            StringBuilder str = new StringBuilder();
            // The root's own values form the first line without braces; each child is rendered by
            // Tree(int) from depth 0.
            str.Append(NoID().TrimStart() + "\r\n");
            if (Childs != null && Childs.Count > 0)
            {
                foreach (Obj o in Childs)
                {
                    str.Append(o.Tree(0));
                }
            }
            return str.ToString();
        }
        private string Tree(int k)
        {
            StringBuilder str = new StringBuilder();
            // Indent is four spaces per depth, so k = 2 gives eight; a leaf prints "[{...}]" on
            // one line, while a parent opens "[{...}", nests children at k + 1 and closes with "]"
            // at its own indent.
            string p = "".PadLeft(k * 4);
            if (Childs != null && Childs.Count > 0)
            {
                str.Append(p + "[" + ToString() + "\r\n");
                foreach (Obj o in Childs)
                {
                    str.Append(o.Tree(k + 1));
                }
                str.Append(p + "]\r\n");
            }
            else str.Append(p + "[" + ToString() + "]\r\n");
            return str.ToString();
        }
        public string TreeC()
        {
            StringBuilder str = new StringBuilder();
            // Root values come one per line from NoID(""), then children in the same bracketed
            // form as Tree.
            str.Append(NoID("").TrimStart());
            if (Childs != null && Childs.Count > 0)
            {
                foreach (Obj o in Childs)
                {
                    str.Append(o.Tree(0));
                }
            }
            return str.ToString();
        }
        public string TreeP()
        {
            StringBuilder str = new StringBuilder();
            str.Append(NoID("").TrimStart());
            if (Childs != null && Childs.Count > 0)
            {
                foreach (Obj o in Childs)
                {
                    str.Append(o.TreeP(0));
                }
            }
            return str.ToString();
        }
        private string TreeP(int k)
        {
            StringBuilder str = new StringBuilder();
            string p = "".PadLeft(k * 4);
            // Each node opens with "[" + ID + ":", lists its values one space deeper than p, nests
            // children at k + 1 and always closes with "]", even without children.
            str.Append(p + "[" + ID + ":\r\n");
            str.Append(NoID(p + " "));
            if (Childs != null && Childs.Count > 0)
            {
                foreach (Obj o in Childs)
                {
                    str.Append(o.TreeP(k + 1));
                }
            }
            str.Append(p + "]\r\n");
            return str.ToString();
        }

        private string TreeBK(int k)
        {
            string p = "".PadLeft(k * 4);
            // A leaf returns its ToString form unindented; otherwise the node is wrapped in braces
            // with its own values on one line and each child's Tree output enclosed in square
            // brackets.
            if (Childs == null || Childs.Count == 0)
                return ToString();
            else
            {
                StringBuilder str = new StringBuilder();
                str.Append(p + "{\r\n");
                string noid = NoID().TrimStart();
                if (noid.Length > 0)
                    str.Append(p + noid + "\r\n");
                foreach (Obj o in Childs)
                {
                    noid = "[" + o.Tree(k + 1) + "]";
                    if (noid.TrimStart().StartsWith("{"))
                        str.Append(p + o.ID + ":=" + noid.TrimStart() + "\r\n");
                    else str.Append(p + noid + "\r\n");
                }
                str.Append(p + "}");
                return str.ToString();
            }
        }

        #endregion
    }

}

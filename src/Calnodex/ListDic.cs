/*
 * Keeps a string-keyed dictionary of objects together with a Keys list in insertion order, so
 * values can be reached both by key and by position. Adding, removing and renaming through these
 * methods updates Dic and Keys together. Code that edits either public field directly must call
 * Refresh, which rebuilds Keys in the dictionary's own enumeration order. Keys compare
 * case-insensitively unless another comparer is passed in.
 */
using System;
using System.Text;



using System.Collections.Generic;
using System.Drawing.Imaging;


using System.Management;

using Microsoft.Win32;







namespace Calnodex
{
    public class ListDic
    {



        /// <summary>
        /// Holds the values. Its comparer also decides which entries of Keys match when removing or
        /// renaming.
        /// </summary>
        public Dictionary<string, object> Dic;
        /// <summary>
        /// Defines the order used by GetAt, SetAt, Count and both ToString methods. While only this
        /// class's methods change the data, each key in Dic appears here once.
        /// </summary>
        public List<string> Keys = new List<string>();
        public ListDic()
        {
            Dic = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        }
        public ListDic(StringComparer comparer)
        {
            Dic = new Dictionary<string, object>(comparer);
        }
        /// <summary>
        /// Returns true when the key already existed; the value is then replaced, or the entry is
        /// removed if value is null. Returns false otherwise. A new key is stored only if it is
        /// non-empty and value is non-null, so SetValue("", x) or SetValue("a", null) on a missing
        /// key changes nothing.
        /// </summary>
        public bool SetValue(string key, Object value)
        {

            if (Dic.ContainsKey(key))
            {
                if (value == null)
                {
                    // Matching with the dictionary's comparer lets "name" remove a list entry
                    // stored as "NAME" under the default case-insensitive comparer.
                    Keys.RemoveAll(k => Dic.Comparer.Equals(k, key));
                    Dic.Remove(key);

                }
                else
                    Dic[key] = value;
                return true;
            }
            else
            {
                if (key.Length > 0 && value != null)
                {
                    Dic.Add(key, value);
                    Keys.Add(key);
                }
                return false;
            }
        }
        public Object GetValue(string key)
        {
            if (Dic.ContainsKey(key))
            {
                return (Dic[key]);
            }
            else
                return null;
        }
        public Object GetAt(int index)
        {
            // Negative indexes count from the end. With 3 keys, -1 becomes 2, while -4 becomes -1,
            // fails the range check and yields null.
            if (index < 0) index += Keys.Count;
            if (index >= 0 && index < Keys.Count)
            {
                return Dic[Keys[index]];
            }
            else
                return null;
        }
        public void SetAt(int index, object value)
        {
            if (index < 0) index += Keys.Count;
            if (index >= 0 && index < Keys.Count)
            {
                // Going through SetValue means a null value removes the entry at that position.
                SetValue(Keys[index], value);
                return;
            }
        }
        public bool ContainsKey(string key)
        {
            return Dic.ContainsKey(key);
        }
        public void Clear()
        {


            Keys.Clear();
            Dic.Clear();


        }
        public bool Remove(String key)
        {
            if (Dic.ContainsKey(key))
            {
                Keys.RemoveAll(k => Dic.Comparer.Equals(k, key));
                Dic.Remove(key);
                return true;
            }
            else
                return false;
        }


        public void Remove(string[] keys)
        {
            foreach (string s in keys)
            {
                Remove(s);
            }

        }
        public int Count()
        {
            return Keys.Count;
        }
        public void Refresh()
        {
            Keys.Clear();
            foreach (KeyValuePair<string, Object> p in Dic)
            {
                Keys.Add(p.Key);
            }
        }
        /// <summary>
        /// Wraps each pair as an Obj with Name and Value fields, in dictionary enumeration order
        /// rather than Keys order.
        /// </summary>
        public Objs ToObjs()
        {
            var o = new Objs();
            Obj b;
            foreach (KeyValuePair<string, Object> p in Dic)
            {
                b = new Obj(p.Key);


                b.SetValue("Name", p.Key);
                b.SetValue("Value", p.Value);
                b.ChangeMode = ListView_Change.IgnoreTask;
                o.AddObj(b);
            }
            return o;
        }
        /// <summary>
        /// Does nothing if oldKey is missing or newKey is already taken. A renamed key moves to the
        /// end of Keys.
        /// </summary>
        public void ChangeKey(string oldKey, string newKey)
        {
            if (Dic.ContainsKey(oldKey) && !Dic.ContainsKey(newKey))
            {
                var o = Dic[oldKey];
                Dic.Remove(oldKey);
                Dic.Add(newKey, o);
                Keys.RemoveAll(k => Dic.Comparer.Equals(k, oldKey));
                Keys.Add(newKey);
            }

        }
        public override string ToString()
        {
            var s = new StringBuilder();
            for (int i = 0; i < Keys.Count; i++)
            {
                s.Append(Dic[Keys[i]]);
                s.Append("\r\n");
            }
            return s.ToString();
        }
        public string ToFullString()
        {
            var s = new StringBuilder();
            for (int i = 0; i < Keys.Count; i++)
            {
                var o = Dic[Keys[i]];
                s.Append(o);
                s.Append("\r\n");
                // For Obj values, their Childs text follows the object's own line.
                if (o is Obj)
                {
                    var q = (Obj)o;
                    if (q.Childs != null)
                        s.Append(q.Childs);
                }

            }
            return s.ToString();
        }

    }




}

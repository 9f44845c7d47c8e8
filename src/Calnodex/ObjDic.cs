/*
 * Indexes script objects by a case-insensitive key, either each object's ID or the text result of
 * an expression. Expression work points F.Current at each object in turn so Cal evaluates against
 * it, then restores the previous value. Load runs "key: script" lines on keyed objects.
 */
using System.Collections.Generic;
using System;

namespace Calnodex
{
    public class ObjDic:Dictionary<string, Obj>
    {
        public Objs Source;
        public string ID = "ID";
        public List<string> MyKeys = new List<string>();

        /// <summary>
        /// Keys compare case-insensitively, so "abc" and "ABC" collide and the first object added
        /// wins.
        /// </summary>
        public ObjDic()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Rebuilds from Source by ID, and MyKeys records the kept IDs in Source order, skipping
        /// later duplicates.
        /// </summary>
        public void UpdateDicKey()
        {
            this.Clear();
            this.MyKeys.Clear();
            ID = "ID";
            foreach (Obj o in this.Source)
            {
                if (!this.ContainsKey(o.ID))
                {
                    this.Add(o.ID, o);
                    this.MyKeys.Add(o.ID);
                }
            }
        }

        public void UpdateDicKey(string key)
        {
            this.Clear();
            this.ID = key;
            var old = F.Current;
            var steps = Cal.ToPhaseM1(key);
            foreach (Obj o in this.Source)
            {
                F.Current = o;
                object od = Cal.CalPhase(steps);
                // Objects whose expression yields null are left out of the index.
                if (od != null)
                {

                    var id = od.ToString();
                    try
                    {
                        if (!this.ContainsKey(id)) this.Add(id, o);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            F.Current = old;

        }

        public int CountValue(string key, object value)
        {
            int result = 0;
            var old = F.Current;
            var steps = Cal.ToPhaseM1(key);
            foreach (Obj o in this.Source)
            {
                F.Current = o;
                object od = Cal.CalPhase(steps);
                // Equals compares type as well, so a boxed int 1 does not match a long 1.
                if (od != null && od.Equals(value))
                {
                    result++;
                }
            }
            F.Current = old;
            return result;
        }

        public void Load(string content)
        {
            foreach (string line in content.Split('\n'))
            {
                string lineS = line.Trim();
                int st = lineS.IndexOf(':');
                // A missing colon or one at position zero skips the line, and Trim also removes a
                // trailing '\r'.
                if (st > 0)
                {
                    // The key is not trimmed, so "a : x=1" uses the key "a ".
                    string key = lineS.Substring(0, st);
                    lineS = lineS.Substring(st + 1).Trim();
                    if (this.ContainsKey(key))
                    {
                        Obj o = this[key];
                        Fi.RunAll(lineS, o);
                    }
                    else
                    {
                        Obj o = new Obj(key);
                        this.Add(key, o);
                        Fi.RunAll(lineS, o);
                    }
                }
            }
        }

    }

}

/*
 * Loads an English–Vietnamese word list of "key:value" lines into a case-insensitive dictionary
 * and answers exact, prefix and substring lookups against it. When the table is empty, the first
 * lookup loads the embedded envn.txt resource, and every miss is reported as the string "404"
 * rather than null.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Calnodex.Lang
{
    public class Tranlate
    {
        public Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public virtual void Inial(string data)
        {
            dic.Clear();
            if (data == null)
                return;
            string[] ar = data.Split('\n');
            // Split always returns at least one element, so this flag is set for any non-null
            // data.
            if (ar.Length > 0)
                F1.TranEnVn = true;
            foreach (string line in ar)
            {
                int index = line.IndexOf(':');
                // index > 0 skips lines without a colon and lines that start with one, so a key is
                // never empty; everything after the first colon, including further colons, becomes
                // the value.
                if (index > 0)
                {
                    string key = line.Substring(0, index).Trim().ToLower();
                    string value = line.Substring(index + 1).Trim();
                    // On duplicate keys the first line wins and later ones are ignored.
                    if (dic.ContainsKey(key) == false)
                        dic.Add(key, value);
                }
            }
        }

        public virtual void Inial()
        {
            Inial(F.ReadResource("envn.txt") as string);
        }

        public virtual string Tran(string txt)
        {
            txt = F.EatSameSpace(txt);
            if (dic.Count == 0)
                Inial();

            if (dic.ContainsKey(txt))
            {
                return dic[txt];
            }

            return "404";
        }
        
        public virtual string TranStar(string txt)
        {
            txt=F.EatSameSpace(txt).ToLower();
            if(dic.Count==0)
                Inial();
                
            var sb=new StringBuilder();
            foreach(var kv in dic)
            {
                // Each hit appends a "key:value" line in dictionary enumeration order, so a
                // non-empty result ends with a newline.
                if(kv.Key.ToLower().StartsWith(txt))
                    sb.Append(kv.Key+":"+kv.Value+"\n");
            }
            if(sb.Length==0)
                return "404";
            return sb.ToString();
        }

        public virtual string Search(string txt)
        {
            txt=F.EatSameSpace(txt).ToLower();
            if(dic.Count==0)
                Inial();
                
            var sb=new StringBuilder();
            foreach(var kv in dic)
            {
                if(kv.Key.ToLower().Contains(txt))
                    sb.Append(kv.Key+":"+kv.Value+"\n");
            }
            if(sb.Length==0)
                return "404";
            return sb.ToString();
        }

        public virtual void Clear()
        {
            dic.Clear();
        } 
    }
}

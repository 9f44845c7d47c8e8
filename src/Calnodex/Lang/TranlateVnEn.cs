/*
 * Extends the dictionary for Vietnamese-to-English lookup so that input typed without accents
 * still finds accented entries. Besides the main table, dic1 maps each key's RemoveAccentsVN form
 * to every original key sharing that form, joined by ';'. Inial and AddValue keep both tables in
 * step through Add.
 */
using System;
using System.Collections.Generic;

namespace Calnodex.Lang
{
    public class TranlateVnEn : Tranlate
    {
        Dictionary<string, string> dic1 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public override void Inial(string data)
        {
            dic.Clear();
            dic1.Clear();
            if (data == null)
                return;
            string[] ar = data.Split('\n');
            if (ar.Length > 0)
                F1.TranVnEn = true;
            foreach (string line in ar)
            {
                int index = line.IndexOf(':');
                if (index > 0)
                {
                    string key = line.Substring(0, index).Trim().ToLower();
                    string value = line.Substring(index + 1).Trim();
                    // Unlike the base loader, a repeated key replaces the earlier value, so the
                    // last line wins.
                    if (dic.ContainsKey(key))
                        dic.Remove(key);
                    else
                        Add(key);
                    dic.Add(key, value);
                }
            }
        }

        public override void Inial()
        {
            Inial(F.ReadResource("vnen.txt") as string);
        }

        public void AddValue(string key, string content)
        {
            key = F.EatSameSpace(key);
            if (dic.ContainsKey(key))
                dic.Remove(key);
            else
                Add(key);
            dic.Add(key, content);
        }

        private void Add(string a)
        {
            string key = F.RemoveAccentsVN(a);
            if (dic1.ContainsKey(key))
                dic1[key] = dic1[key] + ";" + a;
            else
                dic1.Add(key, a);
        }

        public override string Tran(string txt)
        {
            txt = txt.Trim();
            txt = F.EatSameSpace(txt);
            if (dic.Count == 0)
                Inial();
            string t = F.RemoveAccentsVN(txt);
            // An exact hit is returned directly only when the input changes under RemoveAccentsVN,
            // that is when it already carries accents; otherwise every entry sharing the stripped
            // form is listed.
            if (dic.ContainsKey(txt) && t != txt)
                return dic[txt];

            if (dic1.ContainsKey(t))
            {
                // E.g. keys k1 and k2 that both strip to t give dic1[t] = "k1;k2" and the reply
                // "k1 : v1\r\nk2 : v2", with the trailing line break trimmed.
                string[] ls = (dic1[t] as string).Split(';');
                string re = "";
                foreach (string v in ls)
                    re += v + " : " + dic[v] + "\r\n";
                return re.TrimEnd();
            }

            return "404";
        }

        public override void Clear()
        {
            dic.Clear();
            dic1.Clear();
        }
    }
}

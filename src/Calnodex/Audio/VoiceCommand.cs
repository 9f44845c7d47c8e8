/*
 * Builds a reply to a Vietnamese command string. In the "tranlate" mode it returns an
 * F.GoogleTranlate result and a clip name. Otherwise it first looks the lowercased command up
 * among the question/answer records in io. Failing that, it dispatches on keywords to arithmetic,
 * assignment, stored formulas, teaching new answers or F.Wiki lookups. Operator words are
 * rewritten by Symbol and Number, multi-word names are joined with underscores through LongWord,
 * and the expression goes to Cal.Run with the shared Data object. Replies meant to be heard go
 * through Mp3 or Mp3En, which return a rotating cache name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Calnodex;

using Calnodex.Code;
using Calnodex.F0;

using System.Windows.Forms;


namespace Calnodex.Audio
{
    public class VoiceCommand
    {
        /// <summary>
        /// Case-insensitive map from operator words to expression symbols, filled by BuildMapDic
        /// and looked up for each phrase Run gets from Cal.ToPhaseBase.
        /// </summary>
        public Dictionary<string, string> MapDic = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        List<string[]> whatc = BuildPartent("cái gì|con gì|là gì");
        List<string[]> whoc = BuildPartent("ai vậy|là ai");
        List<string[]> equalc = BuildPartent("bằng mấy|bằng gì|bằng bao nhiêu");
        List<string[]> youc = BuildPartent("bạn|mày|anh|chị|chú|bác|cô|dì|cậu|mợ|bố|mẹ|cha|mẹ|em|con|cháu|ông|bà");
        List<string[]> ic = BuildPartent("tôi|tao|mình");
        /// <summary>
        /// Splits content on '|' into alternatives and each trimmed alternative on single spaces
        /// into words, so "cái gì" becomes the two words "cái" and "gì"; a double space yields an
        /// empty word.
        /// </summary>
        public static List<string[]> BuildPartent(string content)
        {
            List<string[]> re = new List<string[]>();
            string[] partents = content.Split('|');
            string[] childs;
            foreach (string partent in partents)
            {
                childs = partent.Trim().Split(' ');
                re.Add(childs);
            }
            return re;
        }
        /// <summary>
        /// Uses Dictionary.Add, so a second call throws ArgumentException on the first duplicate
        /// key.
        /// </summary>
        public void BuildMapDic()
        {
            MapDic.Add("chia", "/");
            MapDic.Add("x", "*");
            MapDic.Add("nhân", "*");
            MapDic.Add("lần", "*");
            MapDic.Add("mũ", "^");
            MapDic.Add("cộng", "+");
            MapDic.Add("trừ", "-");
            MapDic.Add("mở ngoặc", "(");
            MapDic.Add("đóng ngoặc", ")");       
            MapDic.Add("%", "/100.0");

        }        
        public string Run(string command)
        {
            return Run(command, Mode);
        }
        /// <summary>
        /// Returns a reply text, a clip name, "OK", or an empty string when nothing matched; every
        /// keyword branch below runs only when io.IsExists() is true.
        /// </summary>
        public string Run(string command,string mode)
        {
            switch(mode)
            {
                case "tranlate":
                    string rr = F.GoogleTranlate(command, "vi", "en").ToString();
                    return " => "+rr + "|" + Mp3En(rr);

            }
            object[] ar = Cal.ToPhaseBase(command);
            List<string> re = new List<string>();
            string str;
            // Each non-null phrase is mapped through MapDic, unmapped words are kept as they are,
            // and each index is logged with its phrase.
            for (int i = 0; i < ar.Length; i++)
            {
                Console.WriteLine(i +" "+(ar[i]));
                if (ar[i] != null)
                {
                    str = ar[i].ToString();
                    if (MapDic.ContainsKey(str))
                    {
                        re.Add(MapDic[str]);
                    }
                    else
                    {
                        re.Add(str);
                    }
                }
                
            }
            if (io.IsExists())
            {
                Objs ls = io.Data;
                if (ls.ContainValue("q", command.ToLower()))
                {
                    Obj obj = ls.GetMatch("q", command.ToLower());
                    object cmdRes = obj.GetValue("a"); 
                    if(cmdRes != null)
                    {
                        string data = cmdRes.ToString();
                        // An answer containing "{t#" is rebuilt from its Bstring pieces: Type 0
                        // content is copied as text, other content goes to Cal.Run with Data and
                        // its result is appended.
                        if (data.Contains("{t#")) 
                        {
                            List<Bstring> lss = F1.ToBstring(data);
                            StringBuilder sb = new StringBuilder();
                            foreach (Bstring ba in lss)
                            {
                                if (ba.Content.Length > 0 || ba.Mode.Length > 0)
                                {
                                    if (ba.Type == 0)
                                    {
                                        sb.Append(ba.Content);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            object tmpcmd = Cal.Run(ba.Content, Data);
                                            if (tmpcmd != null)
                                            {
                                                sb.Append(tmpcmd.ToString());
                                            }
                                            
                                        }
                                        catch(Exception z)
                                        {
                                            // A failing piece does not abort the answer; its
                                            // exception message is inserted in double quotes
                                            // instead.
                                            sb.Append("\"" + z.Message + "\"");
                                        }
                                    }
                                }
                            }
                            data = sb.ToString();
                        }
                 
                        return Mp3(data);
                    }
                    return "OK";
                }
                else
                {
                    // k keeps its accents for prefix and substring work, while k2 is compared
                    // against the unaccented suffixes.
                    string k = command.ToLower().Trim();
                    string k2 = F.RemoveAccentsVN(k);

                    // This result question is tested before the general "bằng" branch, so "a bằng
                    // mấy" computes a value instead of assigning to a.
                    if (k.EndsWith("bằng mấy") || k2.EndsWith("bang may") || k2.EndsWith("bang bao nhieu"))
                    {
                        // For "1 cộng 2 bằng mấy", 8 characters are cut and the rest trimmed to "1
                        // cộng 2", which Symbol turns into "1 + 2"; 14 is used for "bang bao
                        // nhieu".
                        int suffixLength = k2.EndsWith("bang bao nhieu") ? 14 : 8;
                        k = k.Substring(0, k.Length - suffixLength).Trim();
                        // Symbol, Number and CheckLongWord run in this order, so multi-word names
                        // match the underscored names EqualSolve and Congthuc recorded.
                        k = Symbol(k);
                        k = Number(k);
                        k = CheckLongWord(k);
                        object ret = Cal.Run(k, Data);
                        if (ret != null)
                        {
                            // A string result starting with '=' is a formula saved by Congthuc;
                            // the text after '=' is run again against Data, and a null second
                            // result gives an empty reply.
                            if (ret is string && ret.ToString()[0] == '=')
                            {                               
                                string tmp = ret.ToString();
                                tmp = tmp.Substring(1);
                                ret = Cal.Run(tmp, Data);
                                if (ret == null)
                                {
                                    return "";
                                }
                            }
                            return Mp3("bằng " + ret.ToString());
                        }
                    }
                    else if (k.StartsWith("dịch"))
                    {
                        k = k.Substring(4).Trim();
                        F.GoogleVoice(F.GoogleTranlate(k, "vi", "en").ToString(), "en-US");
                        return "";
                    }
                    else if (k.StartsWith("công thức"))
                    {
                        // Checked before the "bằng" branch, so a formula definition is kept as
                        // text rather than evaluated.
                        k = k.Substring(9).Trim();                        
                        return Congthuc(k); 
                    }
                    else if (k.IndexOf("bằng") > 0 || k.IndexOf("=") > 0)
                    {      
                        // The test is > 0, so "bằng" or "=" must come after at least one
                        // character.
                        return EqualSolve(k);  
                    }
                    else if (k.StartsWith("hỏi"))
                    {
                        Question = k.Substring(3).Trim().ToLower();
                        return "";
                    }
                    else if (k.StartsWith("trả lời"))
                    {
                        string ans = k.Substring(7).Trim();
                        // An answer is saved only after "hỏi" set a question; the record gets id
                        // Count + 1 and io.Save() runs right after it is added.
                        if (Question.Length > 0)
                        {
                            Obj j = new Obj((io.Data.Count + 1).ToString());
                            j.SetValue("q", Question);
                            j.SetValue("a",ans);
                            j.ChangeMode = 1;
                            io.Data.Add(j);
                            io.Save();
                        }
                        return "";
                    }                    
                    else if (k.EndsWith("là gì"))
                    {
                        // Five characters is the length of "là gì"; a "404" reply from F.Wiki is
                        // replaced by a fixed message.
                        string wd = k.Substring(0, k.Length - 5);
                        string tf = F.Wiki(wd, "vi");
                        if (tf != "404")
                        {
                            return tf;
                        }
                        return "Câu này chưa được cập nhật";
                    }
                    else if (k.EndsWith("là ai"))
                    {
                        string wd = k.Substring(0, k.Length - 5);
                        string tf = F.Wiki(wd, "vi");
                        if (tf != "404")
                        {
                            return tf;
                        }
                        return "Câu này chưa được cập nhật";
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Question/answer records that Run reads and appends to.
        /// </summary>
        ObjIO io = Cache.GetFile("voice.sellanex");
        public string Mode = "";
        public string Question = "";
        /// <summary>
        /// Context passed to every Cal.Run call; EqualSolve and Congthuc create an Obj when it is
        /// still null.
        /// </summary>
        public Object Data;
        /// <summary>
        /// Multi-word variable names seen so far, rewritten with underscores by CheckLongWord.
        /// </summary>
        public List<string> LongWord = new List<string>();
        /// <summary>
        /// Turns "name bằng expr" into "name=expr" for Cal.Run; only the right side goes through
        /// Symbol. For example "chiều dài bằng 5 cộng 2" becomes "chiều_dài=5 + 2". Without '='
        /// after the first character it returns an empty string.
        /// </summary>
        public string EqualSolve(string command)
        {           
            command = command.Replace("bằng", "=");
            int kI = command.IndexOf('=');
            if (kI > 0)
            {
                string bien = command.Substring(0, kI).Trim();
                string kqCmd = command.Substring(kI + 1);
                kqCmd = Symbol(kqCmd);
                kqCmd = CheckLongWord(kqCmd.Trim());
                kI = bien.IndexOf(' ');
                if (kI > 0)
                {
                    if (!LongWord.Contains(bien))
                    {
                        LongWord.Add(bien);
                        // After sorting, a phrase sorts after its own prefix, and CheckLongWord
                        // walks the list from the end, so "a b c" is replaced before "a b".
                        LongWord.Sort();
                    }
                    bien = bien.Replace(' ', '_');

                }

                if (Data == null)
                {
                    Data = new Obj();
                }
                object ret = Cal.Run(bien + "=" + kqCmd, Data);
                if (ret != null)
                {
                    return (ret.ToString());
                }
            }
            return "";
        }
        /// <summary>
        /// Like EqualSolve, but the right side is wrapped as the quoted text "=expr", which Run
        /// later recognises by its leading '='; returns the result text, or an empty string when it
        /// is null.
        /// </summary>
        public string Congthuc(string command)
        {
            command = command.Replace("bằng", "=");
            int kI = command.IndexOf('=');
            if (kI > 0)
            {
                string bien = command.Substring(0, kI).Trim();
                string kqCmd = command.Substring(kI + 1);
                kqCmd = Symbol(kqCmd);
                kqCmd = CheckLongWord(kqCmd.Trim());
                kI = bien.IndexOf(' ');
                if (kI > 0)
                {
                    if (!LongWord.Contains(bien))
                    {
                        LongWord.Add(bien);
                    }
                    bien = bien.Replace(' ', '_');

                }

                if (Data == null)
                {
                    Data = new Obj();
                }
                object ret = Cal.Run(bien + "= \"=" + kqCmd + "\"", Data);
               
                return (F.IfNull(ret, "").ToString());
            }
            return "";
        }
        /// <summary>
        /// Does nothing unless a space follows the first character; every LongWord phrase found is
        /// replaced by its underscored form.
        /// </summary>
        public string CheckLongWord(string content)
        {
            if (content.IndexOf(' ') > 0)
            {
                for (int i = LongWord.Count - 1; i >= 0; i--)
                {
                    if (content.IndexOf(LongWord[i]) >= 0)
                    {
                        content = content.Replace(LongWord[i], LongWord[i].Replace(' ', '_'));
                    }
                }
            }
            return content;
        }
        /// <summary>
        /// Plain substring replacements in a fixed order; for example "50%" becomes "50/100.0".
        /// </summary>
        public string Symbol(string cmd)
        {
            cmd = cmd.Replace("chia", "/");
            // Only an x standing alone is the times sign; the letter inside a word stays.
            cmd = System.Text.RegularExpressions.Regex.Replace(cmd, @"(?<!\p{L})x(?!\p{L})", "*");
            cmd = cmd.Replace("nhân", "*");
            cmd = cmd.Replace("lần", "*");
            cmd = cmd.Replace("mũ", "^");
            cmd = cmd.Replace("cộng", "+");
            cmd = cmd.Replace("trừ", "-");
            cmd = cmd.Replace("mở ngoặc", "(");
            cmd = cmd.Replace("đóng ngoặc", ")");
            cmd = cmd.Replace("%", "/100.0");
            return cmd;
        }
        /// <summary>
        /// Each F._Chuso entry is replaced, in index order, by its index written as a digit.
        /// </summary>
        public string Number(string cmd)
        {
            for (int i= 0; i < F._Chuso.Length; i++)
            {
                cmd = cmd.Replace(F._Chuso[i], "" + i);
            }           
            return cmd;
        }
        /// <summary>
        /// Stores the bytes in Cache.Res under one of 20 names, ggvoice0.mp3 to ggvoice19.mp3,
        /// replacing the old entry; the 21st clip reuses ggvoice0.mp3.
        /// </summary>
        public string Mp3(string content)
        {
            byte[] voice = F.GoogleVoiceBytes(content);
            string name = "ggvoice" + mp3i + ".mp3";
            mp3i = (mp3i + 1) % 20;
            if (Cache.Res.ContainsKey(name))
            {
                Cache.Res.Remove(name);
            }
            Cache.Res.Add(name, voice);
            return name;
        }
        /// <summary>
        /// Shares the mp3i counter with Mp3, so both draw from one set of names.
        /// </summary>
        public string Mp3En(string content)
        {
            byte[] voice = F.GoogleVoiceBytesEn(content);
            string name = "ggvoice" + mp3i + ".mp3";
            mp3i = (mp3i + 1) % 20; 
            if (Cache.Res.ContainsKey(name))
            {
                Cache.Res.Remove(name);
            }
            Cache.Res.Add(name, voice);
            return name;
        }
        int mp3i = 0;
        /// <summary>
        /// True when the last words of content equal check in order; an empty check or one longer
        /// than content gives false.
        /// </summary>
        public bool EndWith(List<string> content, string[] check)
        {
            if (check.Length < 1 || content.Count < check.Length)
            {
                return false;
            }
            for (int i = 0; i < check.Length; i++)
            {
                if (content[content.Count - check.Length + i] != check[i])
                {
                    return false;
                }
            }
            return true;
        }
        public bool EndWith(List<string> content, List<string[]> checks)
        {
            for (int i = 0; i < checks.Count; i++)
            {
                if (EndWith(content, checks[i]))
                {
                    return true;
                }
            }
            return false;
        }
        public bool StartWith(List<string> content, string[] check)
        {
            if (check.Length < 1 || content.Count < check.Length)
            {
                return false;
            }
            for (int i = 0; i < check.Length; i++)
            {
                if (content[i] != check[i])
                {
                    return false;
                }
            }
            return true;
        }
        public bool StartWith(List<string> content, List<string[]> checks)
        {
            for (int i = 0; i < checks.Count; i++)
            {
                if (StartWith(content, checks[i]))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the index where check first occurs, or -1; for ["x","là","gì"] and ["là","gì"]
        /// it returns 1. j reaches check.Length only when no word mismatched, which is also true
        /// for a one-word check.
        /// </summary>
        public int ContainsPlus(List<string> content, string[] check)
        {
            if (check.Length < 1 || content.Count < check.Length)
            {
                return -1;
            }
            int j = -1;
            for (int i = 0; i <= content.Count - check.Length; i++)
            {
                if(content[i] == check[0])
                {
                    for (j = 1; j < check.Length; j++)
                    {
                        if (content[i+j] != check[j])
                        {
                            break;
                        }
                    }
                    if (j == check.Length)
                    {
                        return i;
                    }
                }                
            }
            return -1;
        }
        /// <summary>
        /// Patterns are tried in list order, and the position of the first one that occurs is
        /// returned, which is not necessarily the earliest position.
        /// </summary>
        public int ContainsPlus(List<string> content, List<string[]> checks)
        {
            for (int i = 0; i < checks.Count; i++)
            {
                int kq = ContainsPlus(content, checks[i]);
                if (kq != -1)
                {
                    return kq;
                }
            }
            return -1;
        }
    }

}

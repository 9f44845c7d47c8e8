/*
 * Data helpers of F1: aggregates over value arrays, list filtering and column selection driven by
 * parsed script blocks (Code.Solve), the page template splitter, and the program's icon.
 *
 * Page templates (ToBstring) are text with tags of the form {word#body}, the body running to the
 * matching '}' (braces inside it nest, quoted text is skipped):
 *   {t#expression}   the value of a script expression, written as it is
 *   {q#expression}   the same value written in double quotes (for script values in a page)
 *   {authen#}, {role#admin}, {source#data.sellanex}, {script#...}, {run#...}, {app#Name},
 *   {get#Name}, {void#Name}, {handle#Name}, {include#page.html}, {themplate#page.html},
 *   {view#page.html?a=1}, {mode#json}
 *                    directives, read by the template runners (WebBase.ContentBuilder, MyApp)
 * Any other brace is plain text, so pages keep their own CSS and script braces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Calnodex.Code;

namespace Calnodex
{
    public static partial class F1
    {
        #region Aggregates

        /// <summary>
        /// The sum of the numbers among the values (numbers written as text count too; other
        /// values are skipped): an int or long when every number is whole, else a decimal.
        /// </summary>
        public static object Sum(object[] values)
        {
            decimal total = 0;
            bool whole = true;
            if (values != null)
            {
                foreach (object v in values)
                {
                    decimal d;
                    if (F.DataToDecimal(v, out d))
                    {
                        total += d;
                        if (!F.DataIsIntegral(v))
                        {
                            whole = false;
                        }
                    }
                }
            }
            if (whole)
            {
                if (total >= int.MinValue && total <= int.MaxValue)
                {
                    return (int)total;
                }
                if (total >= long.MinValue && total <= long.MaxValue)
                {
                    return (long)total;
                }
            }
            return total;
        }

        /// <summary>
        /// The mean of the numbers among the values, as a decimal; null when there is none.
        /// </summary>
        public static object Avg(object[] values)
        {
            decimal total = 0;
            int count = 0;
            if (values != null)
            {
                foreach (object v in values)
                {
                    decimal d;
                    if (F.DataToDecimal(v, out d))
                    {
                        total += d;
                        count++;
                    }
                }
            }
            if (count == 0)
            {
                return null;
            }
            return total / count;
        }

        /// <summary>
        /// The largest value (ordered by F.Compare), nulls left out; null when there is none.
        /// </summary>
        public static object Max(object[] values)
        {
            object best = null;
            if (values != null)
            {
                foreach (object v in values)
                {
                    if (v != null && (best == null || F.Compare(v, best) > 0))
                    {
                        best = v;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The smallest value (ordered by F.Compare), nulls left out; null when there is none.
        /// </summary>
        public static object Min(object[] values)
        {
            object best = null;
            if (values != null)
            {
                foreach (object v in values)
                {
                    if (v != null && (best == null || F.Compare(v, best) < 0))
                    {
                        best = v;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// How many different values there are, nulls left out.
        /// </summary>
        public static object Kind(object[] values)
        {
            Dictionary<object, bool> seen = new Dictionary<object, bool>();
            if (values != null)
            {
                foreach (object v in values)
                {
                    if (v != null && !seen.ContainsKey(v))
                    {
                        seen.Add(v, true);
                    }
                }
            }
            return seen.Count;
        }

        #endregion

        #region Lists by script blocks

        /// <summary>
        /// The rows for which every condition of the block is true, e.g. list(age>30, name!="x").
        /// An empty block keeps every row.
        /// </summary>
        public static Objs Filter(Objs list, Block condition)
        {
            if (list == null || condition == null || condition.Childs == null || condition.Childs.Count == 0)
            {
                return list;
            }
            object current = F.Current;
            Objs result = new Objs();
            result.Names = list.Names;
            try
            {
                Solve solve = new Solve();
                List<List<object>> commands = solve.BreakCommand(condition);
                foreach (Obj o in list)
                {
                    bool keep = true;
                    foreach (List<object> command in commands)
                    {
                        object r = solve.RunOne(o, command);
                        if (r == null || !r.Equals(true))
                        {
                            keep = false;
                            break;
                        }
                    }
                    if (keep)
                    {
                        result.Add(o);
                    }
                }
            }
            finally
            {
                F.Current = current;
            }
            return result;
        }

        /// <summary>
        /// Columns chosen by a block, as F.ToColumns does for text: (name, price*qty as total,
        /// Sum(price) as sum). With an aggregate the rows are grouped by the other columns.
        /// </summary>
        public static Objs ToColumns1(Objs list, Block columns)
        {
            return F1BlockSelect(list, columns, false);
        }

        /// <summary>
        /// Groups the rows by the plain columns of the block, computing its aggregates for each
        /// group; each group row keeps its rows as Childs.
        /// </summary>
        public static Objs Group2(Objs list, Block columns)
        {
            return F1BlockSelect(list, columns, true);
        }

        static Objs F1BlockSelect(Objs list, Block columns, bool group)
        {
            if (list == null || columns == null || columns.Childs == null || columns.Childs.Count == 0)
            {
                return list;
            }
            List<string> names = new List<string>();
            List<string> aggregates = new List<string>();
            List<Func<Obj, object>> getters = new List<Func<Obj, object>>();
            List<List<object>> commands = new Solve().BreakCommand(columns);
            foreach (List<object> command in commands)
            {
                List<object> expression = command;
                string name = null;
                int n = command.Count;
                if (n >= 3 && command[n - 2] is Block && command[n - 2].ToString() == "as")
                {
                    name = command[n - 1].ToString();
                    expression = command.GetRange(0, n - 2);
                }
                StringBuilder text = new StringBuilder();
                foreach (object part in expression)
                {
                    text.Append(part.ToString());
                }
                if (name == null || name.Length == 0)
                {
                    name = text.ToString().Replace('(', '_').Replace(')', '_').Replace('\'', '_').Replace('"', '_');
                }
                string aggregate = "";
                List<object> valueCommand = expression;
                bool countAll = false;
                if (expression.Count == 1 && expression[0] is Block)
                {
                    Block f = F1FunctionBlock((Block)expression[0]);
                    if (f != null && F.DataIsAggregate(f.Name) && f.Childs != null && f.Childs.Count > 0)
                    {
                        aggregate = f.Name;
                        Block args = f.Childs[0];
                        if (args.Childs == null || args.Childs.Count == 0)
                        {
                            countAll = true;
                        }
                        else
                        {
                            List<List<object>> inner = new Solve().BreakCommand(args);
                            if (inner.Count == 0 || (inner[0].Count == 1 && inner[0][0] is Token && inner[0][0].ToString() == "*"))
                            {
                                countAll = true;
                            }
                            else
                            {
                                valueCommand = inner[0];
                            }
                        }
                    }
                }
                names.Add(name);
                aggregates.Add(aggregate);
                if (countAll)
                {
                    getters.Add(delegate(Obj o) { return 1; });
                }
                else
                {
                    Solve solve = new Solve();
                    List<object> run = valueCommand;
                    getters.Add(delegate(Obj o) { return solve.RunOne(o, run); });
                }
            }
            object current = F.Current;
            try
            {
                return F.DataSelect(list, names, aggregates, getters, group);
            }
            finally
            {
                F.Current = current;
            }
        }

        /// <summary>
        /// The function call a block stands for: the block itself, or the one call an
        /// expression block wraps; null for anything else.
        /// </summary>
        static Block F1FunctionBlock(Block b)
        {
            if (b.Type == BlockType.Function)
            {
                return b;
            }
            if (b.Type == BlockType.Expression && b.Childs != null && b.Childs.Count == 1 && b.Childs[0].Type == BlockType.Function)
            {
                return b.Childs[0];
            }
            return null;
        }

        #endregion

        #region Page templates

        static readonly string[] F1TemplateModes = new string[] { "authen", "role", "source", "script", "run", "app", "get", "void", "handle", "include", "themplate", "view", "mode" };

        /// <summary>
        /// Index of the '}' that closes a tag whose body starts at start; -1 when none does.
        /// </summary>
        static int F1TagEnd(string content, int start)
        {
            int depth = 0;
            for (int i = start; i < content.Length; i++)
            {
                char c = content[i];
                if (c == '"' || c == '\'')
                {
                    int j = i + 1;
                    while (j < content.Length && content[j] != c)
                    {
                        if (content[j] == '\\')
                        {
                            j++;
                        }
                        j++;
                    }
                    if (j >= content.Length)
                    {
                        return -1;
                    }
                    i = j;
                }
                else if (c == '{')
                {
                    depth++;
                }
                else if (c == '}')
                {
                    if (depth == 0)
                    {
                        return i;
                    }
                    depth--;
                }
            }
            return -1;
        }

        /// <summary>
        /// Cuts a page template into its pieces: text, {t#...}/{q#...} expressions and
        /// {word#...} directives (see the top of this file).
        /// </summary>
        public static List<F0.Bstring> ToBstring(string content)
        {
            List<F0.Bstring> list = new List<F0.Bstring>();
            if (content == null)
            {
                return list;
            }
            StringBuilder text = new StringBuilder();
            int i = 0;
            while (i < content.Length)
            {
                char c = content[i];
                if (c == '{')
                {
                    int j = i + 1;
                    while (j < content.Length && ((content[j] >= 'a' && content[j] <= 'z') || (content[j] >= 'A' && content[j] <= 'Z')))
                    {
                        j++;
                    }
                    if (j > i + 1 && j < content.Length && content[j] == '#')
                    {
                        string word = content.Substring(i + 1, j - i - 1).ToLower();
                        if (word == "t" || word == "q" || Array.IndexOf(F1TemplateModes, word) >= 0)
                        {
                            int end = F1TagEnd(content, j + 1);
                            if (end > 0)
                            {
                                if (text.Length > 0)
                                {
                                    F0.Bstring plain = new F0.Bstring();
                                    plain.Content = text.ToString();
                                    list.Add(plain);
                                    text.Length = 0;
                                }
                                string body = content.Substring(j + 1, end - j - 1);
                                F0.Bstring b = new F0.Bstring();
                                if (word == "t")
                                {
                                    b.Type = 1;
                                    b.Content = body.Trim();
                                }
                                else if (word == "q")
                                {
                                    b.Type = 2;
                                    b.Content = body.Trim();
                                }
                                else
                                {
                                    b.Mode = word;
                                    b.Content = word == "script" ? body : body.Trim();
                                }
                                list.Add(b);
                                i = end + 1;
                                continue;
                            }
                        }
                    }
                }
                text.Append(c);
                i++;
            }
            if (text.Length > 0)
            {
                F0.Bstring plain = new F0.Bstring();
                plain.Content = text.ToString();
                list.Add(plain);
            }
            return list;
        }

        #endregion

        #region Icon

        static Icon _MyIcon;

        /// <summary>
        /// The program's icon: icon.ico in CF.PathResource when it is shipped there, else a plain
        /// blue window-like square drawn here.
        /// </summary>
        public static Icon MyIcon()
        {
            if (_MyIcon == null)
            {
                string path = "icon.ico";
                try
                {
                    path = F.DataLocalPath(Path.Combine(F.DataLocalPath(CF.PathResource), "icon.ico"));
                    if (File.Exists(path))
                    {
                        _MyIcon = new Icon(path);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("MyIcon " + path + ": " + e.Message);
                }
                if (_MyIcon == null)
                {
                    _MyIcon = new Icon(new MemoryStream(F1PlainIcon()));
                }
            }
            return _MyIcon;
        }

        /// <summary>
        /// The bytes of a 32x32, 32-bit .ico file: a blue square with a darker edge and a white
        /// pane, as in a window.
        /// </summary>
        static byte[] F1PlainIcon()
        {
            const int size = 32;
            int pixels = size * size * 4;
            int mask = size * 4;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // ICONDIR and its one entry
            w.Write((short)0);
            w.Write((short)1);
            w.Write((short)1);
            w.Write((byte)size);
            w.Write((byte)size);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((short)1);
            w.Write((short)32);
            w.Write(40 + pixels + mask);
            w.Write(6 + 16);
            // BITMAPINFOHEADER: the height counts the colour rows and the mask rows
            w.Write(40);
            w.Write(size);
            w.Write(size * 2);
            w.Write((short)1);
            w.Write((short)32);
            w.Write(0);
            w.Write(pixels + mask);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            // Colour rows, bottom row first, as blue, green, red, alpha
            for (int y = size - 1; y >= 0; y--)
            {
                for (int x = 0; x < size; x++)
                {
                    byte r = 0x2B;
                    byte g = 0x6C;
                    byte b = 0xB0;
                    if (x < 2 || y < 2 || x >= size - 2 || y >= size - 2)
                    {
                        r = 0x1A;
                        g = 0x40;
                        b = 0x70;
                    }
                    else if (x >= 6 && x < size - 6 && y >= 10 && y < size - 6)
                    {
                        r = 0xFF;
                        g = 0xFF;
                        b = 0xFF;
                    }
                    w.Write(b);
                    w.Write(g);
                    w.Write(r);
                    w.Write((byte)0xFF);
                }
            }
            // AND mask: every pixel shows
            for (int i = 0; i < mask; i++)
            {
                w.Write((byte)0);
            }
            w.Flush();
            return ms.ToArray();
        }

        #endregion
    }
}

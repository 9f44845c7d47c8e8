/*
 * Pulls elements out of HTML text with regular expressions and turns them into Obj records,
 * strings or table rows. Query(content, query) splits off a comma-separated remainder and a
 * space-separated condition. It then collects elements with GetObjs or GetAutoObjs, keeps those
 * whose condition evaluates to true through Cal.Run, and recurses into each element's "Inner"
 * markup; QueryInfo renders the records as text, markup or opening tags. GetColumnsTH or
 * GetColumnsTD build table header names and store the header height in the static HeaderRow, which
 * GetTableObjs reads afterwards to skip header rows. GetHtmlTableData reads a parsed TagNode tree
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace Calnodex
{
    /// <summary>
    /// Every field is static, so HeaderRow and IsUTF8 set during one call carry over to every later
    /// table read in the process.
    /// </summary>
    public static class HtmlA
    {
        #region 静态变量
        public static string Url = "";
        //当处理Web网页时 获取的网址信息
        public static string Content = "";
        //当处理Web网页时 获取的网页内容
        private const string table_pattern = "<table.*?>(.*?)</table>";
        /// <summary>
        /// All patterns use lazy groups, so a match ends at the nearest closing tag of that name;
        /// GetContents applies them with Singleline so '.' also crosses line breaks.
        /// </summary>
        private const string tr_pattern = "<tr.*?>(.*?)</tr>";
        private const string td_pattern = "<td.*?>(.*?)</td>";
        /// <summary>
        /// Group 1 captures everything between the tag name and the first '&gt;', that is the
        /// attribute text such as " colspan="2"" that the header readers hand to Cal.Run.
        /// </summary>
        private const string td_pro_pattern = "<td(.*?)>";
        private const string th_pattern = "<th.*?>(.*?)</th>";
        private const string th_pro_pattern = "<th(.*?)>";
        private const string a_pattern = "<a href=\"(.*?)\"></a>";
        private const string b_pattern = "<b>(.*?)</b>";
        /// <summary>
        /// Captures from the first '&gt;' to the next "&lt;/", e.g.
        /// "&lt;th&gt;A&lt;b&gt;x&lt;/b&gt;&lt;/th&gt;" gives "A&lt;b&gt;x", which innerText
        /// reduces to "Ax"; it is matched without Singleline, which is why the header readers
        /// replace newlines first.
        /// </summary>
        private const string c_pattern = ">(.*?)</";
        //表头对应的行数
        public static int HeaderRow = 1;
        //网页内容是否为UTF8编码
        public static bool IsUTF8 = false;
        public static WebBrowser Browser;
        #endregion

        /// <summary>
        /// 查询HTML文档中的指定标记返回内容 表格中调用
        /// </summary>
        /// <param name="content">文档内容</param>
        /// <param name="tag">标记名称</param>
        /// <returns>返回内容</returns>
        public static List<string> Query(string content, string tag, string pro)
        {
            // pattern matches a whole element of the given name, and pattern1 captures the
            // attribute text of its opening tag.
            string pattern = "<" + tag + ".*?>(.*?)</" + tag + ">";
            string pattern1 = "<" + tag + "(.*?)>";
            // Case-sensitive, unlike GetObjs, because GetContents passes only Singleline.
            List<string> matches = GetContents(content, pattern);
            // An empty pro returns every matched element unfiltered.
            if (pro.Length > 0)
            {
                List<string> matches1 = new List<string>();
                foreach (string item in matches)
                {
                    Match m = Regex.Match(item, pattern1);
                    
                    // When a condition is given, elements whose opening tag has no attribute text
                    // are dropped, because n is empty and the item never reaches the test.
                    string n = m.Groups[1].Value;
                    if (n.Length > 0)
                    {
                        // The attribute text is first run with Cal.Run into a fresh Obj, then pro
                        // is run against that same Obj; only a result equal to boolean true keeps
                        // the item, and any exception, including a null result, silently drops it.
                        try
                        {
                            Obj obj1 = new Obj();
                            Cal.Run(n, obj1);
                            object obj = Cal.Run(pro, obj1);
                            if (obj.Equals(true))
                            {
                                matches1.Add(item);
                            }
                        }
                        catch { }
                    }
                }
                return matches1;
            }
            return matches;
        }
        /// <summary>
        /// 网络取值
        /// </summary>
        /// <param name="content"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static List<Obj> Query(string content, string query)
        {
            // Example: "div class=='a',span" gives header "div", headerpro "class=='a'" and body
            // "span"; only the first comma splits, so further commas stay in body for the
            // recursive call.
            string header = query;
            string headerpro = "";
            string body = "";
            //用逗号分割取2层或者3层数据
            int idx = query.IndexOf(',');
            // A comma at position 0 is not treated as a separator, so the whole query stays the
            // header.
            if (idx > 0)
            {
                header = query.Substring(0, idx);

                body = query.Substring(idx + 1);
            }
            else
            {
                body = "";
            }
            //分割空格，每个标签还有条件查询
            idx = header.IndexOf(' ');
            // Only the first space separates, so the condition itself may contain spaces.
            if (idx > 0)
            {
                headerpro = header.Substring(idx + 1);
                header = header.Substring(0, idx);
            }
            List<Obj> objs = new List<Obj>();
            //网络查询的一些关键词
            switch (header)
            {
                // These keywords name no tag: GetAutoObjs splits the content into its top-level
                // elements, whatever their names.
                case "tagtext":
                case "text":
                case "html":
                case "*":
                    header = FirstTag(content);
                    objs = GetAutoObjs(content);
                    break;
                default:
                    objs = GetObjs(content, header);
                    break;
            }
            //进行条件筛选 第一层
            if (headerpro.Length > 0)
            {
                List<Obj> objs1 = new List<Obj>();
                foreach (Obj item in objs)
                {
                    // Each record is tested with the condition and kept only if the result is
                    // true; an exception thrown here is not caught and leaves Query.
                    object obj = Cal.Run(headerpro, item);
                    // Writes every tested record to the console.
                    System.Console.WriteLine(item);
                    if (obj.Equals(true))
                    {
                        objs1.Add(item);
                    }
                }
                objs = objs1;
            }
            //进行第二层数据查询
            if (body.Length > 0)
            {
                // The remainder query runs against each kept element's "Inner" markup and all
                // results are concatenated in element order, so "table,tr,td" descends three
                // levels.
                List<Obj> objs2 = new List<Obj>();
                foreach (Obj item in objs)
                {
                    string c = item.GetValue("Inner") as string;
                    List<Obj> objs1 = Query(c, body);
                    objs2.AddRange(objs1);
                }
                return objs2;
            }
            return objs;
        }
        /// <summary>
        /// 获取内容中第一个标记的名称
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string FirstTag(string content)
        {
            // Returns the name after the first '<' up to a space, '/' or '>', e.g. "<div
            // class='a'>" gives "div" and "x<br/>" gives "br"; a closing tag such as "</p>" gives
            // "" because '/' follows '<' at once, and text with no '<' also gives "".
            int idx = content.IndexOf('<');
            if (idx >= 0)
            {
                int idx1 = idx;
                // The scan starts on the '<' itself, which is not a stop character, and runs to
                // the end of the string if no stop character follows.
                while (idx < content.Length && " />".IndexOf(content[idx]) == -1)
                {
                    idx++;
                }
                return content.Substring(idx1 + 1, idx - idx1 - 1);
            }
            return "";
        }

        /// <summary>
        /// 查询网络信息
        /// </summary>
        /// <param name="content"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static List<string> QueryInfo(string content, string query)
        {
            // The query's ending picks the output form, e.g. "div,text" recurses with "text" to
            // collect the top-level elements inside every div and then yields their tag-stripped
            // text.
            List<Obj> objs = Query(content, query);
            List<string> clist = new List<string>();
            //当前查询的数据是标签的纯文本模式 也包括tagtext
            if (query.EndsWith("tagtext"))
            {
                // Tested before the "text" branches because "tagtext" also ends with "text"; the
                // opening tag is kept as written and the stripped rest appended, e.g. "<a
                // href='x'>Go <b>now</b></a>" becomes "<a href='x'>Go now".
                foreach (Obj item in objs)
                {
                    string c = item.GetValue("Content") as string;
                    int i = c.IndexOf('>');
                    string tag = content;
                    if (i > 0)
                    {
                        tag = c.Substring(0, i + 1);
                        string c1 = c.Substring(i + 1);
                        if (c1.Length > 0)
                        {
                            tag += innerText(c1);
                        }
                    }
                    clist.Add(tag);
                }
            }
            //纯文本
            else if (query == "text")
            {
                clist.Add(innerText(Content).Trim());
            }
            else if (query.EndsWith("text"))
            {
                foreach (Obj item in objs)
                {
                    string c = item.GetValue("Content") as string;
                    // Tags are removed by innerText, then surrounding whitespace, spaces included,
                    // is trimmed.
                    clist.Add(innerText(c).Trim());
                }
            }
            //html类型
            else if (query.EndsWith("html"))
            {
                foreach (Obj item in objs)
                {
                    string c = item.GetValue("Content") as string;
                    // Returns the full element markup, opening and closing tags included, only
                    // trimmed.
                    clist.Add(c.Trim());
                }
            }
            //标签类型
            else
            {
                // Yields the opening tag plus the first tag inside it, e.g. "<ul
                // id='m'><li>a</li></ul>" gives "<ul id='m'><li>"; when text reaches a closing tag
                // first, as in "<p>hi</p>", FirstTag returns "" and only "<p>" is added.
                foreach (Obj item in objs)
                {
                    string c = item.GetValue("Content") as string;
                    int i = c.IndexOf('>');
                    string tag = content;
                    if (i > 0)
                    {
                        tag = c.Substring(0, i + 1);
                        string c1 = c.Substring(i + 1);
                        //继续向内解析为文本
                        if (c1.Length > 0)
                        {
                            string ftag = FirstTag(c1);
                            if (ftag.Length > 0)
                            {
                                tag = tag + "<" + FirstTag(c1) + ">";
                            }
                        }
                    }
                    clist.Add(tag);
                }
            }
            return clist;
        }
        private static List<string> GetContents(string input, string pattern)
        {
            // Returns the whole matched text, not the capture group, in document order; Singleline
            // lets '.' span line breaks, matching is case-sensitive, and no match gives an empty
            // list.
            MatchCollection matches = Regex.Matches(input, pattern, RegexOptions.Singleline);
            List<string> clist = new List<string>();
            foreach (Match item in matches)
            {
                clist.Add(item.Value);
            }
            return clist;
        }
        /// <summary>
        /// Cuts the content into consecutive elements from the front: each step takes the first tag
        /// name, finds the first "&lt;/name&gt;" (or "/&gt;" for input and br), slices through that
        /// close tag and hands the slice to GetObjs.
        /// </summary>
        private static List<Obj> GetAutoObjs(string content)
        {
            string part = "";
            string body = content;
            string tag = FirstTag(body);
            string end = "</" + tag + ">";
            if (IsSingleTag(tag))
            {
                end = "/>";
            }
            int idx = 0;
            idx = body.IndexOf(end);
            List<Obj> objs = new List<Obj>();
            part = body;
            // Stops when the close marker is missing or at position 0, when the next '<' opens a
            // closing tag so FirstTag returns "", or when nothing is left; text after the last
            // element is ignored.
            while (idx > 0 && tag.Length > 0 && body.Length > 0)
            {
                // The slice runs through the close marker, e.g. "<p>a</p><b>c</b>" with idx 4
                // gives the 8-character slice "<p>a</p>" and leaves "<b>c</b>"; text before the
                // next '<' stays at the front of the following slice.
                part = body.Substring(0, idx + end.Length);
                body = body.Substring(part.Length);
                objs.AddRange(GetObjs(part, tag));
                tag = FirstTag(body);
                end = "</" + tag + ">";
                if (IsSingleTag(tag))
                {
                    end = "/>";
                }
                idx = body.IndexOf(end);
            }
            return objs;
        }
        /// <summary>
        /// Only input and br are treated as self-closing; every other name is expected to have a
        /// separate close tag.
        /// </summary>
        private static bool IsSingleTag(string tag)
        {
            switch (tag)
            {
                case "input":
                case "br":
                    return true;
            }
            return false;
        }
        private static List<Obj> GetObjs(string content, string tag)
        {
            bool issigle = IsSingleTag(tag);
            // For input and br the whole "<tag .../>" is matched and group 1 holds its attributes;
            // for other tags group 1 holds the inner markup and a second match extracts the
            // opening tag's attributes.
            string pattern = issigle ? "<" + tag + "(.*?)/>" : "<" + tag + ".*?>(.*?)</" + tag + ">";
            string pattern1 = issigle ? "<" + tag + "(.*?)/>" : "<" + tag + "(.*?)>";
            // IgnoreCase lets "DIV" match a query for "div"; Singleline lets elements span lines.
            MatchCollection matches = Regex.Matches(content, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            List<Obj> oblist = new List<Obj>();
            foreach (Match item in matches)
            {
                Obj ob = new Obj(F.Unique());
                // Each record carries Tag, Content (the full element), Inner (only for tags that
                // are not self-closing) and Pro (the raw attribute text).
                ob.SetValue("Tag", tag);
                ob.SetValue("Content", item.Value);
                if (!issigle)
                {
                    ob.SetValue("Inner", item.Groups[1].Value);
                }
                Match m = Regex.Match(item.Value, pattern1);
                string n = m.Groups[1].Value;
                ob.SetValue("Pro", n);
                if (n.Length > 0)
                {
                    // Errors from Cal.Run over the attribute text are swallowed, so such an
                    // element is still returned with its other fields.
                    try
                    {
                        Cal.Run(n, ob);
                    }
                    catch { }
                }
                oblist.Add(ob);
            }
            return oblist;
        }
        #region 获取表格中的值
        public static Objs GetTableObjs(string content)
        {
            Objs rowdata = new Objs();
            // Header names come first, from th cells or otherwise from td cells; both calls also
            // set HeaderRow, which the loop below uses as its first data row.
            string[] columns = GetColumnsTH(content);
            if (columns.Length == 0)
            {
                columns = GetColumnsTD(content);
            }
            int row = 0;
            int head = HeaderRow;

            List<string> matches = GetContents(content, tr_pattern);
            int r1 = 1;
            try
            {
                //处理数据
                for (int i = head; i < matches.Count; i++)
                {
                    string item = matches[i];
                    string gpattern = td_pattern;
                    string cpattern = ">(.*?)</td>";
                    // Cells written as "<th " with attributes are renamed so td_pattern picks them
                    // up as data cells; a row of bare <th> cells is read from the row as written.
                    item = item.Replace("<th ", "<td ").Replace("</th>", "</td>");
                    List<string> ths = GetContents(item, gpattern);
                    if (ths.Count == 0)
                    {
                        gpattern = th_pattern;
                        cpattern = ">(.*?)</th>";
                        ths = GetContents(matches[i], gpattern);
                    }
                    // Records are named by a running count padded to six digits, e.g. the twelfth
                    // data row becomes "I000012".
                    Obj ob = new Obj("I" + r1.ToString().PadLeft(6, '0'));
                    row = 0;
                    foreach (string item1 in ths)
                    {
                        // Each cell's text is cut out by cpattern, stripped of tags, re-decoded
                        // when IsUTF8 is set and trimmed, then stored under the column at the same
                        // position.
                        Match c = Regex.Match(item1, cpattern);
                        string d1 = Utf8ToUnicode(innerText(c.Groups[1].Value)).Trim();
                        // Cells past the last header column are left out.
                        if (row == columns.Length) break;
                        ob.SetValue(columns[row], d1);

                        row++;
                    }
                    rowdata.AddObj(ob);
                    r1++;
                }
            }
            catch { }
            // With no data rows, one record named "Temp" is added with every column set to 0, so
            // the result still lists all columns.
            if (rowdata.Count == 0)
            {
                Obj o = new Obj("Temp");
                for (int i = 0; i < columns.Length; i++)
                {
                    o.SetValue(columns[i], 0);
                }
                rowdata.AddObj(o);


            }
            return rowdata;
        }
        /// <summary>
        /// Reads header names from th cells, starting at the first tr and continuing while rowspans
        /// extend the header; text from lower rows is appended to the column it falls under.
        /// </summary>
        public static string[] GetColumnsTH(string content)
        {
            int cols = 0;
            //列名
            List<string> cc = new List<string>();

            //时间rowspan来记录
            List<int> rr = new List<int>();
            // Reset before reading, so a table with no tr still reports a header height of 1.
            HeaderRow = 1;
            List<string> matches = GetContents(content, tr_pattern);
            int row = 0;
            // Number of tr rows that belong to the header; each row adds its largest rowspan minus
            // one.
            int rowmax = 1;
            bool first = true;
            //处理数据
            while (matches.Count > row && row < rowmax)
            {
                List<string> ths = GetContents(matches[row], th_pattern);
                //合并行
                int maxrowspan = 0;
                cols = 0;

                foreach (string item in ths)
                {
                    // Newlines become spaces because c_pattern is matched without Singleline and
                    // could not otherwise cross them.
                    Match c = Regex.Match(item.Replace('\n', ' ').Replace('\r', ' '), c_pattern);
                    Match c1 = Regex.Match(item, th_pro_pattern);
                    string d1 = Utf8ToUnicode(innerText(c.Groups[1].Value));
                    if (first)
                    {
                        // The first row defines the columns; rr keeps, per column, how many more
                        // rows a rowspan still covers.
                        cc.Add(d1);
                        rr.Add(0);
                    }
                    else
                    {
                        // In later rows, columns still covered by a rowspan are skipped and their
                        // counters counted down, so the cell lands in the next free column.
                        while (cols < rr.Count && rr[cols] > 0)
                        {
                            rr[cols]--;
                            cols++;
                        }
                        if (cc[cols] == null)
                        {
                            cc[cols] = "";
                        }
                        // Lower-row text is appended with no separator.
                        cc[cols] = cc[cols] + d1;
                    }
                    //属性操作
                    string pp = c1.Groups[1].Value;
                    Obj obj1 = new Obj();
                    if (pp.Length > 0)
                    {
                        Cal.Run(pp, obj1);
                        if (obj1.Field.ContainsKey("colspan"))
                        {
                            // Extra columns covered by colspan; in the first row they are added as
                            // null placeholders, in later rows cols only moves past them.
                            int colspan = F.ToInt(obj1.GetValue("colspan").ToString()) - 1;
                            //扩展变化合并
                            if (colspan > 0)
                            {
                                if (first)
                                {
                                    cc.AddRange(new string[colspan]);
                                    rr.AddRange(new int[colspan]);
                                }
                                //获取当前行
                                cols += colspan;
                            }
                        }
                        if (obj1.Field.ContainsKey("rowspan"))
                        {
                            int rowspan = F.ToInt(obj1.GetValue("rowspan").ToString()) - 1;
                            if (rowspan > 0)
                            {
                                // Example: first row "<th rowspan=2>Name</th><th
                                // colspan=2>Score</th>" and second row
                                // "<th>Math</th><th>Art</th>", with those attributes in obj1, give
                                // [Name, Score, null], rr [1,0,0] and rowmax 2; then Name's
                                // counter is used up, Math joins Score as "ScoreMath" and Art
                                // fills the placeholder, so the result is [Name, ScoreMath, Art]
                                // with HeaderRow 2.
                                maxrowspan = Math.Max(maxrowspan, rowspan);
                                rr[cols] = rowspan;
                            }
                        }
                    }

                    cols++;
                }
                rowmax=rowmax+maxrowspan;
                row = row + 1;
                first = false;
            }
            // Exposes the header height for GetTableObjs; data rows start at this tr index.
            HeaderRow = rowmax;
            //处理没有没有第一行的情况
            for (int i = 0; i < cc.Count; i++)
            {
                // Placeholders never filled by a lower row are named "null" plus their index, e.g.
                // "null2".
                if (cc[i] == null)
                {
                    cc[i] = "null" + i;
                }
            }
            return cc.ToArray();
        }
        /// <summary>
        /// Same algorithm as GetColumnsTH over td cells; used when the first row has no th, so the
        /// first tr becomes the header and HeaderRow is at least 1.
        /// </summary>
        public static string[] GetColumnsTD(string content)
        {
            int cols = 0;
            //列名
            List<string> cc = new List<string>();
            //时间rowspan来记录
            List<int> rr = new List<int>();
            HeaderRow = 1;
            List<string> matches = GetContents(content, tr_pattern);
            int row = 0;
            //只有一行 相当于没有
            int rowmax = 1;
            bool first = true;
            //处理数据
            while (matches.Count > row && row < rowmax)
            {
                List<string> tds = GetContents(matches[row], td_pattern);
                //合并行
                int maxrowspan = 0;
                cols = 0;
                foreach (string item in tds)
                {
                    Match c = Regex.Match(item.Replace('\n', ' ').Replace('\r', ' '), c_pattern);
                    Match c1 = Regex.Match(item, td_pro_pattern);
                    string d1 = Utf8ToUnicode(innerText(c.Groups[1].Value));
                    if (first)
                    {
                        cc.Add(d1);
                        rr.Add(0);
                    }
                    else
                    {
                        while (cols < rr.Count && rr[cols] > 0)
                        {
                            rr[cols]--;
                            cols++;
                        }
                        if (cc[cols] == null)
                        {
                            cc[cols] = "";
                        }
                        cc[cols] = cc[cols] + d1;
                    }
                    //属性操作
                    string pp = c1.Groups[1].Value;
                    Obj obj1 = new Obj();
                    if (pp.Length > 0)
                    {
                        Cal.Run(pp, obj1);
                        if (obj1.Field.ContainsKey("colspan"))
                        {
                            int colspan = F.ToInt(obj1.GetValue("colspan").ToString()) - 1;
                            //扩展变化合并
                            if (colspan > 0)
                            {
                                if (first)
                                {
                                    cc.AddRange(new string[colspan]);
                                    rr.AddRange(new int[colspan]);
                                }
                                //获取当前行
                                cols += colspan;

                            }
                        }
                        if (obj1.Field.ContainsKey("rowspan"))
                        {
                            int rowspan = F.ToInt(obj1.GetValue("rowspan").ToString()) - 1;
                            if (rowspan > 0)
                            {
                                maxrowspan = Math.Max(maxrowspan, rowspan);
                                rr[cols] = rowspan;
                            }
                        }
                    }

                    cols++;
                }
                rowmax = rowmax + maxrowspan;
                row = row + 1;
                first = false;
            }
            HeaderRow = rowmax;
            //处理没有没有第一行的情况
            for (int i = 0; i < cc.Count; i++)
            {
                if (cc[i] == null)
                {
                    cc[i] = "null" + i;
                }
            }
            return cc.ToArray();
        }

        /// <summary>
        /// WEB编码转换
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static string Utf8ToUnicode(string content)
        {
            // When IsUTF8 is set, the text is turned back into bytes with Encoding.Default, the
            // system ANSI code page on .NET Framework, and those bytes are decoded as UTF-8,
            // recovering UTF-8 text that was read as ANSI; otherwise the text is returned
            // unchanged.
            if (IsUTF8)
            {
                byte[] bytes = Encoding.Default.GetBytes(content);
                return Encoding.UTF8.GetString(bytes);
            }
            return content;
        }
        #endregion

        /// <summary>
        /// 去除内容中HTML标记
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static string innerText(string content)
        {
            // Drops everything from '<' through the next '>', brackets included, e.g. "<b>Hi</b>
            // there" gives "Hi there"; entities are not decoded, a stray '<' hides text up to the
            // next '>', and only carriage returns, newlines and tabs are trimmed from the ends.
            StringBuilder info = new StringBuilder();
            bool isin = false;
            for (int i = 0; i < content.Length; i++)
            {
                //开始标记
                if (content[i] == '<')
                {
                    isin = true;
                    continue;
                }
                //结束标记
                if (content[i] == '>')
                {
                    isin = false;
                    continue;
                }
                //非标记字母
                if (!isin)
                {
                    info.Append(content[i]);
                }
            }
            return info.ToString().Trim(new char[] { '\r', '\n', '\t' });
        }
        #region Html表格处理
        /// <summary>
        /// Builds records from a parsed table: the first tr gives column names, further header rows
        /// implied by rowspan add to them, and each remaining tr becomes one record; returns null
        /// when the table has no children or no tr rows.
        /// </summary>
        public static Objs GetHtmlTableData(TagNode table)
        {
            if (table.Childs.Count > 0)
            {
                // Header height, the largest rowspan in the first row and at least 1.
                int rowspent = 1;
                int cs1 = 0;
                Objs tr = F.HtmlQuery(table.Childs, "tr");
                if (tr.Count == 0) return null;
                //必须第一行
                TagNode rowd = tr[cs1] as TagNode;
                //标题头
                List<string> iscolums = new List<string>();
                //已经结束的头
                List<int> done = new List<int>();
                //循环行对应列
                for (int i = 0; i < rowd.Childs.Count; i++)
                {
                    TagNode th = rowd.Childs[i] as TagNode;
                    //行合并 需要继续处理标签
                    int rowspan = th.GetProNum("rowspan");
                    //最大行数 视为表头长度
                    rowspent = Math.Max(rowspent, rowspan);
                    //宽度值合并
                    int colspan = th.GetProNum("colspan");
                    //处理标题
                    string stitle = F.EatSameChar(innerText(th.Body).Replace(' ', '_').Replace("\r", "").
                             Replace('\n', '_').Replace('(', '_').Replace(')', '_'), "_");
                    //当没有表头的时候进行处理
                    if (stitle == "")
                    {
                        // Untitled cells are named by position, e.g. the third cell becomes "n2".
                        stitle = "n" + i;
                    }
                    // A colspan of 0 counts as one column; a larger colspan repeats the title for
                    // each covered column so data cells line up by position, and done keeps each
                    // column's rowspan.
                    if (colspan == 0)
                    {
                        iscolums.Add(stitle.Trim());
                        done.Add(rowspan);
                    }
                    else
                    {
                        for (int k = 0; k < colspan; k++)
                        {
                            iscolums.Add(stitle.Trim());
                            done.Add(rowspan);
                        }
                    }

                }
                //合并相同属性标签
                int jumprow = 0;

                //开始获取行
                cs1++;
                // Reads the remaining header rows: with rowspent 2 only the tr at index 1 is read,
                // leaving cs1 at 2, the first data row.
                for (int n = cs1 + rowspent - 1; cs1 < n; cs1++)
                {
                    rowd = tr[cs1] as TagNode;
                    jumprow = 0;
                    for (int j1 = 0; j1 < rowd.Childs.Count; j1++)
                    {
                        //获取单行
                        TagNode th = rowd.Childs[j1] as TagNode;
                        int colspan = th.GetProNum("colspan");
                        string text1 = innerText(th.Body);
                        //处理上标
                        if (done[j1] > 1)
                        {
                            while (j1 < rowd.Childs.Count && done[j1] > 1)
                            {
                                done[j1]--;
                                jumprow++;
                                j1++;
                            }
                            j1--;
                            j1 = Math.Max(0, j1);
                        }
                        iscolums[j1 + jumprow] = iscolums[j1 + jumprow] + " " + text1.Trim();
                        if (colspan > 1)
                        {
                            j1 = j1 + colspan - 1;
                        }
                    }
                }
                Objs result = new Objs();
                //行号
                int row = 1;
                // When every tr was a header row, one record "1" with each column set to 0 is
                // returned and Names is set to the column list.
                if (cs1 == tr.Count && iscolums.Count > 0)
                {
                    Obj o = new Obj(row.ToString());
                    foreach (string item in iscolums)
                    {
                        o.Set(item, 0);
                    }
                    result.AddObj(o);
                    result.Names = iscolums;
                }

                //取数据
                while (cs1 < tr.Count)
                {
                    try
                    {
                        rowd = tr[cs1] as TagNode;
                        Obj o1 = new Obj(row.ToString());
                        jumprow = 0;
                        for (int j = 0; j < rowd.Childs.Count; j++)
                        {
                            //获取单行
                            TagNode td = rowd.Childs[j] as TagNode;
                            int colspan = td.GetProNum("colspan");
                            // Names follow cell position plus jumprow, which grows by colspan
                            // minus one, so a data cell spanning three columns shifts later cells
                            // two names right.
                            string name = iscolums[j + jumprow];
                            //获取值
                            string value = innerText(td.Body);
                            //表格的A获取Valu值
                            if (value.Length == 0 && td.Childs != null && td.Childs.Count > 0)
                            {
                                Obj a = td.Childs[0];
                                if (a.GetValue("href") != null)
                                {
                                    value = a.GetValue("href").ToString();
                                }
                                else if (a.GetValue("src") != null)
                                {
                                    value = a.GetValue("src").ToString();
                                }
                            }
                            // Cells whose opening tag text contains "right" after its first
                            // character are stored as decimal when decimal.TryParse accepts them
                            // under the current culture, e.g. "12.5" becomes 12.5m; otherwise the
                            // text is kept.
                            if (td.Head.IndexOf("right") > 0)
                            {
                                decimal dc = 0;
                                if (decimal.TryParse(value, out dc))
                                {
                                    o1.SetValue(name, dc);
                                }
                                else
                                {
                                    o1.SetValue(name, value);
                                }
                            }
                            else
                            {
                                o1.SetValue(name, value);
                            }

                            //跳越值
                            if (colspan > 1)
                            {
                                jumprow = jumprow + colspan - 1;
                            }
                        }
                        row++;
                        result.AddObj(o1);
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine(ee.Message);
                    }
                    cs1++;

                }

                result.ClearMode();
                return result;
            }
            return null;
        }
        #endregion
    }
}

/*
 * F's web members: what the web server (WebBase, WebFunc, AppGet) calls on F. HTML tables and
 * script arrays of a list, a pivot with totals, the server's config run as a script, text file
 * helpers (UTF-8 mark, appended lines, next free name, byte compare), downloads into a folder,
 * a .docx mail merge, picture filters for the image queries (tint, colour removal, hue, title,
 * frame), QR codes (the NuGet package QRCoder), mail with attachments and the query page's
 * script query.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Calnodex
{
    public static partial class F
    {
        #region Lists as text

        /// <summary>
        /// The list as an HTML table: a header row of its field names, then a row for each item;
        /// attributes go into the table tag as given (" class=\"datatable\"").
        /// </summary>
        public static string ToHtmlTable(Objs list, string attributes)
        {
            return WebHtmlTable(list, attributes, false);
        }

        /// <summary>
        /// As ToHtmlTable, with a first column "key" holding each item's ID.
        /// </summary>
        public static string ToHtmlTableWithKey(Objs list, string attributes)
        {
            return WebHtmlTable(list, attributes, true);
        }

        static string WebHtmlTable(Objs list, string attributes, bool key)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<table" + (attributes ?? "") + ">\r\n<tr>");
            List<string> names = list == null ? new List<string>() : list.GetNames();
            if (key)
            {
                sb.Append("<th>key</th>");
            }
            foreach (string n in names)
            {
                sb.Append("<th>" + HtmlEncode(n) + "</th>");
            }
            sb.Append("</tr>\r\n");
            if (list != null)
            {
                foreach (Obj o in list)
                {
                    sb.Append("<tr>");
                    if (key)
                    {
                        sb.Append("<td>" + HtmlEncode(o.ID ?? "") + "</td>");
                    }
                    foreach (string n in names)
                    {
                        object v = o.GetValue(n);
                        sb.Append("<td>" + HtmlEncode(v == null ? "" : ToViewString(v)) + "</td>");
                    }
                    sb.Append("</tr>\r\n");
                }
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// The list as a script line: "var name = [ ...JSON rows... ];".
        /// </summary>
        public static string ToObjsJs(string name, Objs list)
        {
            return "var " + name + " = " + ToJSONList(list) + ";";
        }

        /// <summary>
        /// A pivot table: rows by the row field(s) ("region" or "region,city"), a column for each
        /// value of col, the value aggregate in the cells (PivotA/PivotB); with total, each row
        /// also gets a "Total" column, the sum of its numeric cells.
        /// </summary>
        public static Objs Pivot1(Objs list, string row, string col, string value, bool total)
        {
            Objs result = row.IndexOf(',') >= 0 ? PivotB(list, row, col, value) : PivotA(list, row, col, value);
            if (total)
            {
                List<string> rows = new List<string>(row.Split(','));
                foreach (Obj o in result)
                {
                    decimal sum = 0;
                    foreach (string n in new List<string>(o.Field.Keys))
                    {
                        object v = o.GetValue(n);
                        if (!rows.Contains(n) && IsNumberType(v))
                        {
                            sum += Convert.ToDecimal(v);
                        }
                    }
                    o.SetValue("Total", sum);
                }
            }
            return result;
        }

        public static List<string> ArrayToStringList(object[] items)
        {
            List<string> list = new List<string>();
            foreach (object o in items)
            {
                list.Add(o == null ? "" : o.ToString());
            }
            return list;
        }

        public static List<object> List(params object[] items)
        {
            return new List<object>(items);
        }

        #endregion

        #region Settings

        /// <summary>
        /// Runs a config text (assignments such as Path="/srv/share"; Guest=false) as a script
        /// against the object, so that each name sets the object's property of that name.
        /// </summary>
        public static void LoadConfig(object target, string config)
        {
            if (config != null && config.Trim().Length > 0)
            {
                Fi.RunAll(config, target);
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// True when the text holds a character outside ASCII, so it must be written as UTF-8.
        /// </summary>
        public static bool IsUnicode(string text)
        {
            foreach (char c in text)
            {
                if (c > 127)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The bytes with the byte-order mark of the encoding in front ("UTF8", "Unicode").
        /// </summary>
        public static byte[] BuildEncodeBytes(byte[] data, string encoding)
        {
            Encoding e = encoding == "UTF8" ? new UTF8Encoding(true) : Encoding.GetEncoding(encoding);
            return Bytes.AddBytes(e.GetPreamble(), data);
        }

        /// <summary>
        /// Appends the bytes as a new line to the file (a line break first when it has text);
        /// a failure is only written to the console.
        /// </summary>
        public static void AppendLineFileSilent(byte[] data, string path)
        {
            try
            {
                bool lineBreak = File.Exists(path) && new FileInfo(path).Length > 0;
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write))
                {
                    if (lineBreak)
                    {
                        fs.Write(NetData.WebLineBreak, 0, 2);
                    }
                    fs.Write(data, 0, data.Length);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("AppendLineFileSilent " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// The name itself while no such file exists, else "name (1).ext", "name (2).ext", ...
        /// the first that is free.
        /// </summary>
        public static string NextFileName(string path)
        {
            string ext = System.IO.Path.GetExtension(path);
            string stem = path.Substring(0, path.Length - ext.Length);
            string name = path;
            for (int i = 1; File.Exists(name); i++)
            {
                name = stem + " (" + i + ")" + ext;
            }
            return name;
        }

        /// <summary>
        /// True when both files exist with the same bytes.
        /// </summary>
        public static bool CompareFile(string path1, string path2)
        {
            if (!File.Exists(path1) || !File.Exists(path2))
            {
                return false;
            }
            byte[] a = File.ReadAllBytes(path1);
            byte[] b = File.ReadAllBytes(path2);
            return a.Length == b.Length && BytesEqual(a, b, 0);
        }

        /// <summary>
        /// The file name with its extension replaced ("a.csv", "sm" gives "a.sm").
        /// </summary>
        public static string ReplaceExt(string fileName, string ext)
        {
            return System.IO.Path.ChangeExtension(fileName, ext);
        }

        /// <summary>
        /// Downloads each address of the text (one a line, or split by spaces or commas) into the
        /// folder under its last path part; gives a line for each, "Downloaded name" or the error.
        /// </summary>
        public static string DownLoad(string urls, string folder)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string u in urls.Split(new char[] { '\r', '\n', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    Uri uri = new Uri(u);
                    string name = uri.Segments[uri.Segments.Length - 1].Trim('/');
                    if (name.Length == 0)
                    {
                        name = "index.html";
                    }
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(uri, System.IO.Path.Combine(folder, Uri.UnescapeDataString(name)));
                    }
                    sb.Append("Downloaded " + name + "\r\n");
                }
                catch (Exception e)
                {
                    sb.Append(u + ": " + e.Message + "\r\n");
                }
            }
            return sb.ToString();
        }

        #endregion

        #region Mail merge

        /// <summary>
        /// The merge fields of a .docx file (MERGEFIELD name, or «name» typed as text), one a line.
        /// </summary>
        public static string DocxMerger(string path)
        {
            List<string> names = new List<string>();
            using (WordprocessingDocument doc = WordprocessingDocument.Open(path, false))
            {
                WebDocxMerge(doc.MainDocumentPart.Document.Body, null, names);
            }
            return string.Join("\r\n", names.ToArray());
        }

        /// <summary>
        /// Writes a copy of the .docx into the sub folder (beside the file) named by the record's
        /// ID, each merge field replaced by the record's value as plain text; gives a link to the
        /// copy. The document is read and written with the DocumentFormat.OpenXml package.
        /// </summary>
        public static string DocxMerger(string path, string folder, Obj record)
        {
            FileInfo fi = new FileInfo(path);
            string dir = System.IO.Path.Combine(fi.DirectoryName, folder);
            Directory.CreateDirectory(dir);
            string output = System.IO.Path.Combine(dir, record.ID + fi.Extension);
            File.Copy(path, output, true);
            using (WordprocessingDocument doc = WordprocessingDocument.Open(output, true))
            {
                WebDocxMerge(doc.MainDocumentPart.Document.Body, record, new List<string>());
                doc.MainDocumentPart.Document.Save();
            }
            return "<a href=\"" + folder + "/" + Uri.EscapeDataString(record.ID + fi.Extension) + "\">" + record.ID + fi.Extension + "</a>";
        }

        static readonly Regex WebMergeInstruction = new Regex("^\\s*MERGEFIELD\\s+(?:\"([^\"]+)\"|([^\\s\\\\]+))", RegexOptions.IgnoreCase);
        static readonly Regex WebMergeText = new Regex("\u00AB(\\w+)\u00BB");

        // Lists the merge fields of the body into names; with a record, also puts the record's value
        // in place of each field: simple fields, complex fields (begin, instruction, separate,
        // result, end runs) and «name» typed as text.
        static void WebDocxMerge(W.Body body, Obj record, List<string> names)
        {
            foreach (W.SimpleField sf in new List<W.SimpleField>(body.Descendants<W.SimpleField>()))
            {
                string name = WebMergeName(sf.Instruction == null ? "" : sf.Instruction.Value, names);
                if (name != null && record != null)
                {
                    sf.InsertBeforeSelf(WebMergeRun(sf.GetFirstChild<W.Run>(), record, name));
                    sf.Remove();
                }
            }
            List<W.Run> runs = new List<W.Run>(body.Descendants<W.Run>());
            int i = 0;
            while (i < runs.Count)
            {
                W.FieldChar begin = runs[i].GetFirstChild<W.FieldChar>();
                if (begin == null || begin.FieldCharType == null || begin.FieldCharType.Value != W.FieldCharValues.Begin)
                {
                    i++;
                    continue;
                }
                // The runs of this field up to its end, the instruction and the first result run.
                StringBuilder instruction = new StringBuilder();
                W.Run firstResult = null;
                bool inResult = false;
                int depth = 0;
                int end = i;
                for (; end < runs.Count; end++)
                {
                    W.FieldChar fc = runs[end].GetFirstChild<W.FieldChar>();
                    if (fc != null && fc.FieldCharType != null)
                    {
                        if (fc.FieldCharType.Value == W.FieldCharValues.Begin)
                        {
                            depth++;
                        }
                        else if (fc.FieldCharType.Value == W.FieldCharValues.End)
                        {
                            depth--;
                            if (depth == 0)
                            {
                                break;
                            }
                        }
                        else if (depth == 1)
                        {
                            inResult = true;
                        }
                    }
                    else if (depth == 1 && !inResult)
                    {
                        foreach (W.FieldCode code in runs[end].Elements<W.FieldCode>())
                        {
                            instruction.Append(code.Text);
                        }
                    }
                    else if (depth == 1 && firstResult == null)
                    {
                        firstResult = runs[end];
                    }
                }
                string name = WebMergeName(instruction.ToString(), names);
                if (name != null && record != null && end < runs.Count)
                {
                    runs[i].InsertBeforeSelf(WebMergeRun(firstResult, record, name));
                    for (int k = i; k <= end; k++)
                    {
                        runs[k].Remove();
                    }
                }
                i = end + 1;
            }
            foreach (W.Text t in body.Descendants<W.Text>())
            {
                string text = t.Text;
                foreach (Match m in WebMergeText.Matches(text))
                {
                    if (!names.Contains(m.Groups[1].Value))
                    {
                        names.Add(m.Groups[1].Value);
                    }
                }
                if (record != null && WebMergeText.IsMatch(text))
                {
                    t.Text = WebMergeText.Replace(text, delegate(Match m)
                    {
                        return WebMergeValue(record, m.Groups[1].Value);
                    });
                    t.Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve;
                }
            }
        }

        // The field name of a MERGEFIELD instruction, added to names; null for another field.
        static string WebMergeName(string instruction, List<string> names)
        {
            Match m = WebMergeInstruction.Match(instruction);
            if (!m.Success)
            {
                return null;
            }
            string name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            if (!names.Contains(name))
            {
                names.Add(name);
            }
            return name;
        }

        // A run holding the record's value, formatted like the field's shown result (if any).
        static W.Run WebMergeRun(W.Run shown, Obj record, string name)
        {
            W.Run run = new W.Run();
            if (shown != null && shown.RunProperties != null)
            {
                run.Append(shown.RunProperties.CloneNode(true));
            }
            run.Append(new W.Text(WebMergeValue(record, name)) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
            return run;
        }

        static string WebMergeValue(Obj record, string name)
        {
            object v = record.GetValue(name);
            return v == null ? "" : ToViewString(v);
        }

        #endregion

        #region Images

        /// <summary>
        /// A QR code of the text, black on white, 4 pixels a module (QRCoder).
        /// </summary>
        public static Image QR(string content)
        {
            QRCoder.QRCodeGenerator gen = new QRCoder.QRCodeGenerator();
            QRCoder.QRCodeData data = gen.CreateQrCode(content, QRCoder.QRCodeGenerator.ECCLevel.M);
            return new QRCoder.QRCode(data).GetGraphic(4, Color.Black, Color.White, false);
        }

        /// <summary>
        /// A copy of the picture inside a frame of the colour, width pixels on each side.
        /// </summary>
        public static Bitmap ContureBitmap(Bitmap image, int width, Color color)
        {
            Bitmap b = new Bitmap(image.Width + 2 * width, image.Height + 2 * width);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(color);
                g.DrawImage(image, width, width, image.Width, image.Height);
            }
            return b;
        }

        public static byte[] BitmapToPng(Bitmap image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// "x,y,width,height" as a Rectangle.
        /// </summary>
        public static Rectangle Rect(string text)
        {
            string[] p = text.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
        }

        /// <summary>
        /// A copy with every pixel painted in the colour, keeping each pixel's transparency (an
        /// icon tinted).
        /// </summary>
        public static Image ChangeColor(Image image, Color color)
        {
            Bitmap b = new Bitmap(image);
            for (int y = 0; y < b.Height; y++)
            {
                for (int x = 0; x < b.Width; x++)
                {
                    b.SetPixel(x, y, Color.FromArgb(b.GetPixel(x, y).A, color));
                }
            }
            return b;
        }

        /// <summary>
        /// A copy where the pixels near the colour become transparent; size is the distance
        /// allowed, in percent of the whole colour range.
        /// </summary>
        public static Image RemoveColorImage(Bitmap image, Color color, float size)
        {
            return WebKeepColor(image, color, size, false);
        }

        /// <summary>
        /// A copy where only the pixels near the colour stay; the rest become transparent.
        /// </summary>
        public static Image KeepColorImage(Bitmap image, Color color, float size)
        {
            return WebKeepColor(image, color, size, true);
        }

        static Image WebKeepColor(Bitmap image, Color color, float size, bool keep)
        {
            Bitmap b = new Bitmap(image);
            for (int y = 0; y < b.Height; y++)
            {
                for (int x = 0; x < b.Width; x++)
                {
                    if (WebNear(b.GetPixel(x, y), color, size) != keep)
                    {
                        b.SetPixel(x, y, Color.Transparent);
                    }
                }
            }
            return b;
        }

        static bool WebNear(Color a, Color b, float size)
        {
            double dr = a.R - b.R, dg = a.G - b.G, db = a.B - b.B;
            return Math.Sqrt(dr * dr + dg * dg + db * db) * 100 / 441.673 <= size;
        }

        /// <summary>
        /// A copy where the background, the pixels near the colour reached from the border
        /// through such pixels, becomes transparent; the same colour inside a shape stays.
        /// </summary>
        public static Image RemoveBGColorImage(Bitmap image, Color color, float size)
        {
            Bitmap b = new Bitmap(image);
            bool[,] seen = new bool[b.Width, b.Height];
            Stack<Point> todo = new Stack<Point>();
            for (int x = 0; x < b.Width; x++)
            {
                todo.Push(new Point(x, 0));
                todo.Push(new Point(x, b.Height - 1));
            }
            for (int y = 0; y < b.Height; y++)
            {
                todo.Push(new Point(0, y));
                todo.Push(new Point(b.Width - 1, y));
            }
            while (todo.Count > 0)
            {
                Point p = todo.Pop();
                if (p.X < 0 || p.Y < 0 || p.X >= b.Width || p.Y >= b.Height || seen[p.X, p.Y])
                {
                    continue;
                }
                seen[p.X, p.Y] = true;
                if (!WebNear(b.GetPixel(p.X, p.Y), color, size))
                {
                    continue;
                }
                b.SetPixel(p.X, p.Y, Color.Transparent);
                todo.Push(new Point(p.X + 1, p.Y));
                todo.Push(new Point(p.X - 1, p.Y));
                todo.Push(new Point(p.X, p.Y + 1));
                todo.Push(new Point(p.X, p.Y - 1));
            }
            return b;
        }

        /// <summary>
        /// A copy with the hue turned by hue degrees and saturation and brightness moved by sat
        /// and bri (-1 to 1); 0, 0, 0 leaves the colours.
        /// </summary>
        public static Image HSV(Image image, float hue, float sat, float bri)
        {
            Bitmap b = new Bitmap(image);
            for (int y = 0; y < b.Height; y++)
            {
                for (int x = 0; x < b.Width; x++)
                {
                    Color c = b.GetPixel(x, y);
                    double max = Math.Max(c.R, Math.Max(c.G, c.B)) / 255.0;
                    double min = Math.Min(c.R, Math.Min(c.G, c.B)) / 255.0;
                    double h = c.GetHue() + hue;
                    double s = max == 0 ? 0 : (max - min) / max;
                    double v = max;
                    h = ((h % 360) + 360) % 360;
                    s = Math.Max(0, Math.Min(1, s + sat));
                    v = Math.Max(0, Math.Min(1, v + bri));
                    b.SetPixel(x, y, WebFromHsv(c.A, h, s, v));
                }
            }
            return b;
        }

        static Color WebFromHsv(int alpha, double h, double s, double v)
        {
            int i = (int)(h / 60) % 6;
            double f = h / 60 - Math.Floor(h / 60);
            int vv = (int)Math.Round(v * 255);
            int p = (int)Math.Round(v * (1 - s) * 255);
            int q = (int)Math.Round(v * (1 - f * s) * 255);
            int t = (int)Math.Round(v * (1 - (1 - f) * s) * 255);
            switch (i)
            {
                case 0: return Color.FromArgb(alpha, vv, t, p);
                case 1: return Color.FromArgb(alpha, q, vv, p);
                case 2: return Color.FromArgb(alpha, p, vv, t);
                case 3: return Color.FromArgb(alpha, p, q, vv);
                case 4: return Color.FromArgb(alpha, t, p, vv);
                default: return Color.FromArgb(alpha, vv, p, q);
            }
        }

        /// <summary>
        /// Writes the title on the picture, centred along its bottom, in the colour.
        /// </summary>
        public static void AddTitlelOnImage(Image image, Color color, string title)
        {
            using (Graphics g = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(8, image.Height / 12f)))
            using (Brush brush = new SolidBrush(color))
            {
                SizeF size = g.MeasureString(title, font);
                g.DrawString(title, font, brush, (image.Width - size.Width) / 2, image.Height - size.Height - 2);
            }
        }

        #endregion

        #region Mail

        /// <summary>
        /// Mails the files (comma separated paths) to the address through the SMTP server of
        /// CF.SMTPHost; while that is empty the mail is written as an .eml file into CF.PathMail.
        /// The bool asks for sending in the background.
        /// </summary>
        public static void SendAttachMail(string to, string files, bool async)
        {
            MailMessage m = new MailMessage(CF.MailFrom, to);
            m.Subject = "Files";
            m.Body = files;
            foreach (string f in files.Split(','))
            {
                m.Attachments.Add(new Attachment(f));
            }
            SmtpClient c = new SmtpClient();
            if (CF.SMTPHost.Length > 0)
            {
                c.Host = CF.SMTPHost;
                c.Port = CF.SMTPPort;
            }
            else
            {
                Directory.CreateDirectory(CF.PathMail);
                c.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                c.PickupDirectoryLocation = CF.PathMail;
            }
            if (async)
            {
                c.SendCompleted += delegate { m.Dispose(); };
                c.SendAsync(m, null);
            }
            else
            {
                c.Send(m);
                m.Dispose();
            }
        }

        #endregion

        #region Query

        /// <summary>
        /// Runs the query text as a script (F.Run) and gives its value: a list, or any value.
        /// </summary>
        public static object Query(string query)
        {
            return IfNull(Run(query), "");
        }

        /// <summary>
        /// Built-in names that begin with the last word of the text, one a line.
        /// </summary>
        public static string QuerySuggest(string query)
        {
            Match m = Regex.Match(query ?? "", "(\\w*)$");
            string word = m.Groups[1].Value;
            StringBuilder sb = new StringBuilder();
            foreach (string n in Functions())
            {
                if (n.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append(n + "\n");
                }
            }
            return sb.ToString();
        }

        #endregion
    }
}

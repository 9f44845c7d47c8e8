/*
 * Data helpers of F: file-kind checks, text and value conversions (dates, Vietnamese-style
 * numbers), sorting, column selection with grouping, pivots, and the writers and readers of the
 * record text format, CSV and JSON.
 *
 * Record text (".sellanex" files, see ObjIO): one record a line, "id: name=value name2=value2",
 * a child one TAB deeper on the following line. Values are written as script literals, so that
 * running the text after the colon sets the fields again: "text", 12, 1.5, true,
 * Date(2020,1,31), Date(2020,1,31,13,5,0), FromHex("0A0B").
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Calnodex.Code;

namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// Parts of field names whose values stay text when Objs.Auto types a list: phone numbers,
        /// codes and account numbers keep their leading zeros.
        /// </summary>
        public static string[] AvoidNumber = new string[] { "phone", "tel", "mobile", "fax", "zip", "postal", "code", "account", "sdt", "dienthoai", "cmnd", "cccd", "mst" };

        #region File kinds

        static bool DataHasExtention(string fileName, string[] extentions)
        {
            if (fileName == null)
            {
                return false;
            }
            string name = fileName.Trim();
            int q = name.IndexOf('?');
            if (q >= 0)
            {
                name = name.Substring(0, q);
            }
            for (int i = 0; i < extentions.Length; i++)
            {
                if (name.EndsWith(extentions[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Record files that ObjIO scans line by line and rewrites in place: ".sellanex" (the
        /// data files of Export, the web server and the voice commands) and ".tata".
        /// </summary>
        public static bool IsTataExtention(string fileName)
        {
            return DataHasExtention(fileName, new string[] { ".sellanex", ".tata" });
        }

        /// <summary>
        /// Data files that the web server lists, edits and exports besides .csv and .json.
        /// </summary>
        public static bool IsSellanexExtention(string fileName)
        {
            return DataHasExtention(fileName, new string[] { ".sellanex" });
        }

        /// <summary>
        /// Script files of the program's own language, shown and re-run by the main window; the
        /// web server keeps them (like .sellanex) from being sent raw.
        /// </summary>
        public static bool IsSellanexLangExtention(string fileName)
        {
            return DataHasExtention(fileName, new string[] { ".t" });
        }

        /// <summary>
        /// Dictionary files of "key: text" lines, such as the word lists envn.txt and vnen.txt.
        /// </summary>
        public static bool IsDicExtention(string fileName)
        {
            return DataHasExtention(fileName, new string[] { ".dic", ".txt" });
        }

        /// <summary>
        /// Pictures that System.Drawing can open.
        /// </summary>
        public static bool IsImageExtention(string fileName)
        {
            return DataHasExtention(fileName, new string[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".tif", ".tiff" });
        }

        /// <summary>
        /// Programs, scripts and pages that a guest may not upload: they run on a machine or in
        /// the browser of whoever opens them.
        /// </summary>
        public static bool IsAppExtention(string fileName)
        {
            return DataHasExtention(fileName, new string[] { ".exe", ".com", ".bat", ".cmd", ".msi", ".dll", ".scr", ".lnk", ".ps1", ".vbs", ".jar", ".sh", ".js", ".html", ".htm", ".svg", ".t", ".sellanex" });
        }

        #endregion

        #region Text and files

        /// <summary>
        /// Text of file bytes: UTF-8, or UTF-16/UTF-32 when a byte-order mark says so.
        /// </summary>
        public static string Bytes2Text(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return "";
            }
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0 && data[3] == 0)
            {
                return Encoding.UTF32.GetString(data, 4, data.Length - 4);
            }
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            {
                return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            }
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            }
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                return Encoding.UTF8.GetString(data, 3, data.Length - 3);
            }
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// The text after the last separator, e.g. ("a.b.png", ".") gives "png"; "" when there is
        /// none.
        /// </summary>
        public static string SubStringRight(string content, string separator)
        {
            if (content == null || separator == null || separator.Length == 0)
            {
                return "";
            }
            int i = content.LastIndexOf(separator, StringComparison.Ordinal);
            if (i < 0)
            {
                return "";
            }
            return content.Substring(i + separator.Length);
        }

        /// <summary>
        /// A file size for people: 512 B, 1.5 KB, 20 MB (in the current culture's number format).
        /// </summary>
        public static string BytesToSize(long bytes)
        {
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB", "PB" };
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value = value / 1024;
                unit++;
            }
            if (unit == 0)
            {
                return bytes + " B";
            }
            return value.ToString("0.##") + " " + units[unit];
        }

        /// <summary>
        /// True for a name that can stand bare in record text: ASCII letters, digits and '_', not
        /// starting with a digit.
        /// </summary>
        public static bool IsLetterNumberUnderCore(string name)
        {
            if (name == null || name.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool letter = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_';
                bool digit = c >= '0' && c <= '9';
                if (!letter && !(digit && i > 0))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A file name for a downloaded address, the same each time for the same address: the
        /// last part of its path made safe, a hash of the whole address, and its picture
        /// extension (".png" when it has none).
        /// </summary>
        public static string ToFileNameUnique(string url)
        {
            if (url == null)
            {
                url = "";
            }
            string path = url;
            int q = path.IndexOfAny(new char[] { '?', '#' });
            if (q >= 0)
            {
                path = path.Substring(0, q);
            }
            int slash = path.LastIndexOf('/');
            string last = slash >= 0 ? path.Substring(slash + 1) : path;
            string ext = "";
            int dot = last.LastIndexOf('.');
            if (dot > 0)
            {
                ext = last.Substring(dot).ToLower();
                last = last.Substring(0, dot);
            }
            if (!IsImageExtention("a" + ext))
            {
                ext = ".png";
            }
            StringBuilder safe = new StringBuilder();
            for (int i = 0; i < last.Length && safe.Length < 32; i++)
            {
                char c = last[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                {
                    safe.Append(c);
                }
                else
                {
                    safe.Append('_');
                }
            }
            string hex = MD5(url).Substring(0, 16);
            if (safe.Length > 0)
            {
                return safe + "_" + hex + ext;
            }
            return hex + ext;
        }

        /// <summary>
        /// A path the running system can open: the code joins paths with '\', which becomes '/'
        /// where that is the separator.
        /// </summary>
        internal static string DataLocalPath(string path)
        {
            if (path == null)
            {
                return "";
            }
            if (Path.DirectorySeparatorChar != '\\')
            {
                return path.Replace('\\', Path.DirectorySeparatorChar);
            }
            return path;
        }

        /// <summary>
        /// The text of a resource shipped with the program: the file of that name in
        /// CF.PathResource ("css", "js", "jsrun", "contact", "envn.txt", ...). A missing resource
        /// gives "" and a line on the console.
        /// </summary>
        public static object ReadResource(string name)
        {
            string path = name;
            try
            {
                path = DataLocalPath(Path.Combine(DataLocalPath(CF.PathResource), name));
                if (File.Exists(path))
                {
                    return Bytes2Text(File.ReadAllBytes(path));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ReadResource " + name + ": " + e.Message);
                return "";
            }
            Console.WriteLine("ReadResource: no resource " + path);
            return "";
        }

        /// <summary>
        /// Writes the bytes to the file, making its folder when needed; a failure is only written
        /// to the console.
        /// </summary>
        public static void DumpFileSilent(byte[] data, string path)
        {
            try
            {
                string file = DataLocalPath(path);
                string folder = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                File.WriteAllBytes(file, data == null ? new byte[0] : data);
            }
            catch (Exception e)
            {
                Console.WriteLine("DumpFileSilent " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Shows the progress of a long job ("csv", "download") as a bar on the console; 100 ends
        /// the line.
        /// </summary>
        public static void PercentBar(string name, int percent)
        {
            int p = Math.Max(0, Math.Min(100, percent));
            int filled = p / 5;
            string bar = "\r" + name + " [" + new string('#', filled) + new string(' ', 20 - filled) + "] " + p + "%";
            if (p >= 100)
            {
                Console.WriteLine(bar);
            }
            else
            {
                Console.Write(bar);
            }
        }

        #endregion

        #region Values

        static bool DataIsNumber(object value)
        {
            return value is int || value is long || value is decimal || value is double || value is float
                || value is short || value is byte || value is sbyte || value is ushort || value is uint || value is ulong;
        }

        internal static bool DataIsIntegral(object value)
        {
            return value is int || value is long || value is short || value is byte || value is sbyte || value is ushort || value is uint;
        }

        /// <summary>
        /// The value as a decimal: numbers, and text that is a plain number ("12", "-1.5").
        /// </summary>
        internal static bool DataToDecimal(object value, out decimal result)
        {
            result = 0;
            if (value == null)
            {
                return false;
            }
            if (DataIsNumber(value))
            {
                try
                {
                    if (value is double || value is float)
                    {
                        double d = Convert.ToDouble(value);
                        if (double.IsNaN(d) || double.IsInfinity(d))
                        {
                            return false;
                        }
                    }
                    result = Convert.ToDecimal(value);
                    return true;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }
            if (value is string)
            {
                return decimal.TryParse(((string)value).Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
            }
            return false;
        }

        static int DataRank(object value)
        {
            if (DataIsNumber(value))
            {
                return 0;
            }
            if (value is DateTime)
            {
                return 1;
            }
            if (value is bool)
            {
                return 2;
            }
            if (value is string)
            {
                return 3;
            }
            return 4;
        }

        /// <summary>
        /// Orders two values: null first, then numbers (by value, whatever their type), dates,
        /// booleans, text (numbers written as text first, by value, then other text
        /// alphabetically, ignoring case), then other values grouped by type.
        /// </summary>
        public static int Compare(object a, object b)
        {
            if (a == null)
            {
                return b == null ? 0 : -1;
            }
            if (b == null)
            {
                return 1;
            }
            int ra = DataRank(a);
            int rb = DataRank(b);
            if (ra != rb)
            {
                return ra.CompareTo(rb);
            }
            decimal da;
            decimal db;
            switch (ra)
            {
                case 0:
                    if (DataToDecimal(a, out da) && DataToDecimal(b, out db))
                    {
                        return da.CompareTo(db);
                    }
                    return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
                case 1:
                    return ((DateTime)a).CompareTo((DateTime)b);
                case 2:
                    return ((bool)a).CompareTo((bool)b);
                case 3:
                    string sa = (string)a;
                    string sb = (string)b;
                    bool na = DataToDecimal(sa, out da);
                    bool nb = DataToDecimal(sb, out db);
                    if (na != nb)
                    {
                        return na ? -1 : 1;
                    }
                    if (na)
                    {
                        int n = da.CompareTo(db);
                        if (n != 0)
                        {
                            return n;
                        }
                    }
                    int c = string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0)
                    {
                        return c;
                    }
                    return string.CompareOrdinal(sa, sb);
            }
            if (a.GetType() != b.GetType())
            {
                return string.CompareOrdinal(a.GetType().FullName, b.GetType().FullName);
            }
            if (a is IComparable)
            {
                return ((IComparable)a).CompareTo(b);
            }
            return string.CompareOrdinal(a.ToString(), b.ToString());
        }

        /// <summary>
        /// The kind of a value: "null", "number", "date", "bool", "text" or "object".
        /// </summary>
        public static string ToType(object value)
        {
            if (value == null || value is DBNull)
            {
                return "null";
            }
            if (DataIsNumber(value))
            {
                return "number";
            }
            if (value is DateTime)
            {
                return "date";
            }
            if (value is bool)
            {
                return "bool";
            }
            if (value is string || value is char)
            {
                return "text";
            }
            return "object";
        }

        /// <summary>
        /// The value, or the default when the value is null.
        /// </summary>
        public static object IfNull(object value, object defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            return value;
        }

        /// <summary>
        /// Text typed by its look: "12" gives int 12, "-1.5" decimal -1.5, "true"/"false" a
        /// boolean; anything else stays the same text.
        /// </summary>
        public static object StringCast(string value)
        {
            if (value == null)
            {
                return null;
            }
            string s = value.Trim();
            if (s == "true")
            {
                return true;
            }
            if (s == "false")
            {
                return false;
            }
            if (s.Length == 0 || s.Length > 28)
            {
                return value;
            }
            int start = (s[0] == '-' || s[0] == '+') ? 1 : 0;
            int dots = 0;
            int digits = 0;
            for (int i = start; i < s.Length; i++)
            {
                if (s[i] == '.')
                {
                    dots++;
                }
                else if (s[i] >= '0' && s[i] <= '9')
                {
                    digits++;
                }
                else
                {
                    return value;
                }
            }
            if (digits == 0 || dots > 1 || s.EndsWith(".") || s[start] == '.')
            {
                return value;
            }
            if (dots == 0)
            {
                int n;
                if (int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
                {
                    return n;
                }
                long l;
                if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                {
                    return l;
                }
            }
            decimal d;
            if (decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            return value;
        }

        /// <summary>
        /// The date of a year, month and day (script form Date(2020,1,31)).
        /// </summary>
        public static DateTime Date(int year, int month, int day)
        {
            return new DateTime(year, month, day);
        }

        /// <summary>
        /// A date with its time, the form in which record text stores a date that has a time:
        /// Date(2020,1,31,13,5,0).
        /// </summary>
        public static DateTime Date(int year, int month, int day, int hour, int minute, int second)
        {
            return new DateTime(year, month, day, hour, minute, second);
        }

        #endregion

        #region Dates in text

        /// <summary>
        /// Cuts "a/b/c" (or with '-' or '\' between) into three numbers; false unless every part
        /// is 1 to 4 digits and one separator is used.
        /// </summary>
        static bool DataDateParts(string date, out int[] parts, out int[] lengths)
        {
            parts = new int[3];
            lengths = new int[3];
            char sep = ' ';
            int k = 0;
            int start = 0;
            for (int i = 0; i <= date.Length; i++)
            {
                if (i == date.Length || date[i] == '/' || date[i] == '-' || date[i] == '\\')
                {
                    if (i < date.Length)
                    {
                        if (sep == ' ')
                        {
                            sep = date[i];
                        }
                        else if (sep != date[i])
                        {
                            return false;
                        }
                    }
                    int len = i - start;
                    if (k >= 3 || len < 1 || len > 4)
                    {
                        return false;
                    }
                    int v = 0;
                    for (int j = start; j < i; j++)
                    {
                        char c = date[j];
                        if (c < '0' || c > '9')
                        {
                            return false;
                        }
                        v = v * 10 + (c - '0');
                    }
                    parts[k] = v;
                    lengths[k] = len;
                    k++;
                    start = i + 1;
                }
            }
            return k == 3;
        }

        static int DataYear(int value, int length)
        {
            if (length <= 2)
            {
                return CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(value);
            }
            return value;
        }

        static bool DataValidDate(int year, int month, int day)
        {
            return year >= 1 && year <= 9999 && month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month);
        }

        /// <summary>
        /// Splits "date time" (a space or 'T' between) into its two parts.
        /// </summary>
        static void DataSplitDateTime(string value, out string date, out string time)
        {
            string s = value.Trim();
            int i = s.IndexOf(' ');
            int t = s.IndexOf('T');
            if (t > 0 && (i < 0 || t < i))
            {
                i = t;
            }
            if (i > 0)
            {
                date = s.Substring(0, i);
                time = s.Substring(i + 1).Trim();
            }
            else
            {
                date = s;
                time = "";
            }
        }

        /// <summary>
        /// Reads "H:m", "H:m:s" or "H:m:s.fff", with AM/PM or a closing Z allowed.
        /// </summary>
        static bool DataTime(string time, out TimeSpan result)
        {
            result = TimeSpan.Zero;
            string s = time.Trim().ToUpper();
            if (s.EndsWith("Z"))
            {
                s = s.Substring(0, s.Length - 1);
            }
            int add = 0;
            bool ampm = false;
            if (s.EndsWith("AM") || s.EndsWith("PM"))
            {
                ampm = true;
                add = s.EndsWith("PM") ? 12 : 0;
                s = s.Substring(0, s.Length - 2).Trim();
            }
            string[] items = s.Split(':');
            if (items.Length < 2 || items.Length > 3)
            {
                return false;
            }
            int h;
            int m;
            double sec = 0;
            if (!int.TryParse(items[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)
                || !int.TryParse(items[1], NumberStyles.None, CultureInfo.InvariantCulture, out m))
            {
                return false;
            }
            if (items.Length == 3 && !double.TryParse(items[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out sec))
            {
                return false;
            }
            if (ampm)
            {
                if (h < 1 || h > 12)
                {
                    return false;
                }
                h = h % 12 + add;
            }
            if (h > 23 || m > 59 || sec >= 60)
            {
                return false;
            }
            result = new TimeSpan(0, h, m, 0).Add(TimeSpan.FromMilliseconds(Math.Round(sec * 1000)));
            return true;
        }

        /// <summary>
        /// Reads a date with its parts in the given order (0 year/month/day, 1 month/day/year,
        /// 2 day/month/year) and an optional time after it; the text itself when it is no such
        /// date.
        /// </summary>
        static object DataParseDate(string value, int order)
        {
            if (value == null)
            {
                return null;
            }
            string date;
            string time;
            DataSplitDateTime(value, out date, out time);
            int[] p;
            int[] len;
            if (!DataDateParts(date, out p, out len))
            {
                return value;
            }
            int year;
            int month;
            int day;
            if (order == 0)
            {
                year = DataYear(p[0], len[0]);
                month = p[1];
                day = p[2];
            }
            else if (order == 1)
            {
                month = p[0];
                day = p[1];
                year = DataYear(p[2], len[2]);
            }
            else
            {
                day = p[0];
                month = p[1];
                year = DataYear(p[2], len[2]);
            }
            if (!DataValidDate(year, month, day))
            {
                return value;
            }
            DateTime result = new DateTime(year, month, day);
            if (time.Length > 0)
            {
                TimeSpan ts;
                if (!DataTime(time, out ts))
                {
                    return value;
                }
                result = result.Add(ts);
            }
            return result;
        }

        /// <summary>
        /// True for a date alone: "2020/1/31", "31-01-2020", "1/31/20" (3 numbers, the year 4
        /// digits first, or 2 or 4 digits last).
        /// </summary>
        public static bool IsDateString(string value)
        {
            if (value == null)
            {
                return false;
            }
            int[] p;
            int[] len;
            if (!DataDateParts(value.Trim(), out p, out len))
            {
                return false;
            }
            if (len[0] == 4)
            {
                return DataValidDate(p[0], p[1], p[2]);
            }
            if (len[2] != 2 && len[2] != 4)
            {
                return false;
            }
            int year = DataYear(p[2], len[2]);
            return DataValidDate(year, p[0], p[1]) || DataValidDate(year, p[1], p[0]);
        }

        /// <summary>
        /// True for a date followed by a time: "2020-01-31 13:05:00", "2020-01-31T13:05".
        /// </summary>
        public static bool IsDateTimeString(string value)
        {
            if (value == null)
            {
                return false;
            }
            string date;
            string time;
            DataSplitDateTime(value, out date, out time);
            TimeSpan ts;
            return time.Length > 0 && IsDateString(date) && DataTime(time, out ts);
        }

        /// <summary>
        /// "2020/1/31" (or with '-', '\', and a time after it) as a date; other text is given
        /// back unchanged.
        /// </summary>
        public static object YMDPasrser(string value)
        {
            return DataParseDate(value, 0);
        }

        /// <summary>
        /// "1/31/2020" as a date; other text is given back unchanged.
        /// </summary>
        public static object MDYPasrser(string value)
        {
            return DataParseDate(value, 1);
        }

        /// <summary>
        /// "31/1/2020" as a date; other text is given back unchanged.
        /// </summary>
        public static object DMYPasrser(string value)
        {
            return DataParseDate(value, 2);
        }

        /// <summary>
        /// "2020-01-31 13:05:00" as a date and time. A date not starting with the year is read
        /// day first when its first number cannot be a month, else month first; other text is
        /// given back unchanged.
        /// </summary>
        public static object YMDHMSPasrser(string value)
        {
            if (value == null)
            {
                return null;
            }
            string date;
            string time;
            DataSplitDateTime(value, out date, out time);
            int[] p;
            int[] len;
            if (!DataDateParts(date, out p, out len))
            {
                return value;
            }
            if (len[0] == 4)
            {
                return DataParseDate(value, 0);
            }
            return DataParseDate(value, p[0] > 12 ? 2 : 1);
        }

        /// <summary>
        /// True for a number written with '.' or ',' between digit groups or before the decimals,
        /// as in "1.234.567,5" (Vietnamese), "1,234,567.5" or "12.5". Each group after a
        /// thousands mark has 3 digits, and "007" is not a number.
        /// </summary>
        public static bool IsNumberStringVn(string value)
        {
            if (value == null)
            {
                return false;
            }
            string s = value.Trim();
            int start = 0;
            if (s.Length > 0 && (s[0] == '-' || s[0] == '+'))
            {
                start = 1;
            }
            if (start >= s.Length)
            {
                return false;
            }
            List<string> groups = new List<string>();
            List<char> seps = new List<char>();
            int g = start;
            for (int i = start; i <= s.Length; i++)
            {
                if (i == s.Length || s[i] == '.' || s[i] == ',')
                {
                    if (i == g)
                    {
                        return false;
                    }
                    groups.Add(s.Substring(g, i - g));
                    if (i < s.Length)
                    {
                        seps.Add(s[i]);
                    }
                    g = i + 1;
                }
                else if (s[i] < '0' || s[i] > '9')
                {
                    return false;
                }
            }
            if (groups[0].Length > 1 && groups[0][0] == '0')
            {
                return false;
            }
            if (seps.Count == 0)
            {
                return true;
            }
            char last = seps[seps.Count - 1];
            int lastCount = 0;
            int otherCount = 0;
            for (int i = 0; i < seps.Count; i++)
            {
                if (seps[i] == last)
                {
                    lastCount++;
                }
                else
                {
                    otherCount++;
                }
            }
            int thousands;
            if (otherCount > 0)
            {
                // Both marks: the last one starts the decimals and stands once, at the end.
                if (lastCount != 1)
                {
                    return false;
                }
                thousands = groups.Count - 2;
            }
            else if (lastCount == 1)
            {
                return true;
            }
            else
            {
                thousands = groups.Count - 1;
            }
            if (groups[0].Length > 3)
            {
                return false;
            }
            for (int i = 1; i <= thousands; i++)
            {
                if (groups[i].Length != 3)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A Vietnamese-style number ("1.234.567,5": '.' between thousands, ',' before the
        /// decimals) as a decimal; other text is given back unchanged.
        /// </summary>
        public static object ToDecimalVn(string value)
        {
            if (value == null)
            {
                return null;
            }
            string s = value.Trim().Replace(".", "").Replace(',', '.');
            decimal d;
            if (decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            return value;
        }

        #endregion

        #region Sorting

        static Objs DataSort(Objs list, List<string> fields, List<int> directions)
        {
            if (list == null || list.Count < 2 || fields.Count == 0)
            {
                return list;
            }
            Obj[] items = list.ToArray();
            object[][] keys = new object[items.Length][];
            int[] order = new int[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                order[i] = i;
                keys[i] = new object[fields.Count];
                for (int k = 0; k < fields.Count; k++)
                {
                    keys[i][k] = items[i] == null ? null : items[i].GetValue(fields[k]);
                }
            }
            Array.Sort(order, delegate(int a, int b)
            {
                for (int k = 0; k < fields.Count; k++)
                {
                    int c = Compare(keys[a][k], keys[b][k]) * directions[k];
                    if (c != 0)
                    {
                        return c;
                    }
                }
                return a.CompareTo(b);
            });
            for (int i = 0; i < items.Length; i++)
            {
                list[i] = items[order[i]];
            }
            return list;
        }

        /// <summary>
        /// Sorts the list in place by a field, smallest first (see Compare); equal rows keep
        /// their order.
        /// </summary>
        public static Objs SortAscending(Objs list, string field)
        {
            return DataSort(list, new List<string> { field.Trim() }, new List<int> { 1 });
        }

        /// <summary>
        /// Sorts the list in place by a field, largest first; equal rows keep their order.
        /// </summary>
        public static Objs SortDescending(Objs list, string field)
        {
            return DataSort(list, new List<string> { field.Trim() }, new List<int> { -1 });
        }

        /// <summary>
        /// Sorts the list in place by a sort text from a request: fields split by ',', each
        /// ascending unless it starts with '-' or ends with " desc" ("name,-age", "date desc").
        /// </summary>
        public static Objs SortAuto(Objs list, string sort)
        {
            List<string> fields = new List<string>();
            List<int> directions = new List<int>();
            if (sort == null)
            {
                return list;
            }
            foreach (string item in sort.Split(','))
            {
                string f = item.Trim();
                int d = 1;
                if (f.StartsWith("-"))
                {
                    d = -1;
                    f = f.Substring(1).Trim();
                }
                else if (f.StartsWith("+"))
                {
                    f = f.Substring(1).Trim();
                }
                string lower = f.ToLower();
                if (lower.EndsWith(" desc"))
                {
                    d = -1;
                    f = f.Substring(0, f.Length - 5).Trim();
                }
                else if (lower.EndsWith(" asc"))
                {
                    f = f.Substring(0, f.Length - 4).Trim();
                }
                if (f.Length > 0)
                {
                    fields.Add(f);
                    directions.Add(d);
                }
            }
            return DataSort(list, fields, directions);
        }

        #endregion

        #region Columns, groups and pivots

        static readonly string[] DataAggregates = new string[] { "sum", "avg", "count", "max", "min", "kind" };

        /// <summary>
        /// The aggregate of the values (sum, avg, count, max, min or kind); count counts the
        /// values that are not null.
        /// </summary>
        internal static object DataAggregate(string name, List<object> values)
        {
            switch (name.ToLower())
            {
                case "sum":
                    return F1.Sum(values.ToArray());
                case "avg":
                    return F1.Avg(values.ToArray());
                case "max":
                    return F1.Max(values.ToArray());
                case "min":
                    return F1.Min(values.ToArray());
                case "kind":
                    return F1.Kind(values.ToArray());
            }
            int n = 0;
            foreach (object v in values)
            {
                if (v != null)
                {
                    n++;
                }
            }
            return n;
        }

        internal static bool DataIsAggregate(string name)
        {
            return name != null && Array.IndexOf(DataAggregates, name.ToLower()) >= 0;
        }

        /// <summary>
        /// Splits at the commas that stand outside brackets and quotes.
        /// </summary>
        static List<string> DataSplitTop(string content, char separator)
        {
            List<string> items = new List<string>();
            int depth = 0;
            char quote = '\0';
            int start = 0;
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                if (quote != '\0')
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == '(' || c == '[' || c == '{')
                {
                    depth++;
                }
                else if (c == ')' || c == ']' || c == '}')
                {
                    depth--;
                }
                else if (c == separator && depth == 0)
                {
                    items.Add(content.Substring(start, i - start));
                    start = i + 1;
                }
            }
            items.Add(content.Substring(start));
            return items;
        }

        /// <summary>
        /// Finds " as " outside brackets and quotes; -1 when there is none.
        /// </summary>
        static int DataFindAs(string item)
        {
            int depth = 0;
            char quote = '\0';
            int found = -1;
            for (int i = 0; i < item.Length; i++)
            {
                char c = item[i];
                if (quote != '\0')
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == '(' || c == '[' || c == '{')
                {
                    depth++;
                }
                else if (c == ')' || c == ']' || c == '}')
                {
                    depth--;
                }
                else if (depth == 0 && char.IsWhiteSpace(c) && i + 3 < item.Length
                    && (item[i + 1] == 'a' || item[i + 1] == 'A') && (item[i + 2] == 's' || item[i + 2] == 'S') && char.IsWhiteSpace(item[i + 3]))
                {
                    found = i;
                }
            }
            return found;
        }

        /// <summary>
        /// A getter for an expression of the script language on one row: a bare field name is
        /// read directly, anything else is run with the row as current object.
        /// </summary>
        static Func<Obj, object> DataGetter(string expression)
        {
            string e = expression.Trim();
            if (IsLetterNumberUnderCore(e))
            {
                return delegate(Obj o) { return o.GetValue(e); };
            }
            List<List<Tiken>> code = Fi.Parser(e);
            return delegate(Obj o) { return Fi.RunAll(code, o); };
        }

        /// <summary>
        /// Reads one column text, "expression", "Sum(expression)" or either with " as name",
        /// into its name, aggregate ("" for none) and getter.
        /// </summary>
        static void DataColumn(string item, out string name, out string aggregate, out Func<Obj, object> getter)
        {
            string expression = item.Trim();
            name = null;
            int a = DataFindAs(expression);
            if (a > 0)
            {
                name = expression.Substring(a + 4).Trim();
                expression = expression.Substring(0, a).Trim();
            }
            aggregate = "";
            getter = null;
            int open = expression.IndexOf('(');
            if (open > 0 && expression.EndsWith(")") && DataIsAggregate(expression.Substring(0, open).Trim()))
            {
                // The ')' at the end must close the '(' after the aggregate's name.
                int depth = 0;
                int close = -1;
                for (int i = open; i < expression.Length; i++)
                {
                    if (expression[i] == '(')
                    {
                        depth++;
                    }
                    else if (expression[i] == ')')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            close = i;
                            break;
                        }
                    }
                }
                if (close == expression.Length - 1)
                {
                    aggregate = expression.Substring(0, open).Trim();
                    string inner = expression.Substring(open + 1, close - open - 1).Trim();
                    if (inner.Length == 0 || inner == "*")
                    {
                        getter = delegate(Obj o) { return 1; };
                    }
                    else
                    {
                        getter = DataGetter(inner);
                    }
                }
            }
            if (getter == null)
            {
                getter = DataGetter(expression);
            }
            if (name == null || name.Length == 0)
            {
                name = expression.Replace('(', '_').Replace(')', '_').Replace('\'', '_').Replace('"', '_');
            }
        }

        /// <summary>
        /// Builds the rows of a column selection. Without aggregates (and group false) each row
        /// gives a row of the named values, with the same ID. With an aggregate, or group true,
        /// rows with the same plain values become one row: those values, the aggregates over
        /// its rows, and the rows themselves as Childs. The result's Names are the column names.
        /// </summary>
        internal static Objs DataSelect(Objs list, List<string> names, List<string> aggregates, List<Func<Obj, object>> getters, bool group)
        {
            Objs result = new Objs();
            result.Names = new List<string>(names);
            if (list == null)
            {
                return result;
            }
            bool grouping = group;
            for (int i = 0; i < aggregates.Count; i++)
            {
                if (aggregates[i].Length > 0)
                {
                    grouping = true;
                }
            }
            if (!grouping)
            {
                foreach (Obj o in list)
                {
                    Obj r = new Obj(o.ID);
                    for (int i = 0; i < names.Count; i++)
                    {
                        r.SetValue(names[i], getters[i](o));
                    }
                    result.AddObj(r);
                }
                return result;
            }
            Dictionary<string, Obj> rows = new Dictionary<string, Obj>();
            Dictionary<string, List<object>[]> values = new Dictionary<string, List<object>[]>();
            List<string> order = new List<string>();
            foreach (Obj o in list)
            {
                StringBuilder key = new StringBuilder();
                StringBuilder id = new StringBuilder();
                object[] plain = new object[names.Count];
                for (int i = 0; i < names.Count; i++)
                {
                    if (aggregates[i].Length == 0)
                    {
                        plain[i] = getters[i](o);
                        string text = plain[i] == null ? "null" : plain[i].ToString();
                        key.Append(ToType(plain[i])).Append('\u0001').Append(text).Append('\u0002');
                        if (id.Length > 0)
                        {
                            id.Append('|');
                        }
                        id.Append(text);
                    }
                }
                string k = key.ToString();
                if (!rows.ContainsKey(k))
                {
                    Obj r = new Obj(id.Length > 0 ? id.ToString() : "all");
                    for (int i = 0; i < names.Count; i++)
                    {
                        if (aggregates[i].Length == 0)
                        {
                            r.SetValue(names[i], plain[i]);
                        }
                    }
                    r.Childs = new Objs();
                    List<object>[] lists = new List<object>[names.Count];
                    for (int i = 0; i < names.Count; i++)
                    {
                        lists[i] = new List<object>();
                    }
                    rows.Add(k, r);
                    values.Add(k, lists);
                    order.Add(k);
                }
                rows[k].Childs.Add(o);
                for (int i = 0; i < names.Count; i++)
                {
                    if (aggregates[i].Length > 0)
                    {
                        values[k][i].Add(getters[i](o));
                    }
                }
            }
            foreach (string k in order)
            {
                Obj r = rows[k];
                for (int i = 0; i < names.Count; i++)
                {
                    if (aggregates[i].Length > 0)
                    {
                        r.SetValue(names[i], DataAggregate(aggregates[i], values[k][i]));
                    }
                }
                result.AddObj(r);
            }
            return result;
        }

        /// <summary>
        /// Selects columns by a text such as "name, price*qty as total": a new row for each row,
        /// keeping its ID. With an aggregate ("label, Sum(value) as value", also Avg, Count,
        /// Max, Min, Kind) the rows are grouped by the other columns, and each group row keeps
        /// its rows as Childs.
        /// </summary>
        public static Objs ToColumns(Objs list, string columns)
        {
            if (columns == null || columns.Trim().Length == 0)
            {
                return list;
            }
            List<string> names = new List<string>();
            List<string> aggregates = new List<string>();
            List<Func<Obj, object>> getters = new List<Func<Obj, object>>();
            foreach (string item in DataSplitTop(columns, ','))
            {
                if (item.Trim().Length == 0)
                {
                    continue;
                }
                string name;
                string aggregate;
                Func<Obj, object> getter;
                DataColumn(item, out name, out aggregate, out getter);
                names.Add(name);
                aggregates.Add(aggregate);
                getters.Add(getter);
            }
            return DataSelect(list, names, aggregates, getters, false);
        }

        static Objs DataPivot(Objs list, string[] rowFields, string column, string value)
        {
            Objs result = new Objs();
            List<string> rows = new List<string>();
            foreach (string r in rowFields)
            {
                if (r.Trim().Length > 0)
                {
                    rows.Add(r.Trim());
                }
            }
            result.Names = new List<string>(rows);
            if (list == null)
            {
                return result;
            }
            Func<Obj, object> columnGetter = DataGetter(column);
            string aggregate = "count";
            Func<Obj, object> valueGetter = delegate(Obj o) { return 1; };
            if (value != null && value.Trim().Length > 0)
            {
                string name;
                string agg;
                DataColumn(value, out name, out agg, out valueGetter);
                aggregate = agg.Length > 0 ? agg : "sum";
            }
            List<object> columnValues = new List<object>();
            Dictionary<string, bool> seen = new Dictionary<string, bool>();
            foreach (Obj o in list)
            {
                object c = columnGetter(o);
                string ck = ToType(c) + "\u0001" + DataColumnName(c);
                if (!seen.ContainsKey(ck))
                {
                    seen.Add(ck, true);
                    columnValues.Add(c);
                }
            }
            columnValues.Sort(Compare);
            List<string> columnNames = new List<string>();
            foreach (object c in columnValues)
            {
                string cn = DataColumnName(c);
                if (!columnNames.Contains(cn))
                {
                    columnNames.Add(cn);
                }
            }
            Dictionary<string, Obj> byRow = new Dictionary<string, Obj>();
            Dictionary<string, Dictionary<string, List<object>>> cells = new Dictionary<string, Dictionary<string, List<object>>>();
            List<string> order = new List<string>();
            foreach (Obj o in list)
            {
                object[] rv = new object[rows.Count];
                StringBuilder id = new StringBuilder();
                for (int i = 0; i < rows.Count; i++)
                {
                    rv[i] = o.GetValue(rows[i]);
                    if (i > 0)
                    {
                        id.Append('|');
                    }
                    id.Append(rv[i] == null ? "null" : rv[i].ToString());
                }
                string k = id.ToString();
                if (!byRow.ContainsKey(k))
                {
                    Obj r = new Obj(k);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        r.SetValue(rows[i], rv[i]);
                    }
                    byRow.Add(k, r);
                    cells.Add(k, new Dictionary<string, List<object>>());
                    order.Add(k);
                }
                string cn = DataColumnName(columnGetter(o));
                if (!cells[k].ContainsKey(cn))
                {
                    cells[k].Add(cn, new List<object>());
                }
                cells[k][cn].Add(valueGetter(o));
            }
            foreach (string k in order)
            {
                Obj r = byRow[k];
                foreach (string cn in columnNames)
                {
                    if (cells[k].ContainsKey(cn))
                    {
                        r.SetValue(cn, DataAggregate(aggregate, cells[k][cn]));
                    }
                }
                result.AddObj(r);
            }
            result.Names.AddRange(columnNames);
            return result;
        }

        static string DataColumnName(object value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is DateTime)
            {
                DateTime d = (DateTime)value;
                return d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (DataIsNumber(value))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        /// <summary>
        /// A pivot table with one row field: a row for each value of row, a column for each
        /// value of col, and in each cell the Sum of the sum field over the rows that meet there
        /// (sum may also be "Avg(x)", "Max(x)", ...; empty counts the rows).
        /// </summary>
        public static Objs PivotA(Objs list, string row, string col, string sum)
        {
            return DataPivot(list, new string[] { row }, col, sum);
        }

        /// <summary>
        /// A pivot table whose rows are the combinations of several row fields ("region,city").
        /// </summary>
        public static Objs PivotB(Objs list, string row, string col, string sum)
        {
            return DataPivot(list, row.Split(','), col, sum);
        }

        /// <summary>
        /// Fills a template once for each row and joins the results: "${name}: ${price}\r\n".
        /// The pattern may also be a template value of the script.
        /// </summary>
        public static string Merger(Objs list, object pattern)
        {
            if (list == null || pattern == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            List<Tiken> parts = null;
            string text = null;
            if (pattern is Tiken)
            {
                Tiken ti = (Tiken)pattern;
                if (ti.Value is List<Tiken>)
                {
                    parts = (List<Tiken>)ti.Value;
                }
                else
                {
                    text = ti.Text;
                }
            }
            else
            {
                text = pattern.ToString();
            }
            foreach (Obj o in list)
            {
                if (parts != null)
                {
                    sb.Append(Fi.Template(parts, o));
                }
                else
                {
                    sb.Append(Fi.Template(text, o));
                }
            }
            return sb.ToString();
        }

        #endregion

        #region Record text

        /// <summary>
        /// A value as a literal of the script language, as record files store it.
        /// </summary>
        public static string ToSaveString(object value)
        {
            if (value == null || value is DBNull)
            {
                return "null";
            }
            if (value is string || value is char)
            {
                return "\"" + Encode(value.ToString()) + "\"";
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            if (value is DateTime)
            {
                DateTime d = (DateTime)value;
                if (d.TimeOfDay == TimeSpan.Zero)
                {
                    return "Date(" + d.Year + "," + d.Month + "," + d.Day + ")";
                }
                return "Date(" + d.Year + "," + d.Month + "," + d.Day + "," + d.Hour + "," + d.Minute + "," + d.Second + ")";
            }
            if (value is double || value is float)
            {
                decimal dd;
                if (DataToDecimal(value, out dd))
                {
                    return dd.ToString(CultureInfo.InvariantCulture);
                }
                return "null";
            }
            if (DataIsNumber(value))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (value is Color)
            {
                return ToColorString((Color)value);
            }
            if (value is Font)
            {
                Font f = (Font)value;
                string size = f.Size.ToString(CultureInfo.InvariantCulture);
                if (f.Style == FontStyle.Regular)
                {
                    return "\"" + f.Name + "," + size + "\"";
                }
                return "\"" + f.Name + "," + size + "," + f.Style + "\"";
            }
            if (value is byte[])
            {
                byte[] bs = (byte[])value;
                StringBuilder hex = new StringBuilder();
                foreach (byte b in bs)
                {
                    hex.Append(b.ToString("X2"));
                }
                return "FromHex(\"" + hex + "\")";
            }
            if (value is Obj)
            {
                return value.ToString();
            }
            if (value is IList)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append('[');
                bool first = true;
                foreach (object item in (IList)value)
                {
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(ToSaveString(item));
                    first = false;
                }
                sb.Append(']');
                return sb.ToString();
            }
            return value.ToString();
        }

        /// <summary>
        /// One record line: "id: name=value ...". Fields whose name starts with '_' are not
        /// stored; a name that is no plain word is written _"name".
        /// </summary>
        public static string ToObjString(Obj obj)
        {
            if (obj == null)
            {
                return "";
            }
            StringBuilder r = new StringBuilder();
            r.Append(obj._ID == null ? "" : obj._ID);
            r.Append(':');
            List<string> keys = new List<string>(obj.Field.Keys);
            foreach (string k in keys)
            {
                if (k.Length == 0 || k[0] == '_')
                {
                    continue;
                }
                object value = obj.GetValue(k);
                if (value == null)
                {
                    continue;
                }
                if (IsLetterNumberUnderCore(k))
                {
                    r.Append(' ').Append(k);
                }
                else
                {
                    r.Append(" _\"").Append(Encode(k)).Append('"');
                }
                r.Append('=').Append(ToSaveString(value));
            }
            return r.ToString();
        }

        /// <summary>
        /// A record and its children, each child on its own line one TAB deeper than its parent;
        /// level is the TAB count of the first line.
        /// </summary>
        public static string ToObjAndChildString(Obj obj, int level)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(new string('\t', Math.Max(0, level)));
            sb.Append(ToObjString(obj));
            if (obj != null && obj._Childs != null)
            {
                foreach (Obj child in obj._Childs)
                {
                    sb.Append("\r\n");
                    sb.Append(ToObjAndChildString(child, level + 1));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A whole record tree from the top level, as Pack writes it.
        /// </summary>
        public static string ToObjTreeString(Obj obj)
        {
            return ToObjAndChildString(obj, 0);
        }

        /// <summary>
        /// A list as the text of a record file, one record tree after the other.
        /// </summary>
        public static string ToSellanex(Objs list)
        {
            StringBuilder sb = new StringBuilder();
            if (list != null)
            {
                foreach (Obj o in list)
                {
                    sb.Append(ToObjAndChildString(o, 0));
                    sb.Append("\r\n");
                }
            }
            return sb.ToString();
        }

        #endregion

        #region CSV

        static string DataPlainText(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            if (value is DateTime)
            {
                return DataColumnName(value);
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            if (DataIsNumber(value))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        /// <summary>
        /// The list as CSV with a header line of its field names; a value holding the separator,
        /// a quote or a line break is quoted, with its quotes doubled.
        /// </summary>
        public static string ToCSV(Objs list, string separator)
        {
            StringBuilder sb = new StringBuilder();
            if (list == null)
            {
                return "";
            }
            if (separator == null || separator.Length == 0)
            {
                separator = ",";
            }
            List<string> names = list.GetNames();
            for (int i = 0; i < names.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(separator);
                }
                sb.Append(DataCsvCell(names[i], separator));
            }
            sb.Append("\r\n");
            foreach (Obj o in list)
            {
                for (int i = 0; i < names.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(separator);
                    }
                    sb.Append(DataCsvCell(DataPlainText(o.GetValue(names[i])), separator));
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        static string DataCsvCell(string text, string separator)
        {
            if (text.IndexOf(separator, StringComparison.Ordinal) >= 0 || text.IndexOf('"') >= 0 || text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0
                || (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1]))))
            {
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }

        #endregion

        #region JSON

        static void DataJsonString(StringBuilder sb, string s)
        {
            sb.Append('"').Append(Encode(s)).Append('"');
        }

        static void DataJsonLine(StringBuilder sb, bool pretty, int level)
        {
            if (pretty)
            {
                sb.Append("\r\n");
                sb.Append(new string(' ', Math.Max(0, level) * 2));
            }
        }

        /// <summary>
        /// True when the value is a record or list already being written further out, which
        /// would repeat without end; it is written as null.
        /// </summary>
        static bool DataJsonOnPath(List<object> path, object value)
        {
            for (int i = 0; i < path.Count; i++)
            {
                if (object.ReferenceEquals(path[i], value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a value as JSON: an Obj as an object of its fields (its ID as "id" when withId,
        /// its children as "Childs"), lists and arrays as arrays, dates as
        /// "yyyy-MM-ddTHH:mm:ss".
        /// </summary>
        static void DataJson(StringBuilder sb, object value, bool withId, bool pretty, int level, List<object> path)
        {
            if (value == null || value is DBNull || DataJsonOnPath(path, value))
            {
                sb.Append("null");
                return;
            }
            if (value is string || value is char)
            {
                DataJsonString(sb, value.ToString());
                return;
            }
            if (value is bool)
            {
                sb.Append((bool)value ? "true" : "false");
                return;
            }
            if (value is DateTime)
            {
                DataJsonString(sb, ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                return;
            }
            if (value is double || value is float)
            {
                double d = Convert.ToDouble(value);
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    sb.Append("null");
                }
                else
                {
                    sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                }
                return;
            }
            if (DataIsNumber(value))
            {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            if (value is byte[])
            {
                DataJsonString(sb, Convert.ToBase64String((byte[])value));
                return;
            }
            if (value is Obj)
            {
                path.Add(value);
                DataJsonObj(sb, (Obj)value, withId, pretty, level, path);
                path.RemoveAt(path.Count - 1);
                return;
            }
            if (value is IDictionary)
            {
                IDictionary dic = (IDictionary)value;
                path.Add(value);
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dic)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    DataJsonLine(sb, pretty, level + 1);
                    DataJsonString(sb, e.Key == null ? "" : e.Key.ToString());
                    sb.Append(pretty ? ": " : ":");
                    DataJson(sb, e.Value, withId, pretty, level + 1, path);
                    first = false;
                }
                if (!first)
                {
                    DataJsonLine(sb, pretty, level);
                }
                sb.Append('}');
                path.RemoveAt(path.Count - 1);
                return;
            }
            if (value is IEnumerable)
            {
                path.Add(value);
                sb.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)value)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    DataJsonLine(sb, pretty, level + 1);
                    DataJson(sb, item, withId, pretty, level + 1, path);
                    first = false;
                }
                if (!first)
                {
                    DataJsonLine(sb, pretty, level);
                }
                sb.Append(']');
                path.RemoveAt(path.Count - 1);
                return;
            }
            DataJsonString(sb, value.ToString());
        }

        static void DataJsonObj(StringBuilder sb, Obj o, bool withId, bool pretty, int level, List<object> path)
        {
            sb.Append('{');
            bool first = true;
            if (withId && o.ID != null)
            {
                DataJsonLine(sb, pretty, level + 1);
                sb.Append(pretty ? "\"id\": " : "\"id\":");
                DataJsonString(sb, o.ID);
                first = false;
            }
            List<string> keys = new List<string>(o.Field.Keys);
            foreach (string key in keys)
            {
                if (key.Length == 0 || (withId && key.Equals("id", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (!first)
                {
                    sb.Append(',');
                }
                DataJsonLine(sb, pretty, level + 1);
                DataJsonString(sb, key);
                sb.Append(pretty ? ": " : ":");
                DataJson(sb, o.GetValue(key), withId, pretty, level + 1, path);
                first = false;
            }
            // Plain properties that a kind of Obj adds (such as ObjText.Text) are fields too.
            Type t = o.GetType();
            while (t != null && t != typeof(Obj) && t != typeof(object))
            {
                foreach (PropertyInfo pi in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    Type pt = pi.PropertyType;
                    bool plain = pt == typeof(string) || pt == typeof(bool) || pt == typeof(DateTime) || pt.IsPrimitive || pt == typeof(decimal);
                    if (!plain || !pi.CanRead || pi.GetIndexParameters().Length > 0 || o.Field.ContainsKey(pi.Name))
                    {
                        continue;
                    }
                    object v = null;
                    try
                    {
                        v = pi.GetValue(o, null);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    DataJsonLine(sb, pretty, level + 1);
                    DataJsonString(sb, pi.Name);
                    sb.Append(pretty ? ": " : ":");
                    DataJson(sb, v, withId, pretty, level + 1, path);
                    first = false;
                }
                t = t.BaseType;
            }
            if (o._Childs != null && o._Childs.Count > 0)
            {
                if (!first)
                {
                    sb.Append(',');
                }
                DataJsonLine(sb, pretty, level + 1);
                sb.Append(pretty ? "\"Childs\": " : "\"Childs\":");
                DataJson(sb, o._Childs, withId, pretty, level + 1, path);
                first = false;
            }
            if (!first)
            {
                DataJsonLine(sb, pretty, level);
            }
            sb.Append('}');
        }

        /// <summary>
        /// A value as JSON; a record gives an object of its fields (without its ID), a list an
        /// array of them.
        /// </summary>
        public static string ToJSON(object value)
        {
            StringBuilder sb = new StringBuilder();
            DataJson(sb, value, false, false, 0, new List<object>());
            return sb.ToString();
        }

        /// <summary>
        /// A JSON object of one member: ToJSON("error", "Login please!").
        /// </summary>
        public static string ToJSON(string name, object value)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d.Add(name, value);
            return ToJSON(d);
        }

        /// <summary>
        /// A JSON object of two members: ToJSON("count", 3, "last", date).
        /// </summary>
        public static string ToJSON(string name1, object value1, string name2, object value2)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d.Add(name1, value1);
            d[name2] = value2;
            return ToJSON(d);
        }

        /// <summary>
        /// A record or list as JSON with each record's ID as "id", the form .json data files are
        /// saved in.
        /// </summary>
        public static string ToJSONId(object value)
        {
            StringBuilder sb = new StringBuilder();
            DataJson(sb, value, true, false, 0, new List<object>());
            return sb.ToString();
        }

        /// <summary>
        /// Like ToJSONId, laid out on lines and indented two spaces a level, starting at level.
        /// </summary>
        public static string ToJSONIdButy(object value, int level)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(new string(' ', Math.Max(0, level) * 2));
            DataJson(sb, value, true, true, level, new List<object>());
            return sb.ToString();
        }

        /// <summary>
        /// The list as a JSON array of table rows: every row has every column of the list (null
        /// where it has no value), in the list's column order.
        /// </summary>
        public static string ToJSONList(Objs list)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            if (list != null)
            {
                List<string> names = list.GetNames();
                bool firstRow = true;
                foreach (Obj o in list)
                {
                    if (!firstRow)
                    {
                        sb.Append(',');
                    }
                    sb.Append('{');
                    for (int i = 0; i < names.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(',');
                        }
                        DataJsonString(sb, names[i]);
                        sb.Append(':');
                        DataJson(sb, o.GetValue(names[i]), false, false, 0, new List<object>());
                    }
                    sb.Append('}');
                    firstRow = false;
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// The list as one JSON object keyed by ID: {"p1":{...},"p2":{...}}.
        /// </summary>
        public static string ToJSONKey(Objs list)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            if (list != null)
            {
                bool first = true;
                foreach (Obj o in list)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    DataJsonString(sb, o.ID == null ? "" : o.ID);
                    sb.Append(':');
                    DataJson(sb, o, false, false, 0, new List<object>());
                    first = false;
                }
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Items as a JSON array: ["ann","bob"].
        /// </summary>
        public static string ToJSONArray(object[] items)
        {
            StringBuilder sb = new StringBuilder();
            DataJson(sb, items == null ? new object[0] : items, false, false, 0, new List<object>());
            return sb.ToString();
        }

        /// <summary>
        /// Reads JSON: an object gives an Obj (its "id" member becomes the ID, a "Childs" array
        /// its children), an array an LObj, a whole number an int (or long), other numbers a
        /// decimal, and true/false/null themselves. Faulty JSON throws a FormatException.
        /// </summary>
        public static object ParserJSON(string json)
        {
            if (json == null)
            {
                return null;
            }
            int i = 0;
            object value = DataJsonValue(json, ref i, 0);
            DataJsonSpace(json, ref i);
            if (i < json.Length)
            {
                throw new FormatException("JSON: unexpected '" + json[i] + "' at " + i);
            }
            return value;
        }

        static void DataJsonSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
        }

        static object DataJsonValue(string s, ref int i, int depth)
        {
            DataJsonSpace(s, ref i);
            if (i >= s.Length)
            {
                throw new FormatException("JSON: unexpected end");
            }
            if (depth > 256)
            {
                throw new FormatException("JSON: nested too deep");
            }
            char c = s[i];
            if (c == '{')
            {
                i++;
                Obj o = new Obj();
                DataJsonSpace(s, ref i);
                if (i < s.Length && s[i] == '}')
                {
                    i++;
                    return o;
                }
                while (true)
                {
                    DataJsonSpace(s, ref i);
                    if (i >= s.Length || s[i] != '"')
                    {
                        throw new FormatException("JSON: name expected at " + i);
                    }
                    string name = DataJsonReadString(s, ref i);
                    DataJsonSpace(s, ref i);
                    if (i >= s.Length || s[i] != ':')
                    {
                        throw new FormatException("JSON: ':' expected at " + i);
                    }
                    i++;
                    object v = DataJsonValue(s, ref i, depth + 1);
                    if (name.Equals("id", StringComparison.OrdinalIgnoreCase))
                    {
                        o.ID = v == null ? "" : v.ToString();
                    }
                    else if (name.Length > 0)
                    {
                        try
                        {
                            o.SetValue(name, v);
                        }
                        catch (Exception)
                        {
                            // A member that meets a property of another type is kept as a field.
                            o.Field.SetValue(name, v);
                        }
                    }
                    DataJsonSpace(s, ref i);
                    if (i < s.Length && s[i] == ',')
                    {
                        i++;
                        continue;
                    }
                    if (i < s.Length && s[i] == '}')
                    {
                        i++;
                        return o;
                    }
                    throw new FormatException("JSON: ',' or '}' expected at " + i);
                }
            }
            if (c == '[')
            {
                i++;
                LObj list = new LObj();
                DataJsonSpace(s, ref i);
                if (i < s.Length && s[i] == ']')
                {
                    i++;
                    return list;
                }
                while (true)
                {
                    list.Add(DataJsonValue(s, ref i, depth + 1));
                    DataJsonSpace(s, ref i);
                    if (i < s.Length && s[i] == ',')
                    {
                        i++;
                        continue;
                    }
                    if (i < s.Length && s[i] == ']')
                    {
                        i++;
                        return list;
                    }
                    throw new FormatException("JSON: ',' or ']' expected at " + i);
                }
            }
            if (c == '"')
            {
                return DataJsonReadString(s, ref i);
            }
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0)
            {
                i += 4;
                return true;
            }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0)
            {
                i += 5;
                return false;
            }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0)
            {
                i += 4;
                return null;
            }
            int start = i;
            bool whole = true;
            if (i < s.Length && s[i] == '-')
            {
                i++;
            }
            while (i < s.Length && ((s[i] >= '0' && s[i] <= '9') || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-'))
            {
                if (s[i] == '.' || s[i] == 'e' || s[i] == 'E')
                {
                    whole = false;
                }
                i++;
            }
            string number = s.Substring(start, i - start);
            if (number.Length == 0 || number == "-")
            {
                throw new FormatException("JSON: unexpected '" + c + "' at " + start);
            }
            if (whole)
            {
                int n;
                if (int.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
                {
                    return n;
                }
                long l;
                if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                {
                    return l;
                }
            }
            decimal d;
            if (decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            double db;
            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out db))
            {
                return db;
            }
            throw new FormatException("JSON: bad number " + number);
        }

        static string DataJsonReadString(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"')
                {
                    i++;
                    return sb.ToString();
                }
                if (c == '\\')
                {
                    if (i + 1 >= s.Length)
                    {
                        break;
                    }
                    char e = s[i + 1];
                    switch (e)
                    {
                        case 'n':
                            sb.Append('\n');
                            break;
                        case 'r':
                            sb.Append('\r');
                            break;
                        case 't':
                            sb.Append('\t');
                            break;
                        case 'b':
                            sb.Append('\b');
                            break;
                        case 'f':
                            sb.Append('\f');
                            break;
                        case 'u':
                            if (i + 5 >= s.Length)
                            {
                                throw new FormatException("JSON: bad \\u at " + i);
                            }
                            sb.Append((char)int.Parse(s.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default:
                            sb.Append(e);
                            break;
                    }
                    i += 2;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            throw new FormatException("JSON: unclosed text");
        }

        #endregion
    }
}

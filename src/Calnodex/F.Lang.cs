/*
 * The script-language part of F: the shared evaluation context and variable stores that Cal, Fi
 * and Block/Solve read and write, and the literal, number and text helpers their tokenizers use.
 * Scripts also call these public static methods by name through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// The object bare names are read from and written to while a Cal or Solve script runs.
        /// </summary>
        public static object Current;
        /// <summary>
        /// The file (ObjIO) selected by "\file:" or "::"; "name:" finds its Objs in its Data.
        /// </summary>
        public static ObjIO CurrentIO;
        /// <summary>
        /// The Obj selected last by "name:" or "x::"; "|name:" nests under it.
        /// </summary>
        public static Obj CurrentObj;
        /// <summary>
        /// The parent of the Objs Solve's tree definitions add to.
        /// </summary>
        public static Obj CurrentP;
        /// <summary>
        /// The value set by "x::" in Cal.
        /// </summary>
        public static object CurrentParent;
        /// <summary>
        /// Local variables, "$x" in the scripts.
        /// </summary>
        public static ListDic Local = new ListDic();
        /// <summary>
        /// Variables written "#x" in Cal.
        /// </summary>
        public static ListDic _Var = new ListDic();
        /// <summary>
        /// Named objects, "#x" in Fi; the document puts its controls here.
        /// </summary>
        public static ListDic Hash = new ListDic();
        /// <summary>
        /// Names every Fi script sees before the fields of its object.
        /// </summary>
        public static ListDic Globle = new ListDic();
        /// <summary>
        /// The user table, "@x" in the scripts.
        /// </summary>
        public static ObjIO UserIO;
        /// <summary>
        /// The object the Cal name "lookup" gives.
        /// </summary>
        public static object LookupObj;
        /// <summary>
        /// The list a Solve query runs over; its Joins give the joined tables by name.
        /// </summary>
        public static Objs QueryList;

        #region Text

        /// <summary>
        /// Unescapes the text of a string literal: \n, \r, \t, \0, \b, \f, \\, \", \', \`, \/ and
        /// \uXXXX. A backslash before any other character is kept as written, so "C:\data" stays.
        /// </summary>
        public static string Decode(this string text)
        {
            if (text == null)
            {
                return null;
            }
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = text[i + 1];
                switch (n)
                {
                    case 'n':
                        sb.Append('\n');
                        i++;
                        break;
                    case 'r':
                        sb.Append('\r');
                        i++;
                        break;
                    case 't':
                        sb.Append('\t');
                        i++;
                        break;
                    case '0':
                        sb.Append('\0');
                        i++;
                        break;
                    case 'b':
                        sb.Append('\b');
                        i++;
                        break;
                    case 'f':
                        sb.Append('\f');
                        i++;
                        break;
                    case '\\':
                    case '"':
                    case '\'':
                    case '`':
                    case '/':
                        sb.Append(n);
                        i++;
                        break;
                    case 'u':
                        int code;
                        if (i + 5 < text.Length && int.TryParse(text.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code);
                            i += 5;
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The text of a verbatim literal @"...": only \uXXXX escapes are turned into their
        /// characters, every other backslash is kept.
        /// </summary>
        public static string DecodeUnicode(string text)
        {
            if (text == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int code;
                if (c == '\\' && i + 5 < text.Length && text[i + 1] == 'u' && int.TryParse(text.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                {
                    sb.Append((char)code);
                    i += 5;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes text so it can be written between double quotes and read back with Decode:
        /// backslash, double quote, \n, \r, \t and other control characters (as \uXXXX).
        /// </summary>
        public static string Encode(this string text)
        {
            if (text == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u" + ((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whether text starts with value, ignoring case; false when either is null.
        /// </summary>
        public static bool StartWith(string text, string value)
        {
            if (text == null || value == null)
            {
                return false;
            }
            return text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether text ends with value, ignoring case; false when either is null.
        /// </summary>
        public static bool EndWith(string text, string value)
        {
            if (text == null || value == null)
            {
                return false;
            }
            return text.EndsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blanks out // comments (to the end of the line) outside string literals, keeping the
        /// length and the line breaks, so offsets into the text stay valid. A // right after ':'
        /// (as in http://) is not a comment.
        /// </summary>
        public static string RemoveComment(string content)
        {
            if (content == null)
            {
                return "";
            }
            if (content.IndexOf("//") < 0)
            {
                return content;
            }
            char[] cs = content.ToCharArray();
            for (int i = 0; i < cs.Length; i++)
            {
                char c = cs[i];
                if (c == '"' || c == '\'' || c == '`')
                {
                    int end;
                    if (i > 0 && cs[i - 1] == '@')
                    {
                        end = F1.FindEndStringIndexBase(content, i + 1, c);
                    }
                    else
                    {
                        end = F1.FindEndStringIndex(content, i + 1, c);
                    }
                    if (end > i)
                    {
                        i = end;
                    }
                }
                else if (c == '/' && i + 1 < cs.Length && cs[i + 1] == '/' && (i == 0 || cs[i - 1] != ':'))
                {
                    while (i < cs.Length && cs[i] != '\n' && cs[i] != '\r')
                    {
                        cs[i] = ' ';
                        i++;
                    }
                }
            }
            return new string(cs);
        }

        /// <summary>
        /// The text a value is shown and compared with: "" for null, dates as dd/MM/yyyy (with
        /// HH:mm:ss when there is a time), numbers with a '.' decimal point.
        /// </summary>
        public static string ToViewString(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is string)
            {
                return (string)value;
            }
            if (value is DateTime)
            {
                DateTime d = (DateTime)value;
                if (d.TimeOfDay.Ticks == 0)
                {
                    return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                }
                return d.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is IFormattable)
            {
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        /// <summary>
        /// The value written as script code that gives it back, as record files store it.
        /// </summary>
        public static string ToViewCodeString(object value)
        {
            return ToSaveString(value);
        }

        /// <summary>
        /// Every match of the pattern in the text, one Obj a match in text order, with the matched
        /// text under Content.
        /// </summary>
        public static Objs MatchRegex(string text, string pattern)
        {
            Objs list = new Objs();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, pattern))
            {
                Obj o = new Obj("item" + list.Count.ToString().PadLeft(5, '0'));
                o.SetValue("Content", m.Value);
                list.Add(o);
            }
            return list;
        }

        #endregion

        #region Numbers

        /// <summary>
        /// Whether text is a plain decimal number: an optional '-', digits, and at most one '.'
        /// followed by digits, e.g. "12", "-3", "0.5"; not "1e5", "0x1F" or "5.".
        /// </summary>
        public static bool IsNumberString(string text)
        {
            if (text == null || text.Length == 0)
            {
                return false;
            }
            int i = 0;
            if (text[0] == '-')
            {
                i = 1;
            }
            int digits = 0;
            bool dot = false;
            bool digitAfterDot = false;
            for (; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= '0' && c <= '9')
                {
                    digits++;
                    if (dot)
                    {
                        digitAfterDot = true;
                    }
                }
                else if (c == '.' && !dot)
                {
                    dot = true;
                }
                else
                {
                    return false;
                }
            }
            return digits > 0 && (!dot || digitAfterDot);
        }

        /// <summary>
        /// Whether value is of a numeric type (the built-in integer and floating types, decimal
        /// and BigInteger).
        /// </summary>
        public static bool IsNumberType(object value)
        {
            return value is int || value is long || value is decimal || value is double || value is float
                || value is short || value is byte || value is sbyte || value is uint || value is ulong
                || value is ushort || value is BigInteger;
        }

        /// <summary>
        /// Reads a decimal written with '.' as the decimal point (thousands commas allowed), then
        /// in the current culture; text that is no number gives 0.
        /// </summary>
        public static decimal StringToDecimal(string text)
        {
            if (text == null)
            {
                return 0;
            }
            string s = text.Trim();
            decimal d;
            if (decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            if (decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out d))
            {
                return d;
            }
            return 0;
        }

        /// <summary>
        /// Reads a float written with '.' as the decimal point. Text with a unit after the number,
        /// such as "12px", gives the number; text that starts with no number gives 0.
        /// </summary>
        public static float StringToFloat(string text)
        {
            if (text == null)
            {
                return 0;
            }
            string s = text.Trim();
            float f;
            if (float.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out f))
            {
                return f;
            }
            int end = 0;
            if (end < s.Length && (s[end] == '-' || s[end] == '+'))
            {
                end++;
            }
            bool dot = false;
            while (end < s.Length && (char.IsDigit(s[end]) || (s[end] == '.' && !dot)))
            {
                if (s[end] == '.')
                {
                    dot = true;
                }
                end++;
            }
            if (end > 0 && float.TryParse(s.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
            {
                return f;
            }
            return 0;
        }

        /// <summary>
        /// The value of a number literal: with a '.' a decimal; more than 19 characters a
        /// BigInteger; more than 9 a long (a BigInteger if it does not fit); else an int.
        /// </summary>
        public static object StringToNumber(string text)
        {
            string s = text.Trim();
            if (s.IndexOf('.') > -1)
            {
                return StringToDecimal(s);
            }
            if (s.Length > 19)
            {
                return new BigInteger(s, 10);
            }
            if (s.Length > 9)
            {
                long l;
                if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                {
                    return l;
                }
                return new BigInteger(s, 10);
            }
            return int.Parse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The number a string of digits stands for, held within the int range.
        /// </summary>
        public static int Num(string text)
        {
            if (text == null)
            {
                return 0;
            }
            int n;
            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                return n;
            }
            return ClampToInt(StringToDecimal(text));
        }

        /// <summary>
        /// Any value as an int: null gives 0, true 1, numbers are cut to whole numbers (held
        /// within the int range), text is read as a number (0 when it is none).
        /// </summary>
        public static int ToInt(object value)
        {
            if (value == null)
            {
                return 0;
            }
            if (value is int)
            {
                return (int)value;
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is string)
            {
                string s = ((string)value).Trim();
                int n;
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                {
                    return n;
                }
                return ClampToInt(StringToDecimal(s));
            }
            if (value is double || value is float)
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d))
                {
                    return 0;
                }
                if (d >= int.MaxValue)
                {
                    return int.MaxValue;
                }
                if (d <= int.MinValue)
                {
                    return int.MinValue;
                }
                return (int)d;
            }
            if (IsNumberType(value))
            {
                return ClampToInt(StringToDecimal(value.ToString()));
            }
            return ToInt(value.ToString());
        }

        /// <summary>
        /// Any value as a float: null gives 0, true 1, numbers are converted, text is read with
        /// StringToFloat.
        /// </summary>
        public static float ToFloat(object value)
        {
            if (value == null)
            {
                return 0;
            }
            if (value is float)
            {
                return (float)value;
            }
            if (value is string)
            {
                return StringToFloat((string)value);
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is BigInteger)
            {
                return StringToFloat(value.ToString());
            }
            if (IsNumberType(value))
            {
                return Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            return StringToFloat(value.ToString());
        }

        static int ClampToInt(decimal d)
        {
            d = decimal.Truncate(d);
            if (d >= int.MaxValue)
            {
                return int.MaxValue;
            }
            if (d <= int.MinValue)
            {
                return int.MinValue;
            }
            return (int)d;
        }

        #endregion

        #region Hex

        /// <summary>
        /// The bytes written in hex text, two digits a byte (see FromHex).
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            return FromHex(hex);
        }

        /// <summary>
        /// The bytes written in hex text, two digits a byte, e.g. "0aFF" gives 10, 255. Spaces,
        /// '-' and ':' between the digits and a leading "0x" are skipped; an odd count of digits
        /// reads as if led by a 0. Any other character throws FormatException.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            if (hex == null)
            {
                return new byte[0];
            }
            string s = hex.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(2);
            }
            StringBuilder digits = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == ' ' || c == '-' || c == ':' || c == '\t' || c == '\r' || c == '\n')
                {
                    continue;
                }
                if (!Uri.IsHexDigit(c))
                {
                    throw new FormatException("'" + c + "' is not a hex digit");
                }
                digits.Append(c);
            }
            if (digits.Length % 2 == 1)
            {
                digits.Insert(0, '0');
            }
            byte[] bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)((Uri.FromHex(digits[2 * i]) << 4) | Uri.FromHex(digits[2 * i + 1]));
            }
            return bytes;
        }

        /// <summary>
        /// The bytes as upper-case hex, two digits a byte, e.g. "FFD8FFDB".
        /// </summary>
        public static string ToHex(byte[] data)
        {
            return ToHex(data, 0);
        }

        /// <summary>
        /// The bytes as upper-case hex with a space after every group bytes, e.g. group 2 gives
        /// "1A2B 3C4D 5E"; a group of 0 or less gives no spaces.
        /// </summary>
        public static string ToHex(byte[] data, int group)
        {
            if (data == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                if (group > 0 && i > 0 && i % group == 0)
                {
                    sb.Append(' ');
                }
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        #endregion

        #region Objects, files and scripts

        /// <summary>
        /// Makes Objs from text with one object a line, "id: x=1, y=2"; the part after the colon
        /// is run by Fi on the new Obj. A line without an "id:" head gets its line number as id.
        /// </summary>
        public static Objs TextToObjs(string text)
        {
            Objs list = new Objs();
            if (text == null)
            {
                return list;
            }
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string id = list.Count.ToString();
                string script = line;
                int colon = line.IndexOf(':');
                if (colon > 0 && IsPlainId(line.Substring(0, colon).Trim()))
                {
                    id = line.Substring(0, colon).Trim();
                    script = line.Substring(colon + 1).Trim();
                }
                Obj o = new Obj(id);
                if (script.Length > 0)
                {
                    Fi.RunAll(script, o);
                }
                list.AddObj(o);
            }
            return list;
        }

        static bool IsPlainId(string id)
        {
            if (id.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A value as an Obj: an Obj is returned as is; text such as "x=1, y=2" or "{x=1}" is run
        /// by Fi on a new Obj. Anything else gives null.
        /// </summary>
        public static Obj GetObj(object value)
        {
            if (value is Obj)
            {
                return (Obj)value;
            }
            if (value is string)
            {
                string s = ((string)value).Trim();
                if (s.Length >= 2 && s[0] == '{' && s[s.Length - 1] == '}')
                {
                    s = s.Substring(1, s.Length - 2);
                }
                Obj o = new Obj();
                if (s.Trim().Length > 0)
                {
                    Fi.RunAll(s, o);
                }
                return o;
            }
            return null;
        }

        /// <summary>
        /// The folders (with a trailing '\') and then the files in a folder of the program's
        /// folder tree, written as "\" for the root or "\docs" (also "\docs\"); each group is
        /// sorted by name. A folder that does not exist gives an empty list.
        /// </summary>
        public static string[] GetFileNameAndFolders(string path)
        {
            List<string> names = new List<string>();
            if (path == null)
            {
                return names.ToArray();
            }
            string full = Cache.ToFullFileName(path);
            if (Path.DirectorySeparatorChar != '\\')
            {
                full = full.Replace('\\', Path.DirectorySeparatorChar);
            }
            if (!Directory.Exists(full))
            {
                return names.ToArray();
            }
            List<string> folders = new List<string>();
            foreach (string d in Directory.GetDirectories(full))
            {
                folders.Add(Path.GetFileName(d) + "\\");
            }
            List<string> files = new List<string>();
            foreach (string f in Directory.GetFiles(full))
            {
                files.Add(Path.GetFileName(f));
            }
            folders.Sort(StringComparer.OrdinalIgnoreCase);
            files.Sort(StringComparer.OrdinalIgnoreCase);
            names.AddRange(folders);
            names.AddRange(files);
            return names.ToArray();
        }

        /// <summary>
        /// The names of the built-in script functions (F's public static methods), each once,
        /// sorted; the code-completion list.
        /// </summary>
        public static string[] Functions()
        {
            List<string> names = new List<string>();
            foreach (MethodInfo mi in typeof(F).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (!mi.IsSpecialName && !names.Contains(mi.Name))
                {
                    names.Add(mi.Name);
                }
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }

        /// <summary>
        /// Runs a Fi script, as a delayed document task does: against the shown document's object
        /// when there is a main window, else against F.Current. Gives the script's value.
        /// </summary>
        public static object Run(string command)
        {
            if (command == null || command.Trim().Length == 0)
            {
                return null;
            }
            object target = Current;
            if (F11 != null && F11.Doc != null)
            {
                target = F11.Doc.Target;
            }
            return Fi.RunAll(command, target);
        }

        #endregion
    }
}

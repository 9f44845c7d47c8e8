/*
 * Script-language helpers of F1: the operator and keyword lists the tokenizers of Cal, Fi and
 * Block/Solve share, and the finders they use to cut text into tokens. A finder is given the
 * index just after an opener and returns the index of the matching closer, or -1 when there is
 * none. The bracket finders step over string literals ("...", '...', `...`, with backslash
 * escapes; @"..." is verbatim) and over // comments, so a closer inside them does not count. A //
 * right after ':' (as in http://) is not a comment. Also the shared objects SvgObj parses and
 * measures with.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Calnodex
{
    public static partial class F1
    {
        /// <summary>
        /// The two-character operators of Cal and Block/Solve; a symbol and the next one are
        /// joined when the pair is listed here.
        /// </summary>
        public static string[] ListFSymbol2 = new string[]
        {
            "==", "!=", ">=", "<=", "&&", "||", "++", "--", "+=", "-=", "*=", "/=", "%=", "^=",
            "**", ":=", "::", ">>", "<<", "%%", "%>", "%<"
        };

        /// <summary>
        /// The Cal keywords that start a statement (parsed by Cal.MTest1A).
        /// </summary>
        public static string[] ListSyntax = new string[]
        {
            "if", "for", "while", "switch", "case", "default", "function", "break", "return"
        };

        static string[] ListFiSymbol2 = new string[]
        {
            "==", "!=", "<=", ">=", "&&", "||", "++", "--", "+=", "-=", "*=", "/=", "%=", "=>", "??",
            "::", ":=", "%%", "%<", "%>", "is!"
        };

        static string[] ListFiSyntax = new string[]
        {
            "if", "else", "for", "while", "switch", "case", "default", "break", "continous",
            "this", "parent"
        };

        /// <summary>
        /// The last Block SvgObj.Parser made.
        /// </summary>
        public static Code.Block Block1;

        static Code.Solve _Solve1;
        static DD.Draw _Draw1;
        static Dictionary<string, int> _DupNameFunc;

        /// <summary>
        /// The Solve SvgObj.Parser runs its Block with, made on first use.
        /// </summary>
        public static Code.Solve Solve1
        {
            get
            {
                if (_Solve1 == null)
                {
                    _Solve1 = new Code.Solve();
                }
                return _Solve1;
            }
        }

        /// <summary>
        /// The Draw SvgObj measures its text with, made on first use.
        /// </summary>
        public static DD.Draw Draw1
        {
            get
            {
                if (_Draw1 == null)
                {
                    _Draw1 = new DD.Draw();
                }
                return _Draw1;
            }
        }

        /// <summary>
        /// The names of F's public static methods that have more than one overload, with the
        /// number of overloads; such a call is matched by the argument types.
        /// </summary>
        public static Dictionary<string, int> DupNameFunc
        {
            get
            {
                if (_DupNameFunc == null)
                {
                    Dictionary<string, int> count = new Dictionary<string, int>();
                    foreach (MethodInfo mi in typeof(F).GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (mi.IsSpecialName)
                        {
                            continue;
                        }
                        if (count.ContainsKey(mi.Name))
                        {
                            count[mi.Name]++;
                        }
                        else
                        {
                            count.Add(mi.Name, 1);
                        }
                    }
                    Dictionary<string, int> dup = new Dictionary<string, int>();
                    foreach (KeyValuePair<string, int> kv in count)
                    {
                        if (kv.Value > 1)
                        {
                            dup.Add(kv.Key, kv.Value);
                        }
                    }
                    _DupNameFunc = dup;
                }
                return _DupNameFunc;
            }
        }

        /// <summary>
        /// Whether text is a two-character (or "is!") operator of Fi.
        /// </summary>
        public static bool IsSymbol2(string text)
        {
            return Array.IndexOf(ListFiSymbol2, text) > -1;
        }

        /// <summary>
        /// Whether word is a keyword of Fi (if, else, for, while, switch, case, default, break,
        /// continous, this, parent).
        /// </summary>
        public static bool IsSyntaxWord(string word)
        {
            return Array.IndexOf(ListFiSyntax, word) > -1;
        }

        /// <summary>
        /// The index of the first character from start on that is one of chars, or -1.
        /// </summary>
        public static int FindEndOneOf(string s, int start, string chars)
        {
            if (s == null || chars == null)
            {
                return -1;
            }
            for (int i = Math.Max(0, start); i < s.Length; i++)
            {
                if (chars.IndexOf(s[i]) >= 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The index of the quote that ends a string whose text starts at start; a backslash
        /// escapes the character after it. -1 when the string is not closed.
        /// </summary>
        public static int FindEndStringIndex(string s, int start, char quote)
        {
            if (s == null)
            {
                return -1;
            }
            for (int i = Math.Max(0, start); i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\')
                {
                    i++;
                }
                else if (c == quote)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The index of the quote that ends a verbatim string (no escapes) whose text starts at
        /// start, or -1.
        /// </summary>
        public static int FindEndStringIndexBase(string s, int start, char quote)
        {
            if (s == null || start > s.Length)
            {
                return -1;
            }
            return s.IndexOf(quote, Math.Max(0, start));
        }

        /// <summary>
        /// The index of the ')' that closes the '(' just before start, or -1.
        /// </summary>
        public static int FindEndParenthesisIndex(string s, int start)
        {
            return FindClose(s, start, '(', ')');
        }

        /// <summary>
        /// The index of the ']' that closes the '[' just before start, or -1.
        /// </summary>
        public static int FindEndBracketIndex(string s, int start)
        {
            return FindClose(s, start, '[', ']');
        }

        /// <summary>
        /// The index of the '}' that closes the '{' just before start, or -1.
        /// </summary>
        public static int FindEndBraceIndex(string s, int start)
        {
            return FindClose(s, start, '{', '}');
        }

        /// <summary>
        /// Looking back from index (a '}' or any place inside braces), the index of the '{' that
        /// opens that block, or -1.
        /// </summary>
        public static int FindBeginBraceIndex(string s, int index)
        {
            if (s == null)
            {
                return -1;
            }
            int depth = 0;
            for (int i = Math.Min(index, s.Length - 1); i >= 0; i--)
            {
                char c = s[i];
                if (c == '}')
                {
                    depth++;
                }
                else if (c == '{')
                {
                    depth--;
                    if (depth <= 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// The index of the '>' that ends a tag whose text starts at start, or -1.
        /// </summary>
        public static int FindEndTagHtmlIndex(string s, int start)
        {
            if (s == null || start > s.Length)
            {
                return -1;
            }
            return s.IndexOf('>', Math.Max(0, start));
        }

        /// <summary>
        /// Like FindEndTagHtmlIndex, but a '>' inside a quoted attribute value does not end the
        /// tag. An unclosed quote counts as a plain character.
        /// </summary>
        public static int FindEndTagHtmlIndexAllowString(string s, int start)
        {
            if (s == null)
            {
                return -1;
            }
            for (int i = Math.Max(0, start); i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\'')
                {
                    int end = FindEndStringIndex(s, i + 1, c);
                    if (end > i)
                    {
                        i = end;
                    }
                }
                else if (c == '>')
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The index of the "&lt;/tag&gt;" (any case) that closes a tag opened before from, where
        /// lowerTag is the lower-case tag name; tags of the same name opened in between are
        /// matched first, and self-closing ones are skipped. -1 when there is none.
        /// </summary>
        public static int FindStartCloseTagHtmlIndex(string s, int from, string lowerTag)
        {
            if (s == null || lowerTag == null || lowerTag.Length == 0)
            {
                return -1;
            }
            int length = lowerTag.Length;
            int depth = 1;
            int i = Math.Max(0, from);
            while (i < s.Length)
            {
                int lt = s.IndexOf('<', i);
                if (lt < 0)
                {
                    return -1;
                }
                if (lt + 1 < s.Length && s[lt + 1] == '/')
                {
                    int end = lt + 2 + length;
                    if (end < s.Length && s[end] == '>' && string.Compare(s, lt + 2, lowerTag, 0, length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        depth--;
                        if (depth == 0)
                        {
                            return lt;
                        }
                    }
                }
                else
                {
                    int end = lt + 1 + length;
                    if (end < s.Length && " \t\r\n/>".IndexOf(s[end]) >= 0 && string.Compare(s, lt + 1, lowerTag, 0, length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        int gt = FindEndTagHtmlIndexAllowString(s, end);
                        if (gt < 0)
                        {
                            return -1;
                        }
                        if (s[gt - 1] != '/')
                        {
                            depth++;
                        }
                        i = gt + 1;
                        continue;
                    }
                }
                i = lt + 1;
            }
            return -1;
        }

        /// <summary>
        /// Whether content ends inside a string literal that is still open.
        /// </summary>
        public static bool IsInString(string content)
        {
            if (content == null)
            {
                return false;
            }
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                if (c == '"' || c == '\'' || c == '`')
                {
                    int end;
                    if (i > 0 && content[i - 1] == '@')
                    {
                        end = FindEndStringIndexBase(content, i + 1, c);
                    }
                    else
                    {
                        end = FindEndStringIndex(content, i + 1, c);
                    }
                    if (end < 0)
                    {
                        return true;
                    }
                    i = end;
                }
            }
            return false;
        }

        /// <summary>
        /// Re-indents a block of code that starts at its '{': every line after the first is
        /// indented by four spaces for each brace still open before it (plus level), and a line
        /// starting with '}' by one less. Blank lines stay empty.
        /// </summary>
        public static string FormatBrace(string content, int level)
        {
            if (content == null)
            {
                return "";
            }
            string[] lines = content.Split('\n');
            StringBuilder sb = new StringBuilder();
            int depth = level;
            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li];
                bool cr = line.EndsWith("\r");
                if (cr)
                {
                    line = line.Substring(0, line.Length - 1);
                }
                if (li > 0)
                {
                    line = line.Trim(' ', '\t');
                    if (line.Length > 0)
                    {
                        int d = depth;
                        if (line[0] == '}')
                        {
                            d--;
                        }
                        line = new string(' ', Math.Max(0, d) * 4) + line;
                    }
                }
                depth += CountBraces(line);
                sb.Append(line);
                if (cr)
                {
                    sb.Append('\r');
                }
                if (li < lines.Length - 1)
                {
                    sb.Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Text for SvgObj: HTML entities such as &amp;lt; are decoded and line breaks become
        /// "\n". null gives "".
        /// </summary>
        public static string DecodeText(string text)
        {
            if (text == null)
            {
                return "";
            }
            return System.Net.WebUtility.HtmlDecode(text).Replace("\r\n", "\n");
        }

        static int CountBraces(string line)
        {
            int n = 0;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"' || c == '\'' || c == '`')
                {
                    int end = FindEndStringIndex(line, i + 1, c);
                    if (end > i)
                    {
                        i = end;
                    }
                }
                else if (c == '{')
                {
                    n++;
                }
                else if (c == '}')
                {
                    n--;
                }
            }
            return n;
        }

        static int FindClose(string s, int start, char open, char close)
        {
            if (s == null)
            {
                return -1;
            }
            int depth = 1;
            for (int i = Math.Max(0, start); i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\'' || c == '`')
                {
                    int end;
                    if (i > 0 && s[i - 1] == '@')
                    {
                        end = FindEndStringIndexBase(s, i + 1, c);
                    }
                    else
                    {
                        end = FindEndStringIndex(s, i + 1, c);
                    }
                    if (end > i)
                    {
                        i = end;
                    }
                }
                else if (c == '/' && i + 1 < s.Length && s[i + 1] == '/' && (i == 0 || s[i - 1] != ':'))
                {
                    while (i + 1 < s.Length && s[i + 1] != '\n')
                    {
                        i++;
                    }
                }
                else if (c == open)
                {
                    depth++;
                }
                else if (c == close)
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}

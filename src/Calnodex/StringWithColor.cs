/*
 * Holds text with a parallel list of one colour code per character, and keeps both the same length
 * through Check, Insert and Remove. FormatColor recomputes every code from the text, marking
 * keywords, numbers, double-quoted strings and // comments, with comments applied last so they
 * override the rest. FormatColorRegular adds codes for any other pattern.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Calnodex
{
    public class StringWithColor
    {
        public string Text = "";
        public List<byte> Color = new List<byte>();
        public List<byte> Type = new List<byte>();

        /// <summary>
        /// Characters that end a word; the word just ended is tested as a keyword or a number.
        /// </summary>
        private string token = " +-*/{}()[]$%^&|!=\"';:,\r\n\t";

        public StringWithColor()
        {
        }

        public StringWithColor(string text)
        {
            Text = text;
            Check();
        }
         

        /// <summary>
        /// Codes are reset to 0 only when the lengths differ; otherwise existing codes are kept.
        /// </summary>
        public void Check()
        {
            if (Text.Length != Color.Count)
            {
                Color.Clear();
                for (int i = 0; i < Text.Length; i++)
                {
                    Color.Add(0);
                }
            }
        }

        /// <summary>
        /// New characters take the code of the character before index, and code 0 at index 0. If
        /// that character is a quote, they take the code of the character after it instead. So
        /// typing right after the closing quote of a code-1 string that is followed by code-0 text
        /// gives code 0.
        /// </summary>
        public bool Insert(int index, string content)
        {
            if (index < 0 || index > Text.Length)
            {
                return false;
            }

            Text = Text.Insert(index, content);


            if (index > 0)
            {
                byte c = Color[index - 1];

                if ((Text[index - 1] == '\'' || Text[index - 1] == '"') && index < Color.Count)
                {
                    byte d = Color[index];
                    if (c != d)
                    {
                        c = d;
                    }
                }

                for (int i = 0; i < content.Length; i++)
                {
                    Color.Insert(index, c);
                }
            }
            else
            {
                for (int i = 0; i < content.Length; i++)
                {
                    Color.Insert(0, 0);
                }
            }
            return true;
        }

        public bool Remove(int index, int count)
        {

            // Rejects empty text and any range that runs past the end, returning false.
            if (Text.Length == 0 || index < 0 || index > Text.Length || index + count > Text.Length)
            {
                return false;
            }

            Text = Text.Remove(index, count);
            Color.RemoveRange(index, count);

            return true;
        }

        /// <summary>
        /// end is exclusive; the call fails when the range passes the end or the codes are out of
        /// step with the text.
        /// </summary>
        public bool SetColor(int start, int end, byte color)
        {
            if (start < 0 || start > Text.Length || end > Text.Length || Text.Length != Color.Count)
            {
                return false;
            }
            for (int i = start; i < end; i++)
            {
                Color[i] = color;
            }
            return true;
        }

        public void FillColor(byte color)
        {
            Color.Clear();
            for (int i = 0; i < Text.Length; i++)
            {
                Color.Add(color);
            }
        }

        public void FormatColor()
        {
            FillColor(0);
            byte string_color = 1;
            byte number_color = 2;
            byte number_color_minus = 3;
            byte key_color = 4;
            byte comment_color = 5;
            StringBuilder split = new StringBuilder();


            for (int i = 0; i < Text.Length; i++)
            {
                char c = Text[i];
                if (token.IndexOf(c) >= 0)
                {
                    if (split.Length > 0)
                    {
                        if (Array.IndexOf(F1.ListSyntax, split.ToString()) > -1)
                        {
                            SetColor(i - split.Length, i, key_color);
                        }
                        else if (F.IsNumberString(split.ToString()))
                        {
                            // A '-' just before a number is coloured with it as code 3: in
                            // "x=-5;", the ';' ends the word "5" and positions 2 to 3 get code 3.
                            if (i - split.Length > 0 && Text[i - 1 - split.Length] == '-')
                            {
                                SetColor(i - split.Length - 1, i, number_color_minus);
                            }
                            else
                            {
                                SetColor(i - split.Length, i, number_color);
                            }
                        }
                    }
                    split.Length = 0;
                }
                else
                {
                    split.Append(c);
                }

                switch (c)
                {
                    case '"':
                        {
                            int index = F1.FindEndStringIndex(Text, i + 1, c);
                            // When a closing position is found, the whole quoted span including
                            // both quotes gets code 1, and i jumps there so words inside are not
                            // coloured; otherwise the quote keeps code 0.
                            if (index > 0)
                            {
                                SetColor(i, index + 1, string_color);
                                i = index;
                            }
                        }
                        break;
                }
            }

            // Handles a final word that has no delimiter after it.
            if (split.Length > 0)
            {
                if (Array.IndexOf(F1.ListSyntax, split.ToString()) > -1)
                {
                    SetColor(Text.Length - split.Length, Text.Length, key_color);
                }
                else if (F.IsNumberString(split.ToString()))
                {
                    if (Text.Length - split.Length > 0 && Text[Text.Length - split.Length - 1] == '-')
                    {
                        SetColor(Text.Length - split.Length - 1, Text.Length, number_color_minus);
                    }
                    else
                    {
                        SetColor(Text.Length - split.Length, Text.Length, number_color);
                    }
                }
            }

            FormatColorComment(comment_color);
        }

        public void FormatColorComment(byte color)
        {
            // The lookbehind skips "//" straight after ':', so "://" is not treated as a comment;
            // each match runs to the end of its line.
            System.Text.RegularExpressions.Regex regx = new System.Text.RegularExpressions.Regex("(?<!:)//[^\\n\\r]*");
            System.Text.RegularExpressions.MatchCollection ms = regx.Matches(Text);
            foreach (System.Text.RegularExpressions.Match m in ms)
            {
                if (m.Index <= 0 || Text[m.Index - 1] != ':')
                {
                    SetColor(m.Index, m.Index + m.Length, color);
                }
            }
        }

        /// <summary>
        /// An empty match colours nothing, since its end equals its start.
        /// </summary>
        public void FormatColorRegular(string regular, byte color)
        {
            System.Text.RegularExpressions.Regex regx = new System.Text.RegularExpressions.Regex(regular);
            System.Text.RegularExpressions.MatchCollection ms = regx.Matches(Text);
            foreach (System.Text.RegularExpressions.Match m in ms)
            {
                SetColor(m.Index, m.Index + m.Length, color);

            }
        }
    }
}

/*
 * Library helpers of F for the text, translation, HTML and data-cube parts: unique names for new
 * records, collapsing repeated characters, Vietnamese accent removal, the distinct values of a
 * field, and element lookup in a parsed HTML tree. Scripts also call these by name.
 */
using System;
using System.Globalization;
using System.Text;

namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// A name no other call returns, used as the ID of a new record.
        /// </summary>
        public static string Unique()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The text with every run of the given character string cut to one: ("a__b___c", "_")
        /// gives "a_b_c".
        /// </summary>
        public static string EatSameChar(string text, string c)
        {
            if (text == null || string.IsNullOrEmpty(c))
            {
                return text;
            }
            string twice = c + c;
            while (text.IndexOf(twice, StringComparison.Ordinal) >= 0)
            {
                text = text.Replace(twice, c);
            }
            return text;
        }

        /// <summary>
        /// The text with every run of spaces cut to one space: "good   day" gives "good day".
        /// </summary>
        public static string EatSameSpace(string text)
        {
            return EatSameChar(text, " ");
        }

        /// <summary>
        /// Vietnamese text without its accents: "Hà Nội" gives "Ha Noi", "đường" gives "duong".
        /// </summary>
        public static string RemoveAccentsVN(string text)
        {
            if (text == null)
            {
                return null;
            }
            string d = text.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(d.Length);
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                if (c == 'đ')
                {
                    c = 'd';
                }
                else if (c == 'Đ')
                {
                    c = 'D';
                }
                sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The distinct values of a field over the whole list, in first-seen order (null counts as
        /// a value).
        /// </summary>
        public static object[] GetGroup(Objs list, string field)
        {
            return list.GetDistinctValues(-1, field).ToArray();
        }

        /// <summary>
        /// The elements of a parsed HTML tree (TagNode) named tag, searched from the given nodes
        /// down; the search does not go inside an element that matched, so the rows of a nested
        /// table are not mixed in.
        /// </summary>
        public static Objs HtmlQuery(Objs nodes, string tag)
        {
            Objs result = new Objs();
            if (nodes == null)
            {
                return result;
            }
            foreach (Obj o in nodes)
            {
                TagNode node = o as TagNode;
                if (node != null && string.Equals(node.Tag, tag, StringComparison.OrdinalIgnoreCase))
                {
                    result.AddObj(node);
                }
                else if (o._Childs != null)
                {
                    result.AddRange(HtmlQuery(o._Childs, tag));
                }
            }
            return result;
        }
    }
}

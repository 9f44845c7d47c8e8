/*
 * The list value of the script languages, written [a, b, c]. Set fills it from the text between
 * the brackets: the text is cut at its top-level commas (commas inside strings, (), [] or {} stay
 * with their item) and each item is run as a Cal script against F.Current.
 */
using System.Collections.Generic;

namespace Calnodex
{
    public class LObj : List<object>
    {
        /// <summary>
        /// Replaces the items with the values of the comma-separated items of listText, e.g.
        /// "1, \"a\", x + 1" gives 1, "a" and the value of x + 1. Empty items are skipped.
        /// </summary>
        public void Set(string listText)
        {
            Clear();
            if (listText == null)
            {
                return;
            }
            int start = 0;
            int i = 0;
            while (i <= listText.Length)
            {
                if (i == listText.Length || listText[i] == ',')
                {
                    AddItem(listText.Substring(start, i - start));
                    start = i + 1;
                    i++;
                    continue;
                }
                int end = -1;
                switch (listText[i])
                {
                    case '"':
                    case '\'':
                    case '`':
                        if (i > 0 && listText[i - 1] == '@')
                        {
                            end = F1.FindEndStringIndexBase(listText, i + 1, listText[i]);
                        }
                        else
                        {
                            end = F1.FindEndStringIndex(listText, i + 1, listText[i]);
                        }
                        break;
                    case '(':
                        end = F1.FindEndParenthesisIndex(listText, i + 1);
                        break;
                    case '[':
                        end = F1.FindEndBracketIndex(listText, i + 1);
                        break;
                    case '{':
                        end = F1.FindEndBraceIndex(listText, i + 1);
                        break;
                }
                if (end > i)
                {
                    i = end + 1;
                }
                else
                {
                    i++;
                }
            }
        }

        private void AddItem(string item)
        {
            item = item.Trim();
            if (item.Length > 0)
            {
                Add(Cal.RunDemo(item, F.Current));
            }
        }
    }
}

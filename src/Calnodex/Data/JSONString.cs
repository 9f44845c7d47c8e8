/*
 * Builds one flat JSON object. Each Add method appends a name-value pair and a trailing
 * comma-space to a shared builder and returns the instance for chaining. ToString strips the last
 * separator and adds the braces.
 */
using System;
using System.Linq;
using System.Text;
using Calnodex;

namespace Calnodex.Data
{
    public class JSONString
    {

        StringBuilder sb = new StringBuilder();

        public JSONString AddString(string name, string content)
        {
            sb.Append(Quote(name) + ":" + Quote(content) + ", ");
            return this;
        }

        public JSONString AddDate(string name, DateTime date)
        {

            // Writes year-month-day as a quoted string, with no zero padding on month or day.
            sb.Append(Quote(name) + ":\"" + date.Year + '-' + date.Month + '-' + date.Day + "\", ");
            return this;
        }

        /// <summary>
        /// Content is inserted raw, so the caller must pass valid JSON text such as a number, true
        /// or a nested object.
        /// </summary>
        public JSONString AddValue(string name, string content)
        {

            sb.Append(Quote(name) + ":" + content + ", ");
            return this;
        }
        /// <summary> 
        /// 把字符串(value)变成引号 (")(value)(")形式的字符串 并对其中的特殊字符转义 
        /// </summary> 
        /// <param name="content">要转义的字符串</param> 
        /// <returns>转义过的字符串</returns> 
        public static string Quote(string content)
        {
            // Null and empty input both give an empty quoted string.
            if (content == null || content.Length == 0)
                return "\"\"";
            char b;
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            for (int i = 0; i < content.Length; i += 1)
            {
                b = content[i];
                switch (b)
                {
                    case '"':
                    case '\\':
                        sb.Append('\\');
                        sb.Append(b);
                        break;
                    case '/':
                        sb.Append('\\');
                        sb.Append(b);
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    default:
                        // Any character not listed, including other control characters, is copied
                        // unchanged.
                        sb.Append(b);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }


        public override string ToString()
        {
            // With nothing added this gives {}. Trimming also strips commas or spaces at the end
            // of a raw last value.
            return '{' + sb.ToString().TrimEnd(',', ' ') + '}';

        }

    }
}

/*
 * F.ToExcel: a list as a spreadsheet in text form. Its callers keep the result as a string,
 * write it as UTF-8 to a ".xls" file (Objs.Export) or send it as application/vnd.ms-excel
 * (WebBase, mode=excel), so the sheet is Excel's XML Spreadsheet 2003 format, which Excel and
 * LibreOffice open from such a file and which keeps numbers, dates and booleans typed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// The list as one worksheet: a bold header row of its field names, then one row for
        /// each record.
        /// </summary>
        public static string ToExcel(Objs list)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
            sb.Append("<?mso-application progid=\"Excel.Sheet\"?>\r\n");
            sb.Append("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">\r\n");
            sb.Append(" <Styles>\r\n");
            sb.Append("  <Style ss:ID=\"h\"><Font ss:Bold=\"1\"/></Style>\r\n");
            sb.Append("  <Style ss:ID=\"d\"><NumberFormat ss:Format=\"yyyy\\-mm\\-dd\"/></Style>\r\n");
            sb.Append("  <Style ss:ID=\"dt\"><NumberFormat ss:Format=\"yyyy\\-mm\\-dd\\ hh:mm:ss\"/></Style>\r\n");
            sb.Append(" </Styles>\r\n");
            sb.Append(" <Worksheet ss:Name=\"Sheet1\">\r\n");
            sb.Append("  <Table>\r\n");
            if (list != null)
            {
                List<string> names = list.GetNames();
                sb.Append("   <Row>");
                foreach (string name in names)
                {
                    sb.Append("<Cell ss:StyleID=\"h\"><Data ss:Type=\"String\">");
                    sb.Append(ExcelText(name));
                    sb.Append("</Data></Cell>");
                }
                sb.Append("</Row>\r\n");
                foreach (Obj o in list)
                {
                    sb.Append("   <Row>");
                    foreach (string name in names)
                    {
                        ExcelCell(sb, o.GetValue(name));
                    }
                    sb.Append("</Row>\r\n");
                }
            }
            sb.Append("  </Table>\r\n");
            sb.Append(" </Worksheet>\r\n");
            sb.Append("</Workbook>\r\n");
            return sb.ToString();
        }

        static void ExcelCell(StringBuilder sb, object value)
        {
            if (value == null || value is DBNull)
            {
                sb.Append("<Cell/>");
                return;
            }
            if (value is DateTime)
            {
                DateTime d = (DateTime)value;
                sb.Append(d.TimeOfDay == TimeSpan.Zero ? "<Cell ss:StyleID=\"d\">" : "<Cell ss:StyleID=\"dt\">");
                sb.Append("<Data ss:Type=\"DateTime\">");
                sb.Append(d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
                sb.Append("</Data></Cell>");
                return;
            }
            if (value is bool)
            {
                sb.Append("<Cell><Data ss:Type=\"Boolean\">");
                sb.Append((bool)value ? "1" : "0");
                sb.Append("</Data></Cell>");
                return;
            }
            decimal number;
            if (!(value is string) && DataToDecimal(value, out number))
            {
                sb.Append("<Cell><Data ss:Type=\"Number\">");
                sb.Append(number.ToString(CultureInfo.InvariantCulture));
                sb.Append("</Data></Cell>");
                return;
            }
            sb.Append("<Cell><Data ss:Type=\"String\">");
            sb.Append(ExcelText(value.ToString()));
            sb.Append("</Data></Cell>");
        }

        /// <summary>
        /// Text made safe for XML: markup characters escaped, characters XML cannot hold left out,
        /// line breaks kept as character references.
        /// </summary>
        static string ExcelText(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    case '&':
                        sb.Append("&amp;");
                        break;
                    case '<':
                        sb.Append("&lt;");
                        break;
                    case '>':
                        sb.Append("&gt;");
                        break;
                    case '"':
                        sb.Append("&quot;");
                        break;
                    case '\n':
                        sb.Append("&#10;");
                        break;
                    case '\r':
                        break;
                    case '\t':
                        sb.Append("&#9;");
                        break;
                    default:
                        if (c >= ' ' && c != '\uFFFE' && c != '\uFFFF')
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }
    }
}

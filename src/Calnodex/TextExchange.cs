/*
 * Converts dates and numbers to and from text under one shared culture and format pattern. Each
 * FromText method parses with Cu, stores the result in the matching My field and sets ParserOK.
 * The argument-free ToFormat and ToString methods write those fields back out, so a parse and a
 * later format share state through the instance. Current and Invariant switch Cu and reset
 * FormatDate to that culture's short date pattern.
 */
using System;
using Calnodex;
using Calnodex.F0;

namespace Calnodex {
    public class TextExchange {
        public Decimal MyDecimal;

        public Double MyDouble;

        public Single MyFloat;

        public Int32 MyInt;

        public DateTime MyDate;

        /// <summary>
        /// Both parsing and formatting use this culture; it stays invariant until Current is
        /// called.
        /// </summary>
        public System.Globalization.CultureInfo Cu = System.Globalization.CultureInfo.InvariantCulture;

        public string FormatDate = "MM/dd/yyyy";

        /// <summary>
        /// Custom pattern with group separators and up to two decimals: 1234.567 formats as
        /// 1,234.57, and zero formats as an empty string.
        /// </summary>
        public String FormatNumber = "#,###.##";

        /// <summary>
        /// Call this before formatting dates if the default MM/dd/yyyy pattern should follow the
        /// machine's culture instead.
        /// </summary>
        public void Current () {
            Cu = System.Globalization.CultureInfo.CurrentCulture;
            FormatDate = Cu.DateTimeFormat.ShortDatePattern;
        }

        public void Invariant () {
            Cu = System.Globalization.CultureInfo.InvariantCulture;
            FormatDate = Cu.DateTimeFormat.ShortDatePattern;
        }

        public String ToFormatDate () {
            return MyDate.ToString(FormatDate, Cu);
        }

        public String ToFormat (DateTime date) {
            return date.ToString(FormatDate, Cu);
        }

        public String ToFormat (String format, DateTime date) {
            return date.ToString(format, Cu);
        }

        /// <summary>
        /// Outcome of the most recent FromText call, whichever type it parsed.
        /// </summary>
        public bool ParserOK;

        public DateTime FromTextDate (String content) {
            // On failure TryParse leaves MyDate at DateTime.MinValue; text that carries no offset
            // is read as local time.
            ParserOK = DateTime.TryParse(content, Cu, System.Globalization.DateTimeStyles.AssumeLocal, out MyDate);
            return MyDate;
        }

        public String ToFormatDecimal () {
            return MyDecimal.ToString(FormatNumber, Cu);
        }

        public String ToFormat (Decimal number) {
            return number.ToString(FormatNumber, Cu);
        }

        public String ToFormat (String format, Decimal number) {
            return number.ToString(format, Cu);
        }

        public String ToStringDecimal () {
            return MyDecimal.ToString(Cu);
        }

        /// <summary>
        /// Unlike the other numeric parsers, this one gives empty text no special case, so empty
        /// text fails and sets MyDouble to 0.
        /// </summary>
        public double FromTextDouble (String content) {
            ParserOK = Double.TryParse(content, 
            System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent, Cu, out MyDouble);
            return MyDouble;
        }

        public String ToFormatDouble () {
            return MyDouble.ToString(FormatNumber, Cu);
        }

        public String ToFormat (double number) {
            return number.ToString(FormatNumber, Cu);
        }

        public String ToFormat (String format, double number) {
            return number.ToString(format, Cu);
        }

        public String ToStringDouble () {
            return MyDouble.ToString(Cu);
        }

        /// <summary>
        /// Empty text counts as a successful zero but returns without touching MyDecimal; content
        /// must not be null, since Length is read first.
        /// </summary>
        public Decimal FromTextDecimal (String content) {
            if (content.Length == 0) {
                ParserOK = true;
                return 0;
            }
            // Sign, decimal point, group separators, exponent and surrounding spaces are allowed,
            // so '1,234.5' and '1.2E3' both parse under the invariant culture.
            ParserOK = Decimal.TryParse(content, 
            System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent, Cu, out MyDecimal);
            return MyDecimal;
        }

        public String ToFormatFloat () {
            return MyFloat.ToString(FormatNumber, Cu);
        }

        public String ToFormat (Single number) {
            return number.ToString(FormatNumber, Cu);
        }

        public String ToFormat (String format, Single number) {
            return number.ToString(format, Cu);
        }

        public String ToStringFloat () {
            return MyFloat.ToString(Cu);
        }

        /// <summary>
        /// Same empty-text rule as FromTextDecimal: ParserOK becomes true and MyFloat keeps its
        /// previous value.
        /// </summary>
        public Single FromTextFloat (String content) {
            if (content.Length == 0) {
                ParserOK = true;
                return 0;
            }
            ParserOK = Single.TryParse(content, 
            System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent, Cu, out MyFloat);
            return MyFloat;
        }

        public String ToFormatInt () {
            return MyInt.ToString(FormatNumber, Cu);
        }

        public String ToFormat (Int32 number) {
            return number.ToString(FormatNumber, Cu);
        }

        public String ToFormat (String format, Int32 number) {
            return number.ToString(format, Cu);
        }

        public String ToStringInt () {
            return MyInt.ToString(Cu);
        }

        /// <summary>
        /// Accepts a sign and group separators but no decimal point or exponent, so '1,234' gives
        /// 1234 while '1.5' fails and sets MyInt to 0.
        /// </summary>
        public Int32 FromTextInt (String content) {
            if (content.Length == 0) {
                ParserOK = true;
                return 0;
            }
            ParserOK = Int32.TryParse(content, 
            System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowThousands, Cu, out MyInt);
            return MyInt;
        }




    }
}

/*
 * F's chart helpers: the key text a chart groups rows by (ToValueString), a field value as a
 * decimal (CastDecimal), and a short label for a large number (ToKMBNumber: 1500 gives "1.5K").
 */
using System;
using System.Globalization;

namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// The text a value is grouped and logged by: "" for null, dates as dd/MM/yyyy, numbers
        /// with a '.' decimal point (the same text as ToViewString).
        /// </summary>
        public static string ToValueString(object value)
        {
            return ToViewString(value);
        }

        /// <summary>
        /// Any value as a decimal: null, DBNull and text that is no number give 0, true gives 1,
        /// numbers are converted (a float or double out of the decimal range is held at its
        /// bound).
        /// </summary>
        public static decimal CastDecimal(object value)
        {
            if (value == null || value is DBNull)
            {
                return 0;
            }
            if (value is decimal)
            {
                return (decimal)value;
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is double || value is float)
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d))
                {
                    return 0;
                }
                if (d >= (double)decimal.MaxValue)
                {
                    return decimal.MaxValue;
                }
                if (d <= (double)decimal.MinValue)
                {
                    return decimal.MinValue;
                }
                return (decimal)d;
            }
            if (IsNumberType(value) && !(value is BigInteger))
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            return StringToDecimal(value.ToString());
        }

        /// <summary>
        /// A number as a short label with at most two decimals: below a thousand as it is
        /// ("950", "12.5"), then in thousands "K", millions "M" and billions "B"
        /// (1500 gives "1.5K", -2340000 gives "-2.34M").
        /// </summary>
        public static string ToKMBNumber(decimal value)
        {
            decimal a = Math.Abs(value);
            string[] units = new string[] { "", "K", "M", "B" };
            int u = 0;
            while (a >= 1000 && u < units.Length - 1)
            {
                a = a / 1000;
                u++;
            }
            a = Math.Round(a, 2);
            if (a >= 1000 && u < units.Length - 1)
            {
                a = a / 1000;
                u++;
            }
            string text = a.ToString("0.##", CultureInfo.InvariantCulture) + units[u];
            return value < 0 ? "-" + text : text;
        }
    }
}

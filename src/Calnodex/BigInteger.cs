/*
 * Whole numbers of any size for the script languages: number literals longer than 19 digits,
 * "0i..." literals, and powers that overflow int. A small value type over
 * System.Numerics.BigInteger with the text constructor that takes a radix.
 */
using System;

namespace Calnodex
{
    public struct BigInteger
    {
        private System.Numerics.BigInteger value;

        private BigInteger(System.Numerics.BigInteger value)
        {
            this.value = value;
        }

        /// <summary>
        /// Reads text written in the given radix (2 to 36), with an optional leading '-' or '+';
        /// letters stand for the digits above 9 in either case, e.g. ("ff", 16) is 255. Text with
        /// any other character throws FormatException.
        /// </summary>
        public BigInteger(string value, int radix)
        {
            if (radix < 2 || radix > 36)
            {
                throw new ArgumentOutOfRangeException("radix");
            }
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            string s = value.Trim();
            bool negative = false;
            int start = 0;
            if (s.Length > 0 && (s[0] == '-' || s[0] == '+'))
            {
                negative = s[0] == '-';
                start = 1;
            }
            if (start >= s.Length)
            {
                throw new FormatException("No digits in \"" + value + "\"");
            }
            System.Numerics.BigInteger result = System.Numerics.BigInteger.Zero;
            for (int i = start; i < s.Length; i++)
            {
                int digit = DigitValue(s[i]);
                if (digit < 0 || digit >= radix)
                {
                    throw new FormatException("\"" + value + "\" is not a number in radix " + radix);
                }
                result = result * radix + digit;
            }
            this.value = negative ? -result : result;
        }

        private static int DigitValue(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'a' && c <= 'z')
            {
                return c - 'a' + 10;
            }
            if (c >= 'A' && c <= 'Z')
            {
                return c - 'A' + 10;
            }
            return -1;
        }

        public static implicit operator BigInteger(int value)
        {
            return new BigInteger(new System.Numerics.BigInteger(value));
        }

        public static BigInteger operator +(BigInteger a, BigInteger b)
        {
            return new BigInteger(a.value + b.value);
        }

        public static BigInteger operator -(BigInteger a, BigInteger b)
        {
            return new BigInteger(a.value - b.value);
        }

        public static BigInteger operator *(BigInteger a, BigInteger b)
        {
            return new BigInteger(a.value * b.value);
        }

        public static BigInteger operator /(BigInteger a, BigInteger b)
        {
            return new BigInteger(a.value / b.value);
        }

        public static BigInteger operator %(BigInteger a, BigInteger b)
        {
            return new BigInteger(a.value % b.value);
        }

        public static BigInteger operator -(BigInteger a)
        {
            return new BigInteger(-a.value);
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }
}

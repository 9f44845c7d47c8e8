/*
 * Stores B, G and R byte values with counters, indexes and a tolerance test.
 */
using System;

namespace Calnodex
{
    public class ColorElement
    {
        public byte B=0;
        public byte G=0;
        public byte R=0;
        public int Count = 1;
        public int Count1 = 0;
        public int Index = 0;
        public int Index1 = 0;

        public bool CanCheck = true;

        public ColorElement()
        {}

        public ColorElement(byte b,byte g, byte r)
        {
            B = b;
            G = g;
            R = r;
        }

        /// <summary>
        /// True only when B, G and R each differ from the other element's by at most t; 100 and 104
        /// match with t 4, but not with t 3.
        /// </summary>
        public bool IsSame(ColorElement coel, int t)
        {
            if (Math.Abs(coel.B - this.B) <= t && Math.Abs(coel.G - this.G) <= t && Math.Abs(coel.R - this.R) <= t)
            {
                return true;
            }
            return false;
        }
    }

}

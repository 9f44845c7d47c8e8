/*
 * Describes one segment of a chain of name parts linked through Child. Type is a leading marker
 * character that decides how ToString formats the segment.
 */
using System;
using System.Resources;
using System.Windows.Forms;

namespace Calnodex
{
    public class Part
    {
        public Part Child = null;
        public String Param = null;
        public Object Value = null;
        public bool First = false;
        public char Type = ' ';
        public String Name = "";

        public override string ToString()
        {
            switch (Type)
            {
                case '(':
                    return Name + "(" + Param + ")";
                case '"':
                    return "\"" + Name + "\"";
                case '[':
                    return "[" + Name + "]";
                default:
                    return Type.ToString() + Name;
            }
        }
        /// <summary>
        /// Walks the Child chain recursively, joining each marker and name and leaving out Param;
        /// '.' a followed by '.' b gives .a.b.
        /// </summary>
        public String ToFullString()
        {
            String sum = "";
            sum = Type.ToString() + Name;
            if (Child != null)
                sum += Child.ToFullString();
            return sum;
        }
    }
}

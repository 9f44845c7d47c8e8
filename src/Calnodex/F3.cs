/*
 * Reads display properties of a script object by name. Type, view and text come back as strings,
 * and position and size come back as floats converted by F.ToFloat. Each helper falls back to an
 * empty string or zero when the object holds no value for that name, so a missing value yields ""
 * or 0 instead of null.
 */
using System;
using System.Windows.Forms;

namespace Calnodex
{
    public static class F3
    {
        public static String GetType(Obj obj)
        {
            Object t = obj.GetValue("Type");
            if (t != null)
                return t.ToString();
            return "";
        }
        public static String GetView(Obj obj)
        {
            Object v = obj.GetValue("View");
            if (v != null)
                return v.ToString();
            return "";
        }
        public static String GetText(Obj obj)
        {
            Object T = obj.GetValue("Text");
            if (T != null)
                return T.ToString();
            return "";
        }
        /// <summary>
        /// Example: an object with no X value gives 0, so an unplaced object is read as sitting at
        /// the origin.
        /// </summary>
        public static float GetX(Obj obj)
        {
            Object x = obj.GetValue("X");
            if (x != null)
                return F.ToFloat(x);
            return 0;
        }
        public static float GetY(Obj obj)
        {
            Object y = obj.GetValue("Y");
            if (y != null)
                return F.ToFloat(y);
            return 0;
        }
        public static float GetWidth(Obj obj)
        {
            Object w = obj.GetValue("Width");
            if (w != null)
                return F.ToFloat(w);
            return 0;
        }
        public static float GetHeight(Obj obj)
        {
            Object h = obj.GetValue("Height");
            if (h != null)
                return F.ToFloat(h);
            return 0;
        }
    }
}

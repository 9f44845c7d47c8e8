/*
 * Holds process-wide lists and lookups that Load fills: property names grouped by a value (0,
 * true, false, -1), a field list, language keywords, two flags recording whether resource files
 * exist, a suggestion list, and runtime sizes of columns and windows keyed by name.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Calnodex
{
    // Static information
    static public class FCurrent
    {
        public static void Load()
        {
            // Load only appends, so a second call duplicates every entry.
            SkipZero.AddRange("X,Y,Width,Height,ScrollX,ScrollY,MarginX,MarginY,ShawdowDeep,Angle".Split(','));
            SkipTrue.AddRange("Visible".Split(','));
            SkipFalse.AddRange("ReadOnly,Multiline,Wrap".Split(','));
            SkipMinusOne.AddRange("MaxLength".Split(','));
            SkipField.AddRange("TextSize,TextFontName".Split(','));

            KeyWord.AddRange("true,false,null,if,while,not,else".Split(','));
            F1.TranEnVn = CheckResource("envn.txt");
            F1.TranVnEn = CheckResource("vnen.txt");
        }
        static public bool CheckResource(string name)
        {
            // Looks the name up under CF.PathResource with a backslash separator; any status other
            // than "NotExists" counts as present.
            Calnodex.ObjIO oio = Cache.GetFile("Resource\\" + name);
            if (oio.ST != "NotExists")
            {
                return true;
            }
            return false;
        }

        static public List<string> SkipZero = new List<string>();
        static public List<string> SkipTrue = new List<string>();
        static public List<string> SkipFalse = new List<string>();
        static public List<string> SkipMinusOne = new List<string>();
        static public List<string> SkipField = new List<string>();
        static public List<string> KeyWord = new List<string>();

        // Suggest
        static public List<object> SuggestList = new List<object>();

        // Runtime size of column and window
        static public Dictionary<string, float> TableColumnWidth = new Dictionary<string, float>();
        static public Dictionary<string, RectangleF> WinRect = new Dictionary<string, RectangleF>();
    }
}

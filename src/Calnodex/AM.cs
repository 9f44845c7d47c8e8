/*
 * Keeps one AFont per Font, creating it on first use, and forwards measuring, drawing, hit-testing
 * and wrapping calls to it. MeasureChar is where a single character is actually measured, on a
 * shared off-screen Graphics, so every AFont measures against the same surface rather than the one
 * being drawn on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Calnodex
{
    public static class AM
    {
        /// <summary>
        /// MeasureTrailingSpaces gives a lone space its real width, and NoWrap and NoClip keep a
        /// single character from being wrapped or cut off.
        /// </summary>
        static StringFormat format = new StringFormat(StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip);

        public static Graphics g = Graphics.FromImage(new Bitmap(2000, 2000));
        static RectangleF rect = new RectangleF(0, 0, 1000, 1000);
        /// <summary>
        /// A single range over the first character, so MeasureChar reports the bounds of text[0]
        /// only.
        /// </summary>
        static CharacterRange[] characterRanges = { new CharacterRange(0, 1) };
        /// <summary>
        /// Every wrapper below adds the font's AFont here before delegating.
        /// </summary>
        public static Dictionary<Font, AFont> Cache = new Dictionary<Font, AFont>();

        /// <summary>
        /// Lays the text out in a 1000x1000 box and returns the first character's bounds, offset
        /// included. Any failure yields an empty rectangle, so that character is then treated as
        /// zero wide.
        /// </summary>
        public static RectangleF MeasureChar(string text, Font font)
        {
            format.SetMeasurableCharacterRanges(characterRanges);

            try
            {
                Region[] regions = g.MeasureCharacterRanges(text, font, rect, format);
                RectangleF bounds = regions[0].GetBounds(g);
                // Regions hold GDI+ handles, so each one is disposed once its bounds are read.
                foreach (Region region in regions)
                {
                    region.Dispose();
                }
                return bounds;
            }
            catch
            {
            }

            return new RectangleF();
        }

        public static float MeasureWidth(string text, Font font)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            return Cache[font].MeasureWidth(text);
        }

        public static RectangleF Measure(string text, Font font)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            return Cache[font].Measure(text);
        }

        /// <summary>
        /// X is the width of the text before start and Width is that of the range; Height is one
        /// line even when start is 0, because splitting an empty string gives one line. start and
        /// length must lie within the text, because Substring is called unclamped.
        /// </summary>
        public static RectangleF Measure(string text, Font font, int start, int length)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            string t1 = text.Substring(0, start);
            string t2 = text.Substring(start, length);

            RectangleF p1 = Cache[font].Measure(t1);
            RectangleF p2 = Cache[font].Measure(t2);

            return new RectangleF(p1.Width, 0, p2.Width, p1.Height);
        }

        public static void DrawLine(Graphics g, string text, Font font, float x, float y, Brush brush)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            Cache[font].DrawLine(g, text, x, y, brush);
        }

        public static void DrawLine(Graphics g, string text, Font font, float x, float y, Brush brush, int start, int length)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            Cache[font].DrawLine(g, text, x, y, brush, start, length);
        }

        public static void DrawLine(Graphics g, string text, Font font, float x, float y, Brush brush, int start, int length,Brush brush1)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            Cache[font].DrawLine(g, text, x, y, brush, start, length,brush1);
        }

        public static void DrawLineWithColor(Graphics g, string text, Font font, float x, float y, Brush[] brush, int[] map)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            Cache[font].DrawLineWithColor(g, text, x, y, brush, map);
        }

        public static void FillBackLine(Graphics g, string text, Font font, float x, float y, Brush back, int start, int length)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            Cache[font].FillBackLine(g, text, x, y, back, start, length);
        }

        public static void DrawText(Graphics g, string text, Font font, float x, float y, Brush brush)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            Cache[font].DrawText(g, text, x, y, brush);
        }

        public static void DrawText(Graphics g, string text, Font font, float x, float y, Brush brush, float width, float height, TextAlignType align, float marginX, float marginY)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            Cache[font].DrawText(g, text, x, y, brush, width, height, align, marginX, marginY);
        }
             
        /// <summary>
        /// A negative x gives -1 without measuring anything.
        /// </summary>
        public static int GetCharIndex(string text, Font font, float x)
        {
            if (x < 0)
            {
                return -1;
            }

            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            return Cache[font].GetCharIndex(text, x);
        }

        /// <summary>
        /// A negative x gives text.Length without measuring anything.
        /// </summary>
        public static int GetCharIndexR(string text, Font font, float x)
        {
            if (x < 0)
            {
                return text.Length;
            }

            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            return Cache[font].GetCharIndexR(text, x);
        }

        public static float Height(Font font)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            return Cache[font].Height;
        }

        /// <summary>
        /// Tries sizes 1 to 299 in the font's family and returns the size just below the first
        /// whose "A" (height minus top offset) exceeds height; if 12 is the first too tall, it
        /// returns 11. It returns 0 if size 1 already exceeds height, and 1 if no size does.
        /// </summary>
        public static float HeightToFontSize(float height, Font font)
        {
            for (int i = 1; i < 300; i++)
            {
                Font f = new Font(font.FontFamily, i);
                RectangleF rect = AM.MeasureChar("A", f);
                // Each trial font is disposed at once, since up to 299 are created.
                f.Dispose();
                if (rect.Height - rect.Y > height)
                {
                    return i - 1;
                }
            }
            return 1;
        }

        /// <summary>
        /// An empty list gives 0 and nulls are ignored; a list whose first item is a byte array
        /// gets a fixed 100 without measuring.
        /// </summary>
        public static float MaxStringWidth(object[] list, Font font)
        {
            float max = 0;

            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            AFont af = Cache[font];

            if (list.Length > 0 && list[0] is byte[])
            {
                return 100;
            }

            foreach (object a in list)
            {
                if (a != null)
                {
                    max = Math.Max(max, af.MeasureWidth(a.ToString()));
                }
            }

            return max;
        }

        public static float MaxDecimalWidth(decimal[] list, Font font)
        {
            float max = 0;

            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            AFont af = Cache[font];

            // decimal.ToString follows the current culture, so separators affect the width.
            foreach (decimal a in list)
            {
                max = Math.Max(max, af.MeasureWidth(a.ToString()));
            }

            return max;
        }

        public static string BreakWrap(string content, Font font, float maxWidth, string sp)
        {
            if (!Cache.ContainsKey(font))
            {
                Cache.Add(font, new AFont(font));
            }

            return Cache[font].BreakWrap(content, maxWidth, sp);
        }
    }
}

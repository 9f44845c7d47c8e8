/*
 * Measures and draws text one character at a time in a single font, caching each character's
 * measured rectangle. Wrapping, hit-testing, measuring and drawing all place characters by adding
 * up these cached widths from a start x. Multi-line methods split on '\n' and step down by Height
 * per line. MaxX and MaxY are public cut-offs that callers can change between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

namespace Calnodex
{
    public class AFont
    {
        /// <summary>
        /// Font used for every measurement; the DrawLine overload that takes a font draws with that
        /// font but still spaces characters by this font's widths.
        /// </summary>
        Font _Font;
        /// <summary>
        /// The 10 is replaced in the constructor by the measured height of "A"; Measure and both
        /// DrawText overloads step lines by this value.
        /// </summary>
        public float Height = 10;
        /// <summary>
        /// Right edge past which the basic and range DrawLine overloads stop drawing.
        /// </summary>
        public float MaxX = 4000;
        public float MaxY = 4000;
        /// <summary>
        /// Filled lazily the first time each character is met; X and Y hold the glyph's offset
        /// inside its layout box and are subtracted when drawing.
        /// </summary>
        Dictionary<char, RectangleF> MeasureCache = new Dictionary<char, RectangleF>();

        public AFont(Font font)
        {
            _Font = font;
            Height = AM.MeasureChar("A", _Font).Height;
        }


        /// <summary>
        /// Inserts sp just after the last space once the running width passes maxwidth, which moves
        /// the part of the current word already written onto the new line. For example, with
        /// characters 10 wide, maxwidth 35 and "ab cd", the width is 30 after the space and 40 at
        /// "c", giving "ab " + sp + "cd". A line with no space since its start, or whose only space
        /// is at position 0, is never broken.
        /// </summary>
        public string BreakWrap(string text, float maxwidth, string sp)
        {
            float w = 0;
            int lastSeperatorIndex = 0;
            int lastBreakLineIndex = 0;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }

                switch (c)
                {
                    case '\r':
                    case '\n':
                        w = 0;
                        // Marks where this line starts, so that a space from an earlier line is
                        // not chosen as a break point.
                        lastBreakLineIndex = builder.Length;
                        builder.Append(c);
                        continue;
                    case ' ':
                        lastSeperatorIndex = builder.Length;
                        w = w + MeasureCache[c].Width;
                        builder.Append(c);
                        continue;
                    default:
                        w = w + MeasureCache[c].Width;
                        if (w > maxwidth && lastSeperatorIndex >= lastBreakLineIndex && lastSeperatorIndex > 0)
                        {
                            // Breaking after the space leaves it at the end of the finished line;
                            // the width count then restarts from zero and the line start moves to
                            // the end of the builder.
                            int index = lastSeperatorIndex + 1;
                            builder.Insert(index, sp);
                            w = 0;
                            lastSeperatorIndex = index;
                            lastBreakLineIndex = builder.Length;
                        }
                        builder.Append(c);
                        break;
                }

            }

            return builder.ToString();
        }

        /// <summary>
        /// Plain sum of the cached widths, so '\r' and '\n' are measured like any other character;
        /// an empty string gives 0.
        /// </summary>
        public float MeasureWidth(string text)
        {
            float max = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    try
                    {
                        MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                    }
                    catch
                    {
                    }
                }
                max += MeasureCache[c].Width;
            }

            return max;
        }

        /// <summary>
        /// Width is that of the widest '\n'-separated line and height is line count times Height;
        /// "ab\ncde" is two lines tall and as wide as "cde".
        /// </summary>
        public RectangleF Measure(string text)
        {
            float max = 0;
            string[] lines = text.Split('\n');
            foreach (string line in lines)
            {
                max = Math.Max(max, MeasureWidth(line));
            }
            return new RectangleF(0, 0, max, lines.Length * Height);
        }

        /// <summary>
        /// Returns the first index whose character midpoint lies at or past x, or text.Length if
        /// there is none. With characters 10 wide and x = 12, the midpoints are 5 and 15, so the
        /// result is 1.
        /// </summary>
        public int GetCharIndex(string text, float x)
        {
            float wg = 0;
            float w = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }

                wg = MeasureCache[c].Width;
                w = w + wg;
                if (w - wg / 2 >= x)
                {
                    return i;
                }
            }

            return text.Length;
        }

        /// <summary>
        /// Same idea, with x measured leftward from the end: it returns the index just after the
        /// first character from the right whose midpoint reaches x. With characters 10 wide and x =
        /// 12, midpoints are 5 and 15 from the end, so "abc" gives 2.
        /// </summary>
        public int GetCharIndexR(string text, float x)
        {
            float wg = 0;
            float w = 0;

            for (int i = text.Length - 1; i >= 0; i--)
            {
                char c = text[i];

                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }

                wg = MeasureCache[c].Width;

                if (w + wg / 2 >= x)
                {
                    return i + 1;
                }

                w = w + wg;
            }

            return 0;
        }

        /// <summary>
        /// Characters at negative x are skipped but still advance the position, and drawing stops
        /// once the position passes MaxX.
        /// </summary>
        public void DrawLine(Graphics g, string text, float x, float y, Brush brush)
        {
            float x1 = x;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }
                RectangleF rect = MeasureCache[c];
                if (x1 >= 0)
                {
                    // Subtracting the cached offset puts the glyph's measured box, not its layout
                    // box, at the running position.
                    g.DrawString(c.ToString(), _Font, brush, x1 - rect.X, y - rect.Y);
                }
                x1 = x1 + rect.Width;
                if (x1 > MaxX)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Spacing comes from this object's font while glyphs use font; this overload has no MaxX
        /// cut-off.
        /// </summary>
        public void DrawLine(Graphics g, string text, float x, float y, Brush brush, Font font)
        {
            float x1 = x;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }
                RectangleF rect = MeasureCache[c];
                if (x1 >= 0)
                {
                    g.DrawString(c.ToString(), font, brush, x1 - rect.X, y - rect.Y);
                }
                x1 = x1 + rect.Width;
            }
        }

        /// <summary>
        /// Character i is drawn with brush[map[i]]; a map value outside the array is instead used
        /// as an ARGB colour for a temporary brush. Nothing is drawn if map is shorter than text,
        /// and exceptions are only logged to the console.
        /// </summary>
        public void DrawLineWithColor(Graphics g, string text, float x, float y, Brush[] brush, int[] map)
        {
            try
            {
                float x1 = x;
                int f;
                if (map.Length < text.Length)
                {
                    return;
                }
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (!MeasureCache.ContainsKey(c))
                    {
                        MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                    }
                    RectangleF rect = MeasureCache[c];
                    if (x1 >= 0)
                    {
                        f = map[i];
                        if (f >= brush.Length || f < 0)
                        {
                            using (SolidBrush colorBrush = new SolidBrush(Color.FromArgb(f)))
                            {
                                g.DrawString(c.ToString(), _Font, colorBrush, x1 - rect.X, y - rect.Y);
                            }

                        }
                        else
                        {
                            g.DrawString(c.ToString(), _Font, brush[map[i]], x1 - rect.X, y - rect.Y);
                        }
                    }
                    x1 = x1 + rect.Width;

                    if (x1 > F.ScreenWidth)
                    {
                        break;
                    }
                }
            }
            catch
            {
                Console.WriteLine("DrawLineWithColor");
            }
        }

        /// <summary>
        /// Draws only the range start..start+length, clipped to the text, at the position it has in
        /// the whole line; the first loop only adds up the widths before start.
        /// </summary>
        public void DrawLine(Graphics g, string text, float x, float y, Brush brush, int start, int length)
        {
            float x2 = x;
            int i = 0;
            start = Math.Min(start, text.Length);
            for (; i < start; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }

                RectangleF rect = MeasureCache[c];

                x2 = x2 + rect.Width;
            }

            for (int j = Math.Min(start + length, text.Length); i < j; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }

                RectangleF rect = MeasureCache[c];
                if (x2 >= 0)
                {
                    g.DrawString(c.ToString(), _Font, brush, x2 - rect.X, y - rect.Y);
                }
                x2 = x2 + rect.Width;

                if (x2 > MaxX)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Draws the whole line, with the range in textBrush1 and the rest in textBrush; it draws
        /// at negative x too and has no MaxX cut-off.
        /// </summary>
        public void DrawLine(Graphics g, string text, float x, float y, Brush textBrush, int start, int length, Brush textBrush1)
        {

            float x2 = x;

            int i = 0;
            start = Math.Min(text.Length, start);
            RectangleF rect = new RectangleF();
            for (; i < start; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }

                rect = MeasureCache[c];
                g.DrawString(c.ToString(), _Font, textBrush, x2 - rect.X, y - rect.Y);
                x2 = x2 + rect.Width;
            }

            for (int j = Math.Min(start + length, text.Length); i < j; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }
                rect = MeasureCache[c];
                g.DrawString(c.ToString(), _Font, textBrush1, x2 - rect.X, y - rect.Y);
                x2 = x2 + rect.Width;
            }

            for (; i < text.Length; i++)
            {
                char c = text[i];
                if (!MeasureCache.ContainsKey(c))
                {
                    MeasureCache.Add(c, AM.MeasureChar(c.ToString(), _Font));
                }
                rect = MeasureCache[c];
                g.DrawString(c.ToString(), _Font, textBrush, x2 - rect.X, y - rect.Y);
                x2 = x2 + rect.Width;
            }
        }

        /// <summary>
        /// start is clamped to the text and length to what remains, so for "hello" with start 3 and
        /// length 10 the fill covers "lo", beginning at the width of "hel".
        /// </summary>
        public void FillBackLine(Graphics g, string text, float x, float y, Brush back, int start, int length)
        {
            start = Math.Min(start, text.Length);
            if (start + length > text.Length)
            {
                length = Math.Max(0, text.Length - start);
            }
            string e = text.Substring(0, start);
            string s = text.Substring(start, length);

            float a = MeasureWidth(e);
            float l = MeasureWidth(s);
            g.FillRectangle(back, x + a, y, l, Height);

        }

        /// <summary>
        /// Lines at y -100 or less are skipped but still advance y; drawing stops once y passes
        /// MaxY.
        /// </summary>
        public void DrawText(Graphics g, string text, float x, float y, Brush brush)
        {
            float x1 = x;
            float y1 = y;
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                x1 = x;
                if (y1 > -100)
                {
                    DrawLine(g, lines[i], x1, y1, brush);
                }
                y1 = y1 + Height;
                if (y1 > MaxY)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Center draws at x + (width - line width) / 2 and ignores marginX; Right draws at x +
        /// width - line width - marginX; other values draw at x + marginX. With width 100, a
        /// 40-wide line and marginX 5, Center gives x + 30 and Right gives x + 55.
        /// </summary>
        public void DrawText(Graphics g, string text, float x, float y, Brush brush, float width, float height, TextAlignType align, float marginX, float marginY)
        {
            float x1 = x;
            float y1 = y + marginY;
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                x1 = x;
                if (y1 > -300)
                {
                    switch (align)
                    {
                        case TextAlignType.Center:
                            RectangleF rc = Measure(lines[i]);
                            DrawLine(g, lines[i], x1 + (width - rc.Width) / 2, y1, brush);
                            break;
                        case TextAlignType.Right:
                            RectangleF rc1 = Measure(lines[i]);
                            DrawLine(g, lines[i], x1 + (width - rc1.Width) - marginX, y1, brush);
                            break;
                        default:
                            DrawLine(g, lines[i], x1 + marginX, y1, brush);
                            break;
                    }
                }

                y1 = y1 + Height;
                if (y1 > MaxY)
                {
                    return;
                }
            }
        }
    }
}

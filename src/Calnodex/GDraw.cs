/*
 * Draws multi-line text onto a Graphics surface left-aligned, right-aligned or centered,
 * optionally painting a selection background and locating a caret. UpdateLineStart must run after
 * Text changes so that LineStartAt holds each line's start offset. The draw methods then pick the
 * first visible line from ScrollY and LineHeight and draw only enough lines to fill Height, each
 * through DrawLine, which can be redirected to a DrawHandle callback. The selection variants also
 * set Pointer and CurrentLine for the caret at Start. Every draw records its origin in X0 and Y0,
 * so HitCheck can map a point back to a character offset.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace Calnodex
{

    public class GDraw
    {
        public int Book = -1;

        /// <summary>
        /// Vertical scroll in the same units as LineHeight; divided by LineHeight and rounded, it
        /// gives the first line drawn.
        /// </summary>
        public float ScrollY = 0f;
        /// <summary>
        /// Vertical step between drawn lines, and the divisor for both ScrollY and Height.
        /// </summary>
        public float LineHeight;
        /// <summary>
        /// Visible height; together with LineHeight it bounds how many lines each draw covers.
        /// </summary>
        public float Height;
        /// <summary>
        /// Widest line width seen by DrawMultiLineRight, DrawMultiLineAndBack or
        /// DrawMultiLineAndBackRight, each of which resets it to 0 first; the centered draws leave
        /// it untouched.
        /// </summary>
        public float CurrentWidth;
        public string Text;
        /// <summary>
        /// Caret offset into Text; with Length it also defines the selection.
        /// </summary>
        public int Start;
        /// <summary>
        /// Signed selection length; a negative value means the selection extends to the left of
        /// Start.
        /// </summary>
        public int Length;

        /// <summary>
        /// Index of the line that holds Start, set only when that line is among the lines drawn.
        /// </summary>
        public int CurrentLine = 0;
        /// <summary>
        /// Start offset of the last line drawn by DrawMultiLineAndBack or
        /// DrawMultiLineAndBackRight.
        /// </summary>
        public int CurrentStartIndex = 0;
        /// <summary>
        /// Text of the line found by the last HitCheck.
        /// </summary>
        public string CurrentLineText = "";
        /// <summary>
        /// Half-open range of line indexes covered by the last draw; HitCheck counts rows from
        /// StartLine.
        /// </summary>
        public int StartLine = 0;
        public int EndLine = 0;

        /// <summary>
        /// Caret position set by the selection draws; it stays (-1, -1) when Start is not on a
        /// drawn line.
        /// </summary>
        public PointF Pointer = new Point();

        /// <summary>
        /// One entry per line, indexed by line number in every draw and in HitCheck.
        /// </summary>
        public List<int> LineStartAt = new List<int>();

        public Graphics g;
        public Font F;

        public Brush TextBrush;
        public Brush BackBrush;
        /// <summary>
        /// Within this class only HitCheck reads this; the drawing alignment depends on which draw
        /// method is called, so the two must be kept in step.
        /// </summary>
        public TextAlignType TextAlign = TextAlignType.Left;

        /// <summary>
        /// When Handle is set and DrawHandle is not null, DrawLine passes each line to the callback
        /// instead of drawing it itself.
        /// </summary>
        public bool Handle = false;
        public GDrawHandle DrawHandle;

        /// <summary>
        /// Example: "ab\ncd\n" gives [0, 3, 6], the last entry being the empty line after the final
        /// newline. Null Text gives [0].
        /// </summary>
        public void UpdateLineStart()
        {
            LineStartAt.Clear();
            LineStartAt.Add(0);
            if (Text!=null)
            {
                for (int i = 0; i < Text.Length; i++)
                {
                    if (Text[i] == '\n')
                    {
                        LineStartAt.Add(i + 1);
                    }
                }
            }

        }

        /// <summary>
        /// Exceptions from the callback are caught and only logged, so one failing line does not
        /// end the whole draw loop.
        /// </summary>
        public void DrawLine(string text, float x, float y)
        {
            if (Handle && DrawHandle != null)
            {
                try
                {
                    DrawHandle(this, text, x, y);
                }
                catch { Console.WriteLine("DrawLine"); }
            }
            else
            {
                AM.DrawLine(g, text, F, x, y, TextBrush);
            }
        }

        /// <summary>
        /// Left-aligned draw: every line starts at x and y steps down by LineHeight.
        /// </summary>
        public void DrawMultiLine(float x, float y)
        {

            StartLine = (int)Math.Round(ScrollY / LineHeight);
            if (StartLine < 0 || StartLine >= LineStartAt.Count)
            {
                return;
            }

            int start = LineStartAt[StartLine];
            int end = 0;
            string linetext = "";

            // Recorded so that HitCheck can measure clicks relative to this origin.
            Y0 = y;
            X0 = x;
            EndLine = (int)Math.Min(LineStartAt.Count, StartLine + Math.Ceiling(Height / LineHeight) + 2);

            for (int i = StartLine; i < EndLine; i++)
            {
                // A line ends at the next newline or, when there is none, at the end of Text.
                end = Text.IndexOf('\n', start);
                if (end == -1)
                {
                    linetext = Text.Substring(start);
                }
                else
                {
                    linetext = Text.Substring(start, Math.Max(end - start, 0));
                }

                DrawLine(linetext, x, y);

                start = end + 1;
                y += LineHeight;
                if (start > Text.Length)
                {
                    return;
                }
            }//endfor
        }

        /// <summary>
        /// Right-aligned draw: each line is measured and drawn so that it ends at x, which places
        /// its left edge at x minus its width.
        /// </summary>
        public void DrawMultiLineRight(float x, float y)
        {

            StartLine = (int)Math.Round(ScrollY / LineHeight);
            if (StartLine < 0 || StartLine >= LineStartAt.Count)
            {
                return;
            }

            int start = LineStartAt[StartLine];
            int end = 0;
            string linetext = "";

            Y0 = y;
            X0 = x;
            float lineW = 0;
            EndLine = (int)Math.Min(LineStartAt.Count, StartLine + Math.Ceiling(Height / LineHeight) + 2);
            CurrentWidth = 0f;
            for (int i = StartLine; i < EndLine; i++)
            {
                end = Text.IndexOf('\n', start);
                if (end == -1)
                {
                    linetext = Text.Substring(start);
                }
                else
                {
                    linetext = Text.Substring(start, Math.Max(end - start, 0));
                }
                lineW = AM.MeasureWidth(linetext, F);
                CurrentWidth = Math.Max(lineW, CurrentWidth);
                DrawLine(linetext, x - lineW, y);

                start = end + 1;
                y += LineHeight;
                if (start > Text.Length)
                {
                    return;
                }
            }//endfor
        }

        public void DrawMultiLineCenter(float x, float y)
        {

            StartLine = (int)Math.Round(ScrollY / LineHeight);
            if (StartLine < 0 || StartLine >= LineStartAt.Count)
            {
                return;
            }

            int start = LineStartAt[StartLine];
            int end = 0;
            string linetext = "";

            Y0 = y;
            X0 = x;
            float lineW = 0;
            EndLine = (int)Math.Min(LineStartAt.Count, StartLine + Math.Ceiling(Height / LineHeight) + 2);
            for (int i = StartLine; i < EndLine; i++)
            {
                end = Text.IndexOf('\n', start);
                if (end == -1)
                {
                    linetext = Text.Substring(start);
                }
                else
                {
                    linetext = Text.Substring(start, Math.Max(end - start, 0));
                }
                lineW = AM.MeasureWidth(linetext, F) / 2;
                DrawLine(linetext, x - lineW, y);

                start = end + 1;
                y += LineHeight;
                if (start > Text.Length)
                {
                    return;
                }
            }//endfor
        }

        /// <summary>
        /// Left-aligned draw that paints the selection background under each line, then the text
        /// over it, and places Pointer at the caret offset Start.
        /// </summary>
        public void DrawMultiLineAndBack(float x, float y)
        {
            // Normalizes the selection so that start <= end. Example: Start 10 and Length -4 give
            // the range 6 to 10.
            int start = Start;
            int end = Start + Length;
            if (Length < 0)
            {
                start = Start + Length;
                end = Start;
            }

            StartLine = (int)Math.Round(ScrollY / LineHeight);
            if (StartLine < 0 || StartLine >= LineStartAt.Count)
            {
                return;
            }
            int istart = LineStartAt[StartLine];
            CurrentWidth = 0f;
            int iend = 0;
            string linetext = "";

            Y0 = y;
            X0 = x;
            // Reset so that a caret outside the drawn lines is reported as (-1, -1).
            Pointer = new PointF(-1, -1);

            EndLine = (int)Math.Min(LineStartAt.Count, StartLine + Math.Ceiling(Height / LineHeight) + 2);

            for (int i = StartLine; i < EndLine; i++)
            {
                iend = Text.IndexOf('\n', istart);
                if (iend == -1)
                {
                    linetext = Text.Substring(istart);
                    CurrentWidth = Math.Max(AM.MeasureWidth(linetext, F), CurrentWidth);
                    CurrentStartIndex = istart;
                    FillBack(linetext, x, y, istart, start, end);
                    DrawLine(linetext, x, y);
                    // On the final line the caret test accepts any Start up to Text.Length, so a
                    // caret at the very end of the text lands here.
                    if (Start >= istart && Start <= Text.Length)
                    {
                        if (linetext.Length > 0)
                        {
                            // The caret's x is the measured width of the text before Start, and
                            // Math.Min clamps an offset past the line end. Example: the line
                            // "hello" starting at 10 with Start 12 measures "he".
                            string subt = linetext.Substring(0, Math.Min(linetext.Length, Start - istart));
                            float width = AM.MeasureWidth(subt, F);
                            CurrentWidth = Math.Max(width, CurrentWidth);
                            Pointer = new PointF(x + width, y);
                        }
                        else
                        {
                            Pointer = new PointF(x, y);
                        }
                        CurrentLine = i;
                    }
                }
                else
                {
                    linetext = Text.Substring(istart, Math.Max(iend - istart, 0));
                    CurrentWidth = Math.Max(AM.MeasureWidth(linetext, F), CurrentWidth);
                    CurrentStartIndex = istart;
                    FillBack(linetext, x, y, istart, start, end);
                    DrawLine(linetext, x, y);
                    // On other lines Start may equal iend, the newline's position, which puts the
                    // caret just after the line's last character.
                    if (Start >= istart && Start <= iend)
                    {
                        if (linetext.Length > 0)
                        {
                            string subt = linetext.Substring(0, Math.Min(linetext.Length, Start - istart));
                            float width = AM.MeasureWidth(subt, F);
                            Pointer = new PointF(x + width, y);
                        }
                        else
                        {
                            Pointer = new PointF(x, y);
                        }
                        CurrentLine = i;
                    }
                }

                istart = iend + 1;
                if (istart > Text.Length)
                {
                    return;
                }
                y += LineHeight;
            }//endfor
        }

        /// <summary>
        /// Right-aligned counterpart: background, text and caret are all shifted left by the line's
        /// width.
        /// </summary>
        public void DrawMultiLineAndBackRight(float x, float y)
        {
            int start = Start;
            int end = Start + Length;
            if (Length < 0)
            {
                start = Start + Length;
                end = Start;
            }

            StartLine = (int)Math.Round(ScrollY / LineHeight);
            if (StartLine < 0 || StartLine >= LineStartAt.Count)
            {
                return;
            }
            int istart = LineStartAt[StartLine];
            CurrentWidth = 0f;
            int iend = 0;
            string linetext = "";

            Y0 = y;
            X0 = x;
            Pointer = new PointF(-1, -1);

            float width = 0f;

            EndLine = (int)Math.Min(LineStartAt.Count, StartLine + Math.Ceiling(Height / LineHeight) + 2);

            for (int i = StartLine; i < EndLine; i++)
            {
                iend = Text.IndexOf('\n', istart);
                if (iend == -1)
                {
                    linetext = Text.Substring(istart);
                    width = AM.MeasureWidth(linetext, F);
                    CurrentWidth = Math.Max(width, CurrentWidth);
                    CurrentStartIndex = istart;
                    FillBack(linetext, x - width, y, istart, start, end);
                    DrawLine(linetext, x - width, y);
                    if (Start >= istart && Start <= Text.Length)
                    {
                        CurrentLine = i;
                        if (linetext.Length > 0)
                        {
                            string subt = linetext.Substring(0, Math.Min(linetext.Length, Start - istart));
                            float swidth = AM.MeasureWidth(subt, F);
                            Pointer = new PointF(x + swidth - width, y);
                        }
                        else
                        {
                            Pointer = new PointF(x - width, y);
                        }
                    }
                }
                else
                {
                    linetext = Text.Substring(istart, Math.Max(iend - istart, 0));
                    width = AM.MeasureWidth(linetext, F);
                    CurrentWidth = Math.Max(width, CurrentWidth);
                    CurrentStartIndex = istart;
                    FillBack(linetext, x - width, y, istart, start, end);
                    DrawLine(linetext, x - width, y);
                    if (Start >= istart && Start <= iend)
                    {
                        CurrentLine = i;
                        if (linetext.Length > 0)
                        {
                            string subt = linetext.Substring(0, Math.Min(linetext.Length, Start - istart));
                            float swidth = AM.MeasureWidth(subt, F);
                            Pointer = new PointF(x + swidth - width, y);
                        }
                        else
                        {
                            Pointer = new PointF(x - width, y);
                        }
                    }
                }

                istart = iend + 1;
                if (istart > Text.Length)
                {
                    return;
                }
                y += LineHeight;
            }//endfor
        }

        /// <summary>
        /// Centered counterpart; here width holds half the line's width, so each line starts at x -
        /// width. It does not update CurrentWidth or CurrentStartIndex.
        /// </summary>
        public void DrawMultiLineAndBackCenter(float x, float y)
        {
            int start = Start;
            int end = Start + Length;
            if (Length < 0)
            {
                start = Start + Length;
                end = Start;
            }

            StartLine = (int)Math.Round(ScrollY / LineHeight);
            if (StartLine < 0 || StartLine >= LineStartAt.Count)
            {
                return;
            }
            int istart = LineStartAt[StartLine];
            int iend = 0;
            string linetext = "";

            Y0 = y;
            X0 = x;
            Pointer = new PointF(-1, -1);

            float width = 0f;
            EndLine = (int)Math.Min(LineStartAt.Count, StartLine + Math.Ceiling(Height / LineHeight) + 2);
            for (int i = StartLine; i < EndLine; i++)
            {
                iend = Text.IndexOf('\n', istart);
                if (iend == -1)
                {
                    linetext = Text.Substring(istart);

                    width = AM.MeasureWidth(linetext, F) / 2;
                    FillBack(linetext, x - width, y, istart, start, end);
                    DrawLine(linetext, x - width, y);
                    if (Start >= istart && Start <= Text.Length)
                    {
                        CurrentLine = i;
                        if (linetext.Length > 0)
                        {
                            string subt = linetext.Substring(0, Math.Min(linetext.Length, Start - istart));
                            float swidth = AM.MeasureWidth(subt, F);
                            Pointer = new PointF(x + swidth - width, y);
                        }
                        else
                        {
                            Pointer = new PointF(x - width, y);
                        }
                    }
                }
                else
                {
                    linetext = Text.Substring(istart, Math.Max(iend - istart, 0));

                    width = AM.MeasureWidth(linetext, F) / 2;
                    FillBack(linetext, x - width, y, istart, start, end);
                    DrawLine(linetext, x - width, y);
                    if (Start >= istart && Start <= iend)
                    {
                        CurrentLine = i;
                        if (linetext.Length > 0)
                        {
                            string subt = linetext.Substring(0, Math.Min(linetext.Length, Start - istart));
                            float swidth = AM.MeasureWidth(subt, F);
                            Pointer = new PointF(x + swidth - width, y);
                        }
                        else
                        {
                            Pointer = new PointF(x - width, y);
                        }
                    }
                }

                istart = iend + 1;
                if (istart > Text.Length)
                {
                    return;
                }
                y += LineHeight;
            }//endfor
        }

        /// <summary>
        /// Paints the part of the selection a to b that falls on the line starting at offset i,
        /// giving AM.FillBackLine a start and a count within the line.
        /// </summary>
        void FillBack(string text, float x, float y, int i, int a, int b)
        {
            int endi = i + text.Length;

            // The selection begins at or before this line. It covers the whole line if it reaches
            // endi, otherwise only the first b - i characters. Example: a line at 10 of length 8
            // with selection 5 to 14 fills 4 characters.
            if (a <= i)
            {
                if (b >= endi)
                {
                    AM.FillBackLine(g, text, F, x, y, BackBrush, 0, text.Length);
                    return;
                }

                // A selection that ends before this line paints nothing.
                if (i <= b)
                {
                    AM.FillBackLine(g, text, F, x, y, BackBrush, 0, b - i);
                }
            }
            else
            {
                // The selection begins inside this line: fill from a - i for the shorter of the
                // rest of the line and the selection. Example: a line at 10 of length 8 with
                // selection 12 to 15 fills 3 characters from index 2.
                if (a <= endi)
                {
                    AM.FillBackLine(g, text, F, x, y, BackBrush, a - i, Math.Min(endi - a, b - a));
                }
            }
        }

        /// <summary>
        /// Maps a point to a character offset in Text, using the origin, StartLine and TextAlign
        /// left by the last draw. Returns -1 when the row falls outside the line range, and stores
        /// the hit line's text in CurrentLineText.
        /// </summary>
        public int HitCheck(float x, float y)
        {
            // Subtracting 0.5 before rounding turns the row position into a line index measured
            // from the line's top. Example: Y0 0, LineHeight 20 and y 35 give 1.75 - 0.5 = 1.25,
            // which rounds to 1, so row StartLine + 1.
            int gety = (int)Math.Round((y - Y0) / LineHeight - 0.5) + StartLine;


            if (gety >= 0 && gety < LineStartAt.Count)
            {
                int i = LineStartAt[StartLine];
                int end = 0;
                string linetext = "";

                // Advances i by one newline per row from the first drawn line; when no newline
                // remains, i stays on the last line.
                for (int ty = StartLine; ty < gety; ty++)
                {
                    end = Text.IndexOf('\n', i);

                    if (end >= 0)
                        i = end + 1;
                }
                end = Text.IndexOf('\n', i);

                if (end == -1)
                {
                    linetext = Text.Substring(i);
                }
                else
                {
                    linetext = Text.Substring(i, Math.Max(end - i, 0));
                }

                CurrentLineText = linetext;

                switch (TextAlign)
                {
                    // Right-aligned lines end at X0, so the distance passed is how far the point
                    // lies left of that edge.
                    case TextAlignType.Right:
                        {
                            return i + AM.GetCharIndexR(linetext, F, X0 - x);
                        }
                    case TextAlignType.Center:
                        {
                            // Centered lines start half their width left of X0, so adding that
                            // half gives the offset from the line's left edge.
                            float width = AM.MeasureWidth(linetext, F) / 2;
                            return i + AM.GetCharIndex(linetext, F, x - X0 + width);
                        }
                    default:
                        {
                            // An empty line returns its own start offset; otherwise a negative
                            // index from AM.GetCharIndex is clamped to 0.
                            if (linetext.Length == 0) return i;
                            return i + Math.Max(0, AM.GetCharIndex(linetext, F, x - X0));
                        }
                }
            }

            return -1;
        }

        /// <summary>
        /// Wraps text with this instance's font; the result comes entirely from AM.BreakWrap.
        /// </summary>
        public string BreakWrap(string text, float maxWidth, string sp)
        {
            return AM.BreakWrap(text, F, maxWidth, sp);
        }


        /// <summary>
        /// Origin of the most recent draw, read by HitCheck, so hit testing is only meaningful
        /// after a draw.
        /// </summary>
        float Y0 = 0f;
        float X0 = 0f;

    }//endclass GDraw
}

/*
 * The text run inside a text element: DrObj.SetText makes one as the element's only child.
 * BreakLine cuts the text into lines (at '\n', and at spaces when the element has wrap=true and a
 * fixed width), CalculateLinesSize measures them, Arrange stacks them LineHeight apart, and
 * ArrangeCenter/ArrangeRight move each line inside a width. Draw paints the text with the
 * element's TextStyle: code colours, the selection Start..End of a focused element, the
 * placeholder of an empty one and the caret at Curr; it also leaves the caret's pixel position
 * in the element's CharX/CharY. Characters are measured and drawn one by one through DrawEx, so
 * the caret, hit testing and painting agree. The element's scroll offsets move this run through
 * CalculateLocation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Calnodex
{
    public class DrString : DrObj
    {
        public List<DrText> Lines = new List<DrText>();
        public string Source = "";
        Font MeasureFont;
        float LineStep;
        TextAlignType AlignMode = TextAlignType.None;
        float AlignWidth;

        // Cuts text into line records; Start and Length index the text, '\n' belongs to no line.
        public void BreakLine(string text, Font font)
        {
            Source = text ?? "";
            MeasureFont = font;
            Lines.Clear();
            float wrapWidth = 0f;
            if (Parent != null && Parent.IsWrap && !Parent.NoBreakText && Parent.WidthType != Units.Auto && Parent.InnerWidth > 0f)
                wrapWidth = Parent.InnerWidth;
            int start = 0;
            int lineIndex = 0;
            while (true)
            {
                int nl = Source.IndexOf('\n', start);
                int end = nl < 0 ? Source.Length : nl;
                if (wrapWidth > 0f && font != null)
                    AddWrapped(start, end, lineIndex, font, wrapWidth);
                else
                    AddLine(start, end - start, lineIndex);
                if (nl < 0)
                    break;
                start = nl + 1;
                lineIndex++;
            }
        }

        private void AddLine(int start, int length, int lineIndex)
        {
            DrText line = new DrText();
            line.Start = start;
            line.Length = length;
            line.LineIndex = lineIndex;
            line.Text = Source.Substring(start, length);
            Lines.Add(line);
        }

        // Breaks one source line after the last space that still fits, or inside a word that is
        // wider than the whole width.
        private void AddWrapped(int start, int end, int lineIndex, Font font, float width)
        {
            int lineStart = start;
            float x = 0f;
            int lastSpace = -1;
            for (int i = start; i < end; i++)
            {
                float w = CharWidth(Source[i], font);
                if (x + w > width && i > lineStart)
                {
                    int cut = lastSpace >= lineStart ? lastSpace + 1 : i;
                    AddLine(lineStart, cut - lineStart, lineIndex);
                    lineStart = cut;
                    lastSpace = -1;
                    x = 0f;
                    for (int k = lineStart; k < i; k++)
                        x += CharWidth(Source[k], font);
                }
                if (Source[i] == ' ')
                    lastSpace = i;
                x += w;
            }
            AddLine(lineStart, end - lineStart, lineIndex);
        }

        private static float CharWidth(char c, Font font)
        {
            if (font == null || c == '\r' || c == '\n')
                return 0f;
            return DrawEx.MeasureChar(c.ToString(), font).Width;
        }

        // Measures the lines from index from on; Width is the widest line and Height the lines'
        // own heights added up (0 for empty text).
        public void CalculateLinesSize(Font font, int from)
        {
            MeasureFont = font;
            for (int i = Math.Max(0, from); i < Lines.Count; i++)
            {
                DrText line = Lines[i];
                RectangleF r = font == null ? new RectangleF() : DrawEx.MeasureStringLine(line.Text.Replace("\r", ""), font);
                float w = 0f;
                foreach (char c in line.Text)
                    w += CharWidth(c, font);
                line.Width = w;
                line.Height = r.Height;
                if (line.Height == 0f && Lines.Count > 1 && font != null)
                    line.Height = font.Height;
            }
            float width = 0f, height = 0f;
            foreach (DrText line in Lines)
            {
                width = Math.Max(width, line.Width);
                height += line.Height;
            }
            Width = width;
            Height = height;
        }

        // Stacks the lines lineHeight apart, left aligned.
        public void Arrange(float lineHeight)
        {
            LineStep = lineHeight > 0f ? lineHeight : (MeasureFont != null ? MeasureFont.Height : 0f);
            AlignMode = TextAlignType.None;
            for (int i = 0; i < Lines.Count; i++)
            {
                Lines[i].X = 0f;
                Lines[i].Y = i * LineStep;
                Lines[i].AnchorX = 0f;
                Lines[i].AnchorY = Lines[i].Y;
            }
        }

        public void ArrangeCenter(float width)
        {
            AlignMode = TextAlignType.Center;
            AlignWidth = width;
            foreach (DrText line in Lines)
                line.X = (width - line.Width) / 2f;
        }

        public void ArrangeRight(float width)
        {
            AlignMode = TextAlignType.Right;
            AlignWidth = width;
            foreach (DrText line in Lines)
                line.X = width - line.Width;
        }

        public float TextWidth()
        {
            float w = 0f;
            foreach (DrText line in Lines)
                w = Math.Max(w, line.Width);
            return w;
        }

        // From the top of the first line to the bottom of the last; 0 for empty text.
        public float TextHeight()
        {
            if (Lines.Count == 0)
                return 0f;
            DrText last = Lines[Lines.Count - 1];
            if (Lines.Count == 1 && last.Length == 0)
                return 0f;
            return last.Y + last.Height;
        }

        /// <summary>
        /// The 1-based number of the line that holds the character before charIndex (1 when there
        /// is none), so LineHeight times it is the bottom of the caret's line; Docu adds one line
        /// more when that character is the '\n' ending the line above the caret.
        /// </summary>
        public int GetLineIndex(int charIndex)
        {
            int c = charIndex - 1;
            int found = 0;
            for (int i = 0; i < Lines.Count; i++)
            {
                if (Lines[i].Start <= c)
                    found = i;
                else
                    break;
            }
            return found + 1;
        }

        // The character index nearest to the point (x, y) given in window pixels.
        public override int HitAtText(float x, float y)
        {
            if (Lines.Count == 0)
                return 0;
            Font font = CurrentFont();
            PointF o = Origin(font);
            float step = Step(font);
            int li = step > 0f ? (int)Math.Floor((y - o.Y) / step) : 0;
            li = Math.Max(0, Math.Min(Lines.Count - 1, li));
            DrText line = Lines[li];
            float lx = x - o.X - line.X;
            float acc = 0f;
            for (int k = 0; k < line.Length; k++)
            {
                int ci = line.Start + k;
                char c = Source[ci];
                if (c == '\r')
                    return ci;
                float w = CharWidth(c, font);
                if (lx < acc + w / 2f)
                    return ci;
                acc += w;
            }
            return line.Start + line.Length;
        }

        public override void Draw(Graphics g)
        {
            if (IsOverflow || !IsVisible || Parent == null)
                return;
            TextStyle style = Parent.TextStyle;
            Font font = CurrentFont();
            if (font == null)
                return;
            if (font != MeasureFont)
            {
                CalculateLinesSize(font, 0);
                if (AlignMode == TextAlignType.Center)
                    ArrangeCenter(TextWidth());
            }
            if (AlignMode == TextAlignType.Right && AlignWidth != Parent.InnerWidth)
                ArrangeRight(Parent.InnerWidth);

            PointF o = Origin(font);
            RectangleF clip = g.ClipBounds;
            Brush textBrush = style.TextBrush != null ? style.TextBrush : Brushes.Black;
            bool focus = Parent.IsFocus;

            if (Source.Length == 0)
            {
                if (Parent.PlaceHolder.Length > 0)
                {
                    Brush holder = style.HolderBrush != null ? style.HolderBrush : Brushes.Gray;
                    float hx = o.X;
                    foreach (char c in Parent.PlaceHolder)
                    {
                        RectangleF r = DrawEx.MeasureChar(c.ToString(), font);
                        g.DrawString(c.ToString(), font, holder, hx - r.X, o.Y);
                        hx += r.Width;
                    }
                }
            }
            else
            {
                int selStart = Math.Min(Parent.Start, Parent.End);
                int selEnd = Math.Max(Parent.Start, Parent.End);
                bool hasSelection = focus && selEnd > selStart && style.FillBackColor != null;
                byte[] map = style.ColorsMap;
                bool colored = Parent.IsTextWithColor && map != null && style.Colors != null && style.Colors.Length > 0;
                float step = Step(font);
                for (int i = 0; i < Lines.Count; i++)
                {
                    DrText line = Lines[i];
                    float ly = o.Y + line.Y;
                    if (ly > clip.Bottom || ly + Math.Max(step, font.Height) < clip.Top)
                        continue;
                    float x = o.X + line.X;
                    for (int k = 0; k < line.Length; k++)
                    {
                        if (x > clip.Right)
                            break;
                        int ci = line.Start + k;
                        char c = Source[ci];
                        if (c == '\r')
                            continue;
                        string s = c.ToString();
                        RectangleF r = DrawEx.MeasureChar(s, font);
                        if (x + r.Width >= clip.Left)
                        {
                            if (hasSelection && ci >= selStart && ci < selEnd)
                                g.FillRectangle(style.FillBackColor, x, ly, r.Width, font.Height);
                            Brush b = textBrush;
                            if (colored && ci < map.Length && map[ci] < style.Colors.Length && style.Colors[map[ci]] != null)
                                b = style.Colors[map[ci]];
                            if (c != ' ' && c != '\t')
                                g.DrawString(s, font, b, x - r.X, ly);
                        }
                        x += r.Width;
                    }
                }
            }

            PointF caret = CaretPoint(Parent.Curr, font, o);
            Parent.CharX = caret.X;
            Parent.CharY = caret.Y;
            if (focus && Parent.IsShowPointer && (Parent.TextPointer || Parent.sedit != null))
                g.FillRectangle(textBrush, caret.X, caret.Y, 1f, font.Height);
        }

        // Pixel position of the caret before character index.
        private PointF CaretPoint(int index, Font font, PointF o)
        {
            if (Lines.Count == 0)
                return o;
            index = Math.Max(0, Math.Min(Source.Length, index));
            int li = 0;
            for (int i = 0; i < Lines.Count; i++)
            {
                if (Lines[i].Start <= index)
                    li = i;
                else
                    break;
            }
            DrText line = Lines[li];
            float x = o.X + line.X;
            int end = Math.Min(index, line.Start + line.Length);
            for (int ci = line.Start; ci < end; ci++)
                x += CharWidth(Source[ci], font);
            return new PointF(x, o.Y + line.Y);
        }

        private Font CurrentFont()
        {
            if (Parent != null && Parent.TextStyle != null && Parent.TextStyle.TextFont != null)
                return Parent.TextStyle.TextFont;
            return MeasureFont;
        }

        private float Step(Font font)
        {
            if (LineStep > 0f)
                return LineStep;
            return font != null ? font.Height : 0f;
        }

        // Top left of the first line: the run's own place, moved to honour the element's centre
        // and middle/bottom alignment when no layout of the element places the run itself.
        private PointF Origin(Font font)
        {
            float ox = X, oy = Y;
            if (Parent != null && Parent.Layout.Length == 0)
            {
                if (AlignMode == TextAlignType.Center || Parent.TextAlign == TextAlignType.Center)
                    ox += Math.Max(0f, (Parent.InnerWidth - TextWidth()) / 2f);
                float th = Math.Max(TextHeight(), font != null ? font.Height : 0f);
                if (Parent.AlignV == AlignType.Middle)
                    oy += Math.Max(0f, (Parent.InnerHeight - th) / 2f);
                else if (Parent.AlignV == AlignType.Bottom)
                    oy += Math.Max(0f, Parent.InnerHeight - th);
            }
            return new PointF(ox, oy);
        }
    }
}

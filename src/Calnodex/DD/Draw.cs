/*
 * Renders a tree of SvgObj shapes and text onto a GDI+ Graphics. It keeps a text cursor (X, Y), a
 * bounding Rect, a font, a brush and alignment as mutable state on the Draw instance, and every
 * method reads and overwrites that state. DrawSvg is the recursive entry point: it draws an
 * object's shadow, sets up clipping, lets DrawObj paint the object by tag, then draws its
 * children, and strokes the outline after the clip is lifted. DrawObj calls RepairText before
 * DrawSvg recurses, so children get flow-layout positions (lines, alignment, spacing) before they
 * are painted. Text is drawn one character at a time; each character is measured through
 * DrawEx.MeasureChar and the cursor moves by the glyph width plus CharSpace.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text;

namespace Calnodex.DD
{
    using Calnodex.Data;

    public class Draw
    {
        /// <summary>
        /// Font used for measuring and drawing; DrawObj and DrawTextAt replace it per object, so it
        /// holds whatever the last drawn object set.
        /// </summary>
        public Font DFont = new Font("Arial", 10);
        public Color TextColor = Color.Black;
        public Color TextBack = Color.Transparent;
        /// <summary>
        /// Brush for glyphs; DrawObj swaps it per object, sometimes for the object's BackColor, and
        /// several draw paths skip a glyph when it is null.
        /// </summary>
        public SolidBrush TextBrush = new SolidBrush(Color.Black);
        public SolidBrush TextBrushBack = new SolidBrush(Color.Transparent);
        /// <summary>
        /// Index in the drawn string of the first glyph whose box contains (MouseX, MouseY), or -1;
        /// both DrawText overloads reset it before drawing.
        /// </summary>
        public int MouseTextIndex = -1;
        /// <summary>
        /// Drawing cursor for the next glyph or child; draw calls advance it, and DrawSvg and
        /// DrawObj save and restore it around children.
        /// </summary>
        public float X = 0;
        public float Y = 0;
        /// <summary>
        /// Point tested against each drawn glyph box to fill MouseTextIndex.
        /// </summary>
        public float MouseX = 0;
        public float MouseY = 0;
        /// <summary>
        /// Written by Measure from the rectangle DrawEx.MeasureChar returns; TextX and TextY are
        /// subtracted from the cursor when drawing, and TextWidth drives the cursor advance.
        /// </summary>
        public float TextX = 0;
        public float TextY = 0;
        public float TextWidth = 0;
        public float TextHeight = 0;
        /// <summary>
        /// Extra gap added after every character, including the last of a line, in all measuring
        /// and drawing loops.
        /// </summary>
        public float CharSpace = 0;
        /// <summary>
        /// Width of the buffered Line in DrawText(g, text, wrap), summed as each character is
        /// measured and used for right or center alignment.
        /// </summary>
        public float LineWidth = 0;
        /// <summary>
        /// Layout box: its horizontal span decides which glyphs are drawn, its width drives
        /// wrapping and line breaking, and its origin and size drive alignment; DrawObj and
        /// RepairText replace it with an object's bounds.
        /// </summary>
        public RectangleF Rect = new RectangleF(0, 0, 1024, 786);
        /// <summary>
        /// Height of one line in the current font; MeasureText refreshes it from DrawEx.Height,
        /// while other methods use the stored value.
        /// </summary>
        public float FontHeight = 20;
        /// <summary>
        /// Line advance used only by DrawText1a; the other methods step by FontHeight.
        /// </summary>
        public float LineHeight = 20;
        /// <summary>
        /// Gap added between lines on top of FontHeight; RepairText copies it from the object being
        /// laid out.
        /// </summary>
        public float LineSpace = 4;
        /// <summary>
        /// Gap that RepairText puts after each non-text child on a line.
        /// </summary>
        public float Space = 4;
        /// <summary>
        /// Characters of the current line, buffered by DrawText(g, text, wrap) until a newline or
        /// the end of the text triggers drawing.
        /// </summary>
        public string Line = "";
        /// <summary>
        /// Set by SetAlign to full words; UpdateHAlign, UpdateVAlign and RepairText also accept
        /// single letters, while DrawText(g, text, wrap) recognises only the full words.
        /// </summary>
        public string HAlign = "";
        public string VAlign = "";
        /// <summary>
        /// Placement of an item within its line, read by GetY: up, in, or empty for bottom.
        /// </summary>
        public string VLine = "";
        /// <summary>
        /// Parallel lists read by DrawTextAt: the character index where each entry applies, and the
        /// SvgObj whose font, brush or image takes effect there.
        /// </summary>
        List<int> RickIndexs = new List<int>();
        List<SvgObj> RickSvg = new List<SvgObj>();
        /// <summary>
        /// Turns on DrawTextAt's per-index switching.
        /// </summary>
        public bool IsRick = false;
        /// <summary>
        /// Position of the next pending entry in RickIndexs and RickSvg; it only moves forward, so
        /// entries are reached only in ascending index order.
        /// </summary>
        int Rick = 0;

        /// <summary>
        /// Measures one character and caches its box in TextX, TextY, TextWidth and TextHeight,
        /// which the drawing loops read right after calling it.
        /// </summary>
        private RectangleF Measure(string charText)
        {
            RectangleF R = DrawEx.MeasureChar(charText, DFont);
            TextX = R.X;
            TextY = R.Y;
            TextWidth = R.Width;
            TextHeight = R.Height;
            return R;
        }

        /// <summary>
        /// Computes the bounding size of multi-line text without drawing: widths are summed per
        /// line, the widest line wins, and each newline adds FontHeight + LineSpace. With
        /// FontHeight 20 and LineSpace 4, "ab", a newline and "c" give height 20 + 24 = 44 and
        /// width max(w(a)+w(b), w(c)), with CharSpace added after each character.
        /// </summary>
        public RectangleF MeasureText(string text)
        {
            float tx = 0;
            float tw = 0;
            // Refreshes FontHeight as a side effect, so later draw calls use this font's height.
            FontHeight = DrawEx.Height(DFont);
            float th = FontHeight;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    // At a newline, keep the widest line so far and start a fresh width.
                    tx = Math.Max(tx, tw);
                    tw = 0;
                    th += FontHeight + LineSpace;
                
                }
                else
                {
                    tw += this.Measure(text[i].ToString()).Width + CharSpace;
                }
            }
            // The last line has no trailing newline, so it is compared here.
            tx = Math.Max(tx, tw);
            return new RectangleF(0, 0, tx, th);
        }

        //list size text
        public List<RectangleF> MeasureTextBlock(string text)
        {
            // Returns one rectangle per newline-separated line: the width is the summed character
            // widths plus CharSpace each, and the height is the font height. Empty lines keep full
            // height with zero width, so "a", newline, newline, "b" yields three entries. Unlike
            // MeasureText, it leaves the Text* fields and FontHeight untouched.
            float th = DrawEx.Height(DFont);
            float fw = 0;
            string[] lines = text.Split('\n');
            List<RectangleF> rs = new List<RectangleF>();

            for (int j = 0; j < lines.Length; j++)
            {
                string charlist = lines[j];
                if (charlist.Length > 0)
                {
                    fw = 0;
                    for (int i = 0; i < charlist.Length; i++)
                    {
                        fw += DrawEx.MeasureChar(charlist[i].ToString(), DFont).Width + CharSpace;
                    }
                    rs.Add(new RectangleF(0, 0, fw, th));
                }
                else
                {
                    rs.Add(new RectangleF(0, 0, 0, th));
                }
            }
            return rs;
        }

        /// <summary>
        /// Draws text glyph by glyph from the current cursor with no alignment; a newline returns X
        /// to where this call started and moves Y down by LineSpace + FontHeight. Glyphs whose left
        /// edge lies outside Rect's horizontal span are not drawn but still advance X, and X and Y
        /// are left after the last glyph.
        /// </summary>
        public void DrawText(Graphics g, string text)
        {
            string charText = "";
            char charItem = ' ';
            MouseTextIndex = -1;
            RectangleF R = new RectangleF();
            float startX = this.X;
            for (int i = 0; i < text.Length; i++)
            {
                charItem = text[i];
                if (charItem == '\n')
                {

                    this.X = startX;
                    this.Y += LineSpace + FontHeight;
                }
                else
                {
                    charText = charItem.ToString();
                    R = this.Measure(charText);
                    if (this.X >= Rect.X && this.X <= Rect.X + Rect.Width)
                    {
                        g.DrawString(charText, DFont, TextBrush, this.X - this.TextX, this.Y - this.TextY);
                        // Only the first glyph hit is recorded, tested against the box at the
                        // cursor, so overlapping boxes resolve to the earlier index.
                        if (MouseTextIndex == -1 && new RectangleF(this.X, this.Y, R.Width, R.Height).Contains(MouseX, MouseY))
                        {
                            MouseTextIndex = i;
                        }
                    }
                    this.X += TextWidth + CharSpace;
                }
            }
        }

        /// <summary>
        /// Like DrawText, but also breaks at each index in indexWrap, as produced by WrapTextIndex.
        /// The character at a break index, the space chosen for wrapping, is consumed rather than
        /// drawn, and each new line starts at Rect.X instead of the starting X.
        /// </summary>
        public void DrawTextWrap(Graphics g, string text, List<int> indexWrap)
        {
            string charText = "";
            char charItem = ' ';
            for (int i = 0; i < text.Length; i++)
            {
                charItem = text[i];
                if (charItem == '\n' || indexWrap.IndexOf(i) >= 0)
                {
                    this.X = Rect.X;
                    this.Y += LineSpace + FontHeight;
                }
                else
                {
                    charText = charItem.ToString();
                    this.Measure(charText);
                    if (this.X >= Rect.X && this.X <= Rect.X + Rect.Width)
                    {
                        g.DrawString(charText, DFont, TextBrush, this.X - this.TextX, this.Y - this.TextY);
                    }
                    this.X += TextWidth + CharSpace;
                }
            }
        }

        /// <summary>
        /// Returns the text with spaces turned into newlines wherever the running line width would
        /// exceed Rect.Width. Each input character is appended once, so builder positions match
        /// text positions, and the last space index can cut the builder back directly. With 10-wide
        /// glyphs, CharSpace 0, Rect.Width 50 and "aaa bbb": at index 5 the sum reaches 60, so the
        /// builder "aaa b" is cut at the space (index 3), a newline is appended, and the loop
        /// resumes at index 4, giving "aaa", newline, "bbb".
        /// </summary>
        public string WrapText(string text)
        {
            StringBuilder sb = new StringBuilder();
            float sum = 0;
            char charItem = ' ';
            int whitespace = -1;
            int lastindex = -1;
            for (int i = 0; i < text.Length; i++)
            {
                charItem = text[i];
                if (charItem == '\n')
                {
                    // An existing newline starts a new line, so the width count restarts.
                    sum = 0;
                }
                else
                {

                    if (charItem == ' ')
                    {
                        whitespace = i;
                    }
                    this.Measure(charItem.ToString());
                    sum += TextWidth + CharSpace;
                    if (sum > Rect.Width)
                    {
                        // Breaks only at a space not already used for a break; a line with no new
                        // space keeps running past the width.
                        if (whitespace != lastindex)
                        {
                            sb.Remove(whitespace, sb.Length - whitespace);
                            // The space itself is replaced by the newline appended below.
                            charItem = '\n';
                            // Rewinding i to the space makes the loop continue with the character
                            // after it, re-measuring the carried-over word on the new line.
                            i = whitespace;
                            lastindex = whitespace;
                            sum = 0;
                        }
                    }
                }
                sb.Append(charItem);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same width walk as WrapText but returns the indexes of the spaces where lines
        /// break instead of rebuilding the string; DrawTextWrap takes this list.
        /// </summary>
        public List<int> WrapTextIndex(string text)
        {
            List<int> lines = new List<int>();
            float sum = 0;
            char charItem = ' ';
            int whitespace = -1;
            int lastindex = -1;
            for (int i = 0; i < text.Length; i++)
            {
                charItem = text[i];
                if (charItem == '\n')
                {
                    sum = 0;
                }
                else
                {
                    if (charItem == ' ')
                    {
                        whitespace = i;
                    }
                    this.Measure(charItem.ToString());
                    sum += TextWidth + CharSpace;
                    if (sum > Rect.Width)
                    {
                        if (whitespace != lastindex)
                        {
                            lines.Add(whitespace);
                            // Resume after the space so the wrapped word's width counts toward the
                            // next line.
                            i = whitespace;
                            lastindex = whitespace;
                            sum = 0;
                        }
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// Draws text inside Rect with vertical and horizontal alignment, after WrapText when wrap
        /// is set, so the line count includes added breaks. Y is placed from the line count first.
        /// Each line is then buffered in Line and LineWidth and drawn once complete, so its width
        /// is known for alignment. Glyphs shift down by FontHeight - TextHeight so glyphs of
        /// different heights share a bottom edge.
        /// </summary>
        public void DrawText(Graphics g, string text, bool wrap)
        {
            if (wrap)
            {

                text = WrapText(text);

            }

            MouseTextIndex = -1;
            // Line count is one plus each newline.
            int y = 0;
            // Any other VAlign leaves Y where the caller put it.
            switch (VAlign)
            {
                case "middle":
                    y = 1;
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == '\n')
                        {
                            y++;
                        }
                    }
                    // Centers y lines of FontHeight + LineSpace each; with Rect.Y 0, Rect.Height
                    // 100, FontHeight 20, LineSpace 4 and 2 lines, Y = 50 - 12 * 2 = 26.
                    this.Y = Rect.Y + Rect.Height / 2f - (FontHeight + LineSpace) / 2f * y;
                    break;
                case "bottom":
                    y = 1;
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == '\n')
                        {
                            y++;
                        }
                    }
                    // With the same numbers, bottom alignment gives Y = 100 - 24 * 2 = 52.
                    this.Y = Rect.Y + Rect.Height - (FontHeight + LineSpace) * y;
                    break;
                case "top":
                    this.Y = Rect.Y;
                    break;
            }

            string charText = "";
            char charItem = ' ';
            RectangleF R = new RectangleF();
            Line = "";
            LineWidth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                charItem = text[i];
                charText = charItem.ToString();
                if (charItem == '\n')
                {
                    // An empty line draws nothing, but the Y advance below still applies.
                    if (Line.Length > 0)
                    {
                        // Only right and center move X; otherwise the line starts at the current
                        // X, which is Rect.X after a newline and the caller's X for the first
                        // line.
                        switch (HAlign)
                        {
                            case "right":
                                this.X = Rect.X + Rect.Width - LineWidth;
                                break;
                            case "center":
                                this.X = Rect.X + Rect.Width / 2f - LineWidth / 2f;
                                break;
                        }

                        for (int j = 0; j < Line.Length; j++)
                        {
                            char tmp = Line[j];
                            charText = tmp.ToString();
                            // i is the newline's position, so the buffered line spans i -
                            // Line.Length to i - 1. DrawTextAt runs before Measure so a font or
                            // brush change it makes applies to this glyph.
                            DrawTextAt(g, text, wrap, i - Line.Length + j);
                            R = this.Measure(charText);
                            if (this.X >= Rect.X && this.X <= Rect.X + Rect.Width)
                            {
                                if (TextBrush != null)
                                {
                                    g.DrawString(
                                        charText,
                                        DFont,
                                        TextBrush,
                                        this.X - this.TextX,
                                        this.Y - this.TextY + FontHeight - TextHeight);
                                }
                                if (MouseTextIndex == -1 && new RectangleF(this.X, this.Y + FontHeight - TextHeight, R.Width, R.Height).Contains(MouseX, MouseY))
                                {
                                    MouseTextIndex = i + j - Line.Length;
                                }
                            }
                            this.X += TextWidth + CharSpace;
                        }

                        // Clear the buffer so the next line measures from zero.
                        Line = "";
                        LineWidth = 0;
                    }
                    this.X = Rect.X;
                    this.Y += LineSpace + FontHeight;
                }
                else
                {
                    this.Measure(charText);
                    Line += charText;
                    LineWidth += TextWidth + CharSpace;
                }
            }
            // Text without a trailing newline leaves its last line buffered; it is flushed here
            // with the same alignment and drawing, indexed from text.Length.
            if (Line.Length > 0)
            {
                switch (HAlign)
                {
                    case "right":
                        this.X = Rect.X + Rect.Width - LineWidth;
                        break;
                    case "center":
                        this.X = Rect.X + Rect.Width / 2f - LineWidth / 2f;
                        break;
                }

                for (int j = 0; j < Line.Length; j++)
                {
                    charText = Line[j].ToString();
                    DrawTextAt(g, text, wrap, text.Length - Line.Length + j);
                    R = this.Measure(charText);
                    if (this.X >= Rect.X && this.X <= Rect.X + Rect.Width)
                    {
                        g.DrawString(
                            charText,
                            DFont,
                            TextBrush,
                            this.X - this.TextX,
                            this.Y - this.TextY + FontHeight - TextHeight);
                        if (MouseTextIndex == -1 &&
                            new RectangleF(this.X, this.Y + FontHeight - TextHeight, R.Width, R.Height).Contains(MouseX, MouseY))
                        {
                            MouseTextIndex = text.Length + j - Line.Length;
                        }
                    }
                    this.X += TextWidth + CharSpace;
                }
                Line = "";
                LineWidth = 0;
            }
        }

        /// <summary>
        /// Draws each newline-separated line aligned within Rect, using MeasureText for its width;
        /// with left or no alignment the line starts at the current X. When the text has more than
        /// one line, X returns to Rect.X and Y advances after every line, the last included;
        /// single-line text leaves the cursor at its end.
        /// </summary>
        public void DrawText1(Graphics g, string text)
        {
            string[] lines = text.Split('\n');
            string charText = "";
            for (int j = 0; j < lines.Length; j++)
            {
                string charlist = lines[j];
                if (charlist.Length > 0)
                {
                    // MeasureText also refreshes the FontHeight used for the vertical offset
                    // below.
                    RectangleF R = this.MeasureText(charlist);
                    switch (HAlign)
                    {
                        case "right":
                            this.X = Rect.X + Rect.Width - R.Width;
                            break;
                        case "center":
                            this.X = Rect.X + Rect.Width / 2f - R.Width / 2f;
                            break;
                    }

                    for (int i = 0; i < charlist.Length; i++)
                    {
                        charText = charlist[i].ToString();
                        R = this.Measure(charText);
                        if (this.X >= Rect.X &&
                            this.X <= Rect.X + Rect.Width)
                        {
                            if (TextBrush != null)
                            {
                                g.DrawString(
                                    charText,
                                    DFont,
                                    TextBrush,
                                    this.X - this.TextX,
                                    this.Y - this.TextY + FontHeight - TextHeight);
                            }
                        }
                        this.X += TextWidth + CharSpace;
                    }
                }
                if (lines.Length > 1)
                {
                    this.X = Rect.X;
                    this.Y += LineSpace + FontHeight;
                }
            }
        }

        /// <summary>
        /// Draws one line from the cursor with no alignment, Rect check or newline handling; glyphs
        /// are bottom-aligned on FontHeight, and X ends after the last glyph.
        /// </summary>
        public void DrawTextLine(Graphics g, string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                string c = line[i].ToString();
                Measure(c);
                if (TextBrush != null)
                {
                    g.DrawString(
                        c,
                        DFont,
                        TextBrush,
                        this.X - this.TextX,
                        this.Y - this.TextY + FontHeight - TextHeight);
                }
                this.X += TextWidth + CharSpace;
            }
        }

        /// <summary>
        /// Moves the cursor through the text the way DrawText1b does, but makes no draw calls and
        /// steps Y by LineHeight rather than FontHeight between lines.
        /// </summary>
        public void DrawText1a(Graphics g, string text)
        {
            string[] lines = text.Split('\n');
            string charText = "";
            RectangleF R = new RectangleF();
            for (int j = 0; j < lines.Length; j++)
            {
                string charlist = lines[j];
                if (charlist.Length > 0)
                {
                    // The first line continues from the caller's X; only later lines are aligned.
                    if (j > 0)
                    {
                        R = this.MeasureText(charlist);
                        UpdateHAlign(R.Width);
                    }
                    for (int i = 0; i < charlist.Length; i++)
                    {
                        charText = charlist[i].ToString();
                        R = this.Measure(charText);

                        this.X += TextWidth + CharSpace;
                    }
                }
                if (lines.Length > 1 && j != lines.Length - 1)
                {
                    this.X = Rect.X;
                    this.Y += LineSpace + LineHeight;
                }
            }
        }

        /// <summary>
        /// Draws text whose first line starts at the X set by the caller (DrawObj sets it to the
        /// object's X0), while later lines are realigned with UpdateHAlign. Y advances only between
        /// lines, so the cursor ends on the last line. Glyphs are drawn at Y directly, without the
        /// FontHeight - TextHeight shift.
        /// </summary>
        public void DrawText1b(Graphics g, string text)
        {
            string[] lines = text.Split('\n');
            string charText = "";
            RectangleF R = new RectangleF();
            for (int j = 0; j < lines.Length; j++)
            {
                string charlist = lines[j];
                if (charlist.Length > 0)
                {
                    if (j > 0)
                    {
                        R = this.MeasureText(charlist);
                        UpdateHAlign(R.Width);
                    }
                    for (int i = 0; i < charlist.Length; i++)
                    {
                        charText = charlist[i].ToString();
                        R = this.Measure(charText);
                        if (TextBrush != null)
                        {
                            g.DrawString(charText, DFont, TextBrush, this.X - this.TextX, this.Y);
                        }
                        this.X += TextWidth + CharSpace;
                    }
                }
                if (lines.Length > 1 && j != lines.Length - 1)
                {
                    this.X = Rect.X;
                    this.Y += LineSpace + FontHeight;
                }
            }
        }

        /// <summary>
        /// Draws text aligned within Rect line by line: every non-empty line gets its X from
        /// UpdateHAlign, so X needs no reset between lines. Y steps by LineSpace + FontHeight
        /// between lines but not after the last. DrawObj calls it for text inside shapes after
        /// UpdateVAlign has set Y.
        /// </summary>
        public void DrawText1c(Graphics g, string text)
        {
            string[] lines = text.Split('\n');
            string charText = "";
            RectangleF R = new RectangleF();
            for (int j = 0; j < lines.Length; j++)
            {
                string charlist = lines[j];
                if (charlist.Length > 0)
                {

                    R = this.MeasureText(charlist);
                    UpdateHAlign(R.Width);
                    for (int i = 0; i < charlist.Length; i++)
                    {
                        charText = charlist[i].ToString();
                        R = this.Measure(charText);
                        if (TextBrush != null)
                        {
                            g.DrawString(charText, DFont, TextBrush, this.X - this.TextX, this.Y);
                        }
                        this.X += TextWidth + CharSpace;
                    }

                }
                if (lines.Length > 1 && j != lines.Length - 1)
                {

                    this.Y += LineSpace + FontHeight;
                }
            }
        }

        /// <summary>
        /// Parses a free-form alignment string by substring after lowercasing, so one value such as
        /// "bottom right up" sets VAlign bottom, HAlign right and VLine up. The order of checks
        /// decides conflicts: middle wins over bottom, bottom over top, and center over right.
        /// Anything unmatched clears that setting.
        /// </summary>
        public void SetAlign(string align)
        {
            align = align.ToLower();
            if (align.Contains("middle"))
            {
                VAlign = "middle";
            }
            else if (align.Contains("bottom"))
            {
                VAlign = "bottom";
            }
            else if (align.Contains("top"))
            {
                VAlign = "top";
            }
            else
            {
                VAlign = "";
            }
            if (align.Contains("center"))
            {
                HAlign = "center";

            }
            else if (align.Contains("right"))
            {
                HAlign = "right";
            }
            else
            {
                HAlign = "";
            }
            if (align.Contains("up"))
            {
                VLine = "up";
            }
            else if (align.Contains("in"))
            {
                VLine = "in";

            }
            else
            {
                VLine = "";
            }
        }

        /// <summary>
        /// Applies the next pending inline change when IsRick is on and index equals the next entry
        /// in RickIndexs. An img or imgbox entry gets the current Y through its Loc.Flow and pushes
        /// Y down by its height; any other entry switches DFont and TextBrush to its font and
        /// BackColor. Only the next entry is compared and Rick advances after a match, so one call
        /// applies at most one change.
        /// </summary>
        public void DrawTextAt(Graphics g, string text, bool wrap, int index)
        {

            if (IsRick && RickIndexs.Count > Rick)
            {
                if (RickIndexs[Rick] == index)
                {
                    SvgObj res = RickSvg[Rick];
                    if (res.Tag == "img" || res.Tag == "imgbox")
                    {
                        res.Loc.Flow(Y);
                        Y += res.Height;
                    }
                    else
                    {
                        DFont = res.Fon;
                        TextBrush = res.BackColor;
                    }
                    Rick++;
                }
            }
        }

        /// <summary>
        /// Draws one object and, recursively, its children. The graphics state saved here holds the
        /// clip, so a clip set for this object also limits every child and is undone by Restore.
        /// The stroke is drawn after Restore so the object's own clip path does not cut it.
        /// </summary>
        public void DrawSvg(Graphics g, SvgObj obj)
        {
            if (!obj.Visible)
            {
                return;
            }
            // Called before GPath, X, Y and Loc are read below.
            obj.CheckChange();
            //save state
            System.Drawing.Drawing2D.GraphicsState s = g.Save();

            // The shadow is painted before the clip is set, so its offset copy is not clipped away
            // by the object's own shape.
            if (obj.Shadow.Length > 0)
            {
                DrawShadow(g, obj);
            }

            if (obj.Clip)
            {
                //clip this
                if (obj.GPath != null)
                {
                    // A clone of GPath translated by the object's X and Y becomes CPath, leaving
                    // GPath unchanged; DrawObj fills CPath and the stroke below outlines it.
                    Matrix mt = new Matrix();
                    mt.Translate(obj.X, obj.Y);
                    GraphicsPath c = (GraphicsPath)obj.GPath.Clone();
                    c.Transform(mt);
                    mt.Dispose();
                    obj.CPath = c;
                    // Intersect keeps any clip inherited from a parent.
                    g.SetClip(obj.CPath, CombineMode.Intersect);

                }
                else
                {
                    // Without a path, the clip is the object's bounding rectangle.
                    GraphicsPath c = new GraphicsPath();
                    obj.CPath = c;
                    c.AddRectangle(obj.Loc.RectF());
                    g.SetClip(c, CombineMode.Intersect);
                }
            }
            else
            {
                // only clip for check stroke cut off
                if (obj.GPath != null)
                {
                    // No clip here, but CPath is still built so fills and the stroke after Restore
                    // have a translated path.
                    Matrix mt = new Matrix();
                    mt.Translate(obj.X, obj.Y);
                    GraphicsPath c = (GraphicsPath)obj.GPath.Clone();
                    c.Transform(mt);
                    mt.Dispose();
                    obj.CPath = c;
                }
            }
            DrawObj(g, obj);
            if (obj.Childs.Count > 0)
            {
                // Children move the cursor, alignment and Rect through DrawObj and RepairText, so
                // these are restored for whatever follows this object; font, brush and spacing are
                // not restored.
                float p1 = this.X;
                float p2 = this.Y;
                string p3 = this.HAlign;
                string p4 = this.VAlign;
                string p5 = this.VLine;
                RectangleF p6 = Rect;
                foreach (var child in obj.Childs)
                {
                    DrawSvg(g, child);
                }
                this.X = p1;
                this.Y = p2;
                this.HAlign = p3;
                this.VAlign = p4;
                this.VLine = p5;
                Rect = p6;

            }

            g.Restore(s);
            // DrawObj clears IsPath for hr, which draws its own line, so hr gets no second outline
            // here.
            if (obj.IsPath && obj.Stroke.Length > 0 && obj.CPath != null)
            {
                g.DrawPath(obj.BorderColor, obj.CPath);
            }
        }

        /// <summary>
        /// Paints one object by its lowercased tag; when the object has children, it then lays them
        /// out with RepairText so DrawSvg can draw them at their new positions. Unknown tags draw
        /// nothing but still lay out their children.
        /// </summary>
        public void DrawObj(Graphics g, SvgObj obj)
        {
            switch (obj.Tag.ToLower())
            {
                case "rect":
                    // An R of 0 means plain rectangle fill and border; otherwise only the fill is
                    // done here, through CPath, and any outline is left to DrawSvg's IsPath
                    // stroke.
                    if (obj.R == 0)
                    {
                        if (obj.Fill.Length > 0)
                        {
                            g.FillRectangle(obj.BackColor, obj.X, obj.Y, obj.Width, obj.Height);
                        }
                        if (obj.Stroke.Length > 0)
                        {
                            g.DrawRectangle(obj.BorderColor, obj.X, obj.Y, obj.Width, obj.Height);
                        }
                    }
                    else if (obj.Fill.Length > 0 && obj.CPath != null)
                    {
                        g.FillPath(obj.BackColor, obj.CPath);

                    }
                    // Text inside the shape is aligned within its bounds: UpdateVAlign gets lines
                    // times font height, without LineSpace, and DrawText1c aligns each line
                    // horizontally. Three lines of height 16 in a box at Y 0 with height 100 and
                    // middle alignment start at Y = 50 - 24 = 26. The cursor is put back
                    // afterwards, but Rect, DFont, TextBrush and alignment stay changed.
                    if (obj.Text.Length > 0 && obj.TextBrush != null)
                    {

                        float top = this.X;
                        float tx = this.Y;
                        this.X = obj.X0;
                        this.Y = obj.Y0;
                        this.Rect = obj.Loc.RectF();
                        this.DFont = obj.Fon;
                        this.TextBrush = obj.TextBrush;
                        SetAlign(obj.TextAlign);
                        UpdateVAlign(
                            obj.Text.Split('\n').Length *
                            DrawEx.Height(this.DFont));
                        this.DrawText1c(g, obj.Text);
                        this.X = top;
                        this.Y = tx;
                    }
                    break;
                case "hr":
                    if (obj.Stroke.Length > 0)
                    {
                        // A horizontal line through the vertical middle of the box, drawn with the
                        // stroke pen or with a black pen when no stroke is set.
                        g.DrawLine(obj.BorderColor, obj.X, obj.Y + obj.Height / 2f, obj.X + obj.Width, obj.Y + obj.Height / 2f);
                    }
                    else
                    {
                        using (Pen p = new Pen(Color.Black))
                        {
                            g.DrawLine(p, obj.X, obj.Y + obj.Height / 2f, obj.X + obj.Width, obj.Y + obj.Height / 2f);
                        }
                    }
                    // Keeps DrawSvg from also stroking CPath for this object.
                    obj.IsPath = false;
                    break;
                case "text":
                    // Plain text is drawn only with a fill and exactly one child, using the fill
                    // brush as text color and the unaligned DrawText from the object's X and Y.
                    if (obj.Fill.Length > 0)
                    {
                        if (obj.Childs.Count == 1)
                        {
                            this.X = obj.X;
                            this.Y = obj.Y;
                            this.DFont = obj.Fon;
                            this.TextBrush = obj.BackColor;
                            this.DrawText(g, obj.Text);
                        }
                    }
                    break;
                // An untagged object is drawn as a text run; it takes its parent's text brush when
                // it has a parent and otherwise keeps the current brush.
                case "":
                    if (obj.Text.Length > 0)
                    {
                        this.X = obj.X0;
                        this.Y = obj.Y0;
                        this.DFont = obj.Fon;
                        if (obj.Parent != null)
                        {
                            this.TextBrush = obj.Parent.TextBrush;
                        }
                        this.DrawText1b(g, obj.Text);
                    }
                    break;
                case "p":
                case "u":
                case "b":
                case "i":
                case "s":
                case "h":
                case "a":

                    if (obj.Text.Length > 0)
                    {
                        this.X = obj.X0;
                        this.Y = obj.Y0;
                        this.DFont = obj.Fon;
                        // Inline tags use their own fill as text color, otherwise the parent's
                        // text brush.
                        if (obj.BackColor != null)
                        {
                            this.TextBrush = obj.BackColor;
                        }
                        else
                        {
                            this.TextBrush = obj.Parent.TextBrush;
                        }
                        this.DrawText1b(g, obj.Text);
                    }


                    // Debug outlines the object's layout box in pink.
                    if (obj.Debug)
                    {
                        g.DrawRectangle(new Pen(Color.Pink), obj.Loc.Rect());
                    }
                    break;
                case "dot":
                case "elip":
                case "ellipse":
                case "circle":
                case "path":
                    // Shapes are filled from the CPath built in DrawSvg; text inside them is
                    // aligned as for rect, but the cursor is not put back afterwards.
                    if (obj.CPath != null && obj.Fill.Length > 0)
                    {
                        g.FillPath(obj.BackColor, obj.CPath);

                    }
                    if (obj.Text.Length > 0 && obj.TextBrush != null)
                    {
                        this.X = obj.X0;
                        this.Y = obj.Y0;
                        this.Rect = obj.Loc.RectF();
                        this.DFont = obj.Fon;
                        this.TextBrush = obj.TextBrush;
                        SetAlign(obj.TextAlign);
                        UpdateVAlign(
                            obj.Text.Split('\n').Length *
                            DrawEx.Height(this.DFont));
                        this.DrawText1c(g, obj.Text);
                    }

                    break;
                case "textp":
                    if (obj.CPath != null && obj.Fill.Length > 0)
                    {
                        g.FillPath(obj.BackColor, obj.CPath);

                    }
                    break;
                case "img":
                case "image":
                    if (obj.Href.Length > 0)
                    {
                        Image im = Cache.GetImage(obj.Href);
                        if (im != null)
                        {
                            // An opacity other than 1 is applied before drawing.
                            if (obj.Optical != 1)
                            {
                                im = DrawEx.SetImageOpacity(im, (float)obj.Optical);
                            }
                            // Without a size, the image is drawn in a fixed 30 by 40 box;
                            // otherwise it is scaled to the object's Width and Height.
                            if (obj.Width == 0 && obj.Height == 0)
                            {
                                g.DrawImage(
                                    im,
                                    obj.X,
                                    obj.Y,
                                    30,
                                    40);
                            }
                            else
                            {
                                g.DrawImage(im, obj.X, obj.Y, obj.Width, obj.Height);
                            }
                        }
                    }
                    break;
                case "imgbox":
                case "imagebox":
                    if (obj.Href.Length > 0)
                    {
                        Image im = Cache.GetImage(obj.Href);
                        if (im != null)
                        {
                            // imgbox draws at the image's own pixel size, ignoring the object's
                            // Width and Height.
                            g.DrawImage(im, obj.X, obj.Y, im.Width, im.Height);
                        }
                    }
                    break;
                default:
                    break;
            }


            // Children are positioned before DrawSvg draws them; the cursor is kept across
            // RepairText, while Rect, font, spacing and alignment keep the values it set.
            if (obj.Childs.Count > 0)
            {
                float p1 = X;
                float p2 = Y;
                RepairText(g, obj);
                X = p1;
                Y = p2;
            }
        }

        /// <summary>
        /// Fills an offset copy of the object's shape. Shadow is read as space-separated tokens: a
        /// color, then either one offset for both axes or separate dx and dy, so a color followed
        /// by 6 shifts by 6 and 6. Defaults are light gray and 4, 4. Parse errors are swallowed,
        /// keeping whatever was set before the failure, and with four or more tokens only the color
        /// is used.
        /// </summary>
        public void DrawShadow(Graphics g, SvgObj obj)
        {
            string[] style = obj.Shadow.Trim().Split(' ');
            Brush b = new SolidBrush(Color.LightGray);
            float dx = 4;
            float dy = 4;
            try
            {
                if (style.Length > 0)
                {
                    Color sc = F.ToColor(style[0]);
                    b.Dispose();
                    b = new SolidBrush(sc);
                }
                if (style.Length == 2)
                {
                    dx = dy = F.StringToFloat(style[1]);
                }
                if (style.Length == 3)
                {
                    dx = F.StringToFloat(style[1]);
                    dy = F.StringToFloat(style[2]);
                }
            }
            catch
            {
            }

            // The path is translated by the object's position plus the offset, the same way
            // DrawSvg builds CPath.
            if (obj.GPath != null)
            {
                Matrix mt = new Matrix();
                mt.Translate(obj.X + dx, obj.Y + dy);
                GraphicsPath c = (GraphicsPath)obj.GPath.Clone();
                c.Transform(mt);
                g.FillPath(b, c);
                c.Dispose();
                mt.Dispose();
            }
            else
            {
                GraphicsPath c = new GraphicsPath();
                RectangleF r = obj.Loc.RectF();
                c.AddRectangle(new RectangleF(r.X + dx, r.Y + dy, r.Width, r.Height));
                g.FillPath(b, c);
                c.Dispose();
            }
            b.Dispose();
        }

        /// <summary>
        /// Sets X so a line of width w sits left, centered or right in Rect, with c and r accepted
        /// as short forms. With Rect.X 10, Rect.Width 200 and w 50, center gives 85, right gives
        /// 160, and anything else gives 10.
        /// </summary>
        private void UpdateHAlign(float w)
        {
            switch (HAlign)
            {
                case "c":
                case "center":
                    this.X = Rect.X + Rect.Width / 2f - w / 2f;
                    break;
                case "r":
                case "right":

                    this.X = Rect.X + Rect.Width - w;
                    break;
                default:
                    this.X = Rect.X;
                    break;
            }
        }

        /// <summary>
        /// Sets Y so a block of height h sits at the top, middle or bottom of Rect; m and b are
        /// short forms, and any other value means top.
        /// </summary>
        private void UpdateVAlign(float h)
        {
            switch (VAlign)
            {
                case "m":
                case "middle":
                    this.Y = Rect.Y + Rect.Height / 2f - h / 2f;
                    break;
                case "b":
                case "bottom":

                    this.Y = Rect.Y + Rect.Height - h;
                    break;
                default:
                    this.Y = Rect.Y;
                    break;
            }
        }

        /// <summary>
        /// Returns the top of an item of height h placed in a line of height m that starts at y,
        /// according to VLine: up aligns tops, in centers, and the default aligns bottoms. With y
        /// 0, m 30 and h 20: up gives 0, in gives 5, and the default gives 10.
        /// </summary>
        public float GetY(float y, float m, float h)
        {
            switch (VLine)
            {
                case "up":
                    return y;
                case "in":
                    return y + m / 2f - h / 2f;
                default:
                    return y + m - h;
            }
        }

        /// <summary>
        /// Flow-lays out an object's children into lines and writes their X and Y (plus X0 and Y0
        /// for text) without drawing. Children with a vertical anchor are left where they are.
        /// Those with only a horizontal anchor join a line for height and vertical placement but
        /// keep their X and take no width. Each line is then aligned horizontally, and the whole
        /// block vertically within the object's bounds.
        /// </summary>
        public void RepairText(Graphics g, SvgObj obj)
        {
            List<SvgObj> list = new List<SvgObj>();
            for (int i = 0; i < obj.Childs.Count; i++)
            {
                var child = obj.Childs[i];
                if (child.Loc.GetAnchorY().Length == 0)
                {
                    list.Add(child);
                }
                // Every child, anchored or not, has clipping turned off.
                child.Clip = false;
            }
            float tw = 0;
            float th = 0;
            float lw = 0;
            float lh = 0;
            List<List<SvgObj>> lines = new List<List<SvgObj>>();
            List<SvgObj> child2 = new List<SvgObj>();
            for (int i = 0; i < list.Count; i++)
            {
                var child = list[i];
                // br closes the current line even when it is empty, giving an empty line that
                // still adds LineSpace.
                if (child.Tag == "br")
                {
                    lines.Add(child2);
                    child2 = new List<SvgObj>();
                    tw = 0;
                }
                else if (child.Tag == "hr")
                {
                    // hr always gets a line of its own, closing any open line first.
                    if (child2.Count > 0)
                    {
                        lines.Add(child2);
                        child2 = new List<SvgObj>();
                    }
                    child2.Add(child);
                    lines.Add(child2);
                    child2 = new List<SvgObj>();
                    tw = 0;
                }
                else if (child.Loc.GetAnchorX().Length > 0)
                {
                    child2.Add(child);
                }
                else if (tw + (child.IsText?child.size.Width:child.Width) > Rect.Width)
                {
                    lines.Add(child2);
                    child2 = new List<SvgObj>();
                    child2.Add(child);
                    if (child.IsText)
                    {
                        tw = child.size.Width;
                    }
                    else
                    {
                        tw = child.Width;
                    }
                    lw = Math.Max(lw, tw);
                }
                else
                {
                    if (child.IsText)
                    {
                        tw += child.size.Width;
                    }
                    else
                    {
                        tw += child.Width;
                    }
                    child2.Add(child);
                    lw = Math.Max(lw, tw);
                }
            }
            // Flush the last open line.
            if (child2.Count > 0)
            {
                lines.Add(child2);
            }
            // Layout starts at the object's top-left with its font, spacing and alignment.
            X = obj.X;
            Y = obj.Y;
            this.Rect = obj.Loc.RectF();
            this.DFont = obj.Fon;
            this.LineSpace = obj.LineSpace;
            this.CharSpace = obj.CharSpace;
            this.Space = obj.Space;

            this.SetAlign(obj.TextAlign);

            for (int i = 0; i < lines.Count; i++)
            {
                child2 = lines[i];
                tw = 0;
                th = 0;
                for (int j = 0; j < child2.Count; j++)
                {
                    SvgObj child = child2[j];
                    if (child.Tag == "hr")
                    {

                        // An hr line takes the hr's height.
                        th = child.Height;

                    }
                    else if (child.Loc.GetAnchorX().Length == 0)
                    {
                        if (child.IsText)
                        {
                            tw += child.size.Width;
                            th = Math.Max(th, child.size.Height);
                        }
                        else
                        {
                            // Non-text children are followed by Space in the line width.
                            tw += child.Width + Space;
                            th = Math.Max(th, child.Height);
                        }

                    }

                }

                // Drop the Space after a trailing non-text child so alignment uses the visible
                // width. An image of width 40 then text of width 60, with Space 4, gives 104; two
                // images of 40 give 88 - 4 = 84.
                if (child2.Count > 0 && child2[child2.Count - 1].IsText == false)
                {
                    tw -= Space;
                }
                // Resets X for this line; a left or empty HAlign starts it at Rect.X.
                UpdateHAlign(tw);
                for (int j = 0; j < child2.Count; j++)
                {
                    var child = child2[j];
                    if (child.Loc.GetAnchorX().Length == 0)
                    {
                        if (child.IsText)
                        {
                            // DX and DY are added on top of the flow position; text also records
                            // X0 and Y0, the origin DrawObj draws text from.
                            child.X = child.X0 = this.X + child.DX;
                            this.X += child.size.Width;
                            child.Y0 = child.Y = GetY(Y, th, child.size.Height) + child.DY;
                        }
                        else
                        {
                            child.X = this.X + child.DX;
                            this.X += child.Width + Space;
                            child.Y = GetY(Y, th, child.Height) + child.DY;
                        }
                    }
                    else
                    {
                        // Horizontally anchored children keep their X and only get the line's
                        // vertical placement.
                        if (child.IsText)
                        {
                            child.Y0 = child.Y = GetY(Y, th, child.size.Height) + child.DY;
                        }
                        else
                        {
                            child.Y = GetY(Y, th, child.Height) + child.DY;
                        }

                    }
                }
                // th is the tallest item, so lines stack without overlapping.
                Y += th + LineSpace;
            }
            // lh is the total block height, including the LineSpace after the last line.
            lh = Y - obj.Y;
            // Any VAlign other than middle or bottom, such as top, gives no shift. With
            // Rect.Height 100 and lh 60, middle shifts every lined child by 20 and bottom by 40;
            // vertically anchored children are not moved.
            if (VAlign.Length > 0)
            {
                float adj = 0;
                if (VAlign == "m" || VAlign == "middle")
                {
                    adj = (Rect.Height - lh) / 2f;
                }
                if (VAlign == "b" || VAlign == "bottom" )
                {
                    adj = Rect.Height - lh;
                }
                for (int i = 0; i < lines.Count; i++)
                {
                    child2 = lines[i];

                    for (int j = 0; j < child2.Count; j++)
                    {
                        SvgObj child = child2[j];
                        child.Y += adj;
                        child.Y0 += adj;
                    }
                }
            }
        }
    }

}

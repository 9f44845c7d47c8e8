/*
 * Lays out and draws text one character at a time with GDI+, and maps points back to character
 * indexes. Each glyph is measured on its own through a shared off-screen Graphics and a shared
 * StringFormat, and the result is cached per font and string. The drawing methods walk the string
 * and treat '\n' as a line break that moves down by a caller-supplied line height. Left, right and
 * centre variants differ only in how each line's starting x comes from MeasureStringLine, and the
 * HitCheck methods undo that same layout to turn a point into an index. All methods share static
 * state and take no locks, and measuring replaces the format's measurable ranges before each
 * query.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Calnodex
{
    public static class DrawEx
    {
        /// <summary>
        /// Off-screen surface used by the measuring methods; the 2000x2000 bitmap gives
        /// MeasureCharacterRanges a device to measure against and is not shown on screen.
        /// </summary>
        public static Graphics gt = Graphics.FromImage(new Bitmap(2000, 2000));

        /// <summary>
        /// NoWrap keeps each measured range on one line; MeasureTrailingSpaces gives a lone space a
        /// real width, which matters because every glyph, spaces included, is measured alone and
        /// its width advances the pen.
        /// </summary>
        public static StringFormat format = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces| StringFormatFlags.NoClip);
        /// <summary>
        /// Layout box for all measurements. Returned bounds are relative to its origin, so a
        /// result's X and Y are the glyph's offset inside the box, which the drawing methods
        /// subtract so the glyph box starts exactly at the pen position.
        /// </summary>
        private static RectangleF rect = new RectangleF(0, 0, 1000, 1000);
        /// <summary>
        /// One range over the first character, so _MeasureChar measures text[0] and ignores the
        /// rest of its argument.
        /// </summary>
        private static CharacterRange[] characterRanges = new CharacterRange[] { new CharacterRange(0, 1) };


        /// <summary>
        /// Measurement cache keyed first by Font object and then by the measured string. Nothing in
        /// this file removes entries, so it grows with each distinct font and character measured.
        /// </summary>
        private static Dictionary<Font, Dictionary<string, RectangleF>> CacheF = new Dictionary<Font, Dictionary<string, RectangleF>>();
        /// <summary>
        /// One shared instance reused by FormatColor; each call overwrites its Text.
        /// </summary>
        private static StringWithColor SWC = new StringWithColor();

        /// <summary>
        /// Returns the bounds of the first character of text as laid out in rect. Any exception
        /// from GDI+, including an empty string whose range runs past the end, yields an all-zero
        /// rectangle, which callers then treat as a zero-width glyph.
        /// </summary>
        private static RectangleF _MeasureChar(string text, Font font)
        {

            // The format is shared and other methods leave their own ranges on it, so the
            // single-character range has to be set again before every measurement.
            format.SetMeasurableCharacterRanges(characterRanges);

            try
            {
                // One region comes back per measurable range; with a single range the answer is at
                // index 0.
                Region[] stringRegions = gt.MeasureCharacterRanges(text, font, rect, format);
                RectangleF bounds = stringRegions[0].GetBounds(gt);
                // Regions wrap native GDI+ handles, so each is disposed as soon as its bounds have
                // been read.
                stringRegions[0].Dispose();
                return bounds;
            }
            catch
            {
            }
            return new RectangleF();
        }
        /// <summary>
        /// Parses a space-separated style string in which only the first letter of each word
        /// counts, case-insensitive: i Italic, u Underline, b Bold, s Strikeout. Other letters,
        /// including 't', add nothing. Up to three words are combined; the second and third words
        /// are parsed by recursive single-word calls and OR-ed in. For example "bold italic" starts
        /// with 'b' and yields Bold | GetFontStyle("italic"), giving Bold | Italic. Four or more
        /// words return Regular.
        /// </summary>
        public static FontStyle GetFontStyle(string styles)
        {
            FontStyle fs = FontStyle.Regular;
            // Whitespace-only input returns Regular before any splitting.
            if (styles.Trim().Length == 0)
            {
                return fs;
            }
            //style type   
            string[] words = styles.Trim().Split(' ');
            if (words.Length == 1)
            {
                // Only the first character of the word decides, so "Bold", "b" and "bx" all give
                // the same style.
                char w = words[0].ToLower()[0];
                switch (w)
                {
                    case 'i': 
                        fs = FontStyle.Italic;
                        break;
                    case 'u':
                        fs = FontStyle.Underline;
                        break;
                    case 'b':
                        fs = FontStyle.Bold;
                        break;
                    case 's':
                        fs = FontStyle.Strikeout;
                        break;
                    // 't' is accepted but leaves the style Regular.
                    case 't':
                        break;
                }
                return fs;
            }
            if (words.Length == 2)
            {
                char w = words[0].ToLower()[0];
                switch (w)
                {
                    case 'i':
                        // The remaining word is parsed on its own and merged with the first word's
                        // flag.
                        fs = FontStyle.Italic | GetFontStyle(words[1]);
                        break;
                    case 'u':
                        fs = FontStyle.Underline | GetFontStyle(words[1]);
                        break;
                    case 'b':
                        fs = FontStyle.Bold | GetFontStyle(words[1]);
                        break;
                    case 's':
                        fs = FontStyle.Strikeout | GetFontStyle(words[1]);
                        break;
                    // When the first word starts with 't' the switch exits without reading later
                    // words, so "t b" gives Regular.
                    case 't':
                        break;
                }
                return fs;
            }
            if (words.Length == 3)
            {
                char w = words[0].ToLower()[0];
                switch (w)
                {
                    case 'i':
                        fs = FontStyle.Italic | GetFontStyle(words[1]) | GetFontStyle(words[2]);
                        break;
                    case 'u':
                        fs = FontStyle.Underline | GetFontStyle(words[1]) | GetFontStyle(words[2]);
                        break;
                    case 'b':
                        fs = FontStyle.Bold | GetFontStyle(words[1]) | GetFontStyle(words[2]);
                        break;
                    case 's':
                        fs = FontStyle.Strikeout | GetFontStyle(words[1]) | GetFontStyle(words[2]);
                        break;
                    case 't':
                        break;
                }
                return fs;
            }
            // Four or more words fall through to Regular.
            return fs;
        }

        /// <summary>
        /// Measures text as one range from its first to its last character, so the result is the
        /// bounding box of the whole string rather than a sum of glyph widths. The result is not
        /// cached, and the format keeps this range until the next measuring call replaces it; a
        /// failure returns an all-zero rectangle.
        /// </summary>
        public static RectangleF MeasureUnder(string text, Font font)
        {

            CharacterRange[] characterRanges = { new CharacterRange(0, text.Length) };
            format.SetMeasurableCharacterRanges(characterRanges);


            try
            {
                Region[] stringRegions = gt.MeasureCharacterRanges(text, font, rect, format);
                RectangleF bounds = stringRegions[0].GetBounds(gt);
                stringRegions[0].Dispose();
                return bounds;
            }
            catch
            {
            }
            return new RectangleF();
        }

        /// <summary>
        /// Returns the index of the character whose measured box contains the point (x, 1), with
        /// text laid out from the origin of rect, or -1 when no box contains it or measuring
        /// throws. GDI+ accepts at most 32 measurable ranges per call, so the string is processed
        /// in batches: a 70-character string is measured as ranges starting at 0 (32 chars), 32 (32
        /// chars) and 64 (6 chars).
        /// </summary>
        public static int MeasureChars(string text, Font font, float x)
        {

            Region[] stringRegions;
            PointF p;
            try
            {
                // The probe y is fixed at 1, near the top of the first line, so only first-line
                // characters can match.
                p = new PointF(x,1);
                for (int start = 0; start < text.Length; start += 32)
                {
                    // The last batch may be shorter than 32.
                    int n = Math.Min(32, text.Length - start);
                    CharacterRange[] characterRanges = new CharacterRange[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Ranges use absolute positions, so region i of this batch is character
                        // start + i.
                        characterRanges[i] = new CharacterRange(start + i, 1);
                    }
                    format.SetMeasurableCharacterRanges(characterRanges);
                    stringRegions = gt.MeasureCharacterRanges(text, font, rect, format);
                    // The finally block disposes every region of the batch, including when a match
                    // returns early.
                    try
                    {
                        for (int i = 0; i < n; i++)
                        {
                            if (stringRegions[i].GetBounds(gt).Contains(p))
                            {
                                return start + i;
                            }
                        }
                    }
                    finally
                    {
                        foreach (Region r in stringRegions)
                        {
                            r.Dispose();
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Cached measurement of the first character of text, looked up by the whole string as key.
        /// A bare "\n" or "\r" is not measured or cached; it gets zero width and the font's Height
        /// so line breaks take no horizontal space.
        /// </summary>
        public static RectangleF MeasureChar(string text, Font font)
        {
            if (text == "\n" || text == "\r")
            {
                return  new RectangleF(0, 0, 0, font.Height);
            }
            Dictionary<string, RectangleF> dicf;
            // The first use of a font creates its per-string dictionary, so the lookup after this
            // block always finds one.
            if (!CacheF.ContainsKey(font))
            {
                dicf = new Dictionary<string, RectangleF>();
                CacheF.Add(font, dicf);
            }

            dicf = CacheF[font];

            if (dicf.ContainsKey(text))
            {
                return dicf[text];
            }

            // On a miss the string is measured and stored, including an all-zero result from a
            // failed measurement, so later calls return that same value.
            RectangleF r =  _MeasureChar(text, font);

            dicf.Add(text, r);

            return r;
        }

        /// <summary>
        /// Width of the widest '\n'-separated line, each measured by MeasureStringLine. An empty
        /// string is one empty line and gives 0.
        /// </summary>
        public static float MeasureStringWidthAllLine(string text, Font font)
        {
            string[] strs = text.Split(new char[] { '\n' });
            float width = 0;
            foreach (var name in strs)
            {
                width = Math.Max(width, MeasureStringLine(name, font).Width);
            }
            return width;
        }
        /// <summary>
        /// Measures one line as a sum of isolated glyphs: Width adds each character's cached width,
        /// Height is the largest glyph height and Y the largest glyph top offset, while X stays 0.
        /// Summing isolated widths matches how the drawing methods advance the pen, so alignment
        /// offsets built from this value line up with the drawn glyphs; glyphs 7 and 8 wide give a
        /// width of 15. A null font returns an all-zero rectangle.
        /// </summary>
        public static RectangleF MeasureStringLine(string text, Font font)
        {
            if (font == null)
            {
                return new RectangleF(0, 0, 0, 0);
            }

            Dictionary<string, RectangleF> dicf;
            if (!CacheF.ContainsKey(font))
            {
                dicf = new Dictionary<string, RectangleF>();
                CacheF.Add(font, dicf);
            }

            dicf = CacheF[font];

            float w = 0;
            float ys = 0;
            float yy = 0;

            for (int i = 0; i < text.Length; i++)
            {
                // Each character becomes its own one-character key, the same key MeasureChar uses,
                // so both methods share cache entries. MeasureChar's line-break special case is
                // not applied here, which is why callers split on '\n' before measuring.
                string x = text[i].ToString();

                if (dicf.ContainsKey(x))
                {
                    RectangleF rect2 = dicf[x];
                    w += rect2.Width;
                    ys = Math.Max(ys, rect2.Height);
                    yy = Math.Max(yy, rect2.Y);

                }
                else
                {
                    RectangleF fe = _MeasureChar(x, font);
                    // If Add throws, the exception is swallowed and the freshly measured value is
                    // still used for this line.
                    try
                    {
                        dicf.Add(x, fe);
                    }
                    catch
                    {
                    }
                    w += (fe).Width;
                    ys = Math.Max(ys, fe.Height);
                    yy = Math.Max(yy, fe.Y);
                }
            }

            return new RectangleF(0, yy, w, ys);
        }

        /// <summary>
        /// Uses as line height the measured box of the first character of "Ag", through the cache,
        /// then draws with the full overload.
        /// </summary>
        public static void Text(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f)
        {
            float he = MeasureChar("Ag", f).Height;
            Text(g, h, text, x, y, b, f, he);
        }
        /// <summary>
        /// Same measurement as the line height used by Text; AutoSize compares it against a height
        /// limit.
        /// </summary>
        public static float Height(Font f)
        {
            return MeasureChar("Ag", f).Height;
        }

        /// <summary>
        /// Distance from the top of a line to the baseline in the font's Height units: Height times
        /// cell ascent over line spacing, both in design units so their ratio has no unit. For
        /// example Height 15, ascent 1600 and line spacing 2000 give 12.
        /// </summary>
        public static float BaseLine(Font f)
        {
            FontFamily font = f.FontFamily;
            return (float)f.Height * (float)font.GetCellAscent(f.Style) / (float)font.GetLineSpacing(f.Style);
        }

        /// <summary>
        /// Finds the largest integer size, built from the font's name with the Font constructor's
        /// default style and unit, whose Height fits within maxHeight. It starts near half of
        /// maxHeight and steps up until a size overshoots, then returns one less; a starting size
        /// that already overshoots returns start - 1. The search stops below 100, and a maxHeight
        /// of 200 or more starts at or above 100, skips the loop and returns the start size. For
        /// maxHeight 30 the search starts at 15; if size 22 first measures 31, the result is 21.
        /// </summary>
        public static int AutoSize(Font f, float maxHeight)
        {
            int size = (int)Math.Round(maxHeight / 2);//开始字号
            for (; size < 100; size++)
            {
                float ss;
                // Each trial font is disposed right after its height is read.
                using (Font ft = new Font(f.Name, size))
                {
                    ss = Height(ft);
                }
                if (ss > maxHeight)
                {
                    return size - 1;
                }
            }
            return size;
        }

        //计算字号
        public static int CalculateFontSize(string text, Font f, float maxHeight, float maxWidth, float linespace)
        {
            // With no text, only the height limit applies.
            if (text == null || text.Length == 0)
            {
                return AutoSize(f, maxHeight);
            }
            string[] name = text.Split(new char[] { '\n' });
            if (name.Length > 1)
            {
                // Each line gets an equal share of the height left after the gaps between lines:
                // 100 high, 3 lines and a spacing of 5 give (100 - 10) / 3 = 30 per line.
                float height11 = (maxHeight - (name.Length - 1) * linespace) / name.Length;
                int size2 = AutoSize(f, height11);

                // Temporary font at the height-fitted size, used only to measure widths and
                // disposed afterwards.
                Font f2 = new Font(f.Name, size2);

                float width11 = 0;
                for (int i = 0; i < name.Length; i++)
                {
                    // Lines are trimmed, so leading and trailing spaces do not count toward the
                    // widest line.
                    width11 = Math.Max(width11, MeasureStringLine(name[i].Trim(), f2).Width);
                }
                f2.Dispose();
                if (width11 > maxWidth)
                {
                    // Too wide: the size is scaled down by the width overshoot, on the assumption
                    // that width grows in proportion to size. Size 20 measuring 300 against a
                    // limit of 240 gives floor(20 * 240 / 300) = 16.
                    return (int)Math.Floor((size2 * maxWidth / width11));
                }
                else
                {
                    return size2;
                }
            }
            else
            {
                int size2 = AutoSize(f, maxHeight);

                Font f2 = new Font(f.Name, size2);

                // Single line: the whole text is trimmed and measured at the height-fitted size,
                // then scaled down the same way if it is too wide.
                float width11 = MeasureStringLine(text.Trim(), f2).Width;
                f2.Dispose();
                if (width11 > maxWidth)
                {
                    return (int)Math.Floor((size2 * maxWidth / width11));
                }
                else
                {
                    return size2;
                }
            }
        }

        /// <summary>
        /// Draws symbol so that the top-left of its measured glyph box, not of the layout box,
        /// lands on (x, y). Only the first character is measured, so a longer symbol is positioned
        /// by its first glyph.
        /// </summary>
        public static void Symbol(Graphics g, string symbol, float x, float y, Brush b, Font f)
        {
            RectangleF rectF = MeasureChar(symbol, f);
            g.DrawString(symbol, f, b, x - rectF.X, y - rectF.Y);

        }

        /// <summary>
        /// Centres the measured glyph box of symbol inside the w by h box at (x, y). With w 20 and
        /// a glyph 8 wide, the glyph's left edge lands at x + 10 - 4 = x + 6, after cancelling its
        /// offset inside the layout box.
        /// </summary>
        public static void Symbol(Graphics g, string symbol, float x, float y, Brush b, Font f,float w,float h)
        {
            RectangleF rectF = MeasureChar(symbol, f);
            g.DrawString(symbol, f, b, x - rectF.X+w/2- rectF.Width/2, y - rectF.Y + h / 2 - rectF.Height / 2);
        }

        #region 文字绘制
        //显示文字
        public static void Text(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f, float he)
        {
            // Draws text from (x, y) with line height he. Lines wholly above the clip are skipped
            // at the start; when h is given, it is called for every drawn character and every line
            // break with refs to the index, pen position, brush and font, so it can change them
            // before DrawString uses them. Empty or null text draws nothing.
            if (text == null || text.Length == 0)
            {
                return;
            }
            float t = x;
            float k = y;

            string ss = "";
            Int32 t1 = 0;
            // The top, bottom and right limits are the clip edges widened by one line height, so a
            // partly visible line or glyph is still drawn.
            float x1 = g.ClipBounds.Y - he;
            float x2 = g.ClipBounds.Y + g.ClipBounds.Height+he;
            float x3 = g.ClipBounds.X + g.ClipBounds.Width+ he;

            int fix = 0;
            // Skips whole lines above the clip: with clip top 0, he 20 and y -95, the top limit is
            // -20, fix = round(75 / 20) = 4, drawing resumes after the fourth newline and k
            // becomes -95 + 80 = -15. fix then carries the current line number for the hook.
            if (k < x1)
            {
                fix =(int) Math.Round(( -k + x1) / he);
                t1 = SkipLine(text, fix);
                k += fix * he;
            }

            if (h != null)
            {
                while (t1 < text.Length)
                {
                    ss = text[t1].ToString();

                    if (ss == "\n" )
                    {
                        t = x;
                        k += he;
                        // On a break the hook sees the new line's start position but the number of
                        // the line just ended, since fix is incremented afterwards, along with a
                        // 1-wide rectangle of line height.
                        h(g, ss, ref t1, ref t, ref k, ref b, ref f, new RectangleF(0, 0, 1, he), fix);
                        fix++;

                        // Stops once the next line would start below the widened clip.
                        if (k > x2)
                            return;

                        t1++;
                        continue;
                    }
                    // Past the right limit a character is neither measured nor drawn and the pen
                    // no longer advances, so the rest of that line is skipped until the next '\n'.
                    if (t <= x3)
                    {
                        RectangleF rectF = MeasureChar(ss, f);
                        h(g, ss, ref t1, ref t, ref k,ref b, ref f, rectF, fix);
                        // The pen minus the glyph's left offset puts the glyph box edge at t; y is
                        // not adjusted, so glyphs share the line's top.
                        g.DrawString(ss, f, b, t - rectF.X, k);
                        t += rectF.Width;
                    }
                 
                    t1++;
                }
            }
            else
            {
                // Without a hook there is no bottom or right cut-off; every character after the
                // skipped lines is drawn.
                while (t1 < text.Length)
                {
                    ss = text[t1].ToString();
                    if (ss == "\n")
                    {
                        t = x;
                        k += he;
                        fix++;
                        t1++;
                        continue;
                    }

                    RectangleF rectF = MeasureChar(ss, f);
                    g.DrawString(ss, f, b, t - rectF.X, k);
                    t += rectF.Width;
                    t1++;
                }
            }

        }

        /// <summary>
        /// Like the overload above, with a second hook h1 called after each DrawString, so h can
        /// prepare a character and h1 can decorate it once drawn. h1 is invoked without a null
        /// check in both branches. In this overload, characters past the right limit are still
        /// measured, passed to both hooks and advance the pen, but are not drawn.
        /// </summary>
        public static void Text(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f, float he, DrawCharHandle h1)
        {
            if (text == null || text.Length == 0)
            {
                return;
            }
            float t = x;
            float k = y;

            string ss = "";
            Int32 t1 = 0;
            float x1 = g.ClipBounds.Y - he;
            float x2 = g.ClipBounds.Y + g.ClipBounds.Height + he;
            float x3 = g.ClipBounds.X + g.ClipBounds.Width + he;

            int fix = 0;
            if (k < x1)
            {
                fix = (int)Math.Round((-k + x1) / he);
                t1 = SkipLine(text, fix);
                k += fix * he;
            }

            if (h != null)
            {
                while (t1 < text.Length)
                {
                    ss = text[t1].ToString();

                    if (ss == "\n")
                    {
                        t = x;
                        k += he;
                        h(g, ss, ref t1, ref t, ref k, ref b, ref f, new RectangleF(0, 0, 1, he), fix);
                        // Both hooks receive each line break with the same 1-wide, line-height
                        // rectangle and the number of the line just ended.
                        h1(g, ss, ref t1, ref t, ref k, ref b, ref f, new RectangleF(0, 0, 1, he), fix);
                        fix++;

                        if (k > x2)
                            return;

                        t1++;
                        continue;
                    }
                    if (t <= x3)
                    {
                        RectangleF rectF = MeasureChar(ss, f);
                        h(g, ss, ref t1, ref t, ref k, ref b, ref f, rectF, fix);
                        g.DrawString(ss, f, b, t - rectF.X, k);
                        h1(g, ss, ref t1, ref t, ref k, ref b, ref f, rectF, fix);
                        t += rectF.Width;
                    }
                    else
                    {
                        // Off-screen characters still reach both hooks with their measured box, so
                        // hooks that track positions stay in step with the text.
                        RectangleF rectF = MeasureChar(ss, f);
                        h(g, ss, ref t1, ref t, ref k, ref b, ref f, rectF, fix);
                        h1(g, ss, ref t1, ref t, ref k, ref b, ref f, rectF, fix);
                        t += rectF.Width;
                    }
                    t1++;
                }
            }
            else
            {
                while (t1 < text.Length)
                {
                    ss = text[t1].ToString();
                    if (ss == "\n")
                    {
                        t = x;
                        k += he;
                        fix++;
                        t1++;
                        continue;
                    }

                    // Without h, h1 still runs after every character and is skipped for line
                    // breaks.
                    RectangleF rectF = MeasureChar(ss, f);
                    g.DrawString(ss, f, b, t - rectF.X, k);
                    h1(g, ss, ref t1, ref t, ref k, ref b, ref f, rectF, fix);
                    t += rectF.Width;
                    t1++;
                }
            }

        }


        //显示颜色文字
        public static PointF TextColor(Graphics g, string text, float x, float y, Font f, float he, Brush[] bs, List<byte> co, int index, float he1, int length, Brush bb, bool showpp, PointF po)
        {
            // Draws left-aligned text with one brush per character: co[t1] selects the brush from
            // bs, and an index outside bs falls back to bs[0]. Characters in the selection are
            // backed by bb, and when showpp is set a 1-wide, he1-tall caret is drawn at index. The
            // caret's top-left is returned, or po unchanged when index is never reached, such as
            // when the loop stops at the bottom of the clip first. co needs an entry for each
            // drawn character position.
            if (text == null || text.Length == 0)
            {
                return po;
            }
            float x1 = x;
            float y1 = y;

            string ss = "";
            Int32 t1 = 0;
            float x22 = g.ClipBounds.Y - he;
            float x2 = g.ClipBounds.Y + g.ClipBounds.Height + he;
            float x3 = g.ClipBounds.X + g.ClipBounds.Width + he;

            int fix = 0;
            if (y1 < x22)
            {
                fix = (int)Math.Round((-y1 + x22) / he);
                t1 = SkipLine(text, fix);
                y1 += fix * he;
            }

            Brush tt = bs[0];
            int t6 = index;
            int t7 = index + length;
            // A negative length selects backwards from index: index 10 and length -4 give the
            // half-open range 6 to 10, so characters 6 to 9 are highlighted.
            if (length < 0)
            {
                t7 = index;
                t6 = index + length;
            }
            while (t1 < text.Length)
            {
                ss = text[t1].ToString();

                if (ss == "\n")
                {
                    // A caret on a newline sits at the end of the line it closes, before the pen
                    // moves down.
                    if (t1 == index)
                    {
                        if (showpp)
                            g.FillRectangle(bs[0], x1, y1, 1, he1);
                        po = new PointF(x1, y1);
                    }
                    x1 = x;
                    y1 += he;
                    fix++;
                    if (y1 > x2)
                        break;
                    t1++;
                    continue;
                }

                RectangleF rectF = MeasureChar(ss, f);
                // Characters are drawn only while the pen is within 50 units left of zero and the
                // widened right limit; the pen still advances for skipped ones.
                if (x1 <= x3 && x1 > -50)
                {

                    if (t1 >= t6 && t1 < t7)
                    {
                        // The selection fill uses the glyph's own width and height, not the line
                        // height he.
                        g.FillRectangle(bb, x1, y1, rectF.Width, rectF.Height);
                    }

                    if (t1 == index)
                    {
                        if (showpp)
                            g.FillRectangle(bs[0], x1, y1, 1, he1);
                        po = new PointF(x1, y1);
                    }

                    if (co[t1] >= bs.Length)
                    {
                        tt = bs[0];
                    }
                    else
                    {
                        tt = bs[co[t1]];
                    }

                    g.DrawString(ss, f, tt, x1 - rectF.X, y1);

                }
                // Advancing outside the visible check keeps later characters at the same positions
                // whether or not earlier ones were drawn.
                x1 += rectF.Width;

                t1++;
            }
            // An index equal to the length places the caret after the last character, where the
            // pen stopped.
            if (index == text.Length)
            {
                if (showpp)
                    g.FillRectangle(bs[0], x1, y1, 1, he1);
                po = new PointF(x1, y1);
            }
            return po;
        }




        /// <summary>
        /// Single-brush form of TextColor: b draws the text and the caret, with the same clipping,
        /// selection and caret rules.
        /// </summary>
        public static PointF TextColor(Graphics g, string text, float x, float y, Font f, float he, Brush b, int index, float he1, int length, Brush bb, bool showpp, PointF po)
        {
            if (text == null || text.Length == 0)
            {
                return po;
            }
            float x1 = x;
            float y1 = y;

            string ss = "";
            Int32 t1 = 0;
            float x22 = g.ClipBounds.Y - he;
            float x2 = g.ClipBounds.Y + g.ClipBounds.Height + he;
            float x3 = g.ClipBounds.X + g.ClipBounds.Width + he;

            int fix = 0;
            if (y1 < x22)
            {
                fix = (int)Math.Round((-y1 + x22) / he);
                t1 = SkipLine(text, fix);
                y1 += fix * he;
            }

            int t6 = index;
            int t7 = index + length;
            if (length < 0)
            {
                t7 = index;
                t6 = index + length;
            }
            while (t1 < text.Length)
            {
                ss = text[t1].ToString();

                if (ss == "\n")
                {
                    if (t1 == index)
                    {
                        if (showpp)
                            g.FillRectangle(b, x1, y1, 1, he1);
                        po = new PointF(x1, y1);
                    }
                    x1 = x;
                    y1 += he;
                    fix++;
                    if (y1 > x2)
                        break;
                    t1++;
                    continue;
                }

                RectangleF rectF = MeasureChar(ss, f);
                if (x1 <= x3 && x1 > -50)
                {

                    if (t1 >= t6 && t1 < t7)
                    {
                        g.FillRectangle(bb, x1, y1, rectF.Width, rectF.Height);
                    }

                    if (t1 == index)
                    {
                        if (showpp)
                            g.FillRectangle(b, x1, y1, 1, he1);
                        po = new PointF(x1, y1);
                    }
                    g.DrawString(ss, f, b, x1 - rectF.X, y1);
                }
                x1 += rectF.Width;

                t1++;
            }
            if (index == text.Length)
            {
                if (showpp)
                    g.FillRectangle(b, x1, y1, 1, he1);
                po = new PointF(x1, y1);
            }
            return po;
        }



        //显示颜色文字right
        public static PointF TextColorRight(Graphics g, string text, float x, float y, Font f, float he, Brush[] bs, List<byte> co, int index, float he1, int length, Brush bb, bool showpp, PointF po)
        {
            // Right-aligned version of the per-character colour drawing: each line is measured
            // first and starts at x minus its width, so it ends at x. Unlike the left-aligned form
            // there is no horizontal visibility check, and co[t1] indexes bs directly, so every co
            // value used must be a valid index into bs.
            if (text == null || text.Length == 0)
            {
                return po;
            }
            float x1 = x;
            float y1 = y;
            float w = 0;

            string ss = "";
            Int32 t1 = 0;
            int p1 = 0;
            float x22 = g.ClipBounds.Y - he;
            float x2 = g.ClipBounds.Y + g.ClipBounds.Height + he;
            float x3 = g.ClipBounds.X + g.ClipBounds.Width + he;

            int fix = 0;
            if (y1 < x22)
            {
                fix = (int)Math.Round((-y1 + x22) / he);
                t1 = SkipLine(text, fix);
                y1 += fix * he;
            }

            Brush tt = bs[0];
            int t6 = index;
            int t7 = index + length;
            if (length < 0)
            {
                t7 = index;
                t6 = index + length;
            }
            // Measures the first drawn line, from t1 to the next newline or the end, before any
            // drawing so its start position is known; searching from t1 + 1 lets a line-start
            // position past the end be clamped to the length.
            p1 = text.IndexOf('\n', Math.Min(t1 + 1, text.Length));
            if (p1 > 0)
            {
                string name1 = text.Substring(t1, p1 - t1);
                RectangleF rect1 = MeasureStringLine(name1, f);
                w = rect1.Width;
            }
            else
            {
                string name1 = text.Substring(t1);//添加空行
                RectangleF rect1 = MeasureStringLine(name1, f);
                w = rect1.Width;
            }


            x1 = x - w;

            while (t1 < text.Length)
            {
                ss = text[t1].ToString();

                if (ss == "\n")
                {
                    // At each break the following line, text between this newline and the next or
                    // the end, is measured to set where it starts.
                    p1 = text.IndexOf('\n', t1 + 1);
                    if (p1 > 0)
                    {
                        string name1 = text.Substring(t1 + 1, p1 - t1 - 1);
                        RectangleF rect1 = MeasureStringLine(name1, f);
                        w = rect1.Width;
                    }
                    else
                    {
                        string name1 = text.Substring(t1 + 1);
                        w = MeasureStringLine(name1, f).Width;
                    }


                    x1 = x - w;

                    y1 += he;
                    fix++;
                    if (y1 > x2)
                        break;
                    t1++;
                    continue;
                }

                RectangleF rectF = MeasureChar(ss, f);

                if (t1 >= t6 && t1 < t7)
                {
                    g.FillRectangle(bb, x1, y1, rectF.Width, rectF.Height);
                }

                if (t1 == index)
                {
                    if (showpp)
                        g.FillRectangle(bs[0], x1, y1, 1, he1);
                    po = new PointF(x1, y1);
                }
                tt = bs[co[t1]];
                g.DrawString(ss, f, tt, x1 - rectF.X, y1);
                x1 += rectF.Width;

                t1++;
            }
            // The end-of-text caret sits where the pen stopped, at the right end of the last drawn
            // line.
            if (index == text.Length)
            {
                if (showpp)
                    g.FillRectangle(bs[0], x1, y1, 1, he1);
                po = new PointF(x1, y1);
            }
            return po;
        }

        /// <summary>
        /// Single-brush form of TextColorRight, with b used for the text and the caret.
        /// </summary>
        public static PointF TextColorRight(Graphics g, string text, float x, float y, Font f, float he, Brush b, int index, float he1, int length, Brush bb, bool showpp, PointF po)
        {
            if (text == null || text.Length == 0)
            {
                return po;
            }
            float x1 = x;
            float y1 = y;
            float w = 0;

            string ss = "";
            Int32 t1 = 0;
            int p1 = 0;
            float x22 = g.ClipBounds.Y - he;
            float x2 = g.ClipBounds.Y + g.ClipBounds.Height + he;
            float x3 = g.ClipBounds.X + g.ClipBounds.Width + he;

            int fix = 0;
            if (y1 < x22)
            {
                fix = (int)Math.Round((-y1 + x22) / he);
                t1 = SkipLine(text, fix);
                y1 += fix * he;
            }

            int t6 = index;
            int t7 = index + length;
            if (length < 0)
            {
                t7 = index;
                t6 = index + length;
            }
            // Measures the first drawn line so its right end lands on x.
            p1 = text.IndexOf('\n', Math.Min(t1 + 1, text.Length));
            if (p1 > 0)
            {
                string name1 = text.Substring(t1, p1 - t1);
                RectangleF rect1 = MeasureStringLine(name1, f);
                w = rect1.Width;
            }
            else
            {
                string name1 = text.Substring(t1);//添加空行
                RectangleF rect1 = MeasureStringLine(name1, f);
                w = rect1.Width;
            }


            x1 = x - w;

            while (t1 < text.Length)
            {
                ss = text[t1].ToString();

                if (ss == "\n")
                {
                    // Each new line is measured when its newline is reached to find where it
                    // starts.
                    p1 = text.IndexOf('\n', t1 + 1);
                    if (p1 > 0)
                    {
                        string name1 = text.Substring(t1 + 1, p1 - t1 - 1);
                        RectangleF rect1 = MeasureStringLine(name1, f);
                        w = rect1.Width;
                    }
                    else
                    {
                        string name1 = text.Substring(t1 + 1);
                        w = MeasureStringLine(name1, f).Width;
                    }

                    x1 = x - w;

                    y1 += he;
                    fix++;
                    if (y1 > x2)
                        break;
                    t1++;
                    continue;
                }

                RectangleF rectF = MeasureChar(ss, f);

                if (t1 >= t6 && t1 < t7)
                {
                    g.FillRectangle(bb, x1, y1, rectF.Width, rectF.Height);
                }

                if (t1 == index)
                {
                    if (showpp)
                        g.FillRectangle(b, x1, y1, 1, he1);
                    po = new PointF(x1, y1);
                }
                g.DrawString(ss, f, b, x1 - rectF.X, y1);
                x1 += rectF.Width;

                t1++;
            }
            if (index == text.Length)
            {
                if (showpp)
                    g.FillRectangle(b, x1, y1, 1, he1);
                po = new PointF(x1, y1);
            }
            return po;
        }

        //显示颜色文字center
        public static PointF TextColorCenter(Graphics g, string text, float x, float y, Font f, float he, Brush[] bs, List<byte> co, int index, float he1, int length, Brush bb, bool showpp, PointF po)
        {
            // Centred version of the per-character colour drawing: each line starts at x minus
            // half its measured width. As with the right-aligned form, there is no horizontal
            // visibility check and co values must index bs.
            if (text == null || text.Length == 0)
            {
                return po;
            }
            float x1 = x;
            float y1 = y;
            float w = 0;

            string ss = "";
            Int32 t1 = 0;
            int p1 = 0;
            float x22 = g.ClipBounds.Y - he;
            float x2 = g.ClipBounds.Y + g.ClipBounds.Height + he;
            float x3 = g.ClipBounds.X + g.ClipBounds.Width + he;

            int fix = 0;
            if (y1 < x22)
            {
                fix = (int)Math.Round((-y1 + x22) / he);
                t1 = SkipLine(text, fix);
                y1 += fix * he;
            }

            Brush tt = bs[0];
            int t6 = index;
            int t7 = index + length;
            if (length < 0)
            {
                t7 = index;
                t6 = index + length;
            }
            p1 = text.IndexOf('\n', Math.Min(t1 + 1, text.Length));
            if (p1 > 0)
            {
                string name1 = text.Substring(t1, p1 - t1);
                RectangleF rect1 = MeasureStringLine(name1, f);
                w = rect1.Width;
            }
            else
            {
                string name1 = text.Substring(t1);//添加空行
                RectangleF rect1 = MeasureStringLine(name1, f);
                w = rect1.Width;
            }


            x1 = x - w / 2;

            while (t1 < text.Length)
            {
                ss = text[t1].ToString();

                if (ss == "\n")
                {
                    p1 = text.IndexOf('\n', t1 + 1);
                    if (p1 > 0)
                    {
                        string name1 = text.Substring(t1 + 1, p1 - t1 - 1);
                        RectangleF rect1 = MeasureStringLine(name1, f);
                        w = rect1.Width;
                    }
                    else
                    {
                        string name1 = text.Substring(t1 + 1);
                        w = MeasureStringLine(name1, f).Width;
                    }

                    // Each following line is re-centred from its own measured width.
                    x1 = x - w / 2;

                    y1 += he;
                    fix++;
                    if (y1 > x2)
                        break;
                    t1++;
                    continue;
                }

                RectangleF rectF = MeasureChar(ss, f);

                if (t1 >= t6 && t1 < t7)
                {
                    g.FillRectangle(bb, x1, y1, rectF.Width, rectF.Height);
                }

                if (t1 == index)
                {
                    if (showpp)
                        g.FillRectangle(bs[0], x1, y1, 1, he1);
                    po = new PointF(x1, y1);
                }
                tt = bs[co[t1]];
                g.DrawString(ss, f, tt, x1 - rectF.X, y1);
                x1 += rectF.Width;

                t1++;
            }
            if (index == text.Length)
            {
                if (showpp)
                    g.FillRectangle(bs[0], x1, y1, 1, he1);
                po = new PointF(x1, y1);
            }
            return po;
        }

        /// <summary>
        /// Single-brush form of TextColorCenter, with b used for the text and the caret.
        /// </summary>
        public static PointF TextColorCenter(Graphics g, string text, float x, float y, Font f, float he, Brush b, int index, float he1, int length, Brush bb, bool showpp, PointF po)
        {
            if (text == null || text.Length == 0)
            {
                return po;
            }
            float x1 = x;
            float y1 = y;
            float w = 0;

            string ss = "";
            Int32 t1 = 0;
            int p1 = 0;
            float x22 = g.ClipBounds.Y - he;
            float x2 = g.ClipBounds.Y + g.ClipBounds.Height + he;
            float x3 = g.ClipBounds.X + g.ClipBounds.Width + he;

            int fix = 0;
            if (y1 < x22)
            {
                fix = (int)Math.Round((-y1 + x22) / he);
                t1 = SkipLine(text, fix);
                y1 += fix * he;
            }

            int t6 = index;
            int t7 = index + length;
            if (length < 0)
            {
                t7 = index;
                t6 = index + length;
            }
            // Measures the first drawn line so it can be centred on x.
            p1 = text.IndexOf('\n', Math.Min(t1 + 1, text.Length));
            if (p1 > 0)
            {
                string name1 = text.Substring(t1, p1 - t1);
                RectangleF rect1 = MeasureStringLine(name1, f);
                w = rect1.Width;
            }
            else
            {
                string name1 = text.Substring(t1);//添加空行
                RectangleF rect1 = MeasureStringLine(name1, f);
                w = rect1.Width;
            }


            x1 = x - w / 2;

            while (t1 < text.Length)
            {
                ss = text[t1].ToString();

                if (ss == "\n")
                {
                    p1 = text.IndexOf('\n', t1 + 1);
                    if (p1 > 0)
                    {
                        string name1 = text.Substring(t1 + 1, p1 - t1 - 1);
                        RectangleF rect1 = MeasureStringLine(name1, f);
                        w = rect1.Width;
                    }
                    else
                    {
                        string name1 = text.Substring(t1 + 1);
                        w = MeasureStringLine(name1, f).Width;
                    }

                    x1 = x - w / 2;

                    y1 += he;
                    fix++;
                    if (y1 > x2)
                        break;
                    t1++;
                    continue;
                }

                RectangleF rectF = MeasureChar(ss, f);

                if (t1 >= t6 && t1 < t7)
                {
                    g.FillRectangle(bb, x1, y1, rectF.Width, rectF.Height);
                }

                if (t1 == index)
                {
                    if (showpp)
                        g.FillRectangle(b, x1, y1, 1, he1);
                    po = new PointF(x1, y1);
                }
                g.DrawString(ss, f, b, x1 - rectF.X, y1);
                x1 += rectF.Width;

                t1++;
            }
            if (index == text.Length)
            {
                if (showpp)
                    g.FillRectangle(b, x1, y1, 1, he1);
                po = new PointF(x1, y1);
            }
            return po;
        }

        //右对
        public static void TextRight(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f, float he)
        {
            // Draws each '\n'-separated line right-aligned at x, moving down he per line with no
            // clipping. The hook receives the index within the current line rather than within the
            // whole text, and 0 as its last argument. Because the index, pen and brush are passed
            // by ref, the hook can change the loop counter and position.
            if (text == null || text.Length == 0)
            {
                return;
            }
            float x1 = x;
            float y1 = y;

            string ss = "";
            float px = 0;
            int t1 = 0;

            if (h != null)
            {
                foreach (string name in text.Split(new char[] { '\n' }))
                {
                    RectangleF rect1 = MeasureStringLine(name, f);
                    px = rect1.Width;

                    // The line is placed so its summed glyph widths end at x.
                    x1 = x - px;

                    for (int i = 0; i < name.Length; i++)
                    {
                        char temp = name[i];
                        ss = temp.ToString();
                        RectangleF rectF = MeasureChar(ss, f);
                        h(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t1);
                        g.DrawString(ss, f, b, x1 - rectF.X, y1);
                        x1 += rectF.Width;
                    }
                    // y advances for empty lines too, so blank lines keep their height.
                    y1 += he;
                }
            }
            else
            {
                foreach (string name in text.Split(new char[] { '\n' }))
                {
                    px = MeasureStringLine(name, f).Width;

                    x1 = x - px;

                    for (int i = 0; i < name.Length; i++)
                    {
                        ss = name[i].ToString();
                        RectangleF rectF = MeasureChar(ss, f);

                        g.DrawString(ss, f, b, x1 - rectF.X, y1);
                        x1 += rectF.Width;
                    }
                    y1 += he;
                }
            }
        }

        /// <summary>
        /// Right-aligned drawing with a post-draw hook h1 as well as h. h1 is called without a null
        /// check, and in both branches the hooks get the index within the line.
        /// </summary>
        public static void TextRight(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f, float he, DrawCharHandle h1)
        {
            if (text == null || text.Length == 0)
            {
                return;
            }
            float x1 = x;
            float y1 = y;

            string ss = "";
            float px = 0;
            int t1 = 0;

            if (h != null)
            {
                foreach (string name in text.Split(new char[] { '\n' }))
                {
                    RectangleF rect1 = MeasureStringLine(name, f);
                    px = rect1.Width;

                    x1 = x - px;

                    for (int i = 0; i < name.Length; i++)
                    {
                        char temp = name[i];
                        ss = temp.ToString();
                        RectangleF rectF = MeasureChar(ss, f);
                        h(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t1);
                        g.DrawString(ss, f, b, x1 - rectF.X, y1);
                        h1(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t1);
                        x1 += rectF.Width;
                    }
                    y1 += he;
                }
            }
            else
            {
                foreach (string name in text.Split(new char[] { '\n' }))
                {
                    px = MeasureStringLine(name, f).Width;

                    x1 = x - px;

                    for (int i = 0; i < name.Length; i++)
                    {
                        ss = name[i].ToString();
                        RectangleF rectF = MeasureChar(ss, f);

                        g.DrawString(ss, f, b, x1 - rectF.X, y1);
                        h1(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t1);
                        x1 += rectF.Width;
                    }
                    y1 += he;
                }
            }
        }
        //center

        public static void TextCenter(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f, float he)
        {
            // Draws each '\n'-separated line centred on x. When h is given, lines whose top is
            // above y 0 are skipped but still move y down. The hook receives the index within the
            // line and 0 as its last argument. Without h, every line is drawn.
            if (text == null || text.Length == 0)
            {
                return;
            }
            float x1 = x;
            float y1 = y;

            string ss = "";
            float px = 0;
            int t1 = 0;
            if (h != null)
            {
                foreach (string name in text.Split(new char[] { '\n' }))
                {
                    // Lines starting above 0 are skipped without measuring or calling the hook.
                    if (y1 >= 0)
                    {
                        RectangleF rect1 = MeasureStringLine(name, f);
                        px = rect1.Width;

                        x1 = x - px / 2;

                        for (int i = 0; i < name.Length; i++)
                        {
                            char temp = name[i];
                            ss = temp.ToString();
                            RectangleF rectF = MeasureChar(ss, f);
                            h(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t1);
                            g.DrawString(ss, f, b, x1 - rectF.X, y1);
                            x1 += rectF.Width;
                        }
                    }
                    y1 += he;
                }
            }
            else
            {
                foreach (string name in text.Split(new char[] { '\n' }))
                {
                    px = MeasureStringLine(name, f).Width;

                    x1 = x - px / 2;

                    for (int i = 0; i < name.Length; i++)
                    {
                        ss = name[i].ToString();
                        RectangleF rectF = MeasureChar(ss, f);

                        g.DrawString(ss, f, b, x1 - rectF.X, y1);
                        x1 += rectF.Width;
                    }
                    y1 += he;
                }
            }
        }

        /// <summary>
        /// Centred drawing with a post-draw hook h1. Here the last hook argument counts lines from
        /// 0, so hooks can tell which line a character belongs to. h1 is called without a null
        /// check.
        /// </summary>
        public static void TextCenter(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f, float he, DrawCharHandle h1)
        {
            if (text == null || text.Length == 0)
            {
                return;
            }
            float x1 = x;
            float y1 = y;

            string ss = "";
            float px = 0;
            int t1 = 0;
            if (h != null)
            {
                foreach (string name in text.Split(new char[] { '\n' }))
                {
                    if (y1 >= 0)
                    {
                        RectangleF rect1 = MeasureStringLine(name, f);
                        px = rect1.Width;

                        x1 = x - px / 2;

                        for (int i = 0; i < name.Length; i++)
                        {
                            char temp = name[i];
                            ss = temp.ToString();
                            RectangleF rectF = MeasureChar(ss, f);
                            h(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t1);
                            g.DrawString(ss, f, b, x1 - rectF.X, y1);
                            h1(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t1);
                            x1 += rectF.Width;
                        }
                    }
                    y1 += he;
                    // Counts lines for the hooks' last argument, including skipped ones, so
                    // numbering matches the text's lines.
                    t1++;
                }
            }
            else
            {
                foreach (string name in text.Split(new char[] { '\n' }))
                {
                    px = MeasureStringLine(name, f).Width;

                    x1 = x - px / 2;

                    for (int i = 0; i < name.Length; i++)
                    {
                        ss = name[i].ToString();
                        RectangleF rectF = MeasureChar(ss, f);

                        g.DrawString(ss, f, b, x1 - rectF.X, y1);
                        h1(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t1);
                        x1 += rectF.Width;
                    }
                    y1 += he;
                    t1++;
                }
            }
        }






        /// <summary>
        /// Uses the measured height of "A" as line height, then draws with backgrounds.
        /// </summary>
        public static void TextBack(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f, Brush b1)
        {
            float he = MeasureChar("A", f).Height;
            TextBack(g, h, text, x, y, b, f, b1, he);
        }

        /// <summary>
        /// Draws left-aligned text, line breaking at '\n', with no clipping. Without a hook, each
        /// glyph's measured box is first filled with b1 so the character sits on its own
        /// background. With h given, no background is drawn and h is called per character with the
        /// text index by ref and 0 as its last argument.
        /// </summary>
        public static void TextBack(Graphics g, DrawCharHandle h, string text, float x, float y, Brush b, Font f, Brush b1, float he)
        {
            if (text == null || text.Length == 0)
            {
                return;
            }
            float x1 = x;
            float y1 = y;
            Int32 t = 0;

            string ss = "";

            if (h != null)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char temp = text[i];
                    ss = temp.ToString();

                    if (ss == "\n")
                    {
                        x1 = x;
                        y1 += he;
                    }
                    else
                    {
                        RectangleF rectF = MeasureChar(ss, f);

                        h(g, ss, ref i, ref x1, ref y1, ref b, ref f, rectF, t);
                        g.DrawString(ss, f, b, x1 - rectF.X, y1);
                        x1 += rectF.Width;
                    }
                }
            }
            else
            {
                for (int i = 0; i < text.Length; i++)
                {
                    ss = text[i].ToString();

                    if (ss == "\n")
                    {
                        x1 = x;
                        y1 += he;
                    }
                    else
                    {
                        RectangleF rectF = MeasureChar(ss, f);

                        // The fill goes first so the glyph is painted on top of its background.
                        g.FillRectangle(b1, x1, y1, rectF.Width, rectF.Height);
                        g.DrawString(ss, f, b, x1 - rectF.X, y1);
                        x1 += rectF.Width;
                    }
                }
            }
        }

        //文内定位
        public static int HitCheck(string text, Font f, float x, float y, float he)
        {
            // Maps a point relative to the text origin to a character index in left-aligned text
            // laid out with line height he. The line comes from y, the column from x through
            // GetCharIndex, and the result is the index a caret at that point would take.
            string[] name = text.Split(new char[] { '\n' });

            int h = (int)Math.Round(y / he - 0.5);

            int t = 0;
            int t2 = 0;//行数

            // Scans to the character after the h-th newline, which is where line h starts; t2
            // counts the newlines passed.
            if (h > 0)
            {
                for (; t < text.Length; t++)
                {
                    char t3 = text[t];
                    if (t3 == '\n')
                    {
                        t2++;
                        if (t2 == h)
                        {
                            t++;
                            break;
                        }
                    }
                }
            }

            // A point below the last line returns the end of the text.
            if (h > t2)
            {
                return text.Length;
            }

            // The line runs from t to the next newline or to the end of the text.
            int t1 = text.IndexOf('\n', t);

            if (t1 >= 0)
            {
                string s = text.Substring(t, t1 - t);
                return t + GetCharIndex(s, f, x);
            }
            else
            {
                string s = text.Substring(t);
                return t + GetCharIndex(s, f, x);
            }
        }


        public static int HitCheckRight(string text, Font f, float x, float y, float he)
        {
            string[] name = text.Split(new char[] { '\n' });
            int h = (int)Math.Round(y / he - 0.5);

            int t = 0;
            int t2 = 0;//行数

            if (h > 0)
            {
                for (; t < text.Length; t++)
                {
                    char t3 = text[t];
                    if (t3 == '\n')
                    {
                        t2++;
                        if (t2 == h)
                        {
                            t++;
                            break;
                        }
                    }
                }
            }

            if (h > t2)
            {
                return text.Length;
            }

            int t1 = text.IndexOf('\n', t);
            float s3 = 0;
            if (t1 >= 0)
            {
                string s = text.Substring(t, t1 - t);
                s3 = MeasureStringLine(s, f).Width;
                // The shifted x is located within the line and offset by the line's start index.
                return t + GetCharIndex(s, f, x + s3);
            }
            else
            {
                string s = text.Substring(t);
                s3 = MeasureStringLine(s, f).Width;
                return t + GetCharIndex(s, f, x + s3);
            }
        }

        public static int HitCheckCenter(string text, Font f, float x, float y, float he)
        {
            string[] name = text.Split(new char[] { '\n' });
            int h = (int)Math.Round(y / he - 0.5);
            int t = 0;
            int t2 = 0;//行数

            if (h > 0)
            {
                for (; t < text.Length; t++)
                {
                    char t3 = text[t];
                    if (t3 == '\n')
                    {
                        t2++;
                        if (t2 == h)
                        {
                            t++;
                            break;
                        }
                    }
                }
            }

            if (h > t2)
            {
                return text.Length;
            }

            int t1 = text.IndexOf('\n', t);
            float s3 = 0;
            if (t1 >= 0)
            {
                string s = text.Substring(t, t1 - t);
                s3 = MeasureStringLine(s, f).Width / 2;
                return t + GetCharIndex(s, f, x + s3);
            }
            else
            {
                string s = text.Substring(t);
                s3 = MeasureStringLine(s, f).Width / 2;
                return t + GetCharIndex(s, f, x + s3);
            }
        }

        /// <summary>
        /// Returns the caret index for offset x within one line, by summing glyph widths. Character
        /// i is chosen once x is at or before its right edge minus a third of its width, so a point
        /// in the last third of a glyph moves the caret past it. With two glyphs 9 wide, x 5 gives
        /// 0 because 9 - 3 &gt;= 5, while x 7 gives 1. Points past the end give the length.
        /// </summary>
        private static int GetCharIndex(string text, Font f, float x)
        {
            float s3 = 0;
            float s4 = 0;
            for (int i = 0; i < text.Length; i++)
            {
                string ss = text[i].ToString();
                RectangleF ss1 = MeasureChar(ss, f);
                s3 = ss1.Width;
                s4 += s3;
                if (s4 - s3 / 3 >= x)
                {
                    return i;
                }
            }
            return text.Length;
        }

        /// <summary>
        /// Returns the index just after the count-th newline, the start of that line. When there
        /// are fewer newlines than count it returns the start of the last line, and with no
        /// newlines 0. In "ab\ncd\nef" a count of 2 finds the newline at 5 and returns 6.
        /// </summary>
        private static int SkipLine(string text, int count)
        {
            int n = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    n++;
                    if (n == count)
                    {
                        return i + 1;
                    }
                }
            }
            if (n == 0)
            {
                return 0;
            }
            return text.LastIndexOf('\n') + 1;
        }

        /// <summary>
        /// Zero-based line number of position index: the number of newlines before it, with index
        /// clamped to the text length. In "ab\ncd" index 4 gives 1.
        /// </summary>
        public static int LineCount(string text, int index)
        {
            int len = Math.Min(text.Length, index);
            int n = 0;
            for (int i = 0; i < len; i++)
            {
                if (text[i] == '\n')
                {
                    n++;
                }
            }
            return n;
        }

        #endregion


        /// <summary>
        /// Returns a new bitmap of the same size with the image's alpha scaled by opacity. The
        /// colour matrix starts as identity and only the alpha-to-alpha entry changes, so 0.5
        /// halves each pixel's alpha and leaves colours unchanged. The caller owns the returned
        /// bitmap; on failure the message is written to the console and null is returned.
        /// </summary>
        public static Image SetImageOpacity(Image image, float opacity)//透明度  
        {
            try
            {
                Bitmap bmp = new Bitmap(image.Width, image.Height);

                try
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        ColorMatrix cmatrix = new ColorMatrix();
                        cmatrix.Matrix33 = opacity;
                        using (ImageAttributes imgAttributes = new ImageAttributes())
                        {
                            imgAttributes.SetColorMatrix(cmatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                            g.DrawImage(image, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, image.Width,
                            image.Height, GraphicsUnit.Pixel, imgAttributes);
                        }
                    }
                }
                catch
                {
                    // A partly drawn bitmap is disposed before the exception is rethrown to the
                    // outer handler.
                    bmp.Dispose();
                    throw;
                }

                return bmp;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs the shared StringWithColor over content and returns its Color sequence as an array;
        /// the shared instance keeps the last text given.
        /// </summary>
        public static byte[] FormatColor(string content)
        {
            SWC.Text = content;
            SWC.FormatColor();
            return SWC.Color.ToArray();
        }
    }
}

/*
 * A text item for DrawObj drawing: constructors set position, a 10 by 10 placeholder size, colour
 * and font. Validate resizes it to the measured text plus Margin on each side, and Draw writes
 * each '\n'-separated line at one fixed line height starting from (Margin, Margin).
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace Calnodex.Draw
{
    public class DrawTextObj : DrawObj
    {
        public Font font;
        public string Text = "";

        public DrawTextObj(float x, float y, string text, Color color)
        {
            X = x;
            Y = y;
            Width = 10;
            Height = 10;
            Text = text;
            Front = color;
            font = DrawOn.DefaultFont;
        }
        public DrawTextObj(float x, float y, string text, Color color, int size)
        {
            X = x;
            Y = y;
            Width = 10;
            Height = 10;
            Text = text;
            Front = color;
            font = new Font(DrawOn.DefaultFont.Name, size);
        }
        public DrawTextObj(float x, float y, string text, Color color, int size, string fontname)
        {
            X = x;
            Y = y;
            Width = 10;
            Height = 10;
            Text = text;
            Front = color;
            font = new Font(fontname, size);
        }


        /// <summary>
        /// Width and Height stay at the 10 by 10 placeholder until this runs, so call it after
        /// changing Text or font.
        /// </summary>
        public override void Validate()
        {
            RectangleF rr = AM.Measure(Text, font);
            Width = rr.Width + Margin * 2;
            Height = rr.Height + Margin * 2;
        }
        public override void Draw(Graphics g)
        {
            float x1 = Margin;
            float y1 = Margin;
            //分割行
            float h = AM.Height(font);
            foreach (string item in Text.Split('\n'))
            {
                AM.DrawLine(g, item, font, x1, y1, BFront);
                y1 = y1 + h;
            }
        }
    }
}

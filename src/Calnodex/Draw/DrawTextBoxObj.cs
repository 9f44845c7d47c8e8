/*
 * A text box that can be drawn. It holds text, a colour brush, a font and an alignment. The first
 * constructor fits the font size to the box height, and the other two take an explicit size and
 * optional font name. ConvertPath turns the text into a GraphicsPath stretched to fill the box.
 * Draw writes each newline-separated line at the left, centre or right, spacing the lines by
 * AM.Height of the font.
 */
using System;
using System.Drawing;

namespace Calnodex.Draw
{
    public class DrawTextBoxObj : DrawObj
    {

        public System.Drawing.Font font;
        private System.Drawing.Color _TextColor = System.Drawing.Color.Black;
        public System.Drawing.Brush BTextColor;

        
        /// <summary>
        /// Every set rebuilds BTextColor, so Draw always uses a brush that matches the colour. All
        /// three constructors set TextColor, so the brush is never left null after construction.
        /// </summary>
        public System.Drawing.Color TextColor { get => _TextColor; set { _TextColor = value; BTextColor = new SolidBrush(_TextColor); } }
        public string Text = "";
        public string TextAlign = "";
        public DrawTextBoxObj(float x, float y, float width, float height, string text, System.Drawing.Color color)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Text = text;
            TextColor = color;

            // Boxes 4 units high or less skip fitting and take DrawOn.DefaultFont as it is.
            if (height > 4)
            {
                CheckFontHeight();
            }
            else
            {
                font = DrawOn.DefaultFont;
            }
        }

        public DrawTextBoxObj(float x, float y, float width, float height, string text, System.Drawing.Color color, int size)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Text = text;
            TextColor = color;
            // The size is used as given with the default font's name, and no fitting against
            // Height is done.
            font = new Font(DrawOn.DefaultFont.Name, size);
        }
        public DrawTextBoxObj(float x, float y, float width, float height, string text, System.Drawing.Color color, int size,string fontname)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Text = text;
            TextColor = color;
            font = new Font(fontname, size);
        }
        public override void Validate()
        {

        }
         
         

        /// <summary>
        /// Builds a fresh path from the text at em size Height, then scales its measured bounds to
        /// fill Width by Height less Thick on each side. For example, Height 50, Thick 2 and bounds
        /// height 40 give a vertical scale of 46/40 = 1.15. The offset moves the bounds' top-left
        /// to Thick/2. Empty text or a non-positive size leaves the path empty.
        /// </summary>
        public void ConvertPath()
        {
            Path = new System.Drawing.Drawing2D.GraphicsPath();

            if (Text.Length > 0 && Height > 0 && Width > 0)
            {

                Path.AddString(Text, font.FontFamily, (int)font.Style,
                 Height, new System.Drawing.PointF(0, 0), StringFormat.GenericDefault);

                RectangleF Bound = Path.GetBounds();
                float H = (Height - Thick * 2) / Bound.Height;
                float W = (Width - Thick * 2) / Bound.Width;

                System.Drawing.Drawing2D.Matrix mtx = new System.Drawing.Drawing2D.Matrix(W,0, 0, H, W*-Bound.X + Thick / 2,H*-Bound.Y + Thick / 2);
                Path.Transform(mtx);
            }

        }

        /// <summary>
        /// Tries sizes from 2 upward until AM.Measure reports a height greater than Height minus
        /// both margins, then steps back one size. If size 13 is the first too tall, the result is
        /// 12. If nothing is too tall below 120, the loop stops at 120 and the result is 119. If
        /// size 2 is already too tall, size 2 stays.
        /// </summary>
        public void CheckFontHeight()
        {
            int newFontSize = 2;

            if (font == null)
            {
                font = DrawOn.DefaultFont;
            }

            while (newFontSize < 120)
            {
                font = new Font(font.Name, newFontSize);
                float hyay = Height - Margin * 2;
                 
                if (AM.Measure(Text, font).Height > hyay)
                {
                    break;
                }
                newFontSize++;
            }

            if (newFontSize > 2)
            {
                newFontSize--;
                font = new Font(font.Name, newFontSize);
            }

        }

        /// <summary>
        /// Coordinates are relative to the box origin, since X and Y are not added here. TextAlign
        /// is matched without regard to case, and any value other than "center" or "right" draws
        /// left-aligned at Margin.
        /// </summary>
        public override void Draw(System.Drawing.Graphics g)
        {
            float startX = Margin;
            float startY = Margin;

            float H = AM.Height(font);

            switch (TextAlign.ToLower())
            {
                case "center":

                    string[] TCs = Text.Split('\n');
                    foreach (string TC in TCs)
                    {
                        RectangleF size = AM.Measure(TC, font);
                        // Centred lines ignore Margin horizontally and split the spare width
                        // equally.
                        AM.DrawLine(g,TC, font, (Width - size.Width) / 2, startY, BTextColor);
                        startY += H;
                    }
                    return;
                case "right":
                     string[] TCs1 = Text.Split('\n');
                    foreach (string TC in TCs1)
                    {
                        RectangleF size = AM.Measure(TC, font);
                        // Right-aligned lines keep Margin clear of the right edge.
                        AM.DrawLine(g,TC, font, Width - size.Width - Margin, startY,BTextColor);
                        startY += H;
                    }
                    return;
            }

            
            foreach (string TC in Text.Split('\n'))
            {
               
                AM.DrawLine(g, TC, font, startX, startY, BTextColor);
                startY += H;
            }
        }


    }

   
}

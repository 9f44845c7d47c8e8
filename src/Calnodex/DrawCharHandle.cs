using System.Drawing;

namespace Calnodex
{
    public delegate void DrawCharHandle(Graphics g, string ch, ref int index, ref float x, ref float y, ref Brush b, ref Font f, RectangleF charRect, int line);
}

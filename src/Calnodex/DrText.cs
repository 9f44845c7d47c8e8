/*
 * One span of source text, given by Start and Length in the original string and its LineIndex,
 * together with the text, brush index, anchor and box used to draw it.
 */
using System.Windows.Forms;

namespace Calnodex
{
    public class DrText
    {
        // index of original string
        public int Start;
        public int Length;
        public int LineIndex;

        // Rendering information
        public string Text = "";
        public int BrushIndex;
        public float AnchorX;
        public float AnchorY;
        public float X;
        public float Y;
        public float Width;
        public float Height;
    }
}

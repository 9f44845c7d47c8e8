/*
 * Marks pixels whose green channel lies within a tolerance of a target value.
 */
using System;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Calnodex

{
    public class ImageMarkGreen : ImageMark
    {
        int g;
        int e;
        public override void Set(string content)
        {
            string[] vs = content.Trim().Split(',');
            if (vs.Length == 2)
            {
                g = int.Parse(vs[0]);
                e = int.Parse(vs[1]);
                return;
            }
            // A single number sets only the target, and the tolerance keeps its previous value.
            g = int.Parse(content.Trim());
        }

        public override bool Checked(int x, int y, byte red, byte green, byte blue, byte alpha)
        {
            // Example: g 100 and e 10 accept green 90 to 110.
            return (g - e <= green && g + e >= green);
        }
    }
}

/*
 * Matches a pixel colour against a target RGB with a per-channel tolerance parsed from text.
 */
namespace Calnodex
{
    public class ImageMarkColorRange:ImageMark
    {
        int r,g,b,e;
        /// <summary>
        /// Accepts "r,g,b" (tolerance 0) or "r,g,b,e"; any other field count keeps the previous
        /// values, and a non-number makes int.Parse throw.
        /// </summary>
        public override void Set(string content)
        {
            string[] ls=content.Trim().Split(',');
            if(ls.Length==4)
            {
                r=int.Parse(ls[0]);
                g=int.Parse(ls[1]);
                b=int.Parse(ls[2]);
                e=int.Parse(ls[3]);
                return;
            }
            if(ls.Length==3)
            {
                r=int.Parse(ls[0]);
                g=int.Parse(ls[1]);
                b=int.Parse(ls[2]);
                e=0;
                return;
            }
        }

        public override bool Checked(int x,int y,byte red,byte green,byte blue, byte alpha)
        {
            // Each channel must lie within ±e inclusive, e.g. r=100, e=5 accepts red from 95 to
            // 105; position and alpha are ignored.
            if(r - e <= red && r + e >= red && g - e <= green && g + e >= green && b - e <= blue && b + e >= blue)
                return true;
            return false;
        }
    }
}

/*
 * Screen capture for ScreenRecoder: CaptureScreen copies what the primary screen shows into a new
 * 24-bit Bitmap of the screen's size.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Calnodex.Video
{
    public class Capture
    {
        public Bitmap CaptureScreen()
        {
            Rectangle r = Screen.PrimaryScreen.Bounds;
            Bitmap bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(r.X, r.Y, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
            }
            return bmp;
        }
    }
}

/*
 * Image shape for the drawing tree: it loads an image through Cache and stretches it over its
 * Width by Height box, with an optional background fill underneath.
 */
using System.Drawing;
namespace Calnodex.Draw
{
  public class DrawImageObj : DrawObj
  {
    public Image img;

    public DrawImageObj(float x, float y, float width, float height, string image):base()
    {
      X = x;
      Y = y;
      Width = width;
      Height = height;
      img = (Bitmap)Cache.GetImage(image);
    }
    public DrawImageObj(float x, float y, int zoom, string image) : base()
    {
      X = x;
      Y = y;
      img = (Bitmap)Cache.GetImage(image);
      // zoom is a percentage and uses integer arithmetic: a 1024-pixel-wide image at zoom 80 gives
      // 81920 / 100 = 819.
      Width = img.Width * zoom / 100;
      Height = img.Height * zoom / 100; ;
    }
    public DrawImageObj(float x, float y, string image) : base()
    {
      X = x;
      Y = y;
      img = (Bitmap)Cache.GetImage(image);
      Width = img.Width;
      Height = img.Height; ;
    }
    public override void Draw(Graphics g)
    {
      if (BBack != null)
        g.FillRectangle(BBack, new RectangleF(0, 0, Width, Height));
      if (img != null)
        g.DrawImage(img, new RectangleF(0, 0, Width, Height));
    }
  }
}

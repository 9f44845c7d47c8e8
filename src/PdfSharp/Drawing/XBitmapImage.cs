/*
 * Creates blank GDI+ bitmaps for PDF drawing. The constructor allocates a System.Drawing.Bitmap of
 * the given size while holding the library's GDI+ lock, releases the lock even if allocation
 * throws, and then calls Initialize. CreateBitmap is the public way to get one, typed as
 * XBitmapSource.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Internal;

namespace PdfSharp.Drawing
{
  /// <summary>
  /// Represents reusable image data in uncompressed format.
  /// </summary>
  public sealed class XBitmapImage : XBitmapSource
  {
    internal XBitmapImage(int width, int height)
    {
      try
      {
        PdfSharp.Internal.Lock.EnterGdiPlus();
        _gdiImage = new System.Drawing.Bitmap(width, height);
      }
      finally { PdfSharp.Internal.Lock.ExitGdiPlus(); }
      Initialize();
    }

    /// <summary>
    /// Creates an empty bitmap image with the specified size.
    /// </summary>
    public static XBitmapSource CreateBitmap(int width, int height)
    {
      return new XBitmapImage(width, height);
    }
  }
}

/*
 * Abstract base for per-image private data, tied to its ImportedImage.
 */
namespace PdfSharp.Drawing
{
  internal abstract class ImagePrivateData
  {
    internal ImagePrivateData()
    {
    }

    public ImportedImage Image
    {
      get { return _image; }
      internal set { _image = value; }
    }
    ImportedImage _image;
  }
}

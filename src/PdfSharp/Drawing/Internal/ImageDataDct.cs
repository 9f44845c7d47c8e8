namespace PdfSharp.Drawing.Internal
{
  /// <summary>
  /// Represents a chunk of data that was JPEG encoded and stored in a PDF file.
  /// </summary>
  internal class ImageDataDct : ImageData
  {
    public byte[] Data
    {
      get { return _data; }
      internal set { _data = value; }
    }
    private byte[] _data;

    public int Length
    {
      get { return _length; }
      internal set { _length = value; }
    }
    private int _length;
  }
}

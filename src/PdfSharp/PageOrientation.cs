/*
 * Page orientation choice for PDF output, portrait or landscape.
 */
namespace PdfSharp
{
  /// <summary>
  /// Specifies the orientation of a page.
  /// </summary>
  public enum PageOrientation
  {
    Portrait,

    Landscape
  }
}

namespace PdfSharp
{
  /// <summary>
  /// Defines constants used in many places.
  /// </summary>
  internal static class Const
  {
    /// <summary>
    /// The conversion factor for degrees to radians. Rad = Deg * 2π / 360.
    /// </summary>
    public const double Deg2Rad = 0.01745329251994329576923690768489;

    /// <summary>
    /// The factor to shear text by 20° as sine.
    /// </summary>
    public const double ItalicSkewAngleSinus = 0.3420201433256687;

    /// <summary>
    /// The emphasize when using XFontStyle.Bold: PenWidth = FontEmSize *BoldEmphasis.
    /// </summary>
    public const double BoldEmphasis = 0.02;

    /// <summary>
    /// The approximation factor for cubic Bézier curves to tree circles or ellipses.
    /// </summary>
    public const double κ = 0.5522847498307935;
  }
}

using System.Drawing;

namespace PdfSharp.Drawing
{
  /// <summary>
  /// Specifies how a path starts.
  /// </summary>
  internal enum PathStart
  {
    /// <summary>
    /// Path starts with MoveTo.
    /// </summary>
    MoveTo1st,

    /// <summary>
    /// Path starts with LineTo.
    /// </summary>
    LineTo1st,

    /// <summary>
    /// First segment is ignored.
    /// </summary>
    Ignore1st,
  }

  /// <summary>
  /// Specifies which graphic target is used by the object XGraphics. This enum is used for debugging purposes only.
  /// </summary>
  internal enum XGraphicTargetContext
  {
    /// <summary>
    /// No graphics context is set.
    /// </summary>
    NONE,

    /// <summary>
    /// The drawing context uses PDFsharp's XGraphicsCore what is stand-alone.
    /// </summary>
    CORE,

    /// <summary>
    /// The drawing context is or has a .NET System.Drawing.Graphics object.
    /// </summary>
    GDI,

    /// <summary>
    /// The drawing context is or has a .NET System.Windows.Graphics object.
    /// </summary>
    WPF,

    /// <summary>
    /// The drawing context targets UWP.
    /// </summary>
    UWP = 10,
  }
}

/*
 * Enumerations for PDF path drawing: the fill rule, line dash styles and the kinds of items stored
 * in a graphics path. For two nested squares traced in the same direction, Alternate leaves the
 * inner square empty while Winding fills both. XFillMode and XDashStyle follow the order of the
 * System.Drawing.Drawing2D FillMode and DashStyle values.
 */
namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies how the interior of a path gets filled.
    /// </summary>
    public enum XFillMode
    {
        /// <summary>
        /// The region is filled according to the even-odd rule.
        /// </summary>
        Alternate,

        /// <summary>
        /// The region is filled according to the non-zero winding rule.
        /// </summary>
        Winding,
    }

    /// <summary>
    /// Specifies the pattern of dashes and gaps that is used to draw lines.
    /// </summary>
    public enum XDashStyle
    {
        /// <summary>
        /// Solid is 0 and Custom is 5, the same numbers as System.Drawing.Drawing2D.DashStyle, so
        /// casting between the two keeps the meaning.
        /// </summary>
        Solid,
        Dash,
        Dot,
        DashDot,
        DashDotDot,
        Custom
    }
  /// <summary>
  /// The type of item in an XGraphicsPath object.
  /// </summary>
  internal enum XGraphicsPathItemType
  {
    /// <summary>
    /// Item is a line path. It connects two points or the last point with the last point.
    /// </summary>
    Lines,

    /// <summary>
    /// Item is a Bezier curve. It connects two points or the last point with the last point.
    /// </summary>
    Beziers,

    /// <summary>
    /// Item is a cardinal spline. It connects two points or the last point with the last point.
    /// </summary>
    Curve,

    /// <summary>
    /// Item is an elliptical arc.
    /// </summary>
    Arc,

    /// <summary>
    /// Item is a rectangle.
    /// </summary>
    Rectangle,

    /// <summary>
    /// Item is a rounded rectangle.
    /// </summary>
    RoundedRectangle,

    /// <summary>
    /// Item is an ellipse.
    /// </summary>
    Ellipse,

    /// <summary>
    /// Item is a polygon.
    /// </summary>
    Polygon,

    /// <summary>
    /// Close the figure.
    /// </summary>
    CloseFigure,

    /// <summary>
    /// Start a new figure.
    /// </summary>
    StartFigure,
  }
}

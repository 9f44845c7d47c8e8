/*
 * Unit choices for PDF measurements; Point is the default value, zero.
 */
using System.Drawing.Drawing2D;
using PdfSharp.Internal;

namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies the unit of measure.
    /// </summary>
    public enum XGraphicsUnit
    {
        Point,
        Inch,
        Millimeter,
        Centimeter,
        Presentation,
    }
}

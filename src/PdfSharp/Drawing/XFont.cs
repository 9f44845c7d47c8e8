using System;

namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies the style information applied during text rendering.
    /// </summary>
    [Flags]
    public enum XFontStyle
    {
        /// <summary>
        /// Normal text.
        /// </summary>
        Regular = 0x00,

        /// <summary>
        /// Bold text.
        /// </summary>
        Bold = 0x01,

        /// <summary>
        /// Italic text.
        /// </summary>
        Italic = 0x02,

        /// <summary>
        /// Bold and italic text.
        /// </summary>
        BoldItalic = Bold | Italic,

        /// <summary>
        /// Underlined text.
        /// </summary>
        Underline = 0x04,

        /// <summary>
        /// Text with a line through the middle.
        /// </summary>
        Strikeout = 0x08,
    }

    /// <summary>
    /// Specifies the style information applied during text rendering.
    /// </summary>
    [Flags]
    internal enum XGdiFontStyle
    {
        /// <summary>
        /// Normal text.
        /// </summary>
        Regular = 0x00,

        /// <summary>
        /// Bold text.
        /// </summary>
        Bold = 0x01,

        /// <summary>
        /// Italic text.
        /// </summary>
        Italic = 0x02,

        /// <summary>
        /// Bold and italic text.
        /// </summary>
        BoldItalic = Bold | Italic,

        /// <summary>
        /// Underlined text.
        /// </summary>
        Underline = 0x04,

        /// <summary>
        /// Text with a line through the middle.
        /// </summary>
        Strikeout = 0x08,
    }
}

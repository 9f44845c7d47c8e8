namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies the color model used to describe a color.
    /// </summary>
    public enum XColorSpace
    {
        /// RGB color model.
        Rgb = 0,
        /// CMYK color model.
        Cmyk = 1,
        /// Grayscale model. Supported only for images.
        GrayScale = 2
    }
}

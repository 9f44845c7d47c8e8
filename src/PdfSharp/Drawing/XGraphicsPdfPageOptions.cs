namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies how new PDF content is added to an existing PDF page.
    /// </summary>
    public enum XGraphicsPdfPageOptions
    {
        /// <summary>
        /// The new content is added after the existing content.
        /// </summary>
        Append,

        /// <summary>
        /// The new content is added before the existing content.
        /// </summary>
        Prepend,

        /// <summary>
        /// The page content is replaced.
        /// </summary>
        Replace,
    }
}

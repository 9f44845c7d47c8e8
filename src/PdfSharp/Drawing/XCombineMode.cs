namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies how the current clip region is combined with a new region to form a new clip region.
    /// </summary>
    /// <remarks>Except for Replace, the values are taken from the enumeration
    /// System.Drawing.Drawing2D.CombineMode.</remarks>
    public enum XCombineMode
    {
        /// <summary>
        /// One region is replaced by another region.
        /// </summary>
        Replace,

        /// <summary>
        /// The two regions are combined by taking their intersection.
        /// </summary>
        Intersect,

        /// <summary>
        /// The two regions are combined by taking the union of both.
        /// </summary>
        Union,

        /// <summary>
        /// The two regions are combined by taking only the areas enclosed by one or the other region, but not both.
        /// </summary>
        Xor,

        /// <summary>
        /// The new region is combined with the existing region by excluding the new region from the existing one.
        /// </summary>
        Exclude,

        /// <summary>
        /// The new region is combined with the existing region by excluding the existing region from the new one.
        /// </summary>
        Complement,
    }
}

namespace PdfSharp.Pdf
{
    #region PdfNumber

///// <summary>
///// Represents a number in a PDF document. This class is abstract.
///// </summary>
public abstract class PdfNumber : PdfItem
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PdfNumber"/> class.
    /// </summary>
    protected PdfNumber() {}
}
#endregion
}

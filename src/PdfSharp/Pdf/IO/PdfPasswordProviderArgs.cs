namespace PdfSharp.Pdf.IO
{
    /// <summary>
    /// Arguments to the PdfSharpPasswordRequired delegate.
    /// </summary>
    public class PdfPasswordProviderArgs
    {
        /// <summary>
        /// Gets or sets the password to try.
        /// </summary>
        public string Password;

        /// <summary>
        /// Gets or sets a value indicating whether to abort the open action.
        /// </summary>
        public bool Abort;
    }
}

using System;

namespace PdfSharp
{
    /// <summary>
    /// The exception that is thrown when something in PdfSharp goes wrong.
    /// </summary>
    public class PdfSharpException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PdfSharpException"/> class.
        /// </summary>
        public PdfSharpException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfSharpException"/> class
        /// with the specified error message.
        /// </summary>
        public PdfSharpException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfSharpException"/> class
        /// with the specified error message and a reference to the inner exception that
        /// is the cause of this exception.
        /// </summary>
        public PdfSharpException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}

/*
 * Wraps a 32-bit integer as a PDF number object that stands alone or belongs to a document, and
 * writes it as text or into PDF output through the writer. The value is set only by a constructor
 * and never changes afterwards.
 */
using System.Diagnostics;
using System.Globalization;
using PdfSharp.Pdf.IO;

namespace PdfSharp.Pdf
{
    /// <summary>
    /// Represents a one-dimensional, 32-bit integer. Implements the &lt;integer; type of the PDF specification.
    /// </summary>
    [DebuggerDisplay("({Value})")]
    public sealed class PdfIntegerObject : PdfNumberObject
    {
        /// <summary>
        /// Initializes a new instance of PdfIntegerObject.
        /// </summary>
        public PdfIntegerObject()
        { }

        /// <summary>
        /// Initializes a new instance of PdfIntegerObject.
        /// </summary>
        public PdfIntegerObject(int value)
        {
            this._value = value;
        }

        /// <summary>
        /// Initializes a new instance of PdfIntegerObject.
        /// </summary>
        public PdfIntegerObject(PdfDocument document, int value)
            : base(document)
        {
            this._value = value;
        }

        readonly int _value;
        /// <summary>
        /// Gets the value of this instance as Int32.
        /// </summary>
        public int Value { get { return this._value; } }

        /// <summary>
        /// Converts the value of this instance to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            // Invariant culture keeps output such as -1234 free of locale-specific group or sign
            // characters, which PDF number syntax does not allow.
            return this._value.ToString(CultureInfo.InvariantCulture);
        }

        internal override void WriteObject(PdfWriter writer)
        {
            // The value is written between this writer's begin and end calls for the object.
            writer.WriteBeginObject(this);
            writer.Write(this._value);
            writer.WriteEndObject();
        }
    }
}

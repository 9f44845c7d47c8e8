using System;
using PdfSharp.Drawing;
using System.Globalization;
using System.Diagnostics;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Internal;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Filters;

namespace PdfSharp.Pdf.Content.Objects
{
    public abstract class CNumber : CObject
    {
        protected CNumber() { }

        public new CNumber Clone()
        {
            return (CNumber)Copy();
        }

        protected override CObject Copy() { return base.Copy(); }
    }

}

namespace PdfSharp.Pdf
{
    /// <summary>
    /// Represents a cardinal number in a PDF document.
    /// </summary>
    [DebuggerDisplay("({Value})")]
    public sealed class PdfUIntegerObject : PdfNumberObject
    {
        private readonly uint _value;
        public uint Value => _value;

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfUIntegerObject"/> class.
        /// </summary>
        public PdfUIntegerObject() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfUIntegerObject"/> class.
        /// </summary>
        public PdfUIntegerObject(uint value)
        {
            _value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfUIntegerObject"/> class.
        /// </summary>
        public PdfUIntegerObject(PdfDocument document, uint value)
          : base(document)
        {
            _value = value;
        }

        /// <summary>
        /// Converts the number to a string with invariant culture.
        /// </summary>
        public override string ToString()
        {
            return _value.ToString(CultureInfo.InvariantCulture);
        }

        internal override void WriteObject(PdfWriter writer)
        {
            writer.WriteBeginObject(this);
            writer.Write(_value);
            writer.WriteEndObject();
        }
    }

}

namespace PdfSharp.Pdf
{
    /// <summary>
    /// Represents some literal text, usually part of a formula for generating PDF content elements.
    /// </summary>
    public sealed class PdfLiteral : PdfItem
    {
        public string Value => _value;
        readonly string _value = String.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfLiteral"/> class.
        /// </summary>
        public PdfLiteral() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfLiteral"/> class.
        /// </summary>
        public PdfLiteral(string value)
        {
            _value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfLiteral"/> class.
        /// </summary>
        public PdfLiteral(string format, params object[] args)
        {
            _value = PdfEncoders.Format(format, args);
        }

        public static PdfLiteral FromMatrix(XMatrix matrix)
        {
            return new PdfLiteral("[" + PdfEncoders.ToString(matrix) + "]");
        }

        /// <summary>
        /// Returns the literal text itself.
        /// </summary>
        public override string ToString()
        {
            return _value;
        }

        internal override void WriteObject(PdfWriter writer)
        {
            writer.Write(this);
        }
    }
}

namespace PdfSharp.Pdf
{
    /// <summary>
    /// Represents a boolean value in a PDF file.
    /// </summary>
    /// <example>
    /// PdfBoolean is rarely used directly. Use one of its predefined values PdfBoolean.True or PdfBoolean.False instead.
    /// </example>
    [DebuggerDisplay("({Value})")]
    public sealed class PdfBoolean : PdfItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PdfBoolean"/> class.
        /// </summary>
        public PdfBoolean() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfBoolean"/> class.
        /// </summary>
        public PdfBoolean(bool value)
        {
            _value = value;
        }

        /// <summary>
        /// Gets the boolean value.
        /// </summary>
        public bool Value => _value;
        readonly bool _value;

        /// <summary>
        /// A shared value representing true.
        /// </summary>
        public static readonly PdfBoolean True = new PdfBoolean(true);

        /// <summary>
        /// A shared value representing false.
        /// </summary>
        public static readonly PdfBoolean False = new PdfBoolean(false);

        /// <summary>
        /// Returns bool.FalseString or bool.TrueString.
        /// </summary>
        public override string ToString()
        {
            if (!_value)
                return bool.FalseString;

            return bool.TrueString;
        }

        internal override void WriteObject(PdfWriter writer)
        {
            writer.Write(this);
        }
    }
}

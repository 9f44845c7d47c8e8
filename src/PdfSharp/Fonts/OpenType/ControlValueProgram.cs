/*
 * Copies the raw bytes of a font's control-value program into a private array when it is
 * constructed. The length comes from this table's entry in the font face's table dictionary, and
 * the bytes are read from the shared font data.
 */
namespace PdfSharp.Fonts.OpenType
{
    /// <summary>
    /// Represents the 'prep' data table.
    /// </summary>
    internal class ControlValueProgram : OpenTypeFontTable
    {
        /// <summary>
        /// The table tag serving as a key for a dictionary. 
        /// </summary>
        public const string Tag = "prep";

        public ControlValueProgram(OpenTypeFontface fontData)
            : base(fontData, Tag)
        {
            DirectoryEntry.Tag = Tag;
            DirectoryEntry = fontData.TableDictionary[Tag];
            Read();
        }

        public void Read()
        {
            try
            {
                int byteCount = (int)this.DirectoryEntry.Length;
                // A negative length is rejected, while zero leaves an empty array.
                if (byteCount < 0)
                    throw new System.InvalidOperationException(PSSR.ErrorReadingFontData);
                // Grow the buffer only as bytes are actually read from the font data,
                // so a length beyond the available data fails while reading.
                System.Collections.Generic.List<byte> buffer = new System.Collections.Generic.List<byte>();
                for (int idx = 0; idx < byteCount; idx++)
                    buffer.Add(this._fontData.ReadByte());
                this.bytes = buffer.ToArray();
            }
            catch (System.Exception ex)
            {
                // Any failure, including a rejected length, is rethrown as the same error type
                // with the cause attached.
                throw new System.InvalidOperationException(PSSR.ErrorReadingFontData, ex);
            }
        }

        byte[] bytes;
    }
}

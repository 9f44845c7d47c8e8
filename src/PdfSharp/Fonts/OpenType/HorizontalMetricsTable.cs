/*
 * Loads the glyph advance and bearing data of a font face when it is constructed. It reads one
 * metrics record per entry counted in the horizontal header, then one bearing per remaining glyph
 * counted in the maximum profile. Both of those tables must already be loaded on the shared font
 * data, and reads follow the table's fixed order from that shared data.
 */
namespace PdfSharp.Fonts.OpenType
{
    /// <summary>
    /// Represents the 'hmtx' data table.
    /// </summary>
    internal class HorizontalMetricsTable : OpenTypeFontTable
    {
        /// <summary>
        /// The table tag serving as a key for a dictionary. 
        /// </summary>
        public const string Tag = "hmtx";

        /// <summary>
        /// Initializes a new instance of the <see cref="HorizontalMetricsTable"/> class.
        /// </summary>
        public HorizontalMetricsTable(OpenTypeFontface fontData)
            : base(fontData, Tag)
        {
            Read();
        }

        public HorizontalMetrics[] Metrics;
        public short[] LeftSideBearing;
        /// <summary>
        /// Example: numGlyphs 10 and numberOfHMetrics 4 give four metrics records followed by six
        /// bearings; when the two counts are equal, LeftSideBearing stays null.
        /// </summary>
        public void Read()
        {
            try
            {
                HorizontalHeaderTable hhea = _fontData.hhea;
                MaximumProfileTable maxp = _fontData.maxp;
                // Returns with Metrics still null rather than failing.
                if (hhea == null || maxp == null)
                    return;
                int numberOfHMetrics = hhea.numberOfHMetrics;
                int numGlyphs = maxp.numGlyphs;

                int numberOfLeftSideBearings = numGlyphs - numberOfHMetrics;

                System.Diagnostics.Debug.Assert(numberOfHMetrics != 0);
                System.Diagnostics.Debug.Assert(numberOfLeftSideBearings >= 0);

                this.Metrics = new HorizontalMetrics[numberOfHMetrics];
                for (int idx = 0; idx < numberOfHMetrics; idx++)
                    this.Metrics[idx] = new HorizontalMetrics(this._fontData);

                if (numberOfLeftSideBearings > 0)
                {
                    this.LeftSideBearing = new short[numberOfLeftSideBearings];
                    for (int idx = 0; idx < numberOfLeftSideBearings; idx++)
                        this.LeftSideBearing[idx] = this._fontData.ReadFWord();
                }
            }
            catch (System.Exception ex)
            {
                // Any read failure surfaces as this one error type, with the original exception
                // attached as the inner exception.
                throw new System.InvalidOperationException(PSSR.ErrorReadingFontData, ex);
            }
        }
    }
}

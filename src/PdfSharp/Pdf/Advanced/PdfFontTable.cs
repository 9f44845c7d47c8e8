/*
 * Caches one PDF font per distinct font key for a document, so all text drawn with the same face,
 * weight, slant and encoding mode shares one font object. GetFont builds the key, creates the font
 * on first use and reuses it afterwards. PrepareForSave walks every cached font so each can finish
 * its data before the document is saved.
 */
using System.Collections.Generic;
using System.Diagnostics;
using PdfSharp.Drawing;

namespace PdfSharp.Pdf.Advanced
{
    /// <summary>
    /// Contains the fonts used in a PDF document, keyed by font selector.
    /// </summary>
    internal sealed class PdfFontTable : PdfResourceTable
    {
        public PdfFontTable(PdfDocument document)
            : base(document)
        { }

        readonly Dictionary<string, PdfFont> _fonts = new Dictionary<string, PdfFont>();

        public PdfFont GetFont(XFont font)
        {
            string key = font.Selector;
            // The key is computed once and stored back on the XFont, so later calls with that font
            // skip ComputeKey.
            if (key == null)
                key = font.Selector = ComputeKey(font);
            PdfFont pdfFont;
            if (!this._fonts.TryGetValue(key, out pdfFont))
            {
                // Unicode fonts become Type 0 fonts that honour vertical writing, and all others
                // become TrueType fonts.
                pdfFont = font.Unicode ? (PdfFont)new PdfType0Font(this.Owner, font, font.IsVertical) : new PdfTrueTypeFont(this.Owner, font);
                Debug.Assert(pdfFont.Owner == this.Owner);
                this._fonts[key] = pdfFont;
            }
            return pdfFont;
        }

        public PdfFont GetFont(string idName, byte[] fontData)
        {
            Debug.Assert(false);
            string key = null;
            PdfFont pdfFont;
            if (!this._fonts.TryGetValue(key, out pdfFont))
            {
                pdfFont = new PdfType0Font(this.Owner, idName, fontData, false);
                Debug.Assert(pdfFont.Owner == this.Owner);
                this._fonts[key] = pdfFont;
            }
            return pdfFont;
        }

        public PdfFont TryGetFont(string idName)
        {
            Debug.Assert(false);
            string key = null;
            PdfFont pdfFont;
            this._fonts.TryGetValue(key, out pdfFont);
            return pdfFont;
        }

        internal static string ComputeKey(XFont font)
        {
            XGlyphTypeface gtfc = font.GlyphTypeface;
            // Example: a bold, non-italic, non-Unicode face whose full name is Arial gives
            // "arial/bFalse", because the bool is appended as True or False.
            return gtfc.Fontface.FullFaceName.ToLowerInvariant() +
              (gtfc.IsBold ? "/b" : "") + (gtfc.IsItalic ? "/i" : "") + font.Unicode;
        }

        public void PrepareForSave()
        {
            foreach (PdfFont pdfFont in this._fonts.Values)
            {
                pdfFont.PrepareForSave();
            }
        }
    }
}

/*
 * Supplies document-specific data for an imported bitmap, and holds DCT image bytes.
 * PrepareImageData builds a new ImageDataBitmap for the target document and has the bitmap private
 * data copy itself into it, so each call yields fresh data.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Internal;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Drawing.Internal;

namespace PdfSharp.Drawing.Internal
{
    internal class ImportedImageBitmap : ImportedImage
    {
        /// <summary>
        /// Initializes a new instance of ImportedImage.
        /// </summary>
        public ImportedImageBitmap(IImageImporter importer, ImagePrivateDataBitmap data, PdfDocument document)
            : base(importer, data, document)
        { }

        /// <summary>
        /// Prepares the document specific image data.
        /// </summary>
        internal override ImageData PrepareImageData()
        {
            // Throws InvalidCastException if Data is not an ImagePrivateDataBitmap.
            ImagePrivateDataBitmap data = (ImagePrivateDataBitmap)Data;
            ImageDataBitmap imageData = new ImageDataBitmap(_document);
            data.CopyBitmap(imageData);
            return imageData;
        }
    }
}

namespace PdfSharp.Drawing.Internal
{
    internal class ImagePrivateDataDct : ImagePrivateData
    {
        readonly byte[] _data;
        readonly int _length;

        public byte[] Data
        {
            get { return _data; }
        }

        public int Length
        {
            get { return _length; }
        }

        /// <summary>
        /// The array is kept by reference, and length is not checked against data.Length.
        /// </summary>
        public ImagePrivateDataDct(byte[] data, int length) 
        {
            _data = data;
            _length = length;
        }
    }
}

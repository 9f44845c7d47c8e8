using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Internal;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.Internal;

namespace PdfSharp.Pdf.Advanced
{
    /// <summary>
    /// Holds all images of a PDF document.
    /// </summary>
    internal sealed class PdfImageTable : PdfResourceTable
    {
        public PdfImageTable(PdfDocument document)
            : base(document)
        { }

        /// <summary>
        /// Gets an existing image from the table or creates a new PdfImage object.
        /// </summary>
        public PdfImage GetImage(XImage image)
        {
            ImageSelector selector = image._selector;
            if (selector == null)
                selector = image._selector = new ImageSelector(image);

            PdfImage pimage;
            if (!_images.TryGetValue(selector, out pimage))
            {
                pimage = new PdfImage(Owner, image);
#if DEBUG
                System.Diagnostics.Debug.Assert(pimage.Owner == this.Owner);
#endif
                _images[selector] = pimage;
            }
            return pimage;
        }
        readonly Dictionary<ImageSelector, PdfImage> _images = new Dictionary<ImageSelector, PdfImage>();

        /// <summary>
        /// Specifies an immutable and compareable object that identifies an image. This can be
        /// a file path (starting with '*') or a GUID.
        /// </summary>
        public class ImageSelector
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ImageSelector"/> class.
            /// </summary>
            public ImageSelector(XImage image)
            {
                if (image._path == null)
                    // Create path for indirect referencing in 'Selector'.
                    image._path = "*" + Guid.NewGuid().ToString("B");

                _path = image._path.ToLowerInvariant();
            }

            /// <summary>
            /// Determines whether the specified object is equal to this instance.
            /// </summary>
            public override bool Equals(object obj)
            {
                ImageSelector other = obj as ImageSelector;
                if (other == null)
                    return false;
                return _path == other._path;
            }

            /// <summary>
            /// Returns a hash code for this instance.
            /// </summary>
            public override int GetHashCode()
            {
                return _path.GetHashCode();
            }

            /// <summary>
            /// Gets or sets the path.
            /// </summary>
            /// <value>The path.</value>
            public string Path
            {
                get { return _path; }
                set { _path = value; }
            }
            string _path;
        }
    }
}

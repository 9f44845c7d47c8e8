/*
 * Declares the importer contract that reads an image from a stream into an ImportedImage for a
 * PdfDocument and prepares its data. It also holds flag enums for the graphics mode and the image
 * state.
 */
using System;
using PdfSharp.Pdf;

namespace PdfSharp.Drawing
{
  internal interface IImageImporter
  {
    ImportedImage ImportImage(StreamReaderHelper stream, PdfDocument document);
    ImageData PrepareImage(ImagePrivateData data);
  }

  /// <summary>
  /// DrawingGdiGraphics is zero, so a HasFlag test for it is always true; compare the values
  /// directly instead.
  /// </summary>
  [Flags]
  internal enum InternalGraphicsMode
  {
    /// <summary>
    /// DrawingGdiGraphics
    /// </summary>
    DrawingGdiGraphics = 0,

    /// <summary>
    /// DrawingPdfContent
    /// </summary>
    DrawingPdfContent = 1,

    /// <summary>
    /// DrawingBitmap
    /// </summary>
    DrawingBitmap = 2,
  }

  /// <summary>
  /// Indicates whether an image was drawn or discarded.
  /// </summary>
  [Flags]
  internal enum XImageState
  {
    /// <summary>
    /// Image was used in drawing context.
    /// </summary>
    UsedInDrawingContext = 1,

    /// <summary>
    /// The image-already-used state member.
    /// </summary>
    StateMask = 0xffff
  }
}

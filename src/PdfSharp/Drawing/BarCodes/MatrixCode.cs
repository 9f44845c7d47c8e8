/*
 * Abstract base for two-dimensional bar codes, held as a grid of rows and columns plus a
 * per-character encoding string. The constructor arranges the grid so rows never exceed columns.
 * The setters for text, encoding, rows and columns each clear the cached matrix image, so an image
 * built from earlier inputs is never kept.
 */
using System;
using PdfSharp.Drawing;

namespace PdfSharp.Drawing.BarCodes
{	

	/// <summary>
	/// Bar code that represents matrix of bits. In literature this are "2D barcodes", but this 
	/// term seems to be somehow contradictory.
	/// </summary>
	public abstract class MatrixCode : CodeBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PdfSharp.Drawing.BarCodes.MatrixCode"/> class.
		/// </summary>
		/// <param name="text">The text.</param>
		public MatrixCode(string text, string encoding, int rows, int columns, XSize size)
      : base(text, size, CodeDirection.LeftToRight)
    {
      // An empty or null encoding becomes one 'a' per character of Text, so a 5-character text
      // gives "aaaaa".
      _encoding = encoding;
      if (String.IsNullOrEmpty(_encoding))
        _encoding = new string('a', Text.Length);

      // The dimensions are swapped so the smaller one is stored as rows: rows 20 and columns 10
      // give _rows 10 and _columns 20. The Rows and Columns setters do not swap.
      if (columns < rows)
      {
        _rows = columns;
        _columns = rows;
      }
      else
      {
        _columns = columns;
        _rows = rows;
      }
      // Assigning through the new Text setter also clears _matrixImage.
      Text = text;
    }

    protected override void CheckCode(string text)
    {
    }

    /// <summary>
    /// When overridden in a derived class renders the barcode.
    /// </summary>
    /// <param name="gfx">The Graphics object used to render the code.</param>
    /// <param name="brush">The brush used draw the code lines.</param>
    /// <param name="center">The position of the barcode.</param>
    protected internal abstract void Render(XGraphics gfx, XBrush brush, XPoint center);
    
    public string Encoding
    {
      get { return _encoding; }
      set
      {
        _encoding = value;
        _matrixImage = null;
      }
    }
    string _encoding = "";

    public int Columns
    {
      get { return _columns; }
      set
      {
        _columns = value;
        _matrixImage = null;
      }
    }
    int _columns;

    public int Rows
    {
      get { return _rows; }
      set
      {
        _rows = value;
        _matrixImage = null;
      }
    }
    int _rows;

    public new string Text
    {
      get { return base.Text; }
      set
      {
        base.Text = value;
        _matrixImage = null;
      }
    }

    internal XImage MatrixImage
    {
      get { return _matrixImage; }
      set { _matrixImage = value; }
    }
    XImage _matrixImage;
  }
}

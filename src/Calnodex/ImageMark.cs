/*
 * Builds a boolean mask with one entry per pixel, in row-major order, from a locked 24- or 32-bit
 * bitmap. Load asks the overridable Checked for each pixel. And, Or, Cut and the rectangle methods
 * then edit Mark in place, using Width as the row length. ImageMarkBlue overrides Set and Checked
 * to mark pixels whose blue byte lies in a configured range.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Forms;
using System.Net.Sockets;

namespace Calnodex
{
	//<summary>
	//Boolean mask built from the pixels of a bitmap
	//</summary>
	public class ImageMark
	{
		public bool[] Mark;
		public int Width;
		public int Height;
		public virtual void Set(string content){}

		public unsafe void Load(Bitmap bmp)
		{
// Indexed formats return before any lock, so Mark, Width and Height keep their previous values.
if ( (bmp.PixelFormat & System.Drawing.Imaging.PixelFormat.Indexed) == System.Drawing.Imaging.PixelFormat.Indexed )
{
	return;
}

BitmapData bmpData = bmp.LockBits(new Rectangle(0,0,bmp.Width,bmp.Height),ImageLockMode.ReadWrite,bmp.PixelFormat);
// Bytes per pixel: 24 bits give 3 and 32 give 4; any other size matches neither branch below,
// leaving Mark all false.
int pixStep = (Image.GetPixelFormatSize(bmp.PixelFormat))/8;

Height = bmpData.Height;
Width = bmpData.Width;
byte* pt = (byte*)(void*)bmpData.Scan0;
Mark = new bool[ Height * Width ];
int k = 0;


////RGB24[3]  BGR
if ( pixStep == 3 )
{
	for ( int y = 0; y < Height; y++ )
	{
		// Each row starts at a multiple of Stride, not Width*pixStep, because rows can be padded:
		// a 5-pixel 24-bit row uses 15 bytes but has a stride of 16.
		byte *row = (byte *)((nint)pt + (nint)y * (nint)bmpData.Stride);
		int x = 0;
		for ( int i = 0; i < Width * pixStep; i+=pixStep )
		{
			byte blue  = row[i];
			byte green = row[i+1];
			byte red   = row[i+2];
			// 24-bit pixels carry no alpha, so 0 is passed.
			Mark[k] = Checked(x, y, red, green, blue, 0x00) ;

			x++;
			k++;
		}
	}
}
////RGB32[4] BGRA
if ( pixStep == 4 )
{
	for ( int y = 0; y < Height; y++ )
	{
		byte *row = (byte *)((nint)pt + (nint)y * (nint)bmpData.Stride);
		int x = 0;
		for ( int i = 0; i < Width * pixStep; i+=pixStep )
		{
			byte blue  = row[i];
			byte green = row[i+1];
			byte red   = row[i+2];
			byte alpha = row[i+3];
			Mark[k] = Checked(x, y, red, green, blue, alpha) ;

			x++;
			k++;
		}
	}
}

bmp.UnlockBits(bmpData);
		}

		public void And(bool[] map)
		{
// Only the first min(lengths) entries are combined; a shorter map leaves the rest of Mark
// untouched.
int le = Math.Min( Mark.Length, map.Length );
for ( int i = 0; i < le; i++ )
{
	Mark[i] = Mark[i] && map[i];
}
		}

		public void Or(bool[] map)
		{
int le = Math.Min( Mark.Length, map.Length );
for ( int i = 0; i < le; i++ )
{
	Mark[i] = Mark[i] || map[i];
}
		}

		/// <summary>
		/// Computes Mark AND NOT map: an entry is cleared only where both are true.
		/// </summary>
		public void Cut(bool[] map)
		{
int le = Math.Min( Mark.Length, map.Length );
for ( int i = 0; i < le; i++ )
{
	if ( Mark[i] && map[i] )
	{
		Mark[i] = false;
	}
}
		}

		public void AddRect(int x,int y,int width,int height)
		{
if ( x < 0 ) x = 0;
if ( y < 0 ) y = 0;
if ( width > Width ) width = Width;
if ( height > Height ) height = Height;

for ( int i = y; i < height; i++ )
{
for ( int j = x; j < width; j++ )
{
	Mark[ i * Width + j ] = true;
}
}
		}

		public void RemoveRect(int x,int y,int width,int height)
		{
if ( x < 0 ) x = 0;
if ( y < 0 ) y = 0;
if ( width > Width ) width = Width;
if ( height > Height ) height = Height;

for ( int i = y; i < height; i++ )
{
for ( int j = x; j < width; j++ )
{
	Mark[ i * Width + j ] = false;
}
}
		}

		/// <summary>
		/// The base test accepts every pixel, so a plain ImageMark marks the whole image.
		/// </summary>
		public virtual bool Checked(int x,int y,byte red,byte green,byte blue,byte alpha)
		{
return true;
		}
	}

	//<summary>
	//Marks pixels whose blue value lies within a range
	//</summary>
	public class ImageMarkBlue:ImageMark
	{
int b;
int e;
		/// <summary>
		/// "c,t" sets the centre and tolerance; a single number sets only the centre and leaves e
		/// unchanged, zero on a new object.
		/// </summary>
		public override void Set(string content)
		{
string[] a = content.Trim().Split(',');
	if ( a.Length == 2 )
	{
		b = int.Parse(a[0]);
		e = int.Parse(a[1]);
	}
	else b = int.Parse(content.Trim());
	
		}

		public override bool Checked(int x,int y,byte red,byte green,byte blue,byte alpha)
		{
// Inclusive range b-e..b+e: "100,10" marks blue values 90 through 110.
return (  b - e <= blue && !( b + e < blue ) );
		}
	}
}

/*
 * ImageFilter keeps a source bitmap (Before), a result bitmap (Affer) and an integer Value. Its
 * Filter copies Before into Affer, and ImageFilterGray overrides Filter to write a grey copy. Test
 * locks a bitmap's bits and copies them into a managed array. It rewrites each pixel's four bytes
 * in place, then copies the array back and unlocks.
 */
using System;

namespace Calnodex
{
    public class ImageFilter
    {
        protected int _Value;
        public int Value { get => _Value; set => _Value = value; }
        public System.Drawing.Bitmap Before;
        public System.Drawing.Bitmap Affer;
        public virtual void  Filter()
        {
            // When Before is null, Affer keeps whatever it held before.
            if(Before!=null)
            Affer = (System.Drawing.Bitmap)Before.Clone();
        }
         
        public void Test(System.Drawing.Bitmap bmp)
        {
            {

            
                System.Drawing.Imaging.BitmapData Data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                                        System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);

                int PixelSize = System.Drawing.Image.GetPixelFormatSize(bmp.PixelFormat) / 8;

                int numBytes = Data.Stride * bmp.Height;
                byte[] rgbValues = new byte[numBytes];

                System.IntPtr ptr = Data.Scan0;

                System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, rgbValues.Length);




                try
                {
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        int pos = y * Data.Stride;

                        for (int x = 0; x < bmp.Width; x++)
                        {
                            // Within each row, bytes at offsets 0 to 3 of a pixel are read as
                            // blue, green, red and alpha. The row start comes from Stride, not
                            // from Width times 4.
                            byte b = rgbValues[pos];
                            byte g = rgbValues[pos + 1];
                            byte r = rgbValues[pos + 2];

                            byte a = rgbValues[pos + 3];

                            rgbValues[pos] = b;
                            rgbValues[pos + 1] = g;
                            rgbValues[pos + 2] = r;
                            rgbValues[pos + 3] = a;

                            pos += 4;
                        }
                    }
                }
                catch
                {
                }
                // This runs even after an exception in the loop, so the bitmap is always unlocked
                // here.
                System.Runtime.InteropServices.Marshal.Copy(rgbValues, 0, ptr, rgbValues.Length);
                bmp.UnlockBits(Data);
            }
        }
    }

    public class ImageFilterGray : ImageFilter
    {
        public override void Filter()
        {

            Affer = (System.Drawing.Bitmap)Before.Clone();
            for (int y = 0; y < Affer.Height; y++)
                for (int x = 0; x < Affer.Width; x++)
                {
                    System.Drawing.Color p = Affer.GetPixel(x, y);
                    // Weighted luminance in thousandths. For example, R=200, G=100, B=50 gives
                    // (59800+58700+5700)/1000 = 124. Alpha is carried over unchanged.
                    int v = (p.R * 299 + p.G * 587 + p.B * 114) / 1000;
                    Affer.SetPixel(x, y, System.Drawing.Color.FromArgb(p.A, v, v, v));
                }
        }
    }

}

/*
 * Converts packed YUY2 camera data into 32-bit BGRA pixel bytes and wraps those bytes in a Bitmap
 * or PNG bytes. DecompressYUY2 expects width*height*2 input bytes and writes width*height*4 output
 * bytes. ParserBitmap and BitmapPNG then copy that output row-contiguously into a Format32bppArgb
 * bitmap; its in-memory byte order is B, G, R, A, which matches the decoder's output order.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;

namespace Calnodex.Video
{
    /// <summary>
    /// YUV 2 RGB
    /// </summary>
    public class YUV
    {
        //Formats:
        //https://msdn.microsoft.com/en-us/library/windows/hardware/ff536589(v=vs.85).aspx

        static double fY = 1.164;
        static double fGU = -0.392;
        static double fBU = 2.017;
        static double fRV = 1.596;
        static double fGV = -0.813;

        /// <summary>
        /// Copies exactly imageData.Length bytes into the locked bits, so imageData must hold at
        /// least width*height*4 bytes. At 32 bpp the stride is width*4 with no padding. Returns a
        /// clone, so the result does not depend on the bitmap that the using block disposes.
        /// </summary>
        public static Bitmap ParserBitmap(byte[] imageData, int width, int height)
        {
            using (MemoryStream stream = new MemoryStream(imageData))
            {
                using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    BitmapData bmpData = bmp.LockBits(
                        new Rectangle(0, 0, bmp.Width, bmp.Height),
                        ImageLockMode.WriteOnly, bmp.PixelFormat);

                    Marshal.Copy(imageData, 0, bmpData.Scan0, imageData.Length);

                    bmp.UnlockBits(bmpData);

                    Bitmap bmp0 = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), bmp.PixelFormat);

                    bmp.Dispose();

                    return bmp0;
                }
            }
        }

        /// <summary>
        /// Fills a bitmap the same way as ParserBitmap, then returns the PNG encoding of it as a
        /// byte array.
        /// </summary>
        public static byte[] BitmapPNG(byte[] imageData, int width, int height)
        {
            using (MemoryStream stream = new MemoryStream(imageData))
            {
                using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    BitmapData bmpData = bmp.LockBits(
                        new Rectangle(0, 0, bmp.Width, bmp.Height),
                        ImageLockMode.WriteOnly, bmp.PixelFormat);

                    Marshal.Copy(imageData, 0, bmpData.Scan0, imageData.Length);

                    bmp.UnlockBits(bmpData);

                    MemoryStream stream2 = new MemoryStream();

                    bmp.Save(stream2, ImageFormat.Png);

                    bmp.Dispose();

                    return stream2.ToArray();
                }
            }
        }

        public static byte[] DecompressYUY2(byte[] input, int width, int height)
        {
            byte[] o = new byte[width * height * 4];
            DecompressYUY2(input, width, height, o);
            return o;
        }

        /// <summary>
        /// Every 4 input bytes (Y0 U Y1 V) produce 2 output pixels of 4 bytes each, and both pixels
        /// share the same U and V. Example: Y=235, U=V=128 gives C=219, D=E=0, so each channel is
        /// 1.164*219 = 254.9, which rounds to 255 (white). Y=16 gives 0 (black).
        /// </summary>
        public static void DecompressYUY2(byte[] input, int width, int height, byte[] output)
        {
            int nInputIndex = 0;
            int nOutputIndex = 0;
            // Integer halving, so an odd width drops its last column from each row's loop.
            int nHalfWidth = width / 2;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < nHalfWidth; x++)
                {
                    // Read two samples at a time
                    int Y0 = input[nInputIndex++];
                    int U0 = input[nInputIndex++];
                    int Y1 = input[nInputIndex++];
                    int V0 = input[nInputIndex++];

                    int C = Y0 - 16;
                    int D = U0 - 128;
                    int E = V0 - 128;

                    // Write the first RGB pixel
                    output[nOutputIndex++] = ClampByte((fY * C + fBU * D));                  // B = (Y - 16) + 2.017 * (U - 128)
                    output[nOutputIndex++] = ClampByte((fY * C + fGV * E + fGU * D));        // G = (Y - 16) - 0.392 * (U - 128) - 0.813 * (V - 128)
                    output[nOutputIndex++] = ClampByte((fY * C + fRV * E));                  // R = (Y - 16) + 1.596 * (V - 128)
                    output[nOutputIndex++] = 0xFF; // A

                    // Read the next luma sample
                    C = Y1 - 16;

                    // Write the second RGB pixel using the same C, D and E
                    output[nOutputIndex++] = ClampByte((fY * C + fBU * D));                  // B = (Y - 16) + 2.017 * (U - 128)
                    output[nOutputIndex++] = ClampByte((fY * C + fGV * E + fGU * D));        // G = (Y - 16) - 0.392 * (U - 128) - 0.813 * (V - 128)
                    output[nOutputIndex++] = ClampByte((fY * C + fRV * E));                  // R = (Y - 16) + 1.596 * (V - 128)
                    output[nOutputIndex++] = 0xFF; // A
                }
            }
        }

        /// <summary>
        /// Rounds to the nearest integer, then clamps to 0..255: 300.4 gives 255, -3.2 gives 0 and
        /// 127.6 gives 128.
        /// </summary>
        static byte ClampByte(double x)
        {
            x = Math.Round(x);
            return (byte)((255 < x) ? 255 : (x > 0) ? x : 0);
        }
    }
}

/*
 * Helpers of F used by the network tools and their neighbours: saving received files (DumpFile),
 * a value as text for message lists (ToValueString), unique names for new records (Unique), and
 * PNG bytes of a bitmap (BitmapToPng).
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// Writes the bytes to the file, as DumpFileSilent does, and tells the user where.
        /// </summary>
        public static void DumpFile(byte[] data, string path)
        {
            DumpFileSilent(data, path);
            Notify("Save file:" + path);
        }

        public static byte[] BitmapToPng(Bitmap bmp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}

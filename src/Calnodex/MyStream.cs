/*
 * Records a sequence of image frames into a byte file obtained from Cache and plays them back onto
 * a bitmap. Each stored frame is a 9-byte header (type byte 4, x and y as Int16, PNG length as
 * Int32) followed by the PNG bytes. AddFrame draws onto the cr canvas and appends the whole canvas
 * as a new frame. NextFrame decodes the frame at the read position onto cc and advances. Because
 * cr keeps earlier drawings, each stored frame is the accumulated canvas so far.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Calnodex
{
    public class MyStream
    {
        private ObjIO io;
        public int Width=600;
        public int Height=480;
        /// <summary>
        /// indexCC is the read offset used by NextFrame. indexEnd is where GetFrame reports the
        /// next record starts.
        /// </summary>
        private int indexCC;
        private int indexEnd;
        public int FrameKeyCount;

        public System.Drawing.Bitmap cc;
        public System.Drawing.Bitmap cr;
        Graphics g;
        Graphics gr;
        public MyStream(string filename, int width, int height)
        {
            this.io = Cache.GetFile(filename);
            Width = width;
            Height = height;
            cc = new System.Drawing.Bitmap(width, height);
            g = Graphics.FromImage(cc);
            cr = new System.Drawing.Bitmap(width, height);
            gr = Graphics.FromImage(cr);
            if (io.IsExists())
            {
                Console.WriteLine(filename + " frame : " + Count(io.ReadAllByte()));
            }
        }
        public void Clear(Color bg)
        {
            g.FillRectangle(new SolidBrush(bg), 0, 0, Width, Height); 
        }
        /// <summary>
        /// Empties the file and resets the key-frame counter. The read offset indexCC is not reset.
        /// </summary>
        public void DeleleAll()
        {
            io.SetAllByte(new byte[] { }, false);
            FrameKeyCount = 0;
        }
        public void AddImage(string name)
        {
            AddFrame(Cache.GetImage(name), 0, 0); 

        }
        public void AddFrame(System.Drawing.Image img, int x, int y)
        {
            gr.DrawImage(img, x, y);
            byte[] d = BuildFrame(cr, 0, 0);
            this.io.AppendByte(d, 0, d.Length);
            FrameKeyCount++;
        } 
        public void AddFrame()
        {
            // Writes a single zero byte straight to the file stream. GetFrame and
            // GetNextFrameIndex step over a zero byte as a one-byte record.
            io.fs.WriteByte(0);
        }
        public byte[] BuildFrame(System.Drawing.Image img,int x,int y) {
            byte[] bm = F.BitmapToPng((System.Drawing.Bitmap)img);

            // The layout is 1 type byte, 2 bytes x, 2 bytes y and 4 bytes length, so the PNG
            // starts at offset 9. A 100-byte PNG gives a 109-byte record.
            var d = new byte[bm.Length + 1 + 2 + 2 + 4];
            d[0] = 4; //png
            SetInt16(d, (short)x, 1);
            SetInt16(d, (short)y, 3);
            SetInt(d, bm.Length, 5);

            Buffer.BlockCopy (bm,0,d,9,bm.Length);

            return d;

        }
        public System.Drawing.Image NextFrame()
        {
            // Re-reads the whole file on every call, so frames appended since the last call become
            // readable. When indexCC is already at the end, cc is returned unchanged.
            var d = io.ReadAllByte();
            if (d.Length > indexCC)
            {
                GetFrame(d, indexCC);
                indexCC = indexEnd;
            }
            return cc;


        }
        public void GetFrame(byte[] data, int index)
        {
            int a = data[index];
            if (a == 4)
            {
                if (data.Length - index > 9)
                {
                    short x = System.BitConverter.ToInt16(data, index + 1);
                    short y = System.BitConverter.ToInt16(data, index + 3);
                    int l = System.BitConverter.ToInt32(data, index + 5);
                    // A record whose PNG is not fully present leaves indexEnd at index, so
                    // NextFrame retries the same record on the next call.
                    if (index + 9 + l <= data.Length)
                    {
                        var d = new byte[l];
                        Buffer.BlockCopy(data, index + 9, d, 0, l);
                        var img = System.Drawing.Image.FromStream(new System.IO.MemoryStream(d));
                        g.DrawImage(img, x, y);
                        indexEnd = index + 9 + l;
                    }
                    else
                        indexEnd = index;
                }
            }
            else
            {
                // Any type byte other than 4, such as the zero written by AddFrame(), is skipped
                // one byte at a time.
                indexEnd = index + 1;
            }
        }
        public int GetNextFrameIndex(byte[] data, int index)
        {
            int a = data[index];
            // The first byte is read as the number of bytes between it and the 4-byte length
            // field. For a PNG record (4) the length sits at index+5 and the record ends at
            // index+9+length, matching GetFrame.
            if (a > 0) //Frame Key
            {
                if (data.Length > index + a + 1 + 4)
                {
                    int l = System.BitConverter.ToInt32(data, index + a + 1);
                    if (index + a + 1 + 4 + l <= data.Length) //Khp chnh xc
                        return index + a + 1 + 4 + l;
                    else
                        return index;
                }
                else
                    return index;
            }
            else
            {
                return index + 1;
            }
        }
        public int Count( byte [] data)
        {
            int a = 0;
            int b = 0;
            int c = 1;
            if (data.Length == 0) return 0;
            b = GetNextFrameIndex(data, a);
            // Returns 0 when the first record is incomplete. Otherwise it counts records until the
            // end or an incomplete one, so two complete 109-byte records give 2.
            if (a == b) return 0;
            a = b;
            while (a < data.Length)
            {

                b = GetNextFrameIndex(data, a);
                if (a == b) break;

                a = b;
                c++;
            }
            return c;
        }

        public void SetInt16(byte []data ,Int16 value,int index ) {
            // BitConverter uses the machine's byte order, which matches the BitConverter reads in
            // GetFrame.
            var b=System.BitConverter.GetBytes(value);
            data[index] = b[0];
            data[index + 1] = b[1];
        }
        public void SetInt(byte []data, int value,int index)
        {
            var b=System.BitConverter.GetBytes(value);
            data[index] = b[0];
            data[index + 1] = b[1];
            data[index + 2] = b[2];
            data[index + 3] = b[3];
        }
    }
}

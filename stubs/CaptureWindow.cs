/*
 * Stand-in for a webcam behind a Video for Windows capture window (see stubs/Avicap32.cs). The
 * camera shows the image file named by the environment setting CALNODEX_WEBCAM_IMAGE; connecting
 * fails when there is none. CALNODEX_WEBCAM_FORMAT picks the form in which the camera hands over
 * each frame, as real cameras do: "yuy2" (the default; packed Y0 U Y1 V, 2 bytes a pixel, top row
 * first, an odd last column dropped), "rgb24" (a bottom-up DIB, B G R, rows padded to 4 bytes) or
 * "mjpg" (a JPEG without its JFIF/EXIF header segments). While previewing with a frame callback
 * set, it calls the callback with a VIDEOHDR every preview-rate milliseconds on a thread of its own.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Calnodex.API
{
    internal class CaptureWindow
    {
        readonly IntPtr Handle;
        readonly object Sync = new object();
        User32.FrameEventHandler Callback;
        public bool Connected;
        bool Previewing;
        int RateMs = 66;
        string Format = "yuy2";
        int Width;
        int Height;
        byte[] Frame;
        Thread Worker;

        public CaptureWindow(IntPtr handle)
        {
            Handle = handle;
        }

        public void SetFrameCallback(User32.FrameEventHandler callback)
        {
            lock (Sync)
            {
                Callback = callback;
            }
        }

        public bool Connect(int driverIndex)
        {
            string file = Environment.GetEnvironmentVariable("CALNODEX_WEBCAM_IMAGE");
            if (driverIndex != 0 || string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return false;
            }
            string format = (Environment.GetEnvironmentVariable("CALNODEX_WEBCAM_FORMAT") ?? "").ToLowerInvariant();
            if (format.Length == 0)
            {
                format = "yuy2";
            }
            using (Bitmap src = new Bitmap(file))
            {
                byte[] frame;
                int width = src.Width;
                int height = src.Height;
                if (format == "yuy2")
                {
                    width -= width % 2;
                    frame = ToYuy2(src, width, height);
                }
                else if (format == "rgb24")
                {
                    frame = ToDib24(src);
                }
                else if (format == "mjpg")
                {
                    frame = ToBareJpeg(src);
                }
                else
                {
                    return false;
                }
                lock (Sync)
                {
                    Format = format;
                    Width = width;
                    Height = height;
                    Frame = frame;
                    Connected = true;
                }
            }
            return true;
        }

        public bool Disconnect()
        {
            SetPreview(false);
            lock (Sync)
            {
                bool was = Connected;
                Connected = false;
                return was;
            }
        }

        public bool SetPreview(bool on)
        {
            Thread w = null;
            lock (Sync)
            {
                if (on && !Connected)
                {
                    return false;
                }
                Previewing = on;
                if (on && Worker == null)
                {
                    Worker = new Thread(Run);
                    Worker.IsBackground = true;
                    Worker.Start();
                }
                if (!on)
                {
                    w = Worker;
                    Worker = null;
                }
            }
            if (w != null && w != Thread.CurrentThread)
            {
                w.Join();
            }
            return true;
        }

        public bool SetPreviewRate(int ms)
        {
            lock (Sync)
            {
                RateMs = Math.Max(1, ms);
                return Connected;
            }
        }

        public bool GetCaps(ref User32.CAPDRIVERCAPS caps)
        {
            lock (Sync)
            {
                caps.wDeviceIndex = 0;
                caps.fCaptureInitialized = Connected ? 1 : 0;
                return Connected;
            }
        }

        public bool GetStatus(ref User32.CAPSTATUS status)
        {
            lock (Sync)
            {
                status.uiImageWidth = Width;
                status.uiImageHeight = Height;
                status.fLiveWindow = Previewing ? 1 : 0;
                return Connected;
            }
        }

        /// <summary>
        /// The camera keeps its own format: a request is taken only when it asks for that format
        /// at the camera's size.
        /// </summary>
        public bool SetVideoFormat(ref User32.BITMAPINFO info)
        {
            lock (Sync)
            {
                if (!Connected || info.bmiHeader.biWidth != Width || Math.Abs(info.bmiHeader.biHeight) != Height)
                {
                    return false;
                }
                if (Format == "rgb24")
                {
                    return info.bmiHeader.biBitCount == 24 && info.bmiHeader.biCompression == 0;
                }
                return false;
            }
        }

        void Run()
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                byte[] frame;
                User32.FrameEventHandler callback;
                int rate;
                lock (Sync)
                {
                    if (!Previewing || Worker != Thread.CurrentThread)
                    {
                        return;
                    }
                    frame = Frame;
                    callback = Callback;
                    rate = RateMs;
                }
                if (callback != null)
                {
                    Deliver(callback, frame, (uint)clock.ElapsedMilliseconds);
                }
                Thread.Sleep(rate);
            }
        }

        void Deliver(User32.FrameEventHandler callback, byte[] frame, uint time)
        {
            IntPtr data = Marshal.AllocHGlobal(frame.Length);
            User32.VIDEOHDR hdr = new User32.VIDEOHDR();
            hdr.dwReserved = new IntPtr[4];
            IntPtr hdrPtr = Marshal.AllocHGlobal(Marshal.SizeOf(hdr));
            try
            {
                Marshal.Copy(frame, 0, data, frame.Length);
                hdr.lpData = data;
                hdr.dwBufferLength = (uint)frame.Length;
                hdr.dwBytesUsed = (uint)frame.Length;
                hdr.dwTimeCaptured = time;
                Marshal.StructureToPtr(hdr, hdrPtr, false);
                callback(Handle, hdrPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(hdrPtr);
                Marshal.FreeHGlobal(data);
            }
        }

        // BT.601 studio range: Y 16..235, U and V 16..240 around 128; each pair of pixels shares the
        // mean of their U and V.
        static byte[] ToYuy2(Bitmap src, int width, int height)
        {
            byte[] o = new byte[width * height * 2];
            int k = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x += 2)
                {
                    Color a = src.GetPixel(x, y);
                    Color b = src.GetPixel(x + 1, y);
                    o[k++] = Luma(a);
                    o[k++] = Clamp(128 + (ChromaU(a) + ChromaU(b)) / 2);
                    o[k++] = Luma(b);
                    o[k++] = Clamp(128 + (ChromaV(a) + ChromaV(b)) / 2);
                }
            }
            return o;
        }

        static byte Luma(Color c)
        {
            return Clamp(16 + (65.481 * c.R + 128.553 * c.G + 24.966 * c.B) / 255.0);
        }

        static double ChromaU(Color c)
        {
            return (-37.797 * c.R - 74.203 * c.G + 112.0 * c.B) / 255.0;
        }

        static double ChromaV(Color c)
        {
            return (112.0 * c.R - 93.786 * c.G - 18.214 * c.B) / 255.0;
        }

        static byte Clamp(double v)
        {
            v = Math.Round(v);
            return (byte)(v < 0 ? 0 : (v > 255 ? 255 : v));
        }

        static byte[] ToDib24(Bitmap src)
        {
            int stride = (src.Width * 3 + 3) & ~3;
            byte[] o = new byte[stride * src.Height];
            for (int y = 0; y < src.Height; y++)
            {
                int row = (src.Height - 1 - y) * stride;
                for (int x = 0; x < src.Width; x++)
                {
                    Color c = src.GetPixel(x, y);
                    o[row + x * 3] = c.B;
                    o[row + x * 3 + 1] = c.G;
                    o[row + x * 3 + 2] = c.R;
                }
            }
            return o;
        }

        // A camera's MJPEG frame: the JPEG with its APPn segments (JFIF, EXIF) left out, so the
        // bytes after the start marker begin with a table (DQT) or the frame header.
        static byte[] ToBareJpeg(Bitmap src)
        {
            byte[] jpeg;
            using (MemoryStream ms = new MemoryStream())
            {
                src.Save(ms, ImageFormat.Jpeg);
                jpeg = ms.ToArray();
            }
            MemoryStream o = new MemoryStream();
            o.WriteByte(0xFF);
            o.WriteByte(0xD8);
            int i = 2;
            while (i + 4 <= jpeg.Length && jpeg[i] == 0xFF && jpeg[i + 1] >= 0xE0 && jpeg[i + 1] <= 0xEF)
            {
                i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]);
            }
            o.Write(jpeg, i, jpeg.Length - i);
            return o.ToArray();
        }
    }
}

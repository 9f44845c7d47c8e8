/*
 * Stand-in for the user32.dll calls (Win32) that this Linux machine does not have: a DllImport of
 * them throws DllNotFoundException. It completes src/Calnodex/API/User32.cs.
 * - MoveWindow: DrObj calls it while painting, when a video element started by ctr.Play() changes
 *   size. Under Mono a process's MainWindowHandle is zero, so there is no window to move; the
 *   stand-in moves nothing and returns false, as MoveWindow does when it fails.
 * - SendMessage to a capture window made by Avicap32.capCreateCaptureWindow (the webcam, see
 *   stubs/CaptureWindow.cs): the WM_CAP_* messages Video/Webcam sends, with the Video for Windows
 *   structures and callback they carry. A message to any other window does nothing and gives false.
 * - SizeOf, GetStructure and Copy: marshalling helpers for those structures and frame buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace Calnodex.API
{
    public static partial class User32
    {
        public const int WM_USER = 0x400;
        public const int WM_CAP_SET_CALLBACK_ERROR = WM_USER + 2;
        public const int WM_CAP_SET_CALLBACK_STATUS = WM_USER + 3;
        public const int WM_CAP_SET_CALLBACK_FRAME = WM_USER + 5;
        public const int WM_CAP_SET_CALLBACK_VIDEOSTREAM = WM_USER + 6;
        public const int WM_CAP_DRIVER_CONNECT = WM_USER + 10;
        public const int WM_CAP_DRIVER_DISCONNECT = WM_USER + 11;
        public const int WM_CAP_DRIVER_GET_CAPS = WM_USER + 14;
        public const int WM_CAP_SET_VIDEOFORMAT = WM_USER + 45;
        public const int WM_CAP_SET_PREVIEW = WM_USER + 50;
        public const int WM_CAP_SET_PREVIEWRATE = WM_USER + 52;
        public const int WM_CAP_SET_SCALE = WM_USER + 53;
        public const int WM_CAP_GET_STATUS = WM_USER + 54;

        /// <summary>
        /// The frame callback of a capture window: the window and a pointer to a VIDEOHDR.
        /// </summary>
        public delegate void FrameEventHandler(IntPtr lwnd, IntPtr lpVHdr);

        [StructLayout(LayoutKind.Sequential)]
        public struct VIDEOHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesUsed;
            public uint dwTimeCaptured;
            public IntPtr dwUser;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public IntPtr[] dwReserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            public int bmiColors;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CAPDRIVERCAPS
        {
            public int wDeviceIndex;
            public int fHasOverlay;
            public int fHasDlgVideoSource;
            public int fHasDlgVideoFormat;
            public int fHasDlgVideoDisplay;
            public int fCaptureInitialized;
            public int fDriverSuppliesPalettes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CAPSTATUS
        {
            public int uiImageWidth;
            public int uiImageHeight;
            public int fLiveWindow;
            public int fOverlayWindow;
            public int fScale;
        }

        public static bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint)
        {
            return false;
        }

        public static bool SendMessage(IntPtr hWnd, int wMsg, int wParam, int lParam)
        {
            CaptureWindow w = Avicap32.Find(hWnd);
            if (w == null)
            {
                return false;
            }
            switch (wMsg)
            {
                case WM_CAP_SET_CALLBACK_ERROR:
                case WM_CAP_SET_CALLBACK_STATUS:
                case WM_CAP_SET_CALLBACK_VIDEOSTREAM:
                    // Only lParam 0 (no callback) can be given this way; those callbacks are never
                    // called by this camera.
                    return lParam == 0;
                case WM_CAP_SET_CALLBACK_FRAME:
                    w.SetFrameCallback(null);
                    return true;
                case WM_CAP_DRIVER_CONNECT:
                    return w.Connect(wParam);
                case WM_CAP_DRIVER_DISCONNECT:
                    return w.Disconnect();
                case WM_CAP_SET_PREVIEW:
                    return w.SetPreview(wParam != 0);
                case WM_CAP_SET_PREVIEWRATE:
                    return w.SetPreviewRate(wParam);
                case WM_CAP_SET_SCALE:
                    return w.Connected;
            }
            return false;
        }

        public static bool SendMessage(IntPtr hWnd, int wMsg, short wParam, FrameEventHandler lParam)
        {
            CaptureWindow w = Avicap32.Find(hWnd);
            if (w == null || wMsg != WM_CAP_SET_CALLBACK_FRAME)
            {
                return false;
            }
            w.SetFrameCallback(lParam);
            return true;
        }

        public static bool SendMessage(IntPtr hWnd, int wMsg, int wParam, ref CAPDRIVERCAPS lParam)
        {
            CaptureWindow w = Avicap32.Find(hWnd);
            if (w == null || wMsg != WM_CAP_DRIVER_GET_CAPS)
            {
                return false;
            }
            return w.GetCaps(ref lParam);
        }

        public static bool SendMessage(IntPtr hWnd, int wMsg, int wParam, ref CAPSTATUS lParam)
        {
            CaptureWindow w = Avicap32.Find(hWnd);
            if (w == null || wMsg != WM_CAP_GET_STATUS)
            {
                return false;
            }
            return w.GetStatus(ref lParam);
        }

        public static bool SendMessage(IntPtr hWnd, int wMsg, int wParam, ref BITMAPINFO lParam)
        {
            CaptureWindow w = Avicap32.Find(hWnd);
            if (w == null || wMsg != WM_CAP_SET_VIDEOFORMAT)
            {
                return false;
            }
            return w.SetVideoFormat(ref lParam);
        }

        /// <summary>
        /// The unmanaged size in bytes of a structure.
        /// </summary>
        public static int SizeOf(object structure)
        {
            return Marshal.SizeOf(structure);
        }

        /// <summary>
        /// Reads a structure of the type of the given one from unmanaged memory.
        /// </summary>
        public static object GetStructure(IntPtr ptr, object structure)
        {
            return Marshal.PtrToStructure(ptr, structure.GetType());
        }

        /// <summary>
        /// Fills the array with as many bytes from unmanaged memory.
        /// </summary>
        public static void Copy(IntPtr ptr, byte[] data)
        {
            Marshal.Copy(ptr, data, 0, data.Length);
        }
    }
}

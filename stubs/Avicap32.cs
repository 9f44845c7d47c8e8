/*
 * Stand-in for avicap32.dll (Video for Windows), which this Linux machine does not have.
 * capCreateCaptureWindow makes a stand-in capture window (stubs/CaptureWindow.cs) whose camera
 * gives frames from an image file, and returns its handle; User32.SendMessage finds the window by
 * that handle.
 */
using System;
using System.Collections.Generic;

namespace Calnodex.API
{
    public static class Avicap32
    {
        static readonly Dictionary<IntPtr, CaptureWindow> Windows = new Dictionary<IntPtr, CaptureWindow>();
        static int LastHandle = 0x7000;

        public static IntPtr capCreateCaptureWindow(string lpszWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, int nID)
        {
            lock (Windows)
            {
                LastHandle++;
                IntPtr h = new IntPtr(LastHandle);
                Windows.Add(h, new CaptureWindow(h));
                return h;
            }
        }

        internal static CaptureWindow Find(IntPtr hWnd)
        {
            lock (Windows)
            {
                CaptureWindow w;
                Windows.TryGetValue(hWnd, out w);
                return w;
            }
        }
    }
}

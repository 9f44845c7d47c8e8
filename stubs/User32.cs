/*
 * Stand-in for user32.dll MoveWindow (Win32), which this Linux machine does not have: a
 * DllImport of it throws DllNotFoundException, and DrObj calls it while painting, when a
 * video element started by ctr.Play() changes size. Under Mono a process's MainWindowHandle is
 * zero, so there is no window to move; the stand-in moves nothing and returns false, as
 * MoveWindow does when it fails. It completes src/Calnodex/API/User32.cs.
 */
using System;

namespace Calnodex.API
{
    public static partial class User32
    {
        public static bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint)
        {
            return false;
        }
    }
}

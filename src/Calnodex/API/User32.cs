/*
 * Win32 user32 calls. There is no user32.dll on this machine, so the calls the program makes
 * here (MoveWindow, used to keep a video player's window over its element) come from the
 * stand-in in stubs/User32.cs, the other half of this partial class.
 */
namespace Calnodex.API
{
    public static partial class User32
    {
    }
}

/*
 * The handler of Webcam.RecievedFrame: called with each frame the camera gives, as a Bitmap.
 */
using System.Drawing;

namespace Calnodex.Video
{
    public delegate void WebcamFrameHandle(object sender, Bitmap frame);
}

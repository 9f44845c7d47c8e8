/*
 * The handler of Net.Http's events: DataReceiving gets each piece as it is read from the
 * connection, DataReceived the whole body at the end (null when the body went to a file).
 */
namespace Calnodex.Net
{
    public delegate void HttpRecieveHandle(object sender, byte[] data);
}

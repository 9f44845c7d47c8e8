/*
 * The handler of Net.Http's DataReceived and DataReceiving events: the Http job and the body it
 * received (null when the body went to a file).
 */
namespace Calnodex
{
    public delegate void HttpRecieveHandle(object sender, byte[] data);
}

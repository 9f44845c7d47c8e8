namespace Calnodex
{
    public delegate void NetReceiveStreamEvent(ConThread sender, byte[] data, int start, int length, int status);
}

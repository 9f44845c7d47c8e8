namespace Calnodex
{
    public delegate void NetReceiveEvent(ConThread sender, byte[] data);
}

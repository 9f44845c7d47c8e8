namespace Calnodex
{
    public delegate void WebRecieveHandle(ConThread sender, Webmo request);
}

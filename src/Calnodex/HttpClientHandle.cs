namespace Calnodex
{
    public delegate void HttpClientHandle(HttpClient sender, byte[] data);
}

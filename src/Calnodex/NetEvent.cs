namespace Calnodex
{
    public delegate void NetEvent(object sender, string data);
}

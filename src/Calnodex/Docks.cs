namespace Calnodex
{
    public enum Docks
    {
        None,
        Fill,
        Top,
        Right,
        Bottom,
        Left,
        Min
    }
}

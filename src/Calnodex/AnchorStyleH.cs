namespace Calnodex
{
    public enum AnchorStyleH
    {
        None,
        Left,
        Right,
        Center,
        LeftRight,
        Fill,
        Scroll,
        Column,
        Padding
    }
}

namespace Calnodex
{
    public enum AnchorStyleV
    {
        None,
        Top,
        Bottom,
        Middle,
        TopBottom,
        Fill,
        Scroll,
        Row,
        Padding
    }
}

namespace Calnodex
{
    public enum AlignType
    {
        None,
        Top,
        Middle,
        Bottom
    }
}

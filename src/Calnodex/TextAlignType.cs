namespace Calnodex
{
    public enum TextAlignType
    {
        None,
        Left,
        Center,
        Right,
        LT
    }
}

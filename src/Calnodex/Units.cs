namespace Calnodex
{
    public enum Units
    {
        Auto,
        Pixel,
        Percent,
        Ratio,
        Weight,
        Text,
        None
    }
}

namespace Calnodex
{
    public enum LookupType
    {
        Flat,
        Choice,
        Insert,
        AutoComplete,
        Code
    }
}

namespace Calnodex
{
    public enum BlockType
    {
        Root,
        Text,
        Name,
        Name1,
        Number,
        Binary,
        String,
        String1,
        String3,
        Token,
        Parenthesis,
        Brace,
        Bracket,
        Html,
        Expression,
        Function,
        Array,
        None
    }
}

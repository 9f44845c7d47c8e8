namespace Calnodex.F0
{
    public enum Syntax
    {
        If,
        Else,
        Function,
        For,
        ForEach,
        Loop,
        While,
        Return,
        Break,
        EndCommand,
        EndLine,
        Comma,
        Error
    }
}

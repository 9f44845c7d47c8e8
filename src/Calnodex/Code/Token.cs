/*
 * Holds a token's text and a Priority number; ToString returns the text unchanged.
 */
namespace Calnodex.Code
{
    public class Token
    {
        public int Priority;
        public string Value = "";

        public Token(string value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return this.Value;
        }
    }
}

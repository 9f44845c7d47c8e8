/*
 * One operator or separator token of the Cal language. Priority and NumberOfMember drive the
 * shunting-yard in Cal.CalAllPhase: a symbol reduces the stacked symbols whose priority is not
 * lower, a negative priority is applied at once, and NumberOfMember is how many values the
 * symbol takes from the value stack. The separators ',', ';' and '\n' have the lowest priority
 * and take nothing, so they only finish the statement before them.
 */
namespace Calnodex.F0
{
    public class MathSymbol
    {
        public string Value = "";
        public int Priority;
        public int NumberOfMember;

        public MathSymbol(string value)
        {
            Value = value;
            Priority = GetPriority(value);
            NumberOfMember = GetNumberOfMember(value);
        }

        public override string ToString()
        {
            return Value;
        }

        private static int GetPriority(string value)
        {
            switch (value)
            {
                case "±":
                case "!":
                case "++":
                case "--":
                    return 16;
                case "^":
                case "**":
                    return 15;
                case "*":
                case "/":
                case "%":
                    return 14;
                case "+":
                case "-":
                    return 13;
                case "<<":
                case ">>":
                case "%%":
                case "%>":
                case "%<":
                    return 12;
                case "&":
                    return 11;
                case "|":
                    return 9;
                case "<":
                case "<=":
                case ">":
                case ">=":
                    return 8;
                case "==":
                case "!=":
                    return 7;
                case "&&":
                    return 6;
                case "||":
                    return 5;
                case "?":
                case "~":
                    return 4;
                case "=":
                case ":=":
                case ":":
                case "::":
                case "+=":
                case "-=":
                case "*=":
                case "/=":
                case "%=":
                case "^=":
                    return 1;
                case ",":
                case ";":
                case "\n":
                    return -1;
            }
            return 0;
        }

        private static int GetNumberOfMember(string value)
        {
            switch (value)
            {
                case "±":
                case "!":
                case "++":
                case "--":
                case ":":
                case "::":
                    return 1;
                case ",":
                case ";":
                case "\n":
                    return 0;
            }
            return 2;
        }
    }
}

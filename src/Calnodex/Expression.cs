/*
 * A name path of the old Cal tokenizer, such as "a.b", "#x", "$x", "f(1)" or "(1+2)". Eval walks
 * the parts that Cal.ToPart makes from Value, starting at the given context object, and reads
 * each part with Cal.PartValue, the same walk SetPartValue does before it stores a value.
 */
namespace Calnodex
{
    public class Expression
    {
        public string Value = "";

        public Expression()
        {
        }

        public Expression(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Reads the path against current, or against F.Current when current is null. A part
        /// that gives null ends the walk with null.
        /// </summary>
        public object Eval(object current)
        {
            if (current == null)
            {
                current = F.Current;
            }
            if (Value == null || Value.Trim().Length == 0)
            {
                return null;
            }
            Part p = Cal.ToPart(Value);
            if (p == null)
            {
                return null;
            }
            p.Value = current;
            object value = Cal.PartValue(p);
            while (p.Child != null)
            {
                if (value == null)
                {
                    return null;
                }
                p = p.Child;
                p.Value = value;
                value = Cal.PartValue(p);
            }
            return value;
        }

        public override string ToString()
        {
            return Value;
        }
    }
}

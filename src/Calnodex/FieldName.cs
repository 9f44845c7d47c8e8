/*
 * Wraps one string, Value, and gives it back through F.Encode when converted to text.
 */
using Calnodex;

namespace Calnodex
{
    public class FieldName
    {
        public string Value="";
        public FieldName(string value)
        {
            Value = value;
        }
        public override string ToString()
        {
            return F.Encode(Value);
        }
    }
    
}

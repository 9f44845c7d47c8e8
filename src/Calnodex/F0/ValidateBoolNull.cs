/*
 * Validator that accepts only null or a boolean value; ToString gives the text used when a check
 * fails.
 */
namespace Calnodex.F0
{
    public class ValidateBoolNull : ValidateBase
    {
        public override bool Check(object value)
        {
            if (value == null)
                return true;
            else if (value is bool)
                return true;
            else
                return false;
        }

        public override string ToString()
        {
            return "is not Bool or Null";
        }
    }
}

/*
 * Passes a value only when F.IsNumberType returns true for it; ToString returns fixed text.
 */
namespace Calnodex.F0
{
    public class ValidateNumber : ValidateBase
    {
        public override bool Check(object value)
        {
            return Calnodex.F.IsNumberType(value);
        }

        public override string ToString()
        {
            return "is not Number";
        }
    }
}

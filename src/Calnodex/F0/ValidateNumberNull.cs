/*
 * Validator that accepts null or any value F.IsNumberType reports as numeric; ToString gives the
 * failure text.
 */
using Calnodex.F0;

namespace Calnodex.F0 {
    public class ValidateNumberNull : ValidateBase {
        public override bool Check (object value) {
            if (value == null) {
                return true;
            }
            return F.IsNumberType(value);
        }

        public override string ToString () {
            return "is not Number or Null";
        }
    }
}

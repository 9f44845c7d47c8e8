/*
 * Base validator whose Check accepts every value unless a subclass overrides it.
 */
namespace Calnodex.F0
{
    public class ValidateBase
    {
        public object Target;
        public virtual bool Check(object value)
        { return true; }
        public string Condition = "";
    }
}

/*
 * Holds a change and its percentage; ToString gives "3(1.50%)" for 3 and 1.5, or empty when
 * unchanged.
 */
namespace Calnodex.F0
{
    public class ChangePercent
    {
        public decimal Change;
        public decimal Percent;
        public override string ToString()
        {
            if (Change != 0)
                return Change.ToString() + "(" + string.Format("{0:.00}", Percent) + "%)";
            return "";
        }
    }
}

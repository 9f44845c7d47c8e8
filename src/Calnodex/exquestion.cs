/*
 * An Expression whose string form is simply its Value.
 */
using System.Windows.Forms;

namespace Calnodex
{
    public class Exquestion : Expression
    {
        public override string ToString()
        {
            return Value;
        }
    }//endexpression
}

/*
 * Declares an empty class with only a parameterless constructor.
 */
using System.Drawing.Drawing2D;

namespace Calnodex
{
    public class ESymbol
    {
        public ESymbol()
        {
        }
    }
}

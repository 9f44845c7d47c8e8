/*
 * Holds an offset and length given at construction, plus three further integer positions left at
 * zero for callers to fill.
 */
using System.Web;
using System.Net.Sockets;

namespace Calnodex
{
    public class Webmp
    {

        public int Offset;
        public int Length;
        public int Start;
        public int BufferStart;
        public int BufferLength;

        public Webmp(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }
    }


}

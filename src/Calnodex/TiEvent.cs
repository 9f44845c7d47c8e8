/*
 * Plain holder for an event name with its Sender, Ctr and Value objects.
 */
using System.Windows.Forms;

namespace Calnodex
{
    public class TiEvent
    {
        public string EventName = "";
        public object Sender;
        public object Ctr;
        public object Value;
        public TiEvent() { }
    }
}

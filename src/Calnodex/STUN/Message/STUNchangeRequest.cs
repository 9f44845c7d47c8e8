/*
 * Holds the two flags of a change request, ChangeIP and ChangePort; both default to true, and the
 * two-argument constructor sets each one.
 */
using System.Net.Sockets;

namespace Calnodex.STUN.Message
{
    public class STUNChangeRequest
    {
        private bool _ChangeIP = true;
        private bool _ChangePort = true;

        public STUNChangeRequest() { }

        public STUNChangeRequest(bool changeIP, bool changePort)
        {
            _ChangeIP = changeIP;
            _ChangePort = changePort;
        }

        public bool ChangeIP
        {
            get { return _ChangeIP; }
            set { _ChangeIP = value; }
        }

        public bool ChangePort
        {
            get { return _ChangePort; }
            set { _ChangePort = value; }
        }

    }
}

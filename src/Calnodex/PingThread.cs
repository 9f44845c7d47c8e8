/*
 * Sends one ping to Host and writes the outcome into the Obj it was given. Time gets the round
 * trip in milliseconds, or -1 on failure. Host is always set, and Name is set only on success.
 * OnComplete is then raised with this object and that Obj. Ping takes the name from F.GetHostName,
 * while Ping1 runs its own DNS lookup and ignores lookup failures. An exception from Send
 * propagates, and in that case OnComplete is not raised.
 */
namespace Calnodex
{
    public class PingThread
    {
        private Obj value;
         private string Host = "";
         public PingThread(string host,Obj o)
        {
            Host = host;
            value = o;
        }
        public event SenderHandle OnComplete;
        public void Ping()
        {
            var pingSender = new System.Net.NetworkInformation.Ping();
            System.Net.NetworkInformation.PingReply reply = pingSender.Send(Host);
            pingSender.Dispose();

            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
            {   
                value.SetValue("Time",(int)reply.RoundtripTime);
                value.SetValue("Name", F.GetHostName(Host));
                value.SetValue("Host", Host);

            }
            else
            {
                // Name is not written on failure, so an Obj reused from an earlier success keeps
                // its old Name.
                value.SetValue("Time", -1);
                value.SetValue("Host", Host);
            }

            // Handlers run on whichever thread called Ping, not on a UI thread.
            if (OnComplete != null)
            {
                OnComplete(this, value);
            }
            
        }

        public void Ping1()
        {
            var pingSender = new System.Net.NetworkInformation.Ping();
            System.Net.NetworkInformation.PingReply reply = pingSender.Send(Host);
            pingSender.Dispose();

            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
            {
                value.SetValue("Time", (int)reply.RoundtripTime);
                value.SetValue("Host", Host);
                try
                {
                    System.Net.IPHostEntry hostEntr = System.Net.Dns.GetHostEntry(Host);
                    value.SetValue("Name", hostEntr.HostName);
                }
                catch {
 
                }

            }
            else
            {
                value.SetValue("Time", -1);
                value.SetValue("Host", Host);
            }

            if (OnComplete != null)
            {
                OnComplete(this, value);
            }
        }
    }
}

/*
 * Resolves Host through DNS and records the returned host name in F._HostNameCache under the
 * original host string. An existing entry is left untouched, and any lookup failure is swallowed,
 * so no entry is added.
 */
namespace Calnodex
{
    public class GetHostNameThread
    {
        private string Host = "";
        public GetHostNameThread(string host)
        {
            Host = host;
        }

        public void GetHost()
        {
            try
            {
                System.Net.IPHostEntry hostEntr = System.Net.Dns.GetHostEntry(Host);
                if (hostEntr != null)
                {
                    if (!F._HostNameCache.ContainsKey(Host))
                    {
                        F._HostNameCache.Add(Host, hostEntr.HostName);
                    }
                }

            }
            catch
            {

            }
        }
    }
}

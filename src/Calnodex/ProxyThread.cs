/*
 * Tests a proxy by downloading Url through Address:Port on a background thread and reports the
 * outcome through the MyJob state. Start spawns a thread that runs Run. Run builds a ProxyClient,
 * points it at the proxy and fetches the page. On success it sets Percent to 100 and Status to 4,
 * then sets IsDone; on any exception it stores the message in Info. Stop is meant to be called from
 * another thread and aborts the request the client holds, so the blocking download ends early.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Threading;


namespace Calnodex
{
    public class ProxyThread : MyJob
    {
        /// <summary>
        /// Kept in a field rather than a local so that Stop can reach the active request; every Run
        /// replaces it.
        /// </summary>
        private ProxyThread.ProxyClient wc;

        public override void Start()
        {
            this.MyThread = new Thread(new ThreadStart(this.Run));
            this.MyThread.Start();
        }

        public void Run()
        {
            this.wc = new ProxyThread.ProxyClient();
            try
            {
                this.IsRun = true;
                this.wc.Proxy = new WebProxy(this.Address, this.Port)
                {
                    Credentials = CredentialCache.DefaultNetworkCredentials,
                    BypassProxyOnLocal = false
                };
                // Blocks until the page arrives, the 5000 ms timeout set in GetWebRequest expires,
                // or Stop aborts the request; only reaching the next line counts as success.
                this.wc.DownloadString(this.Url);
                this.Percent = 100.0;
                this.Status = 4;
                this.IsDone = true;
            }
            catch (Exception ex)
            {
                this.Info = ex.Message;
            }
            finally
            {
                this.wc.Dispose();
            }
            // Set on every exit path, so callers polling IsDone see completion after a failure
            // too, with Info holding the reason.
            this.IsDone = true;
        }

        private class ProxyClient : WebClient
        {
            public WebRequest Request;

            public WebResponse Response;

            protected override WebRequest GetWebRequest(Uri uri)
            {
                this.Request = base.GetWebRequest(uri);
                this.Request.Timeout = 5000;
                return this.Request;
            }

            protected override WebResponse GetWebResponse(WebRequest request)
            {
                this.Response = base.GetWebResponse(request);
                return this.Response;
            }
        }

        public override void Stop()
        {
            try
            {
                if (this.wc != null)
                {
                    if (this.wc.Request != null)
                        this.wc.Request.Abort();
                        
                    this.wc.Dispose();
                }
                this.IsRun = false;
                this.MyThread = null;
            }
            catch
            {
                Console.WriteLine("ProxyThread error");
            }
        }

        public string Url = "https://www.youtube.com/t/contact_us/";

        public string Address = "";

        public int Port = 80;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calnodex;
using Calnodex.Net;
using Xunit;

namespace Calnodex.Tests
{
    public class NetworkTests
    {
        // A loopback server for one connection: it reads the request head, writes the answer in
        // pieces with a pause between them, and closes. Request holds what it read.
        private class OneShotServer : IDisposable
        {
            private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private Thread thread;
            public string Request = "";
            public int Port;

            public OneShotServer(params string[] pieces)
            {
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                thread = new Thread(() => Serve(pieces));
                thread.IsBackground = true;
                thread.Start();
            }

            private void Serve(string[] pieces)
            {
                try
                {
                    using (TcpClient c = listener.AcceptTcpClient())
                    {
                        NetworkStream s = c.GetStream();
                        Request = ReadHead(s);
                        foreach (string piece in pieces)
                        {
                            byte[] b = Encoding.ASCII.GetBytes(piece);
                            s.Write(b, 0, b.Length);
                            Thread.Sleep(150);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                listener.Stop();
                thread.Join(2000);
            }
        }

        private static string ReadHead(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0)
                {
                    break;
                }
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void WaitFor(Func<bool> done, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Thread.Sleep(20);
            }
        }

        // A job for MyJobs: it works for Work milliseconds on its own thread, counting how many
        // such jobs run at once.
        private class SleepJob : MyJob
        {
            public static int Working;
            public static int MaxRunning;
            public int Work;

            public override void Start()
            {
                base.Start();
                lock (typeof(SleepJob))
                {
                    Working++;
                    MaxRunning = Math.Max(MaxRunning, Working);
                }
                MyThread = new Thread(() =>
                {
                    Thread.Sleep(Work);
                    lock (typeof(SleepJob))
                    {
                        Working--;
                    }
                    IsRun = false;
                    IsDone = true;
                    Status = Done;
                });
                MyThread.IsBackground = true;
                MyThread.Start();
            }

            public override void Stop()
            {
                IsRun = false;
            }
        }

        [Fact]
        public void MyJobsRunsTwoAtATimeRaisesOnDoneOnceEachAndEndsTimedOutJob()
        {
            SleepJob.Working = 0;
            SleepJob.MaxRunning = 0;
            MyJobs jobs = new MyJobs();
            List<MyJob> done = new List<MyJob>();
            jobs.OnDone += (s, j) => { lock (done) { done.Add((MyJob)j); } };
            for (int i = 0; i < 3; i++)
            {
                jobs.Jobs.Add(new SleepJob { Work = 300 });
            }
            SleepJob stuck = new SleepJob { Work = 60000, Live = 1500 };
            jobs.Jobs.Add(stuck);
            jobs.Start();
            WaitFor(() => !jobs.MyThread.IsAlive, 15000);
            Assert.False(jobs.MyThread.IsAlive);
            Assert.Empty(jobs.Jobs);
            Assert.Equal(2, SleepJob.MaxRunning);
            Assert.Equal(3, done.Count);
            Assert.DoesNotContain(stuck, done);
            Assert.False(stuck.IsRun);
        }

        [Fact]
        public void HttpGetDataReadsBodyInPiecesWithProgressAndRegistersNothing()
        {
            string body = new string('a', 3000) + new string('b', 3000);
            using (OneShotServer server = new OneShotServer(
                "HTTP/1.1 200 OK\r\nContent-Length: 6000\r\n\r\n" + body.Substring(0, 3000), body.Substring(3000)))
            {
                Http http = new Http();
                int events = 0;
                http.DataReceiving += (s, d) => { events++; };
                byte[] data = http.GetData("http://127.0.0.1:" + server.Port + "/file.txt?x=1", "");
                Assert.Equal(body, Encoding.ASCII.GetString(data));
                Assert.StartsWith("GET /file.txt?x=1 HTTP/1.1", server.Request);
                Assert.True(events >= 1);
                Assert.Equal(100, http.Percent);
                Assert.Equal(MyJob.Done, http.Status);
                Assert.True(((MyJob)http).IsDone);
            }
        }

        [Fact]
        public void HttpGetDataReturnsABodyKeptInAFileAndEndsWhenTheServerClosesEarly()
        {
            using (OneShotServer server = new OneShotServer("HTTP/1.1 200 OK\r\nContent-Length: 1100000\r\n\r\n", new string('x', 1100000)))
            {
                Http http = new Http();
                byte[] data = http.GetData("http://127.0.0.1:" + server.Port + "/big", "");
                File.Delete(http.FileName);
                Assert.Equal(1100000, data == null ? 0 : data.Length);
            }
            // A download saved under its quoted Content-Disposition name.
            using (OneShotServer server = new OneShotServer("HTTP/1.1 200 OK\r\nContent-Length: 3\r\nContent-Disposition: attachment; filename=\"n_1.txt\"; filename*=UTF-8''n%C3%A91.txt\r\n\r\nabc"))
            {
                Http http = new Http();
                http.IsOutputFile = true;
                byte[] data = http.GetData("http://127.0.0.1:" + server.Port + "/d", "");
                File.Delete(http.FileName);
                Assert.Equal("n_1.txt", http.FileName.Substring(http.FileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1));
                Assert.Equal("abc", data == null ? null : Encoding.ASCII.GetString(data));
            }
            // Fewer bytes than the declared length, kept in memory and kept in a file.
            foreach (int length in new int[] { 100, 1100000 })
            {
                using (OneShotServer server = new OneShotServer("HTTP/1.1 200 OK\r\nContent-Length: " + length + "\r\n\r\nabc"))
                {
                    Http http = new Http();
                    System.Threading.Tasks.Task t = System.Threading.Tasks.Task.Run(() => http.GetData("http://127.0.0.1:" + server.Port + "/", ""));
                    Assert.True(t.Wait(10000));
                    Assert.Equal(MyJob.TimeOut, http.Status);
                    if (http.FileName.Length > 0) File.Delete(http.FileName);
                }
            }
        }

        [Fact]
        public void HttpGetJoinsChunksThatArriveTogetherAndSplitSizeLines()
        {
            // Two chunks in one piece, then a size line cut in the middle.
            using (OneShotServer server = new OneShotServer(
                "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nHello\r\n7\r\n, world\r\n1",
                "0\r\n0123456789abcdef\r\n0\r\n\r\n"))
            {
                Http http = new Http();
                byte[] got = null;
                http.DataReceived += (s, d) => { got = d; };
                http.GET("http://127.0.0.1:" + server.Port + "/", "");
                WaitFor(() => got != null || http.Status == MyJob.TimeOut, 5000);
                Assert.Equal("Hello, world0123456789abcdef", got == null ? null : Encoding.ASCII.GetString(got));
                Assert.Equal(MyJob.Done, http.Status);
            }
        }

        [Fact]
        public void ProxyServerTunnelsConnectToLoopbackServerAndEndsWithIt()
        {
            ProxyServer proxy = new ProxyServer();
            proxy.Port = FreePort();
            using (OneShotServer server = new OneShotServer("HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\npong"))
            {
                proxy.Start();
                try
                {
                    using (TcpClient c = new TcpClient())
                    {
                        WaitFor(() => { try { c.Connect(IPAddress.Loopback, proxy.Port); return true; } catch (SocketException) { return false; } }, 3000);
                        NetworkStream s = c.GetStream();
                        s.ReadTimeout = 5000;
                        byte[] connect = Encoding.ASCII.GetBytes("CONNECT 127.0.0.1:" + server.Port + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                        s.Write(connect, 0, connect.Length);
                        Assert.Equal("HTTP/1.1 200 OK\r\n\r\n", ReadHead(s));
                        byte[] get = Encoding.ASCII.GetBytes("GET /ping HTTP/1.1\r\n\r\n");
                        s.Write(get, 0, get.Length);
                        // The server's answer, then the end of the stream once the server closes.
                        string answer = new StreamReader(s).ReadToEnd();
                        Assert.EndsWith("\r\n\r\npong", answer);
                    }
                    WaitFor(() => proxy.Connect.Count == 0, 3000);
                    Assert.StartsWith("GET /ping HTTP/1.1", server.Request);
                    Assert.Empty(proxy.Connect);
                }
                finally
                {
                    proxy.Stop();
                }
            }
        }

        // The proxy is a loopback server that answers the request itself. The page is named by this
        // machine's name, since WebClient never sends a loopback address through a proxy.
        [Fact]
        public void ProxyThreadAndProxyCheckerFetchTheSetPageThroughTheProxy()
        {
            string oldUrl = CF.ProxyCheckUrl;
            string page = "http://" + Dns.GetHostName() + ":9/";
            try
            {
                CF.ProxyCheckUrl = page + "check";
                using (OneShotServer proxy = new OneShotServer("HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\nlive"))
                {
                    ProxyThread job = new ProxyThread { Address = "127.0.0.1", Port = proxy.Port, Url = page + "page" };
                    job.Start();
                    WaitFor(() => job.IsDone, 8000);
                    Assert.Equal(4, job.Status);
                    Assert.Equal(100, job.Percent);
                    Assert.StartsWith("GET " + page + "page HTTP/1.1", proxy.Request);
                }
                using (OneShotServer proxy = new OneShotServer("HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\nlive"))
                {
                    ProxyChecker checker = new ProxyChecker("127.0.0.1", proxy.Port);
                    checker.Target = new Obj("p");
                    object result = null;
                    checker.OnChecked += (s, ok) => { result = ok; };
                    checker.Check();
                    WaitFor(() => result != null, 8000);
                    Assert.Equal(true, result);
                    Assert.Equal("Live", checker.Status);
                    Assert.Equal("Live", checker.Target.GetValue("status"));
                    Assert.StartsWith("GET " + page + "check HTTP/1.1", proxy.Request);
                }
                // No proxy on the port: the job ends with the reason, not with success.
                ProxyThread failing = new ProxyThread { Address = "127.0.0.1", Port = FreePort(), Url = page + "page" };
                failing.Start();
                WaitFor(() => failing.IsDone, 8000);
                Assert.True(failing.IsDone);
                Assert.NotEqual(4, failing.Status);
                Assert.NotEqual("", failing.Info);
            }
            finally
            {
                CF.ProxyCheckUrl = oldUrl;
            }
        }

        // An RTSP-style server that answers each request after a pause, noting for each request
        // whether nothing more had come before its answer went out.
        private static List<string> ServeRtsp(TcpListener listener, int count, List<bool> inOrder)
        {
            List<string> got = new List<string>();
            using (TcpClient c = listener.AcceptTcpClient())
            {
                NetworkStream s = c.GetStream();
                s.ReadTimeout = 8000;
                for (int i = 0; i < count; i++)
                {
                    string req = ReadHead(s);
                    got.Add(req);
                    Thread.Sleep(300);
                    inOrder.Add(c.Available == 0);
                    string cseq = req.Substring(req.IndexOf("CSeq: ") + 6).Split('\r')[0];
                    byte[] reply = Encoding.ASCII.GetBytes("RTSP/1.0 200 OK\r\nCSeq: " + cseq + "\r\n\r\n");
                    s.Write(reply, 0, reply.Length);
                }
                Thread.Sleep(300);
            }
            return got;
        }

        [Fact]
        public void RtspHandleAndConnectServerSendOneNumberedRequestAtATime()
        {
            for (int round = 0; round < 2; round++)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                List<bool> inOrder = new List<bool>();
                List<string> got = null;
                Thread server = new Thread(() => { got = ServeRtsp(listener, 2, inOrder); });
                server.IsBackground = true;
                server.Start();
                NetService service;
                if (round == 0)
                {
                    RtspHandle h = new RtspHandle("127.0.0.1:" + port);
                    service = h.Service;
                    h.Options("rtsp://127.0.0.1/a");
                    h.Descibe("rtsp://127.0.0.1/a");
                }
                else
                {
                    // Given only a port, the address is CF.LocalIP: this machine.
                    ConnectServer h = new ConnectServer(port);
                    service = h.Service;
                    h.Options("rtsp://127.0.0.1/a");
                    h.Descibe("rtsp://127.0.0.1/a");
                }
                server.Join(10000);
                service.Stop();
                service.UnRegister();
                listener.Stop();
                Assert.Equal(2, got.Count);
                Assert.StartsWith("OPTIONS rtsp://127.0.0.1/a RTSP/1.0\r\nCSeq: 1\r\n", got[0]);
                Assert.StartsWith("DESCRIBE rtsp://127.0.0.1/a RTSP/1.0\r\nCSeq: 2\r\n", got[1]);
                Assert.Equal(new List<bool> { true, true }, inOrder);
            }
        }

        private static void Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit(10000);
            }
        }

        // Debian's POP3 server (dovecot-pop3d) in the foreground on a loopback port, serving the
        // maildir dir/mail to the user bob with the password secret.
        private static Process StartDovecot(string dir, int port)
        {
            File.WriteAllText(Path.Combine(dir, "users"), "bob:{PLAIN}secret\n");
            File.WriteAllText(Path.Combine(dir, "dovecot.conf"),
                "protocols = pop3\nlisten = 127.0.0.1\nbase_dir = " + dir + "/run\nstate_dir = " + dir + "/state\n"
                + "ssl = no\ndisable_plaintext_auth = no\nfirst_valid_uid = 1\nlog_path = " + dir + "/log\n"
                + "default_internal_user = dovecot\ndefault_login_user = dovenull\n"
                + "passdb {\n  driver = passwd-file\n  args = " + dir + "/users\n}\n"
                + "userdb {\n  driver = static\n  args = uid=dovecot gid=dovecot home=" + dir + "\n}\n"
                + "mail_location = maildir:" + dir + "/mail\n"
                + "service pop3-login {\n  inet_listener pop3 {\n    port = " + port + "\n  }\n  inet_listener pop3s {\n    port = 0\n  }\n}\n");
            Run("chmod", "-R a+rwx \"" + dir + "\"");
            Run("chown", "-R dovecot:dovecot \"" + dir + "/mail\"");
            Process server = Process.Start(new ProcessStartInfo("/usr/sbin/dovecot", "-F -c \"" + dir + "/dovecot.conf\"") { UseShellExecute = false });
            WaitFor(() =>
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 10000);
            return server;
        }

        [Fact]
        public void PopClientListsMailAndSavesEveryAttachmentOfAMessage()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pop-" + Guid.NewGuid().ToString("N"));
            string mail = Path.Combine(dir, "mail");
            Directory.CreateDirectory(Path.Combine(mail, "cur"));
            Directory.CreateDirectory(Path.Combine(mail, "tmp"));
            Directory.CreateDirectory(Path.Combine(mail, "new"));
            File.WriteAllText(Path.Combine(mail, "new", "1.eml"),
                "Received: from a; Mon, 1 Jun 2026 10:00:00 -0700 (PDT)\r\nFrom: Ann <ann@example.org>\r\nTo: bob@example.org\r\nSubject: =?utf-8?b?SMOgIE7hu5lp?=\r\n\r\nPlain note\r\n.\r\n");
            File.WriteAllText(Path.Combine(mail, "new", "2.eml"),
                "From: Cy <cy@example.org>\r\nTo: bob@example.org\r\nSubject: Files\r\nContent-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n"
                + "--XX\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nSee files=\r\n"
                + "--XX\r\nContent-Type: text/plain; name=\"a.txt\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes("first")) + "\r\n"
                + "--XX\r\nContent-Type: text/plain; name=\"b.txt\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes("second")) + "\r\n"
                + "--XX--\r\n");
            long size1 = new FileInfo(Path.Combine(mail, "new", "1.eml")).Length;
            string oldHost = CF.POPHost;
            int oldPort = CF.POPPort;
            string oldCwd = Environment.CurrentDirectory;
            CF.POPHost = "127.0.0.1";
            CF.POPPort = FreePort();
            Process server = StartDovecot(dir, CF.POPPort);
            PopClient pop = null;
            try
            {
                pop = new PopClient(CF.POPHost, CF.POPPort, false, "bob", "secret");
                Assert.Contains(pop, Cache.MyJobs);
                pop.Connect();
                Objs mails = pop.Fetch();
                Assert.Equal(2, mails.Count);
                Assert.Equal("Hà Nội", mails[0].GetValue("Subject"));
                Assert.Equal("Ann <ann@example.org>", mails[0].GetValue("From"));
                Assert.Equal("bob@example.org", mails[0].GetValue("To"));
                Assert.Equal(size1, Convert.ToInt64(mails[0].GetValue("Size")));
                Assert.Equal(new DateTime(2026, 6, 1, 17, 0, 0), mails[0].GetValue("Date"));
                Assert.Equal("Files", mails[1].GetValue("Subject"));
                Assert.Equal(DateTime.MinValue, mails[1].GetValue("Date"));

                Environment.CurrentDirectory = dir;
                pop.ReadMessage(2);
                pop.GetAllAttachment();
                Assert.Equal("first", File.ReadAllText(Path.Combine(dir, "a.txt")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(dir, "b.txt")));
                // A plain message read next shows its own body and has no attachments.
                File.Delete(Path.Combine(dir, "a.txt"));
                StringWriter shown = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(shown);
                try
                {
                    pop.ReadMessage(1);
                }
                finally
                {
                    Console.SetOut(console);
                }
                pop.GetAllAttachment();
                Assert.Contains("Plain note", shown.ToString());
                Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
            }
            finally
            {
                Environment.CurrentDirectory = oldCwd;
                if (pop != null)
                {
                    pop.UnRegister();
                }
                CF.POPHost = oldHost;
                CF.POPPort = oldPort;
                server.Kill();
                server.WaitForExit(5000);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PingHostNameAndLocalPortsOnThisMachine()
        {
            Obj o = new Obj("ping");
            PingThread ping = new PingThread("127.0.0.1", o);
            object reported = null;
            ping.OnComplete += (s, v) => { reported = v; };
            ping.Ping();
            Assert.Same(o, reported);
            Assert.True((int)o.GetValue("Time") >= 0);
            Assert.Equal("127.0.0.1", o.GetValue("Host"));

            lock (F._HostNameCache)
            {
                F._HostNameCache.Remove("127.0.0.1");
            }
            new GetHostNameThread("127.0.0.1").GetHost();
            Assert.Equal(Dns.GetHostEntry("127.0.0.1").HostName, F._HostNameCache["127.0.0.1"]);

            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                int port = ((IPEndPoint)taken.LocalEndpoint).Port;
                int next = NetFuntion.NextOpenTcpPort(port, port + 50);
                Assert.True(next > port && next <= port + 50);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), NetFuntion.GetEndPoint(port));
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), NetFuntion.GetEndPoint(":" + port));

                Objs tcp = OpenPort.ShowActiveTcpPort();
                Obj row = tcp.Find(r => Convert.ToInt32(r.GetValue("Port1")) == port);
                Assert.NotNull(row);
                Assert.Equal("127.0.0.1", row.GetValue("Local"));
                Assert.Equal("LISTEN", row.GetValue("State"));
                Assert.Equal((uint)Process.GetCurrentProcess().Id, row.GetValue("PID"));
            }
            finally
            {
                taken.Stop();
            }
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                Objs rows = OpenPort.ShowActiveUdpPort();
                Assert.Contains(rows, r => Convert.ToInt32(r.GetValue("Port")) == port && (uint)r.GetValue("PID") == (uint)Process.GetCurrentProcess().Id);
            }
        }

        [Fact]
        public void MyQueueRunsEachLineAsScriptAndMessagesAppendGivesTheRestFromATrack()
        {
            MyQueue q = new MyQueue();
            object scope = F.Current;
            q.Update("a:From=\"ann\";Content=\"hi\"\nb:From=\"bob\";Content=\"yo\"\n");
            Assert.Same(scope, F.Current);
            Assert.Equal(2, q.CheckLast());
            Assert.Equal("bob", q.Messages[1].From);
            Assert.StartsWith("1: From=bob Content=yo Last=", q.GetFrom(1));

            MessagesAppend m = new MessagesAppend();
            m.Code = "k";
            m.Add("ann", "one ");
            m.Add("bob", "two ");
            m.Add("cy", "three");
            Assert.Equal("two three", m.Get(2));
            Assert.Equal("bob", m.GetSource(2));
            Assert.Equal(4, m.GetTrack());
            Assert.Equal("Error", m.Reset("x"));
            Assert.Equal("OK", m.Reset("k"));
            Assert.Equal("", m.Get(0));
            Assert.Equal(1, m.GetTrack());
        }

        [Fact]
        public void MyStreamPlaysBackAFrameWhereItWasDrawn()
        {
            string file = Path.Combine(Path.GetTempPath(), "frames-" + Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                MyStream rec = new MyStream(file, 80, 60);
                Bitmap red = new Bitmap(10, 10);
                using (Graphics g = Graphics.FromImage(red))
                {
                    g.Clear(Color.Red);
                }
                rec.AddFrame(red, 20, 30);
                MyStream play = new MyStream(file, 80, 60);
                Bitmap frame = (Bitmap)play.NextFrame();
                Assert.Equal(Color.Red.ToArgb(), frame.GetPixel(25, 35).ToArgb());
                Assert.Same(frame, play.NextFrame());
                Assert.NotEqual(Color.Red.ToArgb(), frame.GetPixel(15, 25).ToArgb());
                // A stream emptied by DeleleAll opens again.
                play.DeleleAll();
                new MyStream(file, 80, 60);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

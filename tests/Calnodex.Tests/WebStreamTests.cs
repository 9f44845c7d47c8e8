using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Calnodex;
using Xunit;

namespace Calnodex.Tests
{
    // Uploads, WebSocket, events, live streams and HTTPS through a real WebBase on a loopback port.
    public class WebStreamTests : IClassFixture<WebServerFixture>
    {
        WebServerFixture web;

        public WebStreamTests(WebServerFixture fixture)
        {
            web = fixture;
        }

        int Port
        {
            get { return new Uri(web.Url).Port; }
        }

        // Sends raw bytes and reads the reply until the server closes or goes quiet.
        string Raw(byte[] request)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream s = c.GetStream();
                s.Write(request, 0, request.Length);
                return ReadQuiet(s, 1500);
            }
        }

        static string ReadQuiet(NetworkStream s, int quiet)
        {
            MemoryStream ms = new MemoryStream();
            byte[] b = new byte[8192];
            s.ReadTimeout = quiet;
            try
            {
                for (int i = 0; i < 1000; i++)
                {
                    int n = s.Read(b, 0, b.Length);
                    if (n <= 0)
                    {
                        break;
                    }
                    ms.Write(b, 0, n);
                }
            }
            catch (IOException)
            {
            }
            return Encoding.GetEncoding(28591).GetString(ms.ToArray());
        }

        byte[] Multipart(string url, string fields, string file, string content)
        {
            StringBuilder body = new StringBuilder();
            foreach (string kv in fields.Split('&'))
            {
                string[] p = kv.Split('=');
                body.Append("--XyZ\r\nContent-Disposition: form-data; name=\"" + p[0] + "\"\r\n\r\n" + p[1] + "\r\n");
            }
            body.Append("--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + file + "\"\r\nContent-Type: application/octet-stream\r\n\r\n" + content + "\r\n--XyZ--\r\n");
            byte[] b = Encoding.GetEncoding(28591).GetBytes(body.ToString());
            string head = "POST /" + url + " HTTP/1.1\r\nHost: 127.0.0.1\r\nCookie: session=" + web.Key + "\r\nContent-Type: multipart/form-data; boundary=XyZ\r\nContent-Length: " + b.Length + "\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            byte[] all = new byte[h.Length + b.Length];
            h.CopyTo(all, 0);
            b.CopyTo(all, h.Length);
            return all;
        }

        // A multipart upload lands in the url's folder under the server's root; mode=stream
        // prefixes the user's name.
        [Fact]
        public void MultipartUploadAndStream()
        {
            string r = Raw(Multipart("sub", "mode=upload", "up.txt", "file body"));
            Assert.Contains("Uploaded up.txt", r);
            Assert.Equal("file body", File.ReadAllText(Path.Combine(web.Root, "sub", "up.txt")));
            Assert.Contains("Uploaded", Raw(Multipart("", "mode=upload&path=sub", "up.txt", "second")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(web.Root, "sub", "up (1).txt")));
            Assert.Contains("200 OK", Raw(Multipart("", "mode=stream&path=sub", "s.bin", "streamed")));
            Assert.Equal("streamed", File.ReadAllText(Path.Combine(web.Root, "sub", "ann-s.bin")));
            Assert.Contains("not allow", Raw(Multipart("", "mode=upload&path=../x", "e.txt", "e")));
            // Without an upload mode the file parts reach WebFunc.Upload as the request's Childs.
            Assert.Contains("Upload w.txt;", Raw(Multipart("sub?mode=upload", "a=b", "w.txt", "whole")));
            Assert.Equal("whole", File.ReadAllText(Path.Combine(web.Root, "sub", "w.txt")));
            Assert.Contains("Upload r.txt;", Raw(Multipart("?mode=upload", "a=b", "r.txt", "root")));
            Assert.Equal("root", File.ReadAllText(Path.Combine(web.Root, "r.txt")));
            // A client that closes before the whole body is sent gets no reply, and the server lets go.
            byte[] cut = Multipart("sub", "mode=upload", "cut.txt", "partial");
            using (TcpClient c = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream s = c.GetStream();
                s.Write(cut, 0, cut.Length - 15);
                c.Client.Shutdown(SocketShutdown.Send);
                s.ReadTimeout = 8000;
                Assert.Equal(0, s.Read(new byte[100], 0, 100));
            }
        }

        // A file whose closing boundary straddles the first 4096-byte read, or whose
        // CRLF before it ends that read or is split by it, arrives byte for byte, by mode=upload and
        // by WebFunc.Upload.
        [Fact]
        public void UploadAcrossReadsArrivesIntact()
        {
            foreach (string url in new string[] { "sub", "sub?mode=upload" })
            {
                string fields = url == "sub" ? "mode=upload" : "a=b";
                // The file's bytes begin 11 bytes ("\r\n--XyZ--\r\n") before the end of an empty one.
                int start = Multipart(url, fields, "n.bin", "").Length - 11;
                foreach (int end in new int[] { 4091, 4094, 4095 })
                {
                    StringBuilder c = new StringBuilder();
                    for (int i = start; i < end; i++)
                    {
                        c.Append((char)(i * 7 % 256));
                    }
                    Raw(Multipart(url, fields, "n.bin", c.ToString()));
                    Assert.Equal(Encoding.GetEncoding(28591).GetBytes(c.ToString()), File.ReadAllBytes(Path.Combine(web.Root, "sub", "n.bin")));
                }
            }
        }

        // A field whose value or closing boundary the first 4096-byte read ends inside
        // arrives whole, and the parse goes on to the mode and path fields after it.
        [Fact]
        public void FieldAcrossReadsArrivesWhole()
        {
            string s = Encoding.GetEncoding(28591).GetString(Multipart("", "t=&mode=upload&path=sub", "f.txt", "x"));
            int start = s.IndexOf("\"t\"\r\n\r\n") + 7;
            foreach (int end in new int[] { 4090, 4095, 4200 })
            {
                Raw(Multipart("", "t=" + new string('x', end - start) + "&mode=upload&path=sub", "f" + end + ".txt", "x"));
                Assert.Equal("x", File.ReadAllText(Path.Combine(web.Root, "sub", "f" + end + ".txt")));
            }
        }

        // WebFunc's SaveFile and AppendFile on an existing file, PostImage from a data URL.
        [Fact]
        public void SaveAppendAndPostImage()
        {
            File.WriteAllText(Path.Combine(web.Root, "e.txt"), "old");
            Assert.Equal("Save e.txt OK", WebTests.Call(web, "POST", "e.txt?mode=update", "content=new", web.Key).Body);
            WebTests.Call(web, "POST", "e.txt?mode=append", "content=more", web.Key);
            Assert.StartsWith("new\r\nmore", File.ReadAllText(Path.Combine(web.Root, "e.txt")));
            // Without a login neither writes.
            Assert.Equal("", WebTests.Call(web, "POST", "e.txt?mode=update", "content=x", null).Body);
            WebTests.Call(web, "POST", "e.txt?mode=append", "content=y", null);
            Assert.StartsWith("new\r\nmore", File.ReadAllText(Path.Combine(web.Root, "e.txt")));
            // Header names are matched whatever their case.
            Assert.EndsWith("Save e.txt OK", Raw(Encoding.ASCII.GetBytes("POST /e.txt?mode=update HTTP/1.1\r\nhost: x\r\ncookie: session=" + web.Key + "\r\ncontent-length: 9\r\n\r\ncontent=l")));
            Assert.Equal("url not found", WebTests.Call(web, "POST", "nofile.txt?mode=update", "content=x", web.Key).Body);
            string png = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(web.Root, "p.png")));
            string saved = WebTests.Call(web, "POST", "func/PostImage", "data=" + Uri.EscapeDataString(png), web.Key).Body;
            Assert.EndsWith(".png", saved);
            Assert.Equal(File.ReadAllBytes(Path.Combine(web.Root, "p.png")), File.ReadAllBytes(saved.Replace('\\', '/')));
        }

        NetworkStream WsOpen(TcpClient c)
        {
            NetworkStream s = c.GetStream();
            byte[] h = Encoding.ASCII.GetBytes("GET /ws HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            s.Write(h, 0, h.Length);
            StringBuilder sb = new StringBuilder();
            s.ReadTimeout = 3000;
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                sb.Append((char)s.ReadByte());
            }
            Assert.Contains("101 Switching Protocols", sb.ToString());
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", sb.ToString());
            return s;
        }

        static void WsSend(Stream s, int opcode, string text)
        {
            byte[] p = Encoding.UTF8.GetBytes(text);
            byte[] mask = new byte[] { 1, 2, 3, 4 };
            MemoryStream f = new MemoryStream();
            f.WriteByte((byte)(0x80 | opcode));
            f.WriteByte((byte)(0x80 | p.Length));
            f.Write(mask, 0, 4);
            for (int i = 0; i < p.Length; i++)
            {
                f.WriteByte((byte)(p[i] ^ mask[i % 4]));
            }
            s.Write(f.ToArray(), 0, (int)f.Length);
            Thread.Sleep(150);
        }

        // One server frame as "opcode:payload", or null when none comes in time.
        static string WsRead(NetworkStream s)
        {
            s.ReadTimeout = 1500;
            try
            {
                int b0 = s.ReadByte();
                if (b0 < 0)
                {
                    return null;
                }
                int len = s.ReadByte() & 0x7f;
                if (len == 126)
                {
                    len = (s.ReadByte() << 8) | s.ReadByte();
                }
                byte[] p = new byte[len];
                int got = 0;
                while (got < len)
                {
                    got += s.Read(p, got, len - got);
                }
                return (b0 & 0xf) + ":" + Encoding.UTF8.GetString(p);
            }
            catch (IOException)
            {
                return null;
            }
        }

        // The handshake, #session=, echo, relay to a user, a room and the channel, ping and
        // close; the login made by #session= holds over the frames after it.
        [Fact]
        public void WebSocketSessionRelayPingClose()
        {
            using (TcpClient ca = new TcpClient("127.0.0.1", Port))
            using (TcpClient cb = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream a = WsOpen(ca);
                NetworkStream b = WsOpen(cb);
                WsSend(a, 1, "#session=" + web.Key);
                Assert.StartsWith("1:#{\"user\":\"ann\",\"id\":\"sellanex", WsRead(a));
                WsSend(b, 1, "#session=" + web.Key);
                WsRead(b);
                WsSend(a, 1, "plain");
                Assert.Equal("1:plain", WsRead(a));
                WsSend(a, 1, "#room=r1");
                WsSend(b, 1, "#room=r2");
                WsSend(a, 1, "{\"room\":\"r2\",\"m\":2}");
                Assert.Contains("\"from\":\"ann\"", WsRead(b));
                Assert.Null(WsRead(a));
                WsSend(b, 1, "{\"to\":\"ann\",\"m\":3}");
                Assert.Contains("\"m\":3", WsRead(a));
                Assert.Contains("\"m\":3", WsRead(b));
                WsSend(b, 1, "#channel=c2");
                WsSend(a, 1, "{\"m\":4}");
                Assert.Equal("1:{\"m\":4}", WsRead(a));
                Assert.Null(WsRead(b));
                WsSend(a, 9, "pi");
                Assert.Equal("10:pi", WsRead(a));
                WsSend(a, 8, "\u0003");
                Assert.Null(WsRead(a));
                Assert.False(web.Server.Server.ConnectionWS.Count > 1);
            }
        }

        // Frames that arrive in one read are each handled (echoed); a partial one
        // waits for the rest in the next read.
        [Fact]
        public void WebSocketFramesInOneRead()
        {
            using (TcpClient c = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream s = WsOpen(c);
                MemoryStream f = new MemoryStream();
                WsSend(f, 1, "one");
                WsSend(f, 1, "two");
                WsSend(f, 1, "three");
                s.Write(f.ToArray(), 0, (int)f.Length - 3);
                Thread.Sleep(150);
                s.Write(f.ToArray(), (int)f.Length - 3, 3);
                Assert.Equal("1:one", WsRead(s));
                Assert.Equal("1:two", WsRead(s));
                Assert.Equal("1:three", WsRead(s));
            }
        }

        // /handle/HandleEvent: a POST fire reaches a waiting long-poll and the queue;
        // url=chat appends to the chat file; no session gets "logout".
        [Fact]
        public void EventLongPollFireAndChat()
        {
            WebTests.Call(web, "GET", "handle/HandleEvent", null, web.Key);
            string got = null;
            Thread t = new Thread(delegate () { got = WebTests.Call(web, "GET", "handle/HandleEvent", null, web.Key).Body; });
            t.Start();
            Thread.Sleep(400);
            Assert.Equal("ok", WebTests.Call(web, "POST", "handle/HandleEvent", "to=&content=hi", web.Key).Body);
            Assert.True(t.Join(5000));
            Assert.Equal("ann:hi\u001E", got);
            WebTests.Call(web, "POST", "handle/HandleEvent", "to=-&s=me&content=all", web.Key);
            Assert.Equal("-me:all\u001E", WebTests.Call(web, "GET", "handle/HandleEvent", null, web.Key).Body);
            WebTests.Call(web, "POST", "handle/HandleEvent", "to=bob&url=chat&content=yo", web.Key);
            Assert.EndsWith("ann:yo\r\n", File.ReadAllText(Path.Combine(web.Root, "Chat", "ann-bob.txt")));
        }

        // The AppHandle layer through template tags: a login into the Session pool, a fire
        // and the event log read from track -1, a chat session, Listen and Chat, and the jsrun page.
        [Fact]
        public void AppHandleLoginFireEventChat()
        {
            // The jsrun page is a resource of the program's folder.
            string oldPath = CF.Path;
            CF.Path = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            try
            {
                foreach (string n in new string[] { "HandleRegister", "HandleLogin", "HandleFire", "HandleEvent", "SendChat", "Listen", "Chat" })
                {
                    File.WriteAllText(Path.Combine(web.Root, "Resource", n + ".html"), "{void#" + n + "}");
                }
                WebTests.Call(web, "POST", "app/HandleRegister.html", "username=dan&password=d1", null);
                // A second address with the same name before '@' would take the same ID.
                WebTests.Call(web, "POST", "app/HandleRegister.html", "username=fay%40x.com&password=f1", null);
                Assert.Contains("'/register'", WebTests.Call(web, "POST", "app/HandleRegister.html", "username=fay%40y.com&password=f2", null).Body);
                string page = WebTests.Call(web, "POST", "app/HandleLogin.html", "username=dan&password=d1", null).Body;
                Assert.Contains("<script>setCookie('session','", page);
                string k = page.Substring(page.IndexOf("session','") + 10);
                k = k.Substring(0, k.IndexOf('\''));
                Assert.True(Session.SessionPool.ContainsKey(k));
                // A void tag's method sends its own reply ahead of the page.
                Assert.StartsWith("OK", WebTests.Call(web, "POST", "app/HandleFire.html", "content=ping", k).Body);
                Assert.StartsWith(":1\u001Eping\u001E", WebTests.Call(web, "GET", "app/HandleEvent.html?t=-1", null, k).Body);
                Assert.StartsWith("OK", WebTests.Call(web, "POST", "app/SendChat.html", "username=dan&content=hey", k).Body);
                // Listen and Chat join the key's shared Action, made by the first
                // (a guest) and found by dan, so dan's update and chat reach both.
                string g = WebTests.Call(web, "POST", "app/HandleLogin.html", "guest=1&username=eve", null).Body;
                g = g.Substring(g.IndexOf("session','") + 10);
                g = g.Substring(0, g.IndexOf('\''));
                WebTests.Call(web, "POST", "app/Listen.html", "key=room", g);
                WebTests.Call(web, "POST", "app/Listen.html", "key=room^2&content=s1", k);
                WebTests.Call(web, "POST", "app/Chat.html", "key=room&content=hello", k);
                string ev = WebTests.Call(web, "GET", "app/HandleEvent.html?t=1", null, k).Body;
                Assert.Contains("listen:{\"name\":\"chat.dan\"", ev);
                Assert.Contains("\u001Eupdate:s1\u001Echat:{\"from\":\"dan\", \"content\":\"hello\"}\u001E", ev);
                Assert.Contains("\u001Eupdate:s1\u001Echat:{\"from\":\"dan\", \"content\":\"hello\"}\u001E", WebTests.Call(web, "GET", "app/HandleEvent.html?t=-1", null, g).Body);
            }
            finally
            {
                CF.Path = oldPath;
            }
        }

        // A webm pushed in a multipart post is listed, served live as <user>.webm with the
        // EBML header first, and saved into the root.
        [Fact]
        public void LiveWebmPushGetSave()
        {
            byte[] webm = new byte[] { 0x1A, 0x45, 0xDF, 0xA3, 0x87, 0x42, 0x82, 0x84, 0x77, 0x65, 0x62, 0x6D,
                0x18, 0x53, 0x80, 0x67, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
                0x1F, 0x43, 0xB6, 0x75, 0x8A, 0xE7, 0x81, 0x00, 0xA3, 0x85, 0x81, 0x00, 0x00, 0x80, 0xAA };
            string r = Raw(Multipart("func/PushStream", "a=b", "blob", Encoding.GetEncoding(28591).GetString(webm)));
            Assert.EndsWith("OK", r);
            Assert.Equal("ann", WebTests.Call(web, "GET", "func/Webms", null, null).Body);
            using (TcpClient c = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream s = c.GetStream();
                byte[] g = Encoding.ASCII.GetBytes("GET /ann.webm HTTP/1.1\r\nHost: x\r\n\r\n");
                s.Write(g, 0, g.Length);
                string live = ReadQuiet(s, 1000);
                Assert.Contains("video/webm", live);
                Assert.Contains(Encoding.GetEncoding(28591).GetString(webm, 0, 12), live);
                // The cluster's one-byte timecode goes out as the viewer's own, 0.
                Assert.Contains(Encoding.GetEncoding(28591).GetString(webm, 24, 8), live, StringComparison.Ordinal);
            }
            string saved = WebTests.Call(web, "POST", "func/SaveStream", "save=yes", web.Key).Body;
            byte[] file = File.ReadAllBytes(Path.Combine(web.Root, saved.Substring(5)));
            Assert.Equal(0x1A, file[0]);
            Assert.Equal("", WebTests.Call(web, "GET", "func/Webms", null, null).Body);
        }

        // Chunks from Chrome after the first start with a block; one that holds a new cluster is
        // split there.
        [Fact]
        public void LiveWebmChromeChunksSplitAtClusters()
        {
            byte[] head = { 0x1A, 0x45, 0xDF, 0xA3, 0x87, 0x42, 0x82, 0x84, 0x77, 0x65, 0x62, 0x6D,
                0x18, 0x53, 0x80, 0x67, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            byte[] cluster = { 0x1F, 0x43, 0xB6, 0x75, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xE7, 0x81, 0x00 };
            byte[] block = new byte[42];
            new byte[] { 0xA3, 0xA8, 0x81, 0x00, 0x00, 0x80 }.CopyTo(block, 0);
            byte[] end = { 13, 10 };
            Calnodex.Net.StreamWebm s = new Calnodex.Net.StreamWebm();
            Webmo r = new Webmo { Headers = new[] { "User-Agent: Mozilla/5.0 Chrome/120" } };
            s.Push(null, r, Bytes.AddBytes(Bytes.AddBytes(head, cluster), Bytes.AddBytes(block, end)));
            Assert.Equal(2, s.Count);
            s.Push(null, r, Bytes.AddBytes(Bytes.AddBytes(block, block), end));
            Assert.Equal(3, s.Count);
            s.Push(null, r, Bytes.AddBytes(Bytes.AddBytes(block, cluster), Bytes.AddBytes(block, end)));
            Assert.Equal(5, s.Count);
        }

        // A chunked push from ffmpeg (User-Agent Lavf) goes to <key>.avi and to readers of
        // *.obs.avi as chunked data.
        [Fact]
        public void ObsChunkedPushAndRead()
        {
            Cache.ResPool.Clear();
            string push = "POST /func/PushObs?key=cam HTTP/1.1\r\nHost: x\r\nUser-Agent: Lavf/58\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nRIFF1\r\n";
            using (TcpClient p = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream ps = p.GetStream();
                byte[] pb = Encoding.ASCII.GetBytes(push);
                ps.Write(pb, 0, pb.Length);
                Thread.Sleep(300);
                using (TcpClient c = new TcpClient("127.0.0.1", Port))
                {
                    NetworkStream s = c.GetStream();
                    byte[] g = Encoding.ASCII.GetBytes("GET /cam.obs.avi HTTP/1.1\r\nHost: x\r\n\r\n");
                    s.Write(g, 0, g.Length);
                    Thread.Sleep(300);
                    pb = Encoding.ASCII.GetBytes("3\r\nxyz\r\n");
                    ps.Write(pb, 0, pb.Length);
                    string got = ReadQuiet(s, 800);
                    Assert.Contains("Transfer-Encoding: chunked", got);
                    Assert.Contains("5\r\nRIFF1\r\n", got);
                    Assert.Contains("3\r\nxyz\r\n", got);
                }
            }
            Cache.ResPool.Clear();
        }

        // A second WebBase with a self-signed certificate shares the first's root and
        // sessions; its user.js names both ports.
        [Fact]
        public void HttpsServerSharesRootAndSessions()
        {
            X509Certificate2 cert = new X509Certificate2(Pfx(), "p");
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            WebBase s = new WebBase(port, web.Server);
            s.SetupCertificate(cert);
            try
            {
                Thread.Sleep(300);
                Assert.Contains("hello world", Https(port, "a.txt", null));
                Assert.Contains("portSSL : " + port + ", port : " + Port, Https(port, "user.js", null));
                Assert.Contains("sellanex.username='ann'", Https(port, "user.js", web.Key));
                Assert.Contains("Uploaded", Https(port, null, null, Multipart("sub", "mode=upload", "ssl.txt", "over tls")));
                Assert.Equal("over tls", File.ReadAllText(Path.Combine(web.Root, "sub", "ssl.txt")));
            }
            finally
            {
                s.Stop();
            }
        }

        // "Calnodex.exe -web PORT SSLPORT CERT.pfx PASSWORD" starts the HTTPS server
        // beside the plain one; it answers from the program's folder, the root they share.
        [Fact]
        public void WebStartTakesHttpsServer()
        {
            int port = NetworkTests.FreePort();
            int sport = NetworkTests.FreePort();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            using (System.Diagnostics.Process p = WebTests.StartWeb(port, " " + sport + " \"" + Pfx() + "\" p", web.Root))
            {
                try
                {
                    string js = "";
                    for (int i = 0; i < 50 && js.Length == 0; i++)
                    {
                        Thread.Sleep(200);
                        try
                        {
                            js = Https(sport, "user.js", null);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    Assert.Contains("portSSL : " + sport + ", port : " + port, js);
                    Assert.Contains(File.ReadAllText(Path.Combine(dir, "Resource", "theme.txt")), Https(sport, "Resource/theme.txt", null));
                }
                finally
                {
                    p.Kill();
                }
            }
        }

        // A self-signed certificate c.pfx (password p) in the root, in the PKCS#12 ciphers Mono reads.
        string Pfx()
        {
            string pfx = Path.Combine(web.Root, "c.pfx");
            string mk = "req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 1 -keyout k.pem -out c.pem && openssl pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass:p -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1";
            System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo("sh", "-c \"openssl " + mk + "\"");
            si.WorkingDirectory = web.Root;
            si.UseShellExecute = false;
            si.RedirectStandardError = true;
            using (System.Diagnostics.Process pr = System.Diagnostics.Process.Start(si))
            {
                pr.StandardError.ReadToEnd();
                pr.WaitForExit(20000);
            }
            return pfx;
        }

        static string Https(int port, string url, string key, byte[] request = null)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", port))
            using (SslStream ssl = new SslStream(c.GetStream(), false, delegate { return true; }))
            {
                ssl.AuthenticateAsClient("127.0.0.1");
                byte[] g = url == null ? request : Encoding.ASCII.GetBytes("GET /" + url + " HTTP/1.1\r\nHost: x\r\n" + (key == null ? "" : "Cookie: session=" + key + "\r\n") + "\r\n");
                ssl.Write(g, 0, g.Length);
                ssl.ReadTimeout = 1000;
                MemoryStream ms = new MemoryStream();
                byte[] b = new byte[4096];
                try
                {
                    for (int n = ssl.Read(b, 0, b.Length); n > 0; n = ssl.Read(b, 0, b.Length))
                    {
                        ms.Write(b, 0, n);
                    }
                }
                catch (Exception)
                {
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        // The bare front end parses each request into a Webmo and raises OnReceive.
        [Fact]
        public void WebHandleRaisesOnReceive()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            WebHandle h = new WebHandle(port);
            h.OnReceive += delegate (ConThread sender, Webmo m)
            {
                sender.Send(NetData.MessageOnWeb(m.Method + " " + m.Url + " " + m.Get["q"] + m.Post["a"], "200", "text"));
            };
            try
            {
                Thread.Sleep(300);
                using (WebClient w = new WebClient())
                {
                    Assert.Equal("GET x/y.txt 1", w.DownloadString("http://127.0.0.1:" + port + "/x/y.txt?q=1"));
                    Assert.Equal("GET a b.txt x&y", w.DownloadString("http://127.0.0.1:" + port + "/a%20b.txt?q=x%26y"));
                    w.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    Assert.Equal("POST f 2", w.UploadString("http://127.0.0.1:" + port + "/f?q=", "a=2"));
                }
            }
            finally
            {
                h.Service.Stop();
            }
        }

        // WebRoom keeps each user once, logs chat one line a message and holds the status.
        [Fact]
        public void WebRoomUsersChatStatus()
        {
            WebRoom room = new WebRoom();
            room.Add("a");
            room.Add("b");
            room.Add("a");
            room.Remove("x");
            Assert.Equal("a,b", room.UserList);
            room.Remove("a");
            Assert.Equal("b", room.UserList);
            room.Chat("b", "hi");
            room.Chat("b", "yo");
            Assert.Equal("b:hi\r\nb:yo\r\n", room.Log);
            room.ChangeStatus("b", "away");
            Assert.Equal("away", room.Status);
        }

        // The client side: ConnectAndSend's reply through OnReceive, a UDP service's
        // datagram, HttpClient's POST, and the /http://... route fetching through HttpClient.
        [Fact]
        public void ClientSideConnectUdpHttpClientAndProxyRoute()
        {
            NetService client = new NetService();
            string got = null;
            client.OnReceive += delegate (ConThread c, byte[] d) { got = Encoding.UTF8.GetString(d); };
            client.ConnectAndSend("127.0.0.1:" + Port, Encoding.ASCII.GetBytes("GET /a.txt HTTP/1.1\r\nHost: x\r\n\r\n"));
            for (int i = 0; i < 50 && got == null; i++)
            {
                Thread.Sleep(100);
            }
            client.Stop();
            Assert.Equal("hello world", got);

            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            NetService udp = new NetService(port);
            udp.IsTcp = false;
            byte[] dgram = null;
            udp.OnReceive += delegate (ConThread c, byte[] d) { dgram = d; };
            udp.Start();
            Thread.Sleep(200);
            using (UdpClient u = new UdpClient())
            {
                u.Send(new byte[] { 1, 2, 3 }, 3, "127.0.0.1", port);
            }
            for (int i = 0; i < 30 && dgram == null; i++)
            {
                Thread.Sleep(100);
            }
            udp.Stop();
            Assert.Equal(new byte[] { 1, 2, 3 }, dgram);

            HttpClient hc = new HttpClient();
            Assert.Equal("6", hc.POSTData(web.Url + "func/Query", "", "q=2*3", ""));
            hc.Dispose();
            Assert.Contains("hello world", Raw(Encoding.ASCII.GetBytes("GET /" + web.Url + "a.txt HTTP/1.1\r\nHost: x\r\n\r\n")));
        }
    }
}

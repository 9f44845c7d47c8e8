/*
 * Downloads over HTTP and HTTPS on a raw TCP socket, wrapped in an SslStream for HTTPS. Each
 * request method parses the URL into host, port and path, connects, and sends a request built by
 * NetData. GetData then reads on the caller's thread and returns the body. GET and POST instead
 * start a worker thread running Handling or HandlingSSL, and report through Status, through
 * DataReceiving for every raw chunk, and through DataReceived on completion. Both loops append to
 * the shared MemoryStream mem and call CheckPool, which parses the header once, follows 301/302
 * redirects, and then either decodes a chunked body or reads a length-delimited one into memory or
 * a cache file. A new request on the same object replaces the socket and stream fields, so one
 * instance serves one connection at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
/*
 *  
 * http和https下載類 
 * 
 * 
 */
namespace Calnodex.Net
{
    /// <summary>
    /// A job whose state lives in fields shared between the caller's thread and the worker thread:
    /// IsRun, IsDone, IsError, IsTimeOut and Status tell the caller how a background request ended.
    /// </summary>
    public class Http:MyJob
    {
        public Http()
        {
        }
        /// <summary>
        /// Raw bytes read from the connection, header included. CheckPool cuts consumed parts from
        /// the front, so after the header it holds only data not yet decoded.
        /// </summary>
        MemoryStream mem = new MemoryStream();
        /// <summary>
        /// GetData reads this flag: when it is false and FileName is set, the body is read back
        /// from the cached file instead of returning receiveData. CheckPool clears it whenever a
        /// length-delimited body goes to a file.
        /// </summary>
        public bool IsOutputRam = true;
        /// <summary>
        /// Backing delegate for DataReceived, raised once a body is complete with receiveData.
        /// </summary>
        private event HttpRecieveHandle hw;
        /// <summary>
        /// Backing delegate for DataReceiving, raised with a copy of each raw read, header bytes
        /// included, before that read is parsed.
        /// </summary>
        private event HttpRecieveHandle hx;
        /// <summary>
        /// Target of the last Location header; a path alone is made absolute with the scheme and
        /// HostPort before it is stored here.
        /// </summary>
        public string nurl = "";
        /// <summary>
        /// The add and remove accessors lock the instance, so handlers can be attached from one
        /// thread while the worker raises the event.
        /// </summary>
        public event HttpRecieveHandle DataReceived
        {
            add
            {
                lock (this)
                {
                    hw += value;
                }
            }
            remove
            {
                lock (this)
                {
                    hw -= value;
                }
            }
        }
        public event HttpRecieveHandle DataReceiving
        {
            add
            {
                lock (this)
                {
                    hx += value;
                }
            }
            remove
            {
                lock (this)
                {
                    hx -= value;
                }
            }
        }
        /// <summary>
        /// Connected TCP socket of the current request. Its Available count drives the polling
        /// loops.
        /// </summary>
        private Socket Handler = null;
        public Boolean IsSSL = false;
        private SslStream sslStream = null;//ssl使用
        /// <summary>
        /// When set, the TLS handshake asks for TLS 1.2 explicitly. The SSL methods set it after a
        /// default handshake fails, and a redirect clears it again.
        /// </summary>
        public Boolean TLS12 = false;
        public Boolean IsError = false;
        public Boolean IsTimeOut = false;
        public Boolean IsChunked = false;
        public Boolean IsRedirect = false;//HTTP 301转移控制
        public Boolean IsOutputFile = false;//是否直接写入文件
        /// <summary>
        /// One 8 KB read buffer shared by both loops, the blocking reads in CheckPool, and Read.
        /// </summary>
        private byte[] buffer = new byte[1024*8];
        /// <summary>
        /// Decoded body of an in-memory response. The file-output paths leave it unset.
        /// </summary>
        private byte[] receiveData;
        public string[] Header;
        private Thread worker = null;
        private MemoryStream memchun = null;//分块传输
        public string Method = "";//请求方法
        public string FileName = "";
        private string HostPort = "";// host:port asked, for a redirect to a path alone

        /// <summary>
        /// HeadLength is the header size without the four-byte break, and ContentIndex is the
        /// offset of the first body byte in mem. Both stay -1 until a header has been parsed.
        /// </summary>
        private int HeadLength = -1, ContentIndex = -1;
        private long ContentLength = -1;
        /// <summary>
        /// Size of the last read. HandlingSSL also uses it: a read that filled the buffer makes it
        /// read again without polling.
        /// </summary>
        private int readbyte;
        /// <summary>
        /// Consecutive idle polls. It is reset by each read, and passing 500 ends the loop as a
        /// time-out.
        /// </summary>
        private int tryCount = 0;
        private ObjIO fio;//写入文件
        /// <summary>
        /// Synchronous request: Handling runs on the caller's thread until the body is complete, a
        /// time-out occurs, or an error occurs. A redirect is followed inside Handling before this
        /// method returns.
        /// </summary>
        public byte[] GetData(string url, string cookie)
        {
            if (url.StartsWith("https"))
            {
                return GetSSLData(url, cookie);
            }
            if(url.StartsWith("http://"))
            {
                url = new Uri(url).AbsoluteUri.Substring(7);
            }
            Status = Running;
            IsRun = true;
            IsRedirect = false;
            string host = url;
			int bit = url.IndexOf('/');
            string resource = "";
            if (bit > 0)
            {
                host = url.Substring(0, bit);
                resource = url.Substring(bit + 1);
            }
            // Port 80 applies unless the host part carries ":port". int.Parse throws on a
            // non-numeric port.
            string p = "";int port=80;
            bit = host.IndexOf(':');
            if (bit > 0)
            {
                port = int.Parse(host.Substring(bit + 1));
                host = host.Substring(0, bit);
            }
            // The socket is created as IPv4, so the resolved text must parse as an address an IPv4
            // socket can connect to.
            p = F.HostNameToIp(host);
            IsSSL = false;
            // Kept so that a redirect to a path alone can be rebuilt against the same host and
            // port.
            HostPort = host + ":" + port;
            IsRun = true;
            Header = null;
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(p), port);
            Handler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Handler.Connect(iep);
            Method = "GET";
            byte[] msgbyte = NetData.GetOnWeb(resource, host, cookie);
            Handler.Send(msgbyte);
            Handling();
            // When a large or file-bound body was written to the cache, the result is read back
            // from that file.
            if (FileName.Length > 0 && !IsOutputRam)
            {
                ObjIO oio = Cache.GetFile(FileName);
                return oio.ReadAllByte();
            }
            return receiveData;
        }
        /// <summary>
        /// HTTPS counterpart of GetData. It differs in the default port 443 and in a TLS handshake
        /// on top of the socket before the request is written.
        /// </summary>
        private byte[] GetSSLData(string url, string cookie)
        {
            string aurl = url;
            if (url.StartsWith("https://"))
            {
                url = new Uri(url).AbsoluteUri.Substring(8);
            }

            IsRun = true;
            IsRedirect = false;
            string host = url;
			int bit = url.IndexOf('/');
            string resource = "";
            if (bit > 0)
            {
                host = url.Substring(0, bit);
                resource = url.Substring(bit + 1);
            }
            string p = "";int port=443;
            bit = host.IndexOf(':');
            if (bit > 0)
            {
                port = int.Parse(host.Substring(bit + 1));
                host = host.Substring(0, bit);
            }
            p = F.HostNameToIp(host);
            IsSSL = true;
            HostPort = host + ":" + port;
            IsRun = true;
            Header = null;
            Status = Running;
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(p), port);
            Handler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Handler.Connect(iep);
            sslStream = new SslStream(new NetworkStream(Handler));
            
            // The default handshake validates the certificate against the host name. If it throws
            // for any reason, TLS12 is set and the whole connection is redone with TLS 1.2 and a
            // certificate revocation check. An exception in that second attempt propagates to the
            // caller.
            if (TLS12)
            {
                Console.WriteLine("GetSSLData:"+aurl);
                sslStream.AuthenticateAsClient(host,null,SslProtocols.Tls12,true);
                Console.WriteLine("connected!");
            }
            else
            {
                try
                {
                    sslStream.AuthenticateAsClient(host);
                }
                catch
                {
                    TLS12 = true;
                    // The retry gets the URL already stripped of its scheme, which skips the
                    // scheme check and parses the same host and path.
                    return GetSSLData(url, cookie);
                }
            }
            Method = "GET";
            byte[] msgbyte = NetData.GetOnWeb(resource, host,cookie);
            sslStream.Write(msgbyte);
            Console.WriteLine("Sended!");
            // The response is read on this thread, so the method returns only after HandlingSSL
            // has finished.
            HandlingSSL();
            if (FileName.Length > 0 && !IsOutputRam)
            {
                ObjIO oio = Cache.GetFile(FileName);
                return oio.ReadAllByte();
            }
            return receiveData;
        }
        /// <summary>
        /// Asynchronous GET: it returns right after sending. The worker thread started here reads
        /// the response and raises the events; callers watch Status, IsDone or DataReceived.
        /// </summary>
        public void GET(string url, string cookie)
        {
            if (url.StartsWith("https://"))
            {
                GETSSL(url, cookie);
                return;
            }
            if (url.StartsWith("http://"))
            {
                url = new Uri(url).AbsoluteUri.Substring(7);
            }
            Status = Running;
            IsRun = true;
            IsRedirect = false;
            string host = url;
			int bit = url.IndexOf('/');
            string resource = "";
            if (bit > 0)
            {
                host = url.Substring(0, bit);
                resource = url.Substring(bit + 1);
            }
            string p = "";int port=80;
            bit = host.IndexOf(':');
            if (bit > 0)
            {
                port = int.Parse(host.Substring(bit + 1));
                host = host.Substring(0, bit);
            }
            p = F.HostNameToIp(host);
            IsSSL = false;
            HostPort = host + ":" + port;
            IsRun = true;
            Header = null;
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(p), port);
            Handler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Handler.Connect(iep);
            // The worker starts before the request is sent. Until the reply arrives it only polls
            // Available, so the order does not lose data.
            worker = new Thread(Handling);
            worker.Start();
            Method = "GET";
            byte[] msgbyte = NetData.GetOnWeb(resource, host, cookie);
            Handler.Send(msgbyte);
        }
        /// <summary>
        /// Asynchronous HTTPS GET. On a failed default handshake it retries once with TLS 1.2, the
        /// same way GetSSLData does.
        /// </summary>
        private void GETSSL(string url, string cookie)
        {
            if (url.StartsWith("https://"))
            {
                url = new Uri(url).AbsoluteUri.Substring(8);
            }
            IsRun = true;
            IsRedirect = false;
            string host = url;
			int bit = url.IndexOf('/');
            string resource="";
            if (bit > 0)
            {
                host = url.Substring(0, bit);
                resource = url.Substring(bit + 1);
            }
            string p = "";int port=443;
            bit = host.IndexOf(':');
            if (bit > 0)
            {
                port = int.Parse(host.Substring(bit + 1));
                host = host.Substring(0, bit);
            }
            p = F.HostNameToIp(host);
            IsSSL = true;
            HostPort = host + ":" + port;
            IsRun = true;
            Header = null;
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(p), port);
            Handler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Handler.Connect(iep);
            sslStream = new SslStream(new NetworkStream(Handler));
            
            if (TLS12)
            {
                sslStream.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
            }
            else
            {
                try
                {
                    
                    sslStream.AuthenticateAsClient(host);
                }
                catch
                {

                    TLS12 = true;
                    GETSSL(url, cookie);
                    return;
                }
            }
            // The reader thread starts only after the handshake, so it never reads from an
            // unauthenticated stream.
            worker = new Thread(HandlingSSL);
            worker.Start();
            Method = "GET";
            byte[] msgbyte = NetData.GetOnWeb(resource, host, cookie);
            sslStream.Write(msgbyte);
        }
        public void POST(string url, string cookie, string message,string contentType)
        {
            // Sends no extra header lines.
            POST(url,cookie,message,contentType, "");
        }
        /// <summary>
        /// 以POST請求指定的URL
        /// </summary>
        public void POST(string url, string cookie, string message, string contentType, string headers)
        {
            if (url.StartsWith("https://"))
            {
                POSTSSL(url, cookie, message, contentType,headers);
                return;
            }
            if (url.StartsWith("http://"))
            {
                url = new Uri(url).AbsoluteUri.Substring(7);
            }
            string host = url;
			int bit = url.IndexOf('/');
            string resource="";
            if (bit > 0)
            {
                host = url.Substring(0, bit);
                resource = url.Substring(bit + 1);
            }
            string p = "";int port=80;
            bit = host.IndexOf(':');
            if (bit > 0)
            {
                port = int.Parse(host.Substring(bit + 1));
                host = host.Substring(0, bit);
            }
            p = F.HostNameToIp(host);
            IsSSL = false;
            HostPort = host + ":" + port;
            // Unlike GET, this path does not reset Header, IsRedirect or Status before connecting.
            IsRun = true;
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(p), port);
            Handler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Handler.Connect(iep);
            worker = new Thread(Handling);
            worker.Start();
            Method = "POST";
            // A multipart body is chosen when the message contains "File(" after its first
            // character. Param turns those fields into file references, and contentType and
            // headers are not used in that case.
            if (message.IndexOf("File(") > 0)
            {
                byte[] msgbyte = NetData.PostMultipartOnWeb(resource, host, cookie, Param(message));
                Handler.Send(msgbyte);
            }
            else
            {
                byte[] msgbyte = NetData.PostOnWeb(resource, host, cookie, message, contentType, headers);
                Handler.Send(msgbyte);
            }
        }
        /// <summary>
        /// HTTPS POST. It connects, authenticates with the same TLS 1.2 fallback, starts
        /// HandlingSSL, and writes either a multipart or a plain body.
        /// </summary>
        private void POSTSSL(string url, string cookie, string message, string contentType, string headers)
        {
            if (url.StartsWith("https://"))
            {
                url = new Uri(url).AbsoluteUri.Substring(8);
            }
            string host = url;
			int bit = url.IndexOf('/');
            string resource="";
            if (bit > 0)
            {
                host = url.Substring(0, bit);
                resource = url.Substring(bit + 1);
            }
            string p = "";int port=443;
            bit = host.IndexOf(':');
            if (bit > 0)
            {
                port = int.Parse(host.Substring(bit + 1));
                host = host.Substring(0, bit);
            }
            p = F.HostNameToIp(host);
            IsSSL = true;
            HostPort = host + ":" + port;
            IsRun = true;
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(p), port);
            Handler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Handler.Connect(iep);
            sslStream = new SslStream(new NetworkStream(Handler));
            if (TLS12)
            {
                sslStream.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
            }
            else
            {
                try
                {
                    sslStream.AuthenticateAsClient(host);
                }
                catch
                {
                    TLS12 = true;
                    POSTSSL(url, cookie, message, contentType, headers);
                    return;
                }
            }
            worker = new Thread(HandlingSSL);
            worker.Start();
            Register();
            Method = "POST";
            // Same multipart test as the plain POST. The SslStream carries the bytes in both
            // cases.
            if (message.IndexOf("File(") > 0)
            {
                byte[] msgbyte = NetData.PostMultipartOnWeb(resource, host, cookie, Param(message));
                sslStream.Write(msgbyte);
            }
            else
            {
                byte[] msgbyte = NetData.PostOnWeb(resource, host, cookie, message, contentType, headers);
                sslStream.Write(msgbyte);
            }
        }
        /// <summary>
        /// Polling loop for a plain socket. It sleeps 2 ms whenever no bytes are waiting, and after
        /// 500 such polls without data (about a second or more) it stops and marks a time-out. Each
        /// read is raised to DataReceiving, appended to mem, and handed to CheckPool, which may end
        /// the loop through IsRun or IsRedirect.
        /// </summary>
        void Handling()
        {
            tryCount = 0;
            try
            {
                while (IsRun && Handler.Connected && !IsRedirect)
                {
                    if (Handler.Available == 0)
                    {
                        Thread.Sleep(2);
                        tryCount++;
                        if (tryCount > 500)
                        {
                            IsRun = false;
                            IsTimeOut = true;
                        }
                    }
                    else
                    {
                        readbyte = Handler.Receive(buffer);
                        if (Handler.Connected && readbyte > 0)
                        {
                            tryCount = 0;
                            if (hx != null) hx(this, Bytes.SubBytes(buffer, 0, readbyte));
                            mem.Write(buffer, 0, readbyte);
                            CheckPool();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("http handle:"+e.Message);
                IsDone = true;
                IsRun = false;
                IsError = true;
            }
            // A redirect found by CheckPool is followed on this same thread with an empty cookie.
            // Error state and the TLS 1.2 flag are reset first.
            if (IsRedirect)
            {
                IsRedirect = false;
                TLS12 = false;
                IsError = false;
                GetData(nurl, "");
            }
            if(IsTimeOut)
            {
                Status = TimeOut;
            }
        }
        /// <summary>
        /// TLS version of the polling loop. It also stops on IsError or IsTimeOut, because its
        /// time-out branch does not clear IsRun.
        /// </summary>
        void HandlingSSL()
        {
            tryCount = 0;
            try
            {
                while (IsRun && Handler.Connected && !IsRedirect && !IsError && !IsTimeOut)
                {
                    // A read that filled the buffer may have left decrypted data in the SslStream.
                    if (Handler.Available == 0 && readbyte < buffer.Length)
                    {
                        Thread.Sleep(2);
                        tryCount++;
                        if (tryCount > 500)
                        {
                            IsTimeOut = true;
                        }
                    }
                    else
                    {
                        // The SslStream read blocks until decrypted data is available, which is
                        // why it is only entered when the socket has bytes or the last read filled
                        // the buffer.
                        readbyte = sslStream.Read(buffer, 0, buffer.Length);
                        if (Handler.Connected && readbyte > 0)
                        {
                            tryCount = 0;
                            if (hx != null) hx(this, Bytes.SubBytes(buffer, 0, readbyte));
                            mem.Write(buffer, 0, readbyte);
                            CheckPool();
                        }
                    }
                }
                Console.WriteLine("HandlingSSL while out IsRedirect:"+IsRedirect+" Connected:"+Handler.Connected+" IsRun:"+IsRun+" status:"+Status+" IsError:"+IsError+" IsTimeOut:"+IsTimeOut);
            }
            catch (Exception e)
            {
                Console.WriteLine("https handle:" + e.Message);
                IsDone = true;
                IsRun = false;
                IsError = true;
            }
            // The redirect target's scheme picks the reader for the next request. The previous
            // connection was already disconnected inside CheckPool.
            if (IsRedirect)
            {
                IsRedirect = false;
                TLS12 = false;
                IsError = false;
                Thread.Sleep(200);
                if (nurl.StartsWith("https"))
                {
                    GetSSLData(nurl, "");
                    return;
                }
                GetData(nurl, "");
            }
            if (IsTimeOut)
            {
                Status = TimeOut;
            }
            // Closes a file left open by a chunked download that did not finish, for example after
            // a time-out or an error.
            if (fio != null) fio.Close();
        }
        /// <summary>
        /// Called after every append to mem, so each time it must work with whatever partial data
        /// has arrived. Until the header is complete it returns without changes; after that it
        /// decodes the body incrementally and signals completion through IsDone, IsRun, Status and
        /// DataReceived.
        /// </summary>
        private void CheckPool()
        {
            if (Header == null)
            {
                byte[] bes = mem.ToArray();
                // An index of 0 is treated as not found, so a reply that starts with the header
                // break is never parsed.
                int bite = Bytes.IndexOf(bes, NetData.WebHeaderBreak, 0);
                if (bite > 0)
                {
                    bes = Bytes.SubRightBytes(bes, NetData.WebHeaderBreak);
                }
                else return;
                if (bes == null || bes.Length == 0) return;
                string headstring = Encoding.ASCII.GetString(bes);
                // Header lines carrying a file name are decoded as UTF-8 so that non-ASCII names
                // survive. Other headers are read as ASCII.
                if (headstring.IndexOf("filename=") > 0) headstring = Encoding.UTF8.GetString(bes);
                Header = headstring.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                string firstline = Header[0].Trim();
                // Only HTTP/1.1 301 and 302 status lines are followed. Other statuses, and
                // HTTP/1.0 replies, are read as bodies.
                if (firstline.StartsWith("HTTP/1.1 302") || firstline.StartsWith("HTTP/1.1 301"))
                {
                    foreach (string s in Header)
                    {
                        if (s.Trim().ToLower().StartsWith("location:"))
                        {
                            nurl = s.Trim().Substring(10).Trim();
                            if (nurl.StartsWith("/")) nurl = (IsSSL ? "https://" : "http://") + HostPort + nurl;
                            Console.WriteLine("redirect:" + nurl);
                            if (bite > 0)
                            {
                                byte[] bb = Bytes.SubBytes(mem.ToArray(), bite + 4);
                                string msgg = Encoding.ASCII.GetString(bb);
                            }
                            IsRedirect = true;
                            break;
                        }
                    }
                    // The redirect reply is discarded entirely, and the socket is disconnected so
                    // that the reading loop exits and the handler can start the new request.
                    mem.Position = 0;
                    mem.SetLength(0);
                    Header = null;
                    try
                    {
                        Handler.Disconnect(false);
                        while (Handler.Connected) Thread.Sleep(20);
                    }
                    catch { }
                    return;
                }
                HeadLength = bes.Length;
                // A missing Content-Length reads as 0. That value is the cue to test for chunked
                // transfer encoding.
                ContentLength = GetContentLength(Header);
                // With file output, a filename from Content-Disposition replaces FileName before
                // any file is opened.
                if(IsOutputFile)CheckFilename(Header);
                if (ContentLength == 0)
                {
                    IsChunked = CheckChunked(Header);
                    if(IsChunked)
                    {
                        if (IsOutputFile)
                        {
							// Without a name from the caller or the header, a random name ending
							// in ".download" is used. The cache may change it, so FileName is read
							// back from the opened file.
							if(FileName.Length==0) FileName =F.Random()+ ".download";
							fio = Cache.GetFile(FileName);
							FileName = fio.FileName;
                            fio.OpenCreate();
                        }
                        else
                        {
                            memchun = new MemoryStream();
                        }
                        // Only the chunk stream is kept in mem: the header and its four-byte break
                        // are cut off. If nothing follows the header yet, mem is emptied and the
                        // next read resumes decoding.
                        if (mem.Length > HeadLength + 4)
                        {
                            Cut(mem, HeadLength + 4);
                        }
                        else { mem.Position = 0; mem.SetLength(0); return; }
                    }
                }
                ContentIndex = HeadLength + 4;
            }
            if(IsChunked)
            {
                // Chunk decoding: each chunk is a hex size line, CRLF, the data, and CRLF. For
                // example, "1a\r\n" followed by 26 bytes and "\r\n" needs 2+2+26+2 = 32 bytes in
                // mem before it is written out and cut.
                if (mem.Length == 0) return;
                int len = 0;
                byte[] bs = mem.ToArray();
                int bite = Bytes.IndexOf(bs, NetData.WebLineBreak, 0);
                if (bite > 0)
                {
                    byte[] clen = Bytes.SubBytes(bs, 0, bite);
                    // The size line is parsed as plain hex. A size line carrying chunk extensions
                    // after the digits would make int.Parse throw, which ends the request as an
                    // error.
                    len = int.Parse(Encoding.ASCII.GetString(clen), System.Globalization.NumberStyles.HexNumber);
                    if (len > 0)
                    {
                        if (clen.Length + 2 + len + 2 <= bs.Length)
                        {
                            if (IsOutputFile)
                            {
                                fio.AppendByte(bs, clen.Length + 2, len);
                                // In chunked mode Percent holds the number of body bytes written
                                // so far, not a percentage.
                                Percent = fio.fs.Length;
                            }else
                            {
                                memchun.Write(bs, clen.Length + 2, len);
                                Percent = memchun.Length;
                            }
                            Cut(mem, clen.Length + 2 + len + 2);
                            // Peeks at the next size line. A positive size recurses to decode
                            // further chunks already in mem, while a size of 0 falls through to
                            // completion. If the next line is incomplete, len keeps its old
                            // positive value, and the recursive call returns to wait for more
                            // data.
                            if (mem.Length > 3)
                            {
                                bite = Bytes.IndexOf(mem.ToArray(), NetData.WebLineBreak, 0);
                                if (bite > 0)
                                {
                                    clen = Bytes.SubBytes(mem.ToArray(), 0, bite);
                                    len = int.Parse(Encoding.ASCII.GetString(clen), System.Globalization.NumberStyles.HexNumber);
                                }
                            }
                            if (len > 0)
                            {
                                CheckPool();
                                return;
                            }
                        }
                        else return;
                    }
                }
                else return;
                // Reached only when a size line parsed as 0, the final chunk. Bytes after it, such
                // as the trailing CRLF, are left in mem.
                if(len==0)
                {
                    if(!IsOutputFile) receiveData = memchun.ToArray();
                    IsDone = true;
                    IsRun = false;
                    // With file output, receiveData is not filled here, so handlers get whatever
                    // it held before.
                    if (hw != null) hw(this,receiveData);
					if(IsOutputFile)
					{
						fio.Close();
						F.Notify("Save file:" + FileName);
					}
					Status=Done;
                    return;
                }
            }
            else
            {
            // Length-delimited body. endindex is the offset in mem just past the body. For
            // example, a 200-byte header block plus its break (ContentIndex 200) and
            // Content-Length 10000 give endindex 10200.
            if (sslStream != null)
                {
                    long endindex = ContentIndex + ContentLength;
                    // Bodies over 2,000,000 bytes on TLS, or any body when file output is asked
                    // for, stream straight to the cache file instead of mem.
                    if (ContentLength > 2000000||IsOutputFile)
                    {
						if(FileName.Length==0) FileName =F.Random()+ ".download";
                        IsOutputRam = false;
						fio = Cache.GetFile(FileName);
						FileName = fio.FileName;
                        fio.OpenCreate();
                        byte[] bs = mem.ToArray();
                        long len = mem.Length;
                        mem.Position = 0;
                        mem.SetLength(0);
                        // The body bytes already in mem are written first. len counts from the
                        // start of the reply including the header, so it is compared with endindex
                        // on the same scale.
                        fio.AppendByte(bs, ContentIndex, bs.Length - ContentIndex);
                        // These reads block on the stream inside the worker thread, bypassing the
                        // polling loop. They end at the full length, at a stop, or when a read
                        // returns 0 because the peer closed.
                        while (endindex > len && IsRun && Handler.Connected && readbyte > 0)
                        {
                            readbyte = sslStream.Read(buffer, 0, buffer.Length);
                            fio.AppendByte(buffer, 0, readbyte);
                            len += readbyte;
                            // Progress counts header bytes too: with endindex 10200, reaching len
                            // 5100 reports 50.
                            int v = (int)Math.Round(len * 100 / (double)endindex);
                            if (v != Percent)
                            {
                                F.PercentBar("download", v);
                                Percent = v;
                            }
                        }
                        fio.Close();
                        // Closed before the whole body came: the idle count ends it as a time-out.
                        if (len < endindex) return;
                        IsDone = true;
                        IsRun = false;
                        if (hw != null) hw(this,receiveData);
						Status=Done;
                        return;
                    }
                    // In-memory body: reads block until mem reaches endindex, then the equality
                    // test below extracts the body.
                    while (endindex > mem.Length && IsRun && Handler.Connected && readbyte > 0)
                    {
                        readbyte = sslStream.Read(buffer, 0, buffer.Length);
                        mem.Write(buffer, 0, readbyte);
                        double v = Math.Round(mem.Length * 100 / (double)endindex);
                        if (v != Percent)
                        {
                            F.PercentBar("download", (int)v);
                            Percent = v;
                        }
                    }
                }
                else
                {
                    // Plain-socket version of the same logic, with a lower file threshold of
                    // 1,000,000 bytes and no progress bar call.
                    long endindex = ContentIndex + ContentLength;
                    if (ContentLength > 1000000 || IsOutputFile)
                    {
                        if (FileName.Length == 0) FileName =  F.Random()+ ".download";
                        IsOutputRam = false;
						fio = Cache.GetFile(FileName);
						FileName = fio.FileName;
                        fio.OpenCreate();
                        byte[] bs = mem.ToArray();
                        long len = mem.Length;
                        mem.Position = 0;
                        mem.SetLength(0);
                        fio.AppendByte(bs, ContentIndex, bs.Length - ContentIndex);
                        while (endindex > len && IsRun && Handler.Connected && readbyte > 0)
                        {
                            readbyte = Handler.Receive(buffer);
                            fio.AppendByte(buffer, 0, readbyte);
                            len += readbyte;
                            int v = (int)Math.Round(len * 100 / (double)endindex);
                            if (v != Percent)
                            {
                                Percent = v;
                            }
                        }
                        fio.Close();
                        if (len < endindex) return;
						IsDone = true;
						IsRun = false;
						if (hw != null) hw(this,receiveData);
						Status=Done;
                        return;
                    }
                    while (endindex > mem.Length && IsRun && Handler.Connected && readbyte > 0)
                    {
                        readbyte = Handler.Receive(buffer);
                        mem.Write(buffer, 0, readbyte);
                        double v = Math.Round(mem.Length * 100 / (double)endindex);
                        if (v != Percent)
                        {
                            Percent = v;
                        }
                    }
                }
                // Completion needs exact equality. When Content-Length is absent, the reply is not
                // chunked, and nothing follows the header, the body completes at once as an empty
                // array.
                if (ContentIndex + ContentLength == mem.Length)
                {
                    receiveData = Bytes.SubBytes(mem.ToArray(), ContentIndex);
                    IsDone = true;
                    IsRun = false;
                    if (hw != null) hw(this,receiveData);
					Status=Done;
                }
            }
        }
        /// <summary>
        /// Writes raw bytes on the current connection, through TLS when the last request was HTTPS.
        /// </summary>
        public void Send(byte[] data)
        {
            if (IsSSL) sslStream.Write(data);
            else Handler.Send(data);
        }
        /// <summary>
        /// Blocking read of one buffer's worth from the current connection. The returned array is
        /// sized to the bytes actually read, so it is empty when the peer has closed.
        /// </summary>
        public byte[] Read()
        {
            if (IsSSL)
            {
                readbyte = sslStream.Read(buffer, 0, buffer.Length);
                return Bytes.SubBytes(buffer, 0, readbyte);
            }
            readbyte = Handler.Receive(buffer);
            return Bytes.SubBytes(buffer, 0, readbyte);
        }
        /// <summary>
        /// Drops the first start bytes of m and keeps the rest at position 0. For example, cutting
        /// 4 from a 10-byte stream leaves 6 bytes. A start equal to the length empties m, and a
        /// larger start leaves m unchanged and only logs the overshoot.
        /// </summary>
        private void Cut(MemoryStream m, int start)
        {
            if (start < m.Length)
            {
                byte[] ss = Bytes.SubBytes(m.ToArray(), start);
                m.Position = 0;
                m.SetLength(0);
                m.Write(ss, 0, ss.Length);
                return;
            }
            if (start == m.Length) { m.Position = 0;m.SetLength(0); return; }
            Console.WriteLine("cut over" + (start - m.Length));
        }
        /// <summary>
        /// Takes the first header line containing "Content-Length" in any letter case and parses
        /// the text after its first colon. It returns 0 when there is none, and long.Parse throws
        /// on a malformed value.
        /// </summary>
        private long GetContentLength(string[] headers)
        {
            if (headers != null)
                foreach (string s in headers)
                {
                    if (s.IndexOf("Content-Length", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        return long.Parse(s.Substring(s.IndexOf(':') + 1).Trim());
                    }
                }
            return 0;
        }
		/// <summary>
		/// Scans every header line for "filename=" past its first character, and the last match
		/// sets FileName and Info. Examples: `attachment; filename="a b.txt"; size=3` yields `a
		/// b.txt`, and `filename=r.zip; x` yields `r.zip`. The return value is false in every case.
		/// </summary>
		private bool CheckFilename(string[] headers)
        {
            if (headers != null)
                foreach (string s in headers)
                {
                    if (s.IndexOf("filename=", StringComparison.InvariantCultureIgnoreCase) > 0)
                    {
						string v = s.Substring(s.IndexOf("filename=", StringComparison.InvariantCultureIgnoreCase) + 9).Trim();
						// A quoted name ends at its closing quote, a plain one at the next parameter.
						v = v.StartsWith("\"") && v.IndexOf('"', 1) > 0 ? v.Substring(1, v.IndexOf('"', 1) - 1) : v.Split(';')[0].Trim();
						// Only the leaf of the name is kept, so a header value cannot point the
						// cache file at another directory.
						FileName = LeafName(v);
                        Info = FileName;
                    }
                }
            return false;
        }
        /// <summary>
        /// Strips everything up to the last '/', '\' or ':'. For example, "..\..\x.txt" becomes
        /// "x.txt". A name made only of dots, spaces and quotes becomes empty, which later leads to
        /// a random ".download" name.
        /// </summary>
        private static string LeafName(string name)
        {
            int cut = name.LastIndexOfAny(new char[] { '/', '\\', ':' });
            if (cut >= 0) name = name.Substring(cut + 1);
            if (name.Trim('.', ' ', '"').Length == 0) return "";
            return name;
        }
        /// <summary>
        /// Case-sensitive search for "chunked" anywhere in any header line, not only in
        /// Transfer-Encoding.
        /// </summary>
        private bool CheckChunked(string[] headers)
        {
            if(headers!=null)
                foreach (string s in headers)
                {
                    if (s.IndexOf("chunked") >= 0)
                    {
                        return true;
                    }
                }
            return false;
        }
        /// <summary>
        /// Turns a form string into the field list for a multipart request. A field whose value
        /// wraps a path as File(...) becomes "key?path". For example, "a=1&amp;f=File(c:/x.png)"
        /// gives ["a=1", "f?c:/x.png"]. The value is assumed to start with "File(" and end with
        /// ")".
        /// </summary>
        private string[] Param(string message)
        {
            string[] ss = message.Split('&');
            List<string> ls=new List<string>();
            foreach (string s in ss)
            {
                if (s.IndexOf("File(") > 0)
                {
                    int bit = s.IndexOf('=');
                    if (bit > 0)
                    {
                        string k = s.Substring(0, bit);
                        string p = s.Substring(bit + 1);
                        p = p.Substring(5, p.Length - 6);
                        ls.Add(k + "?" + p);
                    }
                }
                else ls.Add(s);
            }
            return ls.ToArray();
        }
        /// <summary>
        /// Clearing IsRun ends the reading loops at their next check, and disconnecting unblocks a
        /// pending read. Exceptions are swallowed, including the null reference thrown when no
        /// request has created a socket yet.
        /// </summary>
        public override void Stop()
        {
            try
            {
                IsRun = false;
                Handler.Disconnect(false);
            }
            catch
            {
            }
        }
    }
}

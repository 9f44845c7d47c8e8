/*
 * Serves one accepted socket on its own thread. Start picks one of four receive loops from two
 * facts: whether a NetService parent was given and whether a certificate is set. The parent-backed
 * loops append each read to the shared mem buffer and call CheckPool. CheckPool parses the HTTP
 * header once and then sends the body down one path: chunked decoding, WebSocket frames, multipart
 * streaming through Parent.RecieveStream, or a whole-body hand-off through Parent.Recieve. The
 * parent-less loops pass raw reads to OnReceive and then gather TotalLength bytes when it is set.
 * After a body finishes, the parsing fields are reset so the same connection can carry another
 * request.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Threading;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using Calnodex;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Calnodex
{
    /// <summary>
    /// One instance per socket. Its public flags (IsDone, IsRun, IsError, IsTimeOut) are how the
    /// owner learns that a request finished or the connection failed or idled.
    /// </summary>
    public class ConThread
    {
        public Socket Handler;
        public Thread Thread;
        /// <summary>
        /// Null selects the parent-less loops that report through OnReceive; set, it selects the
        /// parent-backed loops and the Connection and ConnectionWS bookkeeping.
        /// </summary>
        NetService Parent;

        /// <summary>
        /// The remote endpoint in address:port form, used as the key into Parent.Connection and
        /// Parent.ConnectionWS. Only the NetService constructor sets it.
        /// </summary>
        public string Key;
        /// <summary>
        /// Low four bits of the first byte of the last decoded WebSocket frame. CheckWebSocket
        /// branches on 8 (close), 9 (ping) and 10 (pong).
        /// </summary>
        public byte Mode;
        /// <summary>
        /// Refreshed by ListenSSL whenever data arrives; no other method here updates it.
        /// </summary>
        public DateTime Last = DateTime.Now;
        public String Name = "";
        public String Name1 = "";
        public String Id = "";        
        /// <summary>
        /// Filled from a "#channel=value" WebSocket meta message.
        /// </summary>
        public string Channel = "";
        /// <summary>
        /// When set, ListenSSL skips gathering a follow-up body larger than PageFileSize, which
        /// defaults to 1000000 bytes.
        /// </summary>
        public bool PageFile;
        public int PageFileSize = 1000000;
        public X509Certificate2 certificate;
        SslStream sslStream;
        /// <summary>
        /// After a read is handed over, a positive value makes the loops gather a block of exactly
        /// this many bytes and hand it over as one array.
        /// </summary>
        public int TotalLength;
        /// <summary>
        /// Address only, without the port; empty when there is no socket.
        /// </summary>
        public String LocalIp
        {
            get
            {
                if (Handler != null)
                {
                    return ((System.Net.IPEndPoint)(Handler.LocalEndPoint)).Address.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Address only, without the port; empty when there is no socket.
        /// </summary>
        public String RemoteIp
        {
            get
            {
                if (Handler != null)
                {
                    return ((System.Net.IPEndPoint)(Handler.RemoteEndPoint)).Address.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Holds the 4096 bytes of the latest read. It is shared by every loop and doubles as the
        /// multipart parser's scan window. ListenSSL replaces it with a 16384-byte array for bodies
        /// over 100000 bytes.
        /// </summary>
        byte[] buffer = new byte[4096];
        /// <summary>
        /// Collects the payloads of a non-stream chunked body until the zero-size chunk arrives;
        /// created fresh for each chunked header.
        /// </summary>
        MemoryStream memchun;
        public ObjIO fio;
        public bool IsRun = false;
        public bool IsDone = false;
        public bool IsError = false;
        public bool IsTimeOut = false;
        public bool IsChunked = false;
        public bool IsWebSocket = false;
        public bool IsStream = false;
        public bool IsKeepAlive = false;
        /// <summary>
        /// The ASCII bytes of "--" followed by the Content-Type boundary. A non-null value routes
        /// the body into the multipart path of CheckPool.
        /// </summary>
        public byte[] boubyte;
        /// <summary>
        /// Byte count of the last read into buffer. HandlingSSL also uses it to see whether that
        /// read filled the buffer. The multipart path treats it as the number of valid bytes in
        /// buffer.
        /// </summary>
        int readbyte;
        /// <summary>
        /// Counts idle 2 ms sleeps in the parent-backed loops.
        /// </summary>
        int tryCount = 0;
        /// <summary>
        /// Pass budget for the parent-backed loops. Each pass spends one unless IsKeepAlive is set,
        /// so a quiet plain connection ends after about 10000 × 2 ms = 20 s of sleeps.
        /// </summary>
        int CountOut = 10000;
        /// <summary>
        /// Bytes received but not yet consumed. The parsers drop what they use with Cut or by
        /// clearing it.
        /// </summary>
        MemoryStream mem = new MemoryStream();

        public String[] Header;
        public String Method = "";
        /// <summary>
        /// Length of the header bytes before the blank line; ContentIndex is this plus 4, the start
        /// of the body within mem.
        /// </summary>
        int HeadLength = -1;
        int ContentIndex = -1;
        /// <summary>
        /// From the Content-Length header. It is 0 when the header is absent, and -1 after a
        /// finished body resets it.
        /// </summary>
        long ContentLength = -1;
        byte[] receiveData;
        /// <summary>
        /// Created by a "#session=" WebSocket meta message whose value matches a user. Later
        /// "#key=value" messages are stored into it.
        /// </summary>
        public Webmo Request;
        public NetReceiveEvent OnReceive;
        public NetReceiveStreamEvent OnReceiveStream;
        /// <summary>
        /// Multipart form fields collected as "name=value&amp;", with each file part adding
        /// "filename=name&amp;".
        /// </summary>
        public String PostPara = "";

        /// <summary>
        /// Parent-less mode: Parent and Key stay null, so only HandlingSingle or HandlingSingleSSL
        /// can serve this instance.
        /// </summary>
        public ConThread(Socket soc, NetReceiveEvent onReceive)
        {
            this.Handler = soc;
            this.OnReceive = onReceive;
        }

        /// <summary>
        /// Parent-backed mode: reading soc.RemoteEndPoint here requires a connected socket.
        /// </summary>
        public ConThread(Socket soc, NetService parent)
        {
            this.Handler = soc;
            this.Parent = parent;
            this.Key = soc.RemoteEndPoint.ToString();
        }

        /// <summary>
        /// certificate must be assigned before this call, because it decides between the TLS and
        /// plain loop. Both the Parent and the certificate choice are fixed once the thread starts.
        /// </summary>
        public void Start()
        {
            if (Parent == null)
            {
                if (certificate == null)
                    Thread = new Thread(HandlingSingle);
                else
                    Thread = new Thread(HandlingSingleSSL);
                Thread.Start();
                return;
            }
            if (certificate == null)
                Thread = new Thread(Handling);
            else
                Thread = new Thread(HandlingSSL);
            Thread.Start();
        }

        /// <summary>
        /// ListenSSL reads sslStream and uses Parent, so a stream must already exist, for example
        /// from ConnectAsClient, and the parent constructor must have been used.
        /// </summary>
        public void StartListen()
        {
            Thread = new Thread(ListenSSL);
            Thread.Start();
        }

        /// <summary>
        /// Integer percentage truncated toward zero; for example, Percent(1, 3) gives (int)33.33 =
        /// 33.
        /// </summary>
        int Percent(int a, int b)
        {
            return (int)(a / (double)b * 100);
        }

        /// <summary>
        /// Decodes one masked frame from the front of data, a copy of mem, and removes that frame
        /// from mem with Cut. An empty result means nothing to dispatch yet. For bytes 0x81 0x85:
        /// the top bit is set, Mode is 1, the length is 133 - 128 = 5, the mask is bytes 2–5, the
        /// payload is bytes 6–10, and Cut(mem, 11) drops the frame.
        /// </summary>
        byte[] WebSocketReader(byte[] data)
        {
            // Two header bytes plus a four-byte mask are the least a masked frame can carry, so
            // anything shorter waits for more data.
            if (data.Length < 6) return new byte[0];
            byte opcode = (byte)(data[0]);
            // Holds the top bit of the second byte, which the frame uses as its mask bit, not the
            // first byte's final-fragment bit.
            bool fin = ((data[1] & 0x80) != 0);
            int mode = (byte)(data[0] & 0xF);
            // Subtracting 128 strips the mask bit, leaving the seven-bit length field.
            int msglen = (byte)data[1] - 128;
            int offset = 2;

            this.Mode = (byte)mode;

            // Length 126 means a 16-bit big-endian length in bytes 2–3. Swapping them before
            // BitConverter gives the right value on a little-endian machine; for example, 0x01
            // 0x00 becomes 256, and the mask then starts at offset 4.
            if (msglen == 126)
            {
                msglen = BitConverter.ToUInt16(new byte[] { data[3], data[2] }, 0);
                offset = 4;
            }
            else if (msglen == 127)
            {
                Console.WriteLine("TODO: msglen == 127, needs qword to store msglen");
            }

            // An empty payload still consumes the header and the 4-byte mask from mem, but returns
            // no data, so CheckWebSocket does not dispatch on it.
            if (msglen == 0)
            {
                Console.WriteLine("msglen == 0");
                Cut(mem, offset + 4);
            }
            else if (fin)
            {
                // A frame longer than what has arrived: over TLS the rest is read here directly
                // into mem, because Handler.Available does not see data SslStream has already
                // buffered. On a plain socket the method returns empty and leaves mem whole for
                // the next read.
                if (data.Length < offset + 4 + msglen && Mode != 8)
                {
                    if (sslStream != null)
                    {
                        int n = 0;
                        do
                        {
                            n = sslStream.Read(buffer, 0, buffer.Length);
                            mem.Write(buffer, 0, n);
                        } while (mem.Length < offset + 4 + msglen && n != 0);
                        data = mem.ToArray();
                    }
                    else
                    {
                        return new byte[0];
                    }
                }
                byte[] decoded = new byte[msglen];
                byte[] masks = new byte[4] { data[offset], data[offset + 1], data[offset + 2], data[offset + 3] };
                offset += 4;

                // Each payload byte is XORed with mask byte i % 4, so the mask repeats every four
                // bytes.
                for (int i = 0; i < msglen; ++i)
                    decoded[i] = (byte)(data[offset + i] ^ masks[i % 4]);
                // Drops exactly this frame from mem, leaving any following frame at the front for
                // the next pass.
                Cut(mem, offset + msglen);
                return decoded;                
            }
            else
            {
                Console.WriteLine("mask bit not set" + data.Length + "--" + Encoding.ASCII.GetString(data));
            }
            return new byte[0];
        }        

        /// <summary>
        /// Plain-socket loop with a parent: it polls Available instead of blocking, so it can
        /// notice Parent.IsRun going false and count idle passes. It stops when the parent stops,
        /// the socket disconnects or CountOut runs out.
        /// </summary>
        private void Handling()
        {
            tryCount = 0;

            try
            {
                while (Parent.IsRun && Handler.Connected && CountOut > 0)
                {
                    // Keep-alive connections, set by a WebSocket upgrade, do not spend the pass
                    // budget, so they stay open while the parent runs and the socket is connected.
                    if(!IsKeepAlive) CountOut--;
                    if (Handler.Available == 0)
                    {
                        Thread.Sleep(2);
                        tryCount++;
                        // tryCount is not reset when data arrives here, so it counts idle passes
                        // since the loop began. After 500 of them, roughly one second of sleeps,
                        // the timeout flags are set, while the loop goes on within CountOut.
                        if (tryCount > 500)
                        {
                            IsRun = false;
                            IsTimeOut = true;
                        }
                        continue;
                    }

                    // Receive is only reached when Available is non-zero, so it returns without
                    // waiting.
                    readbyte = Handler.Receive(buffer);

                    if (Handler.Connected && readbyte > 0)
                    {
                        mem.Write(buffer, 0, readbyte);
                        // Every read goes through CheckPool, which may consume mem and may itself
                        // block while reading the rest of a body.
                        CheckPool();
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("https handle:" + ex.Message);
                IsDone = true;
                IsRun = false;
                IsError = true;
                if (fio != null) fio.Close();
                // Errors from parsing or reading end the loop here. The entry under Key in
                // Parent.Connection has its socket closed and is removed, and this key is also
                // dropped from ConnectionWS.
                if (Parent.Connection.Count > 0)
                {
                    if (Parent.Connection.ContainsKey(Key))
                    {
                        Parent.Connection[Key].Handler.Close();
                        Parent.Connection.Remove(Key);
                    }
                    if (Parent.ConnectionWS.ContainsKey(Key))
                    {
                        Parent.ConnectionWS.Remove(Key);
                    }
                }
            }
        }

        /// <summary>
        /// TLS loop with a parent. It is a server handshake that does not ask for a client
        /// certificate, allows TLS 1.0 to 1.2 and skips revocation checks. It then runs the same
        /// polling loop as Handling.
        /// </summary>
        private void HandlingSSL()
        {
            tryCount = 0;

            try
            {
                sslStream = new SslStream(new NetworkStream(Handler), false);
                sslStream.AuthenticateAsServer(certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);

                // Reads and writes that stall for 5 s throw. The empty catch turns that into the
                // end of the loop, and the finally block does the cleanup.
                sslStream.ReadTimeout = 5000;
                sslStream.WriteTimeout = 5000;

                while (Parent.IsRun && Handler.Connected && CountOut > 0)
                {
                    if (!IsKeepAlive) CountOut--;
                    // A read that filled the buffer may have left decrypted data in the SslStream.
                    if (Handler.Available == 0 && readbyte < buffer.Length)
                    {
                        Thread.Sleep(2);
                        tryCount++;
                        if (tryCount > 500)
                        {
                            IsRun = false;
                            IsTimeOut = true;
                        }
                        continue;
                    }

                    if (Handler.Connected)
                        readbyte = sslStream.Read(buffer, 0, buffer.Length);

                    if (Handler.Connected && readbyte > 0)
                    {
                        mem.Write(buffer, 0, readbyte);
                        CheckPool();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Runs on every way out of the loop, normal or thrown. It closes the TLS stream,
                // the socket and fio, then removes this key from both parent maps.
                IsDone = true;
                IsRun = false;
                sslStream.Close();
                Handler.Close();
                if (fio != null) fio.Close();

                if (Parent.Connection.ContainsKey(Key))
                {
                    Parent.Connection.Remove(Key);
                }
                if (Parent.ConnectionWS.ContainsKey(Key))
                {
                    Parent.ConnectionWS.Remove(Key);
                }
            }
        }

        /// <summary>
        /// Completion callback for a BeginAuthenticateAsClient call whose AsyncState is the
        /// SslStream. EndAuthenticateAsClient throws any handshake failure, which is caught and
        /// logged.
        /// </summary>
        static void AuthenticateCallback(IAsyncResult ar)
        {
            SslStream stream = (SslStream)ar.AsyncState;
            try
            {                
                stream.EndAuthenticateAsClient(ar);
                Console.WriteLine("Authentication succeeded.");
                Console.WriteLine("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength);
                Console.WriteLine("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength);
                Console.WriteLine("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength);
                Console.WriteLine("Protocol: {0}", stream.SslProtocol);

                // Encode a test message into a byte array.
                // Signal the end of the message using the "<EOF>".
                byte[] messsage = Encoding.UTF8.GetBytes("Hello from the client." + "<EOF>");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);                
            }            
        }

        /// <summary>
        /// Consumes mem in this order: the header first, then one body path. Chunked and WebSocket
        /// bodies return at once. Multipart bodies are streamed and return when done. Any other
        /// body is read up to ContentLength and handed to Parent.Recieve.
        /// </summary>
        void CheckPool()
        {
            // Until mem holds a full header block, nothing else can be parsed; the bytes stay in
            // mem for the next read.
            if (Header == null && !CheckHeader())
                return;

            if (IsChunked)
            {
                CheckChunked();
                return;
            }

            if (IsWebSocket)
            {
                CheckWebSocket();
                return;
            }

            // Multipart upload. The TLS and plain branches below run the same scan and differ only
            // in the read call.
            if (ContentLength > 0 && boubyte != null)
            {
                PostPara = "";
                //multi file
                if (sslStream != null)
                {
                    #region multi file https
                    if (boubyte != null)
                    {
                        bool isf = false;
                        int m = 0;
                        long len = mem.Length;
                        string fn = "";
                        bool nea = false;
                        int keep = 0;
                        // fin is the total byte count of header plus body, and len counts the
                        // bytes received so far. nea forces one pass when everything has already
                        // arrived.
                        long fin = ContentIndex + ContentLength;
                        if (fin == len)
                            nea = true;
                        while ((fin > len || nea) && Parent.IsRun && IsConnected())
                        {
                            // First pass: mem is emptied and the scan starts at ContentIndex
                            // inside buffer. This expects the last read to hold the whole header
                            // and the body start at the same offsets as mem did.
                            if (mem.Length > 0)
                            {
                                mem.Position = 0;
                                mem.SetLength(0);
                                m = ContentIndex;
                            }
                            else
                            {
                                m = 0;
                                // The tail not handled yet (a boundary may begin in it) leads the next read.
                                Array.Copy(buffer, readbyte - keep, buffer, 0, keep);
                                readbyte = keep + sslStream.Read(buffer, keep, buffer.Length - keep);
                                len += readbyte - keep;
                                keep = 0;
                            }
                            // Zeroes the stale bytes after the valid data, so leftovers from an
                            // earlier, longer read cannot be matched as a boundary.
                            Array.Clear(buffer, readbyte, buffer.Length - readbyte);

                            nea = false;
                            // m is where the next boundary starts in the window; a negative value
                            // means none was found.
                            m = Bytes.IndexOf(buffer, boubyte, m);
                            if (m >= 0)
                            {                                
                                Console.WriteLine("koi");
                                // Walks part after part while a whole boundary fits in the valid
                                // bytes of the window.
                                while (m + boubyte.Length <= readbyte)
                                {
                                    // nm is the blank line ending the part's own headers. Without
                                    // it, the part header is split across reads.
                                    int nm = Bytes.IndexOf(buffer, NetData.WebHeaderBreak, m + boubyte.Length);

                                    if (nm == -1)
                                    {
                                        // The part header is incomplete. Open-file bytes before
                                        // the boundary, minus the CRLF that precedes it, go out
                                        // with code 2, and the bytes from the boundary onward are
                                        // kept as the next window's head.
                                        if (m > 0)
                                        {
                                            if (isf)
                                            {
                                                Parent.RecieveStream(this, buffer, 0, m - 2, 2);
                                            }
                                            keep = readbyte - m;
                                        }
                                        m = readbyte;
                                        break;
                                    }
                                    else
                                    {
                                        // n2 is the following boundary. If it is inside the
                                        // window, the whole part is here; otherwise the part runs
                                        // past this read.
                                        int n2 = Bytes.IndexOf(buffer, boubyte, nm + 4);
                                        // The part header text lies between the CRLF after the
                                        // boundary and the blank line. It is decoded as UTF-8 so
                                        // file names keep their characters.
                                        string h = Encoding.UTF8.GetString(Bytes.SubBytes(buffer, m + boubyte.Length + 2, nm - m - boubyte.Length - 2));
                                        Console.WriteLine(h);
                                        fn = NetData.GetFileName(h.Split('\n'));

                                        // As this code uses the fourth argument of RecieveStream:
                                        // 1 carries a new file's first bytes, 2 more bytes of the
                                        // open file, 3 ends a file and 4 ends the whole upload.
                                        if (fn.Length > 0)
                                        {
                                            // A new file part closes the one still open: its last
                                            // bytes up to the CRLF before this boundary go out,
                                            // then the end signal.
                                            if (isf)
                                            {
                                                if (m > 0)
                                                {
                                                    if (isf)
                                                    {
                                                        Parent.RecieveStream(this, buffer, 0, m - 2, 2);                                                        
                                                    }
                                                }
                                                isf = false;
                                                Parent.RecieveStream(this, null, 0, 0, 3);                                                
                                            }
                                            PostPara = PostPara + "filename=" + fn + "&";

                                            // The whole file is in this window. Its content ends 2
                                            // bytes before the next boundary, dropping the CRLF,
                                            // and is sent as the start and then as the end of the
                                            // file.
                                            if (n2 > 0)
                                            {
                                                Parent.RecieveStream(this, buffer, nm + 4, n2 - nm - 4 - 2, 1);
                                                Parent.RecieveStream(this, buffer, nm + 4, n2 - nm - 4, 3);                                                
                                                isf = false;
                                                m = n2;
                                            }
                                            else
                                            {
                                                // The file continues past this read. Up to boundary
                                                // length + 2 bytes are held back, because a CRLF and
                                                // boundary split across reads may start there. For a
                                                // 10-byte boundary, at most 12 bytes are kept and
                                                // the rest is sent with code 1.
                                                keep = Math.Min(boubyte.Length + 2, readbyte - nm - 4);
                                                Parent.RecieveStream(this, buffer, nm + 4, readbyte - nm - 4 - keep, 1);
                                                isf = true;
                                                m = readbyte;
                                            }
                                        }
                                        else
                                        {
                                            // A plain form field also ends any open file, whose
                                            // bytes before the boundary are flushed with code 2.
                                            if (isf && m > 0)
                                            {
                                                Parent.RecieveStream(this, buffer, 0, m, 2);
                                            }

                                            if (n2 > 0)
                                            {
                                                // Field value: from after the blank line to the CRLF
                                                // before the next boundary, added as "name=value&".
                                                byte[] d = Bytes.SubBytes(buffer, nm + 4, n2 - nm - 4 - 2);
                                                this.PostPara += GetName(h.Split('\n')) + "=" + Encoding.UTF8.GetString(d) + "&";
                                                m = n2;
                                            }
                                            else
                                            {
                                                // A field cut off by the read is kept from its
                                                // boundary onward, so the next pass sees it whole.
                                                keep = m > 0 ? readbyte - m : 0;
                                                m = readbyte;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // No boundary in the window. The last boundary length + 2 bytes
                                // are kept in case a boundary straddles reads, and the rest is
                                // file data if a file is open.
                                keep = Math.Min(boubyte.Length + 2, readbyte);
                                if (isf)
                                {                                    
                                    Parent.RecieveStream(this, buffer, 0, readbyte - keep, 2);
                                }
                            }

                        }

                        // The upload ended while a file was still open, so that file is closed
                        // before the final check.
                        if (isf)
                        {
                            isf = false;
                            Parent.RecieveStream(this, null, 0, 0, 3);
                        }
                        // Closed before the whole body came: no reply of a finished upload.
                        if (fin > len) return;

                        // The body completed: flags are set, and mem, Header and ContentLength are
                        // reset so the next request on this connection starts from a new header.
                        // Then code 4 reports the end of the upload.
                        IsDone = true;
                        IsRun = false;

                        mem.Position = 0;
                        mem.SetLength(0);
                        Header = null;
                        ContentLength = -1;
                        Parent.RecieveStream(this, null, 0, 0, 4);                        
                        return;
                    }

                    while (ContentIndex + ContentLength > mem.Length && Parent.IsRun && Handler.Connected)
                    {
                        readbyte = sslStream.Read(buffer, 0, buffer.Length);
                        mem.Write(buffer, 0, readbyte);
                    }
                    #endregion
                }
                else
                {
                    #region multi file http
                    // Same multipart scan as the TLS branch above, reading from the socket instead
                    // of sslStream.
                    if (boubyte != null)
                    {
                        bool isf = false;
                        int m = 0;
                        long len = mem.Length;
                        string fn = "";
                        bool nea = false;
                        int keep = 0;
                        long fin = ContentIndex + ContentLength;
                        if (fin == len)
                            nea = true;
                        while ((fin > len || nea) && Parent.IsRun && IsConnected())
                        {
                            if (mem.Length > 0)
                            {
                                mem.Position = 0;
                                mem.SetLength(0);
                                m = ContentIndex;
                            }
                            else
                            {
                                m = 0;
                                // The tail not handled yet (a boundary may begin in it) leads the next read.
                                Array.Copy(buffer, readbyte - keep, buffer, 0, keep);
                                // Same carry-over as the TLS branch: the kept tail stays at the
                                // front and the new bytes land after it.
                                readbyte = keep + Handler.Receive(buffer, keep, buffer.Length - keep, SocketFlags.None);
                                len += readbyte - keep;
                                keep = 0;
                            }
                            Array.Clear(buffer, readbyte, buffer.Length - readbyte);

                            nea = false;
                            // The plain branch searches for the boundary with Bytes.IndexOf1,
                            // while the later searches and the TLS branch use Bytes.IndexOf.
                            m = Bytes.IndexOf1(buffer, boubyte, m);
                            if (m >= 0)
                            {
                                while (m + boubyte.Length <= readbyte)
                                {
                                    int nm = Bytes.IndexOf(buffer, NetData.WebHeaderBreak, m + boubyte.Length);

                                    if (nm == -1)
                                    {
                                        if (m > 0)
                                        {
                                            if (isf)
                                            {
                                                Parent.RecieveStream(this, buffer, 0, m - 2, 2);
                                            }
                                            keep = readbyte - m;
                                        }
                                        m = readbyte;
                                        break;
                                    }
                                    else
                                    {
                                        int n2 = Bytes.IndexOf(buffer, boubyte, nm + 4);
                                        string h = Encoding.UTF8.GetString(Bytes.SubBytes(buffer, m + boubyte.Length + 2, nm - m - boubyte.Length - 2));
                                        fn = NetData.GetFileName(h.Split('\n'));

                                        if (fn.Length > 0)
                                        {
                                            if (isf)
                                            {
                                                if (m > 0)
                                                {
                                                    if (isf)
                                                    {
                                                        Parent.RecieveStream(this, buffer, 0, m - 2, 2);                                                        
                                                    }
                                                }
                                                isf = false;
                                                Parent.RecieveStream(this, null, 0, 0, 3);                                                
                                            }
                                            PostPara = PostPara + "filename=" + fn + "&";
                                            if (n2 > 0)
                                            {
                                                Parent.RecieveStream(this, buffer, nm + 4, n2 - nm - 4 - 2, 1);
                                                Parent.RecieveStream(this, buffer, nm + 4, n2 - nm - 4, 3);                                                
                                                isf = false;
                                                m = n2;
                                            }
                                            else
                                            {
                                                keep = Math.Min(boubyte.Length + 2, readbyte - nm - 4);
                                                Parent.RecieveStream(this, buffer, nm + 4, readbyte - nm - 4 - keep, 1);
                                                isf = true;
                                                m = readbyte;
                                            }
                                        }
                                        else
                                        {
                                            if (isf && m > 0)
                                            {
                                                Parent.RecieveStream(this, buffer, 0, m, 2);
                                            }

                                            if (n2 > 0)
                                            {
                                                byte[] d = Bytes.SubBytes(buffer, nm + 4, n2 - nm - 4 - 2);
                                                this.PostPara += GetName(h.Split('\n')) + "=" + Encoding.UTF8.GetString(d) + "&";
                                                m = n2;
                                            }
                                            else
                                            {
                                                keep = m > 0 ? readbyte - m : 0;
                                                m = readbyte;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                keep = Math.Min(boubyte.Length + 2, readbyte);
                                if (isf)
                                {                                    
                                    Parent.RecieveStream(this, buffer, 0, readbyte - keep, 2);
                                }
                            }

                        }

                        if (isf)
                        {
                            isf = false;
                            Parent.RecieveStream(this, null, 0, 0, 3);
                        }
                        // Closed before the whole body came: no reply of a finished upload.
                        if (fin > len) return;

                        IsDone = true;
                        IsRun = false;

                        mem.Position = 0;
                        mem.SetLength(0);
                        Header = null;
                        ContentLength = -1;
                        Parent.RecieveStream(this, null, 0, 0, 4);                        
                        return;
                    }

                    while (ContentIndex + ContentLength > mem.Length && Parent.IsRun && Handler.Connected)
                    {
                        readbyte = Handler.Receive(buffer);
                        mem.Write(buffer, 0, readbyte);
                    }
                    #endregion
                }
            }
            
            // Fixed-length body: blocks reading until mem holds header plus ContentLength bytes.
            // The readbyte > 0 test stops when a read returns nothing because the peer closed.
            if (ContentLength > 0 && boubyte == null)
            {
                if (sslStream != null)
                {
                    while (ContentIndex + ContentLength > mem.Length && Parent.IsRun && Handler.Connected && readbyte > 0)
                    {
                        readbyte = sslStream.Read(buffer, 0, buffer.Length);
                        mem.Write(buffer, 0, readbyte);                        
                    }
                }
                else
                {
                    while (ContentIndex + ContentLength > mem.Length && Parent.IsRun && Handler.Connected && readbyte > 0)
                    {
                        readbyte = Handler.Receive(buffer);
                        mem.Write(buffer, 0, readbyte);                        
                    }
                }
            }

            // Hands over only when mem holds exactly header plus body. With a 96-byte header text,
            // ContentIndex is 100. A GET with no Content-Length matches once mem holds those 100
            // bytes, and an empty body is passed. Content-Length 50 matches at 150 bytes.
            if (ContentIndex + ContentLength == mem.Length)
            {
                receiveData = mem.ToArray();
                receiveData = Bytes.SubBytes(receiveData, ContentIndex);
                IsDone = true;
                IsRun = false;
                Parent.Recieve(this, receiveData);
                mem.Position = 0;
                mem.SetLength(0);
                Header = null;
                ContentLength = -1;                
            }
        }

        /// <summary>
        /// Returns false while no header block is complete. When it returns true, Header,
        /// HeadLength, ContentLength, ContentIndex and the body-type fields are set for CheckPool.
        /// </summary>
        bool CheckHeader()
        {            
            byte[] d = Bytes.SubRightBytes(mem.ToArray(), NetData.WebHeaderBreak);

            if(d==null || d.Length==0) return false;

            string s = Encoding.ASCII.GetString(d);
            // Headers are read as ASCII, except when a file name appears; then they are decoded
            // again as UTF-8 so non-ASCII file names survive.
            if (s.IndexOf("filename=") > 0) s = Encoding.UTF8.GetString(d);
            Header = s.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            HeadLength = d.Length; 
            ContentLength = GetContentLength(Header);
            // No Content-Length: the body may be chunked. In that case the header is cut from mem,
            // leaving only chunk data.
            if (ContentLength == 0)
            {
                IsChunked = CheckChunked(Header);
                if (IsChunked)
                {
                    IsStream = CheckIsStream(Header);
                    memchun = new MemoryStream();
                    if (mem.Length > (HeadLength + 4))
                    {
                        Cut(mem, HeadLength + 4);
                    }
                    else
                    {
                        // The header came with no chunk data. mem is cleared and false returned,
                        // but Header stays set, so the next CheckPool call skips the header check
                        // and goes straight to CheckChunked.
                        mem.Position = 0;
                        mem.SetLength(0);
                        return false;
                    }
                }
            }
            IsWebSocket = CheckWebSocket(Header);

            String bo = GetBoundary(Header);
            if (bo.Length > 0)
                boubyte = System.Text.Encoding.ASCII.GetBytes("--" + bo);
            else
                boubyte = null;

            if (IsWebSocket)
            {
                // The WebSocket accept value is built from the client's key plus the fixed value
                // the handshake requires, hashed and base64-encoded.
                string datacode = Regex.Match(s, "Sec-WebSocket-Key: (.*)", RegexOptions.IgnoreCase).Groups[1].Value.Trim(); //lets use regex for just a little bit
                string protocol = datacode + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"; //RFC Magic :O
                byte[] Hash = F.SHA1byte(Encoding.UTF8.GetBytes(protocol)); //produce another hash
                string secret = F.ToBase64(Hash);
                //this is the response
                byte[] responseData = System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Accept: " + secret + "\r\n\r\n");
                // After the 101 reply, mem is cleared, this connection is registered in
                // ConnectionWS, and it is marked keep-alive so CountOut stops shrinking.
                Send(responseData);
                mem.Position = 0;
                mem.SetLength(0);
                Parent.ConnectionWS.Add(Key, this);
                IsKeepAlive = true;
            }

            // The body starts after the header bytes and the 4-byte blank line.
            ContentIndex = HeadLength + 4;
            
            return true;
        }

        /// <summary>
        /// Takes the first chunk from mem: a hexadecimal size line, CRLF, data, CRLF. For
        /// "5\r\nhello\r\n", the size text is 1 byte, ch is 5, the chunk needs 1 + 2 + 5 = 8 bytes,
        /// and Cut removes 1 + 4 + 5 = 10. An incomplete chunk returns false and waits.
        /// </summary>
        bool CheckChunked()
        {
            if (mem.Length == 0) return false;
            int ch = 0;
            byte[] bt = mem.ToArray();
            int m = Bytes.IndexOf(bt, NetData.WebLineBreak, 0);
            byte[] chh = Bytes.SubBytes(bt, 0, m);
            ch = Int32.Parse(Encoding.ASCII.GetString(chh), System.Globalization.NumberStyles.HexNumber);

            if (ch > 0)
            {
                if (chh.Length + 2 + ch <= bt.Length)
                {
                    // A stream body, from a User-Agent beginning with Lavf, goes to the parent
                    // chunk by chunk. Other bodies gather in memchun until the end.
                    if (IsStream)
                    {
                        receiveData = Bytes.SubBytes(bt, chh.Length + 2, ch);
                        Parent.Recieve(this, receiveData);
                    }
                    else
                    {
                        memchun.Write(bt, chh.Length + 2, ch);
                    }

                    Cut(mem, chh.Length + 4 + ch);
                    // A short remainder may be the terminating zero-size line. Reading its size
                    // here lets "0\r\n\r\n" finish the body in this same call instead of waiting
                    // for another read.
                    if (mem.Length > 0 && mem.Length < 10)
                    {
                        m = Bytes.IndexOf(mem.ToArray(), NetData.WebLineBreak, 0);
                        if (m > 0)
                        {
                            chh = Bytes.SubBytes(mem.ToArray(), 0, m);
                            ch = Int32.Parse(Encoding.ASCII.GetString(chh), System.Globalization.NumberStyles.HexNumber);
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            // The zero-size chunk ends the body: a gathered body is handed over once, then mem and
            // Header are reset for the next request.
            if (ch == 0)
            {                
                if (!IsStream)
                {
                    receiveData = memchun.ToArray();
                    Parent.Recieve(this, receiveData);                    
                }                
                IsDone = true;
                IsRun = false;
                mem.Position = 0;
                mem.SetLength(0);
                Header = null;
            }
            return true;
        }

        bool CheckWebSocket()
        {
            // Each whole frame in mem in turn; a partial one stays for the next read.
            long left = 0;
            // A pass that leaves mem the same length has found only a partial frame, so the loop
            // stops and waits for more bytes.
            while (mem.Length > 0 && mem.Length != left)
            {
                left = mem.Length;
                receiveData = mem.ToArray();
                receiveData = WebSocketReader(receiveData);
                if (receiveData.Length > 0)
                {
                    // Close frame: the socket stored under this key in Parent.Connection is closed
                    // and the key leaves ConnectionWS.
                    if (Mode == 0x8)
                    {
                        if (Parent.ConnectionWS.ContainsKey(Key))
                        {
                            Parent.Connection[Key].Handler.Close();
                            Parent.ConnectionWS.Remove(Key);
                        }
                    }
                    else if (Mode == 0x9)
                    {
                        Console.WriteLine("Websocket ping");
                        // Ping: the reply is a pong frame carrying the same payload.
                        Send(NetData.WebSocket(0xa, receiveData, true));
                    }
                    else if (Mode == 0xa)
                    {
                        Console.WriteLine("Websocket pong");
                    }
                    else if (receiveData.Length > 3 && receiveData[0] == 35)
                    {
                        //meta
                        string mstr = Encoding.UTF8.GetString(receiveData).Substring(1);                        
                        int ix = mstr.IndexOf('=');
                        if (ix > 0)
                        {
                            string key = mstr.Substring(0, ix);
                            string val = mstr.Substring(ix + 1);

                            switch (key)
                            {                                
                                case "session":
                                    if (val.Length > 0)
                                    {
                                        // A session value that matches a user creates a new
                                        // Request bound to that user, with a generated Id. The Id
                                        // is sent back as "#{"user":..,"id":..}".
                                        Obj u = F.UserIO.Data.GetMatch("session", val);
                                        if (u != null)
                                        {
                                            Webmo r = new Webmo();
                                            r.User = u;
                                            Id = "sellanex" + F.RandomText(28);
                                            r.SetValue("id", Id);
                                            Request = r;
                                            SendWebSocket("#{\"user\":\"" + u.ID + "\",\"id\":\"" + Id + "\"}");
                                        }
                                    }
                                    break;
                                case "channel":
                                    if (val.Length > 0) Channel = val.ToString();
                                    break;
                                default:
                                    // Any other meta key is stored on the request only after a
                                    // session has created one; before that it is ignored.
                                    if (Request != null) Request.SetValue(key, val);
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Every other data frame goes to the parent as decoded payload bytes.
                        Parent.Recieve(this, receiveData);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sets ContentLength, IsChunked and IsWebSocket from header lines in one scan. Later lines
        /// overwrite earlier ones, and "chunked" is matched with case.
        /// </summary>
        void ParserHeaders(string[] headers)
        {
            if (headers != null)
            {
                foreach (String s in headers)
                {
                    if (s.IndexOf("Content-Length", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The value after the first colon is parsed, so a non-numeric value throws
                        // FormatException to the caller.
                        ContentLength = Int64.Parse(s.Substring(s.IndexOf(':') + 1).Trim());
                        continue;
                    }
                    if (s.IndexOf("chunked") >= 0)
                    {
                        IsChunked = true;
                        continue;
                    }
                    if (s.IndexOf("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        IsWebSocket = true;
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first start bytes and keeps the rest. Ten bytes with Cut(m, 4) leave six,
        /// and the position ends after them so later Writes append. A start beyond the length
        /// leaves m untouched.
        /// </summary>
        void Cut(MemoryStream m, int start)
        {
            if (start <= m.Length)
            {
                byte[] b = Bytes.SubBytes(m.ToArray(), start);
                m.Position = 0;
                m.SetLength(0);
                m.Write(b, 0, b.Length);
            }
        }

        /// <summary>
        /// Returns the value of the first line containing "Content-Length" in any case, or 0 when
        /// no line has it. A bad value throws.
        /// </summary>
        long GetContentLength(string[] headers)
        {
            if (headers != null)
            {
                foreach (String s in headers)
                {
                    if (s.IndexOf("Content-Length", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return Int64.Parse(s.Substring(s.IndexOf(':') + 1).Trim());
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the rest of the first line that has "boundary=" after its first character, taken
        /// as it stands to the line's end, or "" when none.
        /// </summary>
        string GetBoundary(string[] headers)
        {
            if (headers == null) return "";
            int a = 0;
            for (int i = 0; i < headers.Length; i++)
            {
                a = headers[i].IndexOf("boundary=");
                if (a > 0)
                {
                    return headers[i].Substring(a + 9);
                }
            }
            return "";
        }

        /// <summary>
        /// True when any header line contains "chunked", matched with case.
        /// </summary>
        bool CheckChunked(string[] headers)
        {
            if (headers != null)
            {
                foreach (String s in headers)
                {
                    if (s.IndexOf("chunked") >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a part's field name from the first line with " name=" and drops its first and last
        /// characters, the quotes. For example, `form-data; name="title"` gives title. A name with
        /// '&amp;' is passed through F.HtmlDecode, and each '?' is then replaced by a space.
        /// </summary>
        string GetName(string[] headers)
        {
            if (headers != null)
            {
                foreach (String s in headers)
                {
                    if (s.IndexOf(" name=") > 0)
                    {
                        string nm = s.Substring(s.IndexOf(" name=") + 6).Trim();
                        nm = nm.Substring(1, nm.Length - 2);
                        if (nm.IndexOf('&') >= 0)
                        {
                            nm = F.HtmlDecode(nm).Replace('?', ' ');
                        }
                        return nm;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// True for a User-Agent beginning with "Lavf", which makes a chunked body go out chunk by
        /// chunk.
        /// </summary>
        bool CheckIsStream(string[] headers)
        {
            if (headers != null)
            {
                foreach (String s in headers)
                {
                    if (s.IndexOf("User-Agent: Lavf") >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Needs a non-null array; CheckHeader always passes the split header.
        /// </summary>
        bool CheckWebSocket(string[] headers)
        {
            foreach (String s in headers)
            {
                if (s.IndexOf("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A socket that polls readable within 1 ms while Available is 0 has been closed by the
        /// peer. The disposed check runs first, because Poll on a disposed socket throws.
        /// </summary>
        public bool IsConnected()
        {
            if (SocketIsDisposed(this.Handler))
            {
                return false;
            }
            else
            {
                return !(this.Handler.Poll(1000, SelectMode.SelectRead) && (this.Handler.Available == 0)) && this.Handler.Connected;
            }
        }

        /// <summary>
        /// Reads the socket's non-public CleanedUp property by reflection to learn whether it has
        /// been disposed.
        /// </summary>
        public static bool SocketIsDisposed(Socket s)
        {
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty;

            System.Reflection.PropertyInfo pi = s.GetType().GetProperty("CleanedUp", flags);

            return (bool)pi.GetValue(s, null);
        }

        /// <summary>
        /// TLS reader for a parent-backed connection, started by StartListen. It joins reads until
        /// a header block is complete, hands it to Parent.Recieve, and then gathers TotalLength
        /// bytes when that is set. The key is removed from Parent.Connection however the loop ends.
        /// </summary>
        public void ListenSSL()
        {
            int tryCount = 0;            
            try
            {                
                while (Parent.IsRun && Handler.Connected)
                {
                    if (Handler.Available == 0)
                    {
                        Thread.Sleep(2);
                        continue;
                    }

                    int n = 0;
                    try
                    {
                        if (Handler.Connected)
                            n = sslStream.Read(buffer, 0, buffer.Length);
                    }
                    catch
                    {
                        Console.WriteLine("Out: "+ Parent.Connection[Key].Handler.RemoteEndPoint);
                        Parent.Connection[Key].Handler.Close();
                        Parent.Connection.Remove(Key);
                        return;
                    }
                    // Zero-byte reads are counted, and more than 50 in a row end the loop. Any
                    // real data resets the count.
                    if (n == 0)
                    {
                        if (tryCount > 50) break;
                        tryCount++;
                        continue;
                    }

                    Last = DateTime.Now;

                    byte[] data = new byte[n];
                    System.Buffer.BlockCopy(buffer, 0, data, 0, n);                                        
                    // Keeps reading while the data is a single byte or lacks the blank line that
                    // ends a header, so the parent always gets a whole header block.
                    while (n == 1 || Bytes.IndexOf(data, NetData.WebHeaderBreak, 0) < 0)
                    {                        
                        try
                        {
                            if (Handler.Connected)
                                n = sslStream.Read(buffer, 0, buffer.Length);
                        }
                        catch
                        {
                            Console.WriteLine("OutA: "+ Parent.Connection[Key].Handler.RemoteEndPoint);
                            Parent.Connection[Key].Handler.Close();
                            Parent.Connection.Remove(Key);
                            return;
                        }
                        // A zero-byte read here ends the method; the finally block still removes
                        // the key.
                        if (n == 0) return;
                        byte[] c = new byte[n];
                        System.Buffer.BlockCopy(buffer, 0, c, 0, n);
                        data = Bytes.AddBytes(data, c);
                        n = data.Length;
                    }

                    Parent.Recieve(this, data);

                    if (this.TotalLength > 0)
                    {
                        if (this.PageFile)
                        {
                            // With PageFile set, a body over PageFileSize is not read here. With
                            // the default 1000000, a TotalLength of 2500000 is skipped and the
                            // loop goes back to waiting.
                            if (this.TotalLength > this.PageFileSize)
                            {
                                tryCount = 0;
                                continue;
                            }
                        }

                        // The block starts with the n bytes already received, which include the
                        // header, and the rest is read until TotalLength bytes are in place.
                        byte[] bdata = new byte[this.TotalLength];
                        System.Buffer.BlockCopy(data, 0, bdata, 0, n);
                        int tn = n;

                        if (this.TotalLength > 100000)
                        {
                            // Bodies over 100000 bytes are read through a fresh 16384-byte buffer,
                            // which stays in use for later reads on this connection.
                            buffer = new byte[16384];
                            while (Parent.IsRun && Handler.Connected && tn < this.TotalLength)
                            {
                                n = sslStream.Read(buffer, 0, buffer.Length);
                                if (n == 0) return;
                                System.Buffer.BlockCopy(buffer, 0, bdata, tn, n);
                                tn += n;
                                Last = DateTime.Now;
                            }
                        }
                        else
                        {
                            while (Parent.IsRun && Handler.Connected && tn < this.TotalLength)
                            {
                                n = sslStream.Read(buffer, 0, buffer.Length);
                                if (n == 0) return;
                                System.Buffer.BlockCopy(buffer, 0, bdata, tn, n);
                                tn += n;
                                Last = DateTime.Now;
                            }
                        }

                        Parent.Recieve(this, bdata);
                        bdata = new byte[0];
                    }
                    tryCount = 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("AAASSL:"+ex.Message);
            }
            finally
            {
                Parent.Connection.Remove(Key);
            }
        }        

        /// <summary>
        /// Parent-less plain loop: blocking Receive, each read passed to OnReceive. More than 50
        /// zero-byte reads in a row end it. Errors are only logged, and the socket is left as it
        /// is.
        /// </summary>
        private void HandlingSingle()
        {            
            int tryCount = 0;
            try
            {                
                while (Handler.Connected)
                {
                    int n = Handler.Receive(buffer);
                    if (n == 0)
                    {
                        if (tryCount > 50) break;
                        tryCount++;
                        continue;
                    }

                    byte[] data = new byte[n];
                    System.Buffer.BlockCopy(buffer, 0, data, 0, n);
                    OnReceive.Invoke(this, data);
                    if (this.TotalLength > 0)
                    {
                        // The block starts with the n bytes of the read just handed over. For a
                        // TotalLength of 300000 with a first read of 4096, reads go on until
                        // 300000 bytes are in place.
                        byte[] bdata = new byte[this.TotalLength];
                        System.Buffer.BlockCopy(buffer, 0, bdata, 0, n);
                        int tn = n;

                        if (this.TotalLength > 100000)
                        {
                            while (Handler.Connected && tn < this.TotalLength)
                            {
                                n = Handler.Receive(buffer);
                                // The peer closed before the block completed, so the partial block
                                // is dropped and the loop ends.
                                if (n == 0) return;
                                System.Buffer.BlockCopy(buffer, 0, bdata, tn, n);
                                tn += n;
                            }
                        }
                        else
                        {
                            while (Handler.Connected && tn < this.TotalLength)
                            {
                                n = Handler.Receive(buffer);
                                if (n == 0) return;
                                System.Buffer.BlockCopy(buffer, 0, bdata, tn, n);
                                tn += n;
                            }
                        }

                        OnReceive.Invoke(this, bdata);
                        bdata = new byte[0];
                    }
                    tryCount = 0;
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("BBB:" + ex.Message + tryCount);
            }
        }

        /// <summary>
        /// Parent-less TLS loop. The handshake requires a client certificate, allows only TLS 1.2,
        /// checks revocation and logs the negotiated details before reading. It then runs the same
        /// read-and-gather cycle as HandlingSingle.
        /// </summary>
        private void HandlingSingleSSL()
        {
            int tryCount = 0;
            try
            {                                
                sslStream = new SslStream(new NetworkStream(Handler), false, VerifyClientCertificate);
                // A failed handshake, including a missing or rejected client certificate, throws
                // AuthenticationException and is logged below.
                sslStream.AuthenticateAsServer(certificate, true, SslProtocols.Tls12, true);

                NetData.DisplaySecurityLevel(sslStream);
                NetData.DisplaySecurityServices(sslStream);
                NetData.DisplayCertificateInformation(sslStream);
                NetData.DisplayStreamProperties(sslStream);                

                // Set timeouts for the read and write to 5 seconds.
                sslStream.ReadTimeout = 5000;
                sslStream.WriteTimeout = 5000;

                while (Handler.Connected)
                {
                    int n = sslStream.Read(buffer, 0, buffer.Length);
                    if (n == 0)
                    {
                        if (tryCount > 50) break;
                        tryCount++;
                        continue;
                    }

                    byte[] data = new byte[n];
                    System.Buffer.BlockCopy(buffer, 0, data, 0, n);
                    OnReceive.Invoke(this, data);

                    if (this.TotalLength > 0)
                    {
                        byte[] bdata = new byte[this.TotalLength];
                        System.Buffer.BlockCopy(buffer, 0, bdata, 0, n);
                        int tn = n;

                        if (this.TotalLength > 100000)
                        {                            
                            while (Handler.Connected && tn < this.TotalLength)
                            {
                                n = sslStream.Read(buffer, 0, buffer.Length);
                                if (n == 0) return;
                                System.Buffer.BlockCopy(buffer, 0, bdata, tn, n);
                                tn += n;
                            }
                        }
                        else
                        {
                            while (Handler.Connected && tn < this.TotalLength)
                            {
                                n = sslStream.Read(buffer, 0, buffer.Length);
                                if (n == 0) return;
                                System.Buffer.BlockCopy(buffer, 0, bdata, tn, n);
                                tn += n;
                            }
                        }

                        OnReceive.Invoke(this, bdata);
                        bdata = new byte[0];
                    }
                    tryCount = 0;
                }
            }
            catch (AuthenticationException e)
            {
                Console.WriteLine(e.Message);               
            }
            catch (Exception ex)
            {
                Console.WriteLine("BBB:" + ex.Message + tryCount);
            }
        }

        /// <summary>
        /// The handshake succeeds only when no policy error is reported, so a client certificate
        /// that is absent, has an untrusted chain or a name mismatch fails it.
        /// </summary>
        bool VerifyClientCertificate(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (certificate != null)
            {
                Console.WriteLine("");
            }
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// The path is chosen by certificate, not by whether sslStream exists. With a certificate
        /// but no writable stream, nothing is sent. A TLS IOException is logged and closes the
        /// stream, so later sends write nothing.
        /// </summary>
        public void Send(byte[] data)
        {
            if (certificate != null && sslStream != null && sslStream.CanWrite)
            {
                try
                {
                    sslStream.Write(data);
                }
                catch (System.IO.IOException e) { Console.WriteLine(e.Message); sslStream.Close(); }
            }
            else if (certificate == null)
            {
                // A disposed socket is skipped rather than written to.
                if (!SocketIsDisposed(this.Handler)) Handler.Send(data);
            }
        }

        /// <summary>
        /// Sends the text as one frame built by NetData.WebSocket. A failed send drops this key
        /// from ConnectionWS, so that connection gets no further pushes through that map; this
        /// needs Parent to be set.
        /// </summary>
        public void SendWebSocket(string text)
        {
            try
            {
                this.Send(NetData.WebSocket(Encoding.UTF8.GetBytes(text),true));
            }
            catch
            {
                if (Parent.ConnectionWS.ContainsKey(Key))
                {
                    Parent.ConnectionWS.Remove(Key);
                }
            }
        }

        /// <summary>
        /// Writes straight to sslStream without checks, so it throws if no TLS stream has been
        /// created.
        /// </summary>
        public void SendSSL(byte[] data)
        {
            sslStream.Write(data);
        }

        /// <summary>
        /// Client-side TLS over the existing socket. The handshake blocks and checks the server
        /// certificate against host with default validation. It leaves sslStream ready for
        /// ListenSSL or SendSSL.
        /// </summary>
        public void ConnectAsClient(string host)
        {
            sslStream = new SslStream(new NetworkStream(Handler));
            sslStream.AuthenticateAsClient(host);
            Console.WriteLine(sslStream.RemoteCertificate);
        }
    }
}

/*
 * Runs a TCP listener on a background thread. It accepts clients on Port through a dual-stack IPv6
 * socket, reads the first line of each request and handles only the CONNECT method. For CONNECT it
 * resolves the target host, opens an IPv4 connection to it, sends a 200 reply to the client and
 * hands both sockets to a SocketAB, which is started and added to Connect. Any other method closes
 * the client socket. Accepting and header parsing run on the listener thread, one client at a
 * time. Stop clears IsRun and closes the listener, which makes a blocking Accept throw so the loop
 * can end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;

namespace Calnodex
{
    public class ProxyServer : MyJob
    {
        public int Port = 8888;
        public Socket waitinger;
        public List<SocketAB> Connect = new List<SocketAB>();

        public override void Start()
        {
            MyThread = new Thread(new ThreadStart(WaitingThread));
            this.IsRun = true;
            MyThread.Start();
            Status = 1;
        }

        public override void Stop()
        {
            try
            {
                this.IsRun = false;
                if (this.waitinger != null)
                    waitinger.Close();
            }
            catch
            {
            }
        }

        private void WaitingThread()
        {
            try
            {
                this.waitinger = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                // Turning off IPv6Only lets this single IPv6 socket also accept IPv4 clients as
                // mapped addresses.
                waitinger.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                waitinger.Bind(new System.Net.IPEndPoint(IPAddress.IPv6Any, Port));
                waitinger.Listen(100);
            }
            catch (Exception)
            {
                // If creating, binding or listening fails, for example because the port is in use,
                // the thread ends quietly and Status keeps the value set by Start.
                return;
            }
            // IsRun is checked once per accepted client, so Stop only takes effect after Accept
            // returns or throws.
            while (this.IsRun)
            {
                try
                {
                    Socket handle = waitinger.Accept();
                    try
                    {
                        ReadHeader(handle);
                    }
                    catch
                    {
                        // Any failure while reading the request or opening the upstream connection
                        // closes this client socket, and the listener keeps accepting.
                        handle.Close();
                    }
                }
                catch
                {
                }
            }
        }

        private void ReadHeader(Socket handler)
        {
            byte[] data = ReadByte(handler);
            // A zero-length read means the client closed the connection before sending anything.
            if (data.Length == 0)
            {
                handler.Close();
                return;
            }
            String str = System.Text.Encoding.ASCII.GetString(data);
            String[] header = str.Split('\n');
            String lin = header[0].TrimEnd();
            String[] lin1 = lin.Split(' ');
            String cmd = lin1[0];
            String url = lin1[1];
            int index = url.IndexOf("://");
            if (index > 0)
                url = url.Substring(index + 3);
            if (url.StartsWith("/"))
                url = url.Substring(1);
            String url1 = url;

            index = url.IndexOf('/');
            if (index > 0)
                url1 = url.Substring(0, url.IndexOf('/'));

            string hostName = "";
            // This local Port hides the listener's Port field and defaults to 80 when the host
            // part has no colon.
            int Port = 80;
            index = url1.IndexOf(':');
            if (index > 0)
            {
                Port = int.Parse(url1.Substring(index + 1));
                url1 = url1.Substring(0, index);
            }

            hostName = F.HostNameToIp(url1);
            Console.WriteLine(hostName + ":" + Port + " " + cmd + " " + url);
            switch (cmd)
            {
                case "CONNECT":
                    Socket sockB = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        IPEndPoint ep = NetFuntion.GetEndPoint(hostName + ":" + Port);
                        sockB.Connect(ep);

                        Thread.Sleep(20);
                        // The 200 reply goes out only after the upstream connect succeeds. If the
                        // connect fails, the upstream socket is closed and the exception is
                        // rethrown so the listener closes the client socket.
                        handler.Send(NetData.Message200OK(""));
                    }
                    catch
                    {
                        sockB.Close();
                        throw;
                    }
                    SocketAB newsock = new SocketAB();
                    newsock.A = handler;
                    newsock.B = sockB;
                    newsock.Pa = this;
                    newsock.IsRun = this.IsRun;
                    Thread.Sleep(20);
                    newsock.Start();
                    this.Connect.Add(newsock);

                    break;
                default:
                    handler.Close();
                    break;
            }
        }

        private static byte[] ReadByte(Socket handle)
        {
            // Only one Receive call is made, reading at most 10000 bytes, and the result is
            // trimmed to the bytes actually received.
            byte[] data = new byte[10000];

            int len = handle.Receive(data);
            return Bytes.SubBytes(data, 0, len);
        }
    }
}

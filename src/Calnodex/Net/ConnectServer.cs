/*
 * Opens a socket connection through a NetService and sends RTSP text requests over it, printing
 * whatever comes back to the console. The constructor hooks the service's receive and stop events
 * before calling Connect. Connect takes the ConThread that the service registered under the
 * returned key as Sender, then starts both the service and that thread. Flag gates sending to one
 * request at a time: SendQueue sets it to 1 on each write and ReceiveEvent sets it back to 0.
 * Requests made while Flag is 1 are queued in Qu and written in arrival order once it drops.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using Calnodex;

namespace Calnodex.Net
{
    public class ConnectServer
    {
        /// <summary>
        /// Owns the connection table that Connect and CloseTimeout work on, and raises the receive
        /// and stop events wired up in the constructor.
        /// </summary>
        public NetService Service;
        public ConThread Sender;
        /// <summary>
        /// Backing delegate for the OnStop event; StopEvent forwards the service's stop
        /// notification through it, and does nothing when no handler is attached.
        /// </summary>
        NetEvent OnStopEvent;
        public event NetEvent OnStop
        {
            add
            {
                OnStopEvent += value;
            }
            remove
            {
                OnStopEvent -= value;
            }
        }

        /// <summary>
        /// Sequence number written into the CSeq header of each RTSP request; Connect resets it to
        /// 1 and each request builder increments it after use.
        /// </summary>
        public int CSeq = 1;
        /// <summary>
        /// 发送缓存
        /// </summary>
        List<byte[]> Qu = new List<byte[]>();
        /// <summary>
        /// 0 means the next SendQueue call may write at once; 1 means a request has been written
        /// and no reply has arrived yet.
        /// </summary>
        public int Flag;
        public ConnectServer(object portOrAddress)
        {
            Service = new NetService();
            Service.OnReceive += new NetReceiveEvent(ReceiveEvent);
            Service.OnStop += new NetEvent(StopEvent);
            // IsRun is set before Connect because Connect starts the service.
            Service.IsRun = true;
            Connect(portOrAddress);
        }


        /// <summary>
        /// 关闭超过时间的连接
        /// </summary>
        public void CloseTimeout(int seconds)
        {
            // Keys are collected first and removed after the loop, so the connection collection is
            // not changed while the foreach is still enumerating it.
            List<string> toDel = new List<string>();
            foreach (KeyValuePair<string, ConThread> v in Service.Connection)
            {
                // A connection counts as idle when its Last time plus the given seconds is already
                // past; with seconds = 30, one last active 31 s ago is closed and one active 29 s
                // ago stays.
                if (v.Value.Last.AddSeconds(seconds) < DateTime.Now)
                {
                    v.Value.Handler.Close();
                    toDel.Add(v.Key);
                }
            }
            foreach (string p in toDel)
            {
                Service.Connection.Remove(p);
            }
        }
        private void ReceiveEvent(ConThread sender, Byte[] data)
        {

            Console.WriteLine(sender.Handler.LocalEndPoint + "-->" + sender.Handler.RemoteEndPoint);
            Console.WriteLine(Encoding.ASCII.GetString(data));
            // Clearing Flag releases a SendQueue call that is polling for the previous request's
            // reply.
            Flag = 0;
        }
        private void StopEvent(object sender, string data)
        {
            if (OnStopEvent != null)
                OnStopEvent(sender, data);
        }

        /// <summary>
        /// 连接到服务器
        /// </summary>
        /// <param name="serverAndPort">如果通过服务器端发送数据：<br />area="http://127.0.0.1"<br />area="127.0.0.1:554"<br />area="www.baidu.com:80"<br />如果发送到特定主机端口：<br />area="127.0.0.1:554"<br />area="192.168.1.102:21"<br />area="192.168.1.134:1000"<br /></param>
        public void Connect(object serverAndPort)
        {
            string key = Service.Connect(serverAndPort);
            // Connect expects the service to have added the new connection to its table under the
            // returned key; the indexer throws if the key is missing.
            Sender = Service.Connection[key];
            // The local port and endpoint are only known once the socket is connected, so they are
            // copied from Sender's socket here rather than set beforehand.
            Service.Port = ((IPEndPoint)(Sender.Handler.LocalEndPoint)).Port;
            Service.LocalPoint = (IPEndPoint)(Sender.Handler.LocalEndPoint);
            Service.Start();
            Sender.Start();
            CSeq = 1;
        }

        public void Options(string url)
        {
            string order = "OPTIONS " + url + " RTSP/1.0\r\n";
            order += "CSeq: " + CSeq + "\r\n";
            order += "Require: implicit-play\r\n";
            order += "Proxy-Require: gzipped-messages\r\n\r\n";
            // Incremented after the header is built, so the first OPTIONS after Connect carries
            // CSeq 1 and leaves 2 for the next request.
            CSeq++;
            Console.WriteLine("Send:" + order);
            SendQueue(Encoding.ASCII.GetBytes(order));
        }
        public void Descibe(string url)
        {
            // Descibe sets CSeq to 2 whatever it was before, so its request always carries CSeq 2
            // and leaves the counter at 3.
            CSeq = 2;
            string order = "DESCRIBE " + url + " RTSP/1.0\r\n";
            order += "CSeq: " + CSeq + "\r\n\r\n";
            CSeq++;
            Console.WriteLine("Send:" + order);
            SendQueue(Encoding.ASCII.GetBytes(order));
        }

        public void SendMessage(string content)
        {
            SendQueue(Encoding.ASCII.GetBytes(content));
        }
        /// <summary>
        /// 发送队列中的数据
        /// </summary>
        /// <param name="data">命令行</param>
        public void SendQueue(byte[] data)
        {
            // With no reply pending, the data is written at once and never passes through Qu.
            if (Flag == 0)
            {
                Flag = 1;
                Sender.Handler.Send(data);
            }
            else
            {
                // The new data joins the back of Qu, and the loop below writes from the front, so
                // earlier queued requests go out first. Each round polls Flag once per second on
                // the calling thread until ReceiveEvent clears it.
                Qu.Add(data);

                while (true)
                {
                    while (Flag != 0)
                    {
                        Thread.Sleep(1000);
                    }
                    Flag = 1;
                    if (Sender.Handler.Connected)
                    {
                        Sender.Handler.Send(Qu[0]);
                        Qu.RemoveAt(0);
                    }
                    else
                    {
                        // If the socket is no longer connected the loop ends and whatever is still
                        // in Qu stays there.
                        break;
                    }
                    if (Qu.Count == 0)
                        break;
                }
            }
        }



        public override string ToString()
        {
            // Gives the connection as "local-->remote" endpoints; Sender must already be set by
            // Connect.
            return Sender.Handler.LocalEndPoint +"-->" + Sender.Handler.RemoteEndPoint;
        }

    }
}

/*
 * Opens one connection through a NetService and sends numbered text requests over it. SendQueue
 * lets only one message be outstanding at a time: Flag is set to 1 on each send, and ReceiveEvent,
 * hooked to the service, prints whatever arrives and sets Flag back to 0 so the next queued
 * message can go. The service's stop event is passed on to OnStop subscribers. The private helpers
 * split raw request bytes into header lines, body text and multipart parts for HandlePOST.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Calnodex;
using Calnodex.Net;

namespace Calnodex.Net
{
    public class RtspHandle
    {
        public NetService Service;
        public ConThread Sender;
        private NetEvent hb;
        public int Flag = 0;

        public event NetEvent OnStop
        {
            add
            {
                hb += value;
            }
            remove
            {
                hb -= value;
            }
        }

        /// <summary>
        /// Number written into the next request; Connect resets it to 1.
        /// </summary>
        public int CSeq = 1;
        //QUEUE
        private List<byte[]> Qu = new List<byte[]>();

        /// <summary>
        /// Handlers are attached before Connect calls Sender.Start.
        /// </summary>
        public RtspHandle(Object portOrAddress)
        {
            Service = new NetService();
            Service.OnReceive += new NetReceiveEvent(ReceiveEvent);
            Service.OnStop += new NetEvent(StopEvent);
            Service.IsRun = true;
            Connect(portOrAddress);
        }

        /// <summary>
        /// Closes every connection idle longer than the given seconds, judged by its Last time.
        /// Keys are collected first and removed after the loop, so Connection is not changed while
        /// it is being enumerated.
        /// </summary>
        public void CloseTimeout(int seconds)
        {
            List<string> target = new List<string>();
            foreach (KeyValuePair<string, ConThread> item in Service.Connection)
            {
                if (item.Value.Last.AddSeconds(seconds) < DateTime.Now)
                {
                    item.Value.Handler.Close();
                    target.Add(item.Key);
                }
            }
            foreach (string item in target)
            {
                Service.Connection.Remove(item);
            }
        }

        #region EVENT

        //xu ly su kien nhan duoc Data tu Pocket
        private void ReceiveEvent(ConThread sender, byte[] data)
        {
            Console.WriteLine(Encoding.ASCII.GetString(data));
            // Any incoming data, whatever it holds, frees SendQueue to send the next message.
            Flag = 0;
        }



        private void StopEvent(object sender, string data)
        {
            if (hb != null)
                hb(sender, data);
        }

        #endregion

        #region INTERNAL

        /// <summary>
        /// Searches the whole request text for "boundary=". If found, the parts go into mm.Childs
        /// and PostRaw is not set; otherwise the body text becomes mm.PostRaw.
        /// </summary>
        private void HandlePOST(Webmo mm, byte[] data, string[] headers)
        {
            string val = Encoding.ASCII.GetString(data);
            if (val.IndexOf("boundary=") >= 0)
            {
                List<Webmo> fields = ParserDataBoundary(data, headers);
                mm.Childs = fields;
                return;
            }
            mm.PostRaw = ParserContent(data);
        }
        /// <summary>
        /// Decodes as ASCII the bytes that Bytes.SubRightBytes returns for the four-byte separator,
        /// then splits them into lines on \r\n. Returns null when those bytes are empty, or when an
        /// exception occurs, in which case the data is also sent to F.Notify.
        /// </summary>
        private string[] ParserHeader(byte[] data)
        {
            try
            {
                byte[] p =Bytes.SubRightBytes(data, new byte[] { 0x0D, 0x0A, 0x0D, 0x0A });
                if (p == null || p.Length == 0)
                    return null;
                string UTF = Encoding.UTF7.GetString(p);
                string chuoi = Encoding.ASCII.GetString(p);
                return chuoi.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            }
            catch
            {
                F.Notify("Remote Send:" + Encoding.ASCII.GetString(data));
            }
            return null;
        }
        private string ParserContent(byte[] data)
        {
            try
            {
                byte[] p = Bytes.SubLeftBytes(data, new byte[] { 0x0D, 0x0A, 0x0D, 0x0A });
                if (p == null || p.Length == 0)
                    return null;
                return Bytes.GetString(p);
            }
            catch
            {
                F.Notify("Remote Send:" + Encoding.ASCII.GetString(data));
            }
            return null;
        }
        /// <summary>
        /// Works like Webmo's parser but fills a Dictionary with no catch, so a repeated key makes
        /// Add throw ArgumentException.
        /// </summary>
        private Dictionary<string,string> ParserParam(string content)
        {
            string[] chuoi = content.Split('&');
            int i;
            string key, val;
            Dictionary<string, string> p = new Dictionary<string, string>();
            foreach (string item in chuoi)
            {
                i = item.IndexOf('=');
                if (i >= 0)
                {
                    key = item.Substring(0, i);
                    val = item.Substring(i + 1);
                    p.Add(key, Uri.UnescapeDataString(val.Replace('+', ' ')));
                }
            }
            return p;
        }
        /// <summary>
        /// The boundary is the text from ten characters past "boundary=", in the first header line
        /// where it appears after the start. Part searching begins at the first four-byte separator
        /// in the body.
        /// </summary>
        private List<Webmo> ParserDataBoundary(byte[] data, string[] headers)
        {
            //tim boundary
            string bondary = "";
            int flag = 0;
            int i;
            for (i = 0; i < headers.Length; i++)
            {
                flag = headers[i].IndexOf("boundary=");
                if (flag > 0)
                {
                    bondary = headers[i].Substring(flag + 10);
                    break;
                }
            }
            byte[] bondaryBytes = Encoding.ASCII.GetBytes(bondary);
            //distance
            int distance = Bytes.IndexOf(data, new byte[] { 0x0D,0x0A,0x0D,0x0A }, 0);

            List<Webmo> fields = new List<Webmo>();
            int start = 0;
            int end = Bytes.IndexOf(data, bondaryBytes, distance);
            // Continues while more than five bytes follow the current boundary and a next boundary
            // exists.
            while (end + 5 + bondaryBytes.Length < data.Length)
            {
                Webmo p = new Webmo();
                start = end + bondaryBytes.Length + 2;
                end = Bytes.IndexOf(data, bondaryBytes, start);
                if (end < 0)
                    break;
                // Each part skips two bytes after a boundary and stops three bytes before the next
                // one: a 4-byte boundary at 100 and again at 200 gives the 91 bytes starting at
                // 106.
                byte[] cc = Bytes.SubBytes(data, start, end - start - 3);
                p.Headers = ParserHeader(cc);
                distance = Bytes.IndexOf(cc, new byte[] { 0x0D, 0x0A, 0x0D, 0x0A }, 0);
                p.Data = Bytes.SubBytes(cc, distance + 4);
                fields.Add(p);
            }
            return fields;
        }
        /// <summary>
        /// Returns the number after the colon of the first Content-Length line, or 0 when there is
        /// none; int.Parse throws on a non-numeric value.
        /// </summary>
        private int GetContentLength(string[] headers)
        {
            if (headers != null)
            {
                foreach (string item in headers)
                {
                    if (item.IndexOf("Content-Length") >= 0)
                    {
                        return int.Parse(item.Substring(item.IndexOf(':') + 1).Trim());
                    }
                }
            }
            return 0;
        }
        #endregion

        #region RTSP

        public void Connect(Object serverAndPort)
        {
            string con = Service.Connect(serverAndPort);
            Sender = Service.Connection[con];
            Sender.Start();
            CSeq = 1;
        }

        public void Options(string url)
        {
            string mes = "OPTIONS " + url + " RTSP/1.0\r\n";
            mes += "CSeq: " + CSeq + "\r\n";
            mes += "Require: implicit-play\r\n";
            mes += "Proxy-Require: gzipped-messages\r\n\r\n";
            CSeq++;
            Console.WriteLine("Send:" + mes);
            SendQueue(Encoding.ASCII.GetBytes(mes));
        }

        /// <summary>
        /// Sets CSeq to 2 whatever came before, so after one Options on a new connection the
        /// numbers run 1 then 2, leaving CSeq at 3.
        /// </summary>
        public void Descibe(string url)
        {
            CSeq = 2;
            string mes = "DESCRIBE " + url + " RTSP/1.0\r\n";
            mes += "CSeq: " + CSeq + "\r\n\r\n";
            CSeq++;
            Console.WriteLine("Send:" + mes);
            SendQueue(Encoding.ASCII.GetBytes(mes));
        }

        /// <summary>
        /// With Flag at 0 the data is sent at once. Otherwise it joins Qu and this call blocks,
        /// checking Flag every second and sending the queue head each time a reply clears it, until
        /// Qu is empty. A dropped connection makes it return with the rest still queued and Flag
        /// left at 1.
        /// </summary>
        public void SendQueue(byte[] data)
        {
            if (Flag == 0)
            {
                Flag = 1;
                Sender.Handler.Send(data);
            }
            else
            {
                Qu.Add(data);
                while (Qu.Count > 0)
                {
                    while (Flag != 0)
                    {
                        Thread.Sleep(1000);
                    }
                    Flag = 1;
                    if (Sender.Handler.Connected)//phong truong hop ket noi da mat
                    {
                        Sender.Handler.Send(Qu[0]);
                        Qu.RemoveAt(0);
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }


        #endregion
    }

}

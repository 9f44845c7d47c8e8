/*
 * Runs an HTTP-style receiver on top of a NetService. The constructor hooks the service's receive
 * and stop events and starts the service. It then starts a background thread that calls
 * Cache.CloseTimeOut every two seconds while the service runs. Each received message's header
 * lines become a Webmo holding the method, the percent-decoded path and the raw query. A POST body
 * is split into multipart parts, with form fields copied into Post, or otherwise stored whole in
 * PostRaw. The Webmo goes to OnReceive subscribers, or the body is printed when there are none,
 * and service stops are forwarded through OnStop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Threading ;
using System.Management;
using System.Security.Cryptography;
using System.Text ;
using System.Net;
using System.Net.Sockets ;

namespace Calnodex
{
	public class WebHandle 
	{
        public NetService Service;
        /// <summary>
        /// The backing delegate for OnReceive; ReceiveEvent checks it for null and falls back to
        /// console output.
        /// </summary>
        WebRecieveHandle _onReceive;
        public event WebRecieveHandle OnReceive
        {
            add
            {
                _onReceive += value;
            }
            remove
            {
                _onReceive -= value;
            }
        }
        /// <summary>
        /// Loops only while Service.IsRun, so the thread ends once the service reports it is no
        /// longer running.
        /// </summary>
        private Thread Cleaning;
        NetEvent _onStop;
        public event NetEvent OnStop
        {
            add
            {
                _onStop += value;
            }
            remove
            {
                _onStop -= value;
            }
        }


        /// <summary>
        /// Handlers are attached before Start so that early messages reach ReceiveEvent. The
        /// cleaning loop checks IsRun first, so it exits at once if the service is not running when
        /// the thread starts.
        /// </summary>
        public WebHandle(object portOrAddress)
        {
            Service = new NetService(portOrAddress);
            Service.OnReceive +=new NetReceiveEvent(ReceiveEvent);
            Service.OnStop +=new NetEvent(StopEvent) ;
            Service.Start();
            Cleaning = new Thread(CleaningWork);
            Cleaning.Start();
        }

        private void CleaningWork()
        {
           
            while (Service.IsRun)
            {
                CloseFileOut();
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Closes connections whose Last time plus the given seconds is before now; for example,
        /// with seconds=30 a connection last active 40 seconds ago is closed. Keys are collected
        /// and removed after the loop, because standard collections reject changes during
        /// enumeration. Any exception is swallowed.
        /// </summary>
        public void CloseTimeout(int seconds)
        {
            try
            {
                List<String> ls = new List<string>();
                foreach (KeyValuePair<String, 
                    ConThread> pi in  Service.Connection)
                {
                    if (pi.Value.Last.AddSeconds(seconds) < System.DateTime.Now)
                    {
                        Console.WriteLine("CloseTimeOut:" + pi.Value.Handler.RemoteEndPoint);
                        pi.Value.Handler.Close();
                        ls.Add(pi.Key);
                    }
                }
                foreach (String s in ls )
                {
                    Service.Connection.Remove(s);
                }
            }
            catch
            {
            }
        }

        public void CloseFileOut()
        {
            Cache.CloseTimeOut();
        }

        private void ReceiveEvent(ConThread sender, byte[] data)
        {
            string[] ls = sender.Header;
            // Messages that have no request line are ignored.
            if (ls == null || ls.Length == 0 || ls[0] == null)
            {
                return;
            }
            String first = ls[0];
            // The request line has the form 'METHOD /path VERSION', and the text before the first
            // space is the method.
            int methodEnd = first.IndexOf(' ');
            if (methodEnd < 0)
            {
                return;
            }
            string method = first.Substring(0, methodEnd);
            int len  =  GetContentLength(ls);
            // The path runs from after the first '/' to the next space. For example, 'GET /a/b?x=1
            // HTTP/1.1' gives strt=4, urlEnd=12 and url 'a/b?x=1', which is later split into Url
            // 'a/b' and UrlParamRaw 'x=1'.
            int strt = first.IndexOf('/');
            String url = "";
            if (strt > 0)
            {
                int urlEnd = first.IndexOf(' ', strt);
                if (urlEnd < 0)
                {
                    urlEnd = first.Length;
                }
                url = first.Substring(strt + 1, urlEnd - strt - 1);
            }


            Webmo mm = new Webmo();
            mm.Method = method;
            mm.Url = url;
            mm.Headers = ls;
            // The body is parsed before Data is set, and the connection's TotalLength is reset to
            // 0 after a POST.
            if (method == "POST")
            {
                HandlePOST(mm, data, ls);
                mm.Data = data;
                sender.TotalLength = 0;
                strt = url.IndexOf('?');
                if (strt >= 0)
                {
                    mm.UrlParamRaw = url.Substring(strt + 1);
                    mm.Url = url.Substring(0, strt);
                }

            }
            else
            {
                strt = url.IndexOf('?');
                if (strt >= 0)
                {
                    mm.UrlParamRaw = url.Substring(strt + 1);
                    mm.Url = url.Substring(0, strt);
                }
                mm.Data = data;
            }
            // Only the path is percent-decoded; UrlParamRaw stays raw.
            if (mm.Url.Contains("%"))
            {
                mm.Url = Uri.UnescapeDataString(mm.Url);
            }
            if (_onReceive != null)
            {
                _onReceive(sender, mm);
            }
            else
            {
                Console.Write(Encoding.ASCII.GetString(data));
            }
        }


        private void StopEvent(object sender, string data)
        {
            if (_onStop != null)
            {
                _onStop(sender, data);
            }
        }
        
        /// <summary>
        /// A header line that contains 'boundary=' past its start selects multipart parsing, and
        /// every part goes into Childs. Parts whose first header line lacks 'filename' become Post
        /// entries decoded as UTF-8, with their trailing CRLF dropped, so file parts stay only in
        /// Childs. Without a boundary, the whole body goes to PostRaw.
        /// </summary>
        private void HandlePOST(Webmo mm, byte[] data, string[] headers)
        {
            //multipart/form-data; boundary=
            bool hasboundary = false;
            for (int i = 0; i < headers.Length; i++)
            {
                if (headers[i].IndexOf("boundary=") > 0)
                {
                    hasboundary = true;
                }
            }
            if (hasboundary)
            {
                List<Webmo> mos = ParserDataBoundary(data, headers);
                mm.Childs = mos;
                for (int i = 0; i < mos.Count; i++)
                {
                    Webmo mo = mos[i];
                    if (mo.Headers != null && mo.Headers.Length > 0 && mo.Headers[0] != null
                        && mo.Headers[0].IndexOf("filename") == -1
                        && mo.Data != null && mo.Data.Length >= 2)
                    {
                        // remove trailing "\r\n"
                        byte[] ldata = Bytes.SubBytes(mo.Data, 0, mo.Data.Length - 2);
                        string first = mo.Headers[0];
                        // The key is the text after 'name=' with its surrounding quotes stripped;
                        // 'form-data; name="user"' gives user. If 'name=' is absent, IndexOf
                        // returns -1 and the key starts at offset 4.
                        String key = first.Substring(first.IndexOf("name=") + 5);
                        if (key.StartsWith("\"") && key.Length >= 2)
                        {
                            key = key.Substring(1, key.Length - 2);
                        }
                        mm.Post.Add(key , Encoding.UTF8.GetString(ldata));
                    }
                }
                // Multipart/form-data
            }
            else
            {
                //application/x-www-form-urlencoded
                mm.PostRaw = Bytes.GetString(data);
            }
        }

        /// <summary>
        /// Decodes the header bytes that SubRightBytes selects around the CRLFCRLF separator as
        /// ASCII. If 'filename=' appears, the same bytes are re-decoded as UTF-8 so non-ASCII file
        /// names survive. The result is split into lines on CRLF. Returns null when no bytes are
        /// found, or after a notification on error.
        /// </summary>
        private string[] ParserHeader(byte[] data)
        {
            try
            {
                byte[] hasHeader = Bytes.SubRightBytes(data, new byte[] { 13, 10, 13, 10 });
                if (hasHeader == null || hasHeader.Length == 0) return null;
                String header = Encoding.ASCII.GetString(hasHeader);
                if (header.IndexOf("filename=") > 0)
                {
                    header = Encoding.UTF8.GetString(hasHeader);
                }
                return header.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            }
            catch
            {
                F.Notify("Remote Send:" + Encoding.ASCII.GetString(data));   
            }
            return null;
        }

        /// <summary>
        /// Returns the text that SubLeftBytes selects around the blank-line separator, or null when
        /// that text is empty or an error occurs.
        /// </summary>
        private string ParserContent(byte[] data)
        {
            try
            {
                byte[] hasHeader = Bytes.SubLeftBytes(data, new byte[] { 13, 10, 13, 10 });
                if (hasHeader == null || hasHeader.Length == 0) return null;

                return Bytes.GetString(hasHeader);
            }
            catch
            {
                F.Notify("Remote Send:" + Encoding.ASCII.GetString(data));
            }
            return null;
        }

        /// <summary>
        /// Parses form-urlencoded pairs: '+' becomes a space before percent-decoding, later
        /// duplicates overwrite earlier ones, and items without '=' are skipped. For example,
        /// 'a=1&amp;b=x+y%21' gives a→1 and b→'x y!'. Keys are not decoded.
        /// </summary>
        private Dictionary<string, string> ParserParam(String content)
        {
            String[] ls = content.Split(new char[] { '&' });
            Dictionary<String, String> dict = new Dictionary<string, string>();

            foreach (String l in ls)
            {
                int ff = l.IndexOf('=');
                if (ff >= 0)
                {
                    string lf = l.Substring(0, ff);
                    string rf = l.Substring(ff + 1);
                    dict[lf] = Uri.UnescapeDataString(rf.Replace('+',' '));
                }
            }
            return dict;
        }

        /// <summary>
        /// Substring(index+10) skips 'boundary=' plus one more character, so the tag is the
        /// boundary minus its first character. The tag still ends where each '--'-prefixed
        /// delimiter ends. head skips the tag and its CRLF. blockLength stops three bytes before
        /// the next match, before '--' and that first character, so each part keeps its trailing
        /// CRLF. Part data is everything after the part's first CRLFCRLF, or empty when there is
        /// none.
        /// </summary>
        private List<Webmo> ParserDataBoundary(byte[] data, string[] headers)
        {
            // Content-Type: multipart/
            //form - data; boundary = ----WebKitFormBoundarycT4XSWAIh4YG1nUw
            String boundary = "";
            int index = 0;
            int i;
            for (i = 0; i < headers.Length; i++)
            {
                index = headers[i].IndexOf("boundary=");
                if (index > 0)
                {
                    if (index + 10 <= headers[i].Length)
                    {
                        boundary = headers[i].Substring((index + 10));
                    }
                    break;
                }
            }
            byte[] tag = Encoding.ASCII.GetBytes(boundary);
            if (tag.Length == 0)
            {
                return new List<Webmo>();
            }

            // tag + \r\n string\r\n
            // tag + \r\n File \r\n
            // tag + 

            int i1 = 0;
            List<Webmo> mos = new List<Webmo>();
            int head = 0;

            int i2 = Bytes.IndexOf(data, tag, i1);
            while (i2 + 5 + tag.Length < data.Length)
            {
                Webmo mo = new Webmo();
                head = i2 + tag.Length + 2;
                i2 = Bytes.IndexOf(data, tag, head);
                if (i2 < 0)
                {
                    break;
                }
                int blockLength = i2 - head - 3;
                if (blockLength < 0)
                {
                    break;
                }
                byte[] blocks = Bytes.SubBytes(data, head, blockLength);
                mo.Headers = ParserHeader(blocks);
                i1 = Bytes.IndexOf(blocks, new byte[] { 13, 10, 13, 10 }, 0);
                if (i1 < 0)
                {
                    mo.Data = new byte[0];
                }
                else
                {
                    mo.Data = Bytes.SubBytes(blocks, i1 + 4);
                }
                
                mos.Add(mo);
            }
            return mos;
        }
        //Content-Length
        private int GetContentLength(String[] headers)
        {
            if (headers != null)
            foreach (String s in headers)
            {
                if (s.IndexOf("Content-Length") >= 0)
                {
                    String ml = s.Substring(s.IndexOf(':')+1).Trim();
                    int length;
                    if (!int.TryParse(ml, out length))
                    {
                        Console.WriteLine(ml);
                        return 0;
                    }
                    return length;

                }
            }
            return 0;
        }
        /// <summary>
        /// Returns true when any header line contains 'Sec-WebSocket-Key', as in a WebSocket
        /// upgrade request.
        /// </summary>
        private bool CheckWebSocket(String[] headers)
        {
            foreach (String s in headers)
            {
                if (s.IndexOf("Sec-WebSocket-Key") >= 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the trimmed text after ':' on the first line containing 'Cookie', or an empty
        /// string. The test matches a substring, so any line containing that text counts.
        /// </summary>
        public string GetCookie(String[] headers)
        {
            if (headers != null)
                foreach (String s in headers)
                {
                    if (s.IndexOf("Cookie") >= 0)
                    {
                        return s.Substring(s.IndexOf(':')+1).Trim();
                    }
                }
            return "";
        }
	}
}

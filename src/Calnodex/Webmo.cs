/*
 * Models one web request, or one part of a multipart body, as raw header lines and body bytes plus
 * raw query and form text. Post, Get and Cookie are parsed on first read and then cached, so
 * PostRaw, UrlParamRaw and Headers must be set before then; later changes to them are not picked
 * up. The getters scan Headers for a file name, a browser family and a byte range, and the parts
 * of a multipart body go in Childs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Data;

namespace Calnodex
{
    public class Webmo : Obj
    {
        /// <summary>
        /// Raw header lines, one per entry; the scanning methods act on the first line that
        /// matches.
        /// </summary>
        public string[] Headers;
        public byte[] Data;
        public string Method = "";
        private string _Url = "";
        public string UrlRouted = "";
        public string RunScript = "";
        public string ContentType = "";
        public string ResponseFile = "";
        private string _Content = "";
        private string _Title = "";
        private string _Themplate = "";

        private Obj _User;
        private ObjIO _File;
        private object _App;
        public List<Webmo> Childs;

        public string PostRaw = "";
        private WebItem _Post;

        public string UrlParamRaw = "";
        private WebItem _UrlParam;

        private WebItem _Cookie;
        private WebItem _Session;
        /// <summary>
        /// Filled by HasRange from the two numbers around the dash; RangeLength gets the second
        /// number as written, or -1 when it is absent.
        /// </summary>
        public long RangeStart = 0;
        public long RangeLength = 0;

        public Obj User
        {
            get { return _User; }
            set { _User = value; }
        }
        public ObjIO File
        {
            get { return _File; }
            set { _File = value; }
        }
        public object App
        {
            get { return _App; }
            set { _App = value; }
        }
        public string Url
        {
            get { return _Url; }
            set { _Url = value; }
        }
        
        public string Content{
            get { return _Content; }
            set { _Content = value; }
        }
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }
        public string Themplate
        {
            get { return _Themplate; }
            set { _Themplate = value; }
        }
        /// <summary>
        /// Body bytes read as ASCII, or the text "null" when no body is set.
        /// </summary>
        public string DataView
        {
            get
            {
                if (Data != null)
                    return Encoding.ASCII.GetString(Data);
                else
                    return "null";
            }
        }

        /// <summary>
        /// An empty PostRaw yields an empty collection, since its single empty piece has no '='.
        /// </summary>
        public WebItem Post
        {
            get
            {
                if (_Post == null)
                    _Post = ParserParam(PostRaw);
                return _Post;
            }
        }
        public WebItem Get
        {
            get
            {
                if (_UrlParam == null)
                    _UrlParam = ParserParam(UrlParamRaw);
                return _UrlParam;
            }
            // Assigning null makes the next read parse UrlParamRaw again.
            set { _UrlParam = value; }
        }
        /// <summary>
        /// Built from the first header line containing Cookie; with no such line the collection is
        /// empty.
        /// </summary>
        public WebItem Cookie
        {
            get
            {
                if (_Cookie == null)
                    _Cookie = ParserCookies(GetCookie(Headers));
                return _Cookie;
            }
        }
        /// <summary>
        /// Never returns null: an empty collection is created on first read unless one was
        /// assigned.
        /// </summary>
        public WebItem Session
        {
            get {
                if (_Session == null)
                    _Session = new WebItem();
                return _Session;
            }
            set{ _Session = value; }
        }

        #region Getters

        /// <summary>
        /// Uses the first line with " filename=" past its first character, trims what follows and
        /// drops its first and last characters to remove the quotes, so a line ending in
        /// filename="a.txt" gives a.txt. Returns an empty string when nothing matches or Headers is
        /// null.
        /// </summary>
        public string GetFileName()
        {
            string fn;
            if (Headers != null)
            {
                foreach (string item in Headers)
                {
                    if (item.IndexOf(" filename=") > 0)
                    {
                        fn = item.Substring(item.IndexOf(" filename=") + 10).Trim();
                        fn = fn.Substring(1, fn.Length - 2);
                        // Only values holding '&' go through F.HtmlDecode, after which any '?'
                        // becomes a space.
                        if (fn.IndexOf('&') >= 0)
                        {
                            fn = F.HtmlDecode(fn).Replace('?', ' ');
                        }
                        return fn;
                    }
                }
            }
            return "";
        }
        public string GetName()
        {
            if (Headers != null)
            {
                string name;
                foreach (string item in Headers)
                {
                    if (item.IndexOf(" name=") > 0)
                    {
                        name = item.Substring(item.IndexOf(" name=") + 6).Trim();
                        name = name.Substring(1, name.Length - 2);
                        return F.HtmlDecode(name);
                    }
                }
            }
            return "";
        }
        public string GetField(string name)
        {
            if (Headers != null)
            {
                string val;
                foreach (string item in Headers)
                {
                    if (item.IndexOf(" " + name + "=") > 0)
                    {
                        val = item.Substring(item.IndexOf(" " + name + "=") + name.Length + 2).Trim();
                        val = val.Substring(1, val.Length - 2);
                        return F.HtmlDecode(val);
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Only the first User-Agent line counts. Chrome is tested before Firefox, so text naming
        /// both gives Chrome, and any other agent returns the raw text after the colon.
        /// </summary>
        public string GetUserAgent()
        {
            if (Headers != null)
            {
                foreach (string item in Headers)
                {
                    if (item.IndexOf("User-Agent:") >= 0)
                    {
                        if (item.IndexOf("Chrome") > 0)
                        {
                            return "Chrome";
                        }
                        else if (item.IndexOf("Firefox") > 0)
                        {
                            return "Firefox";
                        }
                        else
                        {
                            return item.Substring(item.IndexOf(':') + 1);
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Uses the first line starting with "Range" that has '=', and splits the rest on '-'; only
        /// exactly two pieces set RangeStart and RangeLength and return true. "bytes=100-" gives
        /// 100 and -1, and "bytes=0-499" gives 0 and 499. An unparsable piece becomes 0, and
        /// "0-1,5-9" has three pieces, so that line is passed over.
        /// </summary>
        public bool HasRange() {
            foreach (string item in Headers)
            {
                if (item.StartsWith("Range"))
                {
                    System.Console.WriteLine(item);
                    int p = item.IndexOf('=');
                    if (p > 0) {
                        string[] ps = item.Substring(p+1).Trim().Split('-');
                        if (ps.Length == 2)
                        {
                            long start=0;
                            long.TryParse(ps[0], out start);
                            long length = -1;
                            if (ps[1].Trim().Length > 0)
                            {
                                //end
                                long.TryParse(ps[1], out length);
                            }
                            RangeStart = start;
                            RangeLength = length;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion

        #region Parse

        /// <summary>
        /// Splits each line at its first colon, keeping the leading space in the value; lines with
        /// no colon past the first character are skipped.
        /// </summary>
        public WebItem ParserHeader()
        {
            WebItem p = new WebItem();
            int flag = 0;
            foreach (string item in Headers)
            {
                flag = item.IndexOf(':');
                if (flag > 0)
                {
                    p.Add(item.Substring(0, flag), item.Substring(flag + 1));
                }
            }
            return p;
        }

        /// <summary>
        /// Returns the trimmed text after the first colon of the first line starting with "Cookie",
        /// in any case, or an empty string when there is none.
        /// </summary>
        private string GetCookie(string[] headers)
        {
            if (headers != null)
            {
                foreach (string item in headers)
                {
                    if (item.StartsWith("Cookie", StringComparison.OrdinalIgnoreCase))
                    {
                        return item.Substring(item.IndexOf(':') + 1).Trim();
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Cuts each '&amp;' piece at its first '=' and keeps the key as written; in the value, '+'
        /// becomes a space and the text is unescaped. A repeated key keeps its last value. Example:
        /// "a=1&amp;b=x+y%21&amp;a=2" gives a=2 and b="x y!".
        /// </summary>
        private WebItem ParserParam(string content)
        {
            string[] chuoi = content.Split('&');
            int i;
            string key, val;
            WebItem p = new WebItem();
            foreach (string item in chuoi)
            {
                i = item.IndexOf('=');
                if (i >= 0)
                {
                    key = item.Substring(0, i);
                    val = item.Substring(i + 1);
                    // An exception for one pair is swallowed, so only that pair is lost.
                    try
                    {
                        if (p.ContainsKey(key))
                        {
                            p.Remove(key);
                        }
                        p.Add(key, Uri.UnescapeDataString(val.Replace('+', ' ')));
                    }
                    catch 
                    {
                    }
                }
            }
            return p;
        }
        /// <summary>
        /// Decodes the same way but splits on ';' and trims key and value. There is no duplicate
        /// check or catch, so an exception from Add or from unescaping reaches the Cookie getter.
        /// "sid=ab%20c; theme=dark" gives sid="ab c" and theme=dark.
        /// </summary>
        private WebItem ParserCookies(string content)
        {
            string[] chuoi = content.Split(';');
            int i;
            string key, val;
            WebItem p = new WebItem();
            foreach (string item in chuoi)
            {
                i = item.IndexOf('=');
                if (i >= 0)
                {
                    key = item.Substring(0, i).Trim();
                    val = item.Substring(i + 1).Trim();
                    p.Add(key, Uri.UnescapeDataString(val.Replace('+', ' ')));
                }
            }
            return p;
        }

        #endregion
    }

}

/*
 * Network, hashing and text-coding helpers of F: name lookups (HostNameToIp, GetHostName and its
 * cache), hashes and codings used by the web server and the password code (SHA1byte, MD5,
 * ToBase64, FromBase64, HtmlEncode, HtmlDecode, DeCompress), random numbers and texts, the local
 * account check of the login, and time texts (Now, FromNow).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// Host names found by reverse lookup, keyed by the address or name asked for
        /// (GetHostName, GetHostNameThread).
        /// </summary>
        public static Dictionary<string, string> _HostNameCache = new Dictionary<string, string>();

        private static readonly System.Random _RandomSource = new System.Random();
        private const string RandomTextChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        #region Names

        /// <summary>
        /// The IPv4 address of a host name as dotted text, e.g. "localhost" gives "127.0.0.1"; an
        /// address given as text comes back as it is. A name with only IPv6 addresses gives the
        /// first of them. Throws SocketException when the name is unknown.
        /// </summary>
        public static string HostNameToIp(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
            {
                return ip.ToString();
            }
            IPAddress[] list = Dns.GetHostAddresses(host);
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    return list[i].ToString();
                }
            }
            if (list.Length > 0)
            {
                return list[0].ToString();
            }
            throw new SocketException((int)SocketError.HostNotFound);
        }

        /// <summary>
        /// The host name of an address (reverse lookup), e.g. "127.0.0.1" gives "localhost". Found
        /// names are kept in _HostNameCache; an address without a name gives "".
        /// </summary>
        public static string GetHostName(string host)
        {
            lock (_HostNameCache)
            {
                if (_HostNameCache.ContainsKey(host))
                {
                    return _HostNameCache[host];
                }
            }
            string name;
            try
            {
                name = Dns.GetHostEntry(host).HostName;
            }
            catch (SocketException)
            {
                return "";
            }
            lock (_HostNameCache)
            {
                _HostNameCache[host] = name;
            }
            return name;
        }

        #endregion

        #region Hashes and codings

        public static byte[] SHA1byte(byte[] data)
        {
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// The MD5 of the text's UTF-8 bytes as 32 lower-case hex digits, e.g. "abc" gives
        /// "900150983cd24fb0d6963f7d28e17f72".
        /// </summary>
        public static string MD5(string text)
        {
            byte[] hash;
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
            }
            StringBuilder sb = new StringBuilder(32);
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static string ToBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reads base64 text; line breaks and spaces are skipped and missing '=' padding is
        /// allowed, as in mail bodies and in hashes stored without their padding.
        /// </summary>
        public static byte[] FromBase64(string text)
        {
            if (text == null)
            {
                return new byte[0];
            }
            StringBuilder sb = new StringBuilder(text.Length + 3);
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsWhiteSpace(text[i]))
                {
                    sb.Append(text[i]);
                }
            }
            while (sb.Length % 4 != 0)
            {
                sb.Append('=');
            }
            return Convert.FromBase64String(sb.ToString());
        }

        /// <summary>
        /// "a &lt; b" gives "a < b"; numeric references such as "&#7841;" are decoded too.
        /// </summary>
        public static string HtmlDecode(string text)
        {
            return WebUtility.HtmlDecode(text);
        }

        /// <summary>
        /// "a < b & c" gives "a &lt; b &amp; c".
        /// </summary>
        public static string HtmlEncode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Unpacks gzip data, e.g. a web reply sent with Content-Encoding: gzip.
        /// </summary>
        public static byte[] DeCompress(byte[] data)
        {
            using (MemoryStream input = new MemoryStream(data))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// True when data holds pattern at offset, e.g. an "MZ" program header at 0.
        /// </summary>
        public static bool BytesEqual(byte[] data, byte[] pattern, int offset)
        {
            if (data == null || pattern == null || offset < 0)
            {
                return false;
            }
            return Bytes.Equal(data, offset, pattern);
        }

        #endregion

        #region Random

        /// <summary>
        /// A random number from 0 to int.MaxValue - 1.
        /// </summary>
        public static int Random()
        {
            lock (_RandomSource)
            {
                return _RandomSource.Next();
            }
        }

        /// <summary>
        /// A random number from 0 to max - 1; 0 when max is 0 or less.
        /// </summary>
        public static int Random(int max)
        {
            if (max <= 0)
            {
                return 0;
            }
            lock (_RandomSource)
            {
                return _RandomSource.Next(max);
            }
        }

        /// <summary>
        /// A text of length letters and digits drawn by the system's secure random generator,
        /// fit for salts and connection ids.
        /// </summary>
        public static string RandomText(int length)
        {
            if (length <= 0)
            {
                return "";
            }
            byte[] bytes = new byte[length];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            StringBuilder sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                sb.Append(RandomTextChars[bytes[i] % RandomTextChars.Length]);
            }
            return sb.ToString();
        }

        #endregion

        #region Accounts

        /// <summary>
        /// True when the user name and password open an account of this machine's operating
        /// system, so that such a user may log in to the web server without a record in the user
        /// table (Session.Login adds one, with the role "local"). A name may carry its domain as
        /// "DOMAIN\user"; a bare name is looked up among the machine's own accounts. Only Windows
        /// offers this check (LogonUser); elsewhere no account is local and the answer is false.
        /// </summary>
        public static bool IsLocalAccount(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            string domain = ".";
            string user = username;
            int cut = username.IndexOf('\\');
            if (cut > 0)
            {
                domain = username.Substring(0, cut);
                user = username.Substring(cut + 1);
            }
            IntPtr token;
            if (!LogonUser(user, domain, password ?? "", LogonNetwork, LogonProviderDefault, out token))
            {
                return false;
            }
            CloseHandle(token);
            return true;
        }

        private const int LogonNetwork = 3;
        private const int LogonProviderDefault = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion

        #region Time

        public static DateTime Now()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// How long ago the time was, in its largest whole unit: "just now" (under a minute),
        /// "1 minute ago", "5 hours ago", "2 days ago", "3 months ago" (30 days a month), "1 year
        /// ago" (365 days); a time still to come gives "in 2 days". Callable as
        /// F.FromNow(time) and as time.FromNow().
        /// </summary>
        public static string FromNow(this DateTime time)
        {
            TimeSpan span = DateTime.Now - time;
            bool future = span.Ticks < 0;
            if (future)
            {
                span = span.Negate();
            }
            string text;
            if (span.TotalMinutes < 1)
            {
                return "just now";
            }
            else if (span.TotalHours < 1)
            {
                text = TimeUnit((int)span.TotalMinutes, "minute");
            }
            else if (span.TotalDays < 1)
            {
                text = TimeUnit((int)span.TotalHours, "hour");
            }
            else if (span.TotalDays < 30)
            {
                text = TimeUnit((int)span.TotalDays, "day");
            }
            else if (span.TotalDays < 365)
            {
                text = TimeUnit((int)(span.TotalDays / 30), "month");
            }
            else
            {
                text = TimeUnit((int)(span.TotalDays / 365), "year");
            }
            return future ? "in " + text : text + " ago";
        }

        private static string TimeUnit(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s");
        }

        #endregion
    }
}

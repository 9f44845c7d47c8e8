/*
 * The bytes that go over the wire for the web server and the network tools:
 *  - HTTP replies: MessageOnWeb (a text page), MessageRedirectWeb, DataOnWebWith* (bytes with a
 *    type taken from a file name), the Send*OnWeb methods that stream a file (whole, as a
 *    download, a byte range, a thumbnail or a filtered image) straight to a connection, and
 *    Message200OK (the answer to a proxy CONNECT);
 *  - HTTP requests for Net.Http: GetOnWeb, PostOnWeb, PostMultipartOnWeb;
 *  - WebSocket frames sent by the server (unmasked);
 *  - request parsing helpers (ParserParam, GetFileName) and TLS diagnostics for SslStream;
 *  - the WebM pieces StreamWebm cuts a live stream into (the EBML header and whole clusters),
 *    read with the Matroska parser.
 * Every reply ends with Connection: close: a ConThread serves a connection only for a while, so a
 * browser must not keep one open for later requests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Text;

namespace Calnodex
{
    public static class NetData
    {
        /// <summary>
        /// The blank line (CR LF CR LF) that ends an HTTP header.
        /// </summary>
        public static readonly byte[] WebHeaderBreak = { 13, 10, 13, 10 };
        /// <summary>
        /// CR LF, the end of a header line or of a chunk-size line.
        /// </summary>
        public static readonly byte[] WebLineBreak = { 13, 10 };
        /// <summary>
        /// The separator written after each record of an event list (WebEvent.Get, the long-poll
        /// events of WebBase): the ASCII record separator, which no event text contains.
        /// </summary>
        public const string EventPack = "\u001E";
        /// <summary>
        /// The same tags as Matroska.TagEBML and Matroska.TagCluster.
        /// </summary>
        public static readonly byte[] TagEBML = Matroska.TagEBML;
        public static readonly byte[] TagCluster = Matroska.TagCluster;

        private const int SendBlockSize = 65536;
        private const int ThumbSize = 200;

        #region Content types

        /// <summary>
        /// The MIME type of a file by its extension, e.g. "qr.png" gives "image/png"; a query
        /// after '?' is ignored and an unknown extension gives "application/octet-stream".
        /// </summary>
        public static string ContentType(string fileName)
        {
            string type = TypeOfExtension(Extension(fileName));
            return type ?? "application/octet-stream";
        }

        private static string Extension(string fileName)
        {
            if (fileName == null)
            {
                return "";
            }
            string name = fileName;
            int cut = name.IndexOfAny(new char[] { '?', '#' });
            if (cut >= 0)
            {
                name = name.Substring(0, cut);
            }
            int dot = name.LastIndexOf('.');
            int slash = name.LastIndexOfAny(new char[] { '/', '\\' });
            if (dot < 0 || dot < slash)
            {
                return "";
            }
            return name.Substring(dot + 1).ToLowerInvariant();
        }

        private static string TypeOfExtension(string ext)
        {
            switch (ext)
            {
                case "html":
                case "htm":
                    return "text/html";
                case "txt":
                case "log":
                case "ini":
                case "conf":
                    return "text/plain";
                case "css":
                    return "text/css";
                case "csv":
                    return "text/csv";
                case "js":
                    return "application/javascript";
                case "json":
                    return "application/json";
                case "xml":
                    return "application/xml";
                case "svg":
                    return "image/svg+xml";
                case "png":
                    return "image/png";
                case "jpg":
                case "jpeg":
                    return "image/jpeg";
                case "gif":
                    return "image/gif";
                case "bmp":
                    return "image/bmp";
                case "ico":
                    return "image/x-icon";
                case "webp":
                    return "image/webp";
                case "tif":
                case "tiff":
                    return "image/tiff";
                case "mp3":
                    return "audio/mpeg";
                case "wav":
                    return "audio/wav";
                case "ogg":
                    return "audio/ogg";
                case "m4a":
                    return "audio/mp4";
                case "mp4":
                    return "video/mp4";
                case "webm":
                    return "video/webm";
                case "avi":
                    return "video/x-msvideo";
                case "mkv":
                    return "video/x-matroska";
                case "m3u":
                case "m3u8":
                    return "application/mpegurl";
                case "pdf":
                    return "application/pdf";
                case "zip":
                    return "application/zip";
                case "gz":
                    return "application/gzip";
                case "doc":
                    return "application/msword";
                case "docx":
                    return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case "xls":
                    return "application/vnd.ms-excel";
                case "xlsx":
                    return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case "ppt":
                    return "application/vnd.ms-powerpoint";
                case "pptx":
                    return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                case "woff":
                    return "font/woff";
                case "woff2":
                    return "font/woff2";
                case "ttf":
                    return "font/ttf";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The Content-Type of a text reply. A full type ("text/plain", or one carrying more
        /// header lines, such as the Excel type with its Content-Disposition) is kept as given;
        /// a short name is looked up: "html", "error" and "" give an HTML page, "text" plain
        /// text, "json", "csv", "js", "xml" their types, anything else plain text. Text types
        /// without parameters get "; charset=utf-8", the encoding of the body.
        /// </summary>
        private static string MessageType(string type)
        {
            string t = type ?? "";
            if (t.IndexOf('/') < 0)
            {
                switch (t.ToLowerInvariant())
                {
                    case "":
                    case "html":
                    case "error":
                        t = "text/html";
                        break;
                    case "text":
                        t = "text/plain";
                        break;
                    default:
                        t = TypeOfExtension(t.ToLowerInvariant()) ?? "text/plain";
                        break;
                }
            }
            if (t.IndexOf(';') < 0 && t.IndexOf('\n') < 0 && (t.StartsWith("text/") || t.EndsWith("/json") || t.EndsWith("/javascript") || t.EndsWith("/xml")))
            {
                t += "; charset=utf-8";
            }
            return t;
        }

        #endregion

        #region HTTP replies

        private static string Reason(string code)
        {
            switch (code)
            {
                case "100": return "Continue";
                case "101": return "Switching Protocols";
                case "200": return "OK";
                case "201": return "Created";
                case "202": return "Accepted";
                case "204": return "No Content";
                case "206": return "Partial Content";
                case "207": return "Multi-Status";
                case "301": return "Moved Permanently";
                case "302": return "Found";
                case "304": return "Not Modified";
                case "400": return "Bad Request";
                case "401": return "Unauthorized";
                case "403": return "Forbidden";
                case "404": return "Not Found";
                case "405": return "Method Not Allowed";
                case "409": return "Conflict";
                case "413": return "Payload Too Large";
                case "416": return "Range Not Satisfiable";
                case "500": return "Internal Server Error";
                case "501": return "Not Implemented";
                case "503": return "Service Unavailable";
                default: return "Status";
            }
        }

        /// <summary>
        /// The header of a reply: status line, Date, Server, the given type and length (a length
        /// below 0 writes none), any extra lines (each ending in CR LF), Connection: close and the
        /// blank line.
        /// </summary>
        private static string Head(string code, string contentType, long length, string extra)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 " + code + " " + Reason(code) + "\r\n");
            sb.Append("Date: " + DateTime.UtcNow.ToString("R") + "\r\n");
            sb.Append("Server: Calnodex\r\n");
            if (contentType != null && contentType.Length > 0)
            {
                sb.Append("Content-Type: " + contentType + "\r\n");
            }
            if (length >= 0)
            {
                sb.Append("Content-Length: " + length + "\r\n");
            }
            if (extra != null)
            {
                sb.Append(extra);
            }
            sb.Append("Connection: close\r\n\r\n");
            return sb.ToString();
        }

        private static byte[] Join(string head, byte[] body)
        {
            byte[] h = Encoding.UTF8.GetBytes(head);
            if (body == null || body.Length == 0)
            {
                return h;
            }
            return Bytes.AddBytes(h, body);
        }

        /// <summary>
        /// A whole reply with a text body in UTF-8: code is the status ("200", "401", "404", ...),
        /// type a MIME type or a short name (see MessageType), e.g. MessageOnWeb("OK", "200",
        /// "text/plain").
        /// </summary>
        public static byte[] MessageOnWeb(string content, string code, string type)
        {
            byte[] body = Encoding.UTF8.GetBytes(content ?? "");
            return Join(Head(code, MessageType(type), body.Length, "Cache-Control: no-cache\r\n"), body);
        }

        /// <summary>
        /// A 302 reply that sends the browser to location, e.g. "/login?r=app".
        /// </summary>
        public static byte[] MessageRedirectWeb(string location)
        {
            return Join(Head("302", null, 0, "Location: " + location + "\r\n"), null);
        }

        /// <summary>
        /// A 200 reply with an optional plain-text body; with "" it is the bare status line and
        /// blank line that a proxy returns once a CONNECT tunnel stands, after which the
        /// connection carries the tunnelled bytes.
        /// </summary>
        public static byte[] Message200OK(string content)
        {
            if (content == null || content.Length == 0)
            {
                return Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n\r\n");
            }
            return MessageOnWeb(content, "200", "text/plain");
        }

        /// <summary>
        /// A 200 reply with the bytes, typed by the extension of name (a file name or URL).
        /// </summary>
        public static byte[] DataOnWebWithType(byte[] data, string name)
        {
            return Join(Head("200", ContentType(name), data == null ? 0 : data.Length, null), data);
        }

        /// <summary>
        /// Like DataOnWebWithType but with the given Content-Length, for a reply whose first bytes
        /// are data and whose rest is sent later (a live stream announces a large size).
        /// </summary>
        public static byte[] DataOnWebWithTypeSize(byte[] data, string name, long size)
        {
            return Join(Head("200", ContentType(name), size, null), data);
        }

        /// <summary>
        /// Like DataOnWebWithType with the bytes packed by gzip (Content-Encoding: gzip).
        /// </summary>
        public static byte[] DataOnWebWithTypeGzip(byte[] data, string name)
        {
            byte[] packed;
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    if (data != null)
                    {
                        gzip.Write(data, 0, data.Length);
                    }
                }
                packed = ms.ToArray();
            }
            return Join(Head("200", ContentType(name), packed.Length, "Content-Encoding: gzip\r\n"), packed);
        }

        /// <summary>
        /// A ready-made header followed by the body; the text "{}" in the header (after
        /// "Content-Length: ") becomes the body's length.
        /// </summary>
        public static byte[] DataOnWebWithHeader(string header, byte[] body)
        {
            int length = body == null ? 0 : body.Length;
            return Join(header.Replace("{}", length.ToString()), body);
        }

        /// <summary>
        /// The header of a reply sent in chunks (Transfer-Encoding: chunked), typed by name; each
        /// chunk then goes out through DataOnWebWithChunkedData.
        /// </summary>
        public static byte[] DataOnWebWithChunkedHeader(string name)
        {
            return Join(Head("200", ContentType(name), -1, "Transfer-Encoding: chunked\r\n"), null);
        }

        /// <summary>
        /// One chunk: the length in hex, CR LF, the bytes, CR LF. An empty chunk ends the reply.
        /// </summary>
        public static byte[] DataOnWebWithChunkedData(byte[] data)
        {
            int length = data == null ? 0 : data.Length;
            byte[] head = Encoding.ASCII.GetBytes(length.ToString("X") + "\r\n");
            byte[] chunk = new byte[head.Length + length + 2];
            Buffer.BlockCopy(head, 0, chunk, 0, head.Length);
            if (length > 0)
            {
                Buffer.BlockCopy(data, 0, chunk, head.Length, length);
            }
            chunk[chunk.Length - 2] = 13;
            chunk[chunk.Length - 1] = 10;
            return chunk;
        }

        /// <summary>
        /// Content-Disposition for a download under fileName; names outside ASCII also go in
        /// filename* as UTF-8.
        /// </summary>
        private static string Attachment(string fileName)
        {
            string name = System.IO.Path.GetFileName(fileName.Replace('\\', '/'));
            StringBuilder plain = new StringBuilder();
            bool ascii = true;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c < 32 || c > 126 || c == '"')
                {
                    ascii = false;
                    plain.Append('_');
                }
                else
                {
                    plain.Append(c);
                }
            }
            string line = "Content-Disposition: attachment; filename=\"" + plain + "\"";
            if (!ascii)
            {
                line += "; filename*=UTF-8''" + Uri.EscapeDataString(name);
            }
            return line + "\r\n";
        }

        /// <summary>
        /// A 200 reply that the browser saves as fileName, e.g. a playlist "play.m3u".
        /// </summary>
        public static byte[] SendDataOnWebAsDownload(byte[] data, string fileName)
        {
            return Join(Head("200", ContentType(fileName), data == null ? 0 : data.Length, Attachment(fileName)), data);
        }

        /// <summary>
        /// Sends the file at path as a 200 reply typed by its extension, read and sent in blocks
        /// so that large files are never held whole. A missing file gets a 404.
        /// </summary>
        public static void SendFileOnWeb(string path, ConThread sender)
        {
            SendFile(path, sender, "");
        }

        /// <summary>
        /// Like SendFileOnWeb, marked for the browser to save under the file's name.
        /// </summary>
        public static void SendFileOnWebAsDownload(string path, ConThread sender)
        {
            SendFile(path, sender, Attachment(path));
        }

        private static void SendFile(string path, ConThread sender, string extra)
        {
            FileStream fs = OpenRead(path);
            if (fs == null)
            {
                sender.Send(MessageOnWeb("File not found", "404", "text/plain"));
                return;
            }
            using (fs)
            {
                string head = Head("200", ContentType(path), fs.Length,
                    "Accept-Ranges: bytes\r\nLast-Modified: " + File.GetLastWriteTimeUtc(path).ToString("R") + "\r\n" + extra);
                SendStream(sender, Encoding.UTF8.GetBytes(head), fs, fs.Length);
            }
        }

        /// <summary>
        /// Sends the bytes start to end of the file (both counted, end below 0 meaning the last
        /// byte) as a 206 reply with Content-Range, as asked by "Range: bytes=start-end". An end
        /// past the file is cut to it; a start past it gets 416.
        /// </summary>
        public static void SendFileOnWebRange(string path, ConThread sender, long start, long end)
        {
            FileStream fs = OpenRead(path);
            if (fs == null)
            {
                sender.Send(MessageOnWeb("File not found", "404", "text/plain"));
                return;
            }
            using (fs)
            {
                long total = fs.Length;
                if (start < 0 || start >= total)
                {
                    sender.Send(Join(Head("416", null, 0, "Content-Range: bytes */" + total + "\r\n"), null));
                    return;
                }
                if (end < 0 || end >= total)
                {
                    end = total - 1;
                }
                if (end < start)
                {
                    end = start;
                }
                long length = end - start + 1;
                string head = Head("206", ContentType(path), length,
                    "Accept-Ranges: bytes\r\nContent-Range: bytes " + start + "-" + end + "/" + total + "\r\n");
                fs.Position = start;
                SendStream(sender, Encoding.UTF8.GetBytes(head), fs, length);
            }
        }

        private static FileStream OpenRead(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Sends the header, then length bytes of the stream in blocks. A client that goes away
        /// ends the sending quietly.
        /// </summary>
        private static void SendStream(ConThread sender, byte[] head, Stream stream, long length)
        {
            try
            {
                sender.Send(head);
                byte[] buffer = new byte[SendBlockSize];
                long left = length;
                while (left > 0)
                {
                    int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (n <= 0)
                    {
                        break;
                    }
                    if (n == buffer.Length)
                    {
                        sender.Send(buffer);
                    }
                    else
                    {
                        sender.Send(Bytes.SubBytes(buffer, 0, n));
                    }
                    left -= n;
                }
            }
            catch (Exception ex)
            {
                if (!(ex is System.Net.Sockets.SocketException || ex is IOException || ex is ObjectDisposedException))
                {
                    throw;
                }
                Console.WriteLine("Send file stopped: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a small picture of the file: for an image a PNG at most 200 pixels wide and
        /// high (kept in Cache.ThumbImage), for any other file its icon (AppJSON.UpdateIcon).
        /// A file without either gets a 404.
        /// </summary>
        public static void SendThumpFileOnWeb(string path, ConThread sender)
        {
            byte[] data = null;
            FileInfo fi = new FileInfo(path);
            if (F.IsImageExtention(fi.Name))
            {
                string key = path + "|" + fi.LastWriteTimeUtc.Ticks;
                Image thumb = null;
                lock (Cache.ThumbImage)
                {
                    if (Cache.ThumbImage.ContainsKey(key))
                    {
                        thumb = Cache.ThumbImage[key];
                    }
                }
                if (thumb == null)
                {
                    Image img = GetImage(path);
                    if (img != null)
                    {
                        thumb = Thumb(img, ThumbSize);
                        img.Dispose();
                        lock (Cache.ThumbImage)
                        {
                            Cache.ThumbImage[key] = thumb;
                        }
                    }
                }
                if (thumb != null)
                {
                    lock (thumb)
                    {
                        data = Cache.ImageBytes(thumb, "png");
                    }
                }
            }
            else if (fi.Exists)
            {
                AppJSON.UpdateIcon(fi);
                string key = (fi.Extension == ".exe" || fi.Extension == ".lnk") ? fi.Name + ".png" : fi.Extension + ".png";
                if (Cache.Res.ContainsKey(key))
                {
                    data = Cache.Res[key];
                }
            }
            if (data == null)
            {
                sender.Send(MessageOnWeb("No thumbnail", "404", "text/plain"));
                return;
            }
            sender.Send(DataOnWebWithType(data, "thumb.png"));
        }

        private static Image Thumb(Image img, int max)
        {
            int w = img.Width;
            int h = img.Height;
            if (w > max || h > max)
            {
                if (w >= h)
                {
                    h = Math.Max(1, h * max / w);
                    w = max;
                }
                else
                {
                    w = Math.Max(1, w * max / h);
                    h = max;
                }
            }
            Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, w, h);
            }
            return bmp;
        }

        /// <summary>
        /// A fresh copy of the image file at path that the caller may change and must dispose, or
        /// null when there is no such file or it is no picture. The file is not held open.
        /// </summary>
        public static Image GetImage(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
                using (Image img = Image.FromStream(ms))
                {
                    return new Bitmap(img);
                }
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the image as a PNG reply (encoded by Cache.ImageBytes, which also writes JPEG
        /// pictures as PNG). path names the file the image came from.
        /// </summary>
        public static void SendImageOnWeb(string path, Image img, ConThread sender)
        {
            byte[] data = Cache.ImageBytes(img, Extension(path));
            sender.Send(DataOnWebWithType(data, "image.png"));
        }

        #endregion

        #region HTTP requests

        /// <summary>
        /// A GET request for resource (the path after the host, without its first '/'), e.g.
        /// GetOnWeb("a/b.html?x=1", "example.org", "") asks for /a/b.html?x=1. cookie, when not
        /// empty, goes in a Cookie line.
        /// </summary>
        public static byte[] GetOnWeb(string resource, string host, string cookie)
        {
            return Encoding.UTF8.GetBytes(RequestHead("GET", resource, host, cookie) + "\r\n");
        }

        /// <summary>
        /// A POST request carrying message in UTF-8 as contentType (by default
        /// application/x-www-form-urlencoded); headers holds further header lines, one per line.
        /// </summary>
        public static byte[] PostOnWeb(string resource, string host, string cookie, string message, string contentType, string headers)
        {
            byte[] body = Encoding.UTF8.GetBytes(message ?? "");
            if (contentType == null || contentType.Length == 0)
            {
                contentType = "application/x-www-form-urlencoded";
            }
            StringBuilder sb = new StringBuilder(RequestHead("POST", resource, host, cookie));
            sb.Append("Content-Type: " + contentType + "\r\n");
            sb.Append("Content-Length: " + body.Length + "\r\n");
            if (headers != null)
            {
                string[] lines = headers.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim('\r', ' ');
                    if (line.Length > 0)
                    {
                        sb.Append(line + "\r\n");
                    }
                }
            }
            sb.Append("\r\n");
            return Join(sb.ToString(), body);
        }

        /// <summary>
        /// A multipart/form-data POST. Each field is "name=value" for a text field or
        /// "name?path" for a file, whose bytes are read from path (relative names from CF.Path),
        /// e.g. { "title=Holiday", "photo?C:\pics\a.jpg" }.
        /// </summary>
        public static byte[] PostMultipartOnWeb(string resource, string host, string cookie, string[] fields)
        {
            string boundary = "----CalnodexBoundary" + F.RandomText(16);
            MemoryStream body = new MemoryStream();
            for (int i = 0; i < fields.Length; i++)
            {
                string field = fields[i];
                int eq = field.IndexOf('=');
                int q = field.IndexOf('?');
                string part;
                byte[] content;
                if (q > 0 && (eq < 0 || q < eq))
                {
                    string name = field.Substring(0, q);
                    string path = field.Substring(q + 1);
                    string file = File.Exists(path) ? path : Cache.ToFullFileName(path);
                    content = File.ReadAllBytes(file);
                    part = "--" + boundary + "\r\n" +
                        "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" + System.IO.Path.GetFileName(path.Replace('\\', '/')) + "\"\r\n" +
                        "Content-Type: " + ContentType(path) + "\r\n\r\n";
                }
                else if (eq > 0)
                {
                    string name = field.Substring(0, eq);
                    content = Encoding.UTF8.GetBytes(field.Substring(eq + 1));
                    part = "--" + boundary + "\r\n" +
                        "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n";
                }
                else
                {
                    continue;
                }
                byte[] head = Encoding.UTF8.GetBytes(part);
                body.Write(head, 0, head.Length);
                body.Write(content, 0, content.Length);
                body.Write(WebLineBreak, 0, WebLineBreak.Length);
            }
            byte[] end = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
            body.Write(end, 0, end.Length);
            byte[] data = body.ToArray();
            string headText = RequestHead("POST", resource, host, cookie) +
                "Content-Type: multipart/form-data; boundary=" + boundary + "\r\n" +
                "Content-Length: " + data.Length + "\r\n\r\n";
            return Join(headText, data);
        }

        private static string RequestHead(string method, string resource, string host, string cookie)
        {
            string path = resource ?? "";
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(method + " " + path + " HTTP/1.1\r\n");
            sb.Append("Host: " + host + "\r\n");
            sb.Append("User-Agent: Mozilla/5.0 (compatible; Calnodex)\r\n");
            sb.Append("Accept: */*\r\n");
            if (cookie != null && cookie.Length > 0)
            {
                sb.Append("Cookie: " + cookie + "\r\n");
            }
            sb.Append("Connection: close\r\n");
            return sb.ToString();
        }

        #endregion

        #region Request parsing

        /// <summary>
        /// Reads "a=1&amp;b=x+y%21" into a=1, b="x y!", the same way Webmo reads its query.
        /// </summary>
        public static WebItem ParserParam(string query)
        {
            Webmo w = new Webmo();
            w.UrlParamRaw = query ?? "";
            return w.Get;
        }

        /// <summary>
        /// The file name of a multipart part from its header lines (the filename="..." of its
        /// Content-Disposition), or "" for a part that is no file. Read by Webmo.GetFileName.
        /// </summary>
        public static string GetFileName(string[] headers)
        {
            Webmo w = new Webmo();
            w.Headers = headers;
            return w.GetFileName();
        }

        #endregion

        #region WebSocket

        /// <summary>
        /// A text frame (opcode 1) with the payload; fin marks the last frame of a message.
        /// </summary>
        public static byte[] WebSocket(byte[] payload, bool fin)
        {
            return WebSocket(1, payload, fin);
        }

        /// <summary>
        /// A server frame, which goes unmasked: opcode 1 text, 2 binary, 8 close, 9 ping, 10
        /// pong. The length takes 1, 3 or 9 bytes as the payload needs.
        /// </summary>
        public static byte[] WebSocket(byte opcode, byte[] payload, bool fin)
        {
            int length = payload == null ? 0 : payload.Length;
            int head;
            if (length < 126)
            {
                head = 2;
            }
            else if (length <= 65535)
            {
                head = 4;
            }
            else
            {
                head = 10;
            }
            byte[] frame = new byte[head + length];
            frame[0] = (byte)((fin ? 0x80 : 0) | (opcode & 0x0F));
            if (head == 2)
            {
                frame[1] = (byte)length;
            }
            else if (head == 4)
            {
                frame[1] = 126;
                frame[2] = (byte)(length >> 8);
                frame[3] = (byte)length;
            }
            else
            {
                frame[1] = 127;
                long l = length;
                for (int i = 0; i < 8; i++)
                {
                    frame[9 - i] = (byte)(l >> (8 * i));
                }
            }
            if (length > 0)
            {
                Buffer.BlockCopy(payload, 0, frame, head, length);
            }
            return frame;
        }

        #endregion

        #region TLS diagnostics

        public static void DisplaySecurityLevel(SslStream stream)
        {
            Console.WriteLine("TLS protocol: " + stream.SslProtocol);
            Console.WriteLine("Cipher: " + stream.CipherAlgorithm + " (" + stream.CipherStrength + " bits)");
            Console.WriteLine("Hash: " + stream.HashAlgorithm + " (" + stream.HashStrength + " bits)");
            Console.WriteLine("Key exchange: " + stream.KeyExchangeAlgorithm + " (" + stream.KeyExchangeStrength + " bits)");
        }

        public static void DisplaySecurityServices(SslStream stream)
        {
            Console.WriteLine("Authenticated: " + stream.IsAuthenticated + ", as server: " + stream.IsServer
                + ", both sides: " + stream.IsMutuallyAuthenticated);
            Console.WriteLine("Signed: " + stream.IsSigned + ", encrypted: " + stream.IsEncrypted);
        }

        public static void DisplayCertificateInformation(SslStream stream)
        {
            Console.WriteLine("Revocation checked: " + stream.CheckCertRevocationStatus);
            if (stream.LocalCertificate != null)
            {
                Console.WriteLine("Local certificate: " + stream.LocalCertificate.Subject
                    + ", valid " + stream.LocalCertificate.GetEffectiveDateString() + " to " + stream.LocalCertificate.GetExpirationDateString());
            }
            else
            {
                Console.WriteLine("Local certificate: none");
            }
            if (stream.RemoteCertificate != null)
            {
                Console.WriteLine("Remote certificate: " + stream.RemoteCertificate.Subject
                    + ", issued by " + stream.RemoteCertificate.Issuer
                    + ", valid " + stream.RemoteCertificate.GetEffectiveDateString() + " to " + stream.RemoteCertificate.GetExpirationDateString());
            }
            else
            {
                Console.WriteLine("Remote certificate: none");
            }
        }

        public static void DisplayStreamProperties(SslStream stream)
        {
            Console.WriteLine("Can read: " + stream.CanRead + ", can write: " + stream.CanWrite + ", can time out: " + stream.CanTimeout);
        }

        #endregion

        #region WebM

        /// <summary>
        /// The size field at p of an EBML element (Matroska.GetElementSize): Offset is the field's
        /// byte count, Length the size it gives (-1 for "unknown").
        /// </summary>
        public static BlockA GetElementSize(byte[] data, int p)
        {
            return Matroska.GetElementSize(data, p);
        }

        /// <summary>
        /// The start of a WebM stream up to its first cluster (the EBML header, the Segment head
        /// and the elements before the cluster), or null when the data does not yet hold all of
        /// it.
        /// </summary>
        public static byte[] GetEBMLHeader(byte[] data)
        {
            int p = Matroska.GoToCluster(data);
            if (p <= 0 || !Bytes.Equal(data, p, Matroska.TagCluster))
            {
                return null;
            }
            return Bytes.SubBytes(data, 0, p);
        }

        /// <summary>
        /// The cluster that starts at p: Start is p, Length its whole byte count (tag, size field
        /// and content) and Offset the byte count of tag and size field. A cluster of unknown
        /// size runs to the next cluster tag, and one that goes past the data is cut at its end.
        /// Length is 0 when no complete cluster head starts at p.
        /// </summary>
        public static Webmp Cluster(byte[] data, int p)
        {
            if (p < 0 || !Bytes.Equal(data, p, Matroska.TagCluster) || p + Matroska.TagCluster.Length >= data.Length)
            {
                return new Webmp(0, 0);
            }
            int q = p + Matroska.TagCluster.Length;
            int sizeBytes = Matroska.FirstBit(data[q]) + 1;
            if (sizeBytes <= 0 || q + sizeBytes > data.Length)
            {
                return new Webmp(0, 0);
            }
            BlockA size = Matroska.GetElementSize(data, q);
            int head = Matroska.TagCluster.Length + size.Offset;
            long length;
            if (size.Length < 0)
            {
                int next = Bytes.IndexOf(data, Matroska.TagCluster, p + head);
                length = (next < 0 ? data.Length : next) - p;
            }
            else
            {
                length = (long)head + size.Length;
            }
            if (p + length > data.Length)
            {
                length = data.Length - p;
            }
            Webmp cluster = new Webmp(head, (int)length);
            cluster.Start = p;
            return cluster;
        }

        #endregion
    }
}

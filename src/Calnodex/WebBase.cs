/*
 * Serves HTTP, WebDAV listing and WebSocket traffic for one listening port on top of a NetService.
 * Each constructor starts the NetService and subscribes ReceiveData (whole requests) and
 * ReceiveStream (chunked multipart bodies). ReceiveData turns the request line into a Webmo and
 * passes it to Handle, which dispatches on the method and the first URL segment. Anything not
 * caught by a named route is served from the Path folder, then from PathWeb, then from Cache.Res.
 * HTML pages are templates parsed once into Cache.WebContent and rendered by ContentBuilder.
 * Logged-in users are tracked in Sessions, keyed by the session cookie, and each session's WebItem
 * also queues the events that long-poll GET requests drain.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;
using System.Security.Cryptography;
namespace Calnodex
{
    /// <summary>
    /// One instance listens on one port. A second instance built with the (port, server)
    /// constructor shares the first one's folders, routers, sessions and tickets, so a login made
    /// through either port is seen by both.
    /// </summary>
    public class WebBase
    {
        /// <summary>
        /// Created and started by every constructor. Its LocalPoint, certificate and Port feed Url,
        /// PortJs and the m3u host, so it must exist before any of those are read.
        /// </summary>
        public NetService Server;

        /// <summary>
        /// Set only by the two-argument constructor. While it is non-null, Path and PathWeb read
        /// and write through to the root instance, so a pair of servers always works on one folder.
        /// </summary>
        private WebBase _RootServer;

        /// <summary>
        /// Refers to the same instance as _RootServer. Url1, ToString and PortJs use it to report
        /// the other port of the pair.
        /// </summary>
        public WebBase _Server;

        /// <summary>
        /// While this instance is linked, the root's value wins in both directions and the local
        /// _Path field is ignored.
        /// </summary>
        public string Path
        {
            get
            {
                if (_RootServer != null)
                {
                    return _RootServer.Path;
                }
                return (_Path);
            }
            set
            {
                if (_RootServer != null)
                {
                    _RootServer.Path = value;
                    return;
                }
                // The value "?" is never stored as a path. Instead the field is passed by
                // reference to F1.SetPath.
                if (value == "?")
                {
                    F1.SetPath(ref _Path);
                    return;
                }
                _Path = value;
            }
        }
        /// <summary>
        /// Behaves the same way as Path, but for the folder that holds templates and static
        /// resources.
        /// </summary>
        public string PathWeb
        {
            get
            {
                if (_RootServer != null)
                {
                    return _RootServer.PathWeb;
                }
                return _PathWeb;
            }
            set
            {
                if (_RootServer != null)
                {
                    _RootServer.PathWeb = value;
                    return;
                }
                // As with Path, "?" hands the field to F1.SetPath rather than storing the literal.
                if (value == "?")
                {
                    F1.SetPath(ref _PathWeb);
                    return;
                }

                _PathWeb = value;
            }
        }

        public string Url
        {
            get
            {
                if (Server.LocalPoint.Port != 80)
                {
                    if (Server.certificate != null)
                    {
                        if (Server.LocalPoint.Port == 443)
                        {
                            return "https://" + Server.LocalPoint.Address.ToString();
                        }
                        else
                        {
                            return "https://" + Server.LocalPoint;
                        }
                    } else
                      return "http://" + Server.LocalPoint;
                }
                return "http://" + Server.LocalPoint.Address.ToString();
            }
        }
        /// <summary>
        /// For a secondary instance this returns the linked server's URL, otherwise this instance's
        /// own URL.
        /// </summary>
        public string Url1
        {
            get
            {
                if (_Server == null)
                {
                    return Url;
                } else
                    return _Server.Url;
            }
        }

        private bool _NoAuthen;

        public bool NoAuthen
        {
            set
            {
                _NoAuthen = value;
            }
            get
            {
                return (_NoAuthen);
            }
        }

        /// <summary>
        /// Starts as true. LoginGuest refuses to work while it is false, PortJs writes it into the
        /// client script as guest:true or guest:false, and a secondary instance copies it from its
        /// root.
        /// </summary>
        private bool _Guest = true;
        public bool Guest
        {
            set
            {
                _Guest = value;
            }
            get
            {
                return (_Guest);
            }
        }
        /// <summary>
        /// Every lookup reads F.UserIO.Data again, so login, session and presence code always see
        /// the current user list rather than a snapshot.
        /// </summary>
        private Objs Users
        {
            get
            {
                return F.UserIO.Data;
            }
        }
        /// <summary>
        /// Only a starting value. The config constructor and server.conf can replace it before the
        /// folder is created.
        /// </summary>
        private string _Path = CF.Path;
        /// <summary>
        /// Holds the text of server.conf as read by the port-only constructor, normalised to end
        /// with exactly one CRLF.
        /// </summary>
        private string _config = "";
        /// <summary>
        /// An empty value means "not set". The primary constructors then fill it in as Path plus
        /// "\\Resource".
        /// </summary>
        private string _PathWeb = "";

        public string LogContent = "";

        /// <summary>
        /// Maps a request URL to another URL. It is filled from router.txt lines of the form "from
        /// ==&gt; to", and Routering follows chains of at most 10 hops. A secondary instance shares
        /// this same dictionary object.
        /// </summary>
        public Dictionary<string, string> Routers = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the session cookie value. CheckSession adds an entry the first time a user's
        /// key is seen, and Logout removes it. Each WebItem carries Username, Last, ClientScript
        /// and entries such as "Event" and "Url".
        /// </summary>
        public Dictionary<string, WebItem> Sessions = new Dictionary<string, WebItem>();

        /// <summary>
        /// Shared by reference with a secondary instance, in the same way as Routers and Sessions.
        /// </summary>
        public Dictionary<string, DateTime> Tickets = new Dictionary<string, DateTime>();

        /// <summary>
        /// Caches the text of each folder's access.txt, keyed by the folder's full path.
        /// CheckAccess fills it on first use and drops the entry once the file no longer exists;
        /// while the file exists the cached text is reused.
        /// </summary>
        public Dictionary<string, string> Access = new Dictionary<string, string>();

        /// <summary>
        /// Pending long-poll requests. ListenEvent only touches the list inside lock statements,
        /// because several connection threads poll at once.
        /// </summary>
        private List<RequestObj> EventPool = new List<RequestObj>();

        /// <summary>
        /// Takes the port from the config's "port" value. Without one, it asks
        /// NetFuntion.NextOpenTcpPort(80, 200) for a port. Path must be assigned before the folder
        /// check and before _PathWeb is derived, because both read it.
        /// </summary>
        public WebBase(Obj config)
        {
            object port = 80;
            object v = config.GetValue("port");
            if (v != null)
            {
                port = v;
            }
            else
            {
                port = NetFuntion.NextOpenTcpPort(80, 200);
            }
            v = config.GetValue("path");
            if (v != null)
            {
                Path = v.ToString();
            }
            
            // The server is started before the event handlers are attached below.
            Server = new NetService(port);
            Server.Start();

            if (!Directory.Exists(Path))
            {
                // The content folder is created on first start, so later file and folder lookups
                // under Path have a root to resolve against.
                Directory.CreateDirectory(Path);
            }
            // The default web folder hangs off the content folder, so a Path of D:\\site gives
            // D:\\site\\Resource.
            if (_PathWeb == "")
            {
                _PathWeb = _Path + "\\Resource";
            }
            Server.OnReceive += new NetReceiveEvent(ReceiveData);
            Server.OnReceiveStream += new NetReceiveStreamEvent(ReceiveStream);
            Server.OnStop += new NetEvent(OnStop);
            //load router
            string router = ResourceText(PathWeb, "router.txt").Trim();
            // router.txt is read through ResourceText, so a copy in Cache.Res is used when PathWeb
            // has none. An empty result leaves Routers untouched.
            if (router.Length > 0)
            {
                LoadRouter(router);
            }
        }
        /// <summary>
        /// Reads server.conf through Cache.GetFile and gives its text to F.LoadConfig with newlines
        /// turned into spaces, so the whole file reaches that call as one line. The file is read
        /// after the server has started but before Path is checked.
        /// </summary>
        public WebBase(object port)
        {
            Server = new NetService(port);
            Server.Start();
            ObjIO io = Cache.GetFile("server.conf", false);
            if (io.IsExists())
            {
                _config = io.Text();
                F.LoadConfig(this, _config.Replace('\n', ' '));
                if (_config.Length > 0)
                {
                    // Trailing CR and LF characters are removed and one CRLF is added back, so the
                    // stored text always ends with a single line break.
                    _config = _config.TrimEnd(new char[] { '\r', '\n' }) + "\r\n";
                }
                io.Close();
            }
            if (!Directory.Exists(Path))
            {
                Directory.CreateDirectory(Path);
            }
            if (_PathWeb == "")
            {
                _PathWeb = _Path + "\\Resource";
            }
            Server.OnReceive += new NetReceiveEvent(ReceiveData);
            Server.OnReceiveStream += new NetReceiveStreamEvent(ReceiveStream);
            Server.OnStop += new NetEvent(OnStop);
            //load router
            string router = ResourceText(PathWeb, "router.txt").Trim();
            if (router.Length > 0)
            {
                LoadRouter(router);
            }
        }
        /// <summary>
        /// Builds a second listener bound to an existing server. Path and PathWeb are assigned
        /// before _RootServer is set, so the assignments land in the local fields; afterwards the
        /// properties read through to the root anyway. Routers, Sessions and Tickets are the same
        /// dictionary objects as the root's. No folder is created and no router file is loaded
        /// here.
        /// </summary>
        public WebBase(object port,WebBase server)
        {
            Server = new NetService(port);
            Server.Start();
            Path=server.Path;
            PathWeb=server.PathWeb;
            Routers=server.Routers;
            Sessions=server.Sessions;
            Guest = server.Guest;
            Tickets = server.Tickets;
            _RootServer = server;
            _Server = server;
            Server.OnReceive += new NetReceiveEvent(ReceiveData);
            Server.OnReceiveStream += new NetReceiveStreamEvent(ReceiveStream);
            Server.OnStop += new NetEvent(OnStop);
        }
        /// <summary>
        /// Storing the certificate makes Url report https and makes PortJs report this port as
        /// portSSL. The validation callback is added to ServicePointManager, which is process-wide
        /// and affects outgoing TLS connections made through it. Each call adds one more handler.
        /// </summary>
        public void SetupCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cer)
        {
            Server.certificate = cer;
            System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);
        }
        /// <summary>
        /// The following method is invoked by the RemoteCertificateValidationDelegate.
        /// </summary>
        private bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            if (error == System.Net.Security.SslPolicyErrors.None)
                return true;

            Console.WriteLine("X509Certificate [{0}] Policy Error: '{1}'",
                cert.Subject,
                error.ToString());

            return false;
        }
        /// <summary>
        /// headers[0] is the request line. For "GET /docs/a.txt?x=1 HTTP/1.1", method is "GET" and
        /// url is the text between the first '/' and the next space, "docs/a.txt?x=1"; the query is
        /// split off further down. If no '/' appears after position 0, url stays empty.
        /// </summary>
        private void ReceiveData(ConThread sender, byte[] data)
        {
            string[] headers = sender.Header;

            string method;
            string head = headers[0];
            method = head.Substring(0, head.IndexOf(' '));
            int contentLegth=GetContentLength(headers);
            int i = head.IndexOf('/');
            string url = "";
            if (i > 0)
            {
                url = head.Substring(i + 1, head.IndexOf(' ', i) - i - 1);
            }
            Webmo wm = new Webmo();
            wm.Method=method;
            wm.Url=url;
            wm.Headers = headers;
            // These three methods carry a body that has to be parsed before dispatch.
            if (method == "POST" || method == "PUT" || method == "INSERT")
            {
                // When sender.boubyte is set, the body is not parsed here. The session is checked
                // at once and PostRaw is taken from sender.PostPara, and in this branch the query
                // string stays part of Url.
                if (sender.boubyte != null)
                {
                    CheckSession(sender, wm);
                    wm.PostRaw = sender.PostPara;
                    
                }
                else
                {
                    // ParserPOST fills Post for multipart bodies or PostRaw for plain ones. The
                    // raw bytes are kept in Data as well, and TotalLength is reset after use.
                    ParserPOST(wm, data, headers);
                    wm.Data = data;
                    sender.TotalLength = 0;
                    i = url.IndexOf('?');
                    if (i >= 0)
                    {
                        wm.UrlParamRaw = url.Substring(i + 1);
                        wm.Url = url.Substring(0, i);
                    }
                }
            }
            else
            {
                 // For every other method the query is separated here: "docs/a.txt?x=1" becomes
                 // Url "docs/a.txt" and UrlParamRaw "x=1".
                 i = url.IndexOf('?');
                if (i >= 0)
                {
                    wm.UrlParamRaw=url.Substring(i + 1);
                    wm.Url = url.Substring(0,i);
                }
                wm.Data = data;
            }
            // Percent-decoding runs after the query has been split off, so an encoded %3F stays
            // part of the path instead of starting a query.
            if (wm.Url.Contains("%"))
            {
                wm.Url = System.Uri.UnescapeDataString(wm.Url);
            }
            // A WebSocket frame does not replace sender.Request. HandleWebSocket can then still
            // read the user from the request that opened the socket.
            if (!sender.IsWebSocket)
            {
                sender.Request = wm;
            }
            // Any exception thrown while handling is turned into the message.html page with code
            // "404" and the exception's message.
            try
            {
                if (sender.IsWebSocket)
                {
                    HandleWebSocket(sender, wm);
                    return;
                }
                Handle(sender, wm);
            }
            catch (Exception ex)
            {
                RunMessage(sender, wm, ex.Message, "404", "error");
            }
        }
        /// <summary>
        /// Handles bodies that arrive in pieces. The first call (status 1) parses the headers and
        /// picks sender.Mode from the posted "mode": 11 writes an upload under Path, 12 writes a
        /// user-prefixed stream file, and 13 collects parts into Request.Childs. Later calls are
        /// routed by that mode. In mode 13, status 4 hands the assembled request to Handle.
        /// </summary>
        private void ReceiveStream(ConThread sender, byte[] data, int start, int length, int status)
        {
            // Header parsing happens only on status 1 while not in mode 13. In mode 13, status 1
            // marks the next part of the same request, so the existing request is kept.
            if (status == 1 && sender.Mode != 13)
            {
                string[] headers = sender.Header;

                string method;
                string head = headers[0];
                method = head.Substring(0, head.IndexOf(' '));
                int i = head.IndexOf('/');
                string url = "";
                if (i > 0)
                {
                    url = head.Substring(i + 1, head.IndexOf(' ', i) - i - 1);
                }
                Webmo wm = new Webmo();
                wm.Method = method;
                // Unlike ReceiveData, decoding happens here before the '?' split, and the split
                // further down works on the decoded text.
                if (url.Contains("%"))
                {
                    url = System.Uri.UnescapeDataString(url);
                }
                wm.Url = url;
                wm.Headers = headers;
                wm.PostRaw = sender.PostPara;
                // Every streamed body needs a valid session. Without one the reply is "Uploaded"
                // with code "404" and the connection is closed before any file is opened.
                if (CheckSession(sender, wm) != "true")
                {
                    sender.Send(NetData.MessageOnWeb("Uploaded", "404", "text"));
                    sender.Handler.Disconnect(true);
                    return;
                }
                if (wm.Post["mode"] != null)
                {
                    string mode = wm.Post["mode"].ToString();
                    switch (mode)
                    {
                        case "upload":
                            {
                                string filename = wm.Post["filename"].ToString();

                                // User IDs starting with "Guest_" (the prefix LoginGuest adds) may
                                // not upload names for which F.IsAppExtention returns true. The
                                // refusal uses code "200".
                                if (wm.User.ID.StartsWith("Guest_") && F.IsAppExtention(filename))
                                {
                                    sender.Send(NetData.MessageOnWeb("Upload this file not allow", "200", "text"));
                                    sender.Handler.Disconnect(true);
                                    return;
                                }
                                // With a posted path and "overwrite", the file goes straight to
                                // path\\filename. Without "overwrite", Name1 keeps the requested
                                // name and F.NextFileName picks the target. The Substring then
                                // strips Path plus one separator, so for Path "C:\\web" the first
                                // seven characters are removed and the result is relative again.
                                if (wm.Post["path"] != null)
                                {
                                    if (wm.Post["overwrite"] != null)
                                    {
                                        filename = System.IO.Path.Combine(wm.Post["path"], filename);
                                    }
                                    else
                                    {
                                        filename = System.IO.Path.Combine(wm.Post["path"], filename);
                                        sender.Name1 = new FileInfo(filename).Name;
                                        filename = F.NextFileName(Path + "\\" + filename).Substring(Path.Length + 1);
                                    }
                                }
                                else if(url.Length>0)
                                {
                                    filename = System.IO.Path.Combine(url, filename);
                                }
                                // A ':' in the name is refused because Path.Combine would
                                // otherwise let a rooted name such as "C:\\x" replace the folder.
                                // LeavesFolder catches "..", "..." and double-slash prefixes.
                                if (filename.IndexOf(':')>=0 || LeavesFolder(filename))
                                {
                                    sender.Send(NetData.MessageOnWeb("Upload this to folder not allow", "404", "text"));
                                    sender.Handler.Disconnect(true);
                                    return;
                                }
                                // The request is kept on the connection so status 4 can read the
                                // uploader's ID. The first chunk of data is already in this call,
                                // so it is written before Mode 11 takes over for the rest.
                                sender.Request = wm;
                                sender.fio = Cache.GetFile(Path + "\\" + filename);
                                sender.fio.OpenCreate();
                                sender.fio.Streaming = true;
                                sender.IsKeepAlive = true;
                                sender.fio.AppendByte(data, start, length);
                                sender.Mode = 11;
                                break;
                            }
                        // Mode 12 is set before the checks below. The stored name is the user ID,
                        // a '-', then the file name, so two users sending "a.webm" write different
                        // files.
                        case "stream":
                            {
                                sender.Mode = 12;
                                string filename = wm.Post["filename"].ToString();
                                if (wm.User.ID.StartsWith("Guest_") && F.IsAppExtention(filename))
                                {
                                    sender.Send(NetData.MessageOnWeb("Upload this file not allow", "200", "text"));
                                    sender.Handler.Disconnect(true);
                                    return;
                                }
                                if (wm.Post["path"] != null)
                                {
                                    string path = wm.Post["path"];
                                    // A posted path of one character, such as "/", is ignored. A
                                    // longer one loses its leading slashes, so user "ann" sending
                                    // to "/live" writes live plus "ann-a.webm" combined under
                                    // Path.
                                    if (path.Length > 1)
                                    {
                                        path = path.TrimStart(new char[] { '/' });
                                        filename = System.IO.Path.Combine(path, wm.User.ID + '-' + filename);
                                    }
                                    else
                                    {
                                        filename = wm.User.ID + '-' + filename;
                                    }
                                }
                                else
                                {
                                    filename = wm.User.ID + '-' + filename;
                                }
                                // Uses the same ':' and LeavesFolder rule as the upload branch.
                                if (filename.IndexOf(':') >= 0 || LeavesFolder(filename))
                                {
                                    sender.Send(NetData.MessageOnWeb("Upload this to folder not allow", "404", "text"));
                                    sender.Handler.Disconnect(true);
                                    return;
                                }
                                sender.fio = Cache.GetFile(Path + "\\" + filename);
                                sender.fio.OpenCreate();
                                sender.IsKeepAlive = true;
                                sender.fio.Streaming = true;
                                sender.fio.AppendByte(data, start, length);
                                break;
                            }
                    }
                }
                else
                {
                    // Any other multipart post: its file parts become the request's Childs.
                    sender.Mode = 13;
                    // The request stays on the connection while its parts arrive, and Childs
                    // starts empty so the status-1 step below can add the first part.
                    sender.Request = wm;
                    wm.Childs = new List<Webmo>();
                    if (url.IndexOf('?') >= 0)
                    {
                        wm.UrlParamRaw = url.Substring(url.IndexOf('?') + 1);
                        wm.Url = url.Substring(0, url.IndexOf('?'));
                    }
                }
                // Only mode 13 falls through to the switch within this same call, so the first
                // part's data is recorded. The upload and stream branches have already written
                // their first chunk.
                if (sender.Mode != 13)
                {
                    return;
                }
            }
            switch (sender.Mode)
            {
                case 13:
                    // Each status 1 opens a new part. Its only header is a synthetic
                    // Content-Disposition line whose filename is whatever follows "filename=" in
                    // PostPara, with trailing '&' characters removed.
                    if (status == 1)
                    {
                        Webmo child = new Webmo();
                        child.Headers = new string[] { "Content-Disposition: form-data; name=\"file\"; filename=\"" + F.SubStringRight(sender.PostPara.TrimEnd('&'), "filename=") + "\"" };
                        child.Data = new byte[0];
                        sender.Request.Childs.Add(child);
                    }
                    if (status == 1 || status == 2 || status == 3)
                    {
                        // Like ParserDataBoundary's parts, a part's Data ends with its CRLF.
                        Webmo child = sender.Request.Childs[sender.Request.Childs.Count - 1];
                        child.Data = Bytes.AddBytes(child.Data, status == 3 ? NetData.WebLineBreak : Bytes.SubBytes(data, start, length));
                    }
                    // Status 4 ends the body. Mode goes back to 0 before Handle runs, so the
                    // connection is not treated as a multipart stream on its next request.
                    if (status == 4)
                    {
                        sender.Mode = 0;
                        Handle(sender, sender.Request);
                    }
                    break;
                // Upload mode: status 2 appends data, status 3 closes the file and remembers its
                // name, and status 4 sends the reply.
                case 11:
                    switch (status)
                    {
                        case 2:
                            if (sender.fio != null)
                            {
                                sender.fio.Streaming = true;
                                sender.IsKeepAlive = true;
                                sender.fio.AppendByte(data, start, length);
                            }
                            break;
                        case 3:
                            // The file name is saved into sender.Name before fio is cleared,
                            // because status 4 needs it after the file has been closed.
                            if (sender.fio != null)
                            {
                                sender.Name = sender.fio.FileName;

                                sender.fio.Streaming = false;
                                sender.IsKeepAlive = false;
                                sender.fio.Close();
                                sender.fio = null;
                            }
                            break;
                        case 4:
                            string name = new FileInfo(sender.Name).Name;
                            // If NextFileName chose a different name from the one requested and
                            // F.CompareFile returns true for the two files, the new copy is
                            // deleted. The reply and the "upload" notice then name the file that
                            // already existed.
                            if (name != sender.Name1)
                            {
                                FileInfo f = new FileInfo(sender.Name);
                                if (F.CompareFile(f.Directory + "\\" + name, f.Directory + "\\" + sender.Name1))
                                {
                                    sender.Send(NetData.MessageOnWeb(("Onloaded " + sender.Name1), "200", "text"));
                                    FireWebSocket(sender, sender.Request.User.ID, "*", "upload", sender.Name1);
                                    sender.Handler.Disconnect(true);
                                    File.Delete(sender.Name);
                                    break;
                                }
                            }

                            // The ordinary outcome: every WebSocket client is told the name
                            // actually written, with action "upload".
                            sender.Send(NetData.MessageOnWeb(("Uploaded " + name), "200", "text"));
                            FireWebSocket(sender, sender.Request.User.ID, "*", "upload", name);
                            break;
                    }

                    break;
                // Stream mode appends and closes the file the same way as upload mode, but replies
                // with an empty 200 and sends no WebSocket notice.
                case 12:
                    switch (status)
                    {
                        case 2:
                            if (sender.fio != null)
                            {
                                sender.fio.AppendByte(data, start, length);
                            }
                            break;
                        case 3:
                            if (sender.fio != null)
                            {
                                sender.fio.Close();
                                sender.fio.Streaming = false;
                                sender.IsKeepAlive = false;
                                sender.fio = null;
                            }
                            break;
                        case 4:
                            sender.Send(NetData.MessageOnWeb("", "200", "text"));
                            break;
                    }
                    break;
            }

        }
        /// <summary>
        /// Returns true for a path that starts with two slashes of either kind, or that has a
        /// segment made only of dots (two or more, after trimming). So "a/../b", "a/.../b" and
        /// "\\\\host\\x" return true, while "a/./b" and "..a" return false.
        /// </summary>
        private static bool LeavesFolder(string path)
        {
            if (path.Length >= 2 && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/'))
            {
                return true;
            }
            foreach (string part in path.Split(new char[] { '/', '\\' }))
            {
                string p = part.Trim();
                if (p.Length > 1 && p.Trim('.').Length == 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Walks the elements returned by Matroska.Info. For each Cluster whose Length is -1, it
        /// writes CalLength at Position + 4 through Matroska.ModNumber. The data is changed in
        /// place, and the copy returned lacks the last two bytes.
        /// </summary>
        private byte[] MatroskaCheck(byte[] data)
        {
            List<object> os = Matroska.Info(data);

            for (int i = 0; i < os.Count; i++)
            {
                object o = os[i];
                if (o is Cluster)
                {
                    Cluster cluster = (Cluster)o;
                    if (cluster.Length == -1)
                    {
                        Matroska.ModNumber(data, cluster.Position + 4, cluster.CalLength);
                    }
                }
            }
            return Bytes.SubBytes(data, 0, data.Length - 2);
        }
        /// <summary>
        /// Uses the first header line that contains "Content-Length" anywhere, in any letter case,
        /// and reads the text after its first ':'. A non-numeric value is logged and then given to
        /// int.Parse, which throws FormatException for it. Returns 0 when headers is null or no
        /// line matches.
        /// </summary>
        private int GetContentLength(string[] headers)
        {
            if (headers != null)
            {
                foreach (string h in headers)
                {
                    if (h.IndexOf("Content-Length", StringComparison.InvariantCultureIgnoreCase) >=0)
                    {
                        string nb = h.Substring(h.IndexOf(':')+1).Trim();
                        if (!F.IsNumberString(nb))
                        {
                            Console.WriteLine(nb);
                        }
                        return int.Parse(nb);
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Splits a multipart body into parts, each with Headers and Data. The boundary value is
        /// read from one character past the text "boundary=".
        /// </summary>
        private List<Webmo> ParserDataBoundary(byte[] data, string[] headers)
        {
            string boundary = "";
            int idx = 0;
            int i = 0;
            for (i = 0; i < headers.Length; i++)
            {
                idx = headers[i].IndexOf("boundary=");
                if (idx > 0)
                {
                    // With "boundary=----abc" in the header, this yields "---abc". That text still
                    // occurs inside every "------abc" delimiter line of the body, three bytes
                    // after the line's start.
                    boundary = headers[i].Substring(idx + 10);
                    break;
                }
            }
            byte[] boundarydata = System.Text.Encoding.ASCII.GetBytes(boundary);
            int headerEnd = 0;

            List<Webmo> childs = new List<Webmo>();

            int start = 0;
            int pos = Bytes.IndexOf(data, boundarydata, headerEnd);
            // The loop stops once too few bytes remain after the match to hold another part, which
            // is the case at the closing "--" delimiter.
            while (pos + 5 + boundarydata.Length < data.Length)
            {
                Webmo child = new Webmo();

                // Skips the matched boundary text and the CRLF after it, so start points at the
                // part's first header line.
                start = pos + boundarydata.Length + 2;
                pos = Bytes.IndexOf(data, boundarydata, start);

                if (pos < 0)
                {
                    break;
                }

                // The three bytes subtracted are the delimiter's leading dashes before the match,
                // so for the example above the part runs up to just before "------abc" and keeps
                // its own CRLF. ParserPOST removes that CRLF later.
                byte[] cc = Bytes.SubBytes(data, start, pos - start - 3);
                child.Headers = ParserHeader(cc);
                // The part's body begins four bytes after the first blank line, that is, after the
                // CR LF CR LF sequence.
                headerEnd = Bytes.IndexOf(cc, new byte[] { 13, 10, 13, 10 }, 0);
                child.Data = Bytes.SubBytes(cc, headerEnd + 4);
                childs.Add(child);
            }
            return childs;
        }
        /// <summary>
        /// Decodes the header bytes as ASCII first. Only when "filename=" appears past position 0
        /// is the same block decoded again as UTF-8, so non-ASCII file names come through intact.
        /// Returns null when the header block is empty or decoding throws; in the latter case the
        /// raw bytes go to F.Notify.
        /// </summary>
        private string[] ParserHeader(byte[] data)
        {
            try
            {

                byte[] h = Bytes.SubRightBytes(data, new byte[] { 13, 10, 13, 10 });
                if (h == null || h.Length == 0)
                {
                    return null;
                }
                string ss = System.Text.Encoding.ASCII.GetString(h);
                if (ss.IndexOf("filename=") > 0)
                {
                    ss = System.Text.Encoding.UTF8.GetString(h);
                }
                return ss.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            }
            catch
            {
                F.Notify("Remote Send:" + System.Text.Encoding.ASCII.GetString(data));
            }

            return null;
        }
        /// <summary>
        /// A body counts as multipart if any header contains "boundary=" past position 0. Otherwise
        /// the whole body becomes PostRaw.
        /// </summary>
        private void ParserPOST(Webmo mm, byte[] data, string[] headers)
        {

            bool check = false;
            for (int i = 0; i < headers.Length; i++)
            {
                if (headers[i].IndexOf("boundary=") > 0)
                {
                    check = true;
                }
            }
            if (check)
            {
                List<Webmo> childs = ParserDataBoundary(data, headers);
                mm.Childs = childs;
                for (int i = 0; i < childs.Count; i++)
                {
                    Webmo child = childs[i];
                    // Parts whose first header line mentions no "filename" become form fields.
                    // File parts are left only in Childs.
                    if (child.Headers.Length > 0 && child.Headers[0].IndexOf("filename") == -1)
                    {
                        string line0 = child.Headers[0];

                        // Drops the CRLF that ParserDataBoundary leaves at the end of each part.
                        byte[] content = Bytes.SubBytes(child.Data, 0, child.Data.Length - 2);

                        // The name is everything after the first "name=". Quotes are removed by
                        // cutting the first and last characters, so a line ending name="title"
                        // gives "title".
                        string name = line0.Substring(line0.IndexOf("name=") + 5);

                        if (name.StartsWith("\""))
                        {
                            name = name.Substring(1, name.Length - 2);
                        }
                        mm.Post.Add(name, System.Text.Encoding.UTF8.GetString(content));
                    }
                }
                return;
            }

            // Any header whose lower-cased text contains "utf-8" past position 0 switches decoding
            // to UTF-8, including headers other than Content-Type. Otherwise Bytes.GetString
            // decodes the body.
            bool utf8 = false;
            foreach (string s in mm.Headers)
            {
                if (s.ToLower().IndexOf("utf-8") > 0)
                {
                    utf8 = true;
                    break;
                }
            }

            if (utf8)
            {
                mm.PostRaw = System.Text.Encoding.UTF8.GetString(data);
            }
            else
            {
                mm.PostRaw = Bytes.GetString(data);
            }
        }
        /// <summary>
        /// Stops the NetService. The shared dictionaries are not cleared.
        /// </summary>
        public void Stop()
        {
            Server.Stop();
        }
        void OnStop(object sender, object data)
        {
        }
        /// <summary>
        /// OPTIONS and PROPFIND are answered before routing. Everything else is routed and then
        /// matched, in this order: "user.js", then a first segment of func, handle, app, restful or
        /// thump, then an "http:" or "https:" proxy prefix, then a folder, and finally a file.
        /// </summary>
        public virtual void Handle(ConThread sender, Webmo request)
        {
            switch(request.Method)
            {
                case "OPTIONS":
                    HandleOPTIONS(sender, request);
                    return;
                case "PROPFIND":
                    HandlePROPFIND(sender, request);
                    return;
            }
            // App is set to this instance so the reflection lookups below search the runtime type,
            // which includes methods added by a subclass.
            request.App = this;
            request.UrlRouted = Routering(sender, request);
            string url = request.UrlRouted;
            string extension = F.SubStringRight(url, ".").ToLower();
            string mode = "";
            // mode is the first path segment and is set only when a '/' appears after position 0.
            // So "func/Login" gives mode "func", and "user.js" gives none.
            int i = url.IndexOf('/');
            if (i > 0)
            {
                mode = url.Substring(0, i);
            }
            #region SWITCH URL_ROUTING
            switch (url)
            {
                // A logged-in user gets the session's ClientScript, which is PortJs plus the
                // username and avatar. Anyone else gets PortJs alone.
                case "user.js":
                    request.ContentType = "text/javascript";
                    CheckSession(sender, request);
                    if (request.User != null)
                    {
                        sender.Send(NetData.MessageOnWeb(request.Session.ClientScript, "200", request.ContentType));
                    }
                    else
                    {
                        sender.Send(NetData.MessageOnWeb(PortJs(), "200", request.ContentType));
                    }
                    return;
            }

            if (mode.Length > 0)
            {
                //handler api
                switch (mode)
                {
                    case "func":
                        // The function name is everything after the first '/', so "func/Login"
                        // calls Login.
                        string function = url.Substring(i + 1);
                        request.ContentType = "text/html";
                        StringBuilder sbf = new StringBuilder();
                        try
                        {
                            // The name "Handle" is never looked up on the app type, so this
                            // dispatcher cannot be reached again through the func route.
                            MethodInfo mts = function == "Handle" ? null : request.App.GetType().GetMethod(function);
                            if (mts == null)
                            {
                                // Methods on WebFunc receive the server as an extra first
                                // argument. For a static method the target passed to Invoke is
                                // ignored.
                                mts = typeof(WebFunc).GetMethod(function);
                                if (mts != null)
                                {
                                    sbf.Append(mts.Invoke(this, new object[] { this, sender, request }));
                                }
                                else
                                {
                                    sbf.Append("Not exit function " + function);
                                }
                            }
                            else if (mts != null)
                            {
                                sbf.Append(mts.Invoke(this, new object[] { sender, request }));
                            }
                            else
                            {
                                sbf.Append("Not exit function " + function);
                            }
                        }
                        catch (Exception ex)
                        {
                            sbf.Append(ex.Message);
                            sender.Send(NetData.MessageOnWeb(sbf.ToString(), "200", request.ContentType));
                            return;
                        }
                        // If the function set ResponseFile, request.Data is sent with a content
                        // type taken from that name instead of the text result.
                        if (request.ResponseFile.Length > 0)
                        {
                            sender.Send(NetData.DataOnWebWithType(request.Data, request.ResponseFile));
                        }
                        else
                        {
                            sender.Send(NetData.MessageOnWeb(sbf.ToString(), "200", request.ContentType));
                        }
                        return;
                    case "handle":
                        // Unlike func, the method must send its own reply. Its return value is
                        // added to sbh but only sent when the method is missing or throws, and
                        // then with code "404".
                        string handle = url.Substring(i + 1);
                        StringBuilder sbh = new StringBuilder();
                        try
                        {
                            MethodInfo mts = request.App.GetType().GetMethod(handle);
                            if (mts != null)
                            {
                                sbh.Append(mts.Invoke(this, new object[] { sender, request }));
                            }
                            else
                            {
                                sbh.Append("Not exit handle "+handle);
                                sender.Send(NetData.MessageOnWeb(sbh.ToString(), "404", "text"));
                            }
                        }
                        catch (Exception ex)
                        {
                            sbh.Append(ex.Message);
                            sender.Send(NetData.MessageOnWeb(sbh.ToString(), "404", "text"));
                        }
                        return;
                    case "app":
                        #region SWITCH APP

                        // Only URLs ending in html are rendered here, with the "app/" prefix
                        // removed. Any other extension leaves the switch and falls through to
                        // plain file serving under Path\\app.
                        switch (extension)
                        {
                            case "html":
                                url = url.Substring(i + 1);

                                request.ContentType = "text/html";
                                sender.Send(NetData.MessageOnWeb(CombineScript(ContentBuilder(sender, request, url), request), "200", request.ContentType));
                                return;
                            default:
                                break;
                        }
                        #endregion
                        break;
                    case "restful":
                        // Everything after "restful/" is passed to WebFunc.RESTful unchanged.
                        WebFunc.RESTful(this, sender, request, url.Substring(i + 1));
                        return;
                    case "thump":
                        // An existing file inside Path is sent through SendThumpFileOnWeb.
                        // Anything else goes to ResponseResource, which throws "File not found"
                        // when nothing matches, and ReceiveData turns that into the error page.
                        string urlthumb = Path + "\\" + url.Substring(i + 1);
                        if (File.Exists(urlthumb) && AppJSON.IsInsideFolder(Path, urlthumb))
                        {
                            NetData.SendThumpFileOnWeb(urlthumb, sender);
                        }
                        else
                        {
                            ResponseResource(sender, urlthumb);
                        }
                        return;
                }
            }
            #endregion
            string respondePath = Path + "\\" + url;
            // Url now holds the routed URL, so ResponseFile and ResponseFolder resolve the target
            // rather than the address that was requested.
            request.Url = url;
            if (i > 0)
            {
                string http = url.Substring(0, i);
                switch (http)
                {
                    case "http:":
                    case "https:":
                        HttpClient hc = new HttpClient();
                        byte[] data = hc.GetBytes(url);

                        if (data != null)
                        {
                            data=NetData.DataOnWebWithType(data, url);
                            sender.Send(data);
                        }
                        else
                        {
                            RunMessage(sender, request, "url not found", "404", "error");
                        }
                        hc.Dispose();
                        return;
                }

            }
            // AppJSON.IsInsideFolder guards the folder branch as well as the file branches further
            // down.
            if (Directory.Exists(respondePath) && AppJSON.IsInsideFolder(Path, respondePath))
            {
                // index.html is served only for a GET with no query values. A query such as
                // ?mode=m3u lets ResponseFolder act on the folder instead.
                if (File.Exists(respondePath + "\\index.html") && request.Get.Count == 0 && request.Method=="GET")
                {
                    request.Url = System.IO.Path.Combine(url, "index.html");
                    ResponseFile(sender, request);
                    return;
                }
                ResponseFolder(sender, request);
                return;
            }
            ResponseFile(sender, request);
            return;

        }
        /// <summary>
        /// Follows the routing table until a URL has no entry or 10 hops have been taken. With the
        /// cycle "a ==&gt; b" and "b ==&gt; a", a request for "a" stops after 10 hops back at "a".
        /// </summary>
        protected virtual string Routering( ConThread sender, Webmo request)
        {
            int i = 0;
            string url= request.Url;
            while (Routers.ContainsKey(url) && i < 10)
            {
                url= Routers[url];
                i++;
            }
            return url;
        }
        /// <summary>
        /// Returns the strings "true" and "false", not a bool, and callers compare against those
        /// strings. The cookie "session" is tried first, then credentials sent with the request. On
        /// success it sets request.User and request.Session and stamps Session.Last. Any exception
        /// counts as "false".
        /// </summary>
        public virtual string CheckSession(ConThread sender, Webmo request)
        {
            string session = request.Cookie["session"];
            if (session == null || session=="")
            {
                session = CheckUserAndPassword(sender, request);
            }
            if (session == null || session=="")
            {
                return "false";
            }
            try
            {
                Obj user = Users.GetMatch("session", session);
                if (user != null)
                {
                    request.User = user;
                    // The first request seen with a key creates its WebItem and tells the other
                    // users about the new arrival, both through the event queue and over
                    // WebSocket.
                    if (!Sessions.ContainsKey(session))
                    {
                        WebItem wi = new WebItem();
                        wi.Username = user.ID;
                        Sessions.Add(session, wi);
                        // The user ID and avatar go between single quotes as they are, after the
                        // object PortJs declares.
                        wi.ClientScript = PortJs() + " sellanex.username='" + user.ID + "';";
                        if (user.GetValue("avatar") != null)
                        {
                            wi.ClientScript += "  sellanex.avatar='" + user.GetValue("avatar").ToString() + "';";
                        }
                        FireEvent(user.ID, "-", "", "#onlines");
                        FireWebSocket(sender, user.ID, "-", "onlines", "");
                    }
                    request.Session = Sessions[session];
                    request.Session.Last = DateTime.Now;
                    return "true";
                }
            }
            catch
            {

            }
            return "false";
        }

        /// <summary>
        /// Only text frames are handled. A JSON object gets "from" set to the socket's logged-in
        /// user and is then sent to the "to" user, to everyone in the same "room", or to all.
        /// Non-JSON text is only echoed back to the sender.
        /// </summary>
        protected virtual string HandleWebSocket(ConThread sender, Webmo request)
        {
            string h = System.Text.Encoding.UTF8.GetString(request.Data);
            if (h.StartsWith("{"))
            {
                object oj = F.ParserJSON(h);
                if (oj != null && oj is Obj)
                {
                    if (sender.Request != null)
                    {
                        Obj o = (Obj)oj;

                        if (sender.Request.User != null)
                        {
                            o.SetValue("from", sender.Request.User.ID);
                        }
                        if (o.GetValue("to") != null)
                        {
                            Server.SendWebSocketToUser(F.ToJSON(o), o.GetValue("to").ToString(), sender.Channel);
                        }
                        else if (o.GetValue("room") != null)
                        {
                            Server.SendWebSocketToCondition(F.ToJSON(o), "room", o.GetValue("room").ToString(), sender.Channel);
                        }
                        else
                        {
                            // The broadcast sends the original text h, not the object with "from"
                            // added, so receivers of an untargeted message don't see the sender
                            // field.
                            Server.SendWebSocketAll(h, sender.Channel);
                        }
                    }
                    else
                    {
                        Server.SendWebSocketAll(h, sender.Channel);
                    }
                }
                else
                {
                    // JSON that does not parse to an Obj is broadcast as the raw bytes, with
                    // sender.Mode passed as the second argument.
                    Server.SendWebSocketAll(request.Data, sender.Mode);
                }
            }
            else
            {
                sender.SendWebSocket(h);
            }

            return "";
        }
        /// <summary>
        /// For a standalone server on port 8080 without a certificate and with Guest true, the
        /// result is "var sellanex = {guest:true,port : 8080};". A secondary without a certificate
        /// adds portSSL from the root, and a certificate makes this port portSSL and the linked one
        /// port.
        /// </summary>
        private string PortJs()
        {
            string p = "var sellanex = {";

            p += "guest:" + (this.Guest ? "true" : "false") + ",";
            if (Server.certificate==null)
            {
                if (_RootServer != null)
                {
                    p += "port : " + Server.Port + ", portSSL : " + _RootServer.Server.Port + ",";
                }
                else
                {
                    p += "port : " + Server.Port + ",";
                }
            }
            else
            {
                p += "portSSL : " + Server.Port + ", port : " + _Server.Server.Port+ ",";
            }
            // Removes the comma left after the last property, so the object literal has no
            // trailing comma.
            p = p.TrimEnd(new char[] { ',' });
            p += "};";
            return p;
        }

        /// <summary>
        /// Looks in this order: the file under resourcePath, then a PNG encoded once from
        /// Cache.Images, then Cache.Res. Returns null if none of them has the name.
        /// </summary>
        byte[] ResourceBinary(string resourcePath, string fileName)
        {
            string filePath = resourcePath + "\\" + fileName;
            if (File.Exists(filePath))
            {
                return Cache.GetFileBinary(filePath);
            }
            else if (fileName.EndsWith(".png") && !Cache.Res.ContainsKey(fileName) && Cache.Images.ContainsKey(fileName))
            {
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                Cache.Images[fileName].Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                if (!Cache.Res.ContainsKey(fileName))
                {
                    Cache.Res.Add(fileName, ms.ToArray());
                }

                return Cache.Res[fileName];
            }
            else if (Cache.Res.ContainsKey(fileName))
            {
                return Cache.Res[fileName];
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Same lookup as ResourceBinary without the image step, decoded to text. A missing
        /// resource gives "" rather than null.
        /// </summary>
        private string ResourceText(string resourcePath, string fileName)
        {
            string filePath = resourcePath + "\\" + fileName;
            if (File.Exists(filePath))
            {
                return F.Bytes2Text(Cache.GetFileBinary(filePath));
            }
            else if (Cache.Res.ContainsKey(fileName))
            {
                return F.Bytes2Text(Cache.Res[fileName]);
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// A secondary instance reports both addresses, separated by CRLF.
        /// </summary>
        public override string ToString()
        {
            if (_Server == null)
            {
                return Url;
            }
            else
                return Url + "\r\n" + Url1;
        }
        /// <summary>
        /// Builds a small HTML panel for the current user. CheckSession must find a user, because
        /// request.User is dereferenced straight after.
        /// </summary>
        public string MyInfo(ConThread sender, Webmo request)
        {
            CheckSession(sender, request);
            StringBuilder m = new StringBuilder();
            m.Append("Welcome " + request.User.ID);
            m.Append("<br/>");
            m.Append("Visit at " + request.Session["Last"]);
            m.Append("<br/>");
            m.Append(F.ReadResource("contact").ToString());
            m.Append("<br/>");
            m.Append("<a href=\"/profile\">Change Profile</a>");
            m.Append("<br/>");
            m.Append("<a href=\"/password\">Change Password</a>");
            m.Append("<br/>");
            m.Append("<a href=\"/logout\">Logout</a>");
            return m.ToString();
        }
        /// <summary>
        /// The return value is always "". The visible result is request.RunScript, which
        /// CombineScript later adds to the rendered page. Posting "guest" hands the request to
        /// LoginGuest instead.
        /// </summary>
        public string Login(ConThread sender, Webmo request)
        {
            if (request.Method == "POST")
            {
                if ((object)request.Post["guest"] != null)
                {
                    return LoginGuest(sender, request);
                }
                string username = request.Post["username"];
                string password = request.Post["password"];
                if (username != null && password != null)
                {
                    // Creates and loads the user file on first use, so the lookups below have a
                    // data set to search.
                    if (!F.UserIO.IsExists())
                    {
                        F.UserIO.OpenCreate();
                        F.UserIO.ReLoad();
                    }
                    if (Users.ContainValue("username", username))
                    {
                        string key;
                        Obj user = Users.GetMatch("username", username);
                        object v = user.GetValue("password");
                        string r = request.Get["r"];
                        if (r == null)
                        {
                            r="";
                        }
                        // An account with no stored password takes the password from this first
                        // login and gets a new session key. In this branch RunScript stays empty,
                        // so no cookie script is returned.
                        if (v == null || v.Equals(""))
                        {
                            user.SetValue("password", WP.SavePassword(WP.PasswordHash(username, password, "")));
                            key = WP.BuildSessionKey();
                            user.SetValue("session", key);
                        }
                        else
                        {
                            string p = WP.PasswordHash(username, password, "");
                            if (WP.ComparePassword(v.ToString(), p))
                            {
                                key = user.GetValue("session").ToString();
                                // The cookie lasts 365 days, and the browser is then sent to "/"
                                // plus the "r" query value, so ?r=docs returns to /docs.
                                string script = "document.cookie=\"session=" + key + "; expires=" + GMT(DateTime.Today.AddDays(365))+"; path=/\"; document.location.href=\"/" + r + "\";";
                                request.RunScript = script;
                                FireEvent(user.ID, "-", "", "#notify " + username + " login");
                                FireEvent(user.ID, "*", "", "#onlines ");
                                FireWebSocket(sender, username, "-", "notify", username + " login");
                                FireWebSocket(sender, user.ID, "-", "onlines", "");
                            }
                            else
                            {
                                request.RunScript = "alert('Username or Password invalid')";
                            }
                        }
                    }
                    else if (!F.IsLocalAccount(username, password))
                    {
                        request.RunScript = "alert('Login false')";
                    }
                }

            }
            return "";
        }
        /// <summary>
        /// Formats with the en-US culture, so the day and month names stay English whatever the
        /// machine's culture is.
        /// </summary>
        string GMT(DateTime date)
        {
            return date.ToString("ddd, dd MMM yyy HH':'mm':'ss 'GMT'", new System.Globalization.CultureInfo("en-US"));

        }
        /// <summary>
        /// Takes the credentials from the body for POST and from the query for GET. Returns the
        /// user's session key, or "" when they don't match. An account with no stored password
        /// takes this one and gets a new key, as in Login.
        /// </summary>
        public string CheckUserAndPassword(ConThread sender, Webmo request)
        {
            string username = "";
            string password = "";
            if (request.Method == "POST")
            {
                username = request.Post["username"];
                password = request.Post["password"];
            }
            else if (request.Method == "GET")
            {
                username = request.Get["username"];
                password = request.Get["password"];
            }
            if (username != null && password != null)
            {
                if (!F.UserIO.IsExists())
                {
                    F.UserIO.OpenCreate();
                    F.UserIO.ReLoad();
                }
                if (Users.ContainValue("username", username))
                {
                    string key;
                    Obj user = (Obj)Users.GetMatch("username", username);
                    object v = user.GetValue("password");
                    if (v == null || v.Equals(""))
                    {
                        user.SetValue("password", WP.SavePassword(WP.PasswordHash(username, password, "")));
                        key = WP.BuildSessionKey();
                        user.SetValue("session", key);
                        return key;

                    }
                    else
                    {
                        string p = WP.PasswordHash(username, password, "");
                        if (WP.ComparePassword(v.ToString(), p))
                        {
                            key = user.GetValue("session").ToString();
                            return key;
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Works only for POST while Guest is true. The posted name gets the "Guest_" prefix, which
        /// the upload checks look for. An existing guest keeps its session key; a new one is
        /// created with a fresh key and saved.
        /// </summary>
        public string LoginGuest(ConThread sender, Webmo request)
        {
            if (request.Method == "POST" && Guest)
            {
                string username = request.Post["username"];
                if (username != null)
                {
                    if (!F.UserIO.IsExists())
                    {
                        F.UserIO.OpenCreate();
                        F.UserIO.ReLoad();
                    }

                    username = "Guest_" + username;
                    string key;
                    Obj user;
                    if (Users.ContainValue("username", username))
                    {
                        user = Users.GetMatch("username", username);
                        key = user.GetValue("session").ToString();
                        // The remote endpoint is recorded on each login, but in this branch the
                        // user file is not saved.
                        user.SetValue("source", sender.Handler.RemoteEndPoint.ToString());
                        FireEvent(username, "-", "", "#notify " + username + " login");
                        FireWebSocket(sender, username, "-", "notify", username + " login");
                    }
                    else
                    {
                        user = new Obj(username);
                        key = WP.BuildSessionKey();
                        user.SetValue("username", username);
                        user.SetValue("session", key);
                        user.SetValue("source", sender.Handler.RemoteEndPoint.ToString());
                        F.UserIO.Data.AddObj(user);
                        F.UserIO.Data.UpdateKey();
                        F.UserIO.Save();
                        FireEvent(username, "-", "", "#notify " + username + " login");
                        FireEvent(username, "*", "", "#onlines ");
                        FireWebSocket(sender, username, "-", "notify", username + " login");
                        FireWebSocket(sender, username, "-", "onlines", "");
                    }
                    string r = request.Get["r"];
                    if (r == null)
                    {
                        r = "";
                    }
                    // Sets the cookie and redirects through the client functions setCookie and
                    // redirectLink, not through document.cookie as Login does.
                    string script = "setCookie('session','" + key + "',365);";
                    script += "redirectLink('/" + r + "');";

                    request.RunScript = script;
                }
            }
            return "";

        }
        /// <summary>
        /// The Sessions entry is removed only when the request already has a Session and carries
        /// the cookie. The user's stored session key is left as it is, so it is the cookie clearing
        /// in the returned script that ends the login in the browser.
        /// </summary>
        public string Logout(ConThread sender, Webmo request)
        {
            if (request.Session != null)
            {
                string k = request.Cookie["session"];
                if (k != null && k.Length>0 && Sessions.ContainsKey(k))
                {
                    if (request.User == null)
                    {
                        Obj u = Users.GetMatch("session", k);
                        request.User = u;
                    }
                    if (request.User != null)
                    {
                        string username = request.User.ID;
                        Sessions.Remove(k);
                        FireEvent(username, "-", "", "#notify " + request.User.ID + " logout");
                        FireEvent(username, "-", "", "#onlines ");

                        FireWebSocket(sender, username, "-", "notify", username + " logout");
                        FireWebSocket(sender, username, "-", "onlines", "");
                    }
                }
            }
            // Expires every cookie visible to the page, then goes to /login.
            string s = "<script>var c = document.cookie.split('; ');for (i of c)if (i.trim().length > 0)document.cookie = /^[^=]+/.exec(i)[0] + '=;expires=Thu, 01 Jan 1970 00:00:00 GMT';window.location.href = '/login';</script>";
            sender.Send(NetData.MessageOnWeb(s, "200", "html"));
            return s;
        }
        /// <summary>
        /// A username containing any of the characters + - * / ? ^ &amp; % # : is turned away with
        /// an alert and "ERROR". The stored ID is the username, or for a name with '@' the part
        /// before it with spaces made '_', so "ann lee@home" gets ID "ann_lee" while "username"
        /// keeps the whole text.
        /// </summary>
        public string Register(ConThread sender, Webmo request)
        {
            if (request.Method == "POST")
            {
                
                string username = request.Post["username"];
                string password = request.Post["password"];
                username = username.Trim();
                if (FS.ContainsOne(username, ("+-*/?^&%#:")))
                {
                    request.RunScript = "alert('User " + username + " not allow special char')";
                    return ("ERROR");
                }
                string mode = username;
                if (mode.IndexOf('@') > 0)
                {
                    mode = mode.Substring(0, mode.IndexOf('@')).Replace(' ', '_');
                }
                Obj user = new Obj();
                string key = WP.BuildSessionKey();
                if (!F.UserIO.IsExists())
                {
                    F.UserIO.OpenCreate();
                    F.UserIO.ReLoad();
                }
                Objs users = F.UserIO.Data;
                // Duplicates are detected by ID, not by username, so two addresses sharing the
                // part before '@' collide.
                if (!users.Key.ContainsKey(mode))
                {
                    F.UserIO.OpenAndWrite();

                    user.ID = mode;
                    user.SetValue("username", username);
                    user.SetValue("session", key);
                    user.SetValue("password", WP.SavePassword(WP.PasswordHash(username, password, "")));
                    F.UserIO.Data.AddObj(user);
                    F.UserIO.Data.UpdateKey();
                    F.UserIO.Save(user);
                    request.RunScript = "alert('Register " + username + " successful');document.location.href='/'";
                }
                else
                {
                    request.RunScript = "alert('User " + username + " exits')";
                }

                // The new key is returned even when the user already exists. In that case it was
                // never stored.
                return key;
            }
            return "";
        }
        /// <summary>
        /// The two new passwords must match. When a password is already stored, the old one must
        /// hash to it, and the hash uses the stored "username" field, as Login does.
        /// </summary>
        public string ChangePassword(ConThread sender, Webmo request)
        {
            if (request.Method == "POST")
            {
                CheckSession(sender, request);
                string oldpassword = request.Post["oldpassword"];
                string password = request.Post["password"];
                string password1 = request.Post["password1"];
                if (password == password1)
                {
                    string ppass = (string)F.IfNull(request.User.GetValue("password"), "");
                    if (ppass.Length > 0)
                    {
                        string p = WP.PasswordHash((string)request.User.GetValue("username"), oldpassword, "");
                        if (!WP.ComparePassword(ppass, p))
                        {
                            request.RunScript = "notify('Old Password incorrect')";

                            return "";
                        }
                    }
                    request.User.SetValue("password", WP.SavePassword(WP.PasswordHash((string)request.User.GetValue("username"), password, "")));
                    F.UserIO.Save();
                    request.RunScript = "notify('Change password successful')";
                }
                else
                {
                    request.RunScript = ("notify('Password 2 not the same')");
                }
            }
            return "";
        }
        /// <summary>
        /// Overwrites all four profile fields from the post, so a field left out of the form is
        /// replaced with the missing value. The script then steps the browser back two pages.
        /// </summary>
        public string ChangeProfile(ConThread sender, Webmo request)
        {
            CheckSession(sender, request);
            if (request.Method == "POST")
            {
                request.User.SetValue("avatar", request.Post["avatar"]);
                request.User.SetValue("email", request.Post["email"]);
                request.User.SetValue("phone", request.Post["phone"]);
                request.User.SetValue("note", request.Post["note"]);
                F.UserIO.Save(request.User);
                request.RunScript=("history.go(-2)");
            }
            return "";
        }
        /// <summary>
        /// The URL or URLs from ToString, then the content and web folders, one per line.
        /// </summary>
        public string Info()
        {
            string info = ToString();

            info += "\r\nPath=" + Path + "\r\n";
            info += ("Web=" + PathWeb + "\r\n");
            return (info);
        }
        /// <summary>
        /// Returns JSON for the job whose ID matches the "id" query, or "". The percent field
        /// appears only when it is not zero. After a status of 2 or 4 is reported the job is
        /// unregistered, so the next poll for that id returns "".
        /// </summary>
        public string JobId(ConThread sender, Webmo request)
        {
            CheckSession(sender, request);
            if (request.Get["id"] != null)
            {
                string k = request.Get["id"].ToString();
                foreach (MyJob job in Cache.MyJobs)
                {
                    if (job.ID.ToString() == k)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("{\"id\":" + job.ID);
                        // Info is placed between the quotes as it is.
                        sb.Append(",\"info\":\"" + job.Info + "\"");
                        sb.Append(",\"status\":" + job.Status);
                        if (job.Percent != 0)
                        {
                            sb.Append(",\"percent\":" + job.Percent);
                        }
                        if (job.Status == 2 || job.Status == 4)
                        {
                            job.UnRegister();
                        }
                        return sb.ToString() + "}";
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// A query mode takes precedence over a posted one. "m3u" is sent as a download named
        /// play.m3u, and any other mode is rendered inline. With no mode, the folder is shown
        /// through the explorer.html template.
        /// </summary>
        public void ResponseFolder(ConThread sender, Webmo request)
        {
            if (request.Get["mode"] != null)
            {
                string mode = request.Get["mode"];

                switch (mode)
                {
                    case "m3u":
                        {
                            byte[] cs = Encoding.UTF8.GetBytes(ModeFolderBuilder(sender, request, mode));
                            sender.Send(NetData.SendDataOnWebAsDownload(cs, "play.m3u"));
                        }
                        break;
                    default:
                        sender.Send(NetData.MessageOnWeb(ModeFolderBuilder(sender, request, mode), "200", request.ContentType));
                        break;
                }
                return;
            }
            if (request.Post["mode"] != null)
            {
                string mode = request.Post["mode"];
                sender.Send(NetData.MessageOnWeb(ModeFolderBuilder(sender, request, mode), "200", request.ContentType));
                return;
            }
            sender.Send(NetData.MessageOnWeb(ContentBuilder(sender, request, "explorer.html"), "200", "text/html"));
        }
        /// <summary>
        /// Inside Path, the checks run in order: access rules, range requests, raw mode, SVG
        /// colouring, image filters, view templates, mode builders, .board resources, downloads,
        /// blocked extensions, and finally the plain file. Outside Path, the fallbacks are a
        /// PathWeb file, Cache.Res, live .webm and .obs.avi streams, and then a 404 page.
        /// </summary>
        public void ResponseFile(ConThread sender, Webmo request)
        {
            string url = request.Url;
            string respondePath = Path + "\\" + url;
            respondePath = respondePath.Replace('/', '\\');
            string webPath;
            if (File.Exists(respondePath) && AppJSON.IsInsideFolder(Path, respondePath))
            {
                if (request.Session != null)
                {
                    // The last URL is kept in the session; GetOnlines reports it as the user's
                    // "url".
                    request.Session["Url"] = request.Url;
                }
                string ss="";
                // CheckAccess returns "ok" or the reason, so a blocked file shows "Access deny" or
                // "Access authen".
                if ((ss=CheckAccess(sender, request, respondePath))!="ok")
                {
                    RunMessage(sender, request, "Access " + ss, "404", "error");
                    return;
                }
                if (request.HasRange())
                {
                    NetData.SendFileOnWebRange(respondePath, sender, request.RangeStart, request.RangeLength);
                }
                else
                {
                    string view = request.Get["view"];
                    string mode = request.Get["mode"];
                    string extension = F.SubStringRight(respondePath, ".");
                    if (mode=="raw")
                    {
                        NetData.SendFileOnWeb(respondePath, sender);
                    }
                    else 
                    {
                        switch (extension)
                        {
                            case "svg":
                                // The attribute is inserted after the first four characters, which
                                // in a file starting "<svg" places color="..." inside the opening
                                // tag.
                                if (request.Get["color"]!= null)
                                {
                                    sender.Send(NetData.MessageOnWeb(Cache.GetFile(Path + "\\" + request.Url).Text().Insert(4, " color=\"" + request.Get["color"] + "\" "), "200", NetData.ContentType(respondePath)));
                                    return;
                                }
                                break;
                            case "jpg":
                            case "png":
                                // Any query value at all on a jpg or png hands the request to
                                // WebFunc.ImageFilter.
                                if (request.Get.Count > 0)
                                {
                                    WebFunc.ImageFilter(this, sender, request);
                                    return;
                                }
                                break;
                            default:
                                break;
                        }
                        // view names a template. ?view=player renders player.html with
                        // request.File set to the target file.
                        if (view!=null)
                        {
                            request.ContentType = "text/html";
                            CheckSession(sender, request);
                            request.File = Cache.GetFile(respondePath);
                            sender.Send(NetData.MessageOnWeb(ToContent(sender, request, view + ".html"), "200", request.ContentType));
                        }
                        else if(mode!=null)
                        {
                            // With "download", the generated text is sent as an attachment named
                            // "file." plus the mode, for example file.csv.
                            if (request.Get["download"] != null)
                            {
                                byte[] cs = Encoding.UTF8.GetBytes(ModeFileBuilder(sender, request, mode));
                                sender.Send(NetData.SendDataOnWebAsDownload(cs, "file."+mode));
                            }
                            else
                            {
                                sender.Send(NetData.MessageOnWeb(ModeFileBuilder(sender, request, mode), "200", request.ContentType));
                            }
                        }
                        else if ((mode = request.Post["mode"]) != null)
                        {
                            sender.Send(NetData.MessageOnWeb(ModeFileBuilder(sender, request, mode), "200", request.ContentType));
                        }
                        else if (url.Contains(".board") && Cache.Res.ContainsKey(url))
                        {
                            sender.Send(NetData.DataOnWebWithType(Cache.Res[url], url));
                        }
                        else if (request.Get["download"] != null)
                        {
                            NetData.SendFileOnWebAsDownload(respondePath, sender);
                        }
                        else if (extension == "t" || extension == "sellanex")
                        {
                            RunMessage(sender, request, "url not found", "404", "error");
                        }
                        else
                        {
                            NetData.SendFileOnWeb(respondePath, sender);
                        }
                    }
                }
            }
            else if (File.Exists(webPath = (PathWeb + "\\" + url).Replace('/', '\\')))
            {
                NetData.SendFileOnWeb(webPath, sender);
            }
            else if (Cache.Res.ContainsKey(url))
            {
                try
                {
                    // Cached .js resources are sent gzip-compressed, and all others as they are.
                    if (url.EndsWith(".js"))
                    {
                        sender.Send(NetData.DataOnWebWithTypeGzip(Cache.Res[url], url));
                    }
                    else
                    {
                        sender.Send(NetData.DataOnWebWithType(Cache.Res[url], url));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cache.Web", ex.Message);
                }
                return;
            }
            else if (url.EndsWith(".webm"))
            {
                HandleGetStream(sender, request);
                return;
            }
            else if (url.EndsWith(".obs.avi"))
            {
                HandleGetObs(sender, request);
                return;
            }
            else
            {
                RunMessage(sender, request, "url not found", "404", "error");
            }
        }
        /// <summary>
        /// Reads access.txt from the file's own folder only; parent folders are not consulted. Each
        /// line is "pattern rule", and lines are tried top to bottom. A line whose pattern matches
        /// the file name and whose rule decides returns at once; other lines fall through, and the
        /// default is "ok".
        /// </summary>
        string CheckAccess(ConThread sender, Webmo request, string path)
        {
            FileInfo fi = new FileInfo(path.Replace('\\', System.IO.Path.DirectorySeparatorChar));
            string aPath = fi.Directory.FullName;
            if (File.Exists(aPath+"//access.txt"))
            {
                if (!Access.ContainsKey(aPath))
                {
                    ObjIO fa = Cache.GetFile(aPath + "//access.txt");
                    Access.Add(aPath, fa.Text());
                    fa.Close();
                }
                string acs = Access[aPath];
                if (acs.Length > 0)
                {
                    // Lines are split on '\n' only, so a trailing CR stays on the line until Trim
                    // removes it from the rule.
                    string[] css = acs.Split(new char[] { '\n' });
                    foreach (string xcs in css)
                    {
                        int idx = xcs.IndexOf(' ');
                        if (idx >= 0)
                        {
                            string key = xcs.Substring(0, idx).Trim();
                            string value = xcs.Substring(idx + 1).Trim();
                            if (CheckNamePartten(fi.Name, key))
                            {
                                // authen returns only when there is no session. With a valid
                                // session the loop moves on, so "*.pdf authen" followed by "*.*
                                // deny" still denies a.pdf to a logged-in user.
                                if (value == "authen" && CheckSession(sender,request)=="false")
                                {
                                    return "authen";
                                }
                                else if (value == "deny")
                                {
                                    return "deny";
                                }
                                else if (value == "allow")
                                {
                                    return "ok";
                                }
                                else if (value.StartsWith("denyip"))
                                {
                                    // The IP and user rules take a list after the first space,
                                    // separated by ',' or ';'. A rule that finds no match in its
                                    // list falls through to later lines.
                                    string f = F.SubStringRight(value, " ");
                                    string[] ips = f.Split(new char[] { ',', ';' });
                                    foreach (string ss in ips)
                                    {
                                        if (CheckNamePartten(sender.RemoteIp, ss.Trim()))
                                        {
                                            return "deny";
                                        }
                                    }
                                }
                                else if (value.StartsWith("allowip"))
                                {
                                    string f = F.SubStringRight(value, " ");
                                    string[] ips = f.Split(new char[] { ',', ';' });
                                    foreach (string ss in ips)
                                    {
                                        if (CheckNamePartten(sender.RemoteIp, ss.Trim()))
                                        {
                                            return "ok";
                                        }
                                    }
                                }
                                else if (value.StartsWith("allowuser"))
                                {
                                    string f = F.SubStringRight(value, " ");
                                    string[] users = f.Split(new char[] { ',', ';' });
                                    // Runs CheckSession only when no user is known yet, so a
                                    // request already checked is not looked up again.
                                    if (request.User == null)
                                    {
                                        CheckSession(sender, request);
                                    }
                                    foreach (string ss in users)
                                    {
                                        if (request.User != null && CheckNamePartten(request.User.ID, ss.Trim()))
                                        {
                                            return "ok";
                                        }
                                    }
                                }
                                else if (value.StartsWith("denyuser"))
                                {
                                    string f = F.SubStringRight(value, " ");
                                    string[] users = f.Split(new char[] { ',', ';' });
                                    if (request.User==null)
                                    {
                                        CheckSession(sender, request);
                                    }
                                    foreach (string ss in users)
                                    {
                                        if (request.User != null && CheckNamePartten(request.User.ID, ss.Trim()))
                                        {
                                            return "deny";
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return "ok";
            }
            else
            {
                if (Access.ContainsKey(aPath))
                {
                    Access.Remove(aPath);
                }
                return "ok";
            }
        }
        /// <summary>
        /// "*.*" and a lone "*" match every name. Otherwise an exact match ignores case, "*x*"
        /// tests containment with case respected, "*x" tests the ending and "x*" the beginning,
        /// both ignoring case. So "*.pdf" matches "A.PDF" and "rep*" matches "Report.doc", but
        /// "*port*" does not match "REPORT.doc".
        /// </summary>
        bool CheckNamePartten(string name, string partten)
        {
            if (partten == "*.*")
            {
                return true;
            } else if(name.ToLower()==partten.ToLower())
            {
                return true;
            }
            else if (partten.StartsWith("*"))
            {
                if (partten.Length >= 2 && partten.EndsWith("*"))
                {
                    return name.Contains(partten.Trim(new char[] { '*' }));
                }
                else if (name.EndsWith(partten.Substring(1), StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            else if (partten.EndsWith("*") && name.StartsWith(partten.Substring(0,partten.Length-1), StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tries a file under PathWeb, then Cache.Res, then ResourceBinary, whose result is stored
        /// in Cache.Res for later requests. When all fail it throws, and the caller's handler turns
        /// that into a reply.
        /// </summary>
        void ResponseResource(ConThread sender, string url)
        {
            string respondePath = PathWeb + "\\" + url;
            respondePath = respondePath.Replace('/', '\\');
            if (File.Exists(respondePath))
            {
                NetData.SendFileOnWeb(respondePath, sender);
            }
            else if (Cache.Res.ContainsKey(url))
            {
                try
                {
                    sender.Send(NetData.DataOnWebWithType(Cache.Res[url], url));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cache.Web", ex.Message);
                }
                return;
            }
            byte[] datas = ResourceBinary(PathWeb, url);
            if (datas != null)
            {
                try
                {
                    if (!Cache.Res.ContainsKey(url))
                    {
                        Cache.Res.Add(url, datas);
                    }
                    sender.Send(NetData.DataOnWebWithType(datas, url));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cache.Web1", ex.Message);
                }
                return;
            }
            else
            {
                throw new Exception("File not found");
            }
        }
        /// <summary>
        /// Appends to an existing cached resource, or creates it, so a resource can be built up
        /// across several calls.
        /// </summary>
        public void AppendRes(string url, byte[] data)
        {
            if (!Cache.Res.ContainsKey(url))
            {
                Cache.Res.Add(url, data);
            }
            else
            {
                byte[] d = Cache.Res[url];
                d = Bytes.AddBytes(d, data);
                Cache.Res[url] = d;
            }
        }
        /// <summary>
        /// Replaces the cached bytes for the URL, whether or not an entry already existed.
        /// </summary>
        public void UpdateRes(string url, byte[] data)
        {
            if (Cache.Res.ContainsKey(url))
            {
                Cache.Res.Remove(url);
            }
            if (!Cache.Res.ContainsKey(url))
            {
                Cache.Res.Add(url, data);
            }
        }
        /// <summary>
        /// ASCII encoding turns every non-ASCII character into '?'. UpdateResContentUtf8 keeps
        /// them.
        /// </summary>
        public void UpdateResContent(string url, string content)
        {
            UpdateRes(url, System.Text.Encoding.ASCII.GetBytes(content));
        }
        public void UpdateResContentUtf8(string url, string content)
        {
            UpdateRes(url, System.Text.Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// The "datatype" query, such as "price=n;born:dmy", maps field names to conversion types.
        /// The first entry for a name wins, and entries that do not split into exactly two parts
        /// are ignored. Each posted field with a non-empty name is copied, converted when it has a
        /// type.
        /// </summary>
        public Obj FormObj(Webmo request)
        {

            string dt = request.Get["datatype"];
            Dictionary<string, string> types = new Dictionary<string, string>();
            if (dt != null && dt.Length > 0)
            {
                foreach (string k in dt.Split(';'))
                {
                    string[] dts = k.Split(new char[] { '=', ':' });
                    if (dts.Length == 2 && dts[0].Length > 0 && !types.ContainsKey(dts[0]))
                    {
                        types.Add(dts[0], dts[1]);
                    }
                }
            }
            Obj o = new Obj();
            foreach (KeyValuePair<string, string> k in request.Post)
            {
                if (k.Key.Length > 0)
                {
                    if (types.ContainsKey(k.Key))
                    {
                        o.SetValue(k.Key, FormValueConvert(k.Value, types[k.Key]));
                    }
                    else
                    {
                        o.SetValue(k.Key, k.Value);
                    }
                }
            }
            return o;
        }
        /// <summary>
        /// Reads or changes one record in a data file under Path. The caller must be logged in, and
        /// the file's extension must pass F.IsSellanexExtention or end in .json. The "cmd" query
        /// picks the action; without it, the record named by the query's key is returned as JSON.
        /// </summary>
        public string Form(ConThread sender, Webmo request)
        {
            CheckSession(sender, request);
            if (request.User == null)
            {
                return "Login false";
            }
            if ((F.IsSellanexExtention(request.Url) || request.Url.EndsWith(".json")))
            {
                string path = Path + "\\" + request.Url;
                if (!File.Exists(path))
                {
                    return ("Not Exists");
                }
                string cmd = request.Get["cmd"];
                string datatype = request.Get["datatype"];

                Dictionary<string, string> types = new Dictionary<string, string>();
                if (datatype != null && datatype.Length > 0)
                {
                    foreach (string k in datatype.Split(';'))
                    {
                        string[] dts = k.Split(new char[] { '=', ':' });
                        if (dts.Length == 2 && dts[0].Length > 0 && !types.ContainsKey(dts[0]))
                        {
                            types.Add(dts[0], dts[1]);
                        }
                    }
                }
                var posts = request.Post;
                string key = request.Post["key"];
                // Without a posted key, F.Random supplies one, so an insert with no key still gets
                // an ID.
                if (key == null || key.Length == 0)
                {
                    key = F.Random().ToString();
                }
                ObjIO io = Cache.GetFile(path);
                Objs os = io.Data;
                Obj r = new Obj(key);
                try
                {
                    if (cmd != null)
                    {
                        // A cmd starting with '_' runs the rest, URL-unescaped, through
                        // Cal.RunDemo on a copy of the record with the posted fields applied.
                        // Nothing is saved. The reply lists only the fields whose names o_Changing
                        // recorded in ChangeLog during the run.
                        if (cmd.StartsWith("_"))
                        {
                            if (os.Key.ContainsKey(key))
                            {
                                r = os.Key[key].Copy();
                            }
                            foreach (KeyValuePair<string, string> k in posts)
                            {
                                if (k.Key.Length > 0)
                                {
                                    if (types.ContainsKey(k.Key))
                                    {
                                        r.SetValue(k.Key, FormValueConvert(k.Value, types[k.Key]));
                                    }
                                    else
                                    {
                                        r.SetValue(k.Key, k.Value);
                                    }
                                }
                            }
                            // The Changing handler is attached after the posted fields are set, so
                            // only values changed by the run itself are logged.
                            cmd = System.Uri.UnescapeDataString(cmd.Substring(1));
                            r.Changing += new OnSetValue(o_Changing);
                            Cal.RunDemo(cmd, r);
                            r.ChangeLog = r.ChangeLog.TrimEnd(new char[] { ';' });
                            Obj r1 = new Obj(r.ID);
                            string[] rs = r.ChangeLog.Split(new char[] { ';' });
                            foreach (string rrr in rs)
                            {
                                r1.SetValue(rrr, r.GetValue(rrr));
                            }
                            return F.ToJSON(r1);

                        }
                        else
                        {
                            cmd = cmd.Trim().ToLower();
                            switch (cmd)
                            {
                                // An insert fails if the key already exists. Otherwise it stamps
                                // create and createby, marks ChangeMode 1 and saves the whole
                                // file.
                                case "insert":
                                    if (os.Key.ContainsKey(key))
                                    {
                                        return "Insert false with key " + key;
                                    }
                                    else
                                    {
                                        foreach (KeyValuePair<string, string> k in posts)
                                        {
                                            if (k.Key.Length > 0)
                                            {
                                                if (types.ContainsKey(k.Key))
                                                {
                                                    r.SetValue(k.Key, FormValueConvert(k.Value, types[k.Key]));
                                                }
                                                else
                                                {
                                                    r.SetValue(k.Key, k.Value);
                                                }
                                            }
                                        }
                                        r.ID = key;
                                        os.AddObj(r);
                                        r.Set("create", DateTime.Now);
                                        r.Set("createby", request.User.ID);
                                        r.ChangeMode = 1;
                                        os.UpdateKey();
                                        io.Save();
                                        return "Inserted " + key;
                                    }

                                case "update":
                                    // CheckUpdate is called on the data set before the key lookup
                                    // below.
                                    os.CheckUpdate();
                                    if (os.Key.ContainsKey(key))
                                    {
                                        r = os.Key[key];
                                        foreach (KeyValuePair<string, string> k in posts)
                                        {
                                            if (k.Key.Length > 0)
                                            {
                                                if (types.ContainsKey(k.Key))
                                                {
                                                    r.SetValue(k.Key, FormValueConvert(k.Value, types[k.Key]));
                                                }
                                                else
                                                {
                                                    r.SetValue(k.Key, k.Value);
                                                }
                                            }
                                        }

                                        r.Set("last", DateTime.Now);
                                        r.Set("lastby", request.User.ID);
                                        // An update edits the stored record in place, stamps last
                                        // and lastby, and marks ChangeMode 2 before saving.
                                        r.ChangeMode = 2;
                                        io.Save();
                                        return "Updated " + key;
                                    }
                                    else
                                    {
                                        return "Update false with key " + key;
                                    }

                                case "delete":
                                    if (os.Key.ContainsKey(key))
                                    {
                                        io.RemoveObj(key);
                                        io.Save();
                                        return "Deleted " + key;
                                    }
                                    else
                                    {
                                        return "Delete false with key " + key;
                                    }

                                // demo merges the posted fields into a new record and returns it
                                // as JSON without touching the file.
                                case "demo":
                                    foreach (KeyValuePair<string, string> k in posts)
                                    {
                                        if (k.Key.Length > 0)
                                        {
                                            if (types.ContainsKey(k.Key))
                                            {
                                                r.SetValue(k.Key, FormValueConvert(k.Value, types[k.Key]));
                                            }
                                            else
                                            {
                                                r.SetValue(k.Key, k.Value);
                                            }
                                        }
                                    }
                                    return F.ToJSON(r);
                                case "pack":
                                    io.Pack();
                                    return "Pack Successful";
                                default:
                                    return "No Command " + cmd;
                            }
                        }
                    }
                    // From here the query's key replaces the posted key. keyname looks the record
                    // up by that field instead of by ID, and col narrows the output through
                    // F.ToColumns.
                    key = request.Get["key"];
                    string col = request.Get["col"];
                    string keyname = request.Get["keyname"];
                    if (keyname != null)
                    {
                        string kn = keyname.ToString();
                        if (key != null && os.ContainValue(kn, key))
                        {
                            Obj obj = os.GetMatch(kn, key);
                            if (col != null && col.Length > 0)
                            {
                                Objs newo = new Objs();
                                newo.AddObj(obj);
                                newo = F.ToColumns(newo, col);
                                obj = newo[0];
                            }
                            return (F.ToJSON(obj));
                        }
                        else
                        {
                            return ("{\"error\":\"Not exist " + kn + " = " + key + "\"}");
                        }
                    }
                    else if (key != null && os.Key.ContainsKey(key))
                    {
                        Obj obj = io.Data.Key[key];
                        if (col != null && col.Length > 0)
                        {
                            Objs newo = new Objs();
                            newo.AddObj(obj);
                            newo = F.ToColumns(newo, col);
                            obj = newo[0];
                        }
                        return (F.ToJSON(obj));
                    }
                    else
                    {
                        return ("{\"error\":\"Not exist " + key + "\"}");
                    }

                }
                catch (Exception ex)
                {
                    return (ex.Message);
                }

            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Adds each changed field's name to ChangeLog with a trailing ';'. Form trims the last ';'
        /// before splitting the log.
        /// </summary>
        bool o_Changing(Obj obj, string name, object value)
        {
            obj.ChangeLog = obj.ChangeLog + name + ";";
            return false;
        }
        /// <summary>
        /// "n" or "number" goes through F.StringToDecimal. "dmy" splits on '/' or '-' and passes
        /// the three parts to F.Date in reverse order. "date" expects the form Date(y,m,d): the
        /// first five characters and the last are dropped, leaving "y,m,d". A failed parse returns
        /// null, and any other type returns the text unchanged.
        /// </summary>
        object FormValueConvert(string value, string type)
        {
            switch (type.ToLower())
            {
                case "n":
                case "number":
                    return F.StringToDecimal(value);
                case "dmy":
                case "datedmy":
                    string[] dmys = value.Split(new char[] { '/', '-' });
                    try
                    {
                        if (dmys.Length == 3)
                        {
                            return F.Date(int.Parse(dmys[2]), int.Parse(dmys[1]), int.Parse(dmys[0]));
                        }
                        else
                        {
                            return DateTime.Parse(value);
                        }
                    }
                    catch
                    {
                        break;
                    }
                case "date":
                    string vs = value.Substring(5, value.Length - 6);
                    string[] ys = vs.Split(new char[] { ',' });
                    try
                    {
                        if (ys.Length == 3)
                        {
                            return F.Date(int.Parse(ys[0]), int.Parse(ys[1]), int.Parse(ys[2]));
                        }
                        else
                        {
                            return DateTime.Parse(value);
                        }
                    }
                    catch
                    {
                        break;
                    }
                default:
                    return value;
            }
            return null;

        }
        /// <summary>
        /// Only stream connections are handled. Each chunk is appended to Path\\key.avi, with the
        /// default key "Sellanex", and also added to Cache.ResPool, which HandleGetObs replays.
        /// </summary>
        public string PushObs(ConThread sender, Webmo request)
        {
            if (sender.IsStream)
            {
                string key = request.Get["key"];
                if (key==null || key.Length==0)
                {
                    key = "Sellanex";
                }
                ObjIO io = Cache.GetFile(Path + "\\" + key + ".avi");
                io.AppendByte(request.Data, 0, request.Data.Length);
                Cache.ResPool.Add(request.Data);
            }
            return "OK";
        }
        /// <summary>
        /// Holds the connection thread for as long as the client stays connected. It first sends up
        /// to the first seven pooled chunks, waiting in 20 ms steps until they exist. It then jumps
        /// to the newest chunk and keeps sending whatever is appended.
        /// </summary>
        public static string HandleGetObs(ConThread sender, Webmo request)
        {
            string url = request.Url;
            string key = url.Substring(0, url.IndexOf('.'));
            string file1 = key + ".obs.avi";
            Console.WriteLine("pool " + Cache.ResPool.Count);
            int i = 0;
            sender.Send(NetData.DataOnWebWithChunkedHeader(file1));
            while (sender.IsConnected() && i < 7)
            {
                Thread.Sleep(20);
                while (sender.IsConnected() && i < Cache.ResPool.Count && i < 7)
                {
                    sender.Send(NetData.DataOnWebWithChunkedData(Cache.ResPool[i]));
                    i++;
                }
            }
            // Starting at Count - 1 resends the latest chunk once before following new arrivals.
            i = Cache.ResPool.Count - 1;
            while (sender.IsConnected())
            {
                Thread.Sleep(20);
                while (sender.IsConnected() && i < Cache.ResPool.Count)
                {
                    sender.Send(NetData.DataOnWebWithChunkedData(Cache.ResPool[i]));
                    i++;
                }
            }
            return "OK";
        }
        /// <summary>
        /// Each posted part is pushed into the StreamWebm kept under the uploader's user ID, which
        /// is created on first use. The "#webms" event fires on creation, and after a push whenever
        /// the stream's Count is a multiple of 5.
        /// </summary>
        public string PushStream(ConThread sender, Webmo request)
        {
            CheckSession(sender, request);
            foreach (Webmo childs in request.Childs)
            {
                if (Cache.Webms.ContainsKey(request.User.ID))
                {
                    Calnodex.Net.StreamWebm swb = Cache.Webms[request.User.ID];
                    swb.Push(sender, request, childs.Data);
                    if (swb.Count % 5 == 0)
                    {
                        FireEvent(request.User.ID, "*", "", "#webms "+ request.Url);
                    }
                }
                else
                {
                    
                    Calnodex.Net.StreamWebm swm = new Calnodex.Net.StreamWebm();
                    swm.Key = request.User.ID;
                    Cache.Webms.Add(swm.Key, swm);
                    swm.Push(sender, request, childs.Data);
                    FireEvent(request.User.ID, "*", "", "#webms " + request.Url);
                }
            }
            return "OK";
        }
        /// <summary>
        /// Only "save=yes" writes the stream to Path as userID_yy-MM-dd_hh-mm-ss.webm. Either way
        /// the stream is removed from Cache.Webms and a "#webms" event fires.
        /// </summary>
        public string SaveStream(ConThread sender, Webmo request)
        {
            string na = "";
            CheckSession(sender, request);
            if (Cache.Webms.ContainsKey(request.User.ID))
            {
                if (request.Post["save"]!=null && request.Post["save"]== "yes")
                {
                    string key = request.User.ID;
                    na = key + "_" + DateTime.Now.ToString("yy-MM-dd_hh-mm-ss") + ".webm";
                    F.DumpFileSilent(Cache.Webms[key].DumpCheck(), Path + "\\" + na);
                    FireEvent(request.User.ID, "*", "", "#save " + request.Url);
                }
                Cache.Webms.Remove(request.User.ID);
                FireEvent(request.User.ID, "*", "", "#webms " + request.Url);
            }
            return "Save " + na;
        }
        /// <summary>
        /// Lists, one per line, the stream keys that were updated within the last 10 seconds.
        /// </summary>
        public string Webms(ConThread sender, Webmo request)
        {
            List<string> ss = new List<string>();
            foreach (KeyValuePair<string, Calnodex.Net.StreamWebm> k in Cache.Webms)
            {
                if (k.Value.Last.AddSeconds(10) >= DateTime.Now)
                {
                    ss.Add(k.Key);
                }
            }
            return (string.Join("\n", ss.ToArray()));
        }
        /// <summary>
        /// The key is the URL up to its first '.', so "ann.webm" reads the stream PushStream keeps
        /// under user ID "ann". Without one the reply is an empty 404.
        /// </summary>
        public static string HandleGetStream(ConThread sender, Webmo request)
        {
            string url = request.Url;
            string key = url.Substring(0, url.IndexOf('.'));
            if (Cache.Webms.ContainsKey(key))
            {
                Calnodex.Net.StreamWebm s = Cache.Webms[key];
                s.Get(sender, request);
            }
            else
            {
                sender.Send(NetData.MessageOnWeb("", "404", "text/plain"));
            }


            return "OK";
        }

        /// <summary>
        /// Builds a script that stores the "session" query value as the cookie, quoted through
        /// JSONString.Quote, and renders it through the jsrun template.
        /// </summary>
        public string RunScript(ConThread sender, Webmo request)
        {
            string script = "";
            if (request.Get["session"]!=null)
            {
                script += "setCookie('session'," + Calnodex.Data.JSONString.Quote(request.Get["session"]) + ",365);";
            }
            return ToScript(sender, request, script);
        }
        /// <summary>
        /// Lists every image under Path plus the URL, subfolders included, one per line. For url
        /// "pics" and a file "a b.png" in the subfolder "trip", parent becomes "/trip" and the line
        /// is "pics/trip/a%20b.png".
        /// </summary>
        public string ImageList(ConThread sender, Webmo request)
        {
            string url = request.Url.TrimEnd('/');
            string path = url;
            path = System.IO.Path.Combine(Path, path);
            string prefix = "";
            string parent = "";
            DirectoryInfo d = new DirectoryInfo(path);
            if (d.Exists)
            {
                prefix = d.ToString();
                List<FileInfo> data = new List<FileInfo>();
                data.AddRange(d.GetFiles("*", SearchOption.AllDirectories));
                StringBuilder list = new StringBuilder();
                foreach (FileInfo file in data)
                {
                    if (F.IsImageExtention(file.Name))
                    {
                        string s = UrlDecode(url) + (url.Length > 0 ? "/" : "") + Uri.EscapeDataString(file.Name);
                        string href = "";
                        if (file.Directory.ToString() != prefix)
                        {

                            parent = file.Directory.ToString().Substring(prefix.Length).Replace('\\', '/');

                            href = UrlDecode(parent);
                            s = UrlDecode(url) + href + "/" + Uri.EscapeDataString(file.Name);
                        }
                        else
                        {
                            parent = "";
                        }
                         
                        list.Append(s + "\n");
                    }
                }
                return list.ToString().TrimEnd(new char[] { '\n' });
            }
            return "";
        }
        /// <summary>
        /// Same listing as ImageList, keeping only names that end in .mp3 or .wav, with case
        /// respected.
        /// </summary>
        public string SoundList(ConThread sender, Webmo request)
        {
            string url = request.Url.TrimEnd('/');
            string path = url;
            path = System.IO.Path.Combine(Path, path);
            string prefix = "";
            string parent = "";
            DirectoryInfo d = new DirectoryInfo(path);
            if (d.Exists)
            {
                prefix = d.ToString();
                List<FileInfo> data = new List<FileInfo>();
                data.AddRange(d.GetFiles("*", SearchOption.AllDirectories));
                StringBuilder list = new StringBuilder();
                foreach (FileInfo file in data)
                {
                    if (file.Name.EndsWith(".mp3") || file.Name.EndsWith(".wav"))
                    {
                        string s = UrlDecode(url) + (url.Length > 0 ? "/" : "") + Uri.EscapeDataString(file.Name);
                        string href = "";
                        if (file.Directory.ToString() != prefix)
                        {

                            parent = file.Directory.ToString().Substring(prefix.Length).Replace('\\', '/');

                            href = UrlDecode(parent);
                            s = UrlDecode(url) + href + "/" + Uri.EscapeDataString(file.Name);
                        }
                        else
                        {
                            parent = "";
                        }
                        list.Append(s + "\n");

                    }
                }
                return list.ToString().TrimEnd(new char[] { '\n' });
            }
            return "";
        }
        /// <summary>
        /// Renders message.html with request.Content set to the message, sends it with the given
        /// code and type, and returns the page.
        /// </summary>
        public string RunMessage(ConThread sender, Webmo request, string content, string responseCode, string contentType)
        {
            request.Content = content;
            string msg = ToContent(sender, request, "message.html");
            sender.Send(NetData.MessageOnWeb(msg, responseCode, contentType));
            return msg;
        }

        /// <summary>
        /// Wraps the script in a script element and renders it through the "jsrun" template.
        /// </summary>
        string ToScript(ConThread sender, Webmo request, string content)
        {
            request.Content = "<script>" + content + "</script>";
            return ToContent(sender, request, "jsrun");
        }
        /// <summary>
        /// Escapes each '/'-separated segment with Uri.EscapeDataString and keeps the separators,
        /// so "my docs/a b" gives "my%20docs/a%20b". A URL with no '/' is returned unescaped, so "a
        /// b" stays "a b".
        /// </summary>
        private string UrlDecode(string url)
        {
            if (url.Length == 0 || url.IndexOf('/') == -1)
            {
                return url;
            }
            string[] subs = url.Split(new char[] { '/' });
            StringBuilder s = new StringBuilder();
            foreach (string sub in subs)
            {

                s.Append(Uri.EscapeDataString(sub) + "/");
            }
            string st = s.ToString();
            return st.Substring(0, st.Length - 1);
        }
        /// <summary>
        /// Reloads router.txt and lists the table as "from==&gt;to" lines of plain text. Any
        /// failure gives "".
        /// </summary>
        public string Router(ConThread sender, Webmo request)
        {
            try
            {
                string router = ResourceText(PathWeb, "router.txt").Trim();
                LoadRouter(router);
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in Routers)
                {
                    sb.Append(kv.Key + "==>" + kv.Value + "\r\n");
                }
                request.ContentType = "text/plain";
                return (sb.ToString().TrimEnd(new char[]{'\r', '\n' }));
            }
            catch
            {

            }
            return ("");
        }
        /// <summary>
        /// Clears the table first, so entries removed from the file disappear. A line such as
        /// "old.html ==&gt; new.html" adds one route; a later duplicate key replaces the earlier
        /// one, and lines without "==&gt;" are ignored.
        /// </summary>
        private void LoadRouter(string routers)
        {
            Routers.Clear();
            if (routers.Length > 0)
            {
                string[] rs = routers.Split(new char[] { '\n' });
                foreach (string r in rs)
                {
                    int i = r.IndexOf("==>");
                    if (i >= 0)
                    {
                        string k = r.Substring(0, i).Trim();
                        string v = r.Substring(i + 3).Trim();
                        if (Routers.ContainsKey(k))
                        {
                            Routers.Remove(k);
                        }
                        Routers.Add(k, v);
                    }
                }
            }
        }
        /// <summary>
        /// Produces the folder views selected by a mode value. Upload, file, folder and note use
        /// WebFunc, the lists come from ImageList and SoundList, and m3u comes from
        /// AppJSON.GetFileM3us. An unknown mode gives "".
        /// </summary>
        private string ModeFolderBuilder(ConThread sender, Webmo request, string mode)
        {
            switch (mode)
            {
                case "upload":
                    request.ContentType = "text";
                    return (WebFunc.Upload(this, sender, request));
                case "download":
                    string content = request.Post["content"];
                    ObjIO io = Cache.GetFile(Path + "\\" + request.Url);
                    string p1 = "";
                    // For a folder target the downloads go into that folder. For a file, they go
                    // into the file's folder.
                    if (io.ST == "Folder")
                    {
                        p1 = io.FileName;
                    }
                    else
                    {
                        FileInfo f1 = new FileInfo(io.FileName);
                        p1 = f1.Directory.FullName;
                    }
                    if (content != null)
                    {
                        return F.DownLoad(content, p1);
                    }
                    return F.DownLoad(io.Text(), p1);
                case "file":
                    return (WebFunc.Files(this, sender, request));
                case "folder":
                    return (WebFunc.Folders(this, sender, request));
                case "imagelist":
                    return ImageList(sender, request);
                case "soundlist":
                    return SoundList(sender, request);
                case "note":
                    CheckSession(sender, request);
                    string q = System.IO.Path.Combine(Path, request.Url)+"\\Note.txt";
                    return WebFunc.UpdateNote(request, q);
                case "m3u":
                    string ftype = (string)F.IfNull(request.Get["filter"], "");
                    string orby = (string)F.IfNull(request.Get["sort"], "");
                    string when = (string)F.IfNull(request.Get["when"], "");
                    string exten = (string)F.IfNull(request.Get["ext"], "");
                    bool iscf = ((string)F.IfNull(request.Get["child"], "")) == "true";

                    // The playlist host is always plain http, and any ":443" is removed from the
                    // endpoint text.
                    string host = "http://" + Server.LocalPoint.ToString().Replace(":443", "");
                    request.ContentType = "application/mpegurl";
                    return AppJSON.GetFileM3us(Path, request.Url, ftype, orby, iscf, exten, when, host);
            }
            return "";
        }
        /// <summary>
        /// Data files (F.IsSellanexExtention, .csv or .json) get table, chart or pivot templates,
        /// or else the data views of ModeFileBuilder1. Other files get editor templates, live
        /// editing, merging, upload, save and download. Only a non-GET "mailmerger" reaches the
        /// POST merge at the end; every other case returns first.
        /// </summary>
        private string ModeFileBuilder(ConThread sender, Webmo request, string mode)
        {
            CheckSession(sender, request);
            if (F.IsSellanexExtention(request.Url) || request.Url.EndsWith(".csv") || request.Url.EndsWith(".json"))
            {
                switch(mode)
                {
                    case "html":
                        request.ContentType = "text/html";
                        return ToContent(sender, request, "table.html");
                    case "chart":
                        return ToContent(sender, request, "chart.html");
                    case "pivot":
                        return ToContent(sender, request, "pivot.html");
                }
                string path = Path + "\\" + request.Url;

                return ModeFileBuilder1(sender, request, Cache.GetFile(path), mode);
            }
            switch (mode)
            {
                case "edit":
                    request.Content = Cache.GetFile(Path + "\\" + request.Url).Text();
                    return ToContent(sender, request, "edit.html");
                case "editor":
                    request.Content = Cache.GetFile(Path + "\\" + request.Url).Text();
                    return ToContent(sender, request, "editor.html");
                case "ide":
                    request.Content = Cache.GetFile(Path + "\\" + request.Url).Text();
                    return ToContent(sender, request, "ide.html");
                case "board":
                    request.Content = Cache.GetFile(Path + "\\" + request.Url).Text();
                    return ToContent(sender, request, "board.html");
                // Live edits replace the cached resource under the file's URL, then notify other
                // users. The WebSocket notice skips the posted "pid".
                case "live":
                    UpdateResContentUtf8(request.Url, request.Post["content"]);
                    FireEvent(request.User.ID, "-", "", "#live " + request.Url, request.Post["s"]);
                    FireWebSocket(sender, request.User.ID, "-" + request.Post["pid"].ToString(), "live", request.Url);
                    return "OK";
                case "merger":
                    return ContentBuilderText(sender, request, Cache.GetFile(Path + "\\" + request.Url).Text());
                case "mailmerger":
                    if (request.Method == "GET")
                    {
                        string fields = F.DocxMerger(Path + "\\" + request.Url);
                        request.ContentType = "text/html";
                        request.Content = "<form method=\"POST\" action=\"" + request.Url + "\">" + HtmlInput("Key") + HtmlInput(fields) + "<input type=\"hidden\" name=\"mode\" value=\"mailmerger\"><button class=\"w3-btn\" type=\"submit\">Submit</button></form>";
                        return ToContent(sender, request, "blank.html");
                    }
                    break;
                case "upload":
                    // An upload from a file view goes into the file's folder, so the last URL
                    // segment is removed first.
                    if (request.Url.LastIndexOf('/') >= 0)
                    {
                        request.Url = request.Url.Substring(0, request.Url.LastIndexOf('/'));
                    }
                    else
                    {
                        request.Url = "";
                    }
                    return (WebFunc.Upload(this, sender, request));
                case "update":
                    return WebFunc.SaveFile(this, sender, request);
                case "append":
                    return WebFunc.AppendFile(this, sender, request);
                case "download":
                    string content = request.Post["content"];
                    ObjIO io = Cache.GetFile(Path + "\\" + request.Url);
                    
                    FileInfo f1 = new FileInfo(io.FileName);
                    if(content!=null)
                    {
                        return F.DownLoad(content, f1.Directory.FullName);
                    }
                    return F.DownLoad(io.Text(), f1.Directory.FullName);
                default:
                    return "";
            }
            if (request.Method == "POST")
            {
                Obj r = new Obj("merger");
                if (request.Post.Count > 0)
                {
                    foreach (KeyValuePair<string, string> k in request.Post)
                    {
                        // A value that looks numeric once '-' is read as '.' is stored through
                        // Cal.CastNumber, and any other value as text.
                        if (F.IsNumberString(k.Value.Replace('-','.')))
                        {
                            r.Set(k.Key, Cal.CastNumber(k.Value));
                        }
                        else
                        {
                            r.Set(k.Key, k.Value);
                        }
                    }
                }
                else
                {
                    r = (Obj)F.ParserJSON(System.Uri.UnescapeDataString(request.PostRaw));
                    if (r.GetValue("id")!=null)
                    {
                        r.ID = r.GetValue("id").ToString();
                    }
                }
                string tm = F.DocxMerger(Path + "\\" + request.Url, "mergered", r);
                request.ContentType = "text/html";
                return tm;
            }
            return "";
        }
        /// <summary>
        /// The data views run in order: filter (from _filter or filter), text search with q
        /// (skipped for col), sort, top, then column selection (from _columns or col, skipped for
        /// pivotdata). The result is then formatted for the mode. Query expressions pass through
        /// Decode first, so words such as "and" become operators.
        /// </summary>
        private string ModeFileBuilder1(ConThread sender, Webmo request, ObjIO io, string mode)
        {
            CheckSession(sender, request);
            if (F.IsSellanexExtention(request.Url) || request.Url.EndsWith(".csv") || request.Url.EndsWith(".json"))
            {
                switch (mode)
                {
                    case "html":
                        request.ContentType = "text/html";
                        return ToContent(sender, request, "table.html");
                    case "chart":
                        return ToContent(sender, request, "chart.html");
                    case "pivot":
                        return ToContent(sender, request, "pivot.html");
                }
                string filter = request.Get["_filter"];
                if (filter == null)
                {
                    filter = request.Get["filter"];
                }
                string top = request.Get["top"];
                string orby = request.Get["sort"];
                string q = request.Get["q"];
                if (orby == null)
                {
                    orby = "";
                }
                if (top == null)
                {
                    top = "";
                }
                Objs rs = io.Data;
                if (io.CheckAuto)
                {
                    io.Data = io.Data.Auto();
                    io.CheckAuto = false;
                }
                if (rs == null)
                {
                    rs = io.LoadData();
                }
                if (filter != null && filter.Length > 0)
                {
                    rs = rs.Filter(Decode(filter));
                }
                if (q != null && q.Length > 0 && mode != "col")
                {
                    rs = rs.ContrainText(Decode(q));
                }
                if (orby != null && orby.Length > 0)
                {
                    orby = Decode(orby);
                    rs = F.SortAuto(rs, orby);
                }
                if (top.Length > 0)
                {
                    rs = rs.Top(int.Parse(top));
                }
                string cols = Decode(request.Get["_columns"]);
                if (cols == null)
                {
                    cols = Decode(request.Get["col"]);
                }
                if (cols != null && mode != "pivotdata")
                {
                    rs = F.ToColumns(rs, cols);
                }
                switch (mode)
                {
                    case "update":
                    case "upload":
                    case "append":
                    case "edit":
                    case "editor":
                    case "ide":
                        break;
                    case "json":
                        request.ContentType = ("json");
                        // Column lists that mention "key" produce keyed JSON; others produce a
                        // plain list.
                        if (cols != null && cols.IndexOf("key") >= 0)
                        {
                            return F.ToJSONKey(rs);
                        }
                        else
                        {
                            return F.ToJSONList(rs);
                        }
                    case "jsonb":
                        request.ContentType = ("json");
                        return F.ToJSONIdButy(rs, 0);
                    case "jsondata":
                        request.ContentType = ("json");
                        return F.ToJSONKey(rs);
                    case "csv":
                        request.ContentType = "csv";
                        return (F.ToCSV(rs, ","));
                    case "js":
                        request.ContentType = "text/javascript";
                        if (request.Get["name"] == null)
                        {
                            return (F.ToObjsJs("obj", rs));
                        }
                        else
                        {
                            return (F.ToObjsJs(request.Get["name"].ToString(), rs));
                        }
                    case "excel":
                        // The content type string carries a second header line after its CRLF, so
                        // the spreadsheet goes out with an inline file name of the file's ID plus
                        // .xls.
                        request.ContentType = "application/vnd.ms-excel\r\nContent-Disposition: inline; filename=\"" + io.ID + ".xls\"";
                        return (F.ToExcel(rs));
                    case "csvt":
                        request.ContentType = ("csv");
                        return (F.ToCSV(rs, "\t"));
                    case "csvc":
                        request.ContentType = ("csv");
                        return (F.ToCSV(rs, ";"));
                    case "sellanex":
                        request.ContentType = ("text/plain");
                        return (F.ToSellanex(rs));
                    case "pivotdata":
                        string row = (string)F.IfNull(request.Get["row"], "");
                        string value = (string)F.IfNull(request.Get["value"], "");
                        request.ContentType = ("text/html");
                        // A pivot needs both cols and row. The "export" query then picks json or
                        // csv output, with json as the fallback.
                        if (cols != null && row != null && cols.Length > 0 && row.Length > 0)
                        {
                            rs = F.Pivot1(rs, Decode(row), cols, Decode(value), false);

                            string export = (string)F.IfNull(request.Get["export"], "");
                            switch (export)
                            {
                                case "json":
                                    request.ContentType = ("json");
                                    return (F.ToJSONList(rs));
                                case "csv":
                                    request.ContentType = ("csv");
                                    return (F.ToCSV(rs, ","));
                                default:
                                    return (F.ToJSONList(rs));
                            }
                        }
                        return "";
                    case "chartdata":

                        request.ContentType = "text/json";
                        string label = request.Get["label"].ToString();
                        string val = request.Get["value"].ToString();
                        // For label "city" and value "sales,cost", the column list becomes
                        // "city,Sum(sales) as sales,Sum(cost) as cost". A single value gets one
                        // Sum.
                        if (val.IndexOf(',') == -1)
                        {
                            rs = F.ToColumns(rs, label + ",Sum(" + val + ") as " + val);
                            if (orby.Length > 0)
                            {
                                rs = rs.Sort(orby);
                            }
                            return F1.ToJSONChartData(rs, label, val);
                        }
                        else
                        {
                            string ss = "";
                            string[] ms = val.Split(new char[] { ',' });
                            foreach (string ms1 in ms)
                            {
                                ss += ",Sum(" + ms1 + ") as " + ms1;
                            }
                            rs = F.ToColumns(rs, label + ss);
                            if (orby.Length > 0)
                            {
                                rs = rs.Sort(orby);
                            }
                            return F1.ToJSONChartDatas(rs, label, ms);
                        }
                    case "table":
                        request.ContentType = ("text/html");
                        return (F.ToHtmlTableWithKey(rs, " class=\"datatable\""));
                    case "ehtml":
                        request.ContentType = ("text/html");
                        request.Content = (F.ToHtmlTableWithKey(rs, " class=\"datatable\""));
                        return (ToContent(sender, request, "edittable.html"));
                    case "col":
                        string ct = request.Get["q"];
                        request.ContentType = "text/html";
                        if (ct.Contains("%"))
                        {
                            ct = System.Uri.UnescapeDataString(ct);
                        }
                        // The header line "*text*" comes before the names, one per line.
                        List<string> ss1 = rs.GetNames(rs.Count);
                        return ("*text*\n" + string.Join("\n",ss1.ToArray()));
                    case "val":
                        // Uses the name that Cal.Last returns from cols. "key" lists the record
                        // keys; any other field lists its distinct non-null values, optionally
                        // kept to those containing "ct" without regard to case.
                        string names = Cal.Last(cols);
                        request.ContentType = ("text/html");
                        if(names.ToLower()=="key")
                        {
                            return "*text*\n" + string.Join("\n", rs.Key.MyKeys.ToArray());
                        }
                        else
                        {
                            List<object> sks = rs.GetDistinctNotNullValues(rs.Count, names);
                            string ps = request.Get["ct"];
                            string header = "*string*\n";
                            if (ps!=null && ps.Length>0)
                            {
                                List<object> xsks = new List<object>();
                                ps = ps.ToLower();
                                foreach (object xsk in sks)
                                {
                                    if (xsk.ToString().ToLower().Contains(ps))
                                    {
                                        xsks.Add(xsk);
                                    }
                                }
                                sks = xsks;
                            }
                            if (sks.Count > 0)
                            {
                                // Numbers are sorted in descending order and written with '.' as
                                // the decimal mark. Dates are sorted ascending and returned at
                                // once under "*date*", each on its own line. Everything else is
                                // sorted under "*string*".
                                if (F.IsNumberType(sks[0]))
                                {
                                    header = "*number*\n";
                                    sks.Sort(delegate(object a, object b) { return -F.Compare(a,b); });
                                    List<object> sk1s = new List<object>();
                                    foreach (object sk1 in sks)
                                    {
                                        if (sk1 != null)
                                        sk1s.Add(sk1.ToString().Replace(',','.'));
                                    }
                                    sks = sk1s;
                                }
                                else
                                {
                                    sks.Sort();
                                    if (sks[0] is DateTime)
                                    {
                                        header = "*date*";
                                        for (int i = 0; i < sks.Count; i++)
                                        {
                                            header += "\n"+F.ToSaveString(sks[i]);
                                        }

                                        return header;
                                    }
                                }
                            } else
                            {
                                sks.Sort();
                            }
                            return header + string.Join("\n", F.ArrayToStringList(sks.ToArray()).ToArray());
                        }
                    case "obj":
                        string key = request.Get["key"];
                        string keyname = request.Get["keyname"];
                        // Same lookup as Form's read path, but over the filtered rows: by the
                        // keyname field, or otherwise by key, with cols narrowing the output.
                        if (keyname != null)
                        {
                            string kn = keyname.ToString();
                            if (key != null && rs.ContainValue(kn, key))
                            {
                                Obj obj = rs.GetMatch(kn, key);
                                if (cols != null && cols.Length > 0)
                                {
                                    Objs newo = new Objs();
                                    newo.AddObj(obj);
                                    newo = F.ToColumns(newo, cols);
                                    obj = newo[0];
                                }
                                return (F.ToJSON(obj));
                            }
                            else
                            {
                                return ("{\"error\":\"Not exist " + kn + " = " + key + "\"}");
                            }
                        }
                        else if (key != null && rs.Key.ContainsKey(key))
                        {
                            Obj obj = rs.Key[key];
                            if (cols != null && cols.Length > 0)
                            {
                                Objs newo = new Objs();
                                newo.AddObj(obj);
                                newo = F.ToColumns(newo, cols);
                                obj = newo[0];
                            }
                            return (F.ToJSON(obj));
                        }
                        else
                        {
                            return ("{\"error\":\"Not exist key" + key + "\"}");
                        }
                    case "form":
                        return Form(sender, request);
                    case "error":
                        request.ContentType = "text/plain";
                        return (io.Error);
                    // reload and pack report io.Error. An empty text means the operation
                    // succeeded.
                    case "reload":
                        io.ReLoad();
                        request.ContentType = "text/plain";
                        return (io.Error);
                    case "pack":
                        io.Pack();
                        request.ContentType = "text/plain";
                        if (io.Error.Length > 0)
                        {
                            return io.Error; ;
                        }
                        else
                        {
                            return "Pack OK";
                        }
                    case "save":
                        io.Save();
                        request.ContentType = "text/plain";
                        if (io.Error.Length > 0)
                        {
                            return io.Error;

                        }
                        else
                        {
                            return "Save OK";
                        }
                    default:
                        return "";
                }
            }
            // Reached for files that are not data files. The cases match ModeFileBuilder, except
            // that download returns "Downloaded" followed by the file's text.
            switch (mode)
            {
                case "edit":
                    request.Content = Cache.GetFile(Path + "\\" + request.Url).Text();
                    return ToContent(sender, request, "edit.html");
                case "editor":
                    request.Content = Cache.GetFile(Path + "\\" + request.Url).Text();
                    return ToContent(sender, request, "editor.html");
                case "ide":
                    request.Content = Cache.GetFile(Path + "\\" + request.Url).Text();
                    return ToContent(sender, request, "ide.html");
                case "board":
                    request.Content = Cache.GetFile(Path + "\\" + request.Url).Text();
                    return ToContent(sender, request, "board.html");
                case "live":
                    UpdateResContentUtf8(request.Url, request.Post["content"]);
                    FireEvent(request.User.ID, "-", "", "#live " + request.Url, request.Post["s"]);
                    FireWebSocket(sender, request.User.ID, "-" + request.Post["pid"].ToString(), "live", request.Url);
                    return "OK";
                case "merger":
                    return ContentBuilderText(sender, request, Cache.GetFile(Path + "\\" + request.Url).Text());
                case "mailmerger":
                    if (request.Method == "GET")
                    {
                        string fields = F.DocxMerger(Path + "\\" + request.Url);
                        request.ContentType = "text/html";
                        request.Content = "<form method=\"POST\" action=\"" + request.Url + "\">" + HtmlInput("Key") + HtmlInput(fields) + "<input type=\"hidden\" name=\"mode\" value=\"mailmerger\"><button class=\"w3-btn\" type=\"submit\">Submit</button></form>";
                        return ToContent(sender, request, "blank.html");
                    }
                    break;
                case "upload":
                    if (request.Url.LastIndexOf('/') >= 0)
                    {
                        request.Url = request.Url.Substring(0, request.Url.LastIndexOf('/'));
                    }
                    else
                    {
                        request.Url = "";
                    }
                    return (WebFunc.Upload(this, sender, request));
                case "update":
                    return WebFunc.SaveFile(this, sender, request);
                case "append":
                    return WebFunc.AppendFile(this, sender, request);
                case "download":
                    FileInfo f1 = new FileInfo(io.FileName);
                    F.DownLoad(io.Text(), f1.Directory.FullName);
                    return "Downloaded " + io.Text();
                default:
                    return "";
            }
            if (request.Method == "POST")
            {
                Obj r = new Obj("merger");
                foreach (KeyValuePair<string, string> k in request.Post)
                {
                    if (F.IsNumberString(k.Value.Replace('-', '.')))
                    {
                        r.Set(k.Key, Cal.CastNumber(k.Value));
                    }
                    else
                    {
                        r.Set(k.Key, k.Value);
                    }
                }
                string tm = F.DocxMerger(Path + "\\" + request.Url, "mergered", r);
                request.ContentType = "text/html";
                return tm;
            }
            return "";
        }
        /// <summary>
        /// Renders a template and then adds any pending RunScript. An empty name gives "" without a
        /// lookup.
        /// </summary>
        public string ToContent(ConThread sender, Webmo request, string url)
        {
            string content = "";
            if (url.Length > 0)
            {
                content = ContentBuilder(sender, request, url);
                content = CombineScript(content, request);
            }
            return content;
        }
        /// <summary>
        /// Renders text supplied by the caller as a template instead of loading a file.
        /// </summary>
        string ContentBuilderText(ConThread sender, Webmo request, string content)
        {
            List<F0.Bstring> list = F1.ToBstring(content);
            return ContentBuilder(sender, request, list);
        }
        /// <summary>
        /// Templates are cached in Cache.WebContent under their URL. A cached template whose file
        /// CheckChanged reports as changed is parsed again. If PathWeb has no file, Cache.Res and
        /// then ResourceBinary are tried. When nothing matches, the literal text "404" is returned
        /// as the content.
        /// </summary>
        string ContentBuilder(ConThread sender, Webmo request, string url)
        {
            string path = PathWeb + "\\" + url;
            path = path.Replace('/', '\\');
            if (File.Exists(path))
            {
                if (Cache.WebContent.ContainsKey(url))
                {
                    ObjIO io = Cache.GetFile(path);
                    if (io.CheckChanged())
                    {
                        Cache.WebContent[url] = F1.ToBstring(F.Bytes2Text(io.ReadAllByte()));
                    }
                }
                else
                {
                    ObjIO io = Cache.GetFile(path);
                    byte[] d = io.ReadAllByte();
                    io.Change += new SenderHandle(io_Change);
                    if (Cache.WebContent.ContainsKey(url))
                    {
                        Cache.WebContent.Remove(url);
                    }
                    Cache.WebContent.Add(url, F1.ToBstring(F.Bytes2Text(d)));
                }
            }
            if (Cache.WebContent.ContainsKey(url))
            {
                return ContentBuilder(sender, request, Cache.WebContent[url]);
            }
            else if (Cache.Res.ContainsKey(url))
            {
                List<F0.Bstring> list = F1.ToBstring(F.Bytes2Text(Cache.Res[url]));
                Cache.WebContent.Add(url, list);
                return ContentBuilder(sender, request, list);
            }
            byte[] data = ResourceBinary(PathWeb, url);
            if (data != null)
            {
                List<F0.Bstring> list = F1.ToBstring(F.Bytes2Text(data));
                Cache.WebContent.Add(url, list);
                return ContentBuilder(sender, request, list);
            }
            return "404";
        }
        void io_Change(object sender, object value)
        {
            ObjIO io = (ObjIO)sender;
            object path = null;
            if (path != null)
            {
               string url = path.ToString();
               if (Cache.WebContent.ContainsKey(url))
               {
                    Cache.WebContent.Remove(url);
               }
               byte[] d = io.ReadAllByte();

               Cache.WebContent.Add(url, F1.ToBstring(F.Bytes2Text(d)));
            }
        }
        /// <summary>
        /// Walks the parsed pieces in order. Plain pieces are copied, expression pieces are
        /// evaluated against root, and the mode pieces below run checks or nested renders. authen
        /// and role stop rendering: they send a redirect, close the connection and return "".
        /// </summary>
        string ContentBuilder(ConThread sender, Webmo request, List<F0.Bstring> list)
        {
            StringBuilder sb = new StringBuilder();
            object root = request;
            foreach (F0.Bstring list1 in list)
            {
                if (list1.Content.Length > 0 || list1.Mode.Length > 0)
                {
                    switch (list1.Mode)
                    {
                        // On success, rendering continues with the next piece. Otherwise the
                        // browser goes to the piece's content, or to /login, with ?r= plus the
                        // current URL so login can return there.
                        case "authen":
                            string session = CheckSession(sender, request);
                            if (session == "true")
                            {
                                continue;
                            } else
                            {
                                string r = "";
                                if (request.Url.Length>0)
                                {
                                    r = "?r=" + request.Url;
                                }
                                if (list1.Content.Length>0)
                                {
                                    sender.Send(NetData.MessageRedirectWeb(list1.Content + r));
                                }
                                else
                                {
                                    sender.Send(NetData.MessageRedirectWeb("/login" + r));
                                }
                                sender.Handler.Disconnect(false);                              
                                return "";
                            }
                        case "role":
                            // Passes only if the user's "role" value, split on ';' or ',',
                            // contains the piece's content. An empty content passes any logged-in
                            // user.
                            if (request.User != null)
                            {
                                if (list1.Content.Length == 0)
                                {
                                    continue;
                                }
                                object rolesvalue = request.User.GetValue("role");
                                if (rolesvalue != null)
                                {
                                    List<object> roles = F.List(rolesvalue.ToString().Split(new char[] { ';', ',' }));
                                    if (roles.IndexOf(list1.Content) >= 0)
                                    {
                                        continue;
                                    }
                                }
                            }
                            string back = "";
                            if (request.Url.Length > 0)
                            {
                                back = "?r=" + request.Url;
                            }
                            sender.Send(NetData.MessageRedirectWeb("/login" + back));
                            sender.Handler.Disconnect(false);
                            return "";
                        // Sets the object later expressions run against: "null" means the request
                        // itself; anything else means the data file at Path plus the request URL,
                        // or null if it does not exist.
                        case "source":
                            if (list1.Content == "null")
                            {
                                root = request;
                            }
                            else
                            {
                                ObjIO io = Cache.GetFile(System.IO.Path.Combine(Path, request.Url));
                                if (io.IsExists())
                                {
                                    root = io;
                                }
                                else
                                {
                                    root = null;
                                }
                            }
                            break;
                        case "script":
                            sb.Append("<script>" + ContentBuilder(sender, request, F1.ToBstring(list1.Content)) + "</script>");
                            break;
                        case "run":
                            try
                            {
                                sb.Append(Cal.Run(list1.Content, request).ToString());
                            }
                            catch (Exception ex)
                            {
                                sb.Append(ex.Message);
                            }
                            break;
                        // Calls a method of the app's runtime type with (sender, request). A
                        // missing name renders "Not exit app" followed by the name.
                        case "app":
                            try
                            {
                                MethodInfo mte = request.App.GetType().GetMethod(list1.Content);
                                if (mte != null)
                                {
                                    sb.Append(mte.Invoke(this, new object[] { sender, request }));
                                }
                                else
                                {
                                    sb.Append("Not exit app "+list1.Content);
                                }
                            }
                            catch (Exception ex)
                            {
                                sb.Append(ex.Message);
                            }
                            break;
                        case "get":
                            try
                            {
                                MethodInfo mte = typeof(AppGet).GetMethod(list1.Content);
                                // The get, void and handle pieces call static methods on AppGet or
                                // AppHandle with a MySession loaded from this server and the
                                // request. void discards the return value, and an unknown name
                                // adds nothing.
                                MySession s =new MySession();
                                s.Load(this, request);
                                if (mte != null)
                                {
                                    sb.Append(mte.Invoke(null, new object[] { sender, s }));
                                }
                            }
                            catch (Exception ex)
                            {
                                sb.Append(ex.Message);
                            }
                            break;
                        case "void":
                            try
                            {
                                MethodInfo mte = typeof(AppHandle).GetMethod(list1.Content);
                                MySession s = new MySession();
                                s.Load(this, request);
                                if (mte != null)
                                {
                                    mte.Invoke(null, new object[] { sender, s });
                                }
                            }
                            catch (Exception ex)
                            {
                                sb.Append(ex.Message);
                            }
                            break;
                        case "handle":
                            try
                            {
                                MethodInfo mte = typeof(AppHandle).GetMethod(list1.Content);
                                MySession s = new MySession();
                                s.Load(this, request);
                                if (mte != null)
                                {
                                    sb.Append(mte.Invoke(null, new object[] { sender, s }));
                                }
                            }
                            catch (Exception ex)
                            {
                                sb.Append(ex.Message);
                            }
                            break;
                        case "include":
                        case "themplate":
                            sb.Append(ToContent(sender, request, list1.Content));
                            //load page in themplate
                            break;
                        // For "page.html?x=1", the page is rendered with Get built from the
                        // current query joined to "x=1" by '&'. The original Get is restored
                        // afterwards.
                        case "view":
                            if (list1.Content.IndexOf('?') >= 0)
                            {
                                WebItem getOld = request.Get;
                                int i = list1.Content.IndexOf('?');
                                string u=list1.Content.Substring(0, i);
                                string g = list1.Content.Substring(i + 1);
                                if (request.UrlParamRaw.Length>0)
                                {
                                    g = request.UrlParamRaw + "&" + g;
                                }
                                request.Get = NetData.ParserParam(g);
                                sb.Append(ToContent(sender, request, u));
                                request.Get = getOld;
                            }
                            else
                            {
                                sb.Append(ToContent(sender, request, list1.Content));
                            }
                            break;
                        case "mode":
                            // An empty mode piece renders the template named by the query's mode
                            // plus ".html". A named mode needs request.File, which the view path
                            // in ResponseFile sets.
                            if (list1.Content.Trim().Length == 0)
                            {
                                string m = request.Get["mode"];
                                if (m == null)
                                {
                                    break;
                                }
                                sb.Append(ToContent(sender, request, m + ".html"));
                            }
                            else
                            {
                                if (request.File == null)
                                {
                                    break;
                                }
                                sb.Append(ModeFileBuilder1(sender, request, request.File, list1.Content));
                            }
                            break;
                        default:
                            // Type 0 pieces are copied as they are. Other types are evaluated by
                            // Fi.RunAll against root, and Type 2 wraps the result in double
                            // quotes, giving "" for null. Errors are rendered as their quoted
                            // message.
                            if (list1.Type == 0)
                            {
                                sb.Append(list1.Content);
                            }
                            else
                            {
                                try
                                {
                                    object ob = Fi.RunAll(list1.Content, root);
                                    if (ob != null)
                                    {
                                        if (list1.Type == 2)
                                        {
                                            sb.Append("\"" + ob.ToString() + "\"");
                                        }
                                        else
                                        {
                                            sb.Append(ob.ToString());
                                        }
                                    }
                                    else if(list1.Type == 2)
                                    {
                                        sb.Append("\"\"");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    sb.Append("\"" + ex.Message + "\"");
                                }
                            }
                            break;
                    }
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// The script goes just before the last "&lt;/body&gt;". If none is found after position 0,
        /// it is appended to the end.
        /// </summary>
        private string CombineScript(string content, Webmo request)
        {
            if (request.RunScript.Length > 0)
            {
                int i = content.LastIndexOf("</body>");
                if (i > 0)
                {
                    content = content.Insert(i, "<script>" + request.RunScript + "</script>");
                    return content;
                }
                else
                {
                    return content + "<script>" + request.RunScript + "</script>";
                }
            }
            return content;
        }
        /// <summary>
        /// Each line of the field list becomes a label and input pair, so "name\nage" gives two
        /// inputs whose name and id are the trimmed line.
        /// </summary>
        string HtmlInput(string fields)
        {
            string fs = fields.Trim(new char[]{'\r','\n'});
            string[] fs1 = fs.Split(new char[] { '\n' });
            StringBuilder sb = new StringBuilder();
            foreach (string field in fs1)
            {
                string k = field.Trim();
                sb.Append("<label class=\"label\" for=\"" + k + "\">" + k + "</label><input name=\"" + k + "\" id=\"" + k + "\"></br>\r\n");
            }
            return sb.ToString();            
        }
        /// <summary>
        /// "q#box.big" becomes &lt;input name="q" id="box" class="big"&gt;. name is never cleared,
        /// so each '#' or '.' closes the previous quote before opening the next attribute, and a
        /// closing quote is added at the end.
        /// </summary>
        string TagM(string content)
        {
            //name,id,class
            StringBuilder sb = new StringBuilder();
            sb.Append("<input name=\"");
            bool name = true;
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                switch (c)
                {
                    case '#':
                        if (name)
                        {
                            sb.Append('\"');
                        }

                        sb.Append(" id=\"");
                        break;
                    case '.':
                        if (name)
                        {
                            sb.Append('\"');
                        }
                        sb.Append(" class=\"");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            if (name)
            {
                sb.Append('\"');
            }
            sb.Append(">");
            return sb.ToString();
        }
        /// <summary>
        /// Adds only the attributes that are non-empty. attr is added as it is, after a space.
        /// </summary>
        string Tag(string tag, string name, string id, string classs, string attr)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<" + tag);
            if (name.Length > 0)
            {
                sb.Append(" name=\"" + name + "\"");
            }
            if (id.Length > 0)
            {
                sb.Append(" id=\"" + id + "\"");
            }
            if (classs.Length > 0)
            {
                sb.Append(" class=\"" + classs + "\"");
            }
            if (attr.Length > 0)
            {
                sb.Append(" " + attr);
            }
            sb.Append(">");
            return sb.ToString();
        }
        /// <summary>
        /// Like Tag, followed by the content and the matching closing tag.
        /// </summary>
        string Tag2(string tag, string name, string id, string classs, string attr,string content)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<" + tag);
            if (name.Length > 0)
            {
                sb.Append(" name=\"" + name + "\"");
            }
            if (id.Length > 0)
            {
                sb.Append(" id=\"" + id + "\"");
            }
            if (classs.Length > 0)
            {
                sb.Append(" class=\"" + classs + "\"");
            }
            if (attr.Length > 0)
            {
                sb.Append(" " + attr);
            }
            sb.Append(">");
            sb.Append(content);
            sb.Append("</" + tag + ">");
            return sb.ToString();
        }
        /// <summary>
        /// Each word needs a space on both sides and is replaced together with those spaces, so "a
        /// = 1 and b like x" becomes "a = 1&amp;&amp;b%%x". null passes through.
        /// </summary>
        string Decode(string content)
        {
            if (content == null)
            {
                return null;
            }
            return content.Replace(" and ", "&&").Replace(" or ", "||").Replace(" like ", "%%").Replace(" que ", "?").Replace(" mod ", "%").Replace(" add ", "+");
        }
        /// <summary>
        /// Lists every user, not only those online. A user is online when their stored session key
        /// has a live entry in Sessions, and then the time since the last request and the last URL
        /// are added. "current" marks the user making the request.
        /// </summary>
        public string GetOnlines(ConThread sender, Webmo request)
        {
            string s = "";
            CheckSession(sender, request);
            foreach (Obj user in Users)
            {
                string username = user.GetValue("username").ToString();
                object avatar = user.GetValue("avatar");
                string session = user.GetValue("session").ToString();
                s += "{";
                s += "\"name\":\"" + username + "\",";
                if (username == request.User.ID)
                {
                    s += "\"current\":true,";
                }
                if (avatar != null)
                {
                    s += "\"avatar\":\"" + avatar.ToString() + "\",";
                }
                if (Sessions.ContainsKey(session))
                {
                    WebItem w = Sessions[session];
                    s += "\"last\":\"" + F.FromNow(w.Last) + "\",";
                    s += "\"url\":\"" + w["Url"] + "\",";
                    s += "\"online\":true";
                }
                else
                {
                    s += "\"online\":false";
                }
                s = s.TrimEnd(new char[] { ',' });
                s += "},\n";
            }
            return ("[" + s.TrimEnd(new char[] { ',', '\n' }) + "]");
        }
        /// <summary>
        /// POST sends an event and GET waits for one. Both check the session first, since the
        /// sender and the queue come from it.
        /// </summary>
        public string HandleEvent(ConThread sender, Webmo request)
        {
            if (request.Method == "POST")
            {
                CheckSession(sender, request);
                return (FireEvent(sender, request));
            }
            if (request.Method == "GET")
            {
                CheckSession(sender, request);
                ListenEvent(sender, request);
            }
            return "";
        }
        /// <summary>
        /// A "to" of "-" uses the overload that queues to every session and tags the sender's own
        /// copy with the posted source. Any other "to" goes through the recipient-list path. The
        /// reply is always "ok".
        /// </summary>
        private string FireEvent(ConThread sender,Webmo request)
        {
            if (request.Method == "POST")
            {
                string to = (string)F.IfNull(request.Post["to"], "");
                string url = (string)F.IfNull(request.Post["url"], "");
                string content = (string)F.IfNull(request.Post["content"], "");
                string source = (string)F.IfNull(request.Post["s"],"");
                if (to == "-")
                {
                    FireEvent(request.User.ID, to, url, content,source);
                }
                else
                {
                    FireEvent(request.User.ID, to, url, content);
                }
            }
            sender.Send(NetData.MessageOnWeb("ok", "200", "text/plain"));
            return "";
        }
        /// <summary>
        /// An empty "to" targets only the sender. "all", "*" and "-" target every user, with "-"
        /// then removing the sender. Anything else is a ',' or ';' list of user keys. Only users
        /// with a live session are queued, and with a URL only sessions whose "url" or "app" equals
        /// it.
        /// </summary>
        private string FireEventBK(string from, string to, string url, string content)
        {
            List<Obj> users = new List<Obj>();
            if (to == "")
            {
                Obj user = Users.Key[from];
                if (user != null)
                {
                    users.Add(user);
                }
            } else
            if (to == "all" || to == "*" || to =="-")
            {
                foreach (Obj user in Users)
                {
                    users.Add(user);
                }
                if (to == "-")
                {
                    users.Remove(Users.Key[from]);
                }
            }
            else
            {
                string[] tos = to.Split(new char[] { ',', ';' });
                foreach (string xto in tos)
                {
                    Obj user = Users.Key[xto];
                    if (user != null)
                    {
                        users.Add(user);
                    }
                }
            }
            if (url.Length > 0)
            {
                HandleEventApp(from, to, url, content);
                foreach (Obj o in users)
                {
                    if (o != null)
                    {
                        string skey = (string)F.IfNull(o.GetValue("session"), "");
                        if (skey != null && Sessions.ContainsKey(skey))
                        {
                            WebItem w = Sessions[skey];
                            if (w["url"] == url || w["app"] == url)
                            {
                                AddEvent(w, from + ":" + content + NetData.EventPack);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (Obj o in users)
                {
                    if (o != null)
                    {
                        string skey = (string)F.IfNull(o.GetValue("session"), "");
                        if (skey != null && Sessions.ContainsKey(skey))
                        {
                            WebItem w = Sessions[skey];
                            AddEvent(w, from + ":" + content + NetData.EventPack);
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Queues to every live session. The sender's own sessions receive '-' plus the source
        /// value in place of the user name, so they can tell their own event from others'.
        /// </summary>
        private string FireEvent(string from, string to, string url, string content,string source)
        {
            foreach (KeyValuePair<string,WebItem> k in Sessions)
            {
                if (k.Value.Username!= from)
                {
                    AddEvent(k.Value, from + ":" + content + NetData.EventPack);
                }else
                {
                    AddEvent(k.Value, "-"+source + ":" + content + NetData.EventPack);
                }
            }
            return "";
        }
        public void FireWebSocket(ConThread sender, string from, string to, string action, string content)
        {
            // Wraps the action and JSON-quoted content into one object before routing it.
            FireWebSocket(sender, from,to, "{\"action\":\"" + action + "\",\"content\":" + Calnodex.Data.JSONString.Quote(content) + "}");
        }
        /// <summary>
        /// "all" and "*" broadcast. "-" skips the from user, and "-id" skips that id. Any other
        /// value is a ',' or ';' list of user names; only names with a live session are sent to,
        /// and each only once, however many sessions it has.
        /// </summary>
        public void FireWebSocket(ConThread sender, string from, string to, string content)
        {
            if (to == "all" || to == "*")
            {
                Server.SendWebSocketAll(content);
                return;
            }

            if (to == "-")
            {
                Server.SendWebSocketToAvoidUser(content, from);
                return;
            }
            if (to.StartsWith("-"))
            {
                Server.SendWebSocketToAvoidId(content, to.Substring(1));
                return;
            }
            List<string> users = new List<string>();
            List<string> ts = new List<string>(to.Split(new char[] { ',', ';' }));
            foreach (KeyValuePair<string, WebItem> session in Sessions)
            {
                if (ts.Contains(session.Value.Username) && !users.Contains(session.Value.Username))
                {
                    users.Add(session.Value.Username);
                }
            }
            foreach (string user in users)
            {
                Server.SendWebSocketToUser(content, user);
            }
        }
        /// <summary>
        /// A URL hands the event only to HandleEventApp, so nothing is queued. Without one,
        /// FireEventBK queues it.
        /// </summary>
        private string FireEvent(string from, string to, string url, string content)
        {
            if (url.Length > 0)
            {
                HandleEventApp(from, to, url, content);
            }
            else
            {
                FireEventBK(from, to, url, content);
            }
            return "";
        }
        /// <summary>
        /// Long poll: the request joins EventPool and an event already queued is answered at once.
        /// Otherwise the session's queue is checked 0x46 times, 100 ms apart, before an empty
        /// reply. A request without a session receives "logout".
        /// </summary>
        private void ListenEvent(ConThread sender, Webmo request)
        {
            if (request.Method == "GET")
            { 
                if (request.Session != null)
                {
                    RequestObj reso = new RequestObj(sender, request);
                    lock (EventPool) EventPool.Add(reso);
                    string evt = PopEvent(request.Session);
                    if (evt=="")
                    {
                        int i = 0x46;
                        while (i>0 && evt=="")
                        {
                            evt = PopEvent(request.Session);
                            if (evt.Length > 0)
                            {
                                // When an event arrives, the pool is walked from the end: requests
                                // of this session receive the text, and entries are removed as the
                                // walk goes.
                                lock (EventPool)
                                for (int k = EventPool.Count - 1; k >= 0; k--)
                                {
                                    RequestObj xreq = (RequestObj)EventPool[k];
                                    if (xreq.Request.Session.Equals(request.Session))
                                    {
                                        xreq.Sender.Send(NetData.MessageOnWeb(evt, "200", "text/plain"));
                                    }
                                    EventPool.Remove(xreq);
                                }
                                return;
                            }
                            i--;
                            Thread.Sleep(100);
                        }
                        sender.Send(NetData.MessageOnWeb(evt, "200", "text/plain"));

                        return;
                    }
                    else
                    {
                        lock (EventPool)
                        for (int i = EventPool.Count - 1; i >= 0; i--)
                        {
                            RequestObj req = (RequestObj)EventPool[i];
                            if (req.Request.Session.Equals(request.Session))
                            {
                                req.Sender.Send(NetData.MessageOnWeb(evt, "200", "text/plain"));
                            }
                            EventPool.Remove(req);
                        }
                        return;
                    }
                }
                else
                {
                    sender.Send(NetData.MessageOnWeb("logout", "200", "text/plain"));
                }
            }
        }
        /// <summary>
        /// Adds the text to the end of the session's pending events.
        /// </summary>
        private void AddEvent(WebItem wi, string content)
        {
            if (wi.ContainsKey("Event"))
            {
                string evts = (string)F.IfNull(wi["Event"], "");
                evts += content;
                wi["Event"] = evts;
            }
            else
            {
                wi.Add("Event", content);
            }
        }
        /// <summary>
        /// Replaces the pending events with the given text instead of appending.
        /// </summary>
        private void SetEvent(WebItem wi, string content)
        {
            if (wi.ContainsKey("Event"))
            {
                wi["Event"] = content;
            }
            else
            {
                wi.Add("Event", content);
            }
        }
        /// <summary>
        /// Returns all pending text and leaves the queue empty, so every event is delivered once.
        /// </summary>
        private string PopEvent(WebItem wi)
        {
            
                if (wi.ContainsKey("Event"))
                {
                    string evts = (string)F.IfNull(wi["Event"], "");
                    wi["Event"] = "";
                    return evts;
                }
                else
                {
                    return "";
                }
        }
        /// <summary>
        /// Only "chat" has a handler. Other URLs are dropped.
        /// </summary>
        private void HandleEventApp(string from, string to, string url, string content)
        {
            switch (url)
            {
                case "chat":
                    Chat(from, to, content);
                    break;
            }
        }
        /// <summary>
        /// The two names are ordered so both directions share one file: "bob" writing to "ann" and
        /// "ann" writing to "bob" both append to Chat\\ann-bob.txt. Each line is "from:content", in
        /// UTF-8. A new, empty file first gets three fixed bytes. The message is then pushed over
        /// WebSocket to the recipient.
        /// </summary>
        private void Chat(string from, string to, string content)
        {
            string key = "";
            if (string.Compare(from,to)<=0)
            {
                key = from + "-" + to;
            }
            else
            {
                key = to + "-" + from;
            }
            string path = Path + "\\Chat";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string spath = path + "\\" + key + ".txt";
            if (!AppJSON.IsInsideFolder(path, spath))
            {
                return;
            }
            string s = from + ":" + content + "\r\n";
            ObjIO io = Cache.GetFile(spath);
            if (io.Length == 0)
            {
                io.AppendByte(new byte[] { 0xEF, 0xBB, 0xBF },0,3);
            }
            byte[] cs = Encoding.UTF8.GetBytes(s);
            io.AppendByte(cs, 0, cs.Length);
            io.Close();
            io.ReadAllByte();
            FireWebSocket(null,from, to, "{\"action\":\"chat\",\"content\":" + Calnodex.Data.JSONString.Quote(content) + ",\"from\":\"" + from + "\"}");
        }
        /// <summary>
        /// Answers every OPTIONS request with the same fixed allow list and an empty body, whatever
        /// URL was asked for.
        /// </summary>
        private void HandleOPTIONS(ConThread sender, Webmo request)
        {
            string m = "HTTP/1.1 200 OK\r\n" +
                "Date: " + DateTime.Now.ToString("R") + "\r\n" +
                "Server: Sellanex\r\n" +
                "Connection: Keep-Alive\r\n" +
                "Allow: GET, OPTIONS, HEAD, PROPFIND, PUT, MKCOL\r\n" +
                "Content-Length: 0\r\n" +
                 "\r\n"; ;
            sender.Send(Encoding.ASCII.GetBytes(m));

        }
        /// <summary>
        /// The Depth header defaults to "0". Depth 1 lists the folder, then each subfolder and
        /// file; depth 0 lists the folder alone; a file gives one entry. A missing target gives a
        /// 404 entry for .ini names and a 405 entry for others, and any other depth on a folder
        /// sends an empty body.
        /// </summary>
        private void HandlePROPFIND(ConThread sender, Webmo request)
        {
            Console.WriteLine(request.DataView);
            var param = request.ParserHeader();
            string depth = param["Depth"] != null ? param["Depth"].ToString().Trim() : "0";
            string bf = "";
            string s = "HTTP/1.1 207 Multi-Status\r\n" +
                "Server: Sellanex\r\n" +
                "Content-Type: application/xml; charset=\"utf-8\"\r\n" +
                "Content-Length: {}\r\n" +
                "Set-Cookie: session=webdav; Expires=" + DateTime.Now.AddDays(1).ToString("R") + "; Path=/\r\n" +
                "Date: " + DateTime.Now.ToString("R") + "\r\n" +
                 "\r\n";
            string c = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\"?><d:multistatus xmlns:d=\"DAV:\">";
            string d = "</d:multistatus>";
            string fullpath = System.IO.Path.Combine(Path, request.Url);
            if (Directory.Exists(fullpath) && AppJSON.IsInsideFolder(Path, fullpath))
            {
                if (depth == "1")
                {
                    DirectoryInfo d1 = new DirectoryInfo(fullpath);
                    string xml = ResponseInfoFolder(request.Url, d1.LastWriteTime, d1.CreationTime, d1.Name);
                    string parent = "/";
                    if (request.Url.Length > 0)
                    {
                        parent = "/" + request.Url.TrimEnd('/') + "/";
                    }
                    DirectoryInfo[] ds = d1.GetDirectories();
                    foreach (DirectoryInfo d2 in ds)
                    {
                        // parent keeps its leading '/', which ResponseInfoFile hrefs need.
                        // Subfolders drop it because ResponseInfoFolder adds its own.
                        xml += ResponseInfoFolder(parent.Substring(1) + d2.Name, d2.LastWriteTime, d2.CreationTime, d2.Name) + "\r\n";
                    }
                    FileInfo[] ds1 = d1.GetFiles();
                    foreach (FileInfo d2 in ds1)
                    {
                        xml += ResponseInfoFile(parent + d2.Name, d2.LastWriteTime, (int)d2.Length, d2.CreationTime, d2.Name) + "\r\n";

                    }
                    bf = c + xml + d;
                }
                if (depth == "0")
                {
                    DirectoryInfo d1 = new DirectoryInfo(fullpath);
                    string parent = "/";
                    if (request.Url.Length > 0)
                    {
                        parent = "/" + request.Url + "/";
                }
                    string xml = ResponseInfoFolder(request.Url, d1.LastWriteTime, d1.CreationTime, d1.Name);
                    bf = c + xml + d;
                }
            }
            else if (File.Exists(fullpath) && AppJSON.IsInsideFolder(Path, fullpath))
            {
                FileInfo d2 = new FileInfo(fullpath);
                string parent = "/";
                if (request.Url.Length > 0)
                {
                    parent = "/" + request.Url + "/";
                }
                string xml = ResponseInfoFile("/" + request.Url, d2.LastWriteTime, (int)d2.Length, d2.CreationTime, d2.Name) + "\r\n";
                bf = c + xml + d;
            }
            else
            {
                if (fullpath.EndsWith(".ini"))
                {
                    string xml = ResponseInfoFile404("/" + request.Url) + "\r\n";
                    bf = c + xml + d;
                } else
                {
                    string xml = ResponseInfoFile405("/" + request.Url) + "\r\n";
                    bf = c + xml + d;
                }
            }
            sender.Send(NetData.DataOnWebWithHeader(s, System.Text.Encoding.UTF8.GetBytes(bf)));
        }
        /// <summary>
        /// Marks the entry as a collection with length 0. The '/' before the URL is added here, so
        /// callers pass the URL without it.
        /// </summary>
        private string ResponseInfoFolder(string url, DateTime last, DateTime create, string name)
        {
            return "<d:response><d:href>/" + url + "</d:href>" +
            "<d:propstat><d:status>HTTP/1.1 200 OK</d:status><d:prop><d:resourcetype><d:collection/></d:resourcetype>" +
            "<d:getlastmodified>" + last.ToString("R") + "</d:getlastmodified>" +
            "<d:getcontentlength>0</d:getcontentlength>" +
            "<d:displayname>" + name + "</d:displayname>" +
            "<d:creationdate>" + create.ToString("R") + "</d:creationdate>" +
            "</d:prop></d:propstat></d:response>";
        }
        /// <summary>
        /// Uses the href as given. The content type comes from NetData.ContentType applied to the
        /// name.
        /// </summary>
        private string ResponseInfoFile(string url, DateTime last, int length, DateTime create, string name)
        {
            return "<d:response><d:href>" + url + "</d:href>" +
            "<d:propstat><d:status>HTTP/1.1 200 OK</d:status><d:prop><d:resourcetype/>" +
            "<d:getlastmodified>" + last.ToString("R") + "</d:getlastmodified>" +
            "<d:getcontentlength>" + length + "</d:getcontentlength>" +
            "<d:getcontenttype>" + NetData.ContentType(name) + "</d:getcontenttype>" +
            "<d:displayname>" + name + "</d:displayname>" +
            "<d:creationdate>" + create.ToString("R") + "</d:creationdate>" +
            "</d:prop></d:propstat></d:response>";
        }
        /// <summary>
        /// Reports the href with a 404 status line and no properties.
        /// </summary>
        private string ResponseInfoFile404(string url)
        {
            return "<d:response><d:href>" + url + "</d:href>" +"<d:propstat><d:status>HTTP/1.1 404 File Found</d:status></d:propstat></d:response>";
        }
        /// <summary>
        /// Reports the href with a 405 status line and no properties.
        /// </summary>
        private string ResponseInfoFile405(string url)
        {
            return "<d:response><d:href>" + url + "</d:href>" + "<d:propstat><d:status>HTTP/1.1 405 Method Not Allowed</d:status></d:propstat></d:response>";
        }
    }
}

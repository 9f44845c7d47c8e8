/*
 * Static HTTP handlers, each taking the connection (sender) and the request's session (ss),
 * reading form fields from ss.Request.Post and ss.Request.Get, and writing the response with
 * sender.Send(NetData.MessageOnWeb(...)) rather than through the returned string, which is mostly
 * "". Login and register answer with a script page built by RunScript that stores the session
 * cookie and redirects. Event handlers put text into WebEvent objects held in Session.SessionPool
 * or looked up by user name, and HandleEvent long-polls a WebEvent to read it back. Chat handlers
 * create shared WebEvent sessions under generated keys so that both participants receive the same
 * messages. StreamWebm and Cache.Res are process-wide state shared by every request.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Calnodex;
using Calnodex.QRCode;
using System.Windows.Forms;
using System.Text;
using System.IO.Compression;
using Calnodex.Data;

namespace Calnodex
{
    public static class AppHandle
    {
        /// <summary>
        /// User names currently streaming; HandleStatus adds a name on key "stream" without
        /// duplicating it, removes it on "nostream", and locks on this list while doing so.
        /// </summary>
        public static List<String> StreamWebm = new List<string>();
        public static int kk = 0;
        #region handle for webmo
        public static String HandleExport(ConThread sender, MySession ss)
        {
            return "";
        }
        public static String HandleUpdate(ConThread sender, MySession ss)
        {
            return "";
        }
        public static String HandleAppend(ConThread sender, MySession ss)
        {
            return "";
        }
        public static String HandleAppendLine(ConThread sender, MySession ss)
        {
            return "";
        }
        public static String HandlePack(ConThread sender, MySession ss)
        {
            return "";
        }
        /// <summary>
        /// A posted "guest" field of any value switches to guest login. Otherwise both username and
        /// password must be posted; Session.Login yields a session id or "ERROR". On success the
        /// script sets the 'session' cookie with 365 as its lifetime argument and redirects to "/"
        /// plus the query value r; on failure it goes to /login. If either field is missing,
        /// nothing is sent.
        /// </summary>
        public static String HandleLogin(ConThread sender, MySession ss)
        {
            if (ss.Request.Post["guest"] != null) return AppHandle.HandleLoginGuest(sender,ss);
            string u = ss.Request.Post["username"];
            string p = ss.Request.Post["password"];
            if (u!=null && p!= null)
            {
                // The client's remote endpoint text is passed as the first argument to
                // Session.Login.
                string sessionid = Session.Login(sender.Handler.RemoteEndPoint.ToString(), "", u, p);
                string r = ss.Request.Get["r"];
                if (r == null) r = "";
                if (sessionid != "ERROR")
                {
                    string js = "setCookie('session'," + "'" + sessionid + "',365);";
                    // r comes from the query string, so it is escaped to stay inside the
                    // single-quoted script literal.
                    js += "redirectLink('/" + ScriptString(r) + "');";
                    AppHandle.RunScript(sender, ss, js);
                }
                else
                {
                    string js = "window.location.href = '/login';";
                    AppHandle.RunScript(sender, ss, js);
                }
            }
            return "";
        }
        /// <summary>
        /// Prefixes the posted name with "Guest_", so "ann" becomes "Guest_ann"; an absent name
        /// concatenates as "Guest_" alone. The password is empty, and the cookie lifetime argument
        /// is 1 instead of 365.
        /// </summary>
        public static String HandleLoginGuest(ConThread sender, MySession ss)
        {
            string u = "Guest_";
            string p = "";
            u = u + ss.Request.Post["username"];
            if (u != null && p != null) {
                string sessionid = Session.LoginGuest(sender.Handler.RemoteEndPoint.ToString(), "", u, p);
                string r = ss.Request.Get["r"];
                if (r == null) r = "";
                if (sessionid != "ERROR")
                {
                    string js = "setCookie('session'," + "'" + sessionid + "',1);";
                    js += "redirectLink('/" + ScriptString(r) + "');";
                    AppHandle.RunScript(sender, ss, js);
                }
                else
                {
                    string js = "window.location.href = '/login';";
                    AppHandle.RunScript(sender, ss, js);
                }
            }
            return "";
        }
        /// <summary>
        /// Same flow as HandleLogin, but on success the script calls sessionCookie instead of
        /// redirectLink, and on failure it goes to /register. When both fields are present it
        /// returns the session id, which may be "ERROR".
        /// </summary>
        public static String HandleRegister(ConThread sender, MySession ss)
        {
            string u = ss.Request.Post["username"];
            string p = ss.Request.Post["password"];
            if (u != null && p != null)
            {
                string sessionid = Session.Register(sender.Handler.RemoteEndPoint.ToString(), "", u, p);
                string r = ss.Request.Get["r"];
                if (r == null) r = "";
                if (sessionid != "ERROR")
                {
                    string js = "setCookie('session'," + "'" + sessionid + "',1);";
                    js += "sessionCookie('/" + ScriptString(r) + "');";
                    AppHandle.RunScript(sender, ss, js);
                }
                else
                {
                    string js= "window.location.href = '/register';";
                    AppHandle.RunScript(sender, ss, js);
                }
                return sessionid;
            }
            return "";
        }
        /// <summary>
        /// Escapes a value for a single-quoted script string. Backslashes are doubled first so the
        /// backslashes added by the later replacements are not doubled again. '&lt;' becomes \x3c
        /// so the text cannot close the surrounding script tag. Example: a'b&lt;c becomes
        /// a\'b\x3cc. Null gives "".
        /// </summary>
        private static string ScriptString(string value)
        {
            if (value == null) return "";
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("<", "\\x3c").Replace("\r", "\\r").Replace("\n", "\\n");
        }
        /// <summary>
        /// Key "stream" registers the caller in StreamWebm and, when a value is posted, stores its
        /// decoded bytes in Cache.Res under "&lt;user&gt;.stream.png". Key "nostream" unregisters
        /// the caller. Any other key changes nothing, and no response is sent.
        /// </summary>
        public static String HandleStatus(ConThread sender, MySession ss)
        {
            string name = ss.Request.Post["name"];
            string value = ss.Request.Post["value"];
            string key = ss.Request.Post["key"];
            lock (AppHandle.StreamWebm)
            switch (key) {
                case "stream":
                    if (!AppHandle.StreamWebm.Contains(ss.Event.UserName))
                        AppHandle.StreamWebm.Add(ss.Event.UserName);
                    if (value != null) {
                        string k = ss.Event.UserName + ".stream.png";
                        // The previous frame is removed first so the Add below replaces it.
                        if (Cache.Res.ContainsKey(k))
                            Cache.Res.Remove(k);
                        // The value is expected as a data URL, so only the text after the first
                        // comma is decoded. With no comma, IndexOf gives -1, +1 gives 0, and the
                        // whole string is decoded. Convert.FromBase64String throws FormatException
                        // on text that is not valid base64.
                        var b = Convert.FromBase64String(value.Substring(value.IndexOf(',') + 1));
                        Cache.Res.Add(k,b);
                    }                    
                    break;
                case "nostream":
                    if (AppHandle.StreamWebm.Contains(ss.Event.UserName))
                        AppHandle.StreamWebm.Remove(ss.Event.UserName);
                    break;
            }
            return "";
        }
        /// <summary>
        /// Each session keeps a Config map of Obj by name, creating an entry on first use. The
        /// posted content is run by Cal.Run against that Obj, and the result text is returned
        /// rather than sent.
        /// </summary>
        public static String HandleConfig(ConThread sender, MySession ss)
        {
            string name = ss.Request.Post["name"];
            string content = ss.Request.Post["content"];
            WebEvent we = ss.Event;
            if (!we.Config.ContainsKey(name)) {
                Obj obj = new Obj(name);
                we.Config.Add(name,obj);
            }
            object r = Cal.Run(content,we.Config[name]);
            return r.ToString();
        }
        /// <summary>
        /// Loads the "jsrun" resource as a page template, puts the script where {t#Content}
        /// appears, sends the page as text/html with status 200, logs the script to the console and
        /// returns the page.
        /// </summary>
        public static string RunScript(ConThread sender, MySession ss, string content)
        {
            string html = Calnodex.F.ReadResource("jsrun").ToString();
            html = html.Replace("{t#Content}", "<script>" + content + "</script>");
            sender.Send(NetData.MessageOnWeb(html, "200", "text/html"));


            Console.WriteLine("runjs:" + content);
            return html;
        }
        /// <summary>
        /// Long-poll read of queued event text for index t, which must parse as an int or nothing
        /// is sent. Without k it reads the caller's own WebEvent. With k it reads that key's
        /// WebEvent in SessionPool, and an unknown key sends nothing. Exceptions are logged and
        /// swallowed.
        /// </summary>
        public static String HandleEvent(ConThread sender, MySession ss)
        {
            try
            {
                string session0;
                Webmo form = ss.Request;
                if (form.Get["t"] == null || form.Get["t"].Length == 0)
                {
                    return "";
                }
                string str = form.Get["t"];
                int t0 = -1;
                if (!int.TryParse(str, out t0)) return "";
                if (form.Get["k"] == null || form.Get["k"].Length == 0)
                {
                    string content = ss.Event.Get(t0);
                    if (content == "" && t0>=0) {
                        // Worst case is 100 tries with a 100 ms sleep each, so about 10 seconds
                        // holding this thread before whatever was read, possibly "", is sent. A
                        // negative t skips the wait and sends the first read at once.
                        int r = 100;
                        while (r > 0 && content=="")
                        {
                            content = ss.Event.Get(t0);
                            if (content.Length > 0) break;
                            r -= 1;
                            System.Threading.Thread.Sleep(100);
                        }
                        sender.Send(NetData.MessageOnWeb(content, "200", "text/plain"));
                    }
                    else
                    {
                        sender.Send(NetData.MessageOnWeb(content, "200", "text/plain"));
                    }
                }
                else
                {
                    // k names any session in the pool, not only the caller's.
                    session0 = form.Get["k"];
                    if (Session.SessionPool.ContainsKey(session0))
                    {
                        string content = Session.SessionPool[session0].Get(t0);
                        if (content == "" && t0 >= 0)
                        {
                            int r = 100;
                            while (r > 0 && content == "")
                            {
                                content = Session.SessionPool[session0].Get(t0);
                                if (content.Length > 0) break;
                                r -= 1;
                                System.Threading.Thread.Sleep(100);
                            }
                            sender.Send(NetData.MessageOnWeb(content, "200", "text/plain"));
                        }
                        else
                        {
                            sender.Send(NetData.MessageOnWeb(content, "200", "text/plain"));
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Console.WriteLine("HandleEvent " + e.Message);


            }
            return "";
        }
        /// <summary>
        /// Sends a "logout:" event and a "redirect:" event to the login page, joined by
        /// NetData.EventPack, and returns the same text.
        /// </summary>
        public static String HandleEventOut(ConThread sender, MySession ss)
        {
            string c = "logout:" + NetData.EventPack +"redirect:{\"url\":\"login\"}";
            sender.Send(NetData.MessageOnWeb(c,"200","text/plain"));
            return c;
        }
        /// <summary>
        /// Queues the posted content on the caller's own WebEvent and replies OK.
        /// </summary>
        public static String HandleFire(ConThread sender, MySession ss)
        {
            ss.Event.Fire(ss.Request.Post["content"]);
            sender.Send(NetData.MessageOnWeb("OK", "200", "text/plain"));
            return "";
        }
        /// <summary>
        /// Targets another user's WebEvent by user name. Failure to find it, or a missing field,
        /// still answers with status 200 but with body ERROR.
        /// </summary>
        public static String HandleFireFriend(ConThread sender, MySession ss)
        {
            string content = ss.Request.Post["content"];
            string username = ss.Request.Post["username"];
            if (username != null && content != null)
            {
                WebEvent we = Session.GetWebEvent(username);
                if (we != null)
                {
                    we.Fire(content);
                    sender.Send(NetData.MessageOnWeb("OK", "200", "text/plain"));
                    return "";
                }
            }
            sender.Send(NetData.MessageOnWeb("ERROR", "200", "text/plain"));
            return "";
        }
        /// <summary>
        /// Same as HandleFireFriend, but the target is a session key in SessionPool instead of a
        /// user name.
        /// </summary>
        public static String HandleFireSession(ConThread sender, MySession ss)
        {
            string content = ss.Request.Post["content"];
            string session = ss.Request.Post["session"];
            if (session != null && content != null && Session.SessionPool.ContainsKey(session))
            {
                WebEvent we = Session.SessionPool[session];
                if (we != null)
                {
                    we.Fire(content);
                    sender.Send(NetData.MessageOnWeb("OK", "200", "text/plain"));
                    return "";
                }
            }
            sender.Send(NetData.MessageOnWeb("ERROR", "200", "text/plain"));
            return "";
        }
        /// <summary>
        /// One line per pool entry: key, Name, UserName and F.FromNow(Last), separated by two
        /// spaces and ended with CRLF.
        /// </summary>
        public static String HandleSessionInfos(ConThread sender, MySession ss)
        {
            StringBuilder s = new StringBuilder();
            foreach (KeyValuePair<string, WebEvent> row in Session.SessionPool)
            {
                s.Append(row.Key + "  " + row.Value.Name +"  "+ row.Value.UserName+ "  "+F.FromNow(row.Value.Last) +"\r\n");
            }
            sender.Send(NetData.MessageOnWeb(s.ToString(), "200", "text/plain"));
            return "";
        }
        public static string HandleMySessionAppInfos(ConThread sender, MySession ss)
        {
            sender.Send(NetData.MessageOnWeb(ss.Event.AppInfo(), "200", "text/plain"));
            return "";
        }
        /// <summary>
        /// Sends the Info() text of the posted session key. A missing, empty or unknown key sends
        /// an empty body.
        /// </summary>
        public static String HandleSessionInfo(ConThread sender, MySession ss)
        {
            string k = ss.Request.Post["session"];
            if (k != null && k.Length > 0 && Session.SessionPool.ContainsKey(k))
            {
                string content = Session.SessionPool[k].Info();
                sender.Send(NetData.MessageOnWeb(content, "200", "text/plain"));
                return content;
            }
            else {
                sender.Send(NetData.MessageOnWeb("", "200", "text/plain"));
            }
            return "";
        }
        /// <summary>
        /// Evaluates the posted expression with Cal.Run against the session's Data and sends the
        /// result as F.ToSaveString. Nothing is sent if content is absent.
        /// </summary>
        public static String HandleGetValue(ConThread sender, MySession ss)
        {
            string content = ss.Request.Post["content"];
            if (content != null)
            {
                object r = Cal.Run(content, ss.Event.Data);
                sender.Send(NetData.MessageOnWeb(F.ToSaveString(r), "200", "text/plain"));
            }
            return "";
        }
        /// <summary>
        /// Joins the online names with ';', so ann and bo give "ann;bo". It also queues
        /// "online:ann;bo" on the caller's own WebEvent and sends the list.
        /// </summary>
        public static string HandleAllUsername(ConThread sender, MySession ss)
        {
            string s = string.Join(";", Session.AllUsername().ToArray());
            ss.Event.Fire("online:" + s);
            sender.Send(NetData.MessageOnWeb(s, "200", "text/plain"));
            return s;
        }
        public static String HandleUsername(ConThread sender, MySession ss)
        {
            
            string username = ss.Request.Post["username"];
            if (username != null)
            {
                if (username == "")
                {
                    List<string> us = Session.AllUsername();
                    string content = ss.Request.Post["content"];
                    foreach (string u in us)
                    {
                        WebEvent we = Session.GetWebEvent(u);
                        if (we != null)
                        {
                            we.Fire(content);
                        }
                    }
                    sender.Send(NetData.MessageOnWeb("", "200", "text/plain"));
                }
                else {
                    WebEvent we = Session.GetWebEvent(username);
                    if (we != null)
                    {
                        string content = ss.Request.Post["content"];
                        string r = "@"+ss.Event.UserName+":"+content;
                        we.Fire(r);
                        sender.Send(NetData.MessageOnWeb(r, "200", "text/plain"));
                    }
                }
                return "";
            }
            return "";
        }
        public static String PostNote(ConThread sender, MySession ss)
        {
            return "";
        }
        /// <summary>
        /// The recipient must be online, meaning GetWebEvent is not null, or nothing is sent. The
        /// pair's chat WebEvent is found through the caller's AppSessions under
        /// "chat.&lt;recipient&gt;". If no entry exists, a new one named "chat" is created with key
        /// "chat_" plus a generated key, added to SessionPool, and registered under AppSessions.
        /// </summary>
        public static String SendChat(ConThread sender, MySession ss)
        {
            string username = ss.Request.Post["username"];
            if (username != null)
            {
                WebEvent we1 = Session.GetWebEvent(username);
                if (we1 != null)
                {
                    Session.UKey(ss.Event.UserName, username);
                    string key = "chat." + username;
                    string content = ss.Request.Post["content"];
                    WebEvent we = new WebEvent();
                    if (ss.Event.AppSessions.ContainsKey(key))
                    {
                        we = Session.SessionPool[ss.Event.AppSessions[key]];
                    }
                    else {
                        we.Name = "chat";
                        string k = we.Name + "_" + Session.BuildSessionKey();
                        // A chat with oneself registers the app only on the caller. Otherwise each
                        // side gets an entry keyed by the other's name, and UserName becomes
                        // "caller;recipient".
                        if (ss.Event.UserName == username)
                        {
                            we.UserName = ss.Event.UserName;
                            ss.Event.AddApp(key, k);
                        }
                        else {

                                string key1 = "chat." + ss.Event.UserName;
                                we.UserName = ss.Event.UserName + ";" + username;
                                ss.Event.AddApp(key, k);
                                we1.AddApp(key1, k);
                        }
                        Session.SessionPool.Add(k, we);
                    }
                        Obj obj = new Obj("chat");
                        obj.SetValue("from", ss.Event.UserName);
                        obj.SetValue("content", content);
                        // The message goes out as "chat:" followed by JSON holding from and
                        // content, through ToJSONString.
                        we.Fire(ToJSONString(obj));
                    HandleChatCommand(sender,ss,we,content);
                    sender.Send(NetData.MessageOnWeb("OK", "200", "text/plain"));
                    return "";
                }
            }
            return "";
        }
        /// <summary>
        /// Variant of SendChat that finds the pair's session through Session.UserNameToSession
        /// under Session.UKey(caller, recipient) instead of per-user AppSessions. When it first
        /// creates the "Chat" session, each participant gets the key in JoinSession and a "listen"
        /// event carrying it. A chat with oneself notifies only once. The chat message is then
        /// queued on the shared session.
        /// </summary>
        public static String SendChat1(ConThread sender, MySession ss)
        {
            string username = ss.Request.Post["username"];
            if (username != null)
            {
                WebEvent we1 = Session.GetWebEvent(username);
                if (we1 != null)
                {
                    string ukey = Session.UKey(ss.Event.UserName, username);
                    string content = ss.Request.Post["content"];
                    WebEvent we = new WebEvent();
                    if (!Session.UserNameToSession.ContainsKey(ukey))
                    {
                        we.Name = "Chat";
                        we.UserName = ss.Event.UserName+";"+username;
                        string k = we.Name + "_" + Session.BuildSessionKey();
                        Obj obj = new Obj("listen");
                        obj.SetValue("session", k);
                        Session.SessionPool.Add(k, we);
                        Session.UserNameToSession.Add(ukey,k);
                        ss.Event.JoinSession.Add(k);
                        ss.Event.Fire(ToJSONString(obj));
                        if (ss.Event.UserName != username)
                        {
                            we1.JoinSession.Add(k);
                            we1.Fire(ToJSONString(obj));
                        }
                    }
                    else
                    {
                        we = Session.SessionPool[Session.UserNameToSession[ukey]];
                    }
                    Obj obj1 = new Obj("chat");
                    obj1.SetValue("from", ss.Event.UserName);
                    obj1.SetValue("content", content);
                    we.Fire(ToJSONString(obj1));
                    HandleChatCommand(sender, ss, we, content);
                    sender.Send(NetData.MessageOnWeb("OK", "200", "text/plain"));
                    return "";
                }
            }
            return "";
        }
        /// <summary>
        /// Builds the "&lt;ID&gt;:&lt;json&gt;" form used by event texts, so an Obj with ID chat
        /// yields "chat:{...}".
        /// </summary>
        public static string ToJSONString(Obj obj) {
            return obj.ID+":"+F.ToJSON(obj);
        }
        private static void HandleChatCommand(ConThread sender,MySession ss,WebEvent we,string content) {
        }
        /// <summary>
        /// Replaces word operators with symbols only when spaced on both sides, consuming those
        /// spaces: "a and b" becomes "a&amp;&amp;b", while "band" is left alone.
        /// </summary>
        private static string Decode(string content) {
            return content.Replace(" and ", "&&").Replace(" or ", "||").Replace(" like ", "%%").Replace(" que ", "?").Replace(" mod ", "%").Replace(" add ", "+");
        }
        /// <summary>
        /// A null or empty column list returns the input list itself; otherwise F.ToColumns selects
        /// the named columns.
        /// </summary>
        private static Objs GetWithCol(Objs list, string col)
        {
            if (col == null) col = "";
            if (col == "") return list;
            return F.ToColumns(list, col);
        }
        /// <summary>
        /// True when any character is above code 255, that is, outside Latin-1. An empty string
        /// gives false.
        /// </summary>
        private static bool IsUnicode(string content)
        {
            foreach (Char c in content)
            {
                if (c > 255) return true;
            }
            return false;
        }
        /// <summary>
        /// Registers a new WebEvent named "Track" under the posted key. Returns "true" when
        /// created, "false" when the key already exists, and "" when the key is missing or empty.
        /// The result is returned, not sent.
        /// </summary>
        public static String OpenSession(ConThread sender, MySession ss)
        {
            string k = ss.Request.Post["k"];
            if (k != null && k.Length > 0) {
                if (!Session.SessionPool.ContainsKey(k)) {
                    WebEvent we = new WebEvent();
                    we.Name = "Track";
                    we.Key = k;
                    Session.SessionPool.Add(k,we);
                    return "true";
                }
                return "false";
            }
            return "";
        }
        public static String Form(ConThread sender, MySession ss)
        {
            return "";
        }
        /// <summary>
        /// The type is matched case-insensitively. "number" goes through F.StringToDecimal.
        /// "datedmy" splits on '/' or '-' into day, month and year, which are passed to F.Date in
        /// reverse order. A wrong number of parts or a part that is not an int gives null. Any
        /// other type returns the text unchanged.
        /// </summary>
        private static object FormValueConvert(string value,string type)
        {
            switch (type.ToLower())
            {
                case "number":
                    return F.StringToDecimal(value);
                case "datedmy":
                    string [] vs=value.Split(new char[]{'/','-'});
                    try {
                        if (vs.Length == 3)
                            return F.Date(int.Parse(vs[2]),int.Parse(vs[1]),int.Parse(vs[0]));
                    }

                    catch
                    {
                    }
                    return null;

            }
            return value;

        }
        /// <summary>
        /// The g and u keys and their ^1 and ^2 forms only get the OK reply. Any other key is
        /// parsed by ActionKey, and the caller joins that shared Action. Mode 1 adds the raw
        /// content as a change, mode 2 updates with it, and any other mode notifies with
        /// BuildContent's JSON. OK is sent whatever the key.
        /// </summary>
        public static object Listen(ConThread sender, MySession ss)
        {
            string content = ss.Request.Post["content"];
            string key0 = ss.Request.Post["key"];
            switch (key0)
            {
                case "g":
                case "g^1":
                case "g^2":
                case "u":
                case "u^1":
                case "u^2":
                    break;
                default:
                    ActionKey ak = new ActionKey(key0);
                    if (ss.Event != null) Action.Join(ss.Event, ak.Key);
                    if (ss.Event != null && ss.Event.ShareAction.ContainsKey(ak.Key))
                    {
                        Action a = ss.Event.ShareAction[ak.Key];
                        switch (ak.Mode)
                        {
                            case 1:
                                a.AddChange(content);
                                break;
                            case 2:
                                a.Update(content);
                                break;
                            default:
                                a.Notify(BuildContent(sender, ss));
                                break;
                        }
                    }
                    break;
            }
            sender.Send(NetData.MessageOnWeb("OK", "200", "text/plain"));
            return "";
        }
        /// <summary>
        /// Wraps the posted content as notify:{"content":...}, quoted by JSONString.Quote.
        /// </summary>
        public static String BuildContent(ConThread sender, MySession ss)
        {
            string content = ss.Request.Post["content"];
            string key = ss.Request.Post["key"];
            string cmd = ss.Request.Post["cmd"];
            return "notify:{" + "\"content\":" + JSONString.Quote(content) + "}";
        }

        /// <summary>
        /// Joins the Action for the key, then, if the caller now shares it, adds a "chat:" change
        /// holding from and content. No response is sent, and the method returns null.
        /// </summary>
        public static object Chat(ConThread sender, MySession ss)
        {
            string content = ss.Request.Post["content"];
            string key0 = ss.Request.Post["key"];
            ActionKey ak = new ActionKey(key0);
            Action.Join(ss.Event, ak.Key);
            if (ss.Event.ShareAction.ContainsKey(ak.Key))
            {
                Action a = ss.Event.ShareAction[ak.Key];
                JSONString g = new JSONString();
                g.AddString("from",ss.Event.UserName).AddString("content",content);
                a.AddChange("chat:"+g.ToString());
            }
            return null;
        }
        public static object HandleRequest(ConThread sender, MySession ss)
        {
            return null;
        }
        #endregion
    }
}

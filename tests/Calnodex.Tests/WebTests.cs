using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calnodex;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace Calnodex.Tests
{
    // A real WebBase on a free loopback port serving a temp folder, with a temp user table.
    public class WebServerFixture : IDisposable
    {
        public WebBase Server;
        public string Root;
        public string Url;
        public string Key;
        ObjIO oldUsers;

        public WebServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "web-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "sub"));
            Directory.CreateDirectory(Path.Combine(Root, "Resource"));
            File.WriteAllText(Path.Combine(Root, "a.txt"), "hello world");
            File.WriteAllText(Path.Combine(Root, "i.svg"), "<svg width=\"4\"></svg>");
            File.WriteAllText(Path.Combine(Root, "items.csv"), "id,name,price\n1,apple,3\n2,pear,5\n3,plum,7\n");
            File.WriteAllText(Path.Combine(Root, "d.sellanex"), "1: name=\"a\"\n");
            File.WriteAllText(Path.Combine(Root, "c.csv"), "id,name,price\n1,apple,3\n2,pear,5\n3,plum,7\n");
            File.WriteAllText(Path.Combine(Root, "sub", "index.html"), "<p>index</p>");
            File.WriteAllText(Path.Combine(Root, "sub", "y.txt"), "y");
            File.WriteAllText(Path.Combine(Root, "sub", "x.sec"), "secret");
            File.WriteAllText(Path.Combine(Root, "sub", "access.txt"), "*.sec deny\n*.a authen\n*.u denyuser bob\n*.w allowuser ann\n*.w deny\n");
            foreach (string n in new string[] { "f.a", "f.u", "f.w" })
            {
                File.WriteAllText(Path.Combine(Root, "sub", n), n);
            }
            File.WriteAllText(Path.Combine(Root, "Resource", "t.html"), "<b>{t#1+2}</b>");
            File.WriteAllText(Path.Combine(Root, "Resource", "router.txt"), "home==>a.txt\n");
            File.WriteAllText(Path.Combine(Root, "Resource", "message.html"), "{t#Content}");
            using (Bitmap b = new Bitmap(8, 6))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.Red);
                }
                b.Save(Path.Combine(Root, "p.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            oldUsers = F.UserIO;
            F.UserIO = Cache.GetFile(Path.Combine(Root, "users.sellanex"));
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server = new WebBase(port);
            Server.Path = Root;
            Server.PathWeb = Path.Combine(Root, "Resource");
            Url = "http://127.0.0.1:" + port + "/";
            System.Threading.Thread.Sleep(300);
            Key = WebTests.Call(this, "POST", "func/Register", "username=ann&password=pw1", null).Body;
            WebTests.Call(this, "GET", "func/Router", null, null);
        }

        public void Dispose()
        {
            Server.Server.Stop();
            F.UserIO = oldUsers;
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    public class WebTests : IClassFixture<WebServerFixture>
    {
        WebServerFixture web;

        public WebTests(WebServerFixture fixture)
        {
            web = fixture;
        }

        public class Reply
        {
            public int Status;
            public WebHeaderCollection Headers;
            public byte[] Data;
            public string Body { get { return Encoding.UTF8.GetString(Data); } }
        }

        public static Reply Call(WebServerFixture web, string method, string url, string body, string key, int[] range = null)
        {
            return Call(web.Url, method, url, body, key, range);
        }

        public static Reply Call(string baseUrl, string method, string url, string body, string key, int[] range = null)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(baseUrl + url);
            r.Method = method;
            r.KeepAlive = false;
            r.AllowAutoRedirect = false;
            r.Timeout = 10000;
            if (key != null)
            {
                r.Headers.Add("Cookie", "session=" + key);
            }
            if (range != null)
            {
                r.AddRange(range[0], range[1]);
            }
            if (method == "PROPFIND")
            {
                r.Headers.Add("Depth", "1");
            }
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(body);
                r.ContentType = "application/x-www-form-urlencoded";
                r.ContentLength = b.Length;
                using (Stream s = r.GetRequestStream())
                {
                    s.Write(b, 0, b.Length);
                }
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)r.GetResponse();
            }
            catch (WebException e)
            {
                resp = (HttpWebResponse)e.Response;
            }
            using (resp)
            using (MemoryStream ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                return new Reply { Status = (int)resp.StatusCode, Headers = resp.Headers, Data = ms.ToArray() };
            }
        }

        Reply Get(string url, string key = null)
        {
            return Call(web, "GET", url, null, key);
        }

        // A file with its type, a byte range, raw and download; a routed name.
        [Fact]
        public void FileRepliesWithTypeRangeRawAndDownload()
        {
            Reply r = Get("a.txt");
            Assert.Equal(200, r.Status);
            Assert.StartsWith("text/plain", r.Headers["Content-Type"]);
            Assert.Equal("hello world", r.Body);
            r = Call(web, "GET", "a.txt", null, null, new int[] { 6, 10 });
            Assert.Equal(206, r.Status);
            Assert.Equal("world", r.Body);
            Assert.Equal("hello world", Get("a.txt?mode=raw").Body);
            Assert.Contains("attachment", Get("a.txt?download=1").Headers["Content-Disposition"]);
            Assert.Equal("hello world", Get("home").Body);
        }

        // The rules a file reply rests on: missing file, access.txt deny, a range past the end.
        [Fact]
        public void MissingDeniedAndRangePastEndAreRefused()
        {
            Reply r = Get("nothing.txt");
            Assert.Equal(404, r.Status);
            Assert.Equal("url not found", r.Body);
            Assert.Equal("Access deny", Get("sub/x.sec").Body);
            Assert.Equal("y", Get("sub/y.txt").Body);
            Assert.Equal("Access authen", Get("sub/f.a").Body);
            Assert.Equal("f.a", Get("sub/f.a", web.Key).Body);
            Assert.Equal("f.u", Get("sub/f.u").Body);
            Assert.Equal("Access deny", Get("sub/f.w").Body);
            Assert.Equal("f.w", Get("sub/f.w", web.Key).Body);
            Assert.Equal(416, Call(web, "GET", "a.txt", null, null, new int[] { 50, 60 }).Status);
        }

        // Thumbnails, image filters on a png query, svg with a colour.
        [Fact]
        public void ImagesThumbFilterAndSvgColor()
        {
            Reply r = Get("thump/p.png");
            Assert.Equal("image/png", r.Headers["Content-Type"]);
            Assert.NotNull(Image.FromStream(new MemoryStream(r.Data)));
            using (Bitmap b = new Bitmap(new MemoryStream(Get("p.png?hue=120").Data)))
            {
                Color c = b.GetPixel(2, 2);
                Assert.True(c.G > 200 && c.R < 50, c.ToString());
            }
            Assert.Contains("color=\"blue\"", Get("i.svg?color=blue").Body);
        }

        // Index.html, listings, /func/Files and /func/Folders, and AppJSON's root check.
        [Fact]
        public void FolderIndexListingsAndInsideRootCheck()
        {
            Assert.Equal("<p>index</p>", Get("sub").Body);
            Assert.Contains("\"name\":\"a.txt\"", Get("?mode=file").Body);
            Assert.Contains("\"name\":\"sub\"", Get("?mode=folder").Body);
            string files = Get("func/Files?path=sub&ext=txt").Body;
            Assert.Contains("y.txt", files);
            Assert.DoesNotContain("x.sec", files);
            Assert.Contains("\"name\":\"sub\"", Get("func/Folders?path=").Body);
            Assert.Equal("", Get("func/Files?path=../..").Body);
            Assert.Equal("ok", Get("sub?mode=note", web.Key).Body);
            Assert.True(File.Exists(Path.Combine(web.Root, "sub", "Note.txt")));
        }

        // Functions by name, user.js, OPTIONS and PROPFIND; Handle and unknown names.
        [Fact]
        public void FunctionsUserJsOptionsPropfind()
        {
            Reply qr = Get("func/QR?content=hello");
            Assert.Equal("image/png", qr.Headers["Content-Type"]);
            Assert.Contains("home==>a.txt", Get("func/Router").Body);
            Assert.Equal("6", Call(web, "POST", "func/Query", "q=2*3", null).Body);
            Assert.Contains("ToJSON\n", Get("func/QuerySuggest?q=ToJS").Body);
            Assert.Equal("{\"id\":" + web.Server.Server.ID + ",\"info\":\"\",\"status\":1}", Get("func/JobId?id=" + web.Server.Server.ID).Body);
            Assert.Contains("\"name\":\"ann\"", Get("func/GetOnlines", web.Key).Body);
            Assert.Contains("guest:true", Get("user.js").Body);
            Assert.Contains("sellanex.username='ann'", Get("user.js", web.Key).Body);
            Assert.Contains("PROPFIND", Call(web, "OPTIONS", "", null, null).Headers["Allow"]);
            Reply p = Call(web, "PROPFIND", "sub", null, null);
            Assert.Equal(207, p.Status);
            Assert.Contains("y.txt", p.Body);
            Assert.Equal("Not exit function Handle", Get("func/Handle").Body);
            Assert.Equal(404, Get("handle/Nope").Status);
        }

        // A template with an expression, view= on a data file, data-file modes, directives.
        [Fact]
        public void TemplatesViewsModesAndDirectives()
        {
            Assert.Equal("<b>3</b>", Get("app/t.html").Body);
            File.WriteAllText(Path.Combine(web.Root, "Resource", "v.html"), "{mode#csv}");
            Assert.StartsWith("id,name,price", Get("c.csv?view=v", web.Key).Body);
            Assert.Contains("\"name\":\"pear\"", Get("c.csv?mode=json", web.Key).Body);
            Assert.Contains("<td>plum</td>", Get("c.csv?mode=table", web.Key).Body);
            Assert.Equal("application/vnd.ms-excel", Get("c.csv?mode=excel", web.Key).Headers["Content-Type"]);
            Assert.Contains("{\"name\":\"pear\",\"3\":null,\"5\":5,\"7\":null}", Get("c.csv?mode=pivotdata&row=name&col=price&value=price", web.Key).Body);
            Assert.Contains("\"datasets\":[{\"label\":\"price\",\"data\":[3,5,7]}]", Get("c.csv?mode=chartdata&label=name&value=price", web.Key).Body);
            // A column typed with an open quote does not stop the next suggestions.
            Get("c.csv?mode=val&col=%22na", web.Key);
            Assert.Contains("plum", Get("c.csv?mode=val&col=name", web.Key).Body);
            Assert.Equal("Inserted 7", Call(web, "POST", "d.sellanex?mode=form&cmd=insert", "name=z&key=7", web.Key).Body);
            Assert.Contains("\"createby\":\"ann\"", Get("d.sellanex?mode=form&key=7", web.Key).Body);
            File.WriteAllText(Path.Combine(web.Root, "Resource", "d.html"), "{include#t.html}|{run#1+1}|{get#FolderLink}|{handle#BuildContent}|{authen#}in");
            string d = Call(web, "POST", "app/d.html", "content=xx", web.Key).Body;
            Assert.Equal("<b>3</b>|2|<a href=\"/\">Home</a>&nbsp;/&nbsp;<a href=\"/app\" >app</a>&nbsp;/&nbsp;<a href=\"/app/d.html\" >d.html</a>|notify:{\"content\":\"xx\"}|in", d);
            Assert.Equal(302, Get("app/d.html").Status);
            // Http follows a Location that is a path alone on the same server.
            Assert.NotNull(new Calnodex.Net.Http().GetData(web.Url + "app/d.html", ""));
            File.WriteAllText(Path.Combine(web.Root, "Resource", "i.html"), "{get#Item}");
            Call(web, "POST", "d.sellanex?mode=form&cmd=insert", "name=5\" <b>&key=8", web.Key);
            Assert.Contains("value=\"5&quot; &lt;b&gt;\"", Get("app/i.html?path=d.sellanex&key=8").Body);
            File.WriteAllText(Path.Combine(web.Root, "Resource", "explorer.html"), "{get#Files}");
            Assert.Equal("a.txt", Get("?ct=hello-content").Body);
            Directory.CreateDirectory(Path.Combine(web.Root, "my dir", "in"));
            File.WriteAllText(Path.Combine(web.Root, "Resource", "explorer.html"), "{get#FolderTree}");
            Assert.Contains("<a href=\"/my%20dir/in\">in</a>", Get("").Body);
            // An included template edited on disk is served as it now reads.
            Directory.CreateDirectory(Path.Combine(web.Root, "Resource", "parts"));
            File.WriteAllText(Path.Combine(web.Root, "Resource", "parts", "p.html"), "P1");
            File.WriteAllText(Path.Combine(web.Root, "Resource", "explorer.html"), "[{include#parts/p.html}]");
            Assert.Equal("[P1]", Get("").Body);
            File.WriteAllText(Path.Combine(web.Root, "Resource", "parts", "p.html"), "P22");
            Assert.Equal("[P22]", Get("").Body);
        }

        // MyApp runs its own template pieces for a MySession; a role the session holds
        // lets the page through.
        [Fact]
        public void MyAppRunsPiecesWithRole()
        {
            Webmo request = new Webmo();
            request.Url = "x";
            request.Headers = new string[] { "GET /x HTTP/1.1", "Cookie: session=k1" };
            MySession ss = new MySession();
            ss.Load(web.Server, request);
            WebEvent ev = new WebEvent();
            ev.Roles.Add("admin");
            Session.SessionPool["k1"] = ev;
            MyApp app = new MyApp();
            app.Build("<i>{role#admin}{t#1+2}{get#FolderLink}</i>");
            try
            {
                Assert.Equal("<i>3<a href=\"/\">Home</a>&nbsp;/&nbsp;<a href=\"/x\" >x</a></i>", app.GetContent(null, ss));
            }
            finally
            {
                Session.SessionPool.Remove("k1");
            }
        }

        // REST over a data file behind login: list, paging, one id, POST, PUT, DELETE.
        [Fact]
        public void RestOverDataFile()
        {
            Assert.Equal(401, Get("restful/items.csv").Status);
            Assert.Contains("apple", Get("restful/items.csv?_top=1", web.Key).Body);
            Assert.Contains("plum", Get("restful/items.csv?_bottom=1", web.Key).Body);
            Assert.DoesNotContain("apple", Get("restful/items.csv?_bottom=1", web.Key).Body);
            Assert.Contains("\"pear\"", Get("restful/items.csv/2", web.Key).Body);
            Assert.Equal(404, Get("restful/items.csv/99", web.Key).Status);
            Assert.Equal(404, Get("restful/a.txt", web.Key).Status);
            Reply post = Call(web, "POST", "restful/items.csv", "{\"name\":\"fig\",\"price\":9}", web.Key);
            Assert.Equal(201, post.Status);
            Assert.Contains("\"price\":6", Call(web, "PUT", "restful/items.csv/2", "{\"price\":6}", web.Key).Body);
            Assert.Equal(200, Call(web, "DELETE", "restful/items.csv/1", null, web.Key).Status);
            string all = Get("restful/items.csv", web.Key).Body;
            Assert.Contains("fig", all);
            Assert.DoesNotContain("apple", all);
        }

        // Accounts: a wrong password is refused, a changed password logs in.
        [Fact]
        public void AccountsLoginChangePasswordGuestLogout()
        {
            File.WriteAllText(Path.Combine(web.Root, "Resource", "login.html"), "{app#Login}");
            File.WriteAllText(Path.Combine(web.Root, "Resource", "pw.html"), "{app#ChangePassword}");
            File.WriteAllText(Path.Combine(web.Root, "Resource", "reg.html"), "{app#Register}");
            Assert.Contains("successful", Call(web, "POST", "app/reg.html", "username=bob@x.org&password=b1", null).Body);
            Assert.Contains("exits", Call(web, "POST", "app/reg.html", "username=bob@y.org&password=b2", null).Body);
            Assert.Contains("invalid", Call(web, "POST", "app/login.html", "username=bob@x.org&password=bad", null).Body);
            string key = Get("func/CheckUserAndPassword?username=bob@x.org&password=b1").Body;
            Assert.True(key.Length > 0);
            Assert.Contains("incorrect", Call(web, "POST", "app/pw.html", "oldpassword=zz&password=b3&password1=b3", key).Body);
            Assert.Contains("successful", Call(web, "POST", "app/pw.html", "oldpassword=b1&password=b3&password1=b3", key).Body);
            Assert.Equal("", Get("func/CheckUserAndPassword?username=bob@x.org&password=b1").Body);
            Assert.Contains("session=" + key, Call(web, "POST", "app/login.html", "username=bob@x.org&password=b3", null).Body);
            Call(web, "POST", "func/ChangeProfile", "email=b@x.org&avatar=b.png", key);
            Assert.Equal("b.png", F.UserIO.Data.GetMatch("username", "bob@x.org").GetValue("avatar"));
            Assert.Contains("setCookie('session'", Call(web, "POST", "app/login.html", "username=cy&guest=1", null).Body);
            Assert.Contains("/login", Get("handle/Logout", key).Body);
        }

        // File commands, refused for guests.
        [Fact]
        public void FileCommands()
        {
            string u = "&url=" + Uri.EscapeDataString(web.Url);
            Assert.Contains("Not Allow", Call(web, "POST", "func/HandleFile", "cmd=newfolder&folder=nf" + u, null).Body);
            Call(web, "POST", "func/HandleFile", "cmd=newfolder&folder=nf" + u, web.Key);
            Call(web, "POST", "func/HandleFile", "cmd=newfile&filename=n.txt" + u, web.Key);
            Call(web, "POST", "func/HandleFile", "cmd=rename&list=n.txt&rename=m.txt", web.Key);
            Call(web, "POST", "func/HandleFile", "cmd=move&list=m.txt&folder=nf", web.Key);
            Call(web, "POST", "func/HandleFile", "cmd=backup&list=nf/m.txt", web.Key);
            Call(web, "POST", "func/HandleFile", "cmd=postnote&list=a.txt&content=hi", web.Key);
            Call(web, "POST", "func/HandleFile", "cmd=posttask&content=do", web.Key);
            Assert.True(File.Exists(Path.Combine(web.Root, "nf", "Backup", "m.txt")));
            Assert.Contains("Deleted", Call(web, "POST", "func/HandleFile", "cmd=delete&list=nf/m.txt", web.Key).Body);
            Assert.False(File.Exists(Path.Combine(web.Root, "nf", "m.txt")));
            Assert.EndsWith("ann:hi", File.ReadAllText(Path.Combine(web.Root, "a.txt.txt")));
            Assert.Contains("ann:do [DOING]", File.ReadAllText(Path.Combine(web.Root, "Task.txt")));
        }

        // A user named by an e-mail address logs in without an exception in the page.
        [Fact]
        public void EmailUserLogsInCleanly()
        {
            File.WriteAllText(Path.Combine(web.Root, "Resource", "login.html"), "{app#Login}");
            Call(web, "POST", "func/Register", "username=maria@example.org&password=m1", null);
            string page = Call(web, "POST", "app/login.html", "username=maria@example.org&password=m1", null).Body;
            Assert.StartsWith("<script>document.cookie=", page);
        }

        // A note written with ?mode=note shows in the folder view's {get#Note}.
        [Fact]
        public void FolderNoteIsReadBack()
        {
            File.WriteAllText(Path.Combine(web.Root, "Resource", "explorer.html"), "{get#Note}");
            Call(web, "POST", "sub?mode=note", "content=buy milk", web.Key);
            Assert.Contains("ann:buy milk", Get("sub?v=1").Body);
        }

        // ?mode=m3u lists nothing beside the root.
        [Fact]
        public void M3uKeepsInsideRoot()
        {
            string outside = web.Root + "-out";
            Directory.CreateDirectory(outside);
            File.WriteAllText(Path.Combine(outside, "o.mp3"), "o");
            string list = Get("%2e%2e%2f" + Path.GetFileName(outside) + "/?mode=m3u").Body;
            Directory.Delete(outside, true);
            Assert.DoesNotContain("o.mp3", list);
        }

        // Imagelist and soundlist give the files' addresses, also for a folder asked
        // with its trailing slash, as do the folder page's {get#ImageList} and {get#SoundList}.
        [Fact]
        public void ImageAndSoundListAddressesFetchTheFiles()
        {
            Directory.CreateDirectory(Path.Combine(web.Root, "gal"));
            File.Copy(Path.Combine(web.Root, "p.png"), Path.Combine(web.Root, "gal", "q.png"));
            File.WriteAllText(Path.Combine(web.Root, "gal", "s.mp3"), "s");
            Assert.Equal("gal/q.png", Get("gal/?mode=imagelist").Body);
            Assert.Equal("gal/s.mp3", Get("gal/?mode=soundlist").Body);
            File.WriteAllText(Path.Combine(web.Root, "Resource", "explorer.html"), "{get#ImageList}|{get#SoundList}");
            Assert.Equal("gal/q.png|gal/s.mp3", Get("gal").Body);
            Assert.Equal("gal/q.png|gal/s.mp3", Get("gal/").Body);
        }

        // PROPFIND with Depth 0 names the folder or file itself.
        [Fact]
        public void PropfindDepthZeroHrefs()
        {
            foreach (string u in new string[] { "sub", "sub/y.txt" })
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(web.Url + u);
                r.Method = "PROPFIND";
                r.Headers.Add("Depth", "0");
                using (WebResponse resp = r.GetResponse())
                {
                    Assert.Contains("<d:href>/" + u + "</d:href>", new StreamReader(resp.GetResponseStream()).ReadToEnd());
                }
            }
        }

        // Depth 1 hrefs join the request path and the name with one slash.
        [Fact]
        public void PropfindDepthOneHrefsHaveSingleSlashes()
        {
            Assert.Contains("<d:href>/sub</d:href>", Call(web, "PROPFIND", "", null, null).Body);
            Assert.Contains("<d:href>/sub/y.txt</d:href>", Call(web, "PROPFIND", "sub/", null, null).Body);
            Assert.Contains("<d:href>/sub/none.txt</d:href>", Call(web, "PROPFIND", "sub/none.txt", null, null).Body);
        }

        // An SVG with a colour keeps the SVG type.
        [Fact]
        public void SvgWithColorIsSvg()
        {
            Assert.Equal("image/svg+xml", Get("i.svg?color=green").Headers["Content-Type"]);
        }

        // The -web start keeps its user table out of the folder it serves.
        [Fact]
        public void WebStartDoesNotServeUserTable()
        {
            int port = NetworkTests.FreePort();
            string old = web.Url;
            web.Url = "http://127.0.0.1:" + port + "/";
            using (System.Diagnostics.Process proc = StartWeb(port, "", web.Root))
            {
                try
                {
                    Call(web, "POST", "func/Register", "username=zed&password=z1", null);
                    Assert.True(File.Exists(Path.Combine(web.Root, "Calnodex", "user.sellanex")));
                    Assert.Equal(404, Get("user.sellanex?mode=json").Status);
                }
                finally
                {
                    web.Url = old;
                    proc.Kill();
                }
            }
        }

        // The program's own start, "Calnodex.exe -web PORT MORE", with its user table under configHome;
        // returns once PORT takes connections.
        internal static System.Diagnostics.Process StartWeb(int port, string more, string configHome)
        {
            System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo("mono", "Calnodex.exe -web " + port + more);
            p.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            p.UseShellExecute = false;
            p.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            System.Diagnostics.Process proc = System.Diagnostics.Process.Start(p);
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            return proc;
        }
    }

    // The program's own start, "Calnodex.exe -web PORT", serving its folder with the pages it ships;
    // Dir is a folder of files in it and Key the session of a registered user.
    public class WebStartFixture : IDisposable
    {
        public System.Diagnostics.Process Proc;
        public string Url, Name, Dir, Home, Key;

        public WebStartFixture()
        {
            Name = "pages-" + Guid.NewGuid().ToString("N");
            Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Name);
            Home = Path.Combine(Path.GetTempPath(), Name);
            Directory.CreateDirectory(Path.Combine(Dir, "inner"));
            File.WriteAllText(Path.Combine(Dir, "staff.csv"), "id,name,pay\n1,ann,900\n2,bob,1500\n");
            File.WriteAllText(Path.Combine(Dir, "notes.txt"), "a <b> & c");
            int port = NetworkTests.FreePort();
            Proc = WebTests.StartWeb(port, "", Home);
            Url = "http://127.0.0.1:" + port + "/";
            Key = WebTests.Call(Url, "POST", "func/Register", "username=ann&password=pw1", null).Body;
        }

        public void Dispose()
        {
            Proc.Kill();
            Directory.Delete(Dir, true);
            Directory.Delete(Home, true);
        }
    }

    // The pages the server builds from the templates it ships, through the running program.
    public class WebPageTests : IClassFixture<WebStartFixture>
    {
        WebStartFixture web;

        public WebPageTests(WebStartFixture fixture)
        {
            web = fixture;
        }

        WebTests.Reply Get(string url, string key = null)
        {
            return WebTests.Call(web.Url, "GET", url, null, key);
        }

        [Fact]
        public void FolderPageListsFoldersAndFiles()
        {
            Assert.Contains("<a href=\"" + web.Name + "\">", Get("").Body);
            string page = Get(web.Name).Body;
            Assert.Contains("<a href=\"/" + web.Name + "/inner\">inner</a>", page);
            Assert.Contains("notes.txt", page);
            Assert.Contains("staff.csv", page);
        }

        [Fact]
        public void DataFilePagesShowTheFile()
        {
            Assert.Contains("mode=table", Get(web.Name + "/staff.csv?mode=html").Body);
            Assert.Contains("mode=chartdata", Get(web.Name + "/staff.csv?mode=chart").Body);
            Assert.Contains("mode=pivotdata", Get(web.Name + "/staff.csv?mode=pivot").Body);
            string edit = Get(web.Name + "/staff.csv?mode=ehtml", web.Key).Body;
            Assert.Contains("<td>bob</td><td>1500</td>", edit);
            Assert.Contains("/restful", edit);
        }

        [Fact]
        public void TextFilePagesShowAndSaveTheText()
        {
            foreach (string mode in new string[] { "edit", "editor", "ide", "board" })
            {
                Assert.Contains(">a &lt;b&gt; &amp; c</textarea>", Get(web.Name + "/notes.txt?mode=" + mode).Body);
            }
            WebTests.Call(web.Url, "POST", web.Name + "/notes.txt?mode=update", "content=saved", web.Key);
            Assert.Equal("saved", File.ReadAllText(Path.Combine(web.Dir, "notes.txt")));
        }

        [Fact]
        public void MailMergeFormMergesTheDocument()
        {
            string docx = Path.Combine(web.Dir, "letter.docx");
            using (WordprocessingDocument doc = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.SimpleField(new W.Run(new W.Text("Name"))) { Instruction = " MERGEFIELD Name " })));
            }
            string form = Get(web.Name + "/letter.docx?mode=mailmerger").Body;
            Assert.Contains("<base href=\"/\">", form);
            Assert.Contains("action=\"" + web.Name + "/letter.docx\"", form);
            Assert.Contains("name=\"Name\"", form);
            WebTests.Call(web.Url, "POST", web.Name + "/letter.docx", "Name=Zed&mode=mailmerger", null);
            using (WordprocessingDocument doc = WordprocessingDocument.Open(Path.Combine(web.Dir, "mergered", "merger.docx"), false))
            {
                Assert.Equal("Zed", doc.MainDocumentPart.Document.Body.InnerText);
            }
        }

        [Fact]
        public void QueryPagePostsToQuery()
        {
            Assert.Contains("fetch(\"/func/Query\"", Get("func/Query").Body);
            string q = Uri.EscapeDataString("\\\"" + web.Name + "/staff.csv\".Data.Filter(\"pay>1000\")");
            Assert.Equal("[{\"name\":\"bob\",\"pay\":1500}]", WebTests.Call(web.Url, "POST", "func/Query", "q=" + q, null).Body);
        }

        [Fact]
        public void LoginPageLogsInAndReturns()
        {
            WebTests.Reply r = Get(web.Name + "/staff.csv?mode=ehtml");
            Assert.Equal(302, r.Status);
            Assert.EndsWith("/login?r=" + web.Name + "/staff.csv", r.Headers["Location"]);
            Assert.Contains("name=\"password\"", Get("login?r=x").Body);
            string done = WebTests.Call(web.Url, "POST", "login?r=" + web.Name + "/staff.csv", "username=ann&password=pw1", null).Body;
            Assert.Contains("session=" + web.Key, done);
            Assert.Contains("href=\"/" + web.Name + "/staff.csv\"", done);
        }

        [Fact]
        public void MyInfoLinksOpenTheirPages()
        {
            string info = Get("func/MyInfo", web.Key).Body;
            Assert.Contains("/profile", info);
            Assert.Equal(302, Get("profile").Status);
            Assert.Contains("name=\"email\"", Get("profile", web.Key).Body);
            Assert.Contains("name=\"oldpassword\"", Get("password", web.Key).Body);
            Assert.Contains("notify('Change password successful')", WebTests.Call(web.Url, "POST", "password", "oldpassword=pw1&password=pw1&password1=pw1", web.Key).Body);
            Assert.Contains("'/login'", Get("logout", web.Key).Body);
        }
    }
}

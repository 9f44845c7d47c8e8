/*
 * Renders a page from a template that Build splits into Bstring segments. GetContent walks the
 * segments in order. Directive segments, chosen by Mode, check the session cookie and roles,
 * choose the data object that later expressions read, or call static methods by name on AppGet or
 * AppHandle. Every other segment is appended as literal text or evaluated by Cal.Run. A failed
 * check sends a redirect, disconnects, and returns an empty string, which drops any output built
 * so far. Build must run before either render method, because both iterate list.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using Calnodex.F0;
namespace Calnodex
{
    public class MyApp
    {
        /// <summary>
        /// Segment list filled by Build; it stays null until Build has run.
        /// </summary>
        public List<Bstring> list;
        public void Build(string content)
        {
            list = F1.ToBstring(content);
        }

        public virtual string GetContent(ConThread sender, MySession session)
        {
            StringBuilder s = new StringBuilder();

            // The data object for expression segments starts as the request and can be changed by
            // later "source" segments.
            object d = session.Request;
            foreach (Bstring b in list)
            {
                // Segments whose Content and Mode are both empty add nothing.
                if (b.Content.Length > 0 || b.Mode.Length > 0)
                {
                    // Each listed mode ends in continue or return, so only unlisted or empty modes
                    // reach the Type handling below.
                    switch (b.Mode)
                    {
                        case "authen":
                            string c = session.Request.Cookie["session"];
                            if (c != null)
                            {
                                // When Session.Check accepts the cookie, the pooled session object
                                // becomes session.Event and rendering moves on to the next
                                // segment.
                                session.Authen = Session.Check(c);
                                if (session.Authen)
                                {
                                    session.Event = Session.SessionPool[c];
                                    continue;
                                }
                            }
                            // Passes the requested URL as r so the login page can return to it; a
                            // Url of "/admin" gives "/login?r=/admin".
                            string strr = session.Request.Url.Length > 0 ? "?r=" + session.Request.Url : "";
                            sender.Send(NetData.MessageRedirectWeb("/login" + strr));
                            sender.Handler.Disconnect(false);
                            return "";
                        case "role":
                            string cs = session.Request.Cookie["session"];
                            if (cs != null)
                            {
                                // Keeps an Event already set by an earlier authen segment;
                                // otherwise takes it from the pool when the cookie key is present.
                                if (session.Event == null && Session.SessionPool.ContainsKey(cs))
                                    session.Event = Session.SessionPool[cs];
                            }
                            // Content names the required role, and a missing cookie, a missing
                            // session or a missing role each lead to the redirect.
                            if (cs == null || session.Event == null || !session.Event.Roles.Contains(b.Content))
                            {
                                string rr = session.Request.Url.Length > 0 ? "?r=" + session.Request.Url : "";
                                sender.Send(NetData.MessageRedirectWeb("/login" + rr));
                                sender.Handler.Disconnect(false);
                                return "";
                            }
                            continue;
                        case "source":
                            // The literal Content "null" switches the data object back to the
                            // request.
                            if (b.Content == "null")
                            {
                                d = session.Request;
                                continue;
                            }
                            // Joins the session root and Content with a backslash; if the file
                            // does not exist, the data object stays unchanged.
                            ObjIO file = Cache.GetFile(session.Root.Path + @"\" + b.Content);
                            if(!file.IsExists())
                                continue;
                            int index = 0;
                            // The query parameter i picks a record, and text that does not parse
                            // leaves the index at 0; for example, ?i=2 selects the third entry.
                            if (session.Request.Get["i"] != null && session.Request.Get["i"].Length > 0)
                            {
                                int.TryParse(session.Request.Get["i"], out index);
                            }
                            // A negative or out-of-range index leaves the data object unchanged.
                            if (index < 0 || file.Data.Count <= index)
                                continue;
                            d = file.Data[index];
                            continue;
                        // Evaluates against the request rather than the current data object and
                        // appends the result directly.
                        case "run":
                            try
                            {
                                s.Append(Cal.Run(b.Content, session.Request).ToString());
                            }
                            catch (Exception ex)
                            {
                                s.Append(ex.Message);
                            }
                            continue;
                        // Content names a public static method of AppGet, which is called with
                        // sender and session; its return value is appended, and an unknown name
                        // appends nothing.
                        case "get":
                            try
                            {
                                Type t = typeof(AppGet);
                                MethodInfo mi = t.GetMethod(b.Content);
                                if (mi != null)
                                    s.Append(mi.Invoke(null, new object[] { sender, session }));
                            }
                            catch (Exception ex)
                            {
                                s.Append(ex.Message);
                            }
                            continue;
                        // Same lookup on AppHandle, but the return value is discarded, so the
                        // method acts only through its side effects.
                        case "void":
                            try
                            {
                                Type t = typeof(AppHandle);
                                MethodInfo mi = t.GetMethod(b.Content);
                                if (mi != null)
                                    mi.Invoke(null, new object[] { sender, session });
                            }
                            catch (Exception ex)
                            {
                                s.Append(ex.Message);
                            }
                            continue;
                        // Same lookup on AppHandle, with the return value appended.
                        case "handle":
                            try
                            {
                                Type t = typeof(AppHandle);
                                MethodInfo mi = t.GetMethod(b.Content);
                                if (mi != null)
                                    s.Append(mi.Invoke(null, new object[] { sender, session }));
                            }
                            catch (Exception ex)
                            {
                                s.Append(ex.Message);
                            }
                            continue;
                    }
                    

                    // Type 0 is literal text, and any other Type is an expression evaluated
                    // against the current data object.
                    if (b.Type == 0)
                        s.Append(b.Content);
                    else
                    {
                        try
                        {
                            object aa = Cal.Run(b.Content, d);
                            if (aa != null)
                                s.Append(aa.ToString());
                        }
                        catch (Exception ex)
                        {
                            // Evaluation errors show up in the page as the exception message
                            // wrapped in double quotes.
                            s.Append("\"" + ex.Message + "\"");
                        }
                    }
                }
            }
            return s.ToString();
        }

        /// <summary>
        /// Renders the same segments using only their numeric Type, with the session passed to
        /// Cal.Run; Mode is ignored here.
        /// </summary>
        public virtual string GetContentBK(ConThread sender, MySession session)
        {
            StringBuilder s = new StringBuilder();
            foreach (Bstring b in list)
            {
                if (b.Content.Length > 0)
                {
                    switch (b.Type)
                    {
                        // Type 1 appends the result in double quotes and skips null results.
                        case 1:
                            try
                            {
                                object v = Cal.Run(b.Content, session);
                                if (v != null)
                                    s.Append("\"" + v.ToString() + "\"");
                            }
                            catch (Exception ex)
                            {
                                s.Append("\"" + ex.Message + "\"");
                            }
                            continue;
                        // Type 3 appends the result without quotes.
                        case 3:
                            try
                            {
                                s.Append(Cal.Run(b.Content, session).ToString());
                            }
                            catch (Exception ex)
                            {
                                s.Append(ex.Message);
                            }
                            continue;
                        // Type 5 calls the AppGet method named by Content and appends its result.
                        case 5:
                            try
                            {
                                Type t = typeof(AppGet);
                                MethodInfo mi = t.GetMethod(b.Content);
                                if (mi != null)
                                    s.Append(mi.Invoke(null, new object[] { sender, session }));
                            }
                            catch (Exception ex)
                            {
                                s.Append(ex.Message);
                            }
                            continue;
                        // Type 7 produces no output.
                        case 7:
                            continue;
                    }


                    // Other even Types are evaluated only for side effects, and odd Types not
                    // listed above add nothing.
                    if (b.Type == 0)
                        s.Append(b.Content);
                    else if (b.Type % 2 == 0)
                    {
                        Cal.Run(b.Content, session);
                    }
                }
            }
            return s.ToString();
        }
        /// <summary>
        /// The base implementation returns an empty string.
        /// </summary>
        public virtual string HandleContent(ConThread sender,string id, string content, Webmo data)
        { return ""; }
    }
}

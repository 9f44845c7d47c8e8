/*
 * Static HTTP handlers that serve and edit a web root folder. Each takes the server, the
 * connection and the parsed request, and either returns a string body or writes its own response
 * through sender.Send and returns "". File paths are built by joining server.Path with a path
 * taken from the request, and IsInsideFolder must accept the result before a file is read,
 * written, moved or deleted. Files that are edited are closed in Cache first and reloaded or
 * re-cached afterwards. RESTful maps HTTP verbs onto the records of a cached data file and applies
 * per-file metadata from Cache.Meta, while HandleFile dispatches file-manager commands named by
 * the posted "cmd" field.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Calnodex
{
    /// <summary>
    /// Stateless set of handlers; everything shared between calls lives in Cache and on the server
    /// object passed in.
    /// </summary>
    public static class WebFunc
    {

        /// <summary>
        /// Overwrites an existing file under the root with the posted "content" field when
        /// server.CheckSession returns exactly "true". Returns "" when the file is missing, lies
        /// outside the root, has no content field or fails the session check. On success it also
        /// refreshes the cached copies that depend on the file.
        /// </summary>
        public static string SaveFile(WebBase server, ConThread sender, Webmo request)
        {
            // The path is joined before the slashes are normalised, so File.Exists and
            // IsInsideFolder see the URL's forward slashes as given; the Windows path APIs accept
            // either separator.
            var path = server.Path + "\\" + request.Url;
            if (File.Exists(path) && IsInsideFolder(server.Path, path))
            {
                path = path.Replace('/', '\\');
                // The path is closed in Cache before the disk write, and the reload further down
                // then reads the file again through Cache.GetFile.
                Cache.CloseFile(path);
                var content = "";
                content = request.Post["content"];
                byte[] data = null;
                if (content != null && server.CheckSession(sender, request) == "true")
                {
                    // Text that F.IsUnicode flags is UTF-8 encoded and passed through
                    // F.BuildEncodeBytes with "UTF8". Anything else is written as ASCII, and
                    // Encoding.ASCII turns every character above 127 into '?'.
                    if (F.IsUnicode(content))
                    {
                        var unicode = Encoding.UTF8.GetBytes(content);
                        data = F.BuildEncodeBytes(unicode, "UTF8");
                        F.DumpFileSilent(data, path);
                    }
                    else
                    {
                        data = Encoding.ASCII.GetBytes(content);
                        F.DumpFileSilent(data, path);
                    }
                    // For extensions that F.IsSellanexExtention accepts, the cache entry is
                    // reloaded from the bytes just written and then closed again.
                    if (F.IsSellanexExtention(request.Url))
                    {
                        var file = Cache.GetFile(path);
                        file.ReLoad();
                        file.Close();

                    }
                    // Any URL ending in access.txt empties the server's in-memory Access
                    // collection, so it no longer holds entries from the old file.
                    if (request.Url.EndsWith("access.txt"))
                    {
                        server.Access.Clear();
                    }
                    //Cache WebContent
                    if (request.Url.EndsWith(".html"))
                    {
                        // The cache key is the raw request URL, not the disk path. Removing the
                        // old entry first keeps Add from meeting an existing key.
                        var key = request.Url;
                        if (Cache.WebContent.ContainsKey(key))
                        {
                            Cache.WebContent.Remove(key);
                        }
                        // The cached text comes from `data`, the exact bytes written to disk,
                        // including whatever F.BuildEncodeBytes produced.
                        Cache.WebContent.Add(key, F1.ToBstring(F.Bytes2Text(data)));
                    }

                    return "Save " + request.Url + " OK";
                }
            }
            return "";
        }

        /// <summary>
        /// Works like SaveFile, with the same existence, root and session checks, but appends the
        /// content through F.AppendLineFileSilent. It does not reload the cache or update
        /// WebContent, and it returns the same "Save … OK" text.
        /// </summary>
        public static string AppendFile(WebBase server, ConThread sender, Webmo request)
        {
            var path = server.Path + "\\" + request.Url;
            if (File.Exists(path) && IsInsideFolder(server.Path, path))
            {
                path = path.Replace('/', '\\');
                Cache.CloseFile(path);

                var content = "";
                content = request.Post["content"];
                if (content != null && server.CheckSession(sender, request) == "true")
                {
                    if (F.IsUnicode(content))
                    {
                        var unicode = Encoding.UTF8.GetBytes(content);
                        F.AppendLineFileSilent(F.BuildEncodeBytes(unicode, "UTF8"), path);
                    }
                    else
                    {
                        F.AppendLineFileSilent(Encoding.ASCII.GetBytes(content), path);
                    }

                    return "Save " + request.Url + " OK";
                }
            }
            return "";
        }

        /// <summary>
        /// Stores an image sent as a data URL in the "data" post field and returns the full disk
        /// path it was given. The name is the user ID plus a timestamp. Non-POST requests return
        /// "".
        /// </summary>
        public static string PostImage(WebBase server, ConThread sender, Webmo request)
        {

            if (request.Method == "POST")
            {
                // The session result is not checked here; the call is made before request.User is
                // read on the next line.
                server.CheckSession(sender, request);
                // "hh" is the 12-hour hour, so uploads at 03:04:05 and 15:04:05 produce the same
                // time digits.
                var path = server.Path + "\\" + request.User.ID + "-" + DateTime.Now.ToString("yyMMddhhmmss");
                var data = (string)F.IfNull(request.Post["data"], "");

                // Only the PNG and JPEG prefixes are written, and the Base64 payload is everything
                // after the first comma. When neither prefix matches, nothing is written, but the
                // path without an extension is still returned.
                if (data.StartsWith("data:image/png"))
                {
                    var imageBytes = Convert.FromBase64String(data.Substring(data.IndexOf(',') + 1));
                    path = path + ".png";
                    F.DumpFileSilent(imageBytes, path);
                }

                if (data.StartsWith("data:image/jpeg"))
                {
                    var imageBytes = Convert.FromBase64String(data.Substring(data.IndexOf(',') + 1));
                    path = path + ".jpg";
                    F.DumpFileSilent(imageBytes, path);

                }
                return path;

            }
            return "";
        }

        /// <summary>
        /// Writes every multipart child of the request into the folder named by the URL, relative
        /// to the root. Returns "Upload " followed by one "name;" entry, or an error entry ending
        /// in ';', for each part that has a file name. Returns "" when the folder does not exist or
        /// lies outside the root.
        /// </summary>
        public static string Upload(WebBase server, ConThread sender, Webmo request)
        {
            server.CheckSession(sender, request);

            var folder = request.Url;
            var userblock = request.User == null || request.User.ID.StartsWith("Guest_"); // No user, or a guest (ID starts with Guest_)
            if (folder == null || folder.Length == 0)
            {
                folder = server.Path;
            }
            else
            {
                // The URL is unescaped before it is joined, so %20 and similar codes become real
                // characters in the folder name.
                folder = Uri.UnescapeDataString(folder);
                folder = server.Path + "\\" + folder;
            }
            if (Directory.Exists(folder) == true && IsInsideFolder(server.Path, folder))
            {
                var content = "Upload ";
                foreach (var my in request.Childs)
                {

                    // '?' cannot appear in a Windows file name, so it becomes '_'. Parts with an
                    // empty file name are skipped without a message.
                    var name = my.GetFileName().Replace('?', '_');
                    if (name.Length > 0)
                    {
                        // Anonymous and guest users are refused for names that F.IsAppExtention
                        // accepts. The refusal is reported inline, and the other parts are still
                        // processed.
                        if(userblock && F.IsAppExtention(name))
                        {
                            content += "No permission to upload this file type " + name + ";";
                        }
                        else
                        {
                            var path = folder + "\\" + name;
                            // This second check is made against the target folder rather than the
                            // root, so a part name such as "..\x" that climbs out of the folder is
                            // refused.
                            if (IsInsideFolder(folder, path))
                            {
                                // The last two bytes of each part are dropped before writing; in a
                                // multipart body that is where the CRLF before the next boundary
                                // sits. For example, a 1026-byte part is written as 1024 bytes.
                                F.DumpFileSilent(Bytes.SubBytes(my.Data, 0, my.Data.Length - 2), path);
                                content += name + ";";
                            }
                            else
                            {
                                content += "Invalid file name " + name + ";";
                            }
                        }

                    }
                }
                return content;
            }
            return "";
        }

        /// <summary>
        /// Lists files as JSON through AppJSON.GetFiles. Missing query parameters become "",
        /// "child" is true only for the exact text "true", and "path" falls back to the request
        /// URL.
        /// </summary>
        public static string Files(WebBase server, ConThread sender, Webmo request)
        {
            var filter = F.IfNull(request.Get["filter"], "").ToString();
            var sort = F.IfNull(request.Get["sort"], "").ToString();
            var when = F.IfNull(request.Get["when"], "").ToString();
            var exts = F.IfNull(request.Get["ext"], "").ToString();
            var child = F.IfNull(request.Get["child"], "").ToString() == "true";
            var path = F.IfNull(request.Get["path"], request.Url).ToString();
            request.ContentType = "text/json";
            return AppJSON.GetFiles(server.Path, path, filter, sort, child, exts, when);
        }

        /// <summary>
        /// Reads the same parameters as Files, but passes only filter, sort and child, together
        /// with the root and the path, to AppJSON.GetFolders.
        /// </summary>
        public static string Folders(WebBase server, ConThread sender, Webmo request)
        {
            var filter = F.IfNull(request.Get["filter"], "").ToString();
            var sort = F.IfNull(request.Get["sort"], "").ToString();
            var when = F.IfNull(request.Get["when"], "").ToString();
            var exts = F.IfNull(request.Get["ext"], "").ToString();
            var child = F.IfNull(request.Get["child"], "").ToString() == "true";
            request.ContentType = "text/json";
            var path = F.IfNull(request.Get["path"], request.Url).ToString();
            return AppJSON.GetFolders(server.Path, path, filter, sort, child);
        }

        /// <summary>
        /// Renders the "content" query text with F.QR and passes the image through F.ContureBitmap
        /// with 2 and white. The PNG bytes are put in request.Data with a qr.png content type and
        /// file name, and "OK" is returned alongside.
        /// </summary>
        public static string QR(WebBase server, ConThread sender, Webmo request)
        {
            var content = (string)F.IfNull(request.Get["content"], "");
            Bitmap img = (Bitmap)F.QR(content);
            img = F.ContureBitmap(img, 2, Color.White);
            request.Data = F.BitmapToPng(img);
            request.ContentType = NetData.ContentType("qr.png");
            request.ResponseFile = "qr.png";
            return "OK";
        }

        /// <summary>
        /// Loads an image from under the root and applies the requested operations in a fixed
        /// order: color, removecolor, keepcolor, removebg, hue/sat/bri, rect crop, then title. It
        /// sends the result itself and always returns "".
        /// </summary>
        public static string ImageFilter(WebBase server, ConThread sender, Webmo request)
        {
            var url = request.Url;
            var path = server.Path + "\\" + url;
            path = path.Replace('/', '\\');
            // When NetData.GetImage yields null, nothing is sent at all.
            Image img = NetData.GetImage(path);
            if (img != null)
            {
                if (request.Get["color"] != null)
                {
                    img = F.ChangeColor(img, F.ToColor(request.Get["color"]));
                }
                if (request.Get["removecolor"] != null)
                {
                    // One "size" query parameter serves removecolor, keepcolor and removebg alike,
                    // with 1 as the default.
                    var size = 1f;
                    if (request.Get["size"] != null)
                    {
                        size = F.StringToFloat(request.Get["size"].ToString());
                    }
                    img = F.RemoveColorImage((Bitmap)img, F.ToColor(request.Get["removecolor"]), size);
                }
                if (request.Get["keepcolor"] != null)
                {
                    var size = 1f;
                    if (request.Get["size"] != null)
                    {
                        size = F.StringToFloat(request.Get["size"].ToString());
                    }
                    img = F.KeepColorImage((Bitmap)img, F.ToColor(request.Get["keepcolor"]), size);
                }
                if (request.Get["removebg"] != null)
                {
                    var size = 1f;
                    if (request.Get["size"] != null)
                    {
                        size = F.StringToFloat(request.Get["size"].ToString());
                    }
                    img = F.RemoveBGColorImage((Bitmap)img, F.ToColor(request.Get["removebg"]), size);
                }
                if (request.Get["hue"] != null || request.Get["sat"] != null || request.Get["bri"] != null)
                {
                    // Any of hue, sat or bri that is missing is passed as 0; for example,
                    // "?sat=0.5" calls F.HSV with 0, 0.5 and 0.
                    var hue = 0f;
                    if (request.Get["hue"] != null)
                    {
                        hue = F.StringToFloat(request.Get["hue"].ToString());
                    }
                    var sat = 0f;
                    if (request.Get["sat"] != null)
                    {
                        sat = F.StringToFloat(request.Get["sat"].ToString());
                    }
                    var bri = 0f;
                    if (request.Get["bri"] != null)
                    {
                        bri = F.StringToFloat(request.Get["bri"].ToString());
                    }
                    img = F.HSV(img, hue, sat, bri);
                }
                if (request.Get["rect"] != null)
                {
                    // The image is copied into a new Bitmap so that Clone works whatever type the
                    // earlier steps returned. A rectangle that reaches outside the image makes
                    // Bitmap.Clone throw.
                    Bitmap imgCopy = new Bitmap(img);
                    img = imgCopy.Clone(F.Rect(request.Get["rect"]), imgCopy.PixelFormat);
                }
                // The title is drawn onto the already cropped image, in white unless "titlecolor"
                // is given.
                if (request.Get["title"] != null)
                {
                    var color = F.ToColor("White");
                    if (request.Get["titlecolor"] != null)
                    {
                        color = F.ToColor(request.Get["titlecolor"]);
                    }
                    F.AddTitlelOnImage(img, color, request.Get["title"].ToString());
                }

                NetData.SendImageOnWeb(path, img, sender);
            }
            return "";
        }

        /// <summary>
        /// Exposes a data file under the root as a REST resource. The URL names the file,
        /// optionally followed by a record ID, and the HTTP method chooses query, insert, update or
        /// delete. Every outcome, including errors, is written through sender.Send as JSON with a
        /// status code, and the method returns "".
        /// </summary>
        public static string RESTful(WebBase server, ConThread sender, Webmo request, string url)
        {

            //check last /
            var index = url.LastIndexOf('/');
            // The last segment is taken as a record ID only when it is non-empty and has no dot.
            // "/d/users.json/17" gives url "/d/users.json" and last "17"; "/d/users.json" keeps
            // last at "". "/17" does not split, because its slash is at index 0.
            var last = "";
            if (index > 0)
            {
                last = url.Substring(index + 1);
                if (last.Length > 0 && last.IndexOf('.') == -1)
                {
                    url = url.Substring(0, index);
                }
                else
                {
                    last = "";
                }
            }


            var path = url;

            if (path.StartsWith("/"))
            {
                // The leading slash is removed so the path joins cleanly after server.Path + "\\".
                path = path.Substring(1);
            }

            // Only the exact result "false" is refused with 401; any other result lets the request
            // go on.
            if (server.CheckSession(sender, request) == "false")
            {
                sender.Send(NetData.MessageOnWeb(F.ToJSON("error", "Login please!"), "401", "json"));
                return "";
            }

            // Only paths accepted by F.IsSellanexExtention, or ending in .csv or .json, are
            // served, and they must resolve inside the root; anything else gets the 404 "File not
            // found".
            if ((F.IsSellanexExtention(path) || path.EndsWith(".csv") || path.EndsWith(".json")) && IsInsideFolder(server.Path, server.Path + "\\" + path))
            {
                path = server.Path + "\\" + path;

                var file = Cache.GetFile(path);
                var data = file.Data;
                data.KeyAutoNumber = true;
                var info = new FileInfo(file.FileName);
                // Metadata is looked up under the data file's name passed through F.ReplaceExt
                // with "sm". With no entry, metas is null and every check guarded by `metas !=
                // null` is skipped.
                var meta = F.ReplaceExt(info.Name, "sm");
                var metas = Cache.Meta.ContainsKey(meta) ? Cache.Meta[meta] : null;
                // Set when a grouping column expression is used. Such results are serialised with
                // F.ToJSON instead of F.ToJSONId.
                var grow = false;
                switch (request.Method)
                {
                    //Query                           
                    case "GET":
                        // With an ID in the URL, a single record is returned. It is first checked
                        // against the metadata view rule for the caller's user ID (403 on failure)
                        // and then shaped by F1.ObjGet. A missing key or a null entry gives 404.
                        if (last.Length > 0)//private object
                        {
                            data.CheckUpdate(); //affter post put delete
                            if (data.Key.ContainsKey(last))
                            {
                                var obj = data.Key[last];
                                if (obj != null)
                                {
                                    if (metas != null)
                                    {
                                        var error = F1.ObjCheckView(metas, obj, request.User.ID);
                                        if (error.Length > 0)
                                        {
                                            sender.Send(NetData.MessageOnWeb(F.ToJSON("error", error), "403", "json"));
                                            return "";
                                        }
                                        obj = F1.ObjGet(metas, obj);
                                    }
                                    sender.Send(NetData.MessageOnWeb(F.ToJSONIdButy(obj,0), "200", "json"));
                                    return "";
                                }
                            }
                            sender.Send(NetData.MessageOnWeb(F.ToJSON("error", "ID not found"), "404", "json"));
                            break;
                        }
                        // Query parameters select, filter and shape the list. Filters run after
                        // the whole loop, in this order: field filter, columns, text search "q",
                        // then the three row limits. With no query parameters at all, the full
                        // collection is returned.
                        if (request.Get.Count > 0)
                        {
                            var filter = "";
                            var bitfield = "";
                            var columns = "";
                            var top = -1;
                            var bottom = -1;
                            var pagesize = 30;
                            var between = -1;

                            foreach (var pair in request.Get)
                            {
                                if (pair.Key.Length > 0)
                                {
                                    var key = pair.Key.ToLower();
                                    switch (key)
                                    {
                                        //keywords
                                        case "_top":
                                            // The local names do not follow the parameter names:
                                            // _top fills `between`, which reaches data.Top;
                                            // _bottom fills `top`, which reaches data.Bottom;
                                            // _page fills `bottom`, which reaches PageReverse with
                                            // _pagesize (default 30). int.Parse throws on text
                                            // that is not a number.
                                            between = int.Parse(pair.Value);
                                            break;
                                        case "_bottom":
                                            top = int.Parse(pair.Value);
                                            break;
                                        case "_page":
                                            bottom = int.Parse(pair.Value);
                                            break;
                                        case "_pagesize":
                                            pagesize = int.Parse(pair.Value);
                                            break;
                                        // Returns the sorted distinct non-null values of the field
                                        // named by the parameter value, one object per value, with
                                        // the value's text as its ID. It replies at once, so
                                        // parameters later in request.Get are never read.
                                        case "_values":
                                            //values of one field
                                            var values = new Objs();
                                            var listO = data.GetDistinctNotNullValues(data.Count, pair.Value);
                                            listO.Sort();
                                            foreach (var txtK in listO)
                                            {
                                                var txtOb = new Obj(txtK.ToString());
                                                txtOb.Set(pair.Value, txtK);
                                                values.Add(txtOb);
                                            }
                                            data = values;
                                            sender.Send(NetData.MessageOnWeb(F.ToJSON(data), "200", "json"));
                                            return "";
                                        case "_names":


                                            // Same shape as _values, built from the collection's
                                            // field names. Each object stores its name under the
                                            // field given as the parameter value.
                                            var values0 = new Objs();
                                            var listO0 = data.GetNames();
                                            listO0.Sort();
                                            foreach (var txtK in listO0)
                                            {
                                                var txtOb = new Obj(txtK.ToString());
                                                txtOb.Set(pair.Value, txtK);
                                                values0.Add(txtOb);
                                            }
                                            data = values0;
                                            sender.Send(NetData.MessageOnWeb(F.ToJSON(data), "200", "json"));
                                            return "";
                                        case "_info":
                                            // Replies with only the record count and the file's
                                            // LastModify value.
                                            sender.Send(NetData.MessageOnWeb(F.ToJSON("count", data.Count, "last", file.LastModify), "200", "json"));
                                            return "";
                                        case "q":
                                            filter = pair.Value;
                                            break;
                                        case "_columns":
                                            columns = DecodeQuery(pair.Value);
                                            break;
                                        case "_filter":
                                            bitfield = DecodeQuery(pair.Value);
                                            break;
                                        // Narrows the data to the comma-separated IDs and skips
                                        // unknown ones. Because the filters run after the loop,
                                        // they always act on this subset, whatever the parameter
                                        // order.
                                        case "key":
                                            var keyd = new Objs();
                                            var keys = pair.Value.Split(',');
                                            foreach (var keyq in keys)
                                            {
                                                if (data.Key.ContainsKey(keyq))
                                                {
                                                    keyd.Add(data.Key[keyq]);
                                                }
                                            }
                                            data = keyd;
                                            break;
                                        // Any other non-empty parameter becomes an equality term.
                                        // If F.StringCast yields a string, the value is quoted:
                                        // "name=Ann" adds `name=="Ann"&&`, while a value that does
                                        // not stay a string, such as "age=30", adds `age==30&&`.
                                        default:
                                            //find field
                                            if (pair.Value.Length > 0)
                                            {
                                                var valuer = F.StringCast(pair.Value);
                                                if (valuer is String)
                                                {
                                                    bitfield += pair.Key + "==\"" + pair.Value + "\"&&";
                                                }
                                                else
                                                {
                                                    bitfield += pair.Key + "==" + pair.Value + "&&";
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                            if (bitfield.Length > 0)
                            {
                                // Strips the trailing "&&" left by the last term before the
                                // expression is passed to data.Filter.
                                bitfield = bitfield.TrimEnd('&');
                                if (bitfield.Length > 0)
                                {
                                    data = data.Filter(bitfield);
                                }
                            }
                            if (columns.Length > 0)
                            {
                                data = data.Columns(columns);
                                // For grouping column expressions, each row's Childs list is
                                // cleared so only the grouped values are serialised.
                                if (F1.IsGroupKeyword(columns))
                                {
                                    for (var i = 0; i < data.Count; i++)
                                    {
                                        data[i].Childs = null;
                                    }
                                    grow = true;
                                }
                            }
                            if (filter.Length > 0)
                            {
                                data = data.ContrainText(filter);
                            }
                            if (top > 0)
                            {
                                data = data.Bottom(top);
                            }
                            if (between > 0)
                            {
                                data = data.Top(between);
                            }
                            if (bottom > 0)
                            {
                                data = data.PageReverse(bottom, pagesize);
                            }
                        }

                        if (grow)
                        {
                            sender.Send(NetData.MessageOnWeb(F.ToJSON(data), "200", "json"));
                        }
                        else
                        {
                            sender.Send(NetData.MessageOnWeb(F.ToJSONId(data), "200", "json"));
                        }
                        break;
                    //Insert                  
                    case "POST":
                        // The raw body is URL-unescaped and parsed as a JSON object. Its ID is
                        // blanked, so the stored record never keeps an ID the client sent.
                        request.ContentType = "json";
                        var obj1 = (Obj)F.ParserJSON(Uri.UnescapeDataString(request.PostRaw));
                        obj1.ID = "";
                        if (metas != null)
                        {
                            var error = F1.ObjCheck(metas, obj1);
                            if (error.Length > 0)
                            {
                                sender.Send(NetData.MessageOnWeb(F.ToJSON("error", error), "403", "json"));
                                return "";
                            }
                            obj1 = F1.ObjGet(metas, obj1);
                        }
                        data.AddObj(obj1);
                        // ChangeMode 1 marks an insert; PUT sets 2. The file is then flagged
                        // modified and handed the record through SaveLazy.
                        obj1.ChangeMode = 1;//reset
                        file.IsModify = true;
                        file.SaveLazy(obj1);

                        sender.Send(NetData.MessageOnWeb(F.ToJSONId(obj1), "201", request.ContentType));
                        break;
                    //Update            
                    case "PUT":
                        // CheckUpdate runs before the key lookup so the index includes records
                        // added or removed by earlier calls.
                        data.CheckUpdate();
                        if (data.Key.ContainsKey(last))
                        {
                            var obj2 = data.Key[last];
                            if (obj2 != null)
                            {
                                var upd = (Obj)F.ParserJSON(Uri.UnescapeDataString(request.PostRaw));
                                // The metadata check on the payload runs only when metadata
                                // exists. F1.ObjCheckLock on the stored record is called in every
                                // case, and the two error texts are concatenated.
                                var error = metas != null ? F1.ObjCheck(metas, upd) : "";
                                error += F1.ObjCheckLock(metas, obj2);
                                if (error.Length > 0)
                                {
                                    sender.Send(NetData.MessageOnWeb(F.ToJSON("error", error), "403", "json"));
                                    return "";
                                }
                                if (metas != null)
                                {
                                    upd = F1.ObjGet(metas, upd);
                                }
                                obj2.Update(upd);
                                obj2.ChangeMode = 2;
                                file.IsModify = true;
                                file.SaveLazy(obj2);
                                if (metas != null)
                                {
                                    // After saving, the stored record is passed through F1.ObjGet
                                    // again, so the response shows its shaped form.
                                    obj2 = F1.ObjGet(metas, obj2);//run update pipe
                                }

                                sender.Send(NetData.MessageOnWeb(F.ToJSONId(obj2), "200", "json"));
                                return "";
                            }
                        }
                        sender.Send(NetData.MessageOnWeb(F.ToJSON("error", "Can not update ID=" + last), "403", "json"));
                        break;
                    //Insert               
                    case "INSERT":
                        data.CheckUpdate();
                        if (!data.Key.ContainsKey(last))
                        {
                            request.ContentType = "json";
                            var obj3 = (Obj)F.ParserJSON(Uri.UnescapeDataString(request.PostRaw));
                            obj3.ID = last;
                            if (metas != null)
                            {
                                var error = F1.ObjCheck(metas, obj3);
                                if (error.Length > 0)
                                {
                                    sender.Send(NetData.MessageOnWeb(F.ToJSON("error", error), "403", "json"));
                                    return "";
                                }
                                obj3 = F1.ObjGet(metas, obj3);
                            }
                            data.Add(obj3);
                            // Unlike the POST path through AddObj, this path adds with data.Add
                            // and then sets NeedUpdateKey on the collection.
                            data.NeedUpdateKey = true;
                            file.IsModify = true;
                            obj3.ChangeMode = 1;//reset
                            file.SaveLazy(obj3);
                            sender.Send(NetData.MessageOnWeb(F.ToJSONId(obj3), "201", request.ContentType));
                            return "";
                        }
                        sender.Send(NetData.MessageOnWeb(F.ToJSON("error", "Can not insert ID=" + last), "403", "json"));
                        break;
                    //Delete               
                    case "DELETE":
                        data.CheckUpdate();
                        if (data.Key.ContainsKey(last))
                        {
                            var obj4 = data.Key[last];
                            if (obj4 != null)
                            {
                                // The lock check applies only when metadata exists. The deleted
                                // record is still passed to SaveLazy and echoed back as JSON.
                                if (metas != null)
                                {
                                    var error = F1.ObjCheckLock(metas, obj4);
                                    if (error.Length > 0)
                                    {
                                        sender.Send(NetData.MessageOnWeb(F.ToJSON("error", error), "403", "json"));
                                        return "";
                                    }
                                }
                                data.Delete(obj4);
                                file.IsModify = true;
                                file.SaveLazy(obj4);
                                sender.Send(NetData.MessageOnWeb(F.ToJSONId(obj4), "200", "json"));
                                return "";
                            }
                        }
                        sender.Send(NetData.MessageOnWeb(F.ToJSON("error", "Can not delete this ID=" + last), "403", "json"));
                        break;
                }
                return "";
            }
            sender.Send(NetData.MessageOnWeb(F.ToJSON("error", "File not found"), "404", "json"));
            return "";

        }

        /// <summary>
        /// Runs file-manager commands named by the posted "cmd" against '|' or ',' separated lists
        /// of root-relative paths. Every command needs a user whose ID does not start with "Guest".
        /// The return value gathers one line per item done, or exception messages; with no cmd it
        /// is "".
        /// </summary>
        public static string HandleFile(WebBase server, ConThread sender, Webmo request)
        {
            if (request.Method != "POST")
            {
                return "POST method only";
            }
            var content = "";
            var cmd = request.Post["cmd"];
            var list = request.Post["list"];
            var url = request.Post["url"];
            var pid = request.Post["pid"];
            var url2 = "";
            if (cmd != null)
            {
                server.CheckSession(sender, request);
                // This test uses the prefix "Guest", which is broader than the "Guest_" prefix
                // Upload checks.
                if (request.User == null || request.User.ID.StartsWith("Guest"))
                {
                    return cmd + " Not Allow";
                }
                switch (cmd.ToLower())
                {
                    case "delete":
                        if (list != null)
                        {
                            // For delete, backup and postnote, the list is separated by '|' and
                            // literal "%20" becomes a space before splitting. Each item is then
                            // unescaped.
                            var li = list.Replace("%20", " ").Split('|');
                            for (var i = 0; i < li.Length; i++)
                            {
                                url2 = Uri.UnescapeDataString(li[i]);
                                var path0 = server.Path + "\\" + url2;
                                if (File.Exists(path0) && IsInsideFolder(server.Path, path0))
                                {
                                    // The file is closed in Cache before it is deleted. A failed
                                    // delete appends the exception text without a line break.
                                    Cache.CloseFile(path0);
                                    try{
                                    File.Delete(path0);
                                    content += "Deleted " + li[i] + "\r\n";
                                    }catch(Exception ex){
                                       content += ex.Message;
                                    }
                                }
                                //Firewebsocket
                                server.FireWebSocket(sender, request.User.ID, "-" + pid, "delete", url2);
                            }
                        }
                        break;
                    case "backup":
                        if (list != null)
                        {
                            var li = list.Replace("%20", " ").Split('|');
                            for (var i = 0; i < li.Length; i++)
                            {
                                // Slashes are normalised and a leading backslash is ensured, so
                                // joining with server.Path leaves exactly one separator.
                                var pathurl = Uri.UnescapeDataString(li[i]).Replace('/', '\\');
                                if (!pathurl.StartsWith("\\"))
                                {
                                    pathurl = "\\" + pathurl;
                                }
                                var path = server.Path + pathurl;
                                if (File.Exists(path) && IsInsideFolder(server.Path, path))
                                {
                                    var info = new FileInfo(path);
                                    var folder = info.Directory;
                                    // The copy goes into a Backup folder beside the file, created
                                    // on demand. It overwrites an earlier backup of the same name,
                                    // so only one copy per name is kept.
                                    var dbackup = new DirectoryInfo(folder.FullName + "\\Backup");
                                    if (dbackup.Exists == false)
                                    {
                                        Directory.CreateDirectory(dbackup.FullName);
                                    }
                                    var backpath = dbackup.FullName + "\\" + info.Name;
                                    File.Copy(path, backpath, true); //backup versions
                                    content += "Backup " + pathurl + "\r\n";
                                }
                            }
                        }
                        break;
                    case "newfolder":
                        var folderpath = "";
                        if (url != null)
                        {
                            // The posted url must be absolute, because new Uri throws otherwise.
                            // Its LocalPath chooses the parent folder under the root, and a
                            // LocalPath of exactly "\\" means the root itself.
                            var uri = new Uri(url);
                            folderpath = uri.LocalPath;
                            if (folderpath == "\\")
                            {
                                folderpath = "";
                            }
                        }
                        var foldername = request.Post["folder"];
                        var pathnew = server.Path + folderpath + "\\" + foldername;
                        // When the folder already exists or would land outside the root, nothing
                        // is created and the reply stays "".
                        if (Directory.Exists(pathnew) || !IsInsideFolder(server.Path, pathnew))
                        {
                            break;
                        }
                        Directory.CreateDirectory(pathnew);
                        content += "New Folder " + foldername + "\r\n";
                        break;
                    case "newfile":
                        var folderpath1 = "";
                        if (url != null)
                        {
                            var uri = new Uri(url);
                            folderpath1 = uri.LocalPath;
                            if (folderpath1 == "\\")
                            {
                                folderpath1 = "";
                            }
                        }
                        var filename = request.Post["filename"];
                        // Path.Combine returns filename alone when it is rooted; IsInsideFolder
                        // then refuses any such name that points outside the root.
                        var path1 = Path.Combine(server.Path + folderpath1, filename);
                        if (File.Exists(path1) || !IsInsideFolder(server.Path, path1))
                        {
                            break;
                        }
                        url2 = "";
                        if (list != null && list.Length > 0)
                        {
                            // When a list is given, only its first entry is used, copied as the
                            // new file's contents; without a list, an empty file is created.
                            var li = list.Split(',');
                            for (var i = 0; i < li.Length; i++)
                            {
                                url2 = Uri.UnescapeDataString(li[i]).Replace('/', '\\');
                                var path0 = Path.Combine(server.Path, url2);
                                if (!IsInsideFolder(server.Path, path0))
                                {
                                    // Returns content, which is still "" at this point, so a
                                    // template outside the root yields an empty reply.
                                    return content;
                                }
                                File.Copy(path0, path1);
                                break;
                            }
                        }
                        else
                        {
                            File.CreateText(path1).Close();
                        }
                        content += "New File " + new FileInfo(path1).Name + "\r\n";
                        break;
                    case "move":
                        if (list != null)
                        {
                            var folder = request.Post["folder"];

                            // The target folder is relative to the root. Each listed file keeps
                            // its name, and File.Move throws if that name already exists in the
                            // target.
                            var fmove = server.Path + "\\" + folder;
                            if (Directory.Exists(fmove) && IsInsideFolder(server.Path, fmove))
                            {

                                var li = list.Split(',');
                                for (var i = 0; i < li.Length; i++)
                                {
                                    url2 = server.Path + "\\" + Uri.UnescapeDataString(li[i]);
                                    if (File.Exists(url2) && IsInsideFolder(server.Path, url2))
                                    {
                                        var info = new FileInfo(url2);
                                        var path2 = fmove + "\\" + info.Name;
                                        File.Move(url2, path2);
                                        content += "Move " + info.Name + "\r\n";
                                    }
                                }
                            }
                            else
                            {
                                content = "Folder not exist " + folder;
                            }
                        }
                        break;
                    case "postnote":
                        if (list != null)
                        {
                            // CheckSession is called here again with a null connection before the
                            // notes are written.
                            server.CheckSession(null, request);
                            var li = list.Replace("%20", " ").Split('|');
                            for (var i = 0; i < li.Length; i++)
                            {
                                url2 = server.Path + "\\" + Uri.UnescapeDataString(li[i]);
                                if (File.Exists(url2) && IsInsideFolder(server.Path, url2))
                                {
                                    // The note goes into a sibling file named after the whole path
                                    // plus ".txt", so report.pdf gets report.pdf.txt.
                                    UpdateNote(request, url2 + ".txt");
                                    content += "Note " + li[i] + "\r\n";
                                }
                            }
                        }
                        break;
                    case "posttask":
                        server.CheckSession(null, request);
                        // All tasks are appended to a single Task.txt at the root.
                        UpdateTask(request, server.Path + "\\Task.txt");
                        content += "Add Task \r\n";
                        break;
                    case "rename":
                        if (list != null)
                        {
                            // The new name is relative to the root, not to the file's folder. Only
                            // the first listed file that exists is renamed, after which the method
                            // returns straight away.
                            var rename = request.Post["rename"];
                            var li = list.Split(',');
                            for (var i = 0; i < li.Length; i++)
                            {
                                url2 = Uri.UnescapeDataString(li[i]);
                                var url0 = server.Path + "\\" + url2;
                                if (File.Exists(url0) && IsInsideFolder(server.Path, url0))
                                {
                                    var info = new FileInfo(url0);
                                    var url1 = server.Path + "\\" + rename;
                                    if (!IsInsideFolder(server.Path, url1))
                                    {
                                        // This break leaves only the for loop; the switch then
                                        // ends and the reply is the empty content.
                                        break;
                                    }
                                    File.Move(url0, url1);
                                    content += "Rename " + rename + "\r\n";
                                    server.FireWebSocket(sender, request.User.ID, "-" + pid, "rename", url2);
                                    return content;
                                }
                            }
                        }
                        break;
                    case "sendattach":
                        if (list != null)
                        {
                            //attach
                            var to = request.Post["to"];
                            var li = list.Split(',');
                            var attach = "";
                            var names = "";
                            for (var i = 0; i < li.Length; i++)
                            {
                                url2 = server.Path + "\\" + Uri.UnescapeDataString(li[i]);
                                if (File.Exists(url2) && IsInsideFolder(server.Path, url2))
                                {
                                    var info = new FileInfo(url2);
                                    // Full paths of the files that exist are comma-joined for
                                    // F.SendAttachMail. The reply names the recipient even when no
                                    // file qualified and no mail was sent.
                                    attach += info.FullName + ",";
                                    names += info.Name + ",";//Not need decode
                                }
                            }
                            attach = attach.TrimEnd(',');
                            names = names.TrimEnd(',');
                            if (attach.Length > 0)
                            {
                                F.SendAttachMail(to, attach, false);
                            }
                            content = "Sending email to " + to + " \n" + names;
                        }
                        break;
                    case "print":
                        if (list != null)
                        {
                            // For print, the list is separated by ',' and "%20" is replaced first.
                            // Each file is loaded through Cache, sent to the printer and closed; a
                            // failure appends the exception text.
                            var li = list.Replace("%20", " ").Split(',');
                            for (var i = 0; i < li.Length; i++)
                            {
                                url2 = server.Path + "\\" + Uri.UnescapeDataString(li[i]);
                                if (File.Exists(url2) && IsInsideFolder(server.Path, url2))
                                {
                                    var file = Cache.GetFile(url2);
                                    try
                                    {
                                    file.SendToPrinter();
                                    content += "Print " + li[i] + "\r\n";
                                    file.Close();
                                    }catch(Exception ex){
                                       content += ex.Message;

                                    }
                                }

                            }
                        }
                        break;
                }
            }
            return content;
        }

        /// <summary>
        /// A POST turns the "q" text into an expression with DecodeQuery, runs it with F.Query, and
        /// returns an Objs result as a JSON list or any other result as its ToString text. A GET
        /// serves query.html through server.ToContent.
        /// </summary>
        public static string Query(WebBase server, ConThread sender, Webmo request)
        {
            if (request.Method == "POST")
            {
                var q = (string)F.IfNull(request.Post["q"], "");
                request.ContentType = "json";
                var value = F.Query(DecodeQuery(q));
                if (value is Objs)
                {
                    var obs = (Objs)value;
                    return F.ToJSONList(obs);
                }
                return value.ToString();
            }
            else if (request.Method == "GET")
            {
                request.ContentType = "text/html";
                return server.ToContent(sender, request, "query.html");
            }
            return "";
        }

        /// <summary>
        /// Returns F.QuerySuggest's text for the "q" query value, or for "" when it is missing, as
        /// plain text.
        /// </summary>
        public static string QuerySuggest(WebBase server, ConThread sender, Webmo request)
        {
            var q = (string)F.IfNull(request.Get["q"], "");
            request.ContentType = "text";
            return F.QuerySuggest(q);
        }

        public static string VoiceText(WebBase server, ConThread sender, Webmo request)
        {
            // Passes the posted "content" field straight to F1.VoiceRecieve and returns its
            // result.
            return F1.VoiceRecieve(request.Post["content"]);
        }

        /// <summary>
        /// Appends "userID:content" as a new line to the file at path, creating the file through
        /// Cache first. A CRLF is added only when the file already has text: "a:hi" plus user b
        /// posting "ok" becomes "a:hi\r\nb:ok". The whole text is rewritten with SetText and then
        /// reloaded.
        /// </summary>
        public static string UpdateNote(Webmo request, string path)
        {
            var file = Cache.GetFile(path);
            if (!file.IsExists())
            {
                file.OpenCreate();
            }
            var content = file.Text();
            if (content.Length > 0)
            {
                content += "\r\n";
            }
            content = content + request.User.ID + ":" + (string)F.IfNull(request.Post["content"], "");
            file.SetText(content);
            file.ReLoad();
            request.ContentType = "text/html";
            return "ok";
        }

        /// <summary>
        /// Same append pattern as UpdateNote. The line is "[now] userID:content [DOING]", with the
        /// time formatted by DateTime.ToString in the current culture.
        /// </summary>
        public static string UpdateTask(Webmo request, string path)
        {
            var file = Cache.GetFile(path);
            if (!file.IsExists())
            {
                file.OpenCreate();
            }
            var content = file.Text();
            if (content.Length > 0)
            {
                content += "\r\n";
            }
            content = content + "[" + DateTime.Now.ToString() + "] " + request.User.ID + ":" + (string)F.IfNull(request.Post["content"], "") + " [DOING]";
            file.SetText(content);
            file.ReLoad();
            request.ContentType = "text/html";
            return "ok";
        }

        /// <summary>
        /// Both paths are resolved with Path.GetFullPath, which folds ".." segments. A backslash is
        /// appended to the root so "C:\\web" does not match "C:\\website\\x". For example, base
        /// "C:\\web" and path "C:\\web\\..\\win.ini" resolve to "C:\\win.ini", which is refused.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            try
            {
                var root = Path.GetFullPath((basePath ?? "") + "\\");
                var full = Path.GetFullPath(path);
                // The second clause accepts the root folder itself, given with or without a
                // trailing separator. Comparison ignores case, as Windows paths do.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    || Path.GetFullPath(full + "\\").Equals(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths that GetFullPath rejects, such as ones with invalid characters or a null
                // path, count as outside.
                return false;
            }
        }

        /// <summary>
        /// Turns word operators surrounded by single spaces into expression symbols, and the spaces
        /// are consumed: "a == 1 and b == 2" becomes "a == 1&amp;&amp;b == 2". Matching is
        /// case-sensitive, so " AND " is left as is, and words inside quoted values are replaced
        /// too. Null input returns null.
        /// </summary>
        static string DecodeQuery(string content)
        {
            if (content == null)
            {
                return null;
            }
            return content.Replace(" and ", "&&").Replace(" or ", "||")
                .Replace(" like ", "%%")
                .Replace(" que ", "?")
                .Replace(" mod ", "%")
                .Replace(" add ", "+");
        }
    }

    /// <summary>
    /// Holds a connection, its request and a response text that starts as "".
    /// </summary>
    public class RequestObj
    {
        public ConThread Sender;
        public Webmo Request;
        public string Content = "";
        public RequestObj(ConThread sender, Webmo request)
        {
            Sender = sender;
            Request = request;
        }
    }
}

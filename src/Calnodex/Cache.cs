/*
 * Keeps process-wide caches of open file handles, decoded images, built-in web resources and logs
 * in the static dictionaries of Cache, keyed mostly by a normalized path or a file name. Image
 * lookups go through GetImage, which tries disk, then the Res dictionary, then stores a 1x1
 * placeholder. Web URLs get a placeholder at once, plus an ImageDownload that swaps in the real
 * image when its bytes arrive. GifImage picks animation frames from elapsed time, and ImageMarkRed
 * tests a pixel's red channel against a tolerance. BData keeps key=value records as lines of an
 * ASCII file and indexes each line's byte offset, so a record can be rewritten in place, blanked
 * or appended, with Pack compacting the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;


namespace Calnodex
{
    /// <summary>
    /// Every member is static, so all callers in the process share the same dictionaries and see
    /// each other's additions and removals.
    /// </summary>
    public static class Cache
    {
        public static int CacheSize = 5000000;
        public static Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        public static Dictionary<string, string> MethodCodes = new Dictionary<string, string>();
        #region private
        public static Image WebCam = new Bitmap(1, 1);
        /// <summary>
        /// Keys here are compared case-insensitively and come in several shapes: plain paths, the
        /// first 100 characters of a data URI, F.ToFileNameUnique names for web URLs, and "#"
        /// expressions.
        /// </summary>
        public static Dictionary<string, Image> Images = new Dictionary<string, Image>(StringComparer.InvariantCultureIgnoreCase);
        public static Dictionary<string, Image> ThumbImage = new Dictionary<string, Image>();
        /// <summary>
        /// Keyed by exact path; GetGifImage also stores the first decoded frame in Images under the
        /// same path.
        /// </summary>
        static private Dictionary<string, GifImage> GifImage = new Dictionary<string, GifImage>();
        #endregion

        /// <summary>
        /// Keyed by the normalized full path built in GetFile, compared case-insensitively.
        /// </summary>
        public static Dictionary<string, ObjIO> FileIO = new Dictionary<string, ObjIO>(StringComparer.InvariantCultureIgnoreCase);
        public static Dictionary<string, List<ObjCheck>> Meta = new Dictionary<string, List<ObjCheck>>();
        static Dictionary<string, Tlog> _Log = new Dictionary<string, Tlog>();
        public static ObjDic Theme;
        public static Dictionary<string, Objs> ObjsPool = new Dictionary<string, Objs>();
        public static List<MyJob> MyJobs = new List<MyJob>();
        public static Dictionary<string, byte[]> Res = new Dictionary<string, byte[]>();
        public static List<byte[]> ResPool = new List<byte[]>();
        public static Dictionary<string, List<F0.Bstring>> WebContent = new Dictionary<string, List<F0.Bstring>>();
        public static Dictionary<string, byte[]> FilePools = new Dictionary<string, byte[]>(StringComparer.InvariantCultureIgnoreCase);
        public static Dictionary<string, Net.StreamWebm> Webms = new Dictionary<string, Net.StreamWebm>();
        public static TextExchange CC = new TextExchange();

        

        /// <summary>
        /// Resolves the name to a full path and returns the registered ObjIO for it, or creates and
        /// registers one. Only a newly created object gets the oi_Change subscription, so an entry
        /// is subscribed once at most.
        /// </summary>
        public static ObjIO GetFile(string name)
        {
            string strFullName = ToFullFileName(name);
            // Turning forward slashes into backslashes lets "a/b.txt" and "a\\b.txt" map to the
            // same FileIO key.
            strFullName = strFullName.Replace('/', '\\').Replace("//", "/");
            if (FileIO.ContainsKey(strFullName))
            {
                return FileIO[strFullName];
            }
            ObjIO oi = new ObjIO(strFullName);
            if (oi == null)
                Console.WriteLine("GetFile bi null");
            try
            {
                // Add throws if the key is already present; the exception is swallowed and the new
                // object is still returned and subscribed, just not registered.
                FileIO.Add(strFullName, oi);
            }
            catch { }
            oi.Change += oi_Change;
            return oi;
        }

        /// <summary>
        /// Reacts to a file's Change event in two independent ways: it reruns the script when the
        /// changed file is the one F.F11 currently shows, and it reloads WebContent for .html
        /// files.
        /// </summary>
        static void oi_Change(object sender,object value)
        {
            
            if (sender is ObjIO)
            {
                ObjIO oi = (ObjIO)sender;
                if (F.F11 != null && F.IsSellanexLangExtention(oi.FileName) && F.F11.io.Equals(oi)) 
                {
                    string code = oi.Text();
                    // Clearing dom before Fi.RunAll means the rerun does not begin with the
                    // previous run's contents; F.F11.Refresh is called only after RunAll has
                    // finished.
                    F.F11.Doc.dom.Clear();
                    Fi.RunAll(code, oi.Value);
                    F.F11.Refresh();
                }
                //重置WebPage
                if (oi.FileName.EndsWith(".html"))
                {
                    // The WebContent key is only the bare file name, so .html files with the same
                    // name in different folders share one entry and the last change wins.
                    string name = new FileInfo(oi.FileName).Name;
                    byte[] buffer = oi.ReadAllByte();
                    // Remove followed by Add replaces the entry, since Add alone would throw on an
                    // existing key.
                    if (WebContent.ContainsKey(name))
                        WebContent.Remove(name);
                    WebContent.Add(name, F1.ToBstring(F.Bytes2Text(buffer)));
                }
            }
        }

        /// <summary>
        /// Same lookup as GetFile(name), but it hands scan to the ObjIO constructor and does not
        /// subscribe to Change, so files opened first through this overload never reach oi_Change.
        /// </summary>
        public static ObjIO GetFile(string name, bool scan)
        {
            string strFullName = ToFullFileName(name);
            strFullName = strFullName.Replace('/', '\\').Replace("//", "/");
            if (FileIO.ContainsKey(strFullName))
            {
                return FileIO[strFullName];
            }
            ObjIO oi = new ObjIO(strFullName, scan);
            FileIO.Add(strFullName, oi);
            return oi;
        }

        /// <summary>
        /// Closes and unregisters a file by name; a name with no registered entry is a no-op,
        /// because Dictionary.Remove just returns false. Any exception is logged, not rethrown.
        /// </summary>
        public static void CloseFile(string name) {
            try {
            
                string strFullName = ToFullFileName(name);
                // This normalization also collapses doubled backslashes, one step beyond what
                // GetFile applies when it builds its key.
                strFullName = strFullName.Replace('/', '\\').Replace("//", "/").Replace("\\\\","\\");
                if (FileIO.ContainsKey(strFullName))
                {
                    FileIO[strFullName].Close();
                }
                FileIO.Remove(strFullName); 
            } catch(Exception ee) {
                Console.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// stream=false，6秒钟如果不用就close
        /// </summary>
        public static void CloseTimeOut() {
            try {
                    foreach (KeyValuePair<string, ObjIO> pair in FileIO)
                    {
                        if ((!pair.Value.Streaming) &&pair.Value.fmode!=ObjIO.FMode.Close && pair.Value.Last != DateTime.MinValue)
                        {
                            if ((DateTime.Now - pair.Value.Last).TotalSeconds > 6)
                            {
                                Console.WriteLine("Close " + pair.Value.ID);
                                pair.Value.Close();
                            }
                        }
                    }
                } catch { }   
        }
        /// <summary>
        /// Resolves a name to a full path. UNC-style names ("\\\\server..."), names starting with
        /// "/" and drive paths like "C:\\x" are returned unchanged; everything else gets CF.Path in
        /// front. For example "img\\a.png" becomes CF.Path + "\\img\\a.png", and "\\img\\a.png"
        /// becomes CF.Path + "\\img\\a.png" with no extra separator. A null name throws at the
        /// first StartsWith.
        /// </summary>
        public static string ToFullFileName(string filename)
        {
            #region 完全路径
            // On Linux a full path may come as "/x/y" or, after the '/' to '\\' swap, as "\\x\\y".
            if (filename.StartsWith("\\\\") || filename.StartsWith("/") || (Path.DirectorySeparatorChar == '/' && filename.StartsWith("\\") && Directory.Exists(Path.GetDirectoryName(filename.Replace('\\', '/')))))
            {
                return filename;
            }
            // The length guard makes indexing filename[1] and filename[2] possible; names of three
            // characters or fewer skip the drive check and are prefixed.
            if (filename.Length > 3)
            {
                if (filename[1] == ':' && filename[2] == '\\')
                    return filename;
                if(filename.StartsWith("\\"))
                    return CF.Path +filename;
            }
            if (filename.StartsWith("\\"))
                return CF.Path + filename;
            return CF.Path + "\\" + filename;
            #endregion

        }


        /// <summary>
        /// Goes through GetFile, so the file also gets registered in FileIO. Returns null after
        /// logging if opening or reading throws.
        /// </summary>
        public static byte[] GetFileBinary(string fileName)
        {
            try
            {
                ObjIO oi = GetFile(fileName);
                return oi.ReadAllByte();
            }
            catch (Exception ee)
            {
                Console.WriteLine("GetFileBinary" + ee.Message);
            }
            return null;
        }

        /// <summary>
        /// Only FilePools is emptied; Images, FileIO and Res keep their entries.
        /// </summary>
        public static void ClearCache()
        {   
            FilePools.Clear();
        }
        public static void ClearCache(string fileName)
        {
            if (FilePools.ContainsKey(fileName))
            {
                FilePools.Remove(fileName);
            }
        }
        /// <summary>
        /// Pure lookup that never loads anything. Web URLs are mapped through F.ToFileNameUnique,
        /// the same way GetWebImage keys them, so a downloaded image is found by its URL. Returns
        /// null on a miss.
        /// </summary>
        public static Image GetImageC(string path)
        {
            string fileName = path;
            if (path.StartsWith("http"))
            {
                fileName = F.ToFileNameUnique(path);
            }
            if (Images.ContainsKey(fileName))
            {
                return Images[fileName];
            }
            return null;
        }


        public static Image GetImage(string path)
        {
            return GetImage(path, false);
        }
        /// <summary>
        /// Tries the raw path as a key first, which also finds entries stored under keys GetImage
        /// would not build itself; on a miss it loads through GetImage.
        /// </summary>
        public static Image GetCacheImage(string path)
        {
            if (Images.ContainsKey(path))
            {
                return Images[path];
            }
            return GetImage(path);
        }
        /// <summary>
        /// Loads an image once and caches it in Images; later calls with the same key return the
        /// same object. Web URLs go to GetWebImage, data URIs are decoded once, image-extension
        /// paths come from disk or Res, "#" paths are evaluated, and anything not found is stored
        /// as a 1x1 placeholder.
        /// </summary>
        public static Image GetImage(string path, bool checkSize)
        {
            if (path.StartsWith("http"))
            {
                return GetWebImage(path);
            }
            // A path without ':' is treated as relative to CF.Path. Data URIs contain ':', so they
            // are left as they are.
            string fullName = path.IndexOf(':') == -1 ? CF.Path + "\\" + path : path;
            if (path.StartsWith("data:image/"))
            {
                // Only the first 100 characters (or the whole string, if shorter) become the key,
                // so a 5000-character URI is cached under its 100-character prefix. Two URIs with
                // the same prefix share one image.
                string mpath = path.Substring(0, Math.Min(100, path.Length));
                if (Images.ContainsKey(mpath))
                {
                    return Images[mpath];
                }
                else
                {
                    // The base64 payload is everything after the first comma, past the
                    // "data:image/...;base64" header.
                    var ax = Convert.FromBase64String(path.Substring(path.IndexOf(',') + 1));
                    UpdateImage(mpath, ax);
                    // Switching path to the truncated key makes the lookup below find the entry
                    // UpdateImage just stored. If decoding failed there, the checks below decide
                    // what goes under that key.
                    path = mpath;
                }
            }

            if (!Images.ContainsKey(path))
            {
                if (F.IsImageExtention(path))
                {
                    if (File.Exists(fullName))
                    {
                        Image img = OpenImage(fullName);
                        // With checkSize, an image taller than 1000 pixels is cached at a tenth of
                        // its size, e.g. 3000x2000 becomes 300x200. The reduced image is what
                        // every later caller of this key receives.
                        if (checkSize && img.Height > 1000)
                        {
                            Images.Add(path, img.GetThumbnailImage(img.Width / 10, img.Height / 10, null, IntPtr.Zero));
                        }
                        else
                            Images.Add(path, img);
                    }
                    else if (Res.ContainsKey(path))
                    {
                        Image img = new Bitmap(new MemoryStream(Res[path]));
                        Images.Add(path, img);
                    }
                    else
                    {
                        // The placeholder is cached too, so later calls do not check the disk
                        // again until something replaces the entry, for example UpdateImage.
                        Images.Add(path, new Bitmap(1, 1));
                    }
                }
                else if (path.StartsWith("#"))
                {
                    // "#" paths are evaluated by Cal.Run; only an Image result is cached.
                    var ax = Cal.Run(path);
                    if (ax is Image)
                    {
                        Images.Add(path, (Image)ax);
                    }

                }
                else if (Res.ContainsKey(path))
                {
                    Image img = new Bitmap(new MemoryStream(Res[path]));
                    Images.Add(path, img);
                }
                else
                {
                    Images.Add(path, new Bitmap(1, 1));
                }
            }
            return Images[path];
        }
        /// <summary>
        /// Returns null when the extension check fails or the file is missing.
        /// </summary>
        public static Image OpenImage(string path)
        {
            if (F.IsImageExtention(path) && File.Exists(path))
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // The image keeps reading its stream, so it gets a copy that stays open.
                    MemoryStream ms = new MemoryStream();
                    // Once the using block ends, the FileStream is closed, so the file on disk is
                    // not held open by the returned image.
                    fs.CopyTo(ms);
                    Image img = Image.FromStream(ms);
                    return img;
                }
            }
            else
                return null;
        }
        /// <summary>
        /// On the first call for a .gif path, it creates a GifImage and caches its first frame in
        /// Images. Later calls return a frame chosen from the time elapsed since open, not the
        /// cached one. A path not ending in ".gif" is read straight from Images and must already be
        /// there.
        /// </summary>
        public static Image GetGifImage(string path, DateTime open)
        {
            if (path.EndsWith(".gif"))
            {
                if (GifImage.ContainsKey(path))
                {
                    GifImage g = GifImage[path];
                    return g.GetImage(open);
                }
                GifImage gif = new GifImage(path);
                GifImage.Add(path, gif);
                if(Images.ContainsKey(path))
                Images.Remove(path);
                Images.Add(path, gif.GetNextFrame());
            }
            return Images[path];
        }
        /// <summary>
        /// Like GetImage, but the result is not stored in Images, so each call decodes again. The
        /// exception is data URIs, which still go through UpdateImage. Only the fixed
        /// .png/.jpg/.jpeg/.ico endings, compared case-sensitively, count as image files here.
        /// </summary>
        public static Image GetImageNoCache(string path, bool checkSize)
        {
            if (path.StartsWith("http"))
            {
                return GetWebImage(path);
            }
            string fullName = path.IndexOf(':') == -1 ? CF.Path + "\\" + path : path;
            if (path.StartsWith("data:image/"))
            {


                string mpath = path.Substring(0, 100);
                if (Images.ContainsKey(mpath))
                {
                    return Images[mpath];
                }
                else
                {
                    var ax = Convert.FromBase64String(path.Substring(path.IndexOf(',') + 1));
                    UpdateImage(mpath, ax);
                }
            }
            if (path.EndsWith(".png")||path.EndsWith(".jpg")||path.EndsWith(".jpeg")||path.EndsWith(".ico"))
            {
                if (File.Exists(fullName))
                {
                    return OpenImage(fullName);
                }
                else
                {
                    return new Bitmap(1, 1);
                }
            }
            else if (path.StartsWith("#"))
            {
                var ax = Cal.Run(path);
                if (ax is Image)
                {
                    return (Image)ax;
                }
            }
            return null;
        }
       
        /// <summary>
        /// Scales down to fit a max-by-max box, keeping the aspect ratio; the longer side becomes
        /// max. For example, 2000x1000 with max 500 gives 500x(500*1000/2000) = 500x250, with
        /// integer division. The thumbnail is not cached, and the full-size image stays in Images.
        /// </summary>
        public static Image GetImage(string path, int max)
        {
            Image temp = GetImage(path);
            if (temp.Height > max || temp.Width > max)
            {
                if (temp.Height > temp.Width)
                {
                    return temp.GetThumbnailImage(Math.Min(max * temp.Width / temp.Height, temp.Width), Math.Min(max, temp.Height), null, IntPtr.Zero);
                }
                else
                    return temp.GetThumbnailImage(Math.Min(max, temp.Width), Math.Min(max * temp.Height / temp.Width, temp.Height), null, IntPtr.Zero);
            }
            else
                return temp;
        }

        /// <summary>
        /// Returns the cached entry for the URL at once. On the first request it uses a copy
        /// already in the temp folder if there is one, otherwise a 1x1 placeholder. Either way it
        /// starts an ImageDownload, whose completion handler replaces the entry.
        /// </summary>
        private static Image GetWebImage(string path)
        {

            string fileName = F.ToFileNameUnique(path);
            if (!Images.ContainsKey(fileName) && path.StartsWith("http"))
            {
                string filename = F.DataLocalPath(CF.PathTemp + "\\" + fileName);
                if (File.Exists(filename))
                {
                    Images.Add(fileName, Image.FromFile(filename));
                }
                else
                {

                    Images.Add(fileName, new Bitmap(1, 1));
                }
                // The instance is not kept; the download continues through the WebClient's
                // completion event.
                ImageDownload id = new ImageDownload(path, fileName);
            }
            return Images[fileName];
        }
        /// <summary>
        /// Decodes the bytes and adds or replaces the entry under key. The MemoryStream is left
        /// open on success because the Bitmap may still read from it; it is closed only when
        /// decoding throws. On failure the earlier entry, if any, is left untouched.
        /// </summary>
        public static void UpdateImage(string key, byte[] buffer)
        {

            MemoryStream ms = new MemoryStream(buffer);
            try
            {
                Bitmap bmp = new Bitmap(ms);

                if (!Images.ContainsKey(key))
                {
                    Images.Add(key, bmp);
                }
                else Images[key] = bmp;

            }
            catch { ms.Close(); }
        }
        public static void UpdateImage(string key, Bitmap bmp)
        {

            if (!Images.ContainsKey(key))
            {
                Images.Add(key, bmp);
            }
            else Images[key] = bmp;


        }
        /// <summary>
        /// Returns PNG-encoded bytes for a cached image. If key is not cached yet, it tries to open
        /// key as an image file and caches the result. Returns null when neither works.
        /// </summary>
        public static byte[] GetImageBytes(string key)
        {
            if (!Images.ContainsKey(key) && OpenImage(key) is Image opened)
            {
                Images.Add(key, opened);
            }
            if (Images.ContainsKey(key))
            {
                var ms = new MemoryStream();
                // The lower-cased text returned by F.SubStringRight for "." selects the branch.
                // Both branches produce PNG bytes; jpg/jpeg images are first redrawn onto a new
                // Bitmap of the same size.
                string ext = F.SubStringRight(key, ".").ToLower();
                var img = Images[key];
                switch (ext)
                {
                    case "jpeg":
                    case "jpg":
                        var newBmp = new Bitmap(img.Width, img.Height);
                        Graphics gc = Graphics.FromImage(newBmp);
                        gc.DrawImage(img, 0, 0, img.Width, img.Height);

                        newBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        gc.Dispose();
                        break;
                    default:
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                }


                return ms.ToArray();
            }
            return null;
        }
        /// <summary>
        /// Same encoding as GetImageBytes, but for an image the caller supplies. ext is compared as
        /// given, so "jpg" takes the redraw branch while "JPG" or ".jpg" falls to the default. The
        /// output is PNG either way.
        /// </summary>
        public static byte[] ImageBytes(Image img, string ext)
        {
            var ms = new MemoryStream();
            switch (ext)
            {
                case "jpeg":
                case "jpg":
                    var newBmp = new Bitmap(img.Width, img.Height);
                    Graphics gc = Graphics.FromImage(newBmp);
                    gc.DrawImage(img, 0, 0, img.Width, img.Height);

                    newBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    gc.Dispose();
                    break;
                default:
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    break;
            }

            return ms.ToArray();
        }
        /// <summary>
        /// Returns the image as base64 PNG. On failure it returns a fixed message text instead of
        /// throwing, so callers can only tell failure apart by comparing the string.
        /// </summary>
        public static string ImageToBase64(Image image)
        {
            try
            {
                var ms = new MemoryStream();

                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

                ms.Position = 0;
                var bbb = ms.ToArray();
                string base64 = Convert.ToBase64String(bbb);
                return base64;
            }
            catch
            {
                return "Error converting image to base64!";
            }
        }
        /// <summary>
        /// Creates a Tlog the first time a name is requested and returns that same instance for
        /// every later request with that name.
        /// </summary>
        public static Tlog GetLog(string name)
        {
            if (!_Log.ContainsKey(name))
            {
                Tlog log = new Tlog(name);
                _Log.Add(name, log);
            }
            return _Log[name];
        }
        /// <summary>
        /// Only style.css, script.js and favicon.ico are built in; each is generated once and
        /// stored in Res. A name already in Res is returned from there, whatever put it there; any
        /// other name gives null.
        /// </summary>
        public static byte[] GetWebContent(string name)
        {
            if (!Res.ContainsKey(name))
            {
                //css and js built in

                switch (name)
                {
                    case "style.css":
                        {
                            // Encoding.ASCII turns any non-ASCII character in the resource text
                            // into '?'.
                            Res.Add(name, Encoding.ASCII.GetBytes(F.ReadResource("css").ToString()));
                        }
                        break;
                    case "script.js":
                        {
                            Res.Add(name, Encoding.ASCII.GetBytes(F.ReadResource("js").ToString()));
                        }
                        break;
                    case "favicon.ico":
                        {
                            Image f = F1.MyIcon().ToBitmap();
                            byte[] buffer = (byte[])new ImageConverter().ConvertTo(f, typeof(byte[]));
                            Res.Add(name, buffer);
                        }
                        break;
                    default:
                        return null;
                }
            }
            return Res[name];
        }

       
    }
    /// <summary>
    /// Wraps one multi-frame image and hands out clones of single frames, either stepping through
    /// them or choosing one from elapsed time.
    /// </summary>
    public class GifImage
    {
        private Image gifImage;
        private FrameDimension dimension;
        private int frameCount;
        /// <summary>
        /// Starts at -1 so the first GetNextFrame call lands on frame 0.
        /// </summary>
        private int currentFrame = -1;
        private bool reverse;
        private int step = 1;
        public int delay = 1;
        public int timer = 1;
        public GifImage(string path)
        {
            this.gifImage = Image.FromFile(path);
            //initialize
            this.dimension = new FrameDimension(gifImage.FrameDimensionsList[0]);
            //gets the GUID
            //total frames in the animation
            this.frameCount = gifImage.GetFrameCount(dimension);
            //数组中的第一个字节定义帧之间间隔的 1/100 秒数。 整数中的第二个字节定义帧之间的时间。

            // Get the first,frame delay in the image: 
            PropertyItem frameDelay = gifImage.GetPropertyItem(0x5100);
            // Convert the frame delay from byte[] to int
            delay = Math.Max(1, frameDelay.Value[0] + frameDelay.Value[1] * 256);
        }
        public bool ReverseAtEnd
        {
            //whether the gif should play backwards when it reaches the end
            get
            {
                return reverse;
            }
            set
            {
                reverse = value;
            }
        }
        /// <summary>
        /// Without reverse, frames cycle 0, 1, ..., frameCount-1, then back to 0. On the first
        /// call, -1 + 1 = 0 hits the boundary and is reset to 0.
        /// </summary>
        public Image GetNextFrame()
        {

            currentFrame += step;

            //if the animation reaches a boundary...
            if (currentFrame >= frameCount || currentFrame < 1)
            {
                if (reverse)
                {
                    step *= -1;
                    //reverse the animation
                   
                    currentFrame += step;
                }
                else
                {
                    currentFrame = 0;
                }
            }

            return GetFrame(currentFrame);
        }
        /// <summary>
        /// SelectActiveFrame changes the shared gifImage, so a clone is returned to give the caller
        /// an object that later selections do not change.
        /// </summary>
        public Image GetFrame(int index)
        {
            gifImage.SelectActiveFrame(dimension, index);
            return (Image)gifImage.Clone();
        }

        /// <summary>
        /// The frame is (elapsed ms / (10*delay)) modulo frameCount. For example, delay 10, 2350 ms
        /// elapsed and 4 frames gives 23.5 % 4 = 3.5, so frame 3. The animation stays in step with
        /// a start time the caller keeps, without any state stored here.
        /// </summary>
        public Image GetImage(DateTime open)
        {
            TimeSpan ts = DateTime.Now - open; 
            double waitTime = (ts.TotalMilliseconds / (10 * delay)) % frameCount;
            return GetFrame((int)waitTime);

        }
    }
    /// <summary>
    /// Starts an asynchronous download in its constructor. When it completes, it saves the image
    /// into the CF.PathTemp folder, replaces the Cache.Images entry under Path, raises CalBack and
    /// calls F.F11.Refresh.
    /// </summary>
    public class ImageDownload
    {
        System.Net.WebClient webClient;
       
        private string Url;
        public event EventHandler CalBack;
        public ImageDownload(string url)
        {
            Url = url;
            Uri uri = new Uri(url);
            Path = uri.Segments[uri.Segments.Length - 1];
            webClient = new WebClient();
            webClient.DownloadDataCompleted += new System.Net.DownloadDataCompletedEventHandler(webClient_DownloadDataCompleted);
            webClient.DownloadDataAsync(uri);
        }
        string Path = "";
        public ImageDownload(string url, string path)
        {
            Url = url;
            Uri uri = new Uri(url);
            this.Path = path;
            // Removing before adding keeps exactly one registration of the static callback however
            // many downloads start. Both this callback and SecurityProtocol are process-wide
            // ServicePointManager settings, so they also apply to every other connection in the
            // process.
            ServicePointManager.ServerCertificateValidationCallback -= ValidateRemoteCertificate;
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            webClient = new WebClient();
            webClient.DownloadDataCompleted += new System.Net.DownloadDataCompletedEventHandler(webClient_DownloadDataCompleted);
            webClient.DownloadDataAsync(uri);
        }
        /// <summary>
        /// Reading e.Result throws when the download failed or was cancelled; the catch swallows
        /// that, and the placeholder stays in Images. The cached image is decoded again from
        /// e.Result, not from the disposed temp image. A missing target folder is created before
        /// saving.
        /// </summary>
        private void webClient_DownloadDataCompleted(object sender, System.Net.DownloadDataCompletedEventArgs e)
        {
            try
            {

                string file = F.DataLocalPath(CF.PathTemp + "\\" + Path);
    
                using (var ms = new MemoryStream(e.Result))
                {
                    using (var temp = Image.FromStream(ms))
                    {
                        DirectoryInfo di = new DirectoryInfo(CF.PathTemp);
                        {
                            if (!di.Exists)
                            {
                                di.Create();
                            }
                            temp.Save(file);
                        }
                    }
                    webClient.Dispose();
                }
                
                if (File.Exists(file))
                {
                    Cache.Images.Remove(Path);
                    Cache.Images.Add(Path, Image.FromStream(new MemoryStream(e.Result)));
                    if(CalBack!=null)
                    CalBack(this, null);
                    // F.F11.Refresh runs even when there is no CalBack subscriber; if F.F11 is
                    // null, the resulting exception is swallowed after the callback has run.
                    F.F11.Refresh();
                }
            }
            catch{}
            
        }
        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors; in every other
        /// case it logs the certificate subject and the error, then rejects the connection.
        /// </summary>
        static private bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error) {
            // If the certificate is a valid, signed certificate, return true.
            if (error == System.Net.Security.SslPolicyErrors.None) {
                return true;
            } 

            // If there are errors in the certificate chain, look at each error to determine the cause.
            Console.WriteLine("X509Certificate [{0}] Policy Error: '{1}'",
                cert.Subject,
                error.ToString());

            return false;
        }
    }
    public class FWrap
    {
        public Type FF;
    }
    /// <summary>
    /// Matches pixels whose red value lies within e of r; coordinates and the other channels are
    /// ignored.
    /// </summary>
    public class ImageMarkRed:ImageMark
    {
        int r, e;
        /// <summary>
        /// "200,10" sets r=200 and e=10, so Checked accepts red values from 190 to 210. A single
        /// number sets only r and leaves e as it was, which is 0 at first, so only an exact match
        /// passes. Non-numeric input makes int.Parse throw.
        /// </summary>
        public override void  Set(string content)
        {
 	        var ss=content.Trim().Split(',');
            if(ss.Length==2)
            {
                r = int.Parse(ss[0]);
                e = int.Parse(ss[1]);
            }
            else
                r = int.Parse(content.Trim());
        }
        public override bool Checked(int x, int y, byte red, byte green, byte blue, byte alpha)
        {
            return r - e <= red && r + e >= red;
        }
        
    }
    /// <summary>
    /// 这是数据脚本文件
    /// </summary>
    public class BData:Obj
    {
        public string Status
        {
            get { return _Status; }
        }

        string _Status = "";
        string _FileName = "";
        public List<int> StartAt = new List<int>();
        public Dictionary<string, int> DicIndex = new Dictionary<string, int>();
        System.IO.FileStream fs;
        System.IO.BinaryReader br;
        System.IO.BinaryWriter bw;
        private int fileLength;
        /// <summary>
        /// Inial opens or creates the file, then Scan builds StartAt, DicIndex and Field from its
        /// contents; the streams stay open afterwards.
        /// </summary>
        public BData(string fileName) {
            this._FileName = Cache.ToFullFileName(fileName); 
            Inial(_FileName);
            Scan();
        }
        /// <summary>
        /// Does nothing while _Status is "Write". Otherwise it reuses fs if it is still set, or
        /// opens the file, and wraps it in a fresh reader and writer.
        /// </summary>
        private void Open()
        {
            if (_Status == "Write")
                return;

            if(fs!=null)
            {
                var can=fs.CanRead;
            }
            if (fs == null)
                fs = new System.IO.FileStream(_FileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
            br = new System.IO.BinaryReader(fs);
            bw = new System.IO.BinaryWriter(fs);
            _Status = "Write";
        }
        /// <summary>
        /// FileMode.Create truncates an existing file, so this is used only when the file does not
        /// exist yet.
        /// </summary>
        private void OpenCreate()
        {
            fs = new System.IO.FileStream(_FileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
            br = new System.IO.BinaryReader(fs);
            bw = new System.IO.BinaryWriter(fs);
            _Status = "Write";
        }
        /// <summary>
        /// Closing the BinaryReader also closes the underlying FileStream. Setting fs to null and
        /// clearing _Status makes the next Open reopen the file from disk.
        /// </summary>
        private void Close()
        {
            br.Close();
            if (bw != null)
                bw.Close();
            if (fs != null)
                fs.Close();
            fs = null;
            _Status = "";
        }
        /// <summary>
        /// Stores the path, opens or creates the file, and records its length. The length is held
        /// as an int and updated by Add, and Scan, GetBase and GetAll rely on it.
        /// </summary>
        private void Inial(string fileName)
        {
            _FileName = fileName;
            if(System.IO.File.Exists(_FileName))
            {
                Open();
                fileLength = (int)br.BaseStream.Length;
            }
            
            else
            {
                OpenCreate();
                fileLength = (int)fs.Length;
            }
        }
        /// <summary>
        /// Rebuilds every index from the start of the file. Each char is read one at a time, and z
        /// also counts bytes, which matches because records are written as ASCII, one byte per
        /// character. Example: "a=1\r\nb=2\r\n" (10 bytes) gives StartAt [0, 5, 10], then the
        /// trailing 10 is removed, leaving [0, 5]; DicIndex is a→0, b→1.
        /// </summary>
        private void Scan()
        {
            Open();
            br.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            StartAt.Clear();
            this.DicIndex.Clear();

            this.Field.Clear();
            this.StartAt.Add(0);
            if (this.fileLength == 0)
                return;

            string status = "";
            string key = "";
            int indexPointer = 0;
            for (int z = 0; z < this.fileLength; z++)
            {
                char ch = br.ReadChar();

                if (ch == '\n')
                {
                    // The '\r' before '\n' stays in status, but GetKey and GetObject trim it away.
                    // Lines blanked by ClearAt have an empty key and are skipped. indexPointer
                    // still advances for them, so line numbers stay aligned with StartAt. When a
                    // key repeats, its first line wins.
                    key = GetKey(status);
                    if (key.Length > 0 && !DicIndex.ContainsKey(key))
                    {
                        DicIndex.Add(key, indexPointer);
                        this.Field.SetValue(key,GetObject(status));
                    }
                    this.StartAt.Add(z + 1);
                    status = "";
                    indexPointer++;
                }
                else
                {
                    status += ch;
                }
                
            }
            // Handles a last line that has no trailing newline.
            if (status.Length > 0)
            {
                key = GetKey(status);
                if (!DicIndex.ContainsKey(key))
                {
                    DicIndex.Add(key, indexPointer);
                    this.Field.SetValue(key, GetObject(status));
                }
            }
            // An offset equal to the file length points past the last line, so it is dropped. That
            // way StartAt holds one entry per existing line, and Add can append the next offset.
            if (this.StartAt[this.StartAt.Count - 1]==fileLength)
                this.StartAt.RemoveAt(StartAt.Count - 1);
        }
        /// <summary>
        /// Appends a new record and returns its line number, or -1 if the key already exists.
        /// StartAt already holds 0 for the first line, so an offset is added only when the file is
        /// not empty. The content is written as given, followed by CR LF, and the streams are
        /// closed afterwards.
        /// </summary>
        private int Add(string content)
        {
            string key = GetKey(content);
            
            if (DicIndex.ContainsKey(key))
                return -1;
            Open();
            bw.Seek(0, System.IO.SeekOrigin.End);
            if(fileLength!=0)
                StartAt.Add((int)bw.BaseStream.Position);
            
            bw.Write(System.Text.Encoding.ASCII.GetBytes(content));
            bw.Write((byte)13);
            bw.Write((byte)10);
             fileLength =(int) fs.Length;
            DicIndex.Add(key, StartAt.Count - 1);
           
            Close();
            return StartAt.Count - 1;
        }
        private int Count()
        {
            return DicIndex.Count;
        }
        /// <summary>
        /// Updates the in-memory value first, then rewrites the line on disk. Returns 0 for an
        /// existing key, or the result of Add for a new key: the new line number, or -1.
        /// </summary>
        private int Set(string content)
        {
            string key = GetKey(content);
            this.Field.SetValue(key, GetObject(content));
           
            if (DicIndex.ContainsKey(key))
            {
                this.Update(key, content);
                return 0;
            }
            else
            {
                return Add(content);
            }
            
        }
        private string GetBase(int index)
        {
            Open();
            if (index < 0)
                index += Count();
            if (index >= 0 && index < StartAt.Count)
            {
                int start = StartAt[index];
                br.BaseStream.Seek(start, System.IO.SeekOrigin.Begin);
                string content = "";
                char ch = start < fileLength ? br.ReadChar() : '\n';
                while (start < fileLength&&ch!='\r'&&ch!='\n') 
                {
                    content +=ch;
                    ch = ++start < fileLength ? br.ReadChar() : '\n';
                }
                return content;
            }
            return "";
        }
        private string Get(int index)
        {
            
            return Decode(GetBase(index));
        }
        /// <summary>
        /// A null value deletes the key: its line is blanked on disk and dropped from both indexes,
        /// but the bytes stay until Pack. Any other value is stored as "name=" plus
        /// F.ToSaveString(value).
        /// </summary>
        public override void SetValue(string name, object value)
        {
            if (value == null)
            {
                if (this.DicIndex.ContainsKey(name))
                {
                    this.ClearAt(DicIndex[name]);
                    DicIndex.Remove(name);
                    this.Field.Remove(name);
                }
            }
            else
            {
                string content = name + "=" + F.ToSaveString(value);
                Set(content);
            }
        }
        /// <summary>
        /// Returns the cached value when present. Otherwise it reads and decodes the line from
        /// disk, evaluates it, caches it in Field and returns it. An unknown name gives null.
        /// </summary>
        public override object GetValue(string name)
        {
            if (Field.ContainsKey(name))
                return Field.GetValue(name);
            else
            {
                if (this.DicIndex.ContainsKey(name))
                {
                    string content=Get(DicIndex[name]);
                    this.Field.SetValue(GetKey(content),GetObject(content));
                    return Field.GetValue(name);
                }
                else return null;
            }
            
        }
        /// <summary>
        /// Reads the first fileLength bytes as ASCII and decodes escapes; the result is the whole
        /// file as one string.
        /// </summary>
        private string GetAll()
        {
            Open();
            this.br.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer=new byte[fileLength];
            br.BaseStream.Read(buffer,0,fileLength);
            
            return this.Decode(System.Text.Encoding.ASCII.GetString(buffer));
        }
        /// <summary>
        /// Joins the values of every indexed key, not the keys themselves, each followed by CRLF; a
        /// null value adds an empty line.
        /// </summary>
        private string All()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string,int> pair in DicIndex)
            {
                sb.Append(this.GetValue(pair.Key)+"\r\n");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Writes the encoded content over line index only when it fits, padding with spaces to the
        /// old length. For example, replacing the 11-character "name=abcdef" with "name=x" writes
        /// "name=x" plus five spaces. Longer content writes nothing and returns false.
        /// </summary>
        private bool UpdateAt(int index, string content)
        {
            
            string temp = GetBase(index);
            content = Encode(content);
            if (temp.Length >= content.Length)
            {
                content = content.PadRight(temp.Length, ' ');
                Open();
                bw.Seek(StartAt[index], System.IO.SeekOrigin.Begin);
                bw.Write(System.Text.Encoding.ASCII.GetBytes(content));
                Close();
                return true;
            }

            return false;
        }
        /// <summary>
        /// Rewrites an existing record whose key matches key. If the new text fits, it overwrites
        /// the line in place, padded with spaces. If not, it blanks the old line, drops its index
        /// entry and appends the text as a new line. It returns false both when it rejects the
        /// input and when it moves the record.
        /// </summary>
        private bool Update(string key, string content)
        {
            if (!DicIndex.ContainsKey(key))
                return false;
            string strTemp = GetKey(content);
            if (strTemp != key)
                return false;
            int index = DicIndex[key];
            string temp = GetBase(index);
            if (temp.Length >= content.Length)
            {
                // The padding spaces come back as trailing spaces when the line is read, and the
                // Trim calls in GetKey and GetObject drop them, so the stored value does not
                // change.
                content = content.PadRight(temp.Length, ' ');
                
                Open();
                bw.Seek(StartAt[index], System.IO.SeekOrigin.Begin);
                bw.Write(System.Text.Encoding.ASCII.GetBytes(content));
                Close();
                return true;
            }
            this.ClearAt(index);
            this.DicIndex.Remove(key);
            Add(content);
            return false;
        }
        /// <summary>
        /// Overwrites the line with the same number of spaces, so every later line keeps its byte
        /// offset and StartAt stays valid. Scan later sees an empty key there and skips it.
        /// </summary>
        private bool ClearAt(int index)
        {
            string temp = GetBase(index);
            
            string blanks = "".PadRight(temp.Length, ' ');
            Open();

            bw.Seek(StartAt[index], System.IO.SeekOrigin.Begin);
            bw.Write(System.Text.Encoding.ASCII.GetBytes(blanks));
            Close();

            return true;
        }
        /// <summary>
        /// Deletes the file and starts again with an empty one. If the file is already gone, the
        /// indexes are left as they are.
        /// </summary>
        private bool ClearAll()
        {
            Close();
            if (System.IO.File.Exists(this._FileName))
            {
                System.IO.File.Delete(this._FileName);
                Inial(_FileName);
                Scan();
            }
            return true;
        }
        /// <summary>
        /// 把空格清楚
        /// </summary>
        /// <returns></returns>
        public bool Pack()
        {
            string newFileName = this._FileName + ".temp";
            if (System.IO.File.Exists(newFileName))
                System.IO.File.Delete(newFileName);
            var fs = new System.IO.FileStream(newFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            var bw = new System.IO.BinaryWriter(fs);
            foreach (string key in this.Field.Keys)
            {
                string content = key + "=" + F.ToSaveString(GetValue(key));
                bw.Write(System.Text.Encoding.ASCII.GetBytes(content));

                bw.Write((byte)13);
                bw.Write((byte)10);
            }
            
            bw.Close();
            fs.Close();
            Close();
            System.IO.File.Delete(this._FileName);
            System.IO.File.Move(newFileName, this._FileName);
            Inial(_FileName);
            Scan();
            return true;
        }
        /// <summary>
        /// Returns the trimmed text before the first '=', e.g. "  a = 1" gives "a". Content with no
        /// '=', or with '=' at position 0, gives "".
        /// </summary>
        private string GetKey(string content)
        {
            int pt = content.IndexOf('=');
            if(pt>0)
                return content.Substring(0,pt).Trim();
            return "";
        }
        /// <summary>
        /// Evaluates the trimmed text after the first '=' with Cal.Eval; returns null under the
        /// same conditions in which GetKey returns "".
        /// </summary>
        private object GetObject(string content)
        {
            int pt = content.IndexOf('=');
            if (pt > 0)
            {
                string content1 = content.Substring(pt + 1).Trim();
               
                return Cal.Eval(content1);
            }
            
            return null;
        }
        private string Encode(string content)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < content.Length; i++)
            {
                switch (content[i])
	            {
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    default:
                        if (content[i] > 127 || content[i] < 14)
                        {
                            sb.Append("\\u" + ((int)content[i]).ToString("X").PadLeft(4, '0'));
                        }
                        else
                            sb.Append(content[i]);
                        break;
	            }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Reverses Encode. An unknown escape such as "\q" drops the backslash and keeps the next
        /// character, because i is not advanced and the loop then appends that character normally.
        /// Near the end of the string only \r, \n and \\ are decoded, and a lone trailing backslash
        /// is dropped.
        /// </summary>
        private string Decode(string content)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < content.Length; i++)
            {
                if (content[i] == '\\')
                {
                    if (i < content.Length - 4)
                    {
                        switch (content[i + 1])
                        {
                            case 'u':
                                
                                string code = content.Substring(i + 2, 4);
                                sb.Append((char)int.Parse(code, System.Globalization.NumberStyles.HexNumber));
                                i += 5;
                                break;
                            case 'r':
                                sb.Append('\r');
                                i++;
                                break;
                            case 'n':
                                sb.Append('\n');
                                i++;
                                break;
                            case '\\':
                                sb.Append('\\');
                                i++;
                                break;

                            default:
                                break;
                        }
                        continue;
                    }
                    else if (i < content.Length - 1)
                    {
                        switch (content[i + 1])
                        {
                            case 'n':
                                sb.Append('\n');
                                i++;
                                break;
                            case '\\':
                                sb.Append('\\');
                                i++;
                                break;
                            case 'r':
                                sb.Append('\r');
                                i++;
                                break;

                            default:
                                break;
                        }
                    }
                }
                else
                    sb.Append(content[i]);
            }
            return sb.ToString();
        }
    }
}

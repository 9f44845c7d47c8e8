// System
using System;
using System.IO;
// System.Net
using System.Net;
// System.Net.Security
using System.Net.Security;
// System.Text
using System.Text;
// System.Drawing
using System.Drawing;
// System.Security.Cryptography.X509Certificates
using System.Security.Cryptography.X509Certificates;
namespace Calnodex {
 /// <summary>
 /// Wraps WebClient to fetch or post data over HTTP(S), either synchronously, returning bytes,
 /// text, a cached image or a cached file, or asynchronously through a HttpClientHandle callback.
 /// Each call replaces the shared webClient, Url and Path fields, so one instance should run one
 /// request at a time. The async GetData overloads and POSTData(url, filename, onCompleted) route
 /// completion through webClient_GetDataCompleted, which stores Data, sets Mode, calls CallBack and
 /// updates the Job tracker when one exists. Certificate checking is process-wide through
 /// ServicePointManager, hooked in the constructor.
 /// </summary>
 public class HttpClient {
  /// <summary>
  /// Replaced on every request, so Dispose only releases the client from the most recent call.
  /// </summary>
  public WebClient webClient;
  public String Url;
  public String Path = "";
  public String FileName = "";
  public String Query = "";
  HttpClientHandle CallBack;
  public Int32 Mode;
  public byte[] Data;
  public Boolean Silent;
  public MyJob Job;
  public HttpClient() {
// Accept self-signed certificates
      ServicePointManager.ServerCertificateValidationCallback -=  ValidateRemoteCertificate;
      // Removing before adding keeps a single registration of the static validator however many
      // instances are built.
      ServicePointManager.ServerCertificateValidationCallback +=  ValidateRemoteCertificate;
// SSL/ TLS protocols
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
  }
  /// <summary>
  /// A MyJob is registered before the download starts, and its Status becomes 1 once the async call
  /// is queued; if setup throws, the job gets Status 4 and is unregistered, and CallBack is not
  /// invoked.
  /// </summary>
  public void GetData(String url , HttpClientHandle onCompleted) {
   Url = url;
   CallBack = onCompleted;
   try {
    Uri uri = new Uri(url);
    Path = uri.Segments[uri.Segments.Length -1];
    webClient = new WebClient();
    Job = new MyJob();
    Job.Target = this;
    Job.Register();
    Job.Info = FileName;
    webClient.DownloadDataCompleted += webClient_GetDataCompleted;
    // Silent must be set before calling GetData, since it only decides whether the progress
    // handler is attached.
    if (Silent == false)
     webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
    webClient.DownloadDataAsync(uri);
    Job.Status = 1;
   } catch ( Exception e) {
    if (Job != null) {
     Job.Status = 4;
     Job.UnRegister();
    }
    F.Notify("Download Error "+Path+" "+e.Message);
   }
  }
  /// <summary>
  /// Credentials go out as custom "Authen" and "Password" request headers, not HTTP authentication.
  /// No Job is created here, so the handlers touch whatever Job this instance last held, if any.
  /// </summary>
  public void GetDataAuthen(String url , HttpClientHandle onCompleted,  String username, String password) {
   Url = url;
   CallBack = onCompleted;
   try {
    Uri uri = new Uri(url);
    Path = uri.Segments[uri.Segments.Length -1];
    webClient = new WebClient();
    webClient.Headers.Add("Authen",username);
    webClient.Headers.Add("Password",password);
    webClient.DownloadDataCompleted += webClient_GetDataCompleted;
    webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
    webClient.DownloadDataAsync(uri);
   } catch ( Exception e) {
    F.Notify("Download Error "+Path+" "+e.Message);
   }
  }
  public void GetData(String url , HttpClientHandle onCompleted, String username, String password) {
   Url = url;
   CallBack = onCompleted;
   try {
    Uri uri = new Uri(url);
    Path = uri.Segments[uri.Segments.Length -1];
    webClient = new WebClient();
    // NetworkCredential is only sent when the server issues an authentication challenge.
    webClient.Credentials = new NetworkCredential(username, password);
    webClient.DownloadDataCompleted += webClient_GetDataCompleted;
    webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
    webClient.DownloadDataAsync(uri);
   } catch ( Exception e) {
    F.Notify("Download Error "+Path+" "+e.Message);
   }
  }
  /// <summary>
  /// Blocking download; any failure is swallowed and yields null.
  /// </summary>
  public byte[] GetBytes(String url) {
   Url = url;
   Uri uri = new Uri(url);
   ServicePointManager.ServerCertificateValidationCallback -= ValidateRemoteCertificate;
   ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
   Path = uri.Segments[uri.Segments.Length -1];
   webClient = new WebClient();
   byte[] data = null;
   try {
    data = webClient.DownloadData(uri);
   } catch {}
   return data;
  }
  public String GetText(String url) {
   Url = url;
   Uri uri = new Uri(url);
   Path = uri.Segments[uri.Segments.Length -1];
   webClient = new WebClient();
   webClient.Encoding = Encoding.UTF8;
   try {
    byte[] data = webClient.DownloadData(uri);
    bool isgzip = false;
    // Any response header value containing "gzip" marks the body as compressed, and it is then
    // expanded by F.DeCompress before UTF-8 decoding.
    for (int p = 0; p < webClient.ResponseHeaders.Count; p++) {
     String vv = webClient.ResponseHeaders[p].ToString();
     if (vv.IndexOf("gzip") >= 0) isgzip = true;
    }
    if (isgzip) data = F.DeCompress(data);
    String s = webClient.Encoding.GetString(data);
    return s;
   } catch {
    return null;
   }
  }
  public Image GetImage(String url) {
   Url = url;
   Uri uri = new Uri(url);
   Path = uri.Segments[uri.Segments.Length -1];
   webClient = new WebClient();
   try {
    byte[] data = webClient.DownloadData(uri);
    // Saved under CF.Path\Web\ using the last URL segment as the file name.
    String p = CF.Path+"\\Web\\"+Path;
    using (MemoryStream s = new MemoryStream(data)) {
     using (Image image = Image.FromStream(s)) {
      DirectoryInfo dir = new DirectoryInfo(CF.Path + "\\Web");
      if (!dir.Exists) dir.Create();
      image.Save(p);
     }
     webClient.Dispose();
    }
    // Image.FromStream needs its stream to stay open for the image's lifetime, so the cached copy
    // gets a fresh, undisposed MemoryStream; Remove before Add replaces any entry with the same
    // key.
    if (File.Exists(p)) {
     Cache.Images.Remove(Path);
     Cache.Images.Add(Path, Image.FromStream(new MemoryStream(data)));
    }
   } catch {
   }
   // The downloaded image is reached through Cache.Images keyed by Path; this method itself
   // returns null.
   return null;
  }
  public ObjIO GetFile(String url) {
   Url = url;
   Uri uri = new Uri(url);
   Path = uri.Segments[uri.Segments.Length -1];
   webClient = new WebClient();
   try {
    byte[] data = webClient.DownloadData(uri);
    String p = CF.Path+"\\Web\\"+Path;
    using (MemoryStream s = new MemoryStream(data)) {
     DirectoryInfo dir = new DirectoryInfo(CF.Path + "\\Web");
     if (!dir.Exists) dir.Create();
     // The raw bytes are written as-is, then reopened through Cache with the path relative to
     // CF.Path.
     File.WriteAllBytes(p,data);
     return Cache.GetFile("Web\\" + Path);
    }
   } catch {}
   return null;
  }
  /// <summary>
  /// Async variant without Job tracking; the callback gets null when the download failed or was
  /// cancelled.
  /// </summary>
  public void GetBytes(String url , HttpClientHandle onCompleted) {
   Url = url;
   CallBack = onCompleted;
   Uri uri = new Uri(url);
   Path = uri.Segments[uri.Segments.Length -1];
   webClient = new WebClient();
   try {
    webClient.DownloadDataCompleted += webClient_DownloadDataCompleted;
    webClient.DownloadDataAsync(uri);
   } catch {}
  }
  public void POSTData(String url , String filename , HttpClientHandle onCompleted) {
   Url = url;
   CallBack = onCompleted;
   try {
    Uri uri = new Uri(url);
    Path = uri.Segments[uri.Segments.Length -1];
    webClient = new WebClient();
    webClient.DownloadDataCompleted += webClient_GetDataCompleted;
    webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
    webClient.DownloadDataAsync(uri);
   } catch ( Exception e) {
    F.Notify("Download Error "+Path+" "+e.Message);
   }
  }
  /// <summary>
  /// header must be one "Name: value" string. The file is read fully and closed before UploadData
  /// posts it, and the response is decoded as UTF-8.
  /// </summary>
  public Object POSTFile(String url ,  String header , String filename) {
   try {
    webClient = new WebClient();
    webClient.Headers.Add(header);
    ObjIO io = Cache.GetFile(filename);
    byte[] data = io.ReadAllByte();
    io.Close();
    byte[] response = webClient.UploadData(url, data);
    String t = Encoding.UTF8.GetString(response);
    return t;
   }
   catch ( Exception e) {
    F.Notify("Download Error "+Path+" "+e.Message);
   }
   return null;
  }
  public Object POSTData(String url, String headers , string postdata, string cookies) {
   try {
    webClient = new WebClient();
    // Splitting on '\n' and trimming '\r' accepts both LF and CRLF header blocks; empty lines are
    // skipped.
    string[] s = headers.Split('\n');
    foreach(string item in s) {
     if (item.Length > 0) webClient.Headers.Add(item.TrimEnd('\r'));
    }
    webClient.Headers.Add("Content-Type: application/x-www-form-urlencoded");
    if (cookies.Length > 0) webClient.Headers.Add("Cookie: " + cookies);
    StringBuilder s2 = new StringBuilder();
    // Only values are escaped: "a=1 2&b" becomes "a=1%202&". Pairs with no '=' or an empty name (p
    // == 0) are dropped, and the trailing '&' stays because TrimEnd only removes whitespace.
    string[] arr = postdata.Split('&');
    foreach(string item in arr) {
     int p = item.IndexOf('=');
     if (p > 0) {
      String left = item.Substring(0 , p);
      String right = item.Substring(p+1);
      s2.Append(left + "=" + Uri.EscapeDataString(right) + "&");
     }
    }
    byte[] response = webClient.UploadData(url, "POST", Encoding.ASCII.GetBytes(s2.ToString().TrimEnd()));
    String t = Encoding.UTF8.GetString(response);
    return t;
   }
   catch ( Exception e) {
    F.Notify("Download Error "+Path+" "+e.Message);
   }
   return null;
  }
  void webClient_GetDataCompleted(Object sender, DownloadDataCompletedEventArgs e) {
   try {
    // e.Result throws when the download failed or was cancelled, sending control to the catch
    // block.
    Data = e.Result;
    Console.WriteLine(webClient.ResponseHeaders);
    if (Job != null) Job.Status = 2;
    // Mode is 1 only for bodies over 50 bytes whose first two or four bytes match one of the fixed
    // signatures; otherwise 0.
    if (Data != null && Data.Length > 50 ) {
     if (F.BytesEqual(Data, new byte[2] {77,90} ,0) || F.BytesEqual(Data, new byte[4] {82,73,70,70} ,0)) Mode = 1; else Mode = 0;
    }
    else Mode = 0;
    // CallBack runs before the job is unregistered, so the job stays listed while the caller
    // handles the data.
    if (CallBack != null) CallBack(this, e.Result);
    if (Job != null) Job.UnRegister();
   }
   catch ( Exception ex) {
    F.DialogLock = false;
    F.Notify("Download Error "+FileName+" "+(ex.InnerException ?? ex).Message);
    if (Job != null) { Job.Status = 4; Job.UnRegister(); }
    // CallBack gets null only for a failed or cancelled transfer; if CallBack itself threw, it is
    // not called a second time.
    if ((e.Error != null || e.Cancelled) && CallBack != null) CallBack(this, null);
   }
  }
  void webClient_DownloadDataCompleted(Object sender, DownloadDataCompletedEventArgs e) {
   if (CallBack != null) CallBack(this, (e.Error == null && !e.Cancelled) ? e.Result : null);
  }
  /// <summary>
  /// Returns true only when there are no policy errors; any other result is logged with the
  /// certificate subject and the connection is refused.
  /// </summary>
  static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error) {
   if (error == SslPolicyErrors.None) return true;
   Console.WriteLine("X509Certificate [{0}] Policy Error: '{1}'",
   cert.Subject,
   error.ToString());
   return false;
  }
  void webClient_DownloadProgressChanged(Object sender, DownloadProgressChangedEventArgs e) {
   if (Job != null) Job.Percent = e.ProgressPercentage;
  }
  public void Dispose() {
   if (webClient != null) webClient.Dispose();
  }
 }
}

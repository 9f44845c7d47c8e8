/*
 * Uploads an audio file to an online speech recognizer and prints the reply to the console. Test
 * sets the certificate callback and TLS versions, then streams the file into a chunked POST set up
 * by ConfigureRequest. It reads the response, decompresses it with GZip and prints it. Any
 * failure while getting or reading the response is printed as its message.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;

namespace Calnodex
{
    public class TestVoice
    {
        public void Test(string filename)
        {
            using (FileStream fileStream = new FileStream(@filename, FileMode.Open))
            {
                string url = CF.RecognizeUrl + "?output=json&lang=en-us&key=YOUR_API_KEY&client=chromium&maxresults=6&pfilter=2";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@url);
                ConfigureRequest(request);
                // GetRequestStream opens the connection, so the callback and TLS versions are set first.
                ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

                // CopyStream pushes the whole file before the response is requested; with
                // SendChunked the length need not be known in advance.
                Stream requestStream = request.GetRequestStream();
                CopyStream(fileStream, requestStream);
                // Closing sends the last, empty chunk; Mono's GetResponse would wait for it.
                requestStream.Close();
                try
                {
                    using (WebResponse response = request.GetResponse())
                    {

                        using (Stream resStream = response.GetResponseStream())
                        {
                            using (GZipStream gzipStream = new GZipStream(resStream, CompressionMode.Decompress))
                            {
                                using (StreamReader reader = new StreamReader(gzipStream))
                                {
                                    String responseFromServer = reader.ReadToEnd();
                                    Console.WriteLine(responseFromServer);
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc.Message);
                }
            }
        }

        public void Test2(string filename)
        {
            WebClient w = new WebClient();
        }

        private void CopyStream(FileStream fileStream, Stream requestStream)
        {
            // Copies in 32 KB blocks until Read returns 0 at end of file.
            byte[] buffer = new byte[32768];
            int read;

            while ((read = fileStream.Read(@buffer, 0, @buffer.Length)) > 0)
            {
                requestStream.@Write(@buffer, 0, read);
            }
        }
        private void ConfigureRequest(HttpWebRequest request)
        {
            request.KeepAlive = true;
            // Chunked transfer sends the body without a Content-Length; the content type declares
            // FLAC audio at 24000 Hz.
            request.SendChunked = true;
            request.ContentType = @"audio/x-flac; rate=24000";

            request.UserAgent = @"Mozilla/5.0 (Windows NT 6.2; WOW64) AppleWebKit/535.2 (KHTML, like Gecko) Chrome/15.0.874.121 Safari/535.2";

            request.Method = @"POST";
        }

        /// <summary>
        /// Accepts a certificate only when there are no policy errors; otherwise it logs the
        /// subject and the error and rejects the connection. Test removes it before adding it, so
        /// it is registered once.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (error == SslPolicyErrors.None)
            {
                return true;
            }

            Console.WriteLine(@"X509Certificate [{0}] Policy Error: '{1}'", cert.Subject, error.ToString());

            return false;
        }


    }
}

/*
 * F's members that reach online services: text-to-speech (the translate_tts call, answering MP3;
 * CF.VoiceUrl), speech recognition (the speech-api/v2/recognize call, a FLAC upload answered by
 * gzip-compressed JSON lines; CF.RecognizeUrl), an encyclopedia's page summary (CF.WikiUrl), and
 * the FLAC file the recognition upload takes (made by Debian's ffmpeg). On this machine the
 * settings point at the stand-ins in stubs/.
 */
namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// Speaks the text in the language ("vi", "en-US", ...) through the text-to-speech service
        /// and plays it with PlayMp3File.
        /// </summary>
        public static void GoogleVoice(string text, string lang)
        {
            byte[] voice = ServiceVoice(text, lang);
            string mp3 = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calnodex-voice-" + System.Guid.NewGuid().ToString("N") + ".mp3");
            System.IO.File.WriteAllBytes(mp3, voice);
            try
            {
                PlayMp3File(mp3);
            }
            finally
            {
                // PlayMp3File has decoded the file into a WAV of its own.
                System.IO.File.Delete(mp3);
            }
        }

        /// <summary>
        /// The Vietnamese text spoken, as MP3 bytes from the text-to-speech service.
        /// </summary>
        public static byte[] GoogleVoiceBytes(string text)
        {
            return ServiceVoice(text, "vi");
        }

        /// <summary>
        /// The English text spoken, as MP3 bytes from the text-to-speech service.
        /// </summary>
        public static byte[] GoogleVoiceBytesEn(string text)
        {
            return ServiceVoice(text, "en");
        }

        /// <summary>
        /// The Vietnamese speech of a FLAC file (AudioRecord's recording, made by F.FLAC) as text,
        /// through the speech recognition service: the first transcript of its final result, or
        /// "" when it heard nothing.
        /// </summary>
        public static object GoogleRecognize(string file)
        {
            byte[] audio = System.IO.File.ReadAllBytes(MediaLocalPath(file));
            // A FLAC stream's STREAMINFO holds the sample rate in the 20 bits from byte 18.
            int rate = 8000;
            if (audio.Length > 21 && audio[0] == 'f' && audio[1] == 'L' && audio[2] == 'a' && audio[3] == 'C')
            {
                rate = (audio[18] << 12) | (audio[19] << 4) | (audio[20] >> 4);
            }
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(CF.RecognizeUrl + "?output=json&lang=vi-VN&maxresults=1&pfilter=0");
            request.Method = "POST";
            request.ContentType = "audio/x-flac; rate=" + rate;
            request.ContentLength = audio.Length;
            using (System.IO.Stream body = request.GetRequestStream())
            {
                body.Write(audio, 0, audio.Length);
            }
            byte[] data;
            bool gzip;
            using (System.Net.WebResponse response = request.GetResponse())
            using (System.IO.Stream rs = response.GetResponseStream())
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                rs.CopyTo(ms);
                data = ms.ToArray();
                gzip = (response.Headers["Content-Encoding"] ?? "").ToLower().Contains("gzip");
            }
            if (gzip)
            {
                data = DeCompress(data);
            }
            // One JSON object a line; the first holding a result carries the transcripts.
            foreach (string line in System.Text.Encoding.UTF8.GetString(data).Split('\n'))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                int at = 0;
                System.Collections.Generic.Dictionary<string, object> reply = MediaJsonValue(line, ref at) as System.Collections.Generic.Dictionary<string, object>;
                object results;
                if (reply == null || !reply.TryGetValue("result", out results))
                {
                    continue;
                }
                foreach (object r in (System.Collections.Generic.List<object>)results)
                {
                    System.Collections.Generic.Dictionary<string, object> result = r as System.Collections.Generic.Dictionary<string, object>;
                    object alternatives;
                    if (result == null || !result.TryGetValue("alternative", out alternatives))
                    {
                        continue;
                    }
                    foreach (object a in (System.Collections.Generic.List<object>)alternatives)
                    {
                        System.Collections.Generic.Dictionary<string, object> alternative = a as System.Collections.Generic.Dictionary<string, object>;
                        object transcript;
                        if (alternative != null && alternative.TryGetValue("transcript", out transcript) && transcript is string)
                        {
                            return transcript;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The first paragraph of the encyclopedia's page on the word in the language ("vi", "en"),
        /// or "404" when there is no such page.
        /// </summary>
        public static string Wiki(string word, string lang)
        {
            string url = CF.WikiUrl.Replace("{lang}", lang) + System.Uri.EscapeDataString(word.Trim().Replace(' ', '_'));
            string reply;
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                try
                {
                    reply = wc.DownloadString(url);
                }
                catch (System.Net.WebException e)
                {
                    System.Net.HttpWebResponse response = e.Response as System.Net.HttpWebResponse;
                    if (response != null && response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        return "404";
                    }
                    throw;
                }
            }
            int at = 0;
            System.Collections.Generic.Dictionary<string, object> page = MediaJsonValue(reply, ref at) as System.Collections.Generic.Dictionary<string, object>;
            object extract;
            if (page == null || !page.TryGetValue("extract", out extract) || !(extract is string))
            {
                return "404";
            }
            return (string)extract;
        }

        /// <summary>
        /// Encodes a sound file (a WAV recording, or any sound ffmpeg reads) as FLAC beside it, under
        /// the same name with the extension .flac, with Debian's ffmpeg; gives the FLAC file's name.
        /// </summary>
        public static string FLAC(string file)
        {
            string source = MediaLocalPath(file);
            string flac = ReplaceExt(source, ".flac");
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("ffmpeg", "-nostdin -v error -y -i " + MediaQuote(source) + " -f flac " + MediaQuote(flac));
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(info))
            {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new System.IO.IOException("ffmpeg could not make " + flac + ": " + error);
                }
            }
            return flac;
        }

        // The text spoken in the language, as MP3 bytes from the text-to-speech service.
        static byte[] ServiceVoice(string text, string lang)
        {
            string url = CF.VoiceUrl + "?ie=UTF-8&client=tw-ob&tl=" + System.Uri.EscapeDataString(lang) + "&q=" + System.Uri.EscapeDataString(text);
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                return wc.DownloadData(url);
            }
        }
    }
}

/*
 * F's media members: a still frame of a video and a video player (Debian's ffmpeg and ffplay),
 * MP3 playback (decoded by the NLayer package, played through Audio.NativeMethods.PlaySound like a
 * WAV file), text translation through the web service named by CF.TranslateUrl, and the number
 * words that voice answers read digits with.
 */
namespace Calnodex
{
    public static partial class F
    {
        // How long ffmpeg may take to hand over one frame, in milliseconds.
        static int MediaFrameTimeout = 20000;

        static readonly object MediaLock = new object();
        static string MediaLastWav;

        /// <summary>
        /// Returns frame n (1 = the first frame) of a video file or address as an Image, taken with
        /// ffmpeg; null when ffmpeg is missing or gives no frame.
        /// </summary>
        public static object GetFrame(string video, int n)
        {
            string source = MediaLocalPath(video);
            string args = "-nostdin -v error -i " + MediaQuote(source);
            if (n > 1)
            {
                // The select filter counts frames from 0.
                args += " -vf \"select=eq(n\\," + (n - 1) + ")\"";
            }
            args += " -frames:v 1 -f image2pipe -vcodec png -";
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("ffmpeg", args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            System.Diagnostics.Process p;
            try
            {
                p = System.Diagnostics.Process.Start(info);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // ffmpeg is not installed.
                return null;
            }
            using (p)
            {
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                System.Threading.Tasks.Task copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
                if (!copy.Wait(MediaFrameTimeout))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch (System.InvalidOperationException)
                    {
                    }
                    return null;
                }
                p.WaitForExit();
                if (ms.Length == 0)
                {
                    return null;
                }
                ms.Position = 0;
                // The Bitmap copy keeps no hold on the stream, which GDI+ would otherwise need open.
                using (System.Drawing.Image frame = System.Drawing.Image.FromStream(ms))
                {
                    return new System.Drawing.Bitmap(frame);
                }
            }
        }

        /// <summary>
        /// Starts ffplay on a video file in a borderless window at (x, y) of size w × h and returns
        /// the player's Process, which the caller kills to stop it.
        /// </summary>
        public static object PlayVideo(string file, int x, int y, int w, int h)
        {
            string args = "-hide_banner -loglevel error -nostats -autoexit -noborder -window_title Calnodex -left " + x + " -top " + y;
            if (w > 0 && h > 0)
            {
                args += " -x " + w + " -y " + h;
            }
            args += " " + MediaQuote(MediaLocalPath(file));
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("ffplay", args);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            return System.Diagnostics.Process.Start(info);
        }

        /// <summary>
        /// Decodes an MP3 file with NLayer into a 16-bit PCM WAV file in the temp folder and plays it
        /// asynchronously through Audio.NativeMethods.PlaySound, stopping the sound playing before.
        /// </summary>
        public static void PlayMp3File(string file)
        {
            string wav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calnodex-" + System.Guid.NewGuid().ToString("N") + ".wav");
            using (NLayer.MpegFile mp3 = new NLayer.MpegFile(MediaLocalPath(file)))
            using (System.IO.FileStream fs = System.IO.File.Create(wav))
            using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs))
            {
                int channels = mp3.Channels;
                int rate = mp3.SampleRate;
                MediaWavHeader(bw, channels, rate, 0);
                float[] samples = new float[4096 * channels];
                int dataBytes = 0;
                int read;
                while ((read = mp3.ReadSamples(samples, 0, samples.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        float s = samples[i];
                        if (s > 1f)
                        {
                            s = 1f;
                        }
                        if (s < -1f)
                        {
                            s = -1f;
                        }
                        bw.Write((short)(s * 32767f));
                    }
                    dataBytes += read * 2;
                }
                bw.Seek(0, System.IO.SeekOrigin.Begin);
                MediaWavHeader(bw, channels, rate, dataBytes);
            }
            uint result;
            lock (MediaLock)
            {
                result = Audio.NativeMethods.PlaySound(wav, System.IntPtr.Zero, Audio.NativeMethods.PlaySoundFlagS.SND_ASYNC | Audio.NativeMethods.PlaySoundFlagS.SND_NODEFAULT | Audio.NativeMethods.PlaySoundFlagS.SND_PURGE | Audio.NativeMethods.PlaySoundFlagS.SND_FILENAME);
                // The previous decoded file is no longer played: PlaySound has stopped it.
                if (MediaLastWav != null)
                {
                    try
                    {
                        System.IO.File.Delete(MediaLastWav);
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }
                MediaLastWav = wav;
            }
            if (result == 0)
            {
                throw new System.IO.IOException("The sound could not be played: " + file);
            }
        }

        /// <summary>
        /// Translates text from one language to another ("vi", "en", "ja", ...) through the
        /// translation service and returns the translated text. The request and the reply have the
        /// form of the common translate_a/single web call: a nested JSON array whose first item
        /// lists [translated, source, ...] per sentence.
        /// </summary>
        public static object GoogleTranlate(string text, string from, string to)
        {
            string query = "client=gtx&sl=" + System.Uri.EscapeDataString(from) + "&tl=" + System.Uri.EscapeDataString(to)
                + "&dt=t&q=" + System.Uri.EscapeDataString(text);
            string reply;
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                reply = wc.UploadString(CF.TranslateUrl, "POST", query);
            }
            int at = 0;
            object root = MediaJsonValue(reply, ref at);
            System.Collections.Generic.List<object> top = root as System.Collections.Generic.List<object>;
            if (top == null || top.Count == 0)
            {
                throw new System.FormatException("Unexpected translation reply: " + reply);
            }
            System.Collections.Generic.List<object> sentences = top[0] as System.Collections.Generic.List<object>;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (sentences != null)
            {
                foreach (object sentence in sentences)
                {
                    System.Collections.Generic.List<object> parts = sentence as System.Collections.Generic.List<object>;
                    if (parts != null && parts.Count > 0 && parts[0] is string)
                    {
                        sb.Append((string)parts[0]);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The number words read aloud for the digits: the index of a word is its digit.
        /// </summary>
        public static string[] _Chuso = new string[] { "không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín" };

        // Joins with this system's separator a file name written with '\' (addresses are left alone).
        static string MediaLocalPath(string name)
        {
            if (name.IndexOf("://") < 0)
            {
                return DataLocalPath(name);
            }
            return name;
        }

        static string MediaQuote(string arg)
        {
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        static void MediaWavHeader(System.IO.BinaryWriter bw, int channels, int rate, int dataBytes)
        {
            bw.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            bw.Write(36 + dataBytes);
            bw.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)channels);
            bw.Write(rate);
            bw.Write(rate * channels * 2);
            bw.Write((short)(channels * 2));
            bw.Write((short)16);
            bw.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            bw.Write(dataBytes);
        }

        // Reads one JSON value at text[at]: a string, a List<object> for an array, a
        // Dictionary<string, object> for an object, null, true/false, or a number's text.
        static object MediaJsonValue(string text, ref int at)
        {
            MediaJsonSpace(text, ref at);
            if (at >= text.Length)
            {
                throw new System.FormatException("JSON ends early");
            }
            char c = text[at];
            if (c == '[')
            {
                System.Collections.Generic.List<object> list = new System.Collections.Generic.List<object>();
                at++;
                MediaJsonSpace(text, ref at);
                if (at < text.Length && text[at] == ']')
                {
                    at++;
                    return list;
                }
                while (true)
                {
                    MediaJsonSpace(text, ref at);
                    // Old replies leave out items between commas ("[1,,2]"): those are nulls.
                    if (at < text.Length && (text[at] == ',' || text[at] == ']'))
                    {
                        list.Add(null);
                    }
                    else
                    {
                        list.Add(MediaJsonValue(text, ref at));
                    }
                    MediaJsonSpace(text, ref at);
                    if (at >= text.Length)
                    {
                        throw new System.FormatException("JSON ends early");
                    }
                    if (text[at] == ']')
                    {
                        at++;
                        return list;
                    }
                    if (text[at] != ',')
                    {
                        throw new System.FormatException("',' expected at " + at);
                    }
                    at++;
                }
            }
            if (c == '{')
            {
                System.Collections.Generic.Dictionary<string, object> map = new System.Collections.Generic.Dictionary<string, object>();
                at++;
                MediaJsonSpace(text, ref at);
                if (at < text.Length && text[at] == '}')
                {
                    at++;
                    return map;
                }
                while (true)
                {
                    MediaJsonSpace(text, ref at);
                    string key = MediaJsonValue(text, ref at) as string;
                    MediaJsonSpace(text, ref at);
                    if (key == null || at >= text.Length || text[at] != ':')
                    {
                        throw new System.FormatException("':' expected at " + at);
                    }
                    at++;
                    map[key] = MediaJsonValue(text, ref at);
                    MediaJsonSpace(text, ref at);
                    if (at >= text.Length)
                    {
                        throw new System.FormatException("JSON ends early");
                    }
                    if (text[at] == '}')
                    {
                        at++;
                        return map;
                    }
                    if (text[at] != ',')
                    {
                        throw new System.FormatException("',' expected at " + at);
                    }
                    at++;
                }
            }
            if (c == '"')
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                at++;
                while (at < text.Length && text[at] != '"')
                {
                    char ch = text[at];
                    if (ch == '\\' && at + 1 < text.Length)
                    {
                        at++;
                        char e = text[at];
                        if (e == 'n')
                        {
                            sb.Append('\n');
                        }
                        else if (e == 'r')
                        {
                            sb.Append('\r');
                        }
                        else if (e == 't')
                        {
                            sb.Append('\t');
                        }
                        else if (e == 'b')
                        {
                            sb.Append('\b');
                        }
                        else if (e == 'f')
                        {
                            sb.Append('\f');
                        }
                        else if (e == 'u' && at + 4 < text.Length)
                        {
                            sb.Append((char)System.Convert.ToInt32(text.Substring(at + 1, 4), 16));
                            at += 4;
                        }
                        else
                        {
                            sb.Append(e);
                        }
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                    at++;
                }
                if (at >= text.Length)
                {
                    throw new System.FormatException("JSON string not closed");
                }
                at++;
                return sb.ToString();
            }
            int start = at;
            while (at < text.Length && text[at] != ',' && text[at] != ']' && text[at] != '}' && !char.IsWhiteSpace(text[at]))
            {
                at++;
            }
            string word = text.Substring(start, at - start);
            if (word == "null")
            {
                return null;
            }
            if (word == "true")
            {
                return true;
            }
            if (word == "false")
            {
                return false;
            }
            if (word.Length == 0)
            {
                throw new System.FormatException("JSON value expected at " + start);
            }
            return word;
        }

        static void MediaJsonSpace(string text, ref int at)
        {
            while (at < text.Length && char.IsWhiteSpace(text[at]))
            {
                at++;
            }
        }
    }
}

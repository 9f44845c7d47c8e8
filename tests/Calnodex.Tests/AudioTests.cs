using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Calnodex;
using Calnodex.Audio;
using Calnodex.Video;
using Xunit;

namespace Calnodex.Tests
{
    public class AudioTests
    {
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "audio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static byte[] Wav(short[] samples, int rate)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            bw.Write(36 + samples.Length * 2);
            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)1);
            bw.Write(rate);
            bw.Write(rate * 2);
            bw.Write((short)2);
            bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(samples.Length * 2);
            foreach (short s in samples)
            {
                bw.Write(s);
            }
            return ms.ToArray();
        }

        // A loopback HTTP server answering each request with handle(method, url, content type, body).
        class Loopback : IDisposable
        {
            public string Url;
            HttpListener Listener = new HttpListener();
            Thread Worker;

            public Loopback(Func<HttpListenerRequest, byte[], HttpListenerResponse, byte[]> handle)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                Listener.Prefixes.Add(Url);
                Listener.Start();
                Worker = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = Listener.GetContext();
                            MemoryStream body = new MemoryStream();
                            c.Request.InputStream.CopyTo(body);
                            byte[] reply = handle(c.Request, body.ToArray(), c.Response);
                            c.Response.ContentLength64 = reply.Length;
                            c.Response.OutputStream.Write(reply, 0, reply.Length);
                            c.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // The listener was stopped.
                    }
                });
                Worker.IsBackground = true;
                Worker.Start();
            }

            public void Dispose()
            {
                Listener.Stop();
                Listener.Close();
            }
        }

        // A system alias and a WAV file go to the sound device (here a file) and stop; a
        // missing file is an error.
        [Fact]
        public void PlaySoundPlaysAliasAndFileAndFailsOnMissingFile()
        {
            string dir = TempDir();
            string outFile = Path.Combine(dir, "out.wav");
            byte[] beep = Wav(new short[] { 1, 2, 3, 4 }, 8000);
            byte[] song = Wav(new short[] { 5, 6, 7 }, 8000);
            File.WriteAllBytes(Path.Combine(dir, "SystemAsterisk.wav"), beep);
            File.WriteAllBytes(Path.Combine(dir, "song.wav"), song);
            Environment.SetEnvironmentVariable("CALNODEX_SOUND_OUT", outFile);
            Environment.SetEnvironmentVariable("CALNODEX_SOUND_DIR", dir);
            try
            {
                PlaySound.PlaySystemSound("SystemAsterisk");
                Assert.Equal(beep, File.ReadAllBytes(outFile));
                PlaySound.PlaySoundFile(Path.Combine(dir, "song.wav"));
                Assert.Equal(song, File.ReadAllBytes(outFile));
                PlaySound.StopAllSounds();
                Assert.Throws<System.ComponentModel.Win32Exception>(() => PlaySound.PlaySoundFile(Path.Combine(dir, "none.wav")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CALNODEX_SOUND_OUT", null);
                Environment.SetEnvironmentVariable("CALNODEX_SOUND_DIR", null);
            }
        }

        // The microphone plays 0.3 s of silence, 0.5 s of a tone, then silence: AudioRecord keeps
        // the tone and 51 quiet buffers, writes Record.wav and Record.flac, and sends the FLAC to
        // the recognizer; returns the transcript and the recognizer's FLAC bytes.
        static string RecordOnce(string dir, out byte[] flacSent)
        {
            short[] samples = new short[2400 + 4000 + 800];
            for (int i = 0; i < 4000; i++)
            {
                samples[2400 + i] = (short)(5000 * Math.Sin(2 * Math.PI * 440 * i / 8000.0));
            }
            File.WriteAllBytes(Path.Combine(dir, "mic.wav"), Wav(samples, 8000));
            byte[] received = null;
            using (Loopback server = new Loopback((req, body, res) =>
            {
                received = body;
                string text = req.ContentType == "audio/x-flac; rate=8000" && req.Url.Query.Contains("lang=vi-VN") ? "xin chào" : "?";
                return Encoding.UTF8.GetBytes("{\"result\":[]}\n{\"result\":[{\"alternative\":[{\"transcript\":\"" + text + "\",\"confidence\":0.9}],\"final\":true}],\"result_index\":0}\n");
            }))
            {
                Environment.SetEnvironmentVariable("CALNODEX_MIC_WAV", Path.Combine(dir, "mic.wav"));
                string recognizeUrl = CF.RecognizeUrl;
                CF.RecognizeUrl = server.Url + "speech-api/v2/recognize";
                string cwd = Environment.CurrentDirectory;
                Environment.CurrentDirectory = dir;
                try
                {
                    AudioRecord.Content = "";
                    AudioRecord.Mode = 0;
                    AudioRecord.Record();
                    Stopwatch sw = Stopwatch.StartNew();
                    while (received == null || AudioRecord.Content.Length == 0)
                    {
                        Assert.True(sw.ElapsedMilliseconds < 15000, "no recognition");
                        Thread.Sleep(50);
                    }
                    AudioRecord.Record();
                    Assert.False(AudioRecord.Recording);
                }
                finally
                {
                    Environment.CurrentDirectory = cwd;
                    Environment.SetEnvironmentVariable("CALNODEX_MIC_WAV", null);
                    CF.RecognizeUrl = recognizeUrl;
                }
            }
            flacSent = received;
            return AudioRecord.Content;
        }

        // Speech from the microphone becomes a WAV with the right header and samples, a
        // FLAC of the same samples goes to the recognizer, and OnText gets its transcript.
        [Fact]
        public void RecordWritesWavAndFlacAndRaisesOnText()
        {
            string dir = TempDir();
            List<object> heard = new List<object>();
            SenderHandle h = (s, text) => heard.Add(text);
            AudioRecord.OnText += h;
            byte[] flac;
            try
            {
                RecordOnce(dir, out flac);
            }
            finally
            {
                AudioRecord.OnText -= h;
            }
            Assert.Equal(new object[] { "xin chào" }, heard.ToArray());
            byte[] wav = File.ReadAllBytes(Path.Combine(dir, "Record.wav"));
            int dataBytes = (125 + 51) * 64;
            Assert.Equal(44 + dataBytes, wav.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(36 + dataBytes, BitConverter.ToInt32(wav, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
            Assert.Equal(16, BitConverter.ToInt32(wav, 16));
            Assert.Equal(1, BitConverter.ToInt16(wav, 20));
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));
            Assert.Equal(8000, BitConverter.ToInt32(wav, 24));
            Assert.Equal(16000, BitConverter.ToInt32(wav, 28));
            Assert.Equal(2, BitConverter.ToInt16(wav, 32));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
            Assert.Equal(dataBytes, BitConverter.ToInt32(wav, 40));
            for (int i = 0; i < dataBytes / 2; i++)
            {
                short expected = i < 4000 ? (short)(5000 * Math.Sin(2 * Math.PI * 440 * i / 8000.0)) : (short)0;
                Assert.Equal(expected, BitConverter.ToInt16(wav, 44 + i * 2));
            }
            // The recognizer got the same samples, FLAC-encoded.
            File.WriteAllBytes(Path.Combine(dir, "sent.flac"), flac);
            Process p = Process.Start(new ProcessStartInfo("flac", "-d -f -s -o sent.wav sent.flac") { WorkingDirectory = dir, UseShellExecute = false });
            p.WaitForExit();
            byte[] back = File.ReadAllBytes(Path.Combine(dir, "sent.wav"));
            Assert.Equal(dataBytes, back.Length - 44);
            Assert.Equal(BitConverter.ToString(wav, 44), BitConverter.ToString(back, back.Length - dataBytes));
        }

        // Without an OnText handler, the transcript goes to the window as a "voice" event,
        // which runs the current control's onvoice script.
        [Fact]
        public void RecordWithoutHandlerSendsVoiceEventToWindow()
        {
            string dir = TempDir();
            string script = Path.Combine(dir, "v.t");
            File.WriteAllText(script, "Window(\"Voice\", '<label id=\"msg\" left=12 top=12>x</label><txbox id=\"t\" left=12 top=60 onvoice=\"#msg.text=`heard`\" />')");
            using (F21 form = new F21(script))
            {
                // A click on the text box makes it the current control.
                using (Bitmap bmp = new Bitmap(1000, 700))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    form.Doc._Paint(form, new PaintEventArgs(g, new Rectangle(0, 0, 1000, 700)));
                }
                DrObj d = ((DOM)F.Hash.Dic["t"]).Draw;
                MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, (int)(d.X + d.Width / 2), (int)(d.Y + d.Height / 2), 0);
                form.Doc._OnMouseDown(form, click);
                form.Doc._OnMouseUp(form, click);
                byte[] flac;
                RecordOnce(dir, out flac);
                TiEvent evt = form.Doc.EventQ.Find(e => e.EventName == "voice");
                Assert.NotNull(evt);
                Assert.Equal("xin chào", evt.Value);
                form.Doc._Tick(null, EventArgs.Empty);
                Assert.Empty(form.Doc.EventQ);
            }
        }

        // A stored question answers by its record (with a script piece run), arithmetic by
        // Cal, and "hỏi"/"trả lời" store a new record; each answer is spoken into Cache.Res.
        [Fact]
        public void VoiceCommandAnswersFromRecordsAndCalAndSpeaks()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "voice.sellanex"), "1: q=\"xin chào\" a=\"chào bạn {t#1+2}\"\n");
            string path = CF.Path;
            CF.Path = dir;
            using (Loopback tts = new Loopback((req, body, res) =>
            {
                // Speech stand-in: the "MP3" is the language and the text it was asked to speak.
                Dictionary<string, string> q = new Dictionary<string, string>();
                foreach (string pair in req.Url.Query.TrimStart('?').Split('&'))
                {
                    string[] kv = pair.Split('=');
                    q[kv[0]] = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
                }
                return Encoding.UTF8.GetBytes(q["tl"] + ":" + q["q"]);
            }))
            {
                string voiceUrl = CF.VoiceUrl;
                CF.VoiceUrl = tts.Url + "translate_tts";
                try
                {
                    VoiceCommand vc = new VoiceCommand();
                    string name = vc.Run("Xin chào");
                    Assert.Equal("ggvoice0.mp3", name);
                    Assert.Equal("vi:chào bạn 3", Encoding.UTF8.GetString(Cache.Res[name]));
                    name = vc.Run("hai cộng ba bằng mấy");
                    Assert.Equal("vi:bằng 5", Encoding.UTF8.GetString(Cache.Res[name]));
                    vc.Run("xe bằng 4");
                    name = vc.Run("xe nhân 3 bằng mấy");
                    Assert.Equal("vi:bằng 12", Encoding.UTF8.GetString(Cache.Res[name]));
                    Assert.Equal("", vc.Run("hỏi bạn tên gì"));
                    Assert.Equal("", vc.Run("trả lời tên tôi là máy"));
                    Cache.FileIO.Clear();
                    VoiceCommand again = new VoiceCommand();
                    name = again.Run("bạn tên gì");
                    Assert.Equal("vi:tên tôi là máy", Encoding.UTF8.GetString(Cache.Res[name]));
                }
                finally
                {
                    CF.VoiceUrl = voiceUrl;
                    CF.Path = path;
                    Cache.FileIO.Clear();
                }
            }
        }

        // TestVoice uploads the file chunked to the recognizer setting and prints the
        // gzip reply.
        [Fact]
        public void TestVoiceUploadsFileAndPrintsReply()
        {
            string dir = TempDir();
            string file = Path.Combine(dir, "a.flac");
            File.WriteAllBytes(file, new byte[70000]);
            using (Loopback server = new Loopback((req, body, res) =>
            {
                string text = "{\"got\":" + body.Length + ",\"chunked\":" + (req.Headers["Transfer-Encoding"] == "chunked" ? "true" : "false") + ",\"type\":\"" + req.ContentType + "\"}";
                MemoryStream ms = new MemoryStream();
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    byte[] b = Encoding.UTF8.GetBytes(text);
                    gz.Write(b, 0, b.Length);
                }
                return ms.ToArray();
            }))
            {
                string recognizeUrl = CF.RecognizeUrl;
                CF.RecognizeUrl = server.Url + "speech-api/v2/recognize";
                TextWriter old = Console.Out;
                StringWriter sw = new StringWriter();
                Console.SetOut(sw);
                try
                {
                    new TestVoice().Test(file);
                }
                finally
                {
                    Console.SetOut(old);
                    CF.RecognizeUrl = recognizeUrl;
                }
                Assert.Contains("{\"got\":70000,\"chunked\":true,\"type\":\"audio/x-flac; rate=24000\"}", sw.ToString());
            }
        }

        // The camera's frames, as YUY2, a raw DIB or a JPEG, come out as the image it shows,
        // through RecievedFrame and Cache.Images["webcam"], until Stop.
        [Theory]
        [InlineData("yuy2", 3)]
        [InlineData("rgb24", 0)]
        [InlineData("mjpg", 12)]
        public void WebcamDecodesFrames(string format, int tolerance)
        {
            string dir = TempDir();
            string image = Path.Combine(dir, "cam.png");
            Color[] colors = { Color.White, Color.FromArgb(200, 30, 30), Color.FromArgb(40, 160, 60), Color.Black };
            using (Bitmap b = new Bitmap(32, 16))
            {
                for (int y = 0; y < 16; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        b.SetPixel(x, y, colors[(x / 16) + (y / 8) * 2]);
                    }
                }
                b.Save(image, ImageFormat.Png);
            }
            Environment.SetEnvironmentVariable("CALNODEX_WEBCAM_IMAGE", image);
            Environment.SetEnvironmentVariable("CALNODEX_WEBCAM_FORMAT", format);
            string script = Path.Combine(dir, "w.t");
            File.WriteAllText(script, "");
            try
            {
                using (F21 form = new F21(script))
                {
                    Webcam cam = new Webcam(32, 16);
                    Bitmap got = null;
                    ManualResetEvent frame = new ManualResetEvent(false);
                    cam.RecievedFrame += (s, f) => { if (got == null) { got = (Bitmap)f.Clone(); frame.Set(); } };
                    cam.Start();
                    Assert.True(cam.IsRun);
                    Assert.True(frame.WaitOne(10000), "no frame");
                    cam.Stop();
                    Assert.False(cam.IsRun);
                    Assert.Equal(new Size(32, 16), got.Size);
                    for (int i = 0; i < 4; i++)
                    {
                        Color c = got.GetPixel((i % 2) * 16 + 8, (i / 2) * 8 + 4);
                        Assert.True(Math.Abs(c.R - colors[i].R) <= tolerance && Math.Abs(c.G - colors[i].G) <= tolerance && Math.Abs(c.B - colors[i].B) <= tolerance, format + " " + i + ": " + c);
                    }
                    Assert.Equal(got.Size, Cache.Images["webcam"].Size);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("CALNODEX_WEBCAM_IMAGE", null);
                Environment.SetEnvironmentVariable("CALNODEX_WEBCAM_FORMAT", null);
            }
        }

        // The screen recorder writes the screen's changes, and Open, Scan, Next and Play
        // give them back in order.
        [Fact]
        public void ScreenRecoderRecordsChangesAndPlaysThemBack()
        {
            string file = Path.Combine(TempDir(), "screen.rec");
            Rectangle r = Screen.PrimaryScreen.Bounds;
            using (Form f = new Form())
            {
                f.FormBorderStyle = FormBorderStyle.None;
                f.StartPosition = FormStartPosition.Manual;
                f.Bounds = r;
                f.BackColor = Color.Red;
                f.TopMost = true;
                f.Show();
                f.Refresh();
                Pump(300);
                ScreenRecoder rec = new ScreenRecoder(file);
                rec.Start();
                Pump(400);
                f.BackColor = Color.Blue;
                f.Refresh();
                Pump(800);
                rec.Stop();
                Thread.Sleep(300);
            }
            ScreenRecoder play = new ScreenRecoder(file);
            play.Open();
            play.Scan();
            Assert.True(play.Frames.Count >= 2, "frames: " + play.Frames.Count);
            Assert.Equal(play.Stick * play.Frames.Count, play.TotalLength);
            Bitmap first = (Bitmap)play.Next();
            Assert.Equal(r.Size, first.Size);
            Assert.Equal(Color.Red.ToArgb(), first.GetPixel(r.Width / 2, r.Height / 2).ToArgb());
            Image img = first;
            Image last = null;
            while ((img = play.Next()) != null)
            {
                last = img;
            }
            Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)last).GetPixel(r.Width / 2, r.Height / 2).ToArgb());
            Cache.Images.Remove("screen-test");
            play.Play("screen-test");
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)Cache.Images["screen-test"]).GetPixel(r.Width / 2, r.Height / 2).ToArgb());
            play.Close();
            Cache.Images.Remove("screen-test");
        }

        static void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // The MP3 pieces: the frame CRC (x^16+x^15+x^2+1, start 0xFFFF, MSB first) of
        // "123456789" is 0xAEE7, and the decoder error codes follow the decoder base.
        [Fact]
        public void Mp3CrcAndErrorCodes()
        {
            Type crcType = typeof(VoiceCommand).Assembly.GetType("Calnodex.Audio.MP3.Decoding.Crc16");
            object crc = Activator.CreateInstance(crcType, true);
            foreach (byte b in Encoding.ASCII.GetBytes("123456789"))
            {
                crcType.GetMethod("add_bits").Invoke(crc, new object[] { (int)b, 8 });
            }
            Assert.Equal(unchecked((short)0xAEE7), crcType.GetMethod("Checksum").Invoke(crc, null));
            Assert.Equal(unchecked((short)0xFFFF), crcType.GetMethod("Checksum").Invoke(crc, null));
            Type errors = typeof(VoiceCommand).Assembly.GetType("Calnodex.Audio.MP3.Decoding.DecoderErrors");
            Assert.Equal(0x201, errors.GetField("UNSUPPORTED_LAYER").GetValue(null));
            // PrintStackTrace shows where the inner exception, the cause, was thrown.
            MemoryStream ms = new MemoryStream();
            StreamWriter w = new StreamWriter(ms);
            try
            {
                Type.GetType("NoSuchType", true);
            }
            catch (TypeLoadException cause)
            {
                new Calnodex.Audio.MP3.MP3SharpException("bad frame", cause).PrintStackTrace(w);
            }
            Assert.Contains("Type.GetType", Encoding.UTF8.GetString(ms.ToArray()));
        }
    }
}

using System;
using System.Diagnostics;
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
    // The built-ins that reach outside programs and services, each against its Debian program or
    // the stand-in server of stubs/ started on a free loopback port.
    public class ServicesTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("N"));
        private Process stub;

        public ServicesTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            if (stub != null)
            {
                stub.Kill();
                stub.WaitForExit();
                stub.Dispose();
            }
            Directory.Delete(dir, true);
        }

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Starts python3 stubs/<script> --port P <args> and waits until it listens; gives P.
        private int StartStub(string script, string args)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            }
            int port = FreePort();
            stub = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", script) + "\" --port " + port + " " + args) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return port;
                    }
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            throw new TimeoutException(script + " did not start");
        }

        // The data grid's translate column turns each Japanese value into Vietnamese through the service.
        [Fact]
        public void GridTranslateColumnGoesThroughTheService()
        {
            string old = CF.TranslateUrl;
            CF.TranslateUrl = "http://127.0.0.1:" + StartStub("translate_server.py", "") + "/translate_a/single";
            try
            {
                Objs rows = new Objs();
                foreach (string word in new string[] { "こんにちは", "", "ありがとう 猫" })
                {
                    Obj o = new Obj();
                    o.SetValue("word", word);
                    rows.Add(o);
                }
                using (F21 form = new F21(""))
                {
                    F.ShowTable("Words", rows);
                    DOM grid = (DOM)((DOM)F.F11.Doc.dom.Childs[F.F11.Doc.dom.Childs.Count - 1]).GetByTag("table")[0];
                    grid.Draw.OnEvent("tran", null, "word;");
                }
                Assert.Equal("xin chào", rows[0].GetValue("word"));
                Assert.Equal("", rows[1].GetValue("word"));
                Assert.Equal("cảm ơn mèo", rows[2].GetValue("word"));
            }
            finally
            {
                CF.TranslateUrl = old;
            }
        }

        // A voice command's answer: spoken (GoogleVoice plays it), recorded, made FLAC and heard back.
        [Fact]
        public void SpokenTextIsHeardBackByRecognition()
        {
            string oldVoice = CF.VoiceUrl;
            string oldRecognize = CF.RecognizeUrl;
            string wav = Path.Combine(dir, "Record.wav");
            try
            {
                CF.VoiceUrl = "http://127.0.0.1:" + StartStub("tts_server.py", "") + "/translate_tts";
                Environment.SetEnvironmentVariable("CALNODEX_SOUND_OUT", wav);
                F.GoogleVoice("hai nhân ba bằng mấy", "vi");
                stub.Kill();
                stub.WaitForExit();
                stub.Dispose();
                stub = null;
                CF.RecognizeUrl = "http://127.0.0.1:" + StartStub("recognize_server.py", "") + "/speech-api/v2/recognize";
                string flac = F.FLAC(wav);
                Assert.Equal(Path.Combine(dir, "Record.flac"), flac);
                Assert.Equal("hai nhân ba bằng mấy", F.GoogleRecognize(flac));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CALNODEX_SOUND_OUT", null);
                CF.VoiceUrl = oldVoice;
                CF.RecognizeUrl = oldRecognize;
            }
        }

        // A recording with no voice in it gives no text.
        [Fact]
        public void SilenceIsHeardAsNothing()
        {
            string old = CF.RecognizeUrl;
            CF.RecognizeUrl = "http://127.0.0.1:" + StartStub("recognize_server.py", "") + "/speech-api/v2/recognize";
            try
            {
                string wav = Path.Combine(dir, "quiet.wav");
                using (BinaryWriter w = new BinaryWriter(File.Create(wav)))
                {
                    w.Write(Encoding.ASCII.GetBytes("RIFF"));
                    w.Write(36 + 16000);
                    w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16);
                    w.Write((short)1);
                    w.Write((short)1);
                    w.Write(8000);
                    w.Write(16000);
                    w.Write((short)2);
                    w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data"));
                    w.Write(16000);
                    w.Write(new byte[16000]);
                }
                Assert.Equal("", F.GoogleRecognize(F.FLAC(wav)));
            }
            finally
            {
                CF.RecognizeUrl = old;
            }
        }

        // Voice answers are MP3 in the language asked; a longer text speaks longer.
        [Fact]
        public void VoiceBytesAreMp3OfTheText()
        {
            string old = CF.VoiceUrl;
            CF.VoiceUrl = "http://127.0.0.1:" + StartStub("tts_server.py", "") + "/translate_tts";
            try
            {
                double shortVi = Mp3Seconds(F.GoogleVoiceBytes("mèo"));
                double longVi = Mp3Seconds(F.GoogleVoiceBytes("một cộng hai bằng ba, hai nhân ba bằng sáu"));
                Assert.True(shortVi > 0.1 && longVi > shortVi * 2);
                Assert.True(Mp3Seconds(F.GoogleVoiceBytesEn("open the door")) > 0.3);
            }
            finally
            {
                CF.VoiceUrl = old;
            }
        }

        private static double Mp3Seconds(byte[] mp3)
        {
            using (NLayer.MpegFile f = new NLayer.MpegFile(new MemoryStream(mp3)))
            {
                float[] buffer = new float[4096];
                long samples = 0;
                int read;
                while ((read = f.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    samples += read;
                }
                return (double)samples / f.Channels / f.SampleRate;
            }
        }

        // "X là gì": the encyclopedia's first paragraph on X, or "404" when it has no page.
        [Fact]
        public void WikiGivesFirstParagraphOr404()
        {
            Directory.CreateDirectory(Path.Combine(dir, "vi"));
            File.WriteAllText(Path.Combine(dir, "vi", "Hà_Nội.txt"), "Hà Nội là thủ đô\ncủa Việt Nam.\n\nMore.", Encoding.UTF8);
            string old = CF.WikiUrl;
            CF.WikiUrl = "http://127.0.0.1:" + StartStub("wiki_server.py", "--pages \"" + dir + "\"") + "/{lang}/api/rest_v1/page/summary/";
            try
            {
                Assert.Equal("Hà Nội là thủ đô của Việt Nam.", F.Wiki("hà nội ", "vi"));
                Assert.Equal("404", F.Wiki("hà nội", "en"));
            }
            finally
            {
                CF.WikiUrl = old;
            }
        }

        // The web server's attach-mail command: the chosen files reach the SMTP server as attachments.
        [Fact]
        public void AttachMailReachesSmtpServer()
        {
            string mail = Path.Combine(dir, "mail");
            string oldHost = CF.SMTPHost;
            int oldPort = CF.SMTPPort;
            CF.SMTPHost = "127.0.0.1";
            CF.SMTPPort = StartStub("smtp_server.py", "--dir \"" + mail + "\"");
            using (WebServerFixture web = new WebServerFixture())
            {
                try
                {
                    string reply = WebTests.Call(web, "POST", "func/HandleFile", "cmd=sendattach&list=a.txt,d.sellanex,none.txt&to=ann@example.org", web.Key).Body;
                    Assert.Equal("Sending email to ann@example.org \na.txt,d.sellanex", reply);
                    string eml = File.ReadAllText(Path.Combine(mail, "1.eml"));
                    Assert.StartsWith("X-Envelope-To: ann@example.org", eml);
                    Assert.Contains("name=d.sellanex", eml);
                    Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("hello world")), eml);
                }
                finally
                {
                    CF.SMTPHost = oldHost;
                    CF.SMTPPort = oldPort;
                }
            }
        }

        // The web server's download command saves each address into the folder under its last path
        // part and reports a failure.
        [Fact]
        public void DownloadCommandSavesEachAddressAndReportsFailures()
        {
            Directory.CreateDirectory(Path.Combine(dir, "vi"));
            File.WriteAllText(Path.Combine(dir, "vi", "Cat.txt"), "Mèo là mèo.", Encoding.UTF8);
            string page = "http://127.0.0.1:" + StartStub("wiki_server.py", "--pages \"" + dir + "\"") + "/vi/api/rest_v1/page/summary/";
            using (WebServerFixture web = new WebServerFixture())
            {
                string reply = WebTests.Call(web, "POST", "sub?mode=download", "content=" + Uri.EscapeDataString(page + "Cat\n" + page + "Dog"), web.Key).Body;
                string[] lines = reply.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("Downloaded Cat", lines[0]);
                Assert.Contains("Mèo là mèo.", File.ReadAllText(Path.Combine(web.Root, "sub", "Cat")));
                Assert.StartsWith(page + "Dog: ", lines[1]);
                Assert.Contains("404", lines[1]);
            }
        }

        // The mail-merge command: the fields of a .docx (simple, complex, typed «name») are listed,
        // then a copy holds the record's values in their place, in the field result's format.
        [Fact]
        public void DocxMergerFillsEachKindOfField()
        {
            string docx = Path.Combine(dir, "letter.docx");
            using (WordprocessingDocument doc = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                W.Paragraph para = new W.Paragraph(
                    new W.Run(new W.Text("Dear ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                    new W.SimpleField(new W.Run(new W.Text("\u00ABName\u00BB"))) { Instruction = " MERGEFIELD Name \\* MERGEFORMAT " },
                    new W.Run(new W.Text(" of ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                    new W.Run(new W.FieldChar() { FieldCharType = W.FieldCharValues.Begin }),
                    new W.Run(new W.FieldCode(" MERGEFIELD ")),
                    new W.Run(new W.FieldCode("City ")),
                    new W.Run(new W.FieldChar() { FieldCharType = W.FieldCharValues.Separate }),
                    new W.Run(new W.RunProperties(new W.Bold()), new W.Text("\u00ABCity\u00BB")),
                    new W.Run(new W.FieldChar() { FieldCharType = W.FieldCharValues.End }),
                    new W.Run(new W.Text(", \u00ABNote\u00BB") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body(para));
            }
            Assert.Equal("Name\r\nCity\r\nNote", F.DocxMerger(docx));
            Obj record = new Obj("r1");
            record.SetValue("Name", "Ann");
            record.SetValue("City", "Hanoi");
            record.SetValue("Note", "hi");
            Assert.Contains("mergered/r1.docx", F.DocxMerger(docx, "mergered", record));
            using (WordprocessingDocument doc = WordprocessingDocument.Open(Path.Combine(dir, "mergered", "r1.docx"), false))
            {
                W.Body body = doc.MainDocumentPart.Document.Body;
                Assert.Equal("Dear Ann of Hanoi, hi", body.InnerText);
                Assert.Single(body.Descendants<W.Bold>());
                Assert.Empty(body.Descendants<W.FieldChar>());
            }
        }

        // A video tag: its still is ffmpeg's frame, Play starts the player where the tag stands and
        // Stop ends it; a file that is not a video gives no frame.
        [Fact]
        public void VideoTagShowsFrameAndPlays()
        {
            string video = Path.Combine(dir, "red.avi");
            using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i color=red:s=32x24:d=5 -c:v mjpeg \"" + video + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
            string file = Path.Combine(dir, "v.t");
            File.WriteAllText(file, "Window(\"V\", '<img id=\"v\" left=10 top=10 width=32 height=24 video=\"" + video + "\" />')");
            using (F21 form = new F21(file))
            {
                DOM v = (DOM)F.Hash.Dic["v"];
                Color c = ((Bitmap)v.Draw.Img).GetPixel(16, 12);
                Assert.True(c.R > 200 && c.G < 50 && c.B < 50);
                v.Play();
                Process player = (Process)v.PP;
                Assert.False(player.WaitForExit(500));
                v.Stop();
                Assert.True(player.WaitForExit(5000));
            }
            File.WriteAllText(Path.Combine(dir, "not.avi"), "text");
            Assert.Null(F.GetFrame(Path.Combine(dir, "not.avi"), 1));
        }
    }
}

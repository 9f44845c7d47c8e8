/*
 * Program-wide settings. Path is the program's folder (F21 sets it to Application.StartupPath);
 * relative file names are resolved against it (Cache.ToFullFileName). PathResource, the folder
 * of the shipped resources, and PathTemp, the folder of downloaded images, follow Path. POPHost
 * and POPPort are the defaults of a new PopClient and point at a POP3 server on this machine.
 * The addresses of the online services (TranslateUrl, VoiceUrl, RecognizeUrl, WikiUrl) and the
 * SMTP server point at the stand-ins in stubs/ on this machine unless a CALNODEX_* environment
 * setting names another.
 */
namespace Calnodex
{
    public static class CF
    {
        /// <summary>
        /// The program's folder without a trailing separator, by default the folder the program
        /// was started from, or the current directory when that is unknown.
        /// </summary>
        public static string Path = DefaultPath();

        /// <summary>
        /// Path\Resource: templates, scripts and images shipped with the program.
        /// </summary>
        public static string PathResource
        {
            get { return Path + "\\Resource"; }
        }

        /// <summary>
        /// Path\Temp: downloaded web images are kept here.
        /// </summary>
        public static string PathTemp
        {
            get { return Path + "\\Temp"; }
        }

        /// <summary>
        /// Path\Mail: while SMTPHost is empty, F.SendAttachMail writes each mail here as an
        /// .eml file instead of sending it.
        /// </summary>
        public static string PathMail
        {
            get { return Path + "\\Mail"; }
        }

        /// <summary>
        /// The SMTP server F.SendAttachMail sends through (empty: write to PathMail), its port and
        /// the sender address; by default the stand-in mail server on this machine
        /// (stubs/smtp_server.py), else CALNODEX_SMTP_HOST and CALNODEX_SMTP_PORT.
        /// </summary>
        public static string SMTPHost = Setting("CALNODEX_SMTP_HOST", "127.0.0.1");
        public static int SMTPPort = int.Parse(Setting("CALNODEX_SMTP_PORT", "2525"));
        public static string MailFrom = "calnodex@localhost";

        public static string POPHost = "localhost";
        public static int POPPort = 995;

        private static string DefaultPath()
        {
            string path = System.AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(path))
            {
                path = System.Environment.CurrentDirectory;
            }
            return path.TrimEnd('\\', '/');
        }

        /// <summary>
        /// The address NetFuntion.GetEndPoint uses for an end point given only by its port (21013
        /// or ":21013"): this machine by default; "" takes the first LAN address of GetLocalIP.
        /// </summary>
        public static string LocalIP = "127.0.0.1";

        /// <summary>
        /// The page Net.ProxyChecker fetches through a proxy to see whether it works.
        /// </summary>
        public static string ProxyCheckUrl = "https://www.youtube.com/watch?v=0WMdaeD7Znw";

        /// <summary>
        /// The translation service F.GoogleTranlate posts to (the translate_a/single call), from
        /// CALNODEX_TRANSLATE_URL, by default the stand-in stubs/translate_server.py.
        /// </summary>
        public static string TranslateUrl = Setting("CALNODEX_TRANSLATE_URL", "http://127.0.0.1:8091/translate_a/single");

        /// <summary>
        /// The text-to-speech service of F.GoogleVoice and F.GoogleVoiceBytes(En) (the
        /// translate_tts call, answering MP3), from CALNODEX_VOICE_URL, by default the stand-in
        /// stubs/tts_server.py.
        /// </summary>
        public static string VoiceUrl = Setting("CALNODEX_VOICE_URL", "http://127.0.0.1:8092/translate_tts");

        /// <summary>
        /// The speech recognition service F.GoogleRecognize uploads to (the speech-api/v2/recognize
        /// call), from CALNODEX_RECOGNIZE_URL, by default the stand-in stubs/recognize_server.py.
        /// </summary>
        public static string RecognizeUrl = Setting("CALNODEX_RECOGNIZE_URL", "http://127.0.0.1:8093/speech-api/v2/recognize");

        /// <summary>
        /// The encyclopedia's page summary address of F.Wiki, "{lang}" standing for the language and
        /// the page title following it; from CALNODEX_WIKI_URL, by default the stand-in
        /// stubs/wiki_server.py.
        /// </summary>
        public static string WikiUrl = Setting("CALNODEX_WIKI_URL", "http://127.0.0.1:8094/{lang}/api/rest_v1/page/summary/");

        // The value of an environment variable, or the fallback when it is not set.
        private static string Setting(string name, string fallback)
        {
            string value = System.Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                return fallback;
            }
            return value;
        }
    }
}

/*
 * Program-wide settings. Path is the program's folder (F21 sets it to Application.StartupPath);
 * relative file names are resolved against it (Cache.ToFullFileName). PathResource, the folder
 * of the shipped resources, and PathTemp, the folder of downloaded images, follow Path. POPHost
 * and POPPort are the defaults of a new PopClient and point at a POP3 server on this machine.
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
        /// the sender address.
        /// </summary>
        public static string SMTPHost = "";
        public static int SMTPPort = 25;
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
    }
}

/*
 * The start: "Calnodex.exe [file]" opens the main window F21, which runs the given script or
 * markup file in its document (a blank document without one). "Calnodex.exe -web PORT" runs the
 * web server (WebBase) on that port instead, serving the program's folder, until stopped.
 */
using System;
using System.Windows.Forms;

namespace Calnodex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The user table (scripts' "@", the web server's accounts), in the user's application
            // data folder: the web server serves the program's folder by default.
            F.UserIO = Cache.GetFile(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calnodex", "user.sellanex"));
            if (args.Length > 1 && args[0] == "-web")
            {
                // "-web PORT": the web server on CF.Path; "SSLPORT CERT.pfx [PASSWORD]" after it add
                // the HTTPS server, sharing its root and sessions. Queries run on a target as a window's document has.
                F.Current = new Obj();
                WebBase web = new WebBase(int.Parse(args[1]));
                if (args.Length > 3)
                {
                    new WebBase(int.Parse(args[2]), web).SetupCertificate(new System.Security.Cryptography.X509Certificates.X509Certificate2(args[3], args.Length > 4 ? args[4] : ""));
                }
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string file = args.Length > 0 ? args[0] : "";
            Application.Run(new F21(file));
        }
    }
}

/*
 * The start: "Calnodex.exe [file]" opens the main window F21, which runs the given script or
 * markup file in its document (a blank document without one).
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
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string file = args.Length > 0 ? args[0] : "";
            Application.Run(new F21(file));
        }
    }
}

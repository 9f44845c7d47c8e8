/*
 * Holds three process-wide static integer settings, each starting at 1.
 */
using System.Windows.Forms;
using System.Management;
using System.Net.Sockets ;

namespace Calnodex
{
    public static  class Uni
    {
        public static int WinView = 1;
        public static int TableView = 1;
        public static int AutoCom = 1;

    }
}

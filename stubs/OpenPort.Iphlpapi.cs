/*
 * Stand-in for iphlpapi.dll's GetExtendedTcpTable and GetExtendedUdpTable (Win32), which this
 * Linux machine does not have; it completes src/Calnodex/OpenPort.cs. It answers from this
 * machine's own tables, /proc/net/tcp and /proc/net/udp (IPv4), in the layout the Windows calls
 * give: a 4-byte row count, then rows of uints with addresses and ports in network byte order,
 * TCP states as MIB_TCP_STATE numbers and the owning process id, found through the socket's
 * inode among /proc/<pid>/fd. Rows whose owner cannot be found (sockets in TIME_WAIT, or of
 * processes this user may not look into) are left out. As the Windows calls do, a call with a
 * buffer too small sets the size needed and returns ERROR_INSUFFICIENT_BUFFER.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Calnodex
{
    public partial class OpenPort
    {
        // Linux TCP state numbers (1 ESTABLISHED ... 11 CLOSING) to MIB_TCP_STATE numbers.
        private static readonly uint[] LinuxToMibState = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

        static uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, uint ulAf, Tcp_Table_Class TableClass, uint Reserved)
        {
            return FillTable("/proc/net/tcp", true, pTcpTable, ref pdwSize);
        }

        static uint GetExtendedUdpTable(IntPtr pUdpTable, ref int pdwSize, bool bOrder, uint ulAf, Udp_Table_Class TableClass, Int32 Reserved)
        {
            return FillTable("/proc/net/udp", false, pUdpTable, ref pdwSize);
        }

        private static uint FillTable(string file, bool tcp, IntPtr table, ref int size)
        {
            Dictionary<string, uint> owners = SocketOwners();
            List<uint[]> rows = new List<uint[]>();
            string[] lines = File.ReadAllLines(file);
            for (int i = 1; i < lines.Length; i++)
            {
                // sl local_address rem_address st tx_queue:rx_queue tr:tm->when retrnsmt uid timeout inode
                string[] f = lines[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 10 || !owners.ContainsKey(f[9]))
                {
                    continue;
                }
                uint localAddr, localPort, remoteAddr, remotePort;
                ReadEndPoint(f[1], out localAddr, out localPort);
                ReadEndPoint(f[2], out remoteAddr, out remotePort);
                uint state = uint.Parse(f[3], NumberStyles.HexNumber);
                if (tcp)
                {
                    rows.Add(new uint[] { state < LinuxToMibState.Length ? LinuxToMibState[state] : state, localAddr, localPort, remoteAddr, remotePort, owners[f[9]] });
                }
                else
                {
                    rows.Add(new uint[] { localAddr, localPort, owners[f[9]] });
                }
            }
            int rowSize = tcp ? 24 : 12;
            int needed = 4 + rows.Count * rowSize;
            if (table == IntPtr.Zero || size < needed)
            {
                size = needed;
                return ERROR_INSUFFICIENT_BUFFER;
            }
            Marshal.WriteInt32(table, rows.Count);
            int offset = 4;
            foreach (uint[] row in rows)
            {
                foreach (uint v in row)
                {
                    Marshal.WriteInt32(table, offset, unchecked((int)v));
                    offset += 4;
                }
            }
            return NO_ERROR;
        }

        /// <summary>
        /// "0100007F:1F90": the address as /proc prints it is the uint as it lies in memory, which
        /// is what the Windows row holds; the port is a plain number, turned into network order.
        /// </summary>
        private static void ReadEndPoint(string text, out uint addr, out uint port)
        {
            int colon = text.IndexOf(':');
            addr = uint.Parse(text.Substring(0, colon), NumberStyles.HexNumber);
            uint p = uint.Parse(text.Substring(colon + 1), NumberStyles.HexNumber);
            port = ((p & 0xFF) << 8) | (p >> 8);
        }

        /// <summary>
        /// Socket inode (as text) to the id of a process that holds it open.
        /// </summary>
        private static Dictionary<string, uint> SocketOwners()
        {
            Dictionary<string, uint> owners = new Dictionary<string, uint>();
            byte[] buf = new byte[256];
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                string[] fds;
                try
                {
                    fds = Directory.GetFiles(dir + "/fd");
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (string fd in fds)
                {
                    int n = readlink(fd, buf, buf.Length);
                    if (n <= 0)
                    {
                        continue;
                    }
                    string target = Encoding.ASCII.GetString(buf, 0, n);
                    if (target.StartsWith("socket:[") && target.EndsWith("]"))
                    {
                        string inode = target.Substring(8, target.Length - 9);
                        if (!owners.ContainsKey(inode))
                        {
                            owners.Add(inode, pid);
                        }
                    }
                }
            }
            return owners;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);
    }
}

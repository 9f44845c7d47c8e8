/*
 * Reads the system's IPv4 TCP and UDP endpoint tables through Iphlpapi's GetExtendedTcpTable and
 * GetExtendedUdpTable (on this machine the stand-in in stubs/OpenPort.Iphlpapi.cs, the other half
 * of this partial class) and turns each native row into an Obj added to an Objs collection. Each
 * public method calls the native function twice. The first call uses a null buffer and a zero
 * size, so the function reports the byte count it needs.
 * The second call passes an unmanaged buffer of that size. The buffer starts with a 4-byte row
 * count, followed by fixed-size rows. The rows are read in sequence with PtrToStructure, and ports
 * are converted from network byte order by Revert. Null is returned when either native call does
 * not give the expected result.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Diagnostics;


namespace Calnodex
{
    public partial class OpenPort
    {
        /// <summary>
        /// The sizing call is expected to return this code, with the required byte count written
        /// into size.
        /// </summary>
        const uint ERROR_INSUFFICIENT_BUFFER = 0x000000000000007A;
        const uint NO_ERROR = 0x0;
        /// <summary>
        /// The calls pass the literal 2, which equals this value, so only IPv4 rows are requested.
        /// </summary>
        const uint AF_INET = 2;
        const uint AF_INET6 = 23;

        /// <summary>
        /// Field order and uint widths must match the native row layout, because rows are read at a
        /// fixed stride of this struct's size. Ports sit in the low 16 bits in network byte order.
        /// </summary>
        struct Mib_TcpRow_Owner_Pid
        {
            public uint State;
            public uint LocalAddr;
            public uint LocalPort;
            public uint RemoteAddr;
            public uint RemotePort;
            public uint OwningPid;
        }

        struct Mib_UdpRow_Owner_Pid
        {
            public uint LocalAddr;
            public uint LocalPort;
            public uint OwningPid;
        }

        /// <summary>
        /// Values are the native state numbers. A number not listed here prints as digits when cast
        /// and converted with ToString.
        /// </summary>
        enum Mib_Tcp_State
        {
            CLOSED = 1,
            LISTEN = 2,
            SYN_SENT = 3,
            SYN_RCVD = 4,
            ESTAB = 5,
            FIN_WAIT1 = 6,
            FIN_WAIT2 = 7,
            CLOSE_WAIT = 8,
            CLOSING = 9,
            LAST_ACK = 10,
            TIME_WAIT = 11,
            DELETE_TCP = 12
        }

        /// <summary>
        /// The native call receives the underlying integers, so member order must stay as is.
        /// TCP_TABLE_OWNER_PID_ALL is 5 and yields both listeners and connections with owning pids.
        /// </summary>
        enum Tcp_Table_Class
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS, 
            TCP_TABLE_OWNER_MODULE_ALL 
        }

        /// <summary>
        /// UDP_TABLE_OWNER_PID is 1 and yields rows carrying the owning pid.
        /// </summary>
        enum Udp_Table_Class
        { 
            UDP_TABLE_BASIC, 
            UDP_TABLE_OWNER_PID, 
            UDP_TABLE_OWNER_MODULE 
        }


        public static Objs ShowActiveTcpPort()
        {
            IntPtr tcpTable = IntPtr.Zero;
            int size = 0;
            uint ret = GetExtendedTcpTable(tcpTable, ref size, false, 
                            2, Tcp_Table_Class.TCP_TABLE_OWNER_PID_ALL, 0);

            // Any other result means the size could not be learned, so nothing is allocated.
            if (ret != ERROR_INSUFFICIENT_BUFFER)
            {
                return null;
            }

            tcpTable = Marshal.AllocHGlobal(size);
            
            ret = GetExtendedTcpTable(tcpTable, ref size, false, 
                            2, Tcp_Table_Class.TCP_TABLE_OWNER_PID_ALL, 0);

            // If the table grew between the two calls, this call also fails and null is returned
            // after freeing the buffer.
            if (ret != NO_ERROR)
            {
                Marshal.FreeHGlobal(tcpTable);
                return null;
            }

            // The first 32-bit value is the number of rows that follow.
            int tableRows = Marshal.ReadInt32(tcpTable);

            // Rows begin right after the count. Every row field is a uint, so no extra padding
            // precedes them.
            IntPtr rowPtr = new IntPtr(tcpTable.ToInt64() + 4);
            int size1 = Marshal.SizeOf(typeof(Mib_TcpRow_Owner_Pid));
            Objs objs = new Objs();
            for (int i = 0 ; i < tableRows ; i++)
            {
                    Obj obj = new Obj(F.Unique()) ;
                    Mib_TcpRow_Owner_Pid tcpRow = (Mib_TcpRow_Owner_Pid)Marshal.PtrToStructure(rowPtr, 
                        typeof(Mib_TcpRow_Owner_Pid));

                    obj.SetValue("App",ProcessName(tcpRow.OwningPid));

                    obj.SetValue("Local",new IPAddress(tcpRow.LocalAddr).ToString());
                    // Port1 is the local port and Port2 the remote one.
                    obj.SetValue("Port1",Revert(Convert.ToInt32(tcpRow.LocalPort)));
                
                    obj.SetValue("Remote",new IPAddress(tcpRow.RemoteAddr).ToString());
                    obj.SetValue("Port2", Revert(Convert.ToInt32(tcpRow.RemotePort)));

                    obj.SetValue("State",((Mib_Tcp_State)tcpRow.State).ToString());
                    obj.SetValue("PID", tcpRow.OwningPid);

                    obj.ChangeMode = 0;

                    objs.AddObj(obj);
                    // Advances to the next row by the struct size. For TCP that is 24 bytes; for
                    // UDP it is 12.
                    rowPtr = (IntPtr)((long)rowPtr + size1);

            }
            Marshal.FreeHGlobal(tcpTable);
            return objs;
        }

        public static Objs ShowActiveUdpPort()
        {
            IntPtr udpTable = IntPtr.Zero;
            int size = 0;
            uint ret = GetExtendedUdpTable(udpTable, ref size, false, 
                              2, Udp_Table_Class.UDP_TABLE_OWNER_PID, 0);

            if (ret != ERROR_INSUFFICIENT_BUFFER)
            {
                return null;
            }
            
            udpTable = Marshal.AllocHGlobal(size);

            ret = GetExtendedUdpTable(udpTable, ref size, false, 
                          2, Udp_Table_Class.UDP_TABLE_OWNER_PID, 0);

            if (ret != NO_ERROR)
            {
                Marshal.FreeHGlobal(udpTable);
                return null;
            }

            int tableRows = Marshal.ReadInt32(udpTable);

            IntPtr rowPtr = (IntPtr)((long)udpTable + 4);
            int size1 = Marshal.SizeOf(typeof(Mib_UdpRow_Owner_Pid));
            Objs objs = new Objs();
            for (int i = 0 ; i < tableRows ; i++)
            {
                Obj obj = new Obj(F.Unique()) ;
                Mib_UdpRow_Owner_Pid tcpRow = (Mib_UdpRow_Owner_Pid)Marshal.PtrToStructure(rowPtr, 
                    typeof(Mib_UdpRow_Owner_Pid));
                obj.SetValue("App",ProcessName(tcpRow.OwningPid));
                obj.SetValue("Local",new IPAddress(tcpRow.LocalAddr).ToString());
                obj.SetValue("Port",Revert(Convert.ToInt32(tcpRow.LocalPort)));
                obj.SetValue("PID", tcpRow.OwningPid);
                objs.AddObj(obj);
                obj.ChangeMode = 0;

                rowPtr = (IntPtr)((long)rowPtr + size1);
            }

            Marshal.FreeHGlobal(udpTable);

            return objs;
        }

        // Revert Endianness
        static int Revert(int n)
        {
            // Swaps the two low bytes. Port 80 is stored as bytes 0x00,0x50 and read as 20480;
            // 20480/256 = 80 and 20480%256 = 0, so the result is 80.
            return n / 256 + (n % 256) * 256;
        }

        // A process that has exited since the table was read has no name: "".
        static string ProcessName(uint pid)
        {
            try
            {
                return Process.GetProcessById((int)pid).ProcessName;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            return "";
        }

    }
}

/*
 * Network helpers built on System.Net.NetworkInformation: list local IPv4 addresses, report
 * adapter hardware addresses, pick the first port in a range that has no active TCP or UDP
 * listener, and build an IPEndPoint from text or a port number. When no IP is given, GetEndPoint
 * takes CF.LocalIP, or when that is "" the first comma-separated address GetLocalIP returns. Every query
 * reads live adapter or listener state, so results can change between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Calnodex
{
    /// <summary>
    /// 网络相关的函数
    /// </summary>
    public static class NetFuntion
    {
        /// <summary>
        /// Returns a new array one longer than data, with b at index 0; for b = 7 and data {1, 2}
        /// the result is {7, 1, 2}. A null data throws before anything is copied.
        /// </summary>
        public static byte[] ASend(byte b, byte[] data)
        {
            var d = new byte[data.Length + 1];
            d[0] = b;
            Buffer.BlockCopy(data, 0, d, 1, data.Length);
            return d;
        }

        /// <summary>
        /// 获取本机的IP地址
        /// </summary>
        /// <returns></returns>
        public static string GetLocalIP()
        {
            var netCards = NetworkInterface.GetAllNetworkInterfaces();  //获取本机所有网卡

            // Addresses from adapters that are Up are collected in two passes, DNS-eligible ones
            // first and then the rest, so a caller taking the first entry gets a DNS-eligible
            // address when one exists.
            var ipStr = "";
            foreach (NetworkInterface netCard in netCards)   //循环判断每块网卡的通信状态
            {
                if (netCard.OperationalStatus == OperationalStatus.Up)  //找到有通信功能的网卡
                {
                    IPInterfaceProperties ipProperties = netCard.GetIPProperties();
                    foreach (var ipAddressEntry in ipProperties.UnicastAddresses)
                    {
                        // Only IPv4 unicast addresses are kept, and loopback is excluded by
                        // comparing its text form.
                        if (ipAddressEntry.Address.AddressFamily == AddressFamily.InterNetwork
                            && ipAddressEntry.Address.ToString() != "127.0.0.1"
                            && ipAddressEntry.IsDnsEligible)
                        {
                            ipStr += ipAddressEntry.Address.ToString() + ",";
                        }
                    }
                }
            }
            foreach (NetworkInterface netCard in netCards)   //循环判断每块网卡的通信状态
            {
                if (netCard.OperationalStatus == OperationalStatus.Up)  //找到有通信功能的网卡
                {
                    IPInterfaceProperties ipProperties = netCard.GetIPProperties();
                    foreach (var ipAddressEntry in ipProperties.UnicastAddresses)
                    {
                        if (ipAddressEntry.Address.AddressFamily == AddressFamily.InterNetwork
                            && ipAddressEntry.Address.ToString() != "127.0.0.1"
                            && !ipAddressEntry.IsDnsEligible)
                        {
                            ipStr += ipAddressEntry.Address.ToString() + ",";
                        }
                    }
                }
            }
            // Drops the trailing comma; when no address was found, the result falls back to
            // loopback, so the string is never empty.
            string s = ipStr.TrimEnd(',');
            if (s.Length == 0)
            {
                s = "127.0.0.1";
            }
            return s;
        }

        /// <summary>
        /// 获取速度最快的有效网卡的MAC
        /// </summary>
        public static string GetMacAddress()
        {
            string sMacAddress = string.Empty;
            // Starting below zero lets an adapter that reports speed 0 still be chosen.
            long maxSpeed = -1;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                Console.WriteLine("Found MAC Address: " + nic.GetPhysicalAddress() + " Type: " + nic.NetworkInterfaceType);

                var tempMac =  nic.GetPhysicalAddress().ToString();
                // Addresses shorter than 12 hex characters are skipped. Because the test is strict
                // greater-than, a tie keeps the first adapter found. Returns an empty string when
                // no adapter qualifies.
                if (nic.Speed > maxSpeed && !string.IsNullOrEmpty(tempMac) && tempMac.Length >= 12)
                {
                    Console.WriteLine("New Max Speed = " + nic.Speed + ", MAC: " + tempMac);
                    maxSpeed = nic.Speed;
                    sMacAddress = tempMac;
                }
            }
            return sMacAddress;
        }

        /// <summary>
        /// 获取全部的有效网卡的MAC
        /// </summary>
        public static string GetMacAddresses()
        {
            var s = new List<string>();
            var sMacAddress = "";

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var tempMac = nic.GetPhysicalAddress().ToString();
                // Skips adapters with no hardware address and any address already listed, so each
                // address appears once, on a line giving the MAC, the type, and the speed after a
                // slash.
                if (tempMac.Length > 0 && !s.Contains(tempMac))
                {
                    s.Add(tempMac);
                    sMacAddress += "MAC: " + tempMac + " Type: " + nic.NetworkInterfaceType + "/" + nic.Speed + "\r\n";
                }
            }
            // Removes only the final line break, so the lines stay separated by CRLF.
            return sMacAddress.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// 获取下一个可用的TCP端口
        /// </summary>
        public static int NextOpenTcpPort(int startPort, int endPort)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // The listener list is read once, before the scan, so ports opened during the loop are
            // not seen.
            var endPoints = properties.GetActiveTcpListeners();

            var isOpen = true;
            // Returns the first port in startPort..endPort, inclusive, that no active TCP listener
            // uses; for 8000..8002 with 8000 taken, it returns 8001. Returns 0 if every port is
            // taken or startPort exceeds endPort.
            for (var port = startPort; port <= endPort; port++)
            {
                isOpen = true;
                foreach (var item in endPoints)
                {
                    if (item.Port == port)
                    {
                        isOpen = false;
                        break;
                    }
                }
                if (isOpen)
                {
                    return port;
                }
            }
            return 0;
        }

        /// <summary>
        /// 获取下一个可用的UDP端口
        /// </summary>
        public static int NextOpenUdpPort(int startPort, int endPort)
        {
            // Same scan as NextOpenTcpPort, but checked against active UDP listeners.
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var endPoints = properties.GetActiveUdpListeners();

            var isOpen = true;
            for (var port = startPort; port <= endPort; port++)
            {
                isOpen = true;
                foreach (var item in endPoints)
                {
                    if (item.Port == port)
                    {
                        isOpen = false;
                        break;
                    }
                }
                if (isOpen)
                {
                    return port;
                }
            }
            return 0;
        }

        /// <summary>
        /// 字符串格式 “192.168.1.1:21013” ，整数格式 21013 (此时选首内网首地址)
        /// </summary>
        /// <param name="endPoint"></param>
        /// <returns></returns>
        public static IPEndPoint GetEndPoint(object endPoint)
        {
            if (endPoint is string)
            {
                var s = (string)endPoint;
                var i = s.IndexOf(':');
                if (i >= 0)
                {
                    var ip = s.Substring(0, i);
                    var ps = s.Substring(i + 1);
                    var pt = int.Parse(ps);
                    // For text such as ":21013", the address is CF.LocalIP, or when that is "" the
                    // first entry of GetLocalIP.
                    if (ip.Length == 0)
                    {
                        var myIP = CF.LocalIP.Length > 0 ? CF.LocalIP : GetLocalIP().Split(',')[0];
                        return new IPEndPoint(IPAddress.Parse(myIP), pt);
                    }
                    else
                    {
                        return new IPEndPoint(IPAddress.Parse(ip), pt);
                    }
                }
            }
            else if (endPoint is int)
            {
                var myIP = CF.LocalIP.Length > 0 ? CF.LocalIP : GetLocalIP().Split(',')[0];
                return new IPEndPoint(IPAddress.Parse(myIP), (int)endPoint);
            }
            // Reached for a string with no colon, for null, or for any other type; the result is
            // loopback with port 0.
            return new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0);
        }
    }
}

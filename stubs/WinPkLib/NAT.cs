// Stand-in for the WinPkLib NAT driver: keeps the NAT table in memory, one table per protocol,
// with only the members that NatUpnpCallbacks calls.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace WinPkLib
{
    public static class NAT
    {
        public struct NatTableEntry
        {
            public ulong m_IpSrc;
            public ulong m_IpDst;
            public ushort m_portSrc;
            public ushort m_portDst;
        }

        private static readonly List<NatTableEntry> tcpTable = new List<NatTableEntry>();
        private static readonly List<NatTableEntry> udpTable = new List<NatTableEntry>();

        public static bool AddTcpPortMapping(string remoteHost, ushort externalPort, ushort internalPort, string internalClient, bool enabled, ulong leaseDuration)
        {
            return AddPortMapping(tcpTable, remoteHost, externalPort, internalPort, internalClient);
        }

        public static bool AddUdpPortMapping(string remoteHost, ushort externalPort, ushort internalPort, string internalClient, bool enabled, ulong leaseDuration)
        {
            return AddPortMapping(udpTable, remoteHost, externalPort, internalPort, internalClient);
        }

        public static bool DeleteTcpPortMapping(string remoteHost, ushort externalPort)
        {
            return DeletePortMapping(tcpTable, remoteHost, externalPort);
        }

        public static bool DeleteUdpPortMapping(string remoteHost, ushort externalPort)
        {
            return DeletePortMapping(udpTable, remoteHost, externalPort);
        }

        public static int GetNATTableTcp(NatTableEntry[] table)
        {
            return GetNATTable(tcpTable, table);
        }

        public static int GetNATTableUdp(NatTableEntry[] table)
        {
            return GetNATTable(udpTable, table);
        }

        public static void GetExternalIPAddress(StringBuilder address)
        {
            string found = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(unicast => unicast.Address.ToString())
                .FirstOrDefault();
            address.Clear().Append(found ?? "127.0.0.1");
        }

        private static bool AddPortMapping(List<NatTableEntry> table, string remoteHost, ushort externalPort, ushort internalPort, string internalClient)
        {
            lock (table)
            {
                ulong ipDst = IpStringToUlong(remoteHost);
                if (table.Any(entry => entry.m_IpDst == ipDst && entry.m_portDst == externalPort))
                {
                    return false;
                }
                table.Add(new NatTableEntry { m_IpDst = ipDst, m_portDst = externalPort, m_portSrc = internalPort, m_IpSrc = IpStringToUlong(internalClient) });
                return true;
            }
        }

        private static bool DeletePortMapping(List<NatTableEntry> table, string remoteHost, ushort externalPort)
        {
            lock (table)
            {
                ulong ipDst = IpStringToUlong(remoteHost);
                return table.RemoveAll(entry => entry.m_IpDst == ipDst && entry.m_portDst == externalPort) > 0;
            }
        }

        private static int GetNATTable(List<NatTableEntry> table, NatTableEntry[] copy)
        {
            lock (table)
            {
                int count = System.Math.Min(table.Count, copy.Length);
                table.CopyTo(0, copy, 0, count);
                return count;
            }
        }

        private static ulong IpStringToUlong(string ip)
        {
            string[] ipBytes = (ip ?? "").Split('.');
            if (ipBytes.Length != 4)
            {
                return 0;
            }
            return ((ulong)ushort.Parse(ipBytes[0]) << 24) + ((ulong)ushort.Parse(ipBytes[1]) << 16) + ((ulong)ushort.Parse(ipBytes[2]) << 8) + ushort.Parse(ipBytes[3]);
        }
    }
}

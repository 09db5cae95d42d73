using System;
using System.Net;
using System.Runtime.InteropServices;

/// <summary>
/// Native declarations for reading the IPv4 TCP table, with each row's owning process, from
/// iphlpapi.dll.
/// </summary>
public static class PInvoke
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, uint reserved);

    public enum TCP_TABLE_CLASS
    {
        TCP_TABLE_OWNER_PID_ALL = 5
    }

    /// <summary>
    /// One native row; the ports sit in the low two bytes of their DWORD in network byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPROW_OWNER_PID
    {
        public uint state;
        public uint localAddr;
        public uint localPort;
        public uint remoteAddr;
        public uint remotePort;
        public uint owningPid;

        public int LocalPort
        {
            get { return (ushort)IPAddress.NetworkToHostOrder((short)localPort); }
        }

        public int RemotePort
        {
            get { return (ushort)IPAddress.NetworkToHostOrder((short)remotePort); }
        }
    }

    /// <summary>
    /// The entry count, then the first row; the other rows follow it in the same buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPTABLE_OWNER_PID
    {
        public uint dwNumEntries;
        public MIB_TCPROW_OWNER_PID table;
    }
}

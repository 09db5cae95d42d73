/*
 * Lists the TCP connections owned by the first running process with a given name.
 * GetProcessTCPConnections turns the name into a process id, GetAllTcpConnections reads the whole
 * IPv4 TCP table through GetExtendedTcpTable into managed row structs, and each row whose owning
 * pid matches is wrapped as a TCPConnection. Nothing is cached, so every call reads a fresh table.
 */
using ExperimentalPlugin.ProcessTCPConnections.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static PInvoke;
namespace ExperimentalPlugin.ProcessTCPConnections
{
    public class ProcessTCPConnections
    {
        public static List<TCPConnection> GetProcessTCPConnections(string processName)
        {
            Process process = GetProcessByName(processName);
            if (process is null)
            {
                throw new Exception("Couldn't find process!");
            }

            int processId = process.Id;
            var tcpConnections = GetAllTcpConnections();

            var processTcpConnections = new List<TCPConnection>();
            foreach (var connection in tcpConnections)
            {
                if (connection.owningPid == processId)
                {
                    processTcpConnections.Add(new TCPConnection(connection));
                }
            }

            return processTcpConnections;
        }

        private static Process GetProcessByName(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            if (processes.Length == 0)
            {
                return null;
            }

            // When several processes share the name, only the first one returned is used, and
            // connections of the others are left out.
            return processes[0];
        }

        private static MIB_TCPROW_OWNER_PID[] GetAllTcpConnections()
        {
            MIB_TCPROW_OWNER_PID[] tTable;
            int AF_INET = 2;    // IP_v4
            int buffSize = 0;

            // how much memory do we need?
            uint ret = PInvoke.GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, AF_INET, PInvoke.TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
            // The sizing call passes no buffer, so it is expected to report 122 (insufficient
            // buffer) with buffSize set to the bytes needed; 0 is also accepted.
            switch (ret)
            {
                case 0:
                case 122:
                    break;
                default:
                    throw new Exception($"bad ret on check {ret}");
            }

            IntPtr buffTable = Marshal.AllocHGlobal(buffSize);
            try
            {
                // If the table grows between the two calls, this call can fail for lack of space
                // and throws.
                ret = PInvoke.GetExtendedTcpTable(buffTable, ref buffSize, true, AF_INET, PInvoke.TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                if (ret != 0)
                {
                    throw new Exception($"bad ret {ret}");
                }

                MIB_TCPTABLE_OWNER_PID tab = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(buffTable, typeof(MIB_TCPTABLE_OWNER_PID));
                // Rows begin right after the entry count at the head of the buffer; with a 4-byte
                // count and 24-byte rows, row i sits at offset 4 + 24 * i.
                IntPtr rowPtr = (IntPtr)((long)buffTable + Marshal.SizeOf(tab.dwNumEntries));
                tTable = new MIB_TCPROW_OWNER_PID[tab.dwNumEntries];
                for (int i = 0; i < tab.dwNumEntries; i++)
                {
                    MIB_TCPROW_OWNER_PID tcpRow = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
                    tTable[i] = tcpRow;
                    rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(tcpRow));   // next entry
                }
            }
            finally
            {
                // Runs on success and on throw, so the unmanaged buffer is released even when a
                // call fails; the rows were already copied into managed structs.
                Marshal.FreeHGlobal(buffTable);
            }

            return tTable;
        }
    }
}

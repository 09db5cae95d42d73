/*
 * Runs the plug-in's TCP-connection lookup and its hardware-scheduling check against the live
 * machine. One test opens a loopback listener and expects it among the current process's
 * connections, and another expects an error for an invented process name. A third writes HKLM
 * registry values and reads the flag back. Results arrive as an untyped object through a callback
 * and are read by reflection. Parallel test runs are turned off for the assembly, so no two tests
 * touch the registry or static plug-in state at once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ExperimentalPlugin.ProcessTCPConnections.Models;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests
{
    public class ExperimentalPluginTests
    {
        /// <summary>
        /// GetProperty returns null for an unknown name, so a misspelt property fails here with
        /// NullReferenceException.
        /// </summary>
        private static object Get(object result, string name)
        {
            return result.GetType().GetProperty(name).GetValue(result);
        }

        private static object TcpConnectionsOf(string processName)
        {
            // This returns whatever the callback stored by the time the call returns, so a
            // callback that runs later leaves it null.
            object result = null;
            new ixnevia.plugins.ExperimentalPlugin().getTCPConnectionsForProcess(processName, r => result = r);
            return result;
        }

        [Fact]
        public void getTCPConnectionsForProcess_ListsTheListeningPortOfTheProcess()
        {
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint after
            // Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var result = TcpConnectionsOf(Process.GetCurrentProcess().ProcessName);

                Assert.Equal(true, Get(result, "success"));
                Assert.Contains((TCPConnection[])Get(result, "result"), c => c.LocalPort == port && c.State == TCPConnection.TCPConnectionState.LISTEN);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void getTCPConnectionsForProcess_UnknownProcess_ReportsTheError()
        {
            // A fresh GUID makes it practically impossible for the name to match a running
            // process.
            var result = TcpConnectionsOf("no-such-process-" + Guid.NewGuid().ToString("N"));

            Assert.Equal(false, Get(result, "success"));
            Assert.Equal("Couldn't find process!", Get(result, "error"));
        }

        /// <summary>
        /// The supported-build flag is static and is never set back once false, so the 1909 case
        /// comes last.
        /// </summary>
        [Fact]
        public void isHAGSEnabled_NeedsHwSchMode2AndReleaseId2004()
        {
            const string releaseKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            const string graphicsKey = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
            try
            {
                // ReleaseId is written as a string value and HwSchMode as a DWORD, because
                // SetValue infers the registry kind from the .NET type.
                SetValue(releaseKey, "ReleaseId", "2004");
                SetValue(graphicsKey, "HwSchMode", 2);
                Assert.True(new ixnevia.plugins.ExperimentalPlugin().isHAGSEnabled);

                SetValue(graphicsKey, "HwSchMode", 1);
                Assert.False(new ixnevia.plugins.ExperimentalPlugin().isHAGSEnabled);

                SetValue(graphicsKey, "HwSchMode", 2);
                SetValue(releaseKey, "ReleaseId", "1909");
                Assert.False(new ixnevia.plugins.ExperimentalPlugin().isHAGSEnabled);
            }
            finally
            {
                // CreateSubKey opens the key or creates it, and DeleteValue with false doesn't
                // throw when the value is absent. Writing and deleting HKLM values needs
                // administrator rights.
                Registry.LocalMachine.CreateSubKey(releaseKey).DeleteValue("ReleaseId", false);
                Registry.LocalMachine.CreateSubKey(graphicsKey).DeleteValue("HwSchMode", false);
            }
        }

        private static void SetValue(string key, string name, object value)
        {
            using (var registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue(name, value);
            }
        }
    }
}

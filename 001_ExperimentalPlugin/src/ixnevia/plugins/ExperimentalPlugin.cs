/*
 * Reports whether hardware scheduling is switched on in the graphics driver registry and lists the
 * TCP connections of a named process for a host callback. The constructor probes the OS version
 * and may clear a static flag that the isHAGSEnabled getter checks first. Exceptions in these
 * members are swallowed and become false or an error object instead of being thrown.
 */
using ExperimentalPlugin.ProcessTCPConnections;
using ExperimentalPlugin.ProcessTCPConnections.Models;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using static ExperimentalPlugin.ProcessTCPConnections.Models.TCPConnection;

namespace ixnevia.plugins
{
    public class ExperimentalPlugin : IDisposable
    {
        private const string kGraphicsDriversRegKey = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
        private const string kWindowsReleaseRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string kHAGSRegKeyValue = "HwSchMode";
        private const int kMinOWBuildVersion = 2004;

        /// <summary>
        /// Static and starting true, so all instances share it and a constructor can only turn it
        /// off; when the version checks end early it stays true.
        /// </summary>
        private static bool _isSupportedWindows10Build = true;

        public ExperimentalPlugin()
        {
            try
            {
                var osInfo = new Imports.OSVERSIONINFOEX();
                osInfo.OSVersionInfoSize = Marshal.SizeOf(typeof(Imports.OSVERSIONINFOEX));
                if (Imports.RtlGetVersion(ref osInfo) != 0)
                {
                    return;
                }

                if (osInfo.MajorVersion < 10)
                {
                    _isSupportedWindows10Build = false;
                    return;
                }

                // A ReleaseId of 1909 parses to 1909 and fails the 2004 check; a missing value
                // gives an empty string, which throws and is caught, leaving the flag unchanged.
                var currentBuild = int.Parse(Registry.GetValue(kWindowsReleaseRegKey, "ReleaseId", "")?.ToString() ?? string.Empty);
                if (currentBuild < kMinOWBuildVersion)
                {
                    _isSupportedWindows10Build = false;
                }
            }
            catch (Exception)
            {
            }
        }

        public bool isHAGSEnabled
        {
            get
            {
                try
                {
                    if (!_isSupportedWindows10Build)
                    {
                        return false;
                    }

                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(kGraphicsDriversRegKey, false))
                    {
                        object regValue = key.GetValue(kHAGSRegKeyValue);
                        if (regValue is null)
                        {
                            return false;
                        }

                        // A stored 2 counts as enabled; a value that is not a DWORD makes the cast
                        // throw and a missing key leaves key null, and both end in the catch as
                        // false.
                        return (int)regValue == 2;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void getTCPConnectionsForProcess(string processName, Action<object> callback)
        {
            try
            {
                var connections = ProcessTCPConnections.GetProcessTCPConnections(processName);
                callback(new
                {
                    success = true,
                    result = connections.ToArray()
                });
            }
            catch (Exception ex)
            {
                // If the callback itself throws on the success path, it is called a second time
                // here with that error.
                callback(new
                {
                    success = false,
                    error = ex.Message
                });
            }
        }

        public void Dispose()
        {
        }
    }
}

/*
 * Declares the ntdll.dll RtlGetVersion call and the OSVERSIONINFOEX layout it fills, so version
 * numbers come straight from the native call.
 */
using System.Runtime.InteropServices;

namespace ixnevia.plugins
{
    /// <summary>
    /// Native declarations for reading the real OS version from ntdll.dll.
    /// </summary>
    internal static class Imports
    {
        [DllImport("ntdll.dll")]
        public static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            /// <summary>
            /// The caller must set this to the struct's marshalled size before calling
            /// RtlGetVersion, which uses it to check the layout.
            /// </summary>
            public int OSVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            /// <summary>
            /// With the Unicode charset this marshals as 128 UTF-16 characters stored inline in the
            /// struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            public ushort ServicePackMajor;
            public ushort ServicePackMinor;
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }
    }
}

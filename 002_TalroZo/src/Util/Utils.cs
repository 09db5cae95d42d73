using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TalroZo.Util
{
    public static class Utils
    {
        public static void MakeFileReadWrite(string path)
        {
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Grants the current user write access through the file's access-control list. Where the
        /// platform has none, it logs that and returns.
        /// </summary>
        public static void AddWriteAccessToFile(string path)
        {
            try
            {
                var security = File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().Name, FileSystemRights.Write, AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
            catch (PlatformNotSupportedException ex)
            {
                Logger.LogWarning("No access-control list to change on this platform: " + ex.Message);
            }
        }
    }
}

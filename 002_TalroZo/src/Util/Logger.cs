/*
 * The four public methods differ only in the level tag they hand to Log, which writes one line per
 * call with a local, millisecond timestamp.
 */
using System;
using System.IO;

namespace TalroZo.Util
{
    /// <summary>
    /// Appends one timestamped line a message to TalroZo.log in the temp folder, from any thread.
    /// </summary>
    public static class Logger
    {
        private static readonly string s_LogPath = Path.Combine(Path.GetTempPath(), "TalroZo.log");
        /// <summary>
        /// Serialises writers within this process so that lines from concurrent threads don't
        /// interleave.
        /// </summary>
        private static readonly object s_LogLock = new object();

        public static void LogInfo(string message)
        {
            Log("INFO", message);
        }

        public static void LogWarning(string message)
        {
            Log("WARNING", message);
        }

        public static void LogError(string message)
        {
            Log("ERROR", message);
        }

        public static void LogCritical(string message)
        {
            Log("CRITICAL", message);
        }

        private static void Log(string level, string message)
        {
            lock (s_LogLock)
            {
                try
                {
                    // AppendAllText opens and closes the file on every call. An IOException, such
                    // as the file being held elsewhere, drops the line without notice, while other
                    // exceptions reach the caller.
                    File.AppendAllText(s_LogPath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
            }
        }
    }
}

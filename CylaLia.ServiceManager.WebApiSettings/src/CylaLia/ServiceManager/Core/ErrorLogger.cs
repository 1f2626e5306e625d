using System;
using System.IO;

namespace CylaLia.ServiceManager.Core
{
    /// <summary>Appends errors to Logs\WMSSettings.log beside the program; logging never throws.</summary>
    public static class ErrorLogger
    {
        /// <summary>
        /// The lock serializes appends from concurrent callers so their entries do not interleave
        /// in the shared file.
        /// </summary>
        private static readonly object sync = new object();

        public static void LogEx(Exception ex)
        {
            LogEx(ex, "");
        }

        public static void LogEx(Exception ex, string message)
        {
            // Any failure, such as an unwritable folder or a locked file, is swallowed so that
            // logging never throws into the caller.
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(folder);
                lock (sync)
                    File.AppendAllText(Path.Combine(folder, "WMSSettings.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message} {ex}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}

/*
 * Checks an exception, or its direct inner exception, for a COM error whose HRESULT is in a fixed
 * list. On a match it logs the error and tries one reconnect. If that fails, it may end the
 * process, depending on the setting.
 */
using System;
using System.Runtime.InteropServices;
using CylaLia.ConfigurationWMS;
using NLog;

namespace CylaLia.Connection
{
    /// Recognises a lost ERP (DI API) connection in an exception: reconnects it, or stops the server when the settings say so.
    public class ExceptionConnectionManager
    {
        private static readonly Logger log = LogManager.GetLogger("CylaLia WMS Server");
        private static readonly int[] LostConnection = { unchecked((int)0x80010108), unchecked((int)0x800706BA), unchecked((int)0x800706BE), unchecked((int)0x80010114) };

        public static ExceptionConnectionManager Manager { get; } = new ExceptionConnectionManager();

        public void CheckException_HRESULT(WMSConnection conn, Exception ex)
        {
            // Only one level of InnerException is checked, so a COMException nested deeper is
            // ignored.
            var com = ex as COMException ?? ex?.InnerException as COMException;
            if (com == null || Array.IndexOf(LostConnection, com.ErrorCode) < 0) return;
            log.Error("ERP connection lost (HRESULT 0x{0:X8})", com.ErrorCode);
            // A null connection or a failed Connect falls through to the setting. When the setting
            // is off, the method just returns.
            if (conn != null && conn.Connect()) return;
            if (WMSConfiguration.Manager.StopServerWhenSAPDIConnectionLost)
            {
                log.Fatal("Stopping the WMS server: the ERP connection is lost");
                // Writes out buffered log targets before Environment.Exit ends the process with
                // code 1.
                LogManager.Flush();
                Environment.Exit(1);
            }
        }
    }
}

/*
 * Copies a terminal's connection details (server, database, WMS user, PF flag) and the company's
 * quantity precision and date and time formats from a WMSConnection into plain settable
 * properties.
 */
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Model
{
    /// The settings a terminal reads after login: its company and the company's formats.
    public class WMSSettings
    {
        public WMSSettings(WMSConnection conn)
        {
            // With a null connection every property keeps its default: null strings, false and
            // zero precision.
            if (conn == null) return;
            ServerName = conn.ServerName;
            DatabaseName = conn.DatabaseName;
            WMSUserName = conn.WMSUserName;
            IsPFInstalled = conn.IsPFInstalled;
            // The formats are read through FormattingSapSettings built on the same connection.
            var formats = new FormattingSapSettings(conn);
            QuantityPrecision = formats.QtyPrecision;
            DateFormat = formats.DateFormat;
            TimeFormat = formats.TimeFormat;
        }

        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string WMSUserName { get; set; }
        public bool IsPFInstalled { get; set; }
        public int QuantityPrecision { get; set; }
        public string DateFormat { get; set; }
        public string TimeFormat { get; set; }
    }
}

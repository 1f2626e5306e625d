/*
 * Entry of ConnectionManager's token map: who a token logged in as and for which company; LastUsed
 * starts at creation and drives idle logout.
 */
using System;

namespace CylaLia.Connection
{
    /// A connection registered under a client token.
    public class ConnectionData
    {
        public string Token { get; set; }
        public string UserName { get; set; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string WMSUserName { get; set; }
        public WMSConnection Connection { get; set; }
        public DateTime LastUsed { get; set; } = DateTime.Now;
    }
}

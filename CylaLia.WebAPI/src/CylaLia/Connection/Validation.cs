using System.Linq;
using CylaLia.ConfigurationWMS;

namespace CylaLia.Connection
{
    /// Whether a WMS user is set up (and enabled) for a company in the service settings.
    public class Validation
    {
        public static Validation Manager { get; } = new Validation();

        public string InitErrorMessage { get; private set; } = "";

        public bool UserInCompany(string serverName, string databaseName, string wmsUserName) => FindUser(serverName, databaseName, wmsUserName) != null;

        public bool UserEnableInCompany(string serverName, string databaseName, string wmsUserName) => FindUser(serverName, databaseName, wmsUserName)?.Enable == true;

        /// Checks that the service settings hold companies to log in to.
        public void Reload()
        {
            InitErrorMessage = WMSConfiguration.Manager.Companies.Count == 0 ? "No company is configured for the WMS server." : "";
        }

        private static CylaLia.Configuration.WMSUserSSettings FindUser(string serverName, string databaseName, string wmsUserName) =>
            WMSConfiguration.Manager.Companies
                .FirstOrDefault(c => string.Equals(c.ServerName, serverName, System.StringComparison.InvariantCultureIgnoreCase) && string.Equals(c.DatabaseName, databaseName, System.StringComparison.InvariantCultureIgnoreCase))?.Users
                .FirstOrDefault(u => string.Equals(u.Name, wmsUserName, System.StringComparison.InvariantCultureIgnoreCase));
    }
}

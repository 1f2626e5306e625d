using System.Linq;
using CylaLia.ConfigurationWMS;

namespace CylaLia.Configuration
{
    public class WMSConfigurationHelper
    {
        public static WMSConfigurationHelper Manager { get; } = new WMSConfigurationHelper();

        /// <summary>The language set for the WMS user of the company in the settings, else null.</summary>
        public string GetUserLanguager(string serverName, string databaseName, string wmsUserName)
        {
            return WMSConfiguration.Manager.Companies
                .FirstOrDefault(c => c.ServerName == serverName && c.DatabaseName == databaseName)?.Users
                .FirstOrDefault(u => u.Name == wmsUserName)?.Language;
        }
    }
}

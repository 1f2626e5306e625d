using System.Collections.Generic;

namespace CylaLia.Configuration
{
    /// <summary>The WMS users' settings of one company database.</summary>
    public class CompanyConfig
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public List<WMSUserSSettings> Users { get; set; } = new List<WMSUserSSettings>();
    }
}

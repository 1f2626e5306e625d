using System;
using CylaLia.ConfigurationWMS;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base
{
    /// The server's settings (WMSServerConfiguration.json) read by name.
    public static class BaseConfigService
    {
        /// A setting asked for by name: IsMultitenant is the server's SAPMultiTenant; no other name is asked for.
        public static T GetValue<T>(string name) =>
            name.Equals("IsMultitenant", StringComparison.InvariantCultureIgnoreCase) ? BusinessProperty.Convert<T>(WMSConfiguration.Manager.SAPMultiTenant) : default(T);

        public static MultiWmsSettings GetMultiWMSSettings() => new MultiWmsSettings { IsMultitenant = GetValue<bool>("IsMultitenant") };
    }

    public class MultiWmsSettings
    {
        public bool IsMultitenant { get; set; }
    }
}

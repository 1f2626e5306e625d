using System;
using System.Collections.Generic;
using CylaLia.ConfigurationWMS;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base
{
    /// The server's settings (WMSServerConfiguration.json) read by name.
    public static class BaseConfigService
    {
        /// Names under which the settings are asked for here and the setting each stands for.
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "IsMultitenant", nameof(WMSConfiguration.SAPMultiTenant) }
        };

        public static T GetValue<T>(string name)
        {
            var property = typeof(WMSConfiguration).GetProperty(names.TryGetValue(name, out var setting) ? setting : name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            return property == null ? default(T) : BusinessProperty.Convert<T>(property.GetValue(WMSConfiguration.Manager));
        }

        public static MultiWmsSettings GetMultiWMSSettings() => new MultiWmsSettings { IsMultitenant = GetValue<bool>("IsMultitenant") };
    }

    public class MultiWmsSettings
    {
        public bool IsMultitenant { get; set; }
    }
}

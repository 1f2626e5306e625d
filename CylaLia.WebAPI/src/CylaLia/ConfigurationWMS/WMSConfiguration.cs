/*
 * Holds the WMS server settings as one object kept as indented JSON under the common application
 * data folder. Manager creates it once under a lock, from that file when it exists and with
 * defaults otherwise, and hands every caller the same instance; Save writes it back, and
 * ReloadConfiguration copies another instance's values into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CylaLia.Configuration;
using Newtonsoft.Json;

namespace CylaLia.ConfigurationWMS
{
    /// <summary>
    /// The service's settings, kept as JSON in the common application data folder; the settings
    /// program (002) writes them and the service reads them at start.
    /// </summary>
    public class WMSConfiguration
    {
        /// <summary>
        /// Serializes the check and creation in Manager, so two first callers cannot end up with
        /// two instances.
        /// </summary>
        private static readonly object Lock = new object();
        private static WMSConfiguration _manager;

        public static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia", "CylaLia WMS", "Server", "WMSServerConfiguration.json");

        public static WMSConfiguration Manager
        {
            get
            {
                lock (Lock)
                {
                    if (_manager == null)
                        _manager = File.Exists(SettingsPath) ? Read(SettingsPath) : new WMSConfiguration();
                    return _manager;
                }
            }
        }

        public int Port { get; set; }
        public int PortSSL { get; set; }
        public string SLDServerSAP { get; set; }
        public string LicenseServerCylaLia { get; set; }
        public int DecoderType { get; set; }
        public int DbServerType { get; set; }
        public int ConnectionCleanupPeriod { get; set; }
        public int ConnectionCleanupIdleTime { get; set; }
        public bool StopServerWhenSAPDIConnectionLost { get; set; }
        public bool SAPMultiTenant { get; set; }
        public string ServiceLayerAddress { get; set; }
        public List<ServerAdressConfig> ServerAdresses { get; set; } = new List<ServerAdressConfig>();
        public List<CompanyConfig> Companies { get; set; } = new List<CompanyConfig>();

        public bool SettingsExists() => File.Exists(SettingsPath);

        public void Save() => SaveAsJson(SettingsPath);

        public void SaveAsJson(string path)
        {
            // GetFullPath comes first because, for a bare name such as "x.json", GetDirectoryName
            // gives an empty string, which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public WMSConfiguration LoadFromJson(string path) => Read(path);

        /// <summary>Takes over every setting of the given configuration (an imported file).</summary>
        public void ReloadConfiguration(WMSConfiguration configuration)
        {
            // Copies by a JSON round trip; Replace puts the imported lists in place of
            // ServerAdresses and Companies, so two stored plus two imported companies leave two,
            // not four.
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(configuration), this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        /// <summary>
        /// Replace here too: the lists that the initializers create are swapped for the file's
        /// rather than added to.
        /// </summary>
        private static WMSConfiguration Read(string path) => JsonConvert.DeserializeObject<WMSConfiguration>(File.ReadAllText(path), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
    }
}

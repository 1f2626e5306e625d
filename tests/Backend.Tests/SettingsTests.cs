using System.IO;
using CylaLia.Configuration;
using CylaLia.ConfigurationWMS;
using Xunit;

namespace Backend.Tests
{
    /// <summary>002's settings export and import (B5, B6) through the service's settings class.</summary>
    public class SettingsTests
    {
        [Fact]
        public void ExportedSettingsComeBackOnImport()
        {
            var file = Path.GetTempFileName();
            var manager = WMSConfiguration.Manager;
            var port = manager.Port;
            try
            {
                manager.Port = 8123;
                manager.Companies.Add(new CompanyConfig { ServerName = "127.0.0.1", DatabaseName = "wms_export", Users = { new WMSUserSSettings { Name = "anna", Language = "pl-PL", Enable = true } } });
                manager.SaveAsJson(file);
                manager.Port = 1;
                manager.Companies.RemoveAll(c => c.DatabaseName == "wms_export");

                manager.ReloadConfiguration(manager.LoadFromJson(file));

                Assert.Equal(8123, manager.Port);
                Assert.Equal("pl-PL", WMSConfigurationHelper.Manager.GetUserLanguager("127.0.0.1", "wms_export", "anna"));
            }
            finally
            {
                manager.Port = port;
                manager.Companies.RemoveAll(c => c.DatabaseName == "wms_export");
                File.Delete(file);
            }
        }
    }
}

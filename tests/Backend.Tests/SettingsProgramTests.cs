using System.Linq;
using CylaLia.Configuration;
using CylaLia.ConfigurationWMS;
using CylaLia.Connection;
using CylaLia.ServiceManager.WebApiSettings.Models;
using CylaLia.ServiceManager.WebApiSettings.Utilities.Exceptions;
using Xunit;

namespace Backend.Tests
{
    /// <summary>002's settings screen logic (B1-B3) through its SettingHelper, without WPF.</summary>
    public class SettingsProgramTests
    {
        [Fact] // B1, B2, B3: the screen's model gets the service settings, a Service Layer address is saved with http://, and without the DI API no company list
        public void Settings_model_loads_and_updates_the_service_settings()
        {
            var manager = WMSConfiguration.Manager;
            var (port, serviceLayer) = (manager.Port, manager.ServiceLayerAddress);
            try
            {
                manager.Port = 8124;
                var model = new WMSSettingViewModel();
                SettingHelper.Manager.PreparingSettingViewModel(model);
                Assert.Equal(8124, model.Port);
                model.ServiceLayerAddress = "host:50000";
                SettingHelper.Manager.UpdateWMSConfiguratorObject(model);
                Assert.Equal("http://host:50000", manager.ServiceLayerAddress);
                Assert.Throws<SAPDIApiException>(() => SettingHelper.Manager.LoadDataGridCompany(model));
            }
            finally
            {
                manager.Port = port;
                manager.ServiceLayerAddress = serviceLayer;
            }
        }

        [Fact] // B4: the registered tenant servers come into the register window's rows with their Enable flag
        public void Registered_servers_load_into_the_model()
        {
            var servers = WMSConfiguration.Manager.ServerAdresses;
            servers.Add(new ServerAdressConfig { ServerAdress = "fw-b4:30015", Enable = false });
            try
            {
                var model = new WMSSettingViewModel();
                SettingHelper.Manager.PreparingSettingViewModel(model);
                Assert.False(model.ListServerAdressModel.Single(s => s.ServerAdress == "fw-b4:30015").Enable);
            }
            finally { servers.RemoveAll(s => s.ServerAdress == "fw-b4:30015"); }
        }

        [Fact] // B5: an import fills the open screen's model again from the settings: each server address once
        public void Import_lists_each_server_address_once()
        {
            var servers = WMSConfiguration.Manager.ServerAdresses;
            servers.Add(new ServerAdressConfig { ServerAdress = "fw-b5:30015", Enable = true });
            try
            {
                var model = new WMSSettingViewModel();
                SettingHelper.Manager.PreparingSettingViewModel(model); // the screen opens
                SettingHelper.Manager.PreparingSettingViewModel(model); // the import reloads it
                Assert.Single(model.ListServerAdressModel, s => s.ServerAdress == "fw-b5:30015");
            }
            finally { servers.RemoveAll(s => s.ServerAdress == "fw-b5:30015"); }
        }

        [Fact] // B12: the per-user settings of a company decide the login: a user listed but disabled is refused
        public void User_settings_decide_who_may_log_in()
        {
            var company = new CompanyConfig { ServerName = "127.0.0.1", DatabaseName = "fw_b12", Users = { new WMSUserSSettings { Name = "fw-on", Enable = true }, new WMSUserSSettings { Name = "fw-off" } } };
            WMSConfiguration.Manager.Companies.Add(company);
            try
            {
                Assert.True(Validation.Manager.UserEnableInCompany("127.0.0.1", "fw_b12", "FW-ON"));
                Assert.True(Validation.Manager.UserInCompany("127.0.0.1", "fw_b12", "fw-off"));
                Assert.False(Validation.Manager.UserEnableInCompany("127.0.0.1", "fw_b12", "fw-off"));
            }
            finally { WMSConfiguration.Manager.Companies.Remove(company); }
        }
    }
}

using CylaLia.ConfigurationWMS;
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
    }
}

/*
 * Edits the list of registered server addresses held by the shared settings view model.
 * btnSave_Click rebuilds the configuration's ServerAdresses from the bound list and drops entries
 * whose address is empty. It then closes the window, persists the configuration on a worker thread
 * and reports the outcome on the main window.
 */
using CylaLia.Configuration;
using CylaLia.ConfigurationWMS;
using CylaLia.ServiceManager.Core;
using CylaLia.ServiceManager.WebApiSettings.Models;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CylaLia.ServiceManager.WebApiSettings.Forms
{
    /// <summary>
    /// Interaction logic for RegisterServer.xaml
    /// </summary>
    public partial class RegisterServer : MetroWindow
    {
        public RegisterServer(WMSSettingViewModel WMSSettingViewModel)
        {
            InitializeComponent();
            _WMSSettingViewModel = WMSSettingViewModel;
            LoadData();
        }

        private void LoadData()
        {
            // The caller's own view model becomes the DataContext, so btnSave_Click reads the same
            // object that the caller holds.
            this.DataContext = _WMSSettingViewModel;
        }
        private WMSSettingViewModel _WMSSettingViewModel { get; set; }


        private async void btnSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MetroWindow mainWindow = System.Windows.Application.Current.MainWindow as MetroWindow;

            WMSSettingViewModel viewModel = this.DataContext as WMSSettingViewModel;

            var registeredServer = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ServerAdresses;
            // Clearing first makes the saved addresses match the list exactly, so addresses
            // removed from the list are removed from the configuration too.
            registeredServer.Clear();
            // RemoveAll changes the shared list in place, so blank rows also disappear from the
            // caller's view model; for example, rows A, empty, B are saved as two entries.
            viewModel.ListServerAdressModel.RemoveAll(prp => string.IsNullOrEmpty(prp.ServerAdress));

            foreach (var server in viewModel.ListServerAdressModel)
                registeredServer.Add(new ServerAdressConfig() { ServerAdress = server.ServerAdress, Enable = server.Enable });

            string message = "";
            bool result = false;
            // Closing the window here is why the result message is shown on the main window.
            this.DialogResult = true;
            await Task.Run(() =>
           {
               try
               {
                   CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Save();
                   result = true;
                   message = "Server adresses saved";
               }
               catch (Exception ex)
               {
                   CylaLia.ServiceManager.Core.ErrorLogger.LogEx(ex);
                   result = false;
                   message = ex.Message;
               }
           });

            if (result)
                await DialogManager.ShowMessageAsync(mainWindow, "Successfully", message);
            else
                await DialogManager.ShowMessageAsync(mainWindow, "Error", message);
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }


    }
}

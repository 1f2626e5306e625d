/*
 * Edits per-user settings for one company. LoadData asks the license server for its terminal
 * users, merges each one with the language and enable flag saved in the WMS configuration, and
 * binds the rows. btnSave_Click replaces that company's saved user list with the rows, then
 * persists the configuration on a worker thread and reports the outcome on the main window. Both
 * methods find the company by matching server and database name, so an entry created by a save is
 * found by the next load.
 */
using CylaLia.ServiceManager.Core;
using CylaLia.ServiceManager.WebApiSettings.Models;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CylaLia.ServiceManager.WebApiSettings.Forms
{
    /// <summary>
    /// Interaction logic for CompanyUserSettingsWindow.xaml
    /// </summary>
    public partial class CompanyUserSettingsWindow : MetroWindow
    {
        /// <summary>
        /// LoadData runs inside the constructor, so the license server is contacted before the
        /// window is shown, and both fields must be assigned before that call.
        /// </summary>
        public CompanyUserSettingsWindow(WMSSettingViewModel WMSSettingViewModel, CompanyModel companyModel)
        {
            InitializeComponent();
            _WMSSettingViewModel = WMSSettingViewModel;
            _companyModel = companyModel;
            LoadData();
        }

        private WMSSettingViewModel _WMSSettingViewModel { get; set; }
        private CompanyModel _companyModel { get; set; }


        private async void btnSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MetroWindow mainWindow = System.Windows.Application.Current.MainWindow as MetroWindow;

            CompanyUsersSettingsViewModel viewModel = this.DataContext as CompanyUsersSettingsViewModel;

            // A company matches only when both ServerName and DatabaseName are equal;
            // string.Equals here is an ordinal, case-sensitive comparison.
            var companyConfig = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Companies.FirstOrDefault(prp => prp.ServerName.Equals(_companyModel.ServerName) && prp.DatabaseName.Equals(_companyModel.DatabaseName));
            // Without loaded rows (LoadData failed) there is nothing to save.
            if (viewModel == null)
                return;
            // A company with no saved entry yet gets one, as SettingHelper adds for a listed company.
            if (companyConfig == null)
                CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Companies.Add(companyConfig = new Configuration.CompanyConfig() { ServerName = _companyModel.ServerName, DatabaseName = _companyModel.DatabaseName });
            // Clearing before refilling makes the saved list mirror the rows exactly, so a user
            // that the license server no longer returns is dropped from the configuration.
            companyConfig.Users.Clear();

            foreach (var user in viewModel.ListUsers)
                companyConfig.Users.Add(new Configuration.WMSUserSSettings() { Name = user.Name, Enable = user.Enable, Language = user.Language});

            string message = "";
            bool result = false;
            // Setting DialogResult closes this modal window at once, which is why the outcome
            // dialog is shown on the main window instead of here.
            this.DialogResult = true;
            // Saving runs off the UI thread; result and message are written inside the lambda and
            // read only after the await completes.
            await Task.Run(() =>
           {
               try
               {
                   CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Save();
                   result = true;
                   message = "User settings saved";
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

        private void LoadData()
        {
            try
            {
                License.Client.LicenseServiceWmsPdcClient LicensewmsClient = new License.Client.LicenseServiceWmsPdcClient($"http://{_WMSSettingViewModel.LicenseServerCylaLia}");

                var companyConfig = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Companies.FirstOrDefault(prp => prp.ServerName.Equals(_companyModel.ServerName) && prp.DatabaseName.Equals(_companyModel.DatabaseName));

                var model = new CompanyUsersSettingsViewModel();
                model.ListLanguage = SettingHelper.LoadDataCmbLanguage();

                var terminalUsers = LicensewmsClient.GetTerminalsUsers();
                foreach (var user in terminalUsers)
                {
                    var userSettings = new UserSettingsModel();
                    userSettings.Name = user.EmployeeName;
                    // A user with no saved entry keeps the defaults of a new UserSettingsModel,
                    // and so does every user when the company has no saved entry at all.
                    var savedUser = companyConfig?.Users?.FirstOrDefault(prp => prp.Name.Equals(user.EmployeeName));
                    if (savedUser != null)
                    {
                        userSettings.Language = savedUser.Language;
                        userSettings.Enable = savedUser.Enable;
                    }

                    model.ListUsers.Add(userSettings);
                }

                this.DataContext = model;
            }
            catch (Exception ex)
            {
                // Any failure here, including an unreachable license server, is only logged.
                // DataContext then stays unset, so the window shows no rows and btnSave_Click
                // returns early.
                ErrorLogger.LogEx(ex);
            }
        }
    }
}

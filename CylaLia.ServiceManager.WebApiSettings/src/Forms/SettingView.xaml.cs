/*
 * Runs a settings screen that edits a server configuration held in one WMSSettingViewModel. The
 * screen checks prerequisites and whether the license server can be reached, then saves the
 * settings and restarts the service, and it can also import or export the settings as JSON. A grid
 * of companies shares one context menu. Most of its items open a login window for the selected row
 * and then install database objects, open custom configuration, or move custom-configuration and
 * barcode-decoder settings between a database and a JSON file or another database. Slow steps run
 * inside Task.Run behind an indeterminate MahApps progress dialog, and they report back through
 * captured locals that the UI thread reads after the await. The static ChangedStatus flag is
 * raised by edits to loaded controls and is read when the window closes.
 */
using CylaLia.ConfigurationWMS;
using CylaLia.License.Client;
using CylaLia.ServiceManager.Core;
using CylaLia.ServiceManager.WebApiSettings.Models;
using CylaLia.ServiceManager.WebApiSettings.Utilities.Exceptions;
using CylaLia.WMS.Database;
using CylaLia.WMS.Database.Definitions.Barcoder;
using CylaLia.WMS.Database.Services;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace CylaLia.ServiceManager.WebApiSettings.Forms
{
    /// <summary>
    /// Interaction logic for SettingView.xaml
    /// </summary>
    public partial class SettingView : UserControl
    {
        /// <summary>
        /// Static, so every SettingView instance and any outside caller share one flag.
        /// valueControl_Changed raises it, and btnClose_Click reads it to decide whether to ask
        /// before shutting down.
        /// </summary>
        public static bool ChangedStatus = false;
        private string wmsServerConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CylaLia\CylaLia WMS\Server\wmsServerConfig.config");
        /// <summary>
        /// A single menu instance is attached to every grid row through the row style set in the
        /// constructor, so all rows show the same items.
        /// </summary>
        private ContextMenu contextMenu;
        /// <summary>
        /// The child items of this submenu are not fixed: OnContextMenuOpening clears them and
        /// refills them from destinationDatabases each time a menu opens with a row selected.
        /// </summary>
        private MenuItem copySettings = new MenuItem { Header = "_Copy CC Settings to" };
        /// <summary>
        /// Holds one copy-target item per company that was present when the menu was built. Each
        /// header has the form "CompanyName - DatabaseName", which SetDestinationDatabases matches
        /// and MenuItem_CopyCustomConfigSettings_Click splits, so all three must agree on that
        /// format.
        /// </summary>
        List<MenuItem> destinationDatabases = new List<MenuItem>();
        /// <summary>
        /// The order matters here: the model is filled before binding and before the menu is built,
        /// and change tracking is attached last.
        /// </summary>
        public SettingView()
        {
            InitializeComponent();
            WMSSettingViewModel model = new WMSSettingViewModel();
            // The helper fills the model before it is bound, so the grid and the copy targets
            // built below both see the company list it loads.
            SettingHelper.Manager.PreparingSettingViewModel(model);
            MainGrid.DataContext = model;
            CompanyGrid.ItemsSource = model.ListCompanyModel;

            // The menu is built from model.ListCompanyModel as it stands now, so the copy targets
            // reflect the companies present at construction.
            contextMenu = PrepareContextMenu(model);
            // A fresh Style whose only setter is the context menu is what puts the shared menu on
            // every row.
            CompanyGrid.RowStyle = new Style();
            CompanyGrid.RowStyle.Setters.Add(new Setter(ContextMenuProperty, contextMenu));

            // Handlers are attached only after the initial binding has populated the controls.
            // valueControl_Changed also ignores controls that are not yet loaded, so loading
            // values does not count as an unsaved edit.
            AddEventChangedToControl();
        }

        /// <summary>
        /// Save runs through three gates in order: required fields, license-server reachability,
        /// then the DI API and ODBC driver. Only after all three pass are the settings saved and
        /// the service restarted on a worker thread.
        /// </summary>
        private async void btnUpdate_Click(object sender, System.EventArgs e)
        {
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            WMSSettingViewModel model = MainGrid.DataContext as WMSSettingViewModel;

            // CheckIsEmptyFields colours every empty box red as a side effect, so the user sees
            // which fields are missing along with this message.
            if (CheckIsEmptyFields())
            {
                await mainWindow.ShowMessageAsync("Error", "Please fill all the boxes first");
                return;
            }

            // This is a synchronous network call on the UI thread. Any exception it raises is
            // reported as a plain connection failure.
            if (!CheckCTLicenseServerConnection())
            {
                await mainWindow.ShowMessageAsync("Connection error", "Please check CylaLia License Server adress");
                return;
            }

            // The helper shows its own error dialogs and may open a driver page, so this line only
            // stops the save.
            if (!await CheckDIApiAndODBCDirver(mainWindow, model)) return;

            // The last argument makes the progress dialog non-cancelable, so the user waits until
            // the save and restart finish.
            ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Saving settings", "Please wait", false);
            progressBar.SetIndeterminate();
            string message = "";

            bool result = false;
            // The lambda writes result and message, which the UI thread reads after the await.
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // result is assigned before the restart, so if the restart throws, the
                    // exception is logged and the save outcome already stored is the one reported.
                    result = SettingHelper.Manager.SaveSetting(model, out message);
                    SettingHelper.Manager.RestartWMSService();
                }
                catch (Exception ex)
                {
                    // If SaveSetting itself throws, result stays false and message keeps whatever
                    // was assigned before the throw, possibly an empty string.
                    ErrorLogger.LogEx(ex, "");
                }
            });

            await progressBar.CloseAsync();
            if (result)
                await mainWindow.ShowMessageAsync("Successfully", message);
            else
                await mainWindow.ShowMessageAsync("Error", message);
        }

        /// <summary>
        /// Refresh applies the form to the configuration, reloads the license and validation
        /// managers, and then reloads the company list with the typed credentials.
        /// </summary>
        private async void btnRefresh_Click(object sender, System.EventArgs e)
        {
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            var model = MainGrid.DataContext as WMSSettingViewModel;

            if (!await CheckDIApiAndODBCDirver(mainWindow, model)) return;

            // The form values are pushed into the configuration before the two Reload calls, so
            // those reloads run after the edits are applied.
            SettingHelper.Manager.UpdateWMSConfiguratorObject(model);
            CylaLia.Base.Connection.LicenceServerConnection.Manager.Reload();
            CylaLia.Connection.Validation.Manager.Reload();
            // A non-empty InitErrorMessage after the reload stops the refresh before any company
            // is loaded.
            if (!string.IsNullOrEmpty(CylaLia.Connection.Validation.Manager.InitErrorMessage))
            {
                await mainWindow.ShowMessageAsync("Error", CylaLia.Connection.Validation.Manager.InitErrorMessage);
                return;
            }

            mainWindow.Activate();

            ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Refreshing company list ", "Please wait", false);
            progressBar.SetIndeterminate();

            // The credentials are read here on the UI thread because WPF controls have thread
            // affinity and cannot be read from inside Task.Run.
            string userNameSAP = tbxSAPUserName.Text;
            string passwordSAP = tbxSAPPassword.Password;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // A failure is only logged, so the grid is still rebound below, showing
                    // whatever the list holds.
                    SettingHelper.Manager.LoadDataGridCompany(model, userNameSAP, passwordSAP);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogEx(ex, "");
                }
            });
            await progressBar.CloseAsync();
            MainGrid.DataContext = model;
            // Setting ItemsSource to null first forces the grid to rebuild its rows even when the
            // same list instance is assigned again.
            CompanyGrid.ItemsSource = null;
            CompanyGrid.ItemsSource = model.ListCompanyModel;
        }

        private async void btnImport_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Json file|*.json";
            openFileDialog.Title = "Import WMS Settings from Json file";
            // ShowDialog returns a nullable bool, and Value is true only when the user confirmed a
            // file. The same variable is later reused for the save outcome.
            var result = openFileDialog.ShowDialog().Value;
            if (result && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
                WMSSettingViewModel _Model = MainGrid.DataContext as WMSSettingViewModel;
                string message = "";
                // Here result is set to false and then to the outcome of the save, and message is
                // filled; both are shown to the user after the import.
                result = false;
                // The import runs on the UI thread with no progress dialog, so the window stays
                // busy until the service restart returns.
                try
                {
                    // The order matters: the configuration is reloaded first, then the view model
                    // is rebuilt from it, then the bindings are reset, then the result is saved
                    // and the service restarted. Invalid JSON throws here and is reported below.
                    WMSConfiguration configuration = WMSConfiguration.Manager.LoadFromJson(openFileDialog.FileName);
                    WMSConfiguration.Manager.ReloadConfiguration(configuration);
                    SettingHelper.Manager.PreparingSettingViewModel(_Model);
                    //Need to refresh content
                    MainGrid.DataContext = null;
                    MainGrid.DataContext = _Model;
                    CompanyGrid.ItemsSource = null;
                    CompanyGrid.ItemsSource = _Model.ListCompanyModel;
                    bool saved = SettingHelper.Manager.SaveSetting(_Model, out message);
                    SettingHelper.Manager.RestartWMSService();
                    result = saved;
                }
                catch (Exception ex)
                {
                    // Any failure in loading, reloading, saving or restarting ends up here, and
                    // its message becomes the text of the error dialog.
                    ErrorLogger.LogEx(ex, "");
                    message = ex.Message;
                }
                if (result)
                    await mainWindow.ShowMessageAsync("Successfully", message);
                else
                    await mainWindow.ShowMessageAsync("Error", message);
            }
        }

        /// <summary>
        /// Exports whatever WMSConfiguration.Manager holds. Unsaved form edits are not passed
        /// through UpdateWMSConfiguratorObject first.
        /// </summary>
        private async void btnExport_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "Json file|*.json";
            saveFileDialog.Title = "Export WMS Settings to Json";
            saveFileDialog.ShowDialog();

            // The dialog result is not checked. A cancelled dialog leaves FileName empty, and this
            // test then skips the export.
            if (!string.IsNullOrWhiteSpace(saveFileDialog.FileName))
            {
                MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;

                ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Exporting settings", "Please wait", false);
                progressBar.SetIndeterminate();

                string message = "";
                bool result = false;
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        WMSConfiguration.Manager.SaveAsJson(saveFileDialog.FileName);
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogEx(ex, "");
                        message = ex.Message;
                    }
                });
                await progressBar.CloseAsync();
                // On success message is still the empty string, so the success dialog has a title
                // but no text.
                if (result)
                    await mainWindow.ShowMessageAsync("Successfully", message);
                else
                    await mainWindow.ShowMessageAsync("Error", message);
            }
        }

        /// <summary>
        /// Shuts the application down at once when nothing changed. Otherwise a blocking WPF
        /// MessageBox must return Yes; answering No leaves the window open.
        /// </summary>
        private void btnClose_Click(object sender, System.EventArgs e)
        {
            if (!ChangedStatus ||
                (ChangedStatus && MessageBox.Show("Unsaved settings will be lost. Do you want to continue without saving?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes))
                Application.Current.Shutdown();
        }

        /// <summary>
        /// A thin wrapper over the helper. The install, custom-config and user-settings menu
        /// handlers use it as a gate before touching a database.
        /// </summary>
        private bool CheckSetingsAreSaved()
        {
            return SettingHelper.Manager.IsConfigSaved();
        }

        /// <summary>
        /// Returns true when at least one license address is empty. Both boxes are always checked,
        /// without stopping at the first empty one, so each empty box turns red and each filled box
        /// turns back to white.
        /// </summary>
        private bool CheckIsEmptyFields()
        {
            bool result = false;
            if (string.IsNullOrEmpty(tbxLicenseAdressSAP.Text))
            {
                tbxLicenseAdressSAP.Background = System.Windows.Media.Brushes.Red;
                result = true;
            }
            else
            {
                tbxLicenseAdressSAP.Background = System.Windows.Media.Brushes.White;
            }
            if (string.IsNullOrEmpty(tbxLicenseAdressCylaLia.Text))
            {
                tbxLicenseAdressCylaLia.Background = System.Windows.Media.Brushes.Red;
                result = true;
            }
            else
            {
                tbxLicenseAdressCylaLia.Background = System.Windows.Media.Brushes.White;
            }
            return result;
        }

        /// <summary>
        /// Attaches one shared handler to the two license text boxes, two combo boxes and two
        /// numeric inputs; these are the controls whose edits count as unsaved changes.
        /// </summary>
        private void AddEventChangedToControl()
        {
            tbxLicenseAdressSAP.TextChanged += valueControl_Changed;
            tbxLicenseAdressCylaLia.TextChanged += valueControl_Changed;
            cmbDbType.SelectionChanged += valueControl_Changed;
            cmbScannerBarCode.SelectionChanged += valueControl_Changed;
            numCleanupConnectionPool.ValueChanged += valueControl_Changed;
            numCloseInactiveWMSsession.ValueChanged += valueControl_Changed;
        }

        private void valueControl_Changed(object sender, System.EventArgs e)
        {
            // Every subscribed sender is a Control, so the cast is non-null here. The IsLoaded
            // test keeps changes made while binding, before the control is shown, from raising the
            // flag.
            if ((sender as Control).IsLoaded)
                ChangedStatus = true;
            // This undoes the red marking from CheckIsEmptyFields as soon as the box gets text;
            // clearing a box does not turn it red again until the next save.
            if (sender is TextBox)
            {
                TextBox TBox = sender as TextBox;
                if (!string.IsNullOrEmpty(TBox.Text))
                    TBox.Background = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Installs the database objects for the selected company. The configuration must already
        /// be saved, and the form values are applied before a login window asks for database
        /// credentials.
        /// </summary>
        private async void MenuItem_DbInstall_Click(object sender, RoutedEventArgs e)
        {
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            if (!CheckSetingsAreSaved())
            {
                await mainWindow.ShowMessageAsync("Error", "Please save configuration first");
                return;
            }
            bool statusResult = true;

            CompanyModel companyModel = CompanyGrid.SelectedItem as CompanyModel;
            WMSSettingViewModel wmsSettingsModel = MainGrid.DataContext as WMSSettingViewModel;

            SettingHelper.Manager.UpdateWMSConfiguratorObject(wmsSettingsModel);

            // The login window is prefilled with the company row and the typed user name and
            // password. After it closes, a null Connection means no connection was made, and the
            // action ends without a message.
            LoginWindow w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
            w.ShowDialog();
            if (w.Connection != null)
            {
                mainWindow.Activate();

                ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Installing CylaLia WMS Objects", "Please wait", false);
                progressBar.SetIndeterminate();
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        InstallDbService installDbService = new InstallDbService();
                        // InstallDbRun runs on the worker thread, so any alert it needs is
                        // marshalled to the UI dispatcher inside it.
                        InstallDbRun(mainWindow, installDbService, wmsSettingsModel, companyModel, w.Connection);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions rethrown by InstallDbRun land here, which turns the final
                        // dialog into the error message.
                        statusResult = false;
                        ErrorLogger.LogEx(ex, "");
                    }
                });
                await progressBar.CloseAsync();
                if (statusResult)
                    await mainWindow.ShowMessageAsync("Successfully", "Installing CylaLia WMS objects completed successfully");
                else
                    await mainWindow.ShowMessageAsync("Error", "Error when installing CylaLia WMS objects. Please check logs for details");
            }
        }

        /// <summary>
        /// Opens the custom-configuration form for the selected company, but only when the database
        /// already carries the current object version.
        /// </summary>
        private async void MenuItem_CustomConfig_Click(object sender, RoutedEventArgs e)
        {
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            if (!CheckSetingsAreSaved())
            {
                await mainWindow.ShowMessageAsync("Error", "Please save configuration first");
                return;
            }
            CompanyModel companyModel = CompanyGrid.SelectedItem as CompanyModel;
            WMSSettingViewModel wmsSettingsModel = MainGrid.DataContext as WMSSettingViewModel;
            SettingHelper.Manager.UpdateWMSConfiguratorObject(wmsSettingsModel);
            LoginWindow w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
            w.ShowDialog();
            if (w.Connection != null)
            {
                mainWindow = Application.Current.MainWindow as MetroWindow;
                // When IfCurrentDbWMSVer is false, the company connection is disconnected before
                // returning, since no form will take it over.
                if (!w.Connection.IfCurrentDbWMSVer())
                {
                    w.Connection.Company.Disconnect();
                    await mainWindow.ShowMessageAsync("Error", "Please install WMS objects first");
                    return;
                }
                mainWindow.Activate();
                ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Loading", "Please wait...", false);
                progressBar.SetIndeterminate();
                CustomCofiguration.frmMain customConfig = null;
                // The form is built inside Task.Run so the progress dialog keeps updating while
                // its constructor loads data through the connection.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    customConfig = new CustomCofiguration.frmMain(w.Connection);
                });
                await progressBar.CloseAsync();
                // ShowDialog is called only after the progress dialog has closed, so the form
                // opens over a free main window.
                customConfig.ShowDialog();
            }
        }

        /// <summary>
        /// Unlike the other row actions, this one needs no login: the user-settings window receives
        /// the view model and the selected company row directly.
        /// </summary>
        private async void MenuItem_UsersSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckSetingsAreSaved())
            {
                MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
                await mainWindow.ShowMessageAsync("Error", "Please save configuration first");
                return;
            }
            CompanyModel companyModel = CompanyGrid.SelectedItem as CompanyModel;
            WMSSettingViewModel wmsSettingsModel = MainGrid.DataContext as WMSSettingViewModel;
            SettingHelper.Manager.UpdateWMSConfiguratorObject(wmsSettingsModel);
            CompanyUserSettingsWindow w = new CompanyUserSettingsWindow(wmsSettingsModel, companyModel);
            w.ShowDialog();
        }

        /// <summary>
        /// Walks up the visual tree one parent at a time and returns the first ancestor that is a
        /// Window. It returns null once an element has no visual parent, for example when the
        /// control sits in no window.
        /// </summary>
        public static Window GetParentWindow(DependencyObject child)
        {
            DependencyObject ParentObject = System.Windows.Media.VisualTreeHelper.GetParent(child);

            if (ParentObject == null)
                return null;

            //check if the parent matches the type we're looking for
            Window parent = ParentObject as Window;
            if (parent != null)
                return parent;
            else
                return GetParentWindow(ParentObject);
        }

        /// <summary>
        /// Moves keyboard focus to MainGrid when the mouse is pressed.
        /// </summary>
        private void ticketContextMenu_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MainGrid.Focus();
        }

        //FIX: To avoid dispather problems while running procedures.
        private void InstallDbRun(MetroWindow mainWindow, InstallDbService installDbService, WMSSettingViewModel wmsSettingsModel, CompanyModel companyModel, CylaLia.Connection.WMSConnection conn)
        {
            // Runs the install with the connection's own user name and password. If the install
            // asks for a missing procedure, the method shows an alert and tries again.
            try
            {
                // The SLD server and the server type come from the view model, the server and
                // database names from the company row, and the enum server type is passed as its
                // int value.
                installDbService.InstallDbObject(conn, wmsSettingsModel.SLDServerSAP, companyModel.ServerName, (int)wmsSettingsModel.ServerType, companyModel.DatabaseName,
                                                conn.UserName, conn.Password);
            }
            catch (NotPFInstallProcException)
            {
                // Dispatcher.Invoke blocks this worker thread until the modal alert, which must be
                // created on the UI thread, has been closed.
                mainWindow.Dispatcher.Invoke(() =>
                {
                    ProcedureAlertWindow procedureAlert = new ProcedureAlertWindow();
                    procedureAlert.ShowDialog();
                });
                // Each retry that hits the same exception shows the alert again, so the loop ends
                // only when the install succeeds or fails in another way.
                InstallDbRun(mainWindow, installDbService, wmsSettingsModel, companyModel, conn);//Call again after closing procedureAlert window
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the license service answers its test call with "OK". Any
        /// exception, including a missing view model or an unreachable host, yields false.
        /// </summary>
        private bool CheckCTLicenseServerConnection()
        {
            bool result = false;
            WMSSettingViewModel wmsSettingsModel = MainGrid.DataContext as WMSSettingViewModel;
            try
            {
                LicenseServiceClient licenseServiceClient = new LicenseServiceClient("http://" + wmsSettingsModel.LicenseServerCylaLia);
                String connectionResult = licenseServiceClient.TestConnection();
                // The comparison ignores case, so "ok" or "Ok" also count as a working connection.
                result = connectionResult.Equals("OK", StringComparison.InvariantCultureIgnoreCase);
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// IsChecked is a nullable bool, so both false and the indeterminate null state disable the
        /// register button.
        /// </summary>
        private void chbMultiTenantEnable_Checked(object sender, RoutedEventArgs e)
        {
            if (chbMultiTenantEnable.IsChecked == true)
                btnRegisterServer.IsEnabled = true;
            else
                btnRegisterServer.IsEnabled = false;
        }

        /// <summary>
        /// After the modal register window closes, the company list is reloaded on the UI thread
        /// with no progress dialog. A failure is only logged, and the grid is rebound either way.
        /// </summary>
        private void btnRegisterServers_Click(object sender, RoutedEventArgs e)
        {
            WMSSettingViewModel wmsSettingsModel = MainGrid.DataContext as WMSSettingViewModel;
            // The credentials are captured before the register window opens, so edits made while
            // it is open are not used for the reload.
            string userNameSAP = tbxSAPUserName.Text;
            string passwordSAP = tbxSAPPassword.Password;

            RegisterServer w = new RegisterServer(wmsSettingsModel);
            w.ShowDialog();

            try
            {
                SettingHelper.Manager.LoadDataGridCompany(wmsSettingsModel, userNameSAP, passwordSAP);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogEx(ex, "");
            }
            MainGrid.DataContext = wmsSettingsModel;
            CompanyGrid.ItemsSource = null;
            CompanyGrid.ItemsSource = wmsSettingsModel.ListCompanyModel;
        }
        /// <summary>
        /// Checks the DI API first and the ODBC driver second, and both checks always run. The DI
        /// API outcome is returned only when the driver is installed; every other ODBC status
        /// returns false.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> CheckDIApiAndODBCDirver(MetroWindow mainWindow, WMSSettingViewModel model)
        {
            bool result = true;
            var diApiResult = SettingHelper.Manager.IsDIApiInstalled();
            // A missing DI API is reported and logged but does not stop the ODBC check. With an
            // installed driver the method then returns this false; for example, missing DI API
            // plus installed driver gives false.
            if (diApiResult != SAPDIApiStatus.Installed)
            {
                result = false;
                await mainWindow.ShowMessageAsync("Error", "Please install SAP Business One DI API first");
                ErrorLogger.LogEx(new SAPDIApiException(diApiResult), "");
            }

            // This starts as Affirmative; only the three prompting cases overwrite it with the
            // user's answer.
            MessageDialogResult odbcResult = MessageDialogResult.Affirmative;
            var status = SettingHelper.Manager.CheckODBCDriverStatus(model.ServerType);
            switch (status)
            {
                case ODBCDriverStatus.Missing:
                    odbcResult = await mainWindow.ShowMessageAsync("Error", "ODBC Driver appears to be missing.\nPress Ok to open driver installation page.", MessageDialogStyle.AffirmativeAndNegative);
                    break;
                case ODBCDriverStatus.ODBC_13:
                    odbcResult = await mainWindow.ShowMessageAsync("Error", "Please install ODBC Driver 13 for SQL Server first.\nPress Ok to open driver installation page.", MessageDialogStyle.AffirmativeAndNegative);
                    break;
                case ODBCDriverStatus.ODBC_HANA:
                    odbcResult = await mainWindow.ShowMessageAsync("Error", "Please install SAP HANA ODBC Driver first.\nPress Ok to open driver installation page.", MessageDialogStyle.AffirmativeAndNegative);
                    break;
                default:
                    break;
                // Installed returns early, so it skips both the exception logging and the driver
                // page below.
                case ODBCDriverStatus.Installed:
                    return result;
            }
            ErrorLogger.LogEx(new ODBCDriverException(status), "");
            // The HANA server type selects the first page; every other server type selects the
            // second.
            var driverUrl = model.ServerType == DatabaseEnum.HANA ? "https://help.sap.com/viewer/e9146b36040844d0b1f309bc8c1ba6ab/3.2/en-US/734759c0c1c9440c857da0d366e47dda.html" : "https://www.microsoft.com/en-us/download/details.aspx?id=50420";
            // The page is opened only while odbcResult is Affirmative; cancelling a prompt skips
            // it, and false is returned either way.
            if (odbcResult == MessageDialogResult.Affirmative)
                Process.Start(driverUrl);
            return false;
        }

        /// <summary>
        /// Builds the one row menu. Underscores in the headers mark the access-key letter. Copy
        /// targets are created per company, while the copySettings submenu is filled later when a
        /// menu opens.
        /// </summary>
        private ContextMenu PrepareContextMenu(WMSSettingViewModel model)
        {
            ContextMenu contextMenu = new ContextMenu();
            MenuItem dbInstall = new MenuItem { Header = "Install _WMS Object" };
            MenuItem customConfig = new MenuItem { Header = "_Open Custom Config" };
            MenuItem usersSettings = new MenuItem { Header = "_Users Settings" };
            MenuItem resetCCToDefault = new MenuItem { Header = "_Reset CC to default" };
            MenuItem importCCSettings = new MenuItem { Header = "_Import CC Settings" };
            MenuItem exportCCSettings = new MenuItem { Header = "_Export CC Settings" };


            dbInstall.Click += MenuItem_DbInstall_Click;
            customConfig.Click += MenuItem_CustomConfig_Click;
            usersSettings.Click += MenuItem_UsersSettings_Click;
            resetCCToDefault.Click += MenuItem_ResetToDefault_Click;
            importCCSettings.Click += MenuItem_ImportCCSettings_Click;
            exportCCSettings.Click += MenuItem_ExportCCSettings_Click;

            // One copy-target item per company, with a header such as "Acme - DB1". These items go
            // into destinationDatabases, not straight into the menu.
            foreach (var company in model.ListCompanyModel)
            {
                MenuItem copyCCH = new MenuItem { Header = $"{company.CompanyName} - {company.DatabaseName}" };
                copyCCH.Click += MenuItem_CopyCustomConfigSettings_Click;
                destinationDatabases.Add(copyCCH);
            }

            contextMenu.Items.Add(dbInstall);
            contextMenu.Items.Add(customConfig);
            contextMenu.Items.Add(usersSettings);
            contextMenu.Items.Add(new Separator());
            // copySettings is added empty here and gets its children only in OnContextMenuOpening.
            contextMenu.Items.Add(copySettings);
            contextMenu.Items.Add(resetCCToDefault);
            contextMenu.Items.Add(importCCSettings);
            contextMenu.Items.Add(exportCCSettings);

            contextMenu.Items.Add(new Separator());
            // The decoder import and export live in a nested submenu beneath a separator.
            var assistantMenu = new MenuItem() { Header = "_Barcode Decoder" };
            MenuItem exportDecoderSettings = new MenuItem { Header = "_Export Decoder Settings" };
            exportDecoderSettings.Click += MenuItem_ExportDecoderSettings_Click;
            MenuItem importDecoderSettings = new MenuItem { Header = "_Import Decoder Settings" };
            importDecoderSettings.Click += MenuItem_ImportDecoderSettings_Click;
            assistantMenu.Items.Add(exportDecoderSettings);
            assistantMenu.Items.Add(importDecoderSettings);
            contextMenu.Items.Add(assistantMenu);
            return contextMenu;
        }

        /// <summary>
        /// The file is chosen first, then a login is requested. The settings are read on a worker
        /// thread and written as JSON.
        /// </summary>
        private async void MenuItem_ExportCCSettings_Click(object sender, RoutedEventArgs e)
        {
            var companyModel = CompanyGrid.SelectedItem as CompanyModel;
            var service = new CustomConfigSettingsService();
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "Json file|*.json";
            saveFileDialog.Title = "Export CC Settings to Json";
            // The suggested file name mirrors the copy-target header format, for example "Acme -
            // DB1".
            saveFileDialog.FileName = $"{companyModel.CompanyName} - {companyModel.DatabaseName}";
            bool result = saveFileDialog.ShowDialog().Value;
            if (result && !string.IsNullOrWhiteSpace(saveFileDialog.FileName))
            {
                CustomConfigSettings customConfigSettings;
                LoginWindow w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
                w.ShowDialog();
                if (w.Connection != null)
                {
                    // A null return means the read failed and GetCustomConfigSettings has already
                    // shown the error, so nothing more is reported here.
                    customConfigSettings = await GetCustomConfigSettings(mainWindow, service, w.Connection);
                    if (customConfigSettings == null)
                        return;
                    result = false;
                    string messageBoxResult = "";
                    try
                    {
                        // SaveFileDialog.OpenFile creates the chosen file or truncates an existing
                        // one before the serializer writes to it.
                        using (StreamWriter file = new StreamWriter(saveFileDialog.OpenFile()))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            // A default JsonSerializer is used, so the output has no indentation
                            // and follows Newtonsoft's default settings.
                            serializer.Serialize(file, customConfigSettings);
                            result = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogEx(ex, "");
                        messageBoxResult = ex.Message;
                    }
                    // On success messageBoxResult is still empty, so the success dialog shows only
                    // its title.
                    if (result)
                        await mainWindow.ShowMessageAsync("Successfully", messageBoxResult);
                    else
                        await mainWindow.ShowMessageAsync("Error", messageBoxResult);
                }
            }
        }

        /// <summary>
        /// Follows the same steps as the custom-config export, but names the file
        /// "decoder_Company_Database" and reads through GetDecoderSettings.
        /// </summary>
        private async void MenuItem_ExportDecoderSettings_Click(object sender, RoutedEventArgs e)
        {
            var companyModel = CompanyGrid.SelectedItem as CompanyModel;
            var service = new CustomConfigSettingsService();
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "Json file|*.json";
            saveFileDialog.Title = "Export Decoder Settings to Json";
            saveFileDialog.FileName = $"decoder_{companyModel.CompanyName}_{companyModel.DatabaseName}";
            bool result = saveFileDialog.ShowDialog().Value;
            if (result && !string.IsNullOrWhiteSpace(saveFileDialog.FileName))
            {
                BarcodeDecoderCCSettings decoderSettings;
                LoginWindow w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
                w.ShowDialog();
                if (w.Connection != null)
                {
                    // Here too a null return means the error dialog was already shown.
                    decoderSettings = await GetDecoderSettings(mainWindow, service, w.Connection);
                    if (decoderSettings == null)
                        return;
                    result = false;
                    string messageBoxResult = "";
                    try
                    {
                        using (StreamWriter file = new StreamWriter(saveFileDialog.OpenFile()))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            serializer.Serialize(file, decoderSettings);
                            result = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogEx(ex, "");
                        messageBoxResult = ex.Message;
                    }
                    if (result)
                        await mainWindow.ShowMessageAsync("Successfully", messageBoxResult);
                    else
                        await mainWindow.ShowMessageAsync("Error", messageBoxResult);
                }
            }
        }

        /// <summary>
        /// The file must exist before a login is requested. The file is read and parsed only after
        /// a connection is made, so a bad file is found after the login.
        /// </summary>
        private async void MenuItem_ImportCCSettings_Click(object sender, RoutedEventArgs e)
        {
            var companyModel = CompanyGrid.SelectedItem as CompanyModel;
            var service = new CustomConfigSettingsService();
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Json file|*.json";
            openFileDialog.Title = "Import CC Settings from Json file";
            bool result = openFileDialog.ShowDialog().Value;
            if (result && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                if (!File.Exists(openFileDialog.FileName))
                {
                    await mainWindow.ShowMessageAsync("Error", "Selected file does not exist.");
                }
                else
                {
                    string json = "";
                    LoginWindow w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
                    w.ShowDialog();
                    if (w.Connection != null)
                    {
                        CustomConfigSettings customConfigSettings = null;
                        bool loaded = false;
                        string importError = "";
                        try
                        {
                            // Reading and parsing run on the UI thread without a progress dialog.
                            using (StreamReader streamReader = new StreamReader(openFileDialog.OpenFile()))
                            {
                                json = streamReader.ReadToEnd();
                            }
                            // Invalid JSON throws here and is reported to the user below.
                            customConfigSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<CustomConfigSettings>(json);
                            loaded = true;
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogEx(ex, "");
                            importError = ex.Message;
                        }
                        // SaveCustomConfigSettings is async void and is not awaited. It shows its
                        // own progress and result dialogs after this handler has returned.
                        if (loaded)
                            SaveCustomConfigSettings(mainWindow, service, customConfigSettings, w.Connection);
                        else
                            await mainWindow.ShowMessageAsync("Error", importError);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the custom-config import, but deserializes BarcodeDecoderCCSettings and saves
        /// through SaveDecoderSettings.
        /// </summary>
        private async void MenuItem_ImportDecoderSettings_Click(object sender, RoutedEventArgs e)
        {
            var companyModel = CompanyGrid.SelectedItem as CompanyModel;
            var service = new CustomConfigSettingsService();
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Json file|*.json";
            openFileDialog.Title = "Import Decoder Settings from Json file";
            bool result = openFileDialog.ShowDialog().Value;
            if (result && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                if (!File.Exists(openFileDialog.FileName))
                {
                    await mainWindow.ShowMessageAsync("Error", "Selected file does not exist.");
                }
                else
                {
                    string json = "";
                    LoginWindow w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
                    w.ShowDialog();
                    if (w.Connection != null)
                    {
                        BarcodeDecoderCCSettings decoderSettings = null;
                        bool loaded = false;
                        string importError = "";
                        try
                        {
                            using (StreamReader streamReader = new StreamReader(openFileDialog.OpenFile()))
                            {
                                json = streamReader.ReadToEnd();
                            }
                            // A parse failure is caught below, logged, and its message shown in
                            // place of the save.
                            decoderSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<BarcodeDecoderCCSettings>(json);
                            loaded = true;
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogEx(ex, "");
                            importError = ex.Message;
                        }
                        if (loaded)
                            SaveDecoderSettings(mainWindow, service, decoderSettings, w.Connection);
                        else
                            await mainWindow.ShowMessageAsync("Error", importError);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the copy targets each time a context menu opens inside this control. With no
        /// row selected, the submenu keeps the items from the last opening.
        /// </summary>
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            base.OnContextMenuOpening(e);
            CompanyModel selectedCompanyModel = CompanyGrid.SelectedItem as CompanyModel;
            if (selectedCompanyModel != null)
            {
                // Clearing first keeps an item from being added to the submenu a second time on a
                // later opening.
                copySettings.Items.Clear();
                SetDestinationDatabases(selectedCompanyModel.DatabaseName);
            }
        }

        /// <summary>
        /// Adds every stored copy target except those whose header ends with the source name. For
        /// example, with source DB1, "Acme - DB1" is skipped and "Beta - DB2" is added.
        /// </summary>
        private void SetDestinationDatabases(string sourceDB)
        {
            foreach (var item in destinationDatabases)
            {
                if (item.Header.ToString().EndsWith(sourceDB))
                {
                    continue;
                }
                else
                    copySettings.Items.Add(item);
            }
        }

        /// <summary>
        /// Only an explicit Negative answer cancels. After the login, the service's default
        /// settings are fetched on the UI thread and saved over the database's current custom
        /// configuration.
        /// </summary>
        private async void MenuItem_ResetToDefault_Click(object sender, RoutedEventArgs e)
        {
            var companyModel = CompanyGrid.SelectedItem as CompanyModel;
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            MessageDialogResult resultQuestion = await mainWindow.ShowMessageAsync("Warning", "Custom Configuration data from the target database will be lost in the process.\nDo you want to proceed?",
                MessageDialogStyle.AffirmativeAndNegative);
            if (resultQuestion == MessageDialogResult.Negative)
                return;
            LoginWindow w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
            w.ShowDialog();
            if (w.Connection != null)
            {
                var service = new CustomConfigSettingsService();
                var customConfigSettings = service.GetDefaultSettings(w.Connection);
                SaveCustomConfigSettings(mainWindow, service, customConfigSettings, w.Connection);
            }
        }

        /// <summary>
        /// Copies custom configuration from the selected company to the database named in the
        /// clicked item. Two logins are needed: first to the source, then to the target found by
        /// its DatabaseName.
        /// </summary>
        private async void MenuItem_CopyCustomConfigSettings_Click(object sender, RoutedEventArgs e)
        {
            // The target name is the second part of the header split on " - ": "Beta - DB2" splits
            // into "Beta" and "DB2", giving DB2.
            var targetDB = (sender as MenuItem).Header.ToString().Split(new string[] { " - " }, StringSplitOptions.RemoveEmptyEntries)[1];
            var companyModel = CompanyGrid.SelectedItem as CompanyModel;
            MetroWindow mainWindow = Application.Current.MainWindow as MetroWindow;
            // Because SetDestinationDatabases removes the source, this guard stops a copy from a
            // menu built while another row was selected.
            if (targetDB.Equals(companyModel.DatabaseName))
            {
                await mainWindow.ShowMessageAsync("Error", "Target database cannot be the same as the source");
                return;
            }
            MessageDialogResult warningResult = await mainWindow.ShowMessageAsync("Warning", "Custom Configuration data from the target database will be lost in the process.\nDo you want to proceed?",
                MessageDialogStyle.AffirmativeAndNegative);
            if (warningResult != MessageDialogResult.Negative)
            {
                LoginWindow w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
                w.ShowDialog();
                var service = new CustomConfigSettingsService();
                if (w.Connection != null)
                {
                    var customConfigSettings = await GetCustomConfigSettings(mainWindow, service, w.Connection);
                    // && binds tighter than ||, so this returns when the read failed, or when both
                    // the Settings and WorkflowSettings lists are empty.
                    if (customConfigSettings == null || customConfigSettings.Settings.Count == 0 && customConfigSettings.WorkflowSettings.Count == 0)
                        return;
                    else if (customConfigSettings.Settings != null || customConfigSettings.WorkflowSettings != null)
                    {
                        MessageDialogResult resultQuestion = await mainWindow.ShowMessageAsync("Information", "Please provide login credentials to the target database", MessageDialogStyle.AffirmativeAndNegative);
                        if (resultQuestion == MessageDialogResult.Negative)
                            return;
                        var wmsSettingsModel = MainGrid.DataContext as WMSSettingViewModel;
                        // The target company row is looked up by database name from the current
                        // view model list.
                        companyModel = wmsSettingsModel.ListCompanyModel.FirstOrDefault(company => company.DatabaseName.Equals(targetDB));
                        w = new LoginWindow(companyModel, tbxSAPUserName.Text, tbxSAPPassword.Password);
                        w.ShowDialog();
                        if (w.Connection != null)
                        {
                            SaveCustomConfigSettings(mainWindow, service, customConfigSettings, w.Connection);
                        }
                    }
                }
            }
        }

        private async System.Threading.Tasks.Task<CustomConfigSettings> GetCustomConfigSettings(MetroWindow mainWindow, CustomConfigSettingsService service, CylaLia.Connection.WMSConnection connection)
        {
            // This starts as an empty object that the worker replaces. The caller never sees it,
            // because a failure returns null instead.
            CustomConfigSettings settings = new CustomConfigSettings();
            bool statusResult = true;
            mainWindow.Activate();

            ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Preparing Custom Configuration settings", "Please wait", false);
            progressBar.SetIndeterminate();
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    settings = service.GetCurrentCustomConfigSettings(connection);
                }
                catch (Exception ex)
                {
                    statusResult = false;
                    ErrorLogger.LogEx(ex, "");
                    // The failure is recorded in statusResult, so the error message below is shown
                    // and null is returned.
                }
            });
            await progressBar.CloseAsync();
            if (!statusResult)
                await mainWindow.ShowMessageAsync("Error", "Error when copying Custom Configuration settings. Please check logs for details");
            // null signals a failure that has already been reported, which is why every caller
            // simply returns on null.
            return statusResult ? settings : null;
        }

        /// <summary>
        /// Works the same way as GetCustomConfigSettings, but reads the barcode-decoder settings
        /// and reports with its own dialog texts.
        /// </summary>
        private async System.Threading.Tasks.Task<BarcodeDecoderCCSettings> GetDecoderSettings(MetroWindow mainWindow, CustomConfigSettingsService service, CylaLia.Connection.WMSConnection connection)
        {
            BarcodeDecoderCCSettings settings = new BarcodeDecoderCCSettings();
            bool statusResult = true;
            mainWindow.Activate();

            ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Preparing Decoder Configuration settings", "Please wait", false);
            progressBar.SetIndeterminate();
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    settings = service.GetDecoderSettings(connection);
                }
                catch (Exception ex)
                {
                    statusResult = false;
                    ErrorLogger.LogEx(ex, "");
                    // As in GetCustomConfigSettings, the failure is recorded in statusResult, the
                    // message below is shown and null is returned.
                }
            });
            await progressBar.CloseAsync();
            if (!statusResult)
                await mainWindow.ShowMessageAsync("Error", "Error when copying Custom Decoder settings. Please check logs for details");
            return statusResult ? settings : null;
        }


        /// <summary>
        /// async void, so callers continue at once and cannot observe the outcome; this method
        /// reports success or failure itself. The save runs inside a DI transaction on a worker
        /// thread.
        /// </summary>
        private async void SaveCustomConfigSettings(MetroWindow mainWindow, CustomConfigSettingsService service, CustomConfigSettings settings,
            CylaLia.Connection.WMSConnection connection)
        {
            bool statusResult = true;
            mainWindow.Activate();

            ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Saving Custom Configuration settings", "Please wait", false);
            progressBar.SetIndeterminate();
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The commit is the last step. Any exception before it skips the commit and
                    // leaves the transaction open for the finally block.
                    connection.StartTransaction();
                    service.SaveCustomConfigSettings(connection, settings);
                    connection.EndTransaction(CylaLia.BaseLayer.DI.BoWfTransOpt.wf_Commit);
                }
                catch (Exception ex)
                {
                    statusResult = false;
                    ErrorLogger.LogEx(ex, "");
                }
                finally
                {
                    // When the commit was not reached, the connection is still in a transaction
                    // and is rolled back. For example, a throw from SaveCustomConfigSettings
                    // leaves InTransaction true, so a rollback happens.
                    if (connection.InTransaction)
                        connection.EndTransaction(CylaLia.BaseLayer.DI.BoWfTransOpt.wf_RollBack);
                }
            });
            await progressBar.CloseAsync();
            if (statusResult)
                await mainWindow.ShowMessageAsync("Successfully", "Custom Configuration settings successfully saved");
            else
                await mainWindow.ShowMessageAsync("Error", "Error when saving Custom Configuration settings. Please check logs for details");
        }

        /// <summary>
        /// Same transaction pattern as SaveCustomConfigSettings, applied to
        /// BarcodeDecoderCCSettings. It is async void as well, so the import handler returns before
        /// the save completes.
        /// </summary>
        private async void SaveDecoderSettings(MetroWindow mainWindow, CustomConfigSettingsService service, BarcodeDecoderCCSettings settings,
            CylaLia.Connection.WMSConnection connection)
        {
            bool statusResult = true;
            mainWindow.Activate();

            ProgressDialogController progressBar = await DialogManager.ShowProgressAsync(mainWindow, "Saving Decoder Configuration settings", "Please wait", false);
            progressBar.SetIndeterminate();
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    connection.StartTransaction();
                    service.SaveDecoderSettings(connection, settings);
                    connection.EndTransaction(CylaLia.BaseLayer.DI.BoWfTransOpt.wf_Commit);
                }
                catch (Exception ex)
                {
                    statusResult = false;
                    ErrorLogger.LogEx(ex, "");
                }
                finally
                {
                    // A failed decoder save is rolled back here, so the database does not keep a
                    // partial write.
                    if (connection.InTransaction)
                        connection.EndTransaction(CylaLia.BaseLayer.DI.BoWfTransOpt.wf_RollBack);
                }
            });
            await progressBar.CloseAsync();
            if (statusResult)
                await mainWindow.ShowMessageAsync("Successfully", "Custom Decoder settings successfully saved");
            else
                await mainWindow.ShowMessageAsync("Error", "Error when saving Custom Decoder settings. Please check logs for details");
        }
    }
}

/*
 * Lets a user edit the connection settings of the WMS server Windows service and write them to a
 * shared config file under the common application data folder. The constructor finds the service
 * executable through its registry ImagePath, copies that executable's config to the shared path
 * when the file is missing, loads the values into the form, and only then attaches change
 * handlers. Each edit handler sets UpdateEnable, a successful save clears it, and closing asks for
 * confirmation while it is set. One SAP Company object serves every company list lookup and is
 * released only when the form shuts the application down.
 */
using CylaLia.ServiceManager.Core;
using CylaLia.ServiceManager.WebApiSettings.Resources;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CylaLia.ServiceManager.WebApiSettings.Forms
{
    /// <summary>
    /// Interaction logic for WebApiSettings.xaml
    /// </summary>
    public partial class WebApiSettings : UserControl
    {
        private static WebApiSettings instance = null;
        /// <summary>
        /// Settings are read from and saved to this copy, not the service's own exe config; it is
        /// created from the exe config when it does not exist.
        /// </summary>
        private string wmsServerConfigPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CylaLia\CylaLia WMS\Server\wmsServerConfig.config");

        /// <summary>
        /// Adds an ln_ prefix to a language name; the English and Polish spellings of English and
        /// Polish share a result, and any other name is prefixed unchanged, so "German" gives
        /// "ln_German".
        /// </summary>
        private string SapLanguage(string lang)
        {
            switch (lang)
            {
                case "Angielski":
                case "English":
                    return "ln_English";

                case "Polski":
                case "Polish":
                    return "ln_Polish";

                default:
                    return "ln_" + lang;
            }
        }

        /// <summary>
        /// Creates a control only when none is stored; because the constructor also stores itself
        /// here, the most recently constructed control is the one returned.
        /// </summary>
        public static WebApiSettings Instance()
        {
            if (instance == null)
                instance = new WebApiSettings();
            return instance;
        }

        /// <summary>
        /// Marks unsaved edits: set by each change handler, cleared after a successful save, and
        /// checked by Close.
        /// </summary>
        public static DependencyProperty UpdateEnableProperty = DependencyProperty.Register("UpdateEnable", typeof(bool), typeof(WebApiSettings));

        public bool UpdateEnable
        {
            get { return (bool)GetValue(UpdateEnableProperty); }
            set { SetValue(UpdateEnableProperty, value); }
        }

        /// <summary>
        /// Reused by every company list lookup and released in Close.
        /// </summary>
        private SAPbobsCOM.Company oCompany;
        /// <summary>
        /// Static, so it holds the name set by the most recent constructor; UpdateServer_Click, the
        /// save error path and Close all read it.
        /// </summary>
        private static string serviceName;

        public WebApiSettings()
        {
            InitializeComponent();
            // Cycle keeps Tab moving within this control instead of leaving it after the last
            // field.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);

            instance = this;

            try
            {
                oCompany = new SAPbobsCOM.Company();

                serviceName = "CylaLia WMS Server";
                var path = GetServiceInstallPath(serviceName);
                path = path.Substring(1);
                path = path.Remove(path.Length - 1, 1);

                // The ImagePath is expected to be quoted; dropping the first and last characters
                // turns a value such as "C:\Svc\Server.exe" with its quotes into
                // C:\Svc\Server.exe.
                var quotedExePath = GetServiceInstallPath(serviceName).Substring(1);
                var exePath = quotedExePath.Remove(quotedExePath.Length - 1, 1);
                // SaveAs writes the service's full exe configuration to the shared path, so the
                // mapped file opened next holds the keys the form reads.
                if (!System.IO.File.Exists(wmsServerConfigPath))
                    ConfigurationManager.OpenExeConfiguration(exePath).SaveAs(wmsServerConfigPath);

                System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = wmsServerConfigPath }, ConfigurationUserLevel.None);

                // Handlers are attached after filling so the programmatic changes made while
                // loading do not set UpdateEnable; finally attaches them even when filling throws,
                // for example on a failed company lookup, so later edits are still tracked.
                try
                {
                    FillConnectionTextBoxes(config);
                }
                finally
                {
                    StartEvents();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogEx(ex, ex.Message);
                // These exception types carry a message meant for the user, so the form stays
                // open; any other failure shuts the application down.
                if (ex is SapException || ex is FillingBoxes || ex is CylaLia.ServiceManager.Core.LanguageSetting || ex is RegistryError)
                {
                    System.Windows.MessageBox.Show(ex.Message, "WMS Settings Error");
                }
                else
                {
                    System.Windows.MessageBox.Show("Error has occured. The application will terminate.");
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }

        internal void FillCompanyList()
        //throws SAP exception when unable to connect
        {
            SAPbobsCOM.Recordset oRecordSet = null;

            try
            {
                // Without a server address or a server type there is nothing to query, so the
                // current company list is left as it is.
                if (string.IsNullOrEmpty(tbServerAddress.Text))
                    return;

                if (comboServerType.SelectedIndex == -1)
                    return;
                var serverType = (DatabaseEnum)comboServerType.SelectedValue;
                // The cast relies on DatabaseEnum having the same integer values as SAP's
                // BoDataServerTypes.
                oCompany.DbServerType = (SAPbobsCOM.BoDataServerTypes)((int)serverType);

                oCompany.LicenseServer = tbLicenseServer.Text;
                oCompany.Server = tbServerAddress.Text;

                // ItemsSource is cleared first because WPF does not allow Items.Clear while an
                // ItemsSource is set.
                comboCompany.ItemsSource = null;
                comboCompany.Items.Clear();

                oRecordSet = oCompany.GetCompanyList();

                List<KeyValuePair<string, string>> comboxitems = new List<KeyValuePair<string, string>>();

                SAPbobsCOM.Fields recoordSetFields = oRecordSet.Fields;
                // Column 0 becomes the key and column 1 is appended for display, so a row ("DB1",
                // "Main") is stored under DB1 and shown as "DB1 - Main"; ModifyConfigSetting later
                // cuts the text after " - " back out.
                while (!oRecordSet.EoF)
                {
                    SAPbobsCOM.Field oSBOField = recoordSetFields.Item(0);
                    SAPbobsCOM.Field oCompanyDB = recoordSetFields.Item(1);
                    comboxitems.Add(new KeyValuePair<string, string>(oSBOField.Value, string.Format("{0} - {1}", oSBOField.Value, oCompanyDB.Value)));
                    oRecordSet.MoveNext();
                }
                comboCompany.ItemsSource = comboxitems;
                comboCompany.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Any failure empties the combo so it never shows companies from a previous
                // server; the caller receives a SapException wrapping the cause.
                comboCompany.Text = "";
                comboCompany.ItemsSource = null;
                comboCompany.Items.Clear();
                comboCompany.SelectedIndex = -1;

                throw new CylaLia.ServiceManager.Core.SapException("Error Filling Company List", ex);
            }
            finally
            {
                // Released in finally, on success or failure, so the COM recordset does not wait
                // for garbage collection.
                if (oRecordSet != null)
                {
                    Marshal.ReleaseComObject(oRecordSet);
                    Marshal.FinalReleaseComObject(oRecordSet);
                    oRecordSet = null;
                }
            }
        }

        /// <summary>
        /// Events are assigned that trigger when various changes happen. It's used to detect any change that the user does.
        /// </summary>
        private void StartEvents()
        {
            tbServerAddress.LostFocus += new System.Windows.RoutedEventHandler(this.tbServerAddress_LostFocus);
            comboServerType.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.comboServerType_SelectionChanged);
            tbServerAddress.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.tbServerAddress_TextChanged);
            tbLicenseServer.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.tbLicenseServer_TextChanged);
            tbPortNumber.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.tbPortNumber_TextChanged);
            comboCompany.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.comboCompany_SelectionChanged);
            comboLanguage.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.comboLanguage_SelectionChanged);

            // The barcode decoder combo shares the language handler, since both only mark unsaved
            // changes.
            cbxBarcodeDecoder.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.comboLanguage_SelectionChanged);
        }

        private void comboLanguage_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            UpdateEnable = true;
        }

        private void comboCompany_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            UpdateEnable = true;
        }

        private void tbPortNumber_TextChanged(Object sender, TextChangedEventArgs e)
        {
            UpdateEnable = true;
        }

        private void tbLicenseServer_TextChanged(Object sender, TextChangedEventArgs e)
        {
            UpdateEnable = true;
        }

        private void tbServerAddress_TextChanged(Object sender, TextChangedEventArgs e)
        {
            UpdateEnable = true;
        }

        private void comboServerType_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            UpdateEnable = true;
            // The previous company index is restored only when the new list is long enough;
            // otherwise the first entry chosen by FillCompanyList stays. A failed lookup is only
            // logged and leaves the combo empty.
            int companyindex = comboCompany.SelectedIndex;
            try
            {
                FillCompanyList();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogEx(ex, ex.Message);
            }
            if (comboCompany.Items.Count > companyindex)
                comboCompany.SelectedIndex = companyindex;
        }

        private void tbServerAddress_LostFocus(Object sender, RoutedEventArgs e)
        {
            // Same reload as a server type change, but leaving the address box does not itself set
            // UpdateEnable; typing in it already did.
            int companyindex = comboCompany.SelectedIndex;
            try
            {
                FillCompanyList();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogEx(ex, ex.Message);
            }
            if (comboCompany.Items.Count > companyindex)
                comboCompany.SelectedIndex = companyindex;
        }

        private void UpdateServer_Click(object sender, RoutedEventArgs e)
        {
            // The shared file may have been deleted since the form opened, so it is recreated from
            // the service's exe config before saving into it.
            var path = GetServiceInstallPath(serviceName).Substring(1);
            var exePath = path.Remove(path.Length - 1, 1);
            if (!System.IO.File.Exists(wmsServerConfigPath))

                ConfigurationManager.OpenExeConfiguration(exePath).SaveAs(wmsServerConfigPath);

            ModifyConfigSetting(ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = wmsServerConfigPath }, ConfigurationUserLevel.None));
            // RefreshSection makes this process reread appSettings instead of using a cached copy.
            ConfigurationManager.RefreshSection("appSettings");
        }

        private static string GetServiceInstallPath(string serviceName)
        {
            try
            {
                // For a service with no registry key OpenSubKey returns null, the next call
                // throws, and the error is reported as RegistryError naming the service.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SYSTEM\CurrentControlSet\services\{0}", serviceName));

                if (key.GetValue("ImagePath") == null)
                    return "Not Found";

                return key.GetValue("ImagePath").ToString();
            }
            catch (Exception ex)
            {
                throw new RegistryError(ex, string.Format("Problem reading:{0} from registry", serviceName));
            }
        }

        /// <summary>
        /// It takes the Connection settings from the .config file and set the UI elements accordingly
        /// </summary>
        /// <param name="config">Configuration file</param>
        private void FillConnectionTextBoxes(System.Configuration.Configuration config)
        {
            SapException companyListError = null;
            try
            {
                // Each key read through the indexer must exist; a missing key gives null, the
                // Value access throws, and the error becomes FillingBoxes.
                tbPortNumber.Text = config.AppSettings.Settings["port"].Value;

                string dbTypeString = config.AppSettings.Settings["ServerType"].Value;
                if (!string.IsNullOrEmpty(dbTypeString))
                {
                    // ServerType holds the integer value of DatabaseEnum, as written by
                    // ModifyConfigSetting; an empty value leaves the type unselected.
                    int dbType = Convert.ToInt32(dbTypeString);
                    DatabaseEnum dbEnym = (DatabaseEnum)dbType;
                    comboServerType.SelectedItem = (DatabaseEnum)dbType;
                }
                tbLicenseServer.Text = config.AppSettings.Settings["LicenseServer"].Value;
                tbServerAddress.Text = config.AppSettings.Settings["Server"].Value;

                // A failed company lookup is held back so the barcode, database and language
                // fields are still filled; it is rethrown at the end.
                try
                {
                    FillCompanyList();
                }
                catch (SapException sapEx)
                {
                    companyListError = sapEx;
                }

                // The key test ignores case, but the stored value must equal an item's content
                // exactly; with no match the selection stays unchanged, and with no key the first
                // item is chosen.
                if (config.AppSettings.Settings.AllKeys.Where(n => n.Equals("BarcodeDecoder", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    string barcodedecoder = config.AppSettings.Settings["BarcodeDecoder"].Value;
                    for (int i = 0; i < cbxBarcodeDecoder.Items.Count; i++)
                    {
                        string item = (cbxBarcodeDecoder.Items[i] as ComboBoxItem).Content.ToString();
                        if (barcodedecoder == item)
                        {
                            cbxBarcodeDecoder.SelectedIndex = i;
                            break;
                        }
                    }
                }
                else
                {
                    cbxBarcodeDecoder.SelectedIndex = 0;
                }

                // Set after the company list is loaded so the stored database key can match an
                // entry; a key not in the list leaves no selection.
                comboCompany.SelectedValue = config.AppSettings.Settings["Database"].Value;
            }
            catch (SapException ex)
            {
                // Rethrown unchanged so it is not wrapped in FillingBoxes below.
                throw;
            }
            catch (Exception ex)
            {
                // When something goes wrong, we cant do anything about it, inside service manager all areas need to be initalised
                throw new FillingBoxes("An error occured while filling form's data", ex);
            }

            try
            {
                #region comboLanguage
                comboLanguage.Items.Clear();
                List<KeyValuePair<string, string>> comboxitems = new List<KeyValuePair<string, string>>();
                foreach (var item in System.Enum.GetNames(typeof(SAPbobsCOM.BoSuppLangs)))
                {
                    // Each enum name is the key and the display drops its first three characters,
                    // so a name such as ln_English is shown as English.
                    comboxitems.Add(new KeyValuePair<string, string>(item, item.Substring(3)));
                }
                comboLanguage.SelectedValuePath = "Key";
                comboLanguage.DisplayMemberPath = "Value";
                comboLanguage.ItemsSource = comboxitems;

                var lang = config.AppSettings.Settings["Language"].Value.ToString();
                // The stored value is matched against the enum names, the same form
                // ModifyConfigSetting saves from SelectedValue.
                comboLanguage.SelectedValue = lang;

                    #endregion

            }
            catch (Exception ex)
            {
                throw new CylaLia.ServiceManager.Core.LanguageSetting(ex, "An error occured while reading language setting");
            }

            // Thrown last so every field, including the language list, is filled before the
            // constructor reports the failed lookup.
            if (companyListError != null)
                throw companyListError;
        }

        /// <summary>
        /// The port box is not checked, so an empty port can be saved.
        /// </summary>
        public bool CheckFields()
        {
            if (comboServerType.SelectedIndex == -1)
                return false;
            if (tbLicenseServer.Text == "")
                return false;
            if (tbServerAddress.Text == "")
                return false;
            if (comboCompany.SelectedIndex == -1)
                return false;

            return true;
        }

        private void ModifyConfigSetting(System.Configuration.Configuration config)
        {
            if (!CheckFields())
            {
                MessageBox.Show("Please fill all the boxes first");
                return;
            }

            try
            {
                config.AppSettings.Settings["port"].Value = tbPortNumber.Text;
                // Server type is stored as its integer value, which FillConnectionTextBoxes casts
                // back to DatabaseEnum.
                config.AppSettings.Settings["ServerType"].Value = Convert.ToString(((int)((DatabaseEnum)comboServerType.SelectedValue)));
                config.AppSettings.Settings["LicenseServer"].Value = tbLicenseServer.Text;
                config.AppSettings.Settings["Server"].Value = tbServerAddress.Text;
                // Database stores the selected key, while DatabaseName below takes the display
                // text after " - ": for "DB1 - Main" IndexOf gives 3, plus 3 is 6, giving Main.
                config.AppSettings.Settings["Database"].Value = comboCompany.SelectedValue.ToString();

                // DatabaseName and BarcodeDecoder are added when absent, since older files lack
                // them; the other keys must already exist or the indexer returns null and the save
                // falls into the catch.
                if (!config.AppSettings.Settings.AllKeys.Contains("DatabaseName"))
                    config.AppSettings.Settings.Add("DatabaseName", comboCompany.Text.Substring(comboCompany.Text.IndexOf(" - ") + 3));
                else
                    config.AppSettings.Settings["DatabaseName"].Value = comboCompany.Text.Substring(comboCompany.Text.IndexOf(" - ") + 3);
                config.AppSettings.Settings["Language"].Value = comboLanguage.SelectedValue.ToString();
                // The decoder is saved as the selected item's content text, the same text
                // FillConnectionTextBoxes compares on reload.
                string barcodeDecoder = (cbxBarcodeDecoder.SelectedItem as ComboBoxItem).Content.ToString();
                if (config.AppSettings.Settings["BarcodeDecoder"] == null)
                    config.AppSettings.Settings.Add("BarcodeDecoder", barcodeDecoder);
                else
                    config.AppSettings.Settings["BarcodeDecoder"].Value = barcodeDecoder;

                config.Save();
                config.Save(ConfigurationSaveMode.Modified);
                // Cleared only after saving succeeds, so a failed save still counts as unsaved in
                // Close.
                UpdateEnable = false;
            }
            catch (Exception ex)
            {
                // On failure the user's changes are not saved; the file is recreated from the
                // service's exe configuration only when it is missing.
                var path = GetServiceInstallPath(serviceName).Substring(1);
                var exePath = path.Remove(path.Length - 1, 1);
                if (!System.IO.File.Exists(wmsServerConfigPath))
                    ConfigurationManager.OpenExeConfiguration(exePath).SaveAs(wmsServerConfigPath);
                // The entries in the form are left as they are, so the user can retry the save.
                MessageBox.Show("There was an error while updating WMS settings. " + ex.Message + " Please try again.");
                ErrorLogger.LogEx(ex, "");
            }
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            ServiceController sc = new ServiceController(serviceName);

            if (sc.Status.ToString() == "Running")
            {
            }

            // Reads UpdateEnable through the shared instance, which is this control unless another
            // has been constructed since; answering No returns before anything is released.
            if (WebApiSettings.Instance().UpdateEnable == true)
                if (MessageBox.Show("Unsaved settings will be lost. Do you want to continue without saving?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    return;

            // The SAP company object is released only here, just before shutdown.
            if (oCompany != null)
            {
                Marshal.ReleaseComObject(oCompany);
                Marshal.FinalReleaseComObject(oCompany);
                oCompany = null;
            }

            System.Windows.Application.Current.Shutdown();
        }
    }
}

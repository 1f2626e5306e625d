/*
 * Moves WMS server settings between the shared WMSConfiguration.Manager object and a
 * WMSSettingViewModel, and checks the machine before talking to SAP. PreparingSettingViewModel
 * copies configuration into the model, then loads server addresses and companies;
 * LoadDataGridCompany checks the DI API and ODBC driver in the registry, queries SAP through
 * SAPbobsCOM and adds newly seen companies to the in-memory configuration. SaveSetting writes the
 * model back through UpdateWMSConfiguratorObject and saves it. Other helpers build the language
 * list from translation files and restart the WMS Windows service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace CylaLia.ServiceManager.WebApiSettings.Models
{
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using CylaLia.Base.Extensions;
    using CylaLia.Configuration;
    using CylaLia.ServiceManager.Core;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using WebApiSettings.Utilities.Exceptions;

    public class SettingHelper
    {
        /// <summary>
        /// Created on the first read of Manager and reused afterwards; the constructor stays
        /// public, so other instances can still be made.
        /// </summary>
        static SettingHelper _manager { get; set; }
        public static SettingHelper Manager
        {
            get
            {
                if (_manager == null)
                    _manager = new SettingHelper();
                return _manager;
            }
        }
        string wmsServerConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CylaLia\CylaLia WMS\Server\WMSServerConfiguration.json");
        #region Method


        /// <summary>
        /// Reads the ImagePath value of the named service's registry key, returning "Not Found"
        /// when that value is absent; any failure, including a key that cannot be opened, is
        /// rethrown as RegistryError naming the service.
        /// </summary>
        string GetServiceInstallPath(string serviceName)
        {
            string wmsServiceInstallPath;
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\services\{serviceName}");

                if (key.GetValue("ImagePath") == null)
                    return "Not Found";
                wmsServiceInstallPath = key.GetValue("ImagePath").ToString();

                return wmsServiceInstallPath;

            }
            catch (Exception ex)
            {
                throw new RegistryError(ex, string.Format("Problem reading:{0} from registry", serviceName));
            }

        }
        /// <summary>
        /// Fills the model from the current configuration. Any exception, including the
        /// SAPDIApiException or ODBCDriverException from LoadDataGridCompany, is logged and
        /// swallowed, leaving the fields already copied in place.
        /// </summary>
        public void PreparingSettingViewModel(WMSSettingViewModel model)
        {
            try
            {
                model.SLDServerSAP = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.SLDServerSAP;
                model.LicenseServerCylaLia = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.LicenseServerCylaLia;
                model.Port = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Port;
                model.PortSSL = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.PortSSL;
                // Stored integers are cast straight to the enums, so enum values must match the
                // numbers kept in the configuration.
                model.ScannerBarCode = (ScannerBarCodeEnum)CylaLia.ConfigurationWMS.WMSConfiguration.Manager.DecoderType;
                model.ServerType = (DatabaseEnum)CylaLia.ConfigurationWMS.WMSConfiguration.Manager.DbServerType;
                model.ConnectionCleanupPeriod = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupPeriod;
                model.ConnectionCleanupIdleTime = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupIdleTime;
                model.StopServerWhenSAPDIConnectionLost = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.StopServerWhenSAPDIConnectionLost;

                model.SAPMultiTenant = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.SAPMultiTenant;
                model.ServiceLayerAddress = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ServiceLayerAddress;

                // Addresses must load first: in multi-tenant mode LoadDataGridCompany reads
                // ListServerAdressModel to pick the servers it queries.
                LoadServerAdresses(model);
                LoadDataGridCompany(model);


            }
            catch (Exception ex)
            {
                ErrorLogger.LogEx(ex);
            }


        }
        /// <summary>
        /// Replaces the model's address list with new ServerAdressModel objects copied from the
        /// configuration, so later edits to them leave the configured entries unchanged.
        /// </summary>
        private void LoadServerAdresses(WMSSettingViewModel model)
        {
            model.ListServerAdressModel.Clear();
            foreach (var server in CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ServerAdresses)
            {
                model.ListServerAdressModel.Add(new ServerAdressModel
                {
                    ServerAdress = server.ServerAdress,
                    Enable = server.Enable
                });
            }
        }

        /// <summary>
        /// Rebuilds ListCompanyModel from SAP. The DI API and ODBC checks run before the try block,
        /// so their exceptions reach the caller; failures while talking to SAP are only logged and
        /// can leave the list partly filled.
        /// </summary>
        public void LoadDataGridCompany(WMSSettingViewModel model, string userNameSAP = "", string passwordSAP = "")
        {
            if (this.IsDIApiInstalled() != SAPDIApiStatus.Installed)
                throw new SAPDIApiException(SAPDIApiStatus.Missing); 

            var driverStatus = this.CheckODBCDriverStatus(model.ServerType);
            if (driverStatus != ODBCDriverStatus.Good)
                throw new ODBCDriverException(driverStatus);

            SAPbobsCOM.Recordset rs = null;
            SAPbobsCOM.Company company = new SAPbobsCOM.Company();

            model.ListCompanyModel.Clear();
            List<string> ListServerConfig = new List<string>();
            try
            {
                company.DbServerType = (SAPbobsCOM.BoDataServerTypes)model.ServerType;
                company.SLDServer = model.SLDServerSAP;
                company.UserName = userNameSAP;
                company.Password = passwordSAP;


                // Without multi-tenancy the servers come from the SLD registration list (first
                // column of each row); with it, from enabled model addresses, e.g. A enabled and B
                // disabled gives just A.
                if (!model.SAPMultiTenant)
                {
                    rs = company.GetRegisteredServersList();
                    while (!rs.EoF)
                    {
                        ListServerConfig.Add(rs.Fields.Item(0).Value);
                        rs.MoveNext();
                    }
                }
                else
                {
                    ListServerConfig = model.ListServerAdressModel.Where(prp => prp.Enable).Select(prp => prp.ServerAdress).ToList(); ;
                }

                foreach (string name in ListServerConfig)
                {
                    company.Server = name;
                    rs = company.GetCompanyList();
                    while (!rs.EoF)
                    {
                        // Company list columns read here: 0 database name, 1 company name, 2
                        // version, 4 localization; column 3 is not used.
                        CompanyModel companymodel = new CompanyModel()
                        {
                            ServerName = name,
                            CompanyName = rs.Fields.Item(1).Value,
                            DatabaseName = rs.Fields.Item(0).Value,
                            Localization = rs.Fields.Item(4).Value,
                            Version = rs.Fields.Item(2).Value
                        };
                        model.ListCompanyModel.Add(companymodel);

                        // Companies match configuration by exact, case-sensitive server and
                        // database name; an unmatched one gets a new CompanyConfig added in memory
                        // only, since nothing in this method saves it.
                        var configCompany = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Companies.FirstOrDefault(prp => prp.ServerName.Equals(companymodel.ServerName) && prp.DatabaseName.Equals(companymodel.DatabaseName));
                        if(configCompany==null)
                        {
                            configCompany = new CylaLia.Configuration.CompanyConfig();
                            configCompany.ServerName = companymodel.ServerName;
                            configCompany.DatabaseName = companymodel.DatabaseName;
                            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Companies.Add(configCompany);
                        }

                        rs.MoveNext();
                    }
                }
            
        }
            catch (Exception ex)
            {
                ErrorLogger.LogEx(ex);
            }
            finally
            {
                // Releases the recordset currently held in rs and the Company COM object whether
                // or not the queries succeeded.
                if (rs != null)
                {
                    Marshal.ReleaseComObject(rs);
                    Marshal.FinalReleaseComObject(rs);
                    rs = null;
                }

                Marshal.ReleaseComObject(company);
                Marshal.FinalReleaseComObject(company);
                company = null;
            }

        }

        /// <summary>
        /// Applies the model to the configuration and saves it; on success clears
        /// SettingView.ChangedStatus and returns true, otherwise logs, returns false and puts the
        /// exception text into message.
        /// </summary>
        public bool SaveSetting(WMSSettingViewModel model, out string message)
        {
           
            try
            {
                UpdateWMSConfiguratorObject(model);
                CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Save();

                message = "The settings have been updated and the CylaLia WMS Server has been restarted";
                WebApiSettings.Forms.SettingView.ChangedStatus = false;
                return true;
            }
            catch (Exception e)
            {
                message = "There was an error while updating WMS settings. " + e.Message + " Please try again.";
                ErrorLogger.LogEx(e);
                return false;
            }
        }

        /// <summary>
        /// Copies the model's scalar settings into WMSConfiguration.Manager without saving; enums
        /// go back as integers, the reverse of the casts in PreparingSettingViewModel.
        /// </summary>
        public void UpdateWMSConfiguratorObject(WMSSettingViewModel model)
        {
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.SLDServerSAP = model.SLDServerSAP;
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.LicenseServerCylaLia = model.LicenseServerCylaLia;
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Port = model.Port;
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.PortSSL = model.PortSSL;
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.DbServerType = (int)model.ServerType;
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.DecoderType = (int)model.ScannerBarCode;
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupPeriod = model.ConnectionCleanupPeriod;
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ConnectionCleanupIdleTime = model.ConnectionCleanupIdleTime;
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.StopServerWhenSAPDIConnectionLost = model.StopServerWhenSAPDIConnectionLost;

            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.SAPMultiTenant = model.SAPMultiTenant;

            if(!string.IsNullOrEmpty(model.ServiceLayerAddress) && (model.ServiceLayerAddress.Contains("http://") || model.ServiceLayerAddress.Contains("https://")))
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ServiceLayerAddress  = model.ServiceLayerAddress;
            else if (!string.IsNullOrEmpty(model.ServiceLayerAddress))
                CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ServiceLayerAddress = "http://" + model.ServiceLayerAddress.Replace("http://", "");
            else CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ServiceLayerAddress = "";
        }
        /// <summary>
        /// Builds (enum name, enum name without its first three characters) pairs, keeping only
        /// BoSuppLangs members with a matching translation file: a file English.translations gives
        /// English, which case-insensitively matches a member ln_English and yields (ln_English,
        /// English). Any error, such as a missing Translations folder or a member name under three
        /// characters, is logged and gives an empty list.
        /// </summary>
        public static List<KeyValuePair<string, string>> LoadDataCmbLanguage()
        {
            try
            {
                var Languages = Enum.GetNames(typeof(CylaLia.BaseLayer.DI.BoSuppLangs)).ToList();
                var availableLanguages = GetAvailableLanguages();


                var filteredLanguages = new List<KeyValuePair<string, string>>();
                foreach (var language in availableLanguages)
                {
                    var matchedLanguage = Languages.FirstOrDefault(ln => ln.Substring(3).Equals(language, StringComparison.InvariantCultureIgnoreCase));
                    if (!string.IsNullOrEmpty(matchedLanguage))
                        filteredLanguages.Add(new KeyValuePair<string, string>(matchedLanguage, matchedLanguage.Substring(3)));
                }
                return filteredLanguages;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogEx(ex, "An error occured while reading language setting");
                return new List<KeyValuePair<string, string>>();

            }
        }


        /// <summary>
        /// Collects names from the Translations folder beside the entry assembly's module; the
        /// regex keeps the leading run of word characters, since \.{0} matches no text, so
        /// English.translations yields English.
        /// </summary>
        private static List<string> GetAvailableLanguages()
        {
            var languages = new List<string>();
            string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().GetModules()[0].FullyQualifiedName);
            string translationsPath = Path.Combine(appPath, @"Translations\");
            DirectoryInfo directoryInfo = new DirectoryInfo(translationsPath);
            FileInfo[] files = directoryInfo.GetFiles("*.translations");
            foreach (var file in files)
                languages.Add(System.Text.RegularExpressions.Regex.Match(file.Name, @"([\w|_]+)\.{0}").Value);
            return languages;

        }
        public bool IsConfigSaved()
        {
            return CylaLia.ConfigurationWMS.WMSConfiguration.Manager.SettingsExists();
        }


        #region Restart Service  

        /// <summary>
        /// Stops the service if running or starting, then waits without timeout for Stopped and
        /// then Running, so the call blocks until the restart ends; a stopped service is just
        /// started. Errors are logged, not thrown.
        /// </summary>
        public void RestartWMSService()
        {
            ServiceController sc = new ServiceController("CylaLia WMS Server");

            try
            {
                if (sc.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) || sc.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StartPending))
                {
                    sc.Stop();
                }

                sc.WaitForStatus(ServiceControllerStatus.Stopped);
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogEx(ex, ex.Message);
            }
        }

        #endregion Restart Service

        /// <summary>
        /// Looks for any Uninstall subkey having a value whose name contains SAP Business One DI
        /// API; only value names are checked, not their data. Missing results when the key cannot
        /// be opened or nothing matches.
        /// </summary>
        public SAPDIApiStatus IsDIApiInstalled()
        {
            string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            string wow64Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKey)
                    ?? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(wow64Key);

            if (key == null)
                return SAPDIApiStatus.Missing;


            foreach (var subkey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
            {
                if (subkey.GetValueNames().Any(value => value.Contains("SAP Business One DI API")))
                    return SAPDIApiStatus.Installed;
            }
            return SAPDIApiStatus.Missing;
        }

        public ODBCDriverStatus CheckODBCDriverStatus(DatabaseEnum databaseType) 
        {
            string registryPath = @"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers";

            // The HANA driver is looked up as HDBODBC in a 64-bit process and HDBODBC32 otherwise;
            // its absence gives WrongHanaDriverVersion.
            string hanaRegistryName = Environment.Is64BitProcess ? "HDBODBC" : "HDBODBC32";

            var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath);

            // A missing ODBC Drivers key gives Missing for every database type.
            if (registryKey == null)
                return ODBCDriverStatus.Missing;

            if(databaseType == DatabaseEnum.HANA)
                return registryKey.GetValueNames().Any(name => name.EqualsICIC(hanaRegistryName)) ? ODBCDriverStatus.Good : ODBCDriverStatus.WrongHanaDriverVersion;


            // Other databases: each driver name starting with ODBC Driver yields its first number,
            // e.g. ODBC Driver 13 for SQL Server gives 13; only version 13 means Good, so version
            // 17 alone gives WrongODBCDriverVers.
            Regex versionPattern = new Regex(@"[0-9]+[\.[0-9]+]{0,1}");

            var versions = new List<double>();
            registryKey.GetValueNames()
                        .Where(name => name.StartsWith("ODBC Driver"))
                        .ToList()
                        .ForEach(driver =>
                        {
                            var match = versionPattern.Match(driver);
                            versions.Add(Double.Parse(match.Value));
                        });
                        ;
            return versions.Exists(ver => ver == 13) ? ODBCDriverStatus.Good : ODBCDriverStatus.WrongODBCDriverVers;
        }

        #endregion Method
    }

}

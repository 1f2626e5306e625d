/*
 * Holds the service settings the windows edit: addresses, ports, connection cleanup timings, SAP
 * options, server type and scanner option. It also keeps the lists of companies, server addresses
 * and languages used to fill the windows.
 */
using CylaLia.Configuration;
using CylaLia.ConfigurationWMS;
using CylaLia.ServiceManager.Core;
using System.Collections.Generic;
using System.ComponentModel;

namespace CylaLia.ServiceManager.WebApiSettings.Models
{
    /// <summary>
    /// View model shared by the settings windows. RegisterServer binds to it directly, and
    /// CompanyUserSettingsWindow reads LicenseServerCylaLia from it.
    /// </summary>
    public class WMSSettingViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local variable keeps a concurrent unsubscribe from setting
            // it to null between the check and the call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// The lists start empty rather than null, so callers can iterate or add to them at once;
        /// ServerType defaults to MSSQL_2008 and the numeric settings to 0.
        /// </summary>
        public WMSSettingViewModel()
        {
            ListCompanyModel = new List<CompanyModel>();
            ListServerAdressModel = new List<ServerAdressModel>();
            ListLanguage = new List<KeyValuePair<string, string>>();
            ServerType =  DatabaseEnum.MSSQL_2008;
        }

        /// <summary>
        /// None of these setters raises PropertyChanged; a change reaches bindings only when
        /// OnPropertyChanged is called with the property name.
        /// </summary>
        public string SLDServerSAP { get; set; }
        public string LicenseServerCylaLia { get; set; }
        public int ConnectionCleanupPeriod { get; set; }
        public int ConnectionCleanupIdleTime { get; set; }
        public string ServiceLayerAddress { get; set; }
        public int Port { get; set; }
        public int PortSSL { get; set; }
        public bool StopServerWhenSAPDIConnectionLost { get; set; }
        public bool SAPMultiTenant { get; set; }
        public DatabaseEnum ServerType { get; set; }
        public ScannerBarCodeEnum ScannerBarCode { get; set; }
        public List<CompanyModel> ListCompanyModel { get; set; }
        public List<ServerAdressModel> ListServerAdressModel { get; set; }
        public List<KeyValuePair<string, string>> ListLanguage { get; set; }
    }
}

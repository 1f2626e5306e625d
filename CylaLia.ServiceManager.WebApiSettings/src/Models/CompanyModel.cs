/*
 * Holds one company found on a server: server, company name, database, localization and version,
 * as SettingHelper.LoadDataGridCompany fills them; PropertyChanged fires only when a caller
 * invokes OnPropertyChanged.
 */
using System;
using System.ComponentModel;

namespace CylaLia.ServiceManager.WebApiSettings.Models
{
    public class CompanyModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        public string ServerName { get; set; }
        public string CompanyName { get; set; }
        public string DatabaseName { get; set; }
        public string Localization { get; set; }
        public string Version { get; set; }

    }
}

/*
 * Pairs a language list with a user list for company user settings; the constructor starts both
 * lists empty rather than null, so callers can add items at once.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace CylaLia.ServiceManager.WebApiSettings.Models
{
    public class CompanyUsersSettingsViewModel : INotifyPropertyChanged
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
        public CompanyUsersSettingsViewModel()
        {
            ListLanguage = new List<KeyValuePair<string, string>>();
            ListUsers = new List<UserSettingsModel>();
        }

        /// <summary>
        /// Each pair has the shape LoadDataCmbLanguage returns: enum name, then display name, e.g.
        /// (ln_English, English).
        /// </summary>
        public List<KeyValuePair<string, string>> ListLanguage { get; set; }
        public List<UserSettingsModel> ListUsers { get; set; }
    }
}

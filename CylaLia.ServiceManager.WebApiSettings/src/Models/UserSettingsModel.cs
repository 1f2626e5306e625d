/*
 * One user's name, language and enabled flag; PropertyChanged fires only through explicit
 * OnPropertyChanged calls.
 */
using System.ComponentModel;

namespace CylaLia.ServiceManager.WebApiSettings.Models
{
    public class UserSettingsModel : INotifyPropertyChanged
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
        public string Name { get; set; }
        public string Language { get; set; }
        public bool Enable { get; set; }
        public UserSettingsModel()
        {
            // Defaults to ln_English, the enum-name form LoadDataCmbLanguage uses as keys.
            this.Language = "ln_English";
        }
    }
}

/*
 * One configured server address with an enabled flag; in multi-tenant mode
 * SettingHelper.LoadDataGridCompany queries only addresses whose Enable is true.
 */
using System.ComponentModel;

namespace CylaLia.ServiceManager.WebApiSettings.Models
{
    public class ServerAdressModel : INotifyPropertyChanged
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
        public string ServerAdress { get; set; }
        public bool Enable { get; set; }
    }
}

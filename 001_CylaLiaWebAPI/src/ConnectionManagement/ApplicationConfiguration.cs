using System.Configuration;

namespace CylaLia.WebAPI.ConnectionManagement
{
    /// The service's own settings from its configuration file (appSettings).
    public class ApplicationConfiguration
    {
        public static ApplicationConfiguration Manager { get; } = new ApplicationConfiguration();

        public DatabaseSettings DatabaseSettings => new DatabaseSettings
        {
            DBServerConnectionString = ConfigurationManager.AppSettings["DBServerConnectionString"],
            DatabaseOwner = ConfigurationManager.AppSettings["DatabaseOwner"]
        };

        /// A settings object whose string properties are read from the keys "<type name>.<property>".
        public T GetSettings<T>() where T : new()
        {
            var settings = new T();
            foreach (var p in typeof(T).GetProperties())
                if (p.CanWrite && p.PropertyType == typeof(string))
                    p.SetValue(settings, ConfigurationManager.AppSettings[typeof(T).Name + "." + p.Name]);
            return settings;
        }
    }
}

/*
 * Holds application settings that are read once from an app.config.json file and shared across the
 * process through a lazily created instance. The first read of Instance runs Load under a lock,
 * and later reads return the cached object, so edits to the file after that point are not picked
 * up. A missing or unreadable file, or invalid JSON, yields an instance with default property
 * values.
 */
using Newtonsoft.Json;
using NLog;
using System.IO;
using System.Reflection;
using System.Web;

namespace CylaLia.WebAPI.Configuration
{
    public class AppConfiguration
    {
        private static readonly object Lock = new object();
        private static AppConfiguration _instance;
        static NLog.Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        public static AppConfiguration Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance is
                // loaded, and the inner test stops two threads that both saw null from loading
                // twice.
                if (_instance == null)
                {
                    lock (Lock)
                    {
                        if (_instance == null)
                        {
                            _instance = Load();
                        }
                    }
                }
                return _instance;
            }
        }

        public bool JsonDisableDateParseHandling { get; set; }

        private static AppConfiguration Load()
        {
            try
            {
                var executingAssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // 1. Try to find a config file in the dll directory
                var cfgFileName = Path.Combine(executingAssemblyDirectory, "app.config.json");

                // 2. If not found, look in the parent directory
                if (!File.Exists(cfgFileName))
                {
                    // Falls back to an app.config.json one level above the assembly's directory.
                    var siblingDirectory = $"..{Path.DirectorySeparatorChar}";
                    var siblingPath = Path.Combine(executingAssemblyDirectory, siblingDirectory);
                    cfgFileName = Path.Combine(siblingPath, "app.config.json");
                }

                if (File.Exists(cfgFileName))
                {
                    var cfgContent = File.ReadAllText(cfgFileName);
                    return JsonConvert.DeserializeObject<AppConfiguration>(cfgContent);
                }
            }
            catch
            {
                // Ignore errors during config loading - use defaults
            }

            return new AppConfiguration();
        }
    }
}

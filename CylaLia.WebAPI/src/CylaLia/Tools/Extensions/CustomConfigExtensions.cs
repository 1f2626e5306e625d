using System.Runtime.CompilerServices;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;

namespace CylaLia.Tools.Extensions
{
    /// The custom configuration of a connection for the framework managers: read (cached reader), change (kept until saved) and save.
    public static class CustomConfigExtensions
    {
        private static readonly ConditionalWeakTable<WMSConnection, ICustomConfigWriterDB> writers = new ConditionalWeakTable<WMSConnection, ICustomConfigWriterDB>();

        public static ICustomConfigReaderDB Config(this WMSConnection conn) => CustomConfigurationManager.GetReader(conn);

        public static void SetConfig(this WMSConnection conn, string key, string value)
        {
            lock (writers) writers.GetValue(conn, CustomConfigurationManager.GetWriter).SetValue(key, value);
        }

        /// Writes the changed values of the connection (the readers then load them anew).
        public static void SaveConfig(this WMSConnection conn)
        {
            ICustomConfigWriterDB writer;
            lock (writers)
            {
                if (!writers.TryGetValue(conn, out writer)) return;
                writers.Remove(conn);
            }
            writer.Update();
        }
    }
}

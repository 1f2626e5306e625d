using CylaLia.Connection;
using CylaLia.Tools.Translations;

namespace CylaLia.Base.Extensions
{
    public static class ConnectionExtensions
    {
        /// The translator for the connection's WMS user language (the untranslated one without a connection).
        public static Translator Translator(this WMSConnection conn) =>
            TranslatorFactory.GetTranslator(conn == null ? null : CylaLia.Configuration.WMSConfigurationHelper.Manager.GetUserLanguager(conn.ServerName, conn.DatabaseName, conn.WMSUserName));
    }
}

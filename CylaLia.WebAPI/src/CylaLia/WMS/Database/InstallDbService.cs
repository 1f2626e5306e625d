using System.IO;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;

namespace CylaLia.WMS.Database
{
    /// Creates the WMS's own tables in a company database and marks it with the current WMS version.
    public class InstallDbService
    {
        /// The WMS tables (the service's schema) in the connection's company; with the manufacturing add-on its install procedure must exist and is run.
        public void InstallDbObject(WMSConnection conn, string sldServer, string serverName, int dbServerType, string databaseName, string userName, string password)
        {
            bool pfInstalled = conn.IsPFInstalled;
            if (pfInstalled && conn.ExecuteScalar<int>("SELECT COUNT(*) FROM information_schema.routines WHERE routine_name = @p0", WMSConnection.Args(InstallProcedureService.ProcedureName)) == 0)
                throw new NotPFInstallProcException();
            using (var stream = typeof(InstallDbService).Assembly.GetManifestResourceStream("CylaLia.WMS.Database.schema.sql"))
                conn.ExecuteNonquery(new StreamReader(stream).ReadToEnd());
            if (pfInstalled) conn.ExecuteNonquery("CALL \"" + InstallProcedureService.ProcedureName + "\"()");
            var writer = new CustomConfigWriterDB(conn, CustomConfigurationManager.TableName);
            writer.SetValue("WMSDbVersion", WMSConnection.WMSDbVersion);
            writer.Update();
        }
    }
}

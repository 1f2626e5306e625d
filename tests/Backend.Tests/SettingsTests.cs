/*
 * Exercises the settings program's work by calling the service classes directly against the test
 * database: a settings export and import round trip, the WMS objects install, custom configuration
 * reset, export and import, decoder export and import, and the login connection. Tests that change
 * the process-wide WMSConfiguration.Manager put the old values back in finally blocks, because
 * every test in the run reads the same manager. The custom configuration and decoder tests instead
 * restore their rows from their own JSON export. These tests call no HTTP routes, so only the
 * database has to exist first.
 */
using System.IO;
using System.Linq;
using CylaLia.Configuration;
using CylaLia.ConfigurationWMS;
using CylaLia.WMS.Database;
using CylaLia.WMS.Database.Definitions.Barcoder;
using CylaLia.WMS.Database.Services;
using Newtonsoft.Json;
using Xunit;

namespace Backend.Tests
{
    /// <summary>002's jobs through the classes its handlers call: settings (B5, B6), login (B8), WMS objects install (B9), custom configuration and decoders (B13-B16).</summary>
    [Collection("003")] // B13 resets the custom configuration that 003's tests write
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test in the class.
        /// </summary>
        public SettingsTests() => TestDatabase.EnsureCreated();

        [Fact]
        public void ExportedSettingsComeBackOnImport()
        {
            // GetTempFileName creates an empty file and returns its path; the finally block
            // deletes it.
            var file = Path.GetTempFileName();
            var manager = WMSConfiguration.Manager;
            // Kept so the finally block can restore the shared manager's port.
            var port = manager.Port;
            try
            {
                manager.Port = 8123;
                manager.Companies.Add(new CompanyConfig { ServerName = "127.0.0.1", DatabaseName = "wms_export", Users = { new WMSUserSSettings { Name = "anna", Language = "pl-PL", Enable = true } } });
                // The file now holds port 8123 and the added company; the next two lines change
                // both in memory, so the asserts can only pass if the values come back from the
                // file.
                manager.SaveAsJson(file);
                manager.Port = 1;
                manager.Companies.RemoveAll(c => c.DatabaseName == "wms_export");

                // LoadFromJson reads the file and ReloadConfiguration applies it to the manager,
                // which brings the removed company back.
                manager.ReloadConfiguration(manager.LoadFromJson(file));

                Assert.Equal(8123, manager.Port);
                // The language is looked up by server, database and user name, so it proves the
                // company's user list was restored too.
                Assert.Equal("pl-PL", WMSConfigurationHelper.Manager.GetUserLanguager("127.0.0.1", "wms_export", "anna"));
            }
            finally
            {
                manager.Port = port;
                // Removed again because the import re-added the company.
                manager.Companies.RemoveAll(c => c.DatabaseName == "wms_export");
                File.Delete(file);
            }
        }

        [Fact] // B9: the install creates the WMS objects and marks the version; with the manufacturing add-on it needs its install procedure first
        public void Install_needs_the_PF_procedure_and_marks_the_version()
        {
            // Deleting the version row makes IfCurrentDbWMSVer start false, and the OUTB row for
            // CT_PF_OMOR makes the manufacturing add-on look installed.
            TestDatabase.Execute("DELETE FROM \"@CT_WMS_OCCT\" WHERE \"Code\" = 'WMSDbVersion'; INSERT INTO \"OUTB\" (\"TableName\") VALUES ('CT_PF_OMOR')");
            try
            {
                var conn = TestDatabase.OpenConnection();
                Assert.False(conn.IfCurrentDbWMSVer());
                // With the add-on present but its install procedure not yet run, the install is
                // refused with NotPFInstallProcException.
                Assert.Throws<NotPFInstallProcException>(() => new InstallDbService().InstallDbObject(conn, "", TestDatabase.Server, 9, TestDatabase.Name, conn.UserName, conn.Password));
                // Running the procedure's SQL lets the same install call succeed on the next line.
                TestDatabase.Execute(InstallProcedureService.PF_Install_Procedure);
                new InstallDbService().InstallDbObject(conn, "", TestDatabase.Server, 9, TestDatabase.Name, conn.UserName, conn.Password);
                Assert.True(conn.IfCurrentDbWMSVer());
                // Exactly one OUTB row for CT_WMS_OCCT, so the install registers its own table
                // once.
                Assert.Equal(1L, TestDatabase.Scalar("SELECT COUNT(*) FROM \"OUTB\" WHERE \"TableName\" = 'CT_WMS_OCCT'"));
            }
            finally { TestDatabase.Execute("DELETE FROM \"OUTB\" WHERE \"TableName\" = 'CT_PF_OMOR'"); }
        }

        [Fact] // B13, B14, B15: export as JSON, reset to default in a transaction (options gone, version kept), import (or copy) brings them back
        public void Custom_configuration_reset_export_import()
        {
            var conn = TestDatabase.OpenConnection();
            var service = new CustomConfigSettingsService();
            // ON CONFLICT DO NOTHING lets the seed run even if these rows are still there from an
            // earlier run.
            TestDatabase.Execute("INSERT INTO \"@CT_WMS_OCCT\" VALUES ('FW-B14Option', 'FW-B14Option', 'True'), ('WorkflowStep_Delivery_FWB14', 'WorkflowStep_Delivery_FWB14', '2') ON CONFLICT DO NOTHING");
            // The export is taken before the reset, so it still holds both seeded rows.
            var json = JsonConvert.SerializeObject(service.GetCurrentCustomConfigSettings(conn));
            conn.StartTransaction();
            service.SaveCustomConfigSettings(conn, service.GetDefaultSettings(conn));
            conn.EndTransaction(CylaLia.BaseLayer.DI.BoWfTransOpt.wf_Commit);
            // string_agg joins every remaining Code; getting only WMSDbVersion shows the reset
            // removed all options and kept the version row.
            Assert.Equal("WMSDbVersion", TestDatabase.Scalar("SELECT string_agg(\"Code\", ',') FROM \"@CT_WMS_OCCT\""));
            var imported = JsonConvert.DeserializeObject<CustomConfigSettings>(json);
            // The import saves the deserialized export; the plain option is found in Settings and
            // the WorkflowStep_ row in WorkflowSettings.
            service.SaveCustomConfigSettings(conn, imported);
            Assert.Contains(service.GetCurrentCustomConfigSettings(conn).Settings, s => s.Code == "FW-B14Option" && s.Value == "True");
            Assert.Equal("2", service.GetCurrentCustomConfigSettings(conn).WorkflowSettings.Single(s => s.Code == "WorkflowStep_Delivery_FWB14").Value);
            // Malformed JSON fails in Newtonsoft's reader before anything could be saved.
            Assert.Throws<JsonReaderException>(() => JsonConvert.DeserializeObject<CustomConfigSettings>("{ no json"));
        }

        [Fact] // B16: the barcode decoders and their assignments come back from their JSON export
        public void Decoder_settings_export_import()
        {
            var conn = TestDatabase.OpenConnection();
            var service = new CustomConfigSettingsService();
            // One decoder and one assignment that points to it through its code.
            TestDatabase.Execute("INSERT INTO \"@CT_WMS_OBDC\" VALUES ('FW-D16', 'GS1 16', '{\"Type\":1}'); INSERT INTO \"@CT_WMS_BDC1\" VALUES ('FW-A16', 'FW-A16', 'FW-D16', 'fw-anna')");
            var json = JsonConvert.SerializeObject(service.GetDecoderSettings(conn));
            // Both tables are emptied, so the rows checked below can only come from the JSON.
            TestDatabase.Execute("DELETE FROM \"@CT_WMS_OBDC\"; DELETE FROM \"@CT_WMS_BDC1\"");
            service.SaveDecoderSettings(conn, JsonConvert.DeserializeObject<BarcodeDecoderCCSettings>(json));
            // The definition text comes back unchanged.
            Assert.Equal("{\"Type\":1}", TestDatabase.Scalar("SELECT \"U_Definition\" FROM \"@CT_WMS_OBDC\" WHERE \"Code\" = 'FW-D16'"));
            Assert.Equal("FW-D16", TestDatabase.Scalar("SELECT \"U_DecoderCode\" FROM \"@CT_WMS_BDC1\" WHERE \"U_UserCode\" = 'fw-anna'"));
        }

        [Fact] // B8: the login window's connection signs the company's user in; with a wrong password it stays unconnected and the ERP's answer is shown
        public void Login_needs_the_users_password()
        {
            // OpenConnection signs in with the test user's correct password.
            Assert.True(TestDatabase.OpenConnection().Connected);
            // Same user, server and database as OpenConnection, but with a wrong password.
            var wrong = new CylaLia.Connection.WMSConnection(CylaLia.WMS.API.BusinessObjects.WMSBaseInfo.Manager, TestDatabase.User, "fw-wrong", TestDatabase.Server, TestDatabase.Name, "", true);
            Assert.False(wrong.Connected);
            // The ERP's authentication result, shown by its enum name.
            Assert.Equal("aturNotConnectedToCompany", wrong.GetAuthenticateUserResults().ToString());
        }
    }
}

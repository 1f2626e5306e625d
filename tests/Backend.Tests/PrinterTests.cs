/*
 * Tests that the printer list and print requests go to the label server named in the company
 * settings. A LabelServer is started on a local address and two @CT_WMS_OCCT rows point the
 * service at it, and the cached custom configuration is dropped after every settings change so the
 * next call reads the new values. A print request reaches the server when printAlways is set or,
 * without it, once a @CT_LP_ETRG row exists for the object type; an address that does not parse
 * turns the printer list into an error.
 */
using System;
using System.Linq;
using System.Threading;
using CylaLia.LabelPrinting.Server;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A56 printing: the printers of the label server, print requests sent to it (the label server is its stand-in).</summary>
    public class PrinterTests
    {
        /// <summary>
        /// Registered once, on first use, and shared by every test in the class.
        /// </summary>
        private static readonly Lazy<string> Token = new Lazy<string>(Register);

        [Fact]
        public void PrintersComeFromTheLabelServerAndAPrintRequestGoesToItWhenPrintAlwaysOrTriggered()
        {
            var address = LocalAddress();
            var token = Token.Value;
            var client = Client(token);
            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(token);
            // Upserts both settings by Code: the flag that turns the address check on, and the
            // address itself.
            void Settings(string web) => TestDatabase.Execute($@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('CommonCheckWebAdressCTLabel', 'A56', 'true'),
                ('CommonWebAdressCTLabel', 'A56', '{web}') ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = EXCLUDED.""U_Value""");
            string Printers() => client.GetAsync("api/Printer/GetAllPrinterName").Result.Content.ReadAsStringAsync().Result;
            string Print(string item, bool always) => client.PutAsync("api/Printer/PrintRequest", new System.Net.Http.StringContent("{\"BusinessItems\":[" + Header(("documentType", "ItemInfoDetails"),
                ("printerName", "A56-P1"), ("ItemCode", item), ("Quantity", 3), ("Lot", "A56-L"), ("printAlways", always)) + "]}", System.Text.Encoding.UTF8, "application/json")).Result.StatusCode.ToString();
            // Polls up to 100 times every 100 ms until the server holds count requests, then waits
            // 500 ms more so that any extra request has time to arrive before the asserts.
            void Wait(LabelServer server, int count) { for (int i = 0; i < 100 && server.Requests.Count < count; i++) Thread.Sleep(100); Thread.Sleep(500); }
            using (var server = new LabelServer(address, new[] { "A56-P1", "A56-P2" }))
                try
                {
                    Settings(address);
                    // Drops the cached configuration so the next call reads the new settings.
                    CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
                    var printers = JObject.Parse(Printers());
                    // The printers come back as the property names of one JSON object, led by an
                    // entry named 0 before the server's two printers.
                    Assert.Equal(new[] { "0", "A56-P1", "A56-P2" }, printers.Properties().Select(p => p.Name).ToArray());

                    // Both calls answer NoContent, but with no trigger yet only the printAlways
                    // request reaches the server.
                    Assert.Equal("NoContent", Print("A56-I0", false));
                    Assert.Equal("NoContent", Print("A56-I1", true));
                    Wait(server, 1);
                    // A trigger for the item info object type makes the next request without
                    // printAlways go to the server as well.
                    TestDatabase.Execute(@"INSERT INTO ""@CT_LP_ETRG"" (""Code"", ""U_ObjectType"", ""U_WMS"") VALUES ('A56', 'CT_WMS_ITEMINFODETAILS', 'Add')");
                    Print("A56-I2", false);
                    Wait(server, 2);
                    // Requests may arrive in any order, so they are sorted by item code; A56-I0 is
                    // not among them.
                    var sent = server.Requests.OrderBy(r => (string)r["ItemCode"]).ToArray();
                    Assert.Equal(new[] { "A56-I1", "A56-I2" }, sent.Select(r => (string)r["ItemCode"]).ToArray());
                    Assert.Equal(new object[] { "A56-P1", "CT_WMS_ITEMINFODETAILS", 3.0, "A56-L" },
                        new object[] { (string)sent[0]["Printer"], (string)sent[0]["TransactionType"], (double)sent[0]["Quantity"], (string)sent[0]["Parameters"].First(p => (string)p["ParameterKey"] == "Lot")["ParameterValue"] });

                    // With an address that does not parse, the printer list answers with an error
                    // text instead of printers.
                    Settings("not an address");
                    CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
                    Assert.Contains("Incurrent Web adress", Printers());
                }
                finally
                {
                    // Removes the settings and the cached configuration even when an assert fails,
                    // so other tests do not reach this label server.
                    TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" IN ('CommonCheckWebAdressCTLabel', 'CommonWebAdressCTLabel')");
                    CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
                }
        }
    }
}

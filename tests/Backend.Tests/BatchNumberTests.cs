using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A15 batch generation through the 004 plug-in's generator (D2).</summary>
    public class BatchNumberTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        [Fact]
        public void GenerateTakesTheBatchFromThePluginsProcedureTheConfiguredOneElseTheDate()
        {
            var client = ServiceHost.Client(Token.Value);
            TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""CT_WMS_BatchGenerator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := 'A15-STD'; END $$;
                CREATE OR REPLACE PROCEDURE ""A15_Generator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := 'A15-OWN'; END $$;");
            var item = Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I"), ("DistNumber", "")));
            Assert.Equal(new[] { "A15-STD", "A15-STD" }, new[] { "BatchNumber", "DistNumber" }.Select(n => (string)item["Header"].First(p => (string)p["Name"] == n)["Value"]));

            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('BatchGeneratorSP', 'BatchGeneratorSP', 'A15_Generator')");
            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(client.DefaultRequestHeaders.GetValues("token").First());
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            try
            {
                item = Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I")));
                Assert.Equal("A15-OWN", (string)item["Header"].First(p => (string)p["Name"] == "BatchNumber")["Value"]);
            }
            finally
            {
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'BatchGeneratorSP'");
                CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            }
            // A procedure that gives no number leaves the date.
            TestDatabase.Execute(@"CREATE OR REPLACE PROCEDURE ""CT_WMS_BatchGenerator""(INOUT ""Batch"" text DEFAULT NULL) LANGUAGE plpgsql AS $$ BEGIN ""Batch"" := NULL; END $$;");
            item = Put(client, "api/BatchNumbers/Generate", Header(("ItemCode", "A15-I")));
            Assert.Equal(System.DateTime.Now.ToString("yyyy-MM-dd"), (string)item["Header"].First(p => (string)p["Name"] == "BatchNumber")["Value"]);
        }

        [Fact]
        public void BatchScanWithBinTakesTheBatchesFirstBinOrRefusesAnUnknownBatch()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A15W', 'A15', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (915001, 'A15W-01', 'A15W');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A15-BI', 'A15 item', 'Y');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (915101, 'A15-BI', 1, 'A15-LOT');
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A15-BI', 915101, 915001, 'A15W', 5);
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('WorkflowStep_ARInvoiceCorrection_ItemDetailsBatchWorkflow', 'A15', 'Mixed');");
            // The settings are read when the connection opens.
            var token = ServiceHost.Register();
            CylaLia.WebAPI.Tools.IdentityTools.Manager.RegisterBarCodeScanner(new HttpRequestMessage(), CylaLia.Connection.ConnectionManager.Manager.GetConnection(token), token);
            JToken Scan(string raw) => Put(ServiceHost.Client(token), "api/BatchNumbers/Scanner/BatchWithBin", "{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"PlaceHolder\":{\"BusinessItems\":["
                + Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.ARInvoiceCorrection)) + "," + Header(("ItemCode", "A15-BI"), ("WhsCode", "A15W"), ("BinAbsEntry", 0)) + "]}}");
            var item = Scan("A15-LOT");
            Assert.Equal(new[] { "A15-LOT", "915001" }, new[] { "DistNumber", "BinAbsEntry" }.Select(n => (string)item["Header"].First(h => (string)h["Name"] == n)["Value"]));
            Assert.Contains("Batch doesn't exist", Scan("A15-NONE").ToString());
        }
    }
}

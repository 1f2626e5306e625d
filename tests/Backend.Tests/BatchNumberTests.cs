using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A14 batch and serial info; A15 batch generation (in once BatchSerialInfoController and BatchNumbersController.cs compile).</summary>
    public class BatchNumberTests
    {
        private static JToken Put(HttpClient client, string route, string json) =>
            JToken.Parse(client.PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        private static string Header(params (string Name, object Value)[] values) =>
            "{\"Header\":[" + string.Join(",", values.Select(v => "{\"Name\":\"" + v.Name + "\",\"Value\":" + JToken.FromObject(v.Value).ToString(Newtonsoft.Json.Formatting.None) + "}")) + "]}";

        private static string[] Column(JToken rows, string name) =>
            rows.Select(r => (string)r["Header"].First(p => (string)p["Name"] == name)["Value"]).ToArray();

        [Fact]
        public void BatchInfoListsBatchesOfItemInBinTheirLocationsAndNumbersSharedByItems()
        {
            var client = ServiceHost.Client(ServiceHost.Register());
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A14W', 'A14', 'Y'), ('A14V', 'A14 V', 'N');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (914001, 'A14W-01', 'A14W'), (914002, 'A14W-02', 'A14W');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A14-B', 'A14 batch item', 'Y'), ('A14-C', 'A14 other', 'Y');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"") VALUES ('A14-S', 'A14 serial item', 'Y');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"", ""InDate"") VALUES (914101, 'A14-B', 1, 'A14-L1', '2026-01-02'), (914102, 'A14-B', 2, 'A14-L2', '2026-01-02'), (914103, 'A14-C', 1, 'A14-L1', '2026-01-02');
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (914201, 'A14-S', 1, 'A14-L1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('A14-B', 1, 'A14W', 914101, 7), ('A14-B', 2, 'A14W', 914102, 3), ('A14-B', 1, 'A14V', 914101, 2);
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A14-B', 914101, 914001, 'A14W', 4), ('A14-B', 914101, 914002, 'A14W', 3), ('A14-B', 914102, 914002, 'A14W', 3);");

            var inBin = Put(client, "api/BatchSerialInfo/GetBatchList", Header(("TransactionWMS", 0), ("ItemCode", "A14-B"), ("WhsCode", "A14W"), ("BinAbsEntry", 914001)));
            Assert.Equal(new[] { "A14-L1" }, Column(inBin, "DistNumber"));
            Assert.Equal(new[] { "4" }, Column(inBin, "Quantity").Select(q => decimal.Parse(q).ToString("0")).ToArray());
            var noBins = Put(client, "api/BatchSerialInfo/GetBatchList", Header(("TransactionWMS", 0), ("ItemCode", "A14-B"), ("WhsCode", "A14V")));
            Assert.Equal(new[] { "A14-L1" }, Column(noBins, "DistNumber"));

            var locations = Put(client, "api/BatchSerialInfo/GetBatchSerialLocationsWithQty", Header(("TransactionWMS", 0), ("Type", "BN"), ("AbsEntry", 914101)));
            Assert.Equal(new[] { "A14V/", "A14W/A14W-01", "A14W/A14W-02" }, locations.Select(r => Column(new JArray(r), "WhsCode")[0] + "/" + Column(new JArray(r), "BinCode")[0]).ToArray());

            var shared = Put(client, "api/BatchSerialInfo/GetBatchAndSerialList?pageSize=50", Header(("TransactionWMS", 0), ("DistNumber", "A14-L1")));
            Assert.Equal(new[] { "A14-B/BN", "A14-C/BN", "A14-S/SN" }, shared.Select(r => Column(new JArray(r), "ItemCode")[0] + "/" + Column(new JArray(r), "Type")[0]).OrderBy(x => x).ToArray());
        }
    
        [Fact]
        public void GenerateTakesTheBatchFromThePluginsProcedureTheConfiguredOneElseTheDate()
        {
            var client = ServiceHost.Client(ServiceHost.Register());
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
    }
}

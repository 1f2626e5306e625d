using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A36's scan step (PUT api/goodsissue/pickitemscan), in once GoodsIssueController.3/.6/.12/.13/.17 compile.</summary>
    public class GoodsIssueScanTests
    {
        public GoodsIssueScanTests() => TestDatabase.EnsureCreated();

        private static string P(string name, object value) => "{\"Name\":\"" + name + "\",\"Value\":" + Newtonsoft.Json.JsonConvert.SerializeObject(value) + "}";

        private static HttpResponseMessage Send(HttpMethod method, string url, string json)
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") }).Result;
        }

        [Fact]
        public void A36_PickItemScanTakesQuantityBatchAndItsOnlyBinFromAGs1Code()
        {
            TestDatabase.Execute(@"DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'GI2'; DELETE FROM ""OBIN"" WHERE ""AbsEntry"" = 9611; DELETE FROM ""OBBQ"" WHERE ""BinAbs"" = 9611;
                DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'GI-B2'; DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'GI-B2';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('GI2', 'Goods issue bins', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (9611, 'GI2-A1', 'GI2');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI-B2', 'Batch item in bins', 'Y');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (9611, 'GI-B2', 1, 'GI-L2');
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('GI-B2', 9611, 9611, 'GI2', 7);");
            string Scan(string batch) => "{\"BusinessItem\":{\"Header\":[" + P("ItemCode", "GI-B2") + "," + P("WhsCode", "GI2") + "]},\"ScannerData\":{\"RawData\":" +
                Newtonsoft.Json.JsonConvert.SerializeObject("]C1305\u001d10" + batch) + "}}";

            var scanned = Send(HttpMethod.Put, "api/goodsissue/pickitemscan", Scan("GI-L2"));
            Assert.Equal(HttpStatusCode.OK, scanned.StatusCode);
            var header = JObject.Parse(scanned.Content.ReadAsStringAsync().Result)["Header"];
            JToken V(string name) => header.First(p => (string)p["Name"] == name)["Value"];
            Assert.Equal(5, V("Quantity").Value<double>());
            Assert.Equal("GI-L2", V("DistNumber").Value<string>());
            Assert.Equal(9611, V("BinAbsEntry").Value<int>());

            var unknown = Send(HttpMethod.Put, "api/goodsissue/pickitemscan", Scan("NO-SUCH"));
            Assert.Contains("There is no such batch 'NO-SUCH' on warehouse 'GI2' for item 'GI-B2'", unknown.Content.ReadAsStringAsync().Result);

            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'GI-SU1'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'GI-SU1';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"", ""U_Parent"") VALUES ('GI-SU1', 9612, 'GI-SU1', 'O', 'GI2', 'GI-SU0');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES
                    ('GI-SU1', 1, 'GI-SU-A', 2, 'IT', 'N', ''), ('GI-SU1', 2, 'GI-SU-B', 1, 'IT', 'N', '');");
            // A unit inside another is not taken whole: the partial-content view past its first two steps offers its rows.
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                var offered = JObject.Parse(client.PutAsync("api/goodsissue/scanner?scannerValue=GI-SU1", new StringContent("{\"WorkflowID\":\"gi-su\",\"Header\":[" + P("WhsCode", "GI2") + "]}",
                    System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal("addlicenseplatePartialContent", (string)offered["Steps"].Single()["Name"]);
                Assert.Equal(new[] { "GI-SU-A|2", "GI-SU-B|1" }, offered.SelectToken("DataBinding.Object.Childs[0].Properties").Select(l => (string)l["Properties"].First(p => (string)p["Name"] == "ItemCode")["Value"] + "|" + (double)l["Properties"].First(p => (string)p["Name"] == "Quantity")["Value"]).ToArray());
            }
        }
    }
}

/*
 * Two end-to-end tests drive the running service over HTTP and check its answers against rows they
 * seed directly in the test database. The first seeds a production order whose one batch-managed
 * component is spread over two bins. It saves one picked batch through savetmpdata, then reads the
 * batch summary and the list of batches not yet picked, all with the same token. The second adds a
 * storage unit, updates it, and reads the message the warehouse engine's trigger recorded for it.
 * Each test first deletes the fixed keys it uses, so it can run again on the same database.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// A66's batch summaries of a production order's bin (SAPProductionOrderController.BatchesAndSerials) and A64's storage units added and updated
    /// through StorageUnitsController.PostFromDocument.
    /// </summary>
    public class A64A66SummaryAndSUUpdateTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so this runs before each test and the seeded
        /// tables below have a schema to land in.
        /// </summary>
        public A64A66SummaryAndSUUpdateTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Sends the JSON as the body of any method, GET included, which HttpClient.GetAsync cannot
        /// do; the GET calls below pass ItemCode and BatchNumber this way. The call blocks on
        /// .Result.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string url, string json, string token) =>
            ServiceHost.Client(token).SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") }).Result;

        /// <summary>
        /// Builds one {Name, Value} property as a JSON string. JToken.FromObject keeps numbers
        /// unquoted and strings quoted, so P("Quantity", 2) gives {"Name":"Quantity","Value":2}.
        /// The name is concatenated as it is.
        /// </summary>
        private static string P(string name, object value) => "{\"Name\":\"" + name + "\",\"Value\":" + JToken.FromObject(value).ToString(Newtonsoft.Json.Formatting.None) + "}";

        [Fact]
        public void A66_PickedBatchOfTheCurrentBinIsSummedAndTheUnpickedOnesListed()
        {
            // Order 969001 issues batch item A66-B from warehouse A66W: batches L1 (5) and L2 (3) in bin 969001, L3 (4) in bin 969002.
            TestDatabase.Execute(@"DELETE FROM ""OWOR"" WHERE ""DocEntry"" = 969001; DELETE FROM ""WOR1"" WHERE ""DocEntry"" = 969001;
                DELETE FROM ""OBIN"" WHERE ""AbsEntry"" IN (969001, 969002); DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'A66-B'; DELETE FROM ""OBBQ"" WHERE ""ItemCode"" = 'A66-B';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A66W', 'Production issue') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A66-B', 'Batch component', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (969001, 'A66-01', 'A66W'), (969002, 'A66-02', 'A66W');
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""Status"", ""Warehouse"") VALUES (969001, 969001, 'A66-B', 1, 'R', 'A66W');
                INSERT INTO ""WOR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""PlannedQty"", ""IssueType"", ""wareHouse"") VALUES (969001, 0, 'A66-B', 6, 'M', 'A66W');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (969001, 'A66-B', 1, 'A66-L1'), (969002, 'A66-B', 2, 'A66-L2'), (969003, 'A66-B', 3, 'A66-L3');
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A66-B', 969001, 969001, 'A66W', 5), ('A66-B', 969002, 969001, 'A66W', 3), ('A66-B', 969003, 969002, 'A66W', 4);");
            string token = ServiceHost.Register();

            // The issue picks 2 of L1 from bin 969001 and keeps that (savetmpdata).
            string line = "{\"Properties\":[" + P("DocEntry", 969001) + "," + P("ItemCode", "A66-B") + "],\"SubLines\":[{\"Properties\":[" + P("DistNumber", "A66-L1") + "," + P("LineId", 1) + "," + P("Quantity", 2) + "]}],"
                + "\"BinAllocations\":[{\"Properties\":[" + P("BinAbsEntry", 969001) + "," + P("LineId", 1) + "," + P("Quantity", 2) + "]}]}";
            // The SubLine (the batch) and the BinAllocation share LineId 1, which ties the 2 units
            // of A66-L1 to bin 969001. The body wraps that line in a single child with an empty
            // Header.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/productionorders/savetmpdata", "{\"Header\":[],\"Childs\":[{\"Properties\":[" + line + "]}]}", token).StatusCode);

            // The summary is expected to report 5, the batch's whole on-hand quantity in bin
            // 969001 from OBBQ, not the 2 that were picked.
            var summary = JObject.Parse(Send(HttpMethod.Get, "api/productionorders/getBatchesSummary", "{\"ItemCode\":\"A66-B\",\"BatchNumber\":\"A66-L1\"}", token).Content.ReadAsStringAsync().Result);
            Assert.Equal("A66-L1", (string)summary["Content"]["LotNumber"]);
            Assert.Equal(5d, (double)summary["Content"]["Quantity"]);
            // The answer also names the client-side toolbar call to run for batches.
            Assert.Equal("setToolBar('batches')", (string)summary["setToolbarFn"]);

            // The batches of the bin not picked yet: L2 only (L3 is in the other bin).
            var batches = JObject.Parse(Send(HttpMethod.Get, "api/productionorders/getBatches", "{\"ItemCode\":\"A66\",\"BatchNumber\":\"\"}", token).Content.ReadAsStringAsync().Result);
            // ItemCode is sent as "A66" rather than "A66-B", and BatchNumber is empty. L1 is still
            // left out, which shows the saved pick is taken into account.
            Assert.Equal(new[] { "A66-L2" }, batches["rows"].Select(r => (string)r["DistNumber"]).ToArray());

            // A batch the issue did not pick has no summary: the answer carries the error instead.
            var unpicked = JObject.Parse(Send(HttpMethod.Get, "api/productionorders/getBatchesSummary", "{\"ItemCode\":\"A66-B\",\"BatchNumber\":\"A66-L2\"}", token).Content.ReadAsStringAsync().Result);
            // The failure shows in the body's Success flag and a null Content; the status code is
            // not checked here.
            Assert.False((bool)unpicked["Success"]);
            Assert.Equal(JTokenType.Null, unpicked["Content"].Type);
        }

        [Fact]
        public void A64_StorageUnitAddedThenLinkedToAReconciliationThroughTheEngine()
        {
            // Units left from earlier runs are removed, lines table before header table.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" LIKE 'A64-%'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" LIKE 'A64-%';");
            string token = ServiceHost.Register();
            // Wraps the header properties in the one-element array the route takes, tagged with
            // business object CT_SCM_SUDH.
            string Unit(params string[] values) => "[{\"BusinessObject\":{\"Id\":\"CT_SCM_SUDH\"},\"Header\":[" + string.Join(",", values) + "]}]";

            // docType and action in the query string choose between add and update; both answer
            // 204 No Content on success.
            var added = Send(HttpMethod.Post, "api/StorageUnits?docType=67&action=bo_ADD", Unit(P("UnitNum", "A64-SU1"), P("WhsCode", "A64W")), token);
            Assert.Equal(HttpStatusCode.NoContent, added.StatusCode);
            // The add is checked in the table itself: the unit's row holds the warehouse sent as
            // WhsCode.
            Assert.Equal("A64W", TestDatabase.Scalar(@"SELECT ""U_WhsCode"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'A64-SU1'"));

            // The update sends only UnitNum and the reconciliation's DocEntry.
            var updated = Send(HttpMethod.Post, "api/StorageUnits?docType=67&action=bo_UPDATE", Unit(P("UnitNum", "A64-SU1"), P("InternalWhsReconDocEntry", 964001)), token);
            Assert.Equal(HttpStatusCode.NoContent, updated.StatusCode);
            // The link is checked in the messages the engine's InventoryGenEntry trigger recorded,
            // not in a table. The test takes the last message whose first HeaderPackageSUComponent
            // row names A64-SU1, so older messages for the same unit don't count.
            var message = CylaLiaWMSEngine.Triggers.InventoryGenEntry_WMSTrigger.Received.Select(r => r.Message.Tables["HeaderPackageSUComponent"].Rows[0])
                .Last(r => (string)r["UnitNumber"] == "A64-SU1");
            Assert.Equal(964001, (int)message["DocEntry"]);
            Assert.Equal(38, (int)message["WmsTransactionType"]);

            // A unit that isn't there is refused.
            Assert.Contains("A64-NONE", Send(HttpMethod.Post, "api/StorageUnits?docType=67&action=bo_UPDATE", Unit(P("UnitNum", "A64-NONE"), P("InternalWhsReconDocEntry", 964001)), token).Content.ReadAsStringAsync().Result);
        }
    }
}

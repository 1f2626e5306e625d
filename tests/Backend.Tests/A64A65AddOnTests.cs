/*
 * Exercises the manufacturing add-on's endpoints through the web API: undoing the last pick on a
 * pick receipt, creating a pick receipt for a production order and reading it back, and the values
 * controller. Send opens a client with a given or newly registered token and returns the body text
 * whatever the status. Props builds the Name/Value arrays the request bodies use. The undo tests
 * run inside WithAddOnInstalled, which marks the add-on present in OUTB only while its action
 * runs.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The manufacturing add-on's handlers brought in with A64-A66: the add-on's web API process manager, pick receipts
    /// made and undone, the batches and serials of a production order.
    /// </summary>
    [Collection("003")] // marks the manufacturing add-on installed (OUTB) while it runs, as PickReceiptTests does
    public class A64A65AddOnTests
    {
        public A64A65AddOnTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// A new client is made for each call. Passing token keeps several calls in one session, as
        /// the pick receipt test does.
        /// </summary>
        private static string Send(HttpMethod method, string url, string json, string token = null)
        {
            using (var client = ServiceHost.Client(token ?? ServiceHost.Register()))
                return client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") }).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// First throws when the name is absent, which fails the test.
        /// </summary>
        private static JToken Value(JToken properties, string name) => properties.First(p => (string)p["Name"] == name)["Value"];

        /// <summary>
        /// Each value is rendered with JToken.FromObject, so strings are quoted and escaped while
        /// numbers and bools stay bare; e.g. ("Quantity", 5d) becomes
        /// {"Name":"Quantity","Value":5.0}.
        /// </summary>
        private static string Props(params (string Name, object Value)[] values) =>
            "[" + string.Join(",", values.Select(v => "{\"Name\":\"" + v.Name + "\",\"Value\":" + JToken.FromObject(v.Value).ToString(Newtonsoft.Json.Formatting.None) + "}")) + "]";

        private static void WithAddOnInstalled(System.Action run)
        {
            // The OUTB row is removed in finally, so a failing test does not leave the add-on
            // marked for other tests.
            TestDatabase.Execute(@"INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR')");
            try { run(); }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
        }

        [Fact]
        public void A65_UndoLastPickTakesTheLastPickOffTheReceiptLine()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A65-U', 'Undone product') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OPRE"" WHERE ""DocEntry"" = 9651; DELETE FROM ""@CT_PF_PRE1"" WHERE ""DocEntry"" = 9651; DELETE FROM ""@CT_PF_PRE2"" WHERE ""DocEntry"" = 9651;
                INSERT INTO ""@CT_PF_OPRE"" (""DocEntry"", ""DocNum"", ""U_Status"") VALUES (9651, 9651, 'O');
                INSERT INTO ""@CT_PF_PRE1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_PlannedQty"", ""U_PickedQty"") VALUES (9651, 1, 0, 'A65-U', 10, 5);
                INSERT INTO ""@CT_PF_PRE2"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ReqItmLn"", ""U_ItemCode"", ""U_Quantity"", ""U_Receipted"")
                    VALUES (9651, 1, 1, 0, 'A65-U', 3, 'N'), (9651, 2, 2, 0, 'A65-U', 2, 'N');");
            // The posted line claims Quantity 5 of OpenQuantity 10, matching the seeded picked
            // total.
            string line = Props(("ItemCode", "A65-U"), ("MorDocEntry", 9650), ("MorLineNum", 0), ("DocEntry", 9651), ("LineNum", 0), ("Quantity", 5d), ("OpenQuantity", 10d), ("QtyWithSU", "5 SU"));
            // BusinessItems holds the receipt document first and the workflow header second; only
            // AllowLastEntryDelete differs between the two calls.
            string Body(bool allow) => "{\"BusinessItems\":[{\"Header\":" + Props(("AllowLastEntryDelete", allow), ("NoOfCreated", 1)) + ",\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":" + line + "}]}]},"
                + "{\"Header\":" + Props(("UpdatePickListLastWorkflow", false), ("Type", "IT"), ("MorDocEntry", 9650), ("MorLineNum", 0), ("LplEnabled", false)) + "}]}";
            WithAddOnInstalled(() =>
            {
                // Without the permission the last pick stays.
                Assert.Contains("Only last pick can be removed", Send(HttpMethod.Put, "api/PickReceipts/UndoLastPick", Body(false)));

                // Traced: the last pick of 2 comes off the 5, leaving Quantity 3 and DisplayQty
                // 3/10, and the answer turns AllowLastEntryDelete off.
                var answer = JObject.Parse(Send(HttpMethod.Put, "api/PickReceipts/UndoLastPick", Body(true)));
                var undone = answer["Childs"][0]["Properties"][0]["Properties"];
                Assert.Equal(3d, (double)Value(undone, "Quantity"));
                Assert.Equal("3/10", (string)Value(undone, "DisplayQty"));
                Assert.StartsWith("3 ", (string)Value(undone, "QtyWithSU"));
                Assert.False((bool)Value(answer["Header"], "AllowLastEntryDelete"));
            });
            // Only the pick of 3 is left in PRE2 and PickedQty is 3; these checks run after the
            // add-on mark is removed.
            Assert.Equal(1L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""@CT_PF_PRE2"" WHERE ""DocEntry"" = 9651"));
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""U_PickedQty"" FROM ""@CT_PF_PRE1"" WHERE ""DocEntry"" = 9651"));
        }
        /// A65: undoing the last batch of a line whose picks chose their bins (ShowBinSelection; BinEnabled false where receipts go to
        /// the default bin) takes the batch off with every bin row it was picked into.
        [Fact]
        public void A65_UndoingTheLastBatchTakesItsBinRowsOffTheLine()
        {
            string Row(params (string, object)[] values) => "{\"Properties\":" + Props(values) + "}";
            // The line holds one batch of 5 placed in two bins, 2 and 3, all with LineId 0.
            string line = "{\"Properties\":" + Props(("ItemCode", "A65-UB"), ("MorDocEntry", 9670), ("MorLineNum", 0), ("Quantity", 5d), ("OpenQuantity", 10d))
                + ",\"SubLines\":[" + Row(("DistNumber", "A65-UB1"), ("Quantity", 5d), ("LineId", 0)) + "]"
                + ",\"BinAllocations\":[" + Row(("BinAbsEntry", 9671), ("Quantity", 2d), ("LineId", 0)) + "," + Row(("BinAbsEntry", 9672), ("Quantity", 3d), ("LineId", 0)) + "]}";
            string body = "{\"BusinessItems\":[{\"Header\":" + Props(("AllowLastEntryDelete", true)) + ",\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" + line + "]}]},"
                + "{\"Header\":" + Props(("UpdatePickListLastWorkflow", true), ("Type", "BN"), ("MorDocEntry", 9670), ("MorLineNum", 0), ("ShowBinSelection", true), ("BinEnabled", false)) + "}]}";
            WithAddOnInstalled(() =>
            {
                // No rows are seeded for this test; only the answer is checked.
                var undone = JObject.Parse(Send(HttpMethod.Put, "api/PickReceipts/UndoLastPick", body))["Childs"][0]["Properties"][0];
                Assert.Equal(0d, (double)Value(undone["Properties"], "Quantity"));
                Assert.Empty(undone["SubLines"]);
                Assert.Empty(undone["BinAllocations"]);
            });
        }

        [Fact]
        public void A65_PickReceiptCreatedForAProductionOrderIsReadBack()
        {
            // Order 9661 is released (RL) with 4 planned of batch item A65-P; order 9662 has
            // status C with 1 planned.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A65W', 'Pick receipts') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"", ""ManBtchNum"") VALUES ('A65-P', 'Received product', 'pcs', 'Y') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" IN (9661, 9662);
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"", ""U_Warehouse"") VALUES (9661, 9661, 'RL', 'A65-P', 4, 'A65W'), (9662, 9662, 'C', 'A65-P', 1, 'A65W');");
            string token = ServiceHost.Register();
            // Two batches, 3 in all: A65-B1 of 2 placed in bin 9661, and A65-B2 of 1 with no
            // position.
            string body = @"{""Data"":{""DocEntry"":9661,""Batches"":[{""DistNumber"":""A65-B1"",""Quantity"":2,""Positions"":[{""BinAbsEntry"":9661,""Quantity"":2}]},{""DistNumber"":""A65-B2"",""Quantity"":1}]}}";
            var answer = JObject.Parse(Send(HttpMethod.Post, "ProcessForce/CreatePickReceiptForProductionOrder/", body, token));
            int docEntry = (int)answer["Data"][0]["PickReceipt"]["DocEntry"];
            Assert.True(docEntry > 0);
            // Each batch gives one PRE2 row, and the bin position of 2 gives a PRE3 row.
            Assert.Equal(2L, TestDatabase.Scalar($@"SELECT COUNT(*) FROM ""@CT_PF_PRE2"" WHERE ""DocEntry"" = {docEntry} AND ""U_BnDistNumber"" LIKE 'A65-B%'"));
            Assert.Equal(2m, TestDatabase.Scalar($@"SELECT ""U_Quantity"" FROM ""@CT_PF_PRE3"" WHERE ""DocEntry"" = {docEntry} AND ""U_BinAbsEntry"" = 9661"));

            // The pick receipt's details give the order's product: 3 received of the 4 planned.
            var details = JObject.Parse(Send(HttpMethod.Put, "api/PickReceipts/Details?id=" + docEntry, "{\"Header\":[]}", token))["Childs"][0]["Properties"];
            var line = Assert.Single(details)["Properties"];
            Assert.Equal("A65-P", (string)Value(line, "ItemCode"));
            Assert.Equal("3/4", (string)Value(line, "DisplayQty"));

            // A closed order is given back as the error, and no pick receipt is made for it.
            long before = (long)TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""@CT_PF_OPRE""");
            var refused = JObject.Parse(Send(HttpMethod.Post, "ProcessForce/CreatePickReceiptForProductionOrder/", @"{""Data"":{""DocEntry"":9662,""Quantity"":1}}", token));
            Assert.Contains("is closed", (string)refused["Errors"][0]["Message"]);
            Assert.Equal(before, (long)TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""@CT_PF_OPRE"""));
        }
        [Fact]
        public void A64_ValuesAnswerAfterTheProcessManagersQuery()
        {
            // The @CT_NG_CONFIG row is inserted only when absent, so reruns keep a single row.
            TestDatabase.Execute(@"INSERT INTO ""@CT_NG_CONFIG"" (""Code"", ""Name"") VALUES ('A64', 'Values') ON CONFLICT DO NOTHING;");
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                Assert.Equal(new[] { "value1", "value2" }, JArray.Parse(client.GetStringAsync("api/Values").Result).Select(v => (string)v));
                Assert.Equal("value", JToken.Parse(client.GetStringAsync("api/Values/5").Result));
            }
        }
    }
}

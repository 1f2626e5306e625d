/*
 * Tests pick receipts of the manufacturing add-on. A scanned receipt lists what is left to
 * receive. Picked lines are saved step by step as the hand-held client sends them. A posted
 * receipt becomes a goods receipt of its batch. The tests seed the @CT_PF_ tables directly,
 * deleting their fixed DocEntry rows first so a rerun starts clean. Some tests insert an OUTB row
 * for CT_PF_OMOR and remove it in finally, so it exists only while they run.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The manufacturing add-on's pick receipts (A50): a scanned pick receipt opens with what is left to receive of its lines.</summary>
    [Collection("003")] // the posting marks the manufacturing add-on installed (OUTB), as SettingsTests' install test does
    public class PickReceiptTests
    {
        /// <summary>
        /// Every test instance makes sure the test database exists before its seeding runs.
        /// </summary>
        public PickReceiptTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Put sends the JSON by PUT with the given token, or a fresh registration when none is
        /// given. It returns the body whatever the status, so refusals can be read from it.
        /// </summary>
        private static string Put(string url, string json, string token = null)
        {
            using (var client = ServiceHost.Client(token ?? ServiceHost.Register()))
                return client.PutAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void A50_ScannedPickReceiptListsItsProductsWithWhatIsLeftToReceive()
        {
            // Order 9531 plans 5 of GI-PR-P. Open receipt 9531 has one line picked 2 and a
            // received row of 1. Receipt 9532 is closed.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GIPR', 'Pick receipts') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('GI-PR-P', 'Received product', 'pcs') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" = 9531; DELETE FROM ""@CT_PF_OPRE"" WHERE ""DocEntry"" IN (9531, 9532);
                DELETE FROM ""@CT_PF_PRE1"" WHERE ""DocEntry"" = 9531; DELETE FROM ""@CT_PF_PRE2"" WHERE ""DocEntry"" = 9531;
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"") VALUES (9531, 9531, 'RL', 'GI-PR-P', 5);
                INSERT INTO ""@CT_PF_OPRE"" (""DocEntry"", ""DocNum"", ""U_Status"") VALUES (9531, 9531, 'O'), (9532, 9532, 'C');
                INSERT INTO ""@CT_PF_PRE1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_BaseEntry"", ""U_BaseLineNo"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"", ""U_PickedQty"")
                    VALUES (9531, 1, 0, 9531, 0, 'GI-PR-P', 'GIPR', 5, 2);
                INSERT INTO ""@CT_PF_PRE2"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ReqItmLn"", ""U_ItemCode"", ""U_Quantity"", ""U_Receipted"") VALUES (9531, 1, 0, 0, 'GI-PR-P', 1, 'Y');");
            string token = ServiceHost.Register();
            // Scan wraps the code as RawData under a header carrying the pick-receipt transaction.
            string Scan(string code) => "{\"BusinessItem\":{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":" + (int)CylaLia.Tools.Documents.TransactionWMS.PFPickReceipt +
                "}]},\"ScannerData\":{\"RawData\":\"" + code + "\"}}";
            // Value finds a property by name and returns its value.
            JToken Value(JToken line, string name) => line.First(p => (string)p["Name"] == name)["Value"];

            // The one product line: 2 picked of the 4 left (5 planned, 1 received already).
            var items = JObject.Parse(Put("api/PFPickReceipts/Scanner/SelectPickReceipt", Scan("9531"), token))["Childs"][0]["Properties"];
            // Single also requires that exactly one line is answered.
            var line = Assert.Single(items)["Properties"];
            Assert.Equal("GI-PR-P", (string)Value(line, "ItemCode"));
            Assert.Equal(4d, (double)Value(line, "OpenQuantity"));
            Assert.Equal("2/4", (string)Value(line, "DisplayQty"));
            // MorDocEntry is the order named in the line's U_BaseEntry.
            Assert.Equal(9531, (int)Value(line, "MorDocEntry"));

            // The details route gives the same line for the receipt's id.
            var details = JObject.Parse(Put("api/PickReceipts/Details?id=9531", "{\"Header\":[]}", token))["Childs"][0]["Properties"];
            Assert.Equal("2/4", (string)Value(Assert.Single(details)["Properties"], "DisplayQty"));

            // A closed pick receipt is not found.
            Assert.Contains("Not valid Pick Receipt number scanned", Put("api/PFPickReceipts/Scanner/SelectPickReceipt", Scan("9532"), token));
        }

        /// As the hand-held client runs it: each line's pick step, filled with what the user types, is saved on the scanned pick receipt; an item scanned on it opens its line.
        [Fact]
        public void A50_PickedLinesAreSavedOnTheScannedPickReceipt()
        {
            // Orders 6701 (20 bread) and 6702 (50 batch-managed rolls) back the two lines of open
            // receipt 6710, which has nothing picked yet.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PFW2', 'Pick receipts') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""CodeBars"", ""ManBtchNum"", ""InvntryUom"") VALUES ('PFR-BREAD', 'Bread', '04000000067014', 'N', 'pcs'), ('PFR-ROLL', 'Roll', '04000000067021', 'Y', 'pcs') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" IN (6701, 6702); DELETE FROM ""@CT_PF_OPRE"" WHERE ""DocEntry"" = 6710;
                DELETE FROM ""@CT_PF_PRE1"" WHERE ""DocEntry"" = 6710; DELETE FROM ""@CT_PF_PRE2"" WHERE ""DocEntry"" = 6710;
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"") VALUES (6701, 6701, 'RL', 'PFR-BREAD', 20), (6702, 6702, 'RL', 'PFR-ROLL', 50);
                INSERT INTO ""@CT_PF_OPRE"" (""DocEntry"", ""DocNum"", ""U_Status"") VALUES (6710, 6710, 'O');
                INSERT INTO ""@CT_PF_PRE1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_BaseEntry"", ""U_BaseLineNo"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"")
                    VALUES (6710, 1, 0, 6701, 0, 'PFR-BREAD', 'PFW2', 20), (6710, 2, 1, 6702, 0, 'PFR-ROLL', 'PFW2', 50);");
            // The OUTB row exists only inside this try, and finally removes it even when an
            // assertion fails.
            TestDatabase.Execute(@"INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR')");
            try
            {
                string token = ServiceHost.RegisterWithScanner();
                // Send opens a new client on the same scanner token for each call and requires a
                // success status.
                string Send(string url, string json)
                {
                    using (var client = ServiceHost.Client(token))
                    {
                        var r = client.PutAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
                        string text = r.Content.ReadAsStringAsync().Result;
                        Assert.True(r.IsSuccessStatusCode, url + ": " + text);
                        return text;
                    }
                }
                // The raw value is serialized as a JSON string, so any character in it is quoted.
                string Scan(JToken item, string raw) => "{\"BusinessItem\":" + item + ",\"ScannerData\":{\"RawData\":" + Newtonsoft.Json.JsonConvert.SerializeObject(raw) + "}}";
                JToken Prop(JToken props, string name) => props.First(p => (string)p["Name"] == name);
                // Lines returns the document's rows from its first child.
                JToken Lines(JToken doc) => doc["Childs"][0]["Properties"];

                JToken doc;
                using (var client = ServiceHost.Client(token))
                {
                    // The workflow route answers the blank document that the scan then fills.
                    var r = client.GetAsync("api/workflows/PickReceiptFromPickReceipt?subMenuName=PFPickReceiptSubMenu").Result;
                    Assert.True(r.IsSuccessStatusCode, r.Content.ReadAsStringAsync().Result);
                    doc = JObject.Parse(r.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                }
                doc = JObject.Parse(Send("api/PFPickReceipts/Scanner/SelectPickReceipt", Scan(doc, "6710")));
                // Line 0 (plain) takes 4, line 1 (batch) takes 3 of batch RL-88: each step's result is the document the next one gets.
                foreach (var (line, qty, batch) in new[] { (0, 4, ""), (1, 3, "RL-88") })
                {
                    // PickItem is asked for the line by its own WMSLineNum and answers that line's
                    // step.
                    var item = JObject.Parse(Send("api/PickReceipts/Workflow/PickItem?wmsLineNum=" + Prop(Lines(doc)[line]["Properties"], "WMSLineNum")["Value"], doc.ToString()))["DataBinding"]["Object"];
                    Prop(item["Header"], "Quantity")["Value"] = qty;
                    if (batch != "") Prop(item["Header"], "DistNumber")["Value"] = batch;
                    doc = JObject.Parse(Send("api/PickReceipts/ProcessItemWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
                }
                // U_PickedQty in U_LineNum order: 4 bread, then 3 rolls.
                Assert.Equal("4|3", TestDatabase.Scalar(@"SELECT string_agg(CAST(""U_PickedQty"" AS int)::text, '|' ORDER BY ""U_LineNum"") FROM ""@CT_PF_PRE1"" WHERE ""DocEntry"" = 6710"));
                // The roll's batch is recorded in @CT_PF_PRE2 with its 3.
                Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""U_Quantity"" FROM ""@CT_PF_PRE2"" WHERE ""DocEntry"" = 6710 AND ""U_BnDistNumber"" = 'RL-88'"));

                // A step whose line the document does not hold (its WMSLineNum matches no line) gives the document back unchanged.
                var stray = JObject.Parse(Send("api/PickReceipts/Workflow/PickItem?wmsLineNum=" + Prop(Lines(doc)[0]["Properties"], "WMSLineNum")["Value"], doc.ToString()))["DataBinding"]["Object"];
                Prop(stray["Header"], "Quantity")["Value"] = 1;
                Prop(stray["Header"], "WMSLineNum")["Value"] = 999;
                doc = JObject.Parse(Send("api/PickReceipts/ProcessItemWorkflow", "{\"BusinessItems\":[" + doc + "," + stray + "]}"));
                // The picked quantities are still 4 and 3.
                Assert.Equal("4|3", TestDatabase.Scalar(@"SELECT string_agg(CAST(""U_PickedQty"" AS int)::text, '|' ORDER BY ""U_LineNum"") FROM ""@CT_PF_PRE1"" WHERE ""DocEntry"" = 6710"));

                // A step whose user chose a new unit for the pick puts the picked 2 on a unit registered for the pick receipt.
                var suItem = JObject.Parse(Send("api/PickReceipts/Workflow/PickItem?wmsLineNum=" + Prop(Lines(doc)[0]["Properties"], "WMSLineNum")["Value"], doc.ToString()))["DataBinding"]["Object"];
                // Asking for a new unit for each pick answers the step that is then filled and
                // processed.
                suItem = JObject.Parse(Send("api/PickReceipts/CheckPFSettingsForSUAvailability?suAction=NewSUForEachPick", "{\"BusinessItems\":[" + doc + "," + suItem + "]}"));
                Prop(suItem["Header"], "Quantity")["Value"] = 2;
                doc = JObject.Parse(Send("api/PickReceipts/ProcessItemWorkflow", "{\"BusinessItems\":[" + doc + "," + suItem + "]}"));
                // The register for receipt 6710 holds a line of 2 bread.
                Assert.Equal(2m, TestDatabase.Scalar(@"SELECT L.""U_Quantity"" FROM ""@CT_WMS_OIRG"" R JOIN ""@CT_WMS_IRG1"" L ON L.""Code"" = R.""Code"" WHERE R.""U_TrgDocEnt"" = 6710 AND R.""U_TrgDocType"" = -3 AND L.""U_ItemCode"" = 'PFR-BREAD'"));

                // The bread's GS1 code scanned on the document opens the bread's line.
                var opened = JObject.Parse(Send("api/PFPickReceipts/Scanner/DocDetail", Scan(doc, "]C10104000000067014")))["DataBinding"]["Object"];
                Assert.Equal("PFR-BREAD", (string)Prop(opened["Header"], "ItemCode")["Value"]);
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
        }

        [Fact]
        public void A50_PostedPickReceiptBecomesAGoodsReceiptOfItsReceivedBatch()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GIPR', 'Pick receipts') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI-PR-B', 'Batch product', 'Y') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OPRE"" WHERE ""DocEntry"" = 9541; DELETE FROM ""@CT_PF_PRE1"" WHERE ""DocEntry"" = 9541; DELETE FROM ""@CT_PF_PRE2"" WHERE ""DocEntry"" = 9541;
                INSERT INTO ""@CT_PF_OPRE"" (""DocEntry"", ""DocNum"", ""U_Status"") VALUES (9541, 9541, 'O');
                INSERT INTO ""@CT_PF_PRE1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"", ""U_PickedQty"") VALUES (9541, 1, 0, 'GI-PR-B', 'GIPR', 5, 3);
                INSERT INTO ""@CT_PF_PRE2"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ReqItmLn"", ""U_ItemCode"", ""U_Quantity"", ""U_Receipted"", ""U_BnDistNumber"")
                    VALUES (9541, 1, 0, 0, 'GI-PR-B', 3, 'N', 'GI-PRB-1');");
            // The body names receipt 9541 with its Series and JESeries values.
            string body = "{\"Header\":[{\"Name\":\"DocEntry\",\"Value\":9541},{\"Name\":\"Series\",\"Value\":\"-1\"},{\"Name\":\"JESeries\",\"Value\":1}]}";
            TestDatabase.Execute(@"INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR')");
            try
            {
                // The post's answer must contain the success message.
                using (var client = ServiceHost.Client(ServiceHost.Register()))
                    Assert.Contains("successfully created", client.PostAsync("api/PickReceipts", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
            // Batch GI-PRB-1 now exists with 3 in stock in GIPR.
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT T1.""Quantity"" FROM ""OBTN"" T0 JOIN ""OBTQ"" T1 ON T1.""MdAbsEntry"" = T0.""AbsEntry"" WHERE T0.""DistNumber"" = 'GI-PRB-1' AND T1.""WhsCode"" = 'GIPR'"));
            // The received row is marked as received.
            Assert.Equal("Y", TestDatabase.Scalar(@"SELECT ""U_Receipted"" FROM ""@CT_PF_PRE2"" WHERE ""DocEntry"" = 9541"));
        }
    }
}

/*
 * Exercises the goods issue, production issue and receipt, pick order and manufacturing order
 * routes over HTTP. Each test checks both the JSON documents the service returns and the rows left
 * in the database. Tests seed their own rows with SQL, mostly deleting earlier rows first so
 * reruns start alike. Workflow tests share one pattern: open an item step for a line with the
 * current document, set the user's quantity on the returned item, then send document and item to
 * processworkflow and carry the returned document into the next step. Small helpers build the
 * name/value property arrays the service reads and writes.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Goods issue, production orders and receipts, the manufacturing add-on's orders (A36, A47-A51), through the service's routes.</summary>
    public class GoodsIssueTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so the schema check runs before each one.
        /// </summary>
        public GoodsIssueTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Every call gets its own client. Without a token each call registers anew, so calls share
        /// a session only when a token is passed. A null body is sent as an empty JSON object, GET
        /// included.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string url, string json, string token = null)
        {
            using (var client = ServiceHost.Client(token ?? ServiceHost.Register()))
                return client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json") }).Result;
        }

        /// <summary>
        /// Builds one Name/Value property; SerializeObject quotes strings and writes numbers bare,
        /// so P("Quantity", 4) gives {"Name":"Quantity","Value":4}.
        /// </summary>
        private static string P(string name, object value) => "{\"Name\":\"" + name + "\",\"Value\":" + Newtonsoft.Json.JsonConvert.SerializeObject(value) + "}";

        /// Two items in warehouse GI1: GI-I1 (10 on hand) and batch item GI-B1 with batch GI-L1 (3 on hand).
        private static void GoodsIssueStock()
        {
            // Deletes the items, warehouse, stock, batch and batch-quantity rows first, so every
            // test that calls this starts from the same 10 and 3.
            TestDatabase.Execute(@"DELETE FROM ""OITM"" WHERE ""ItemCode"" IN ('GI-I1', 'GI-B1'); DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'GI1';
                DELETE FROM ""OITW"" WHERE ""WhsCode"" = 'GI1'; DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'GI-B1'; DELETE FROM ""OBTQ"" WHERE ""ItemCode"" = 'GI-B1';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GI1', 'Goods issue');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI-I1', 'Plain item', 'N'), ('GI-B1', 'Batch item', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GI-I1', 'GI1', 10), ('GI-B1', 'GI1', 3);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (9601, 'GI-B1', 1, 'GI-L1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('GI-B1', 1, 'GI1', 9601, 3);");
        }

        /// <summary>
        /// A goods issue form with two containers: 4 of GI-I1, and batchQty of GI-B1 taken from
        /// batch GI-L1 through a nested container. Form(2) stays within the batch's 3; Form(5) goes
        /// beyond it.
        /// </summary>
        private static string Form(double batchQty) => "{\"Header\":[" + P("Comments", "Scrap") + "],\"Containers\":[" +
            "{\"Properties\":[" + P("ItemCode", "GI-I1") + "," + P("WhsCode", "GI1") + "," + P("Quantity", 4) + "]}," +
            "{\"Properties\":[" + P("ItemCode", "GI-B1") + "," + P("WhsCode", "GI1") + "," + P("Quantity", batchQty) + "],\"Containers\":[{\"Properties\":[" + P("DistNumber", "GI-L1") + "," + P("Quantity", batchQty) + "]}]}]}";

        /// <summary>
        /// Posting the form with an object id: one document with two lines, plain stock 10 - 4 = 6,
        /// batch 3 - 2 = 1, and a repeat that changes nothing.
        /// </summary>
        [Fact]
        public void A36_GoodsIssueFormIsPostedOnceAsAnErpGoodsIssueThatTakesTheStock()
        {
            GoodsIssueStock();
            // objectId is the key a repeat posting is matched by; it is checked later in the
            // U_CT_WMS_ObjId column.
            var created = Send(HttpMethod.Post, "api/GI?objectId=gi-test-1", Form(2));
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            // The created document's DocEntry comes back among its header properties.
            int docEntry = JObject.Parse(created.Content.ReadAsStringAsync().Result)["Header"].First(p => (string)p["Name"] == "DocEntry")["Value"].Value<int>();
            // One IGE1 row for each form container: 2.
            Assert.Equal(2L, TestDatabase.Scalar($@"SELECT COUNT(*) FROM ""IGE1"" WHERE ""DocEntry"" = {docEntry}"));
            // 10 on hand - 4 issued = 6.
            Assert.Equal(6m, TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'GI-I1' AND ""WhsCode"" = 'GI1'"));
            // Batch quantity 3 - 2 issued = 1.
            Assert.Equal(1m, TestDatabase.Scalar(@"SELECT ""Quantity"" FROM ""OBTQ"" WHERE ""ItemCode"" = 'GI-B1'"));

            // The same object id posted again gives back that document and takes no more stock.
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/GI?objectId=gi-test-1", Form(2)).StatusCode);
            // Still one document with this object id after the repeat.
            Assert.Equal(1L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""OIGE"" WHERE ""U_CT_WMS_ObjId"" = 'gi-test-1'"));
            // Still 6, so the repeat took no stock.
            Assert.Equal(6m, TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'GI-I1' AND ""WhsCode"" = 'GI1'"));

            // The browse list finds it by its item; the keyword is a value, a quote in it just matches nothing.
            JObject Browse(string keyword) => JObject.Parse(Send(HttpMethod.Get, "api/GI/Browse?Limit=100&searchKeyword=" + System.Uri.EscapeDataString(keyword), null).Content.ReadAsStringAsync().Result);
            // The lowercase 'gi-i1' after the ItemCode: field prefix still finds the document;
            // Column collects each row's Id.
            Assert.Contains(docEntry.ToString(), ServiceHost.Column(Browse("ItemCode:gi-i1")["data"], "Id"));
            // A __count of 0 means no row matched the quoted text.
            Assert.Equal("0", (string)Browse("GI-I1' OR '1'='1")["__count"]);
        }

        /// <summary>
        /// Opens the issue-item step of each of two lines, checks its type and stock, then puts its
        /// entered quantity on its line.
        /// </summary>
        [Fact]
        public void A36_IssueItemStepOfALineGivesItsStockAndItsQuantityIsTakenOntoTheLine()
        {
            GoodsIssueStock();
            // Each line starts at quantity 0 with no sub lines; WMSLineNum is the number the
            // step's query picks the line by.
            string Line(int n, string item) => "{\"Properties\":[" + P("ItemCode", item) + "," + P("WhsCode", "GI1") + "," + P("WMSLineNum", n) + "," + P("UoM", "Manual") + "," + P("DisplayQty", "0") + "," + P("Quantity", 0) + "," + P("OpenQuantity", 0) + "],\"SubLines\":[]}";
            // TransactionWMS in the header marks the document as a goods issue; the lines sit
            // under Childs[0].Properties.
            string doc = "{\"Header\":[" + P("WhsCode", "GI1") + "," + P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.GoodsIssue) + "],\"Childs\":[{\"Properties\":[" + Line(0, "GI-I1") + "," + Line(1, "GI-B1") + "]}]}";
            JObject Step(string query, double qty)
            {
                // The current document is the request body, and the step's item comes back under
                // DataBinding.Object.
                var item = (JObject)JObject.Parse(Send(HttpMethod.Put, "api/goodsissue/Workflow/issueitem?whsCode=GI1&" + query, doc).Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = qty; // the quantity the user enters
                return item;
            }
            string V(JToken item, string name) => (string)item["Header"].First(p => (string)p["Name"] == name)["Value"];
            // Plain item, so no batch is passed in the query.
            var plain = Step("wmsLineNum=0&itemCode=GI-I1", 4);
            // Batch item, with its batch given as distNumber.
            var batch = Step("wmsLineNum=1&itemCode=GI-B1&distNumber=GI-L1", 2);
            // The plain line is typed None with 10 in stock; the batch line is BN with the 3 of
            // batch GI-L1 and that batch's number.
            Assert.Equal(new[] { "None", "10", "BN", "3", "GI-L1" }, new[] { V(plain, "Type"), V(plain, "StockQuantity"), V(batch, "Type"), V(batch, "StockQuantity"), V(batch, "DistNumber") });
            // Each item is processed against the document the previous call returned, so the
            // second step sees the first line already filled.
            foreach (var item in new[] { plain, batch })
                doc = Send(HttpMethod.Put, "api/goodsissue/processworkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}").Content.ReadAsStringAsync().Result;
            // Both lines now carry the entered quantities, in line order.
            Assert.Equal(new[] { "GI-I1|4", "GI-B1|2" }, JObject.Parse(doc)["Childs"][0]["Properties"].Select(l => l["Properties"]).Select(l => (string)l.First(p => (string)p["Name"] == "ItemCode")["Value"] + "|" + (double)l.First(p => (string)p["Name"] == "Quantity")["Value"]));
        }

        /// <summary>
        /// With the flag true, the WithSU route answers 200 without creating a document. It returns
        /// the form holding only its first container, at quantity 0.
        /// </summary>
        [Fact]
        public void A36_AFormWithNothingSelectedPostedToTheUnitRouteSendsItsFirstLineWithQuantityZero()
        {
            GoodsIssueStock();
            // The path carries an object id and the flag set to true.
            var checkedForm = Send(HttpMethod.Post, "api/GI/WithSU/gi-test-su/true", Form(2));
            Assert.Equal(HttpStatusCode.OK, checkedForm.StatusCode);
            var lines = JObject.Parse(checkedForm.Content.ReadAsStringAsync().Result)["Containers"].Select(l => l["Properties"]);
            // Only GI-I1 at 0 comes back; the batch container is not in the answer.
            Assert.Equal(new[] { "GI-I1|0" }, lines.Select(l => (string)l.First(p => (string)p["Name"] == "ItemCode")["Value"] + "|" + (double)l.First(p => (string)p["Name"] == "Quantity")["Value"]));
        }

        [Fact]
        public void A36_AnItemScannedAgainFromABinItIsAlreadyTakenFromIsAllocatedToThatBinsSubLine()
        {
            // Warehouse GI4 has bins activated; GI-P4 has 10 in the warehouse, split 5 and 5 over
            // the two bins.
            TestDatabase.Execute(@"DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'GI4'; DELETE FROM ""OBIN"" WHERE ""AbsEntry"" IN (9631, 9632); DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'GI-P4';
                DELETE FROM ""OITW"" WHERE ""ItemCode"" = 'GI-P4'; DELETE FROM ""OIBQ"" WHERE ""ItemCode"" = 'GI-P4';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('GI4', 'Goods issue from bins', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (9631, 'GI4-A', 'GI4'), (9632, 'GI4-B', 'GI4');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI-P4', 'Plain item in bins', 'N');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GI-P4', 'GI4', 10);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('GI-P4', 9631, 'GI4', 5), ('GI-P4', 9632, 'GI4', 5);");
            // One empty line for GI-P4, under the same header shape as the other issue tests.
            string doc = "{\"Header\":[" + P("WhsCode", "GI4") + "," + P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.GoodsIssue) + "],\"Childs\":[{\"Properties\":[{\"Properties\":[" +
                P("ItemCode", "GI-P4") + "," + P("WhsCode", "GI4") + "," + P("WMSLineNum", 0) + "," + P("UoM", "Manual") + "," + P("DisplayQty", "0") + "," + P("Quantity", 0) + "," + P("OpenQuantity", 0) + "],\"SubLines\":[]}]}]}";
            // Each item step (its bin scanned, its quantity entered) goes onto the document the previous step returned.
            foreach (var (bin, qty) in new[] { (9631, 2d), (9632, 2d), (9632, 1d) })
            {
                // binAbsFromScan passes the bin as if it had been scanned; the step opens on the
                // document as it stands after the previous step.
                var item = (JObject)JObject.Parse(Send(HttpMethod.Put, "api/goodsissue/Workflow/issueitem?whsCode=GI4&wmsLineNum=0&itemCode=GI-P4&binAbsFromScan=" + bin, doc).Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = qty;
                // The three steps take 2 from bin 9631, 2 from 9632, then 1 more from 9632.
                var added = Send(HttpMethod.Put, "api/goodsissue/processworkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}");
                Assert.Equal(HttpStatusCode.OK, added.StatusCode);
                doc = added.Content.ReadAsStringAsync().Result;
            }
            string V(JToken c, string name) => (string)c["Properties"].First(p => (string)p["Name"] == name)["Value"];
            Assert.Equal(new[] { "9631|0|2", "9632|1|3" }, JObject.Parse(doc)["Childs"][0]["Properties"][0]["BinAllocations"].Select(b => V(b, "BinAbsEntry") + "|" + V(b, "LineId") + "|" + (double)b["Properties"].First(p => (string)p["Name"] == "Quantity")["Value"]));
        }

        /// <summary>
        /// Two lines hold the same item, so each step must land on the line its wmsLineNum names,
        /// not on the first line with that item.
        /// </summary>
        [Fact]
        public void A36_TheIssueItemStepOfTheSecondLineOfAnItemTakesItsQuantityOntoThatLine()
        {
            GoodsIssueStock();
            // Both lines are identical except for their WMSLineNum.
            string Line(int n) => "{\"Properties\":[" + P("ItemCode", "GI-I1") + "," + P("WhsCode", "GI1") + "," + P("WMSLineNum", n) + "," + P("UoM", "Manual") + "," + P("DisplayQty", "0") + "," + P("Quantity", 0) + "," + P("OpenQuantity", 0) + "],\"SubLines\":[]}";
            string doc = "{\"Header\":[" + P("WhsCode", "GI1") + "," + P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.GoodsIssue) + "],\"Childs\":[{\"Properties\":[" + Line(0) + "," + Line(1) + "]}]}";
            // Each line's item step, its quantity entered, goes onto the document the previous step returned.
            foreach (var (line, qty) in new[] { (0, 2d), (1, 4d) })
            {
                // Only wmsLineNum differs between the two steps; the item code is the same.
                var item = (JObject)JObject.Parse(Send(HttpMethod.Put, "api/goodsissue/Workflow/issueitem?whsCode=GI1&itemCode=GI-I1&wmsLineNum=" + line, doc).Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = qty;
                doc = Send(HttpMethod.Put, "api/goodsissue/processworkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}").Content.ReadAsStringAsync().Result;
            }
            var lines = JObject.Parse(doc)["Childs"][0]["Properties"];
            // Adds up the line's sub line quantities, so the assertion checks that a line and its
            // sub lines agree.
            double Sum(JToken l) => l["SubLines"].Sum(s => (double)s["Properties"].First(p => (string)p["Name"] == "Quantity")["Value"]);
            Assert.Equal(new[] { "0|2|2", "1|4|4" }, lines.Select(l => (int)l["Properties"].First(p => (string)p["Name"] == "WMSLineNum")["Value"] + "|" + (double)l["Properties"].First(p => (string)p["Name"] == "Quantity")["Value"] + "|" + Sum(l)));
        }

        [Fact]
        public void A36_MoreThanTheBatchHoldsIsRefusedAndNothingIsIssued()
        {
            GoodsIssueStock();
            // Form(5) asks for 5 from batch GI-L1, which holds 3.
            var refused = Send(HttpMethod.Post, "api/GI?objectId=gi-test-2", Form(5));
            Assert.False(refused.IsSuccessStatusCode);
            // The refusal text names negative inventory.
            Assert.Contains("negative inventory", refused.Content.ReadAsStringAsync().Result);
            // The plain line's 4 was not taken either, so stock stays at 10 and the posting is all
            // or nothing.
            Assert.Equal(10m, TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'GI-I1' AND ""WhsCode"" = 'GI1'"));
            // No document was stored under this object id.
            Assert.Equal(0L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""OIGE"" WHERE ""U_CT_WMS_ObjId"" = 'gi-test-2'"));
        }

        /// <summary>
        /// Scanning a production order number lists its component lines; then one component is
        /// picked and issued.
        /// </summary>
        [Fact]
        public void A47_ScannedProductionOrderListsItsComponentsToIssue()
        {
            TestDatabase.Execute(@"DELETE FROM ""OWOR"" WHERE ""DocEntry"" = 9701; DELETE FROM ""WOR1"" WHERE ""DocEntry"" = 9701; DELETE FROM ""IGE1"" WHERE ""BaseEntry"" = 9701;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GI-PO-P', 'Product'), ('GI-PO-C1', 'Component 1'), ('GI-PO-C2', 'Component 2') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""Status"", ""Warehouse"") VALUES (9701, 9701, 'GI-PO-P', 2, 'R', 'GI1');
                INSERT INTO ""WOR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""PlannedQty"", ""IssuedQty"", ""IssueType"", ""wareHouse"") VALUES
                    (9701, 0, 'GI-PO-C1', 4, 1, 'M', 'GI1'), (9701, 1, 'GI-PO-C2', 6, 0, 'M', 'GI1'), (9701, 2, 'GI-PO-P', 1, 0, 'B', 'GI1');");
            // The scan body holds a header with the production-issue transaction and the raw code
            // placed inside a JSON string as it is.
            string Scan(string code) => "{\"BusinessItem\":{\"Header\":[" + P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.ProductionIssue) + "]},\"ScannerData\":{\"RawData\":\"" + code + "\"}}";

            var found = Send(HttpMethod.Put, "api/productionorders/issue/scanpo", Scan("9701"));
            Assert.Equal(HttpStatusCode.OK, found.StatusCode);
            // The lines are compared as text, so Contains matches any value anywhere in them.
            var lines = JObject.Parse(found.Content.ReadAsStringAsync().Result)["Childs"][0]["Properties"].ToString();
            Assert.Contains("GI-PO-C1", lines);
            Assert.Contains("GI-PO-C2", lines);
            // The quotes make this match only a value equal to GI-PO-P, not the component codes
            // that begin with it.
            Assert.DoesNotContain("\"GI-PO-P\"", lines);

            // An order number with no seeded row.
            Assert.Contains("Production Order not found", Send(HttpMethod.Put, "api/productionorders/issue/scanpo", Scan("9799")).Content.ReadAsStringAsync().Result);

            // Two of the first component picked on the listed lines, then the order's components issued.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'UDFManagerRequired_DispatchIssue'; -- no user field required on the issue
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GI1', 'Goods issue') ON CONFLICT DO NOTHING;
                DELETE FROM ""OITW"" WHERE ""ItemCode"" = 'GI-PO-C1'; INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GI-PO-C1', 'GI1', 10);");
            // The issue-item step of the first component (3 open), two of it entered.
            var pick = (JObject)JObject.Parse(Send(HttpMethod.Put, "api/productionorders/Workflow/issueitem?itemCode=GI-PO-C1&whsCode=GI1&openQty=3&baseDocEntry=9701&lineId=0&wmsLineNum=0",
                found.Content.ReadAsStringAsync().Result).Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
            // Two entered, within the open 3 (planned 4 minus issued 1) that the query passes.
            pick["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 2;
            // The scanned document and the step item together; the answer is the order document
            // with the pick on its line.
            var picked = Send(HttpMethod.Put, "api/productionorders/processworkflow", "{\"BusinessItems\":[" + found.Content.ReadAsStringAsync().Result + "," + pick + "]}");
            var order = JObject.Parse(picked.Content.ReadAsStringAsync().Result);
            // The answer is the failure message.
            Assert.True(picked.StatusCode == HttpStatusCode.OK, order.ToString());
            ((JArray)order["Header"]).Add(JObject.Parse(P("Series", "60"))); // the series chosen on the issue form
            // Posting the order document issues the picked components.
            var issued = Send(HttpMethod.Post, "api/productionorders", order.ToString());
            Assert.True(issued.StatusCode == HttpStatusCode.Created, issued.Content.ReadAsStringAsync().Result);
            Assert.Equal("GI-PO-C1|2.000000|9701|0|202|GI1", TestDatabase.Scalar(@"SELECT string_agg(""ItemCode"" || '|' || ""Quantity"" || '|' || ""BaseEntry"" || '|' || ""BaseLine"" || '|' || ""BaseType"" || '|' || ""WhsCode"", ',') FROM ""IGE1"" WHERE ""BaseEntry"" = 9701"));
            // The ERP counts the issue into the component line's issued quantity (1 before).
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""IssuedQty"" FROM ""WOR1"" WHERE ""DocEntry"" = 9701 AND ""LineNum"" = 0"));
        }

        /// A47 with over-issue blocked: a second pick of a component that takes its line beyond the open quantity is refused.
        [Fact]
        public void A47_ASecondPickBeyondTheComponentsOpenQuantityIsRefusedWhenOverIssueIsBlocked()
        {
            // Inserts the setting that blocks issuing beyond the order, or switches an existing
            // one to 'Y'. The component line is planned 4 with 1 already issued.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GI1', 'Goods issue') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GI-OV-P', 'Product'), ('GI-OV-C', 'Component') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GI-OV-C', 'GI1', 10);
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""Status"", ""Warehouse"") VALUES (9761, 9761, 'GI-OV-P', 2, 'R', 'GI1');
                INSERT INTO ""WOR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""PlannedQty"", ""IssuedQty"", ""IssueType"", ""wareHouse"") VALUES (9761, 0, 'GI-OV-C', 4, 1, 'M', 'GI1');
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('SAPProductionIssueBlockIssueMoreThanOnOrder', 'A47', 'Y') ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'Y';");
            // The finally removes the blocking setting even when an assertion fails, so tests that
            // read it afterwards run without the block.
            try
            {
                string Scan(string code) => "{\"BusinessItem\":{\"Header\":[" + P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.ProductionIssue) + "]},\"ScannerData\":{\"RawData\":\"" + code + "\"}}";
                // The component's issue-item step (3 open), two of it entered, put on the order's line.
                HttpResponseMessage Pick(string order)
                {
                    // Each Pick opens the step on the order document it is given and enters 2.
                    var pick = (JObject)JObject.Parse(Send(HttpMethod.Put, "api/productionorders/Workflow/issueitem?itemCode=GI-OV-C&whsCode=GI1&openQty=3&baseDocEntry=9761&lineId=0&wmsLineNum=0",
                        order).Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                    pick["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 2;
                    return Send(HttpMethod.Put, "api/productionorders/processworkflow", "{\"BusinessItems\":[" + order + "," + pick + "]}");
                }
                // First pick: 2 of the open 3 is accepted.
                var picked = Pick(Send(HttpMethod.Put, "api/productionorders/issue/scanpo", Scan("9761")).Content.ReadAsStringAsync().Result);
                Assert.True(picked.StatusCode == HttpStatusCode.OK, picked.Content.ReadAsStringAsync().Result);
                // The second pick is made on the document the first one returned, so the line
                // would reach 4 against 3 open; the refusal names the limit 3.
                Assert.Contains("Cannot pick more than 3", Pick(picked.Content.ReadAsStringAsync().Result).Content.ReadAsStringAsync().Result);
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'SAPProductionIssueBlockIssueMoreThanOnOrder'"); }
        }

        /// <summary>
        /// A product scanned on a receipt line of a production order becomes a batch sub line of
        /// that line.
        /// </summary>
        [Fact]
        public void A48_ScannedProductOfAProductionOrderIsAddedToItsReceiptLineAsABatch()
        {
            // The order is planned 5 with 1 completed; the product has a barcode and is batch
            // managed.
            TestDatabase.Execute(@"DELETE FROM ""OWOR"" WHERE ""DocEntry"" = 9711; DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'GI-RC-P';
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""CodeBars"", ""ManBtchNum"") VALUES ('GI-RC-P', 'Received product', '09990000097111', 'Y');
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""CmpltQty"", ""Status"", ""Warehouse"") VALUES (9711, 9711, 'GI-RC-P', 5, 1, 'R', 'GI1');");
            string header = @"{""Header"":[{""Name"":""TransactionWMS"",""Value"":" + (int)CylaLia.Tools.Documents.TransactionWMS.ProductionReceipt + "}]}";
            // receiptdetails returns the receipt document for the listed order.
            var order = JObject.Parse(Send(HttpMethod.Put, "api/productionorders/receiptdetails?prodOrders=9711", header).Content.ReadAsStringAsync().Result);
            ((JArray)order["Childs"][0]["Properties"][0]["Properties"]).Add(JObject.Parse(P("OpenQuantity", 5))); // the open quantity the scan counts the line against (HelperQty reads OpenQuantity)
            // The raw scan puts the product's barcode together with batch data. The assertions
            // below expect batch GI-RB1 and quantity 2 from it, and SerializeObject keeps its
            // group separator valid in JSON.
            string Scan(string gtin) => "{\"BusinessItem\":" + order.ToString(Newtonsoft.Json.Formatting.None) + ",\"ScannerData\":{\"RawData\":" + Newtonsoft.Json.JsonConvert.SerializeObject("]C101" + gtin + "302\u001d10GI-RB1") + "}}";

            string token = ServiceHost.RegisterWithScanner();
            // The scan route runs under the scanner-registered token.
            var scanned = Send(HttpMethod.Put, "api/productionorders/receipt/scandetails", Scan("09990000097111"), token);
            Assert.Equal(HttpStatusCode.OK, scanned.StatusCode);
            // The first sub line of the first line holds the scanned batch.
            var batch = JObject.Parse(scanned.Content.ReadAsStringAsync().Result)["Childs"][0]["Properties"][0]["SubLines"][0]["Properties"];
            Assert.Equal("GI-RB1", (string)batch.First(p => (string)p["Name"] == "DistNumber")["Value"]);
            Assert.Equal(2d, (double)batch.First(p => (string)p["Name"] == "Quantity")["Value"]);

            // A different barcode that matches no line on the order.
            Assert.Contains("Item not found on the list", Send(HttpMethod.Put, "api/productionorders/receipt/scandetails", Scan("09990000097128"), token).Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Covers pick order lines, the goods receipt view of them, a unit offered for partial
        /// content, and a closed order.
        /// </summary>
        [Fact]
        public void A49_ScannedPickOrderListsWhatIsLeftToPickOfItsLines()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GIPO', 'Pick orders') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GI-PO-P', 'Product'), ('GI-PO-C1', 'Component 1'), ('GI-PO-C2', 'Component 2') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" = 9521; DELETE FROM ""@CT_PF_OPOR"" WHERE ""DocEntry"" IN (9521, 9522);
                DELETE FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = 9521; DELETE FROM ""PDN1"" WHERE ""DocEntry"" = 9521;
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"") VALUES (9521, 9521, 'RL', 'GI-PO-P', 2);
                INSERT INTO ""@CT_PF_OPOR"" (""DocEntry"", ""DocNum"", ""U_Status"") VALUES (9521, 9521, 'O'), (9522, 9522, 'C');
                INSERT INTO ""@CT_PF_POR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_BaseEntry"", ""U_BaseLineNo"", ""U_ItemCode"", ""U_PlannedQty"", ""U_PickedQty"", ""U_IssuedQty"", ""U_SrcWhsCode"")
                    VALUES (9521, 1, 95211, 9521, 0, 'GI-PO-C1', 4, 3, 1, 'GIPO'), (9521, 2, 95212, 9521, 1, 'GI-PO-C2', 6, 0, 0, 'GIPO');
                INSERT INTO ""PDN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""WhsCode"", ""U_PickOrderLineNum"") VALUES (9521, 0, 'GI-PO-C2', 6, 'GIPO', 95212);");
            // The transaction type in the header decides how the scanned order is listed.
            string Scan(CylaLia.Tools.Documents.TransactionWMS tr, string code) => "{\"BusinessItem\":{\"WorkflowID\":\"gi-pick\",\"Header\":[" + P("TransactionWMS", (int)tr) + "]},\"ScannerData\":{\"RawData\":\"" + code + "\"}}";
            // Scans order 9521 for the given transaction and returns each line's property array.
            JToken[] Lines(CylaLia.Tools.Documents.TransactionWMS tr) =>
                JObject.Parse(Send(HttpMethod.Put, "api/PickOrder/ScannerPickOrder", Scan(tr, "9521")).Content.ReadAsStringAsync().Result)["Childs"][0]["Properties"].Select(l => l["Properties"]).ToArray();
            double Value(JToken line, string name) => (double)line.First(p => (string)p["Name"] == name)["Value"];

            // Each line of the order with what was picked and not yet issued (3 - 1) as its quantity.
            var lines = Lines(CylaLia.Tools.Documents.TransactionWMS.PickOrder);
            // Both lines are listed, in line order.
            Assert.Equal(new[] { "GI-PO-C1", "GI-PO-C2" }, lines.Select(l => (string)l.First(p => (string)p["Name"] == "ItemCode")["Value"]));
            Assert.Equal(2d, Value(lines[0], "Quantity"));
            Assert.Equal(0d, Value(lines[1], "Quantity"));
            // For a goods receipt PO, the line a receipt already took in full is not listed.
            Assert.Single(Lines(CylaLia.Tools.Documents.TransactionWMS.GRPO));

            // A unit not yet on the order, scanned on it, offers its content (the partial-content view past its first two steps).
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'GI-PO-SU'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'GI-PO-SU';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"") VALUES ('GI-PO-SU', 9523, 'GI-PO-SU', 'O', 'GIPO');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES
                    ('GI-PO-SU', 1, 'GI-PO-C1', 2, 'IT', 'N', ''), ('GI-PO-SU', 2, 'GI-PO-C2', 1, 'IT', 'N', '');");
            // The pick order document as listed; the unit scan is made against it.
            string order = Send(HttpMethod.Put, "api/PickOrder/ScannerPickOrder", Scan(CylaLia.Tools.Documents.TransactionWMS.PickOrder, "9521")).Content.ReadAsStringAsync().Result;
            // The unit code goes in the query; the unit holds 2 of GI-PO-C1 and 1 of GI-PO-C2.
            var offered = JObject.Parse(Send(HttpMethod.Put, "api/pickorders/scanner?scannerValue=GI-PO-SU", order).Content.ReadAsStringAsync().Result);
            // Single() also asserts that exactly one step is offered.
            Assert.Equal("addlicenseplatePartialContent", (string)offered["Steps"].Single()["Name"]);
            // Each content line's SelectedQty equals the quantity the unit holds.
            Assert.Equal(new[] { "GI-PO-C1|2", "GI-PO-C2|1" }, offered.SelectToken("DataBinding.Object.Childs[0].Properties").Select(l => l["Properties"]).Select(l => (string)l.First(p => (string)p["Name"] == "ItemCode")["Value"] + "|" + Value(l, "SelectedQty")));

            // A closed order is not found: the scan comes back as text to filter the order list by, with no lines.
            var closed = JObject.Parse(Send(HttpMethod.Put, "api/PickOrder/ScannerPickOrder", Scan(CylaLia.Tools.Documents.TransactionWMS.PickOrder, "9522")).Content.ReadAsStringAsync().Result);
            Assert.Empty(closed["Childs"]);
            // FilterText carries the scanned 9522 back.
            Assert.Equal("9522", (string)closed["Header"].First(p => (string)p["Name"] == "FilterText")["Value"]);
        }

        /// <summary>
        /// Scans on one batch line of a receipt: a new batch fills the line's header, a batch the
        /// line already has asks which sub line to edit, and another item's barcode is refused.
        /// </summary>
        [Fact]
        public void A48_ScanOnAReceiptLineFillsBatchExpiryAndQuantityOrAsksWhichBatchLineToEdit()
        {
            TestDatabase.Execute(@"DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'GI-SI-P';
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""CodeBars"", ""ManBtchNum"") VALUES ('GI-SI-P', 'Received product', '09990000097210', 'Y');");
            // The item step already has one sub line with batch GI-RB7 and quantity 1.
            string line = "{\"Header\":[" + P("ItemCode", "GI-SI-P") + "," + P("Type", "BN") + "," + P("WhsCode", "GI1") + "," + P("Quantity", 0) + "],\"Childs\":[{\"Properties\":[{\"Properties\":[" +
                P("LineId", 1) + "," + P("DistNumber", "GI-RB7") + "," + P("Quantity", 1) + "]}]}]}";
            // The placeholder holds the receipt header and the line. The raw scan puts a barcode
            // together with batch data, and the assertions below expect quantity 2 and expiry 31
            // Dec 2027 from it.
            string Scan(string gtin, string batch) => "{\"PlaceHolder\":{\"BusinessItems\":[{\"Header\":[" + P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.SAPProductionReceipt) + "]}," + line +
                "]},\"ScannerData\":{\"RawData\":" + Newtonsoft.Json.JsonConvert.SerializeObject("]C101" + gtin + "17271231302\u001d10" + batch) + "}}";
            string token = ServiceHost.RegisterWithScanner();
            // Every scan uses the same scanner token.
            string Put(string body) => Send(HttpMethod.Put, "api/SAPProductionReceipt/Scanner/StorageInfo", body, token).Content.ReadAsStringAsync().Result;

            // GI-RB9 is new to the line, so the answer's header is filled from the scan.
            var header = JObject.Parse(Put(Scan("09990000097210", "GI-RB9")))["Header"];
            JToken Value(string name) => header.First(p => (string)p["Name"] == name)["Value"];
            Assert.Equal("GI-RB9", (string)Value("DistNumber"));
            Assert.Equal(2d, (double)Value("Quantity"));
            Assert.Equal(new System.DateTime(2027, 12, 31), (System.DateTime)Value("ExpDate"));

            Assert.Contains("Select batch", Put(Scan("09990000097210", "GI-RB7"))); // the line has that batch already: which line to edit
            // A barcode other than the line's item.
            Assert.Contains("Scanned item does not match selected item", Put(Scan("09990000097227", "GI-RB9")));
        }

        /// <summary>
        /// Two manufacturing order lists: open orders, and orders that an open pick order draws
        /// from.
        /// </summary>
        [Fact]
        public void A51_OpenManufacturingOrdersAndThoseWithAnOpenPickOrderAreListed()
        {
            // 9501 has status RL, 9502 ST and 9503 C. Open pick order 9501 has one line based on
            // manufacturing order 9502.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GI-MOR-P', 'Product') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" BETWEEN 9501 AND 9503; DELETE FROM ""@CT_PF_OPOR"" WHERE ""DocEntry"" = 9501; DELETE FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = 9501;
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"") VALUES
                    (9501, 9501, 'RL', 'GI-MOR-P', 10), (9502, 9502, 'ST', 'GI-MOR-P', 5), (9503, 9503, 'C', 'GI-MOR-P', 5);
                INSERT INTO ""@CT_PF_OPOR"" (""DocEntry"", ""DocNum"", ""U_Status"") VALUES (9501, 9501, 'O');
                INSERT INTO ""@CT_PF_POR1"" (""DocEntry"", ""LineId"", ""U_BaseEntry"", ""U_ItemCode"") VALUES (9501, 1, 9502, 'GI-MOR-P');");
            string body = @"{""Header"":[{""Name"":""TransactionWMS"",""Value"":" + (int)CylaLia.Tools.Documents.TransactionWMS.PickOrder + "}]}";

            // The list is asked for with page size 100.
            var open = Send(HttpMethod.Put, "api/ManufacturingOrders/GetOpenMorList?pageSize=100", body);
            Assert.Equal(HttpStatusCode.OK, open.StatusCode);
            // The rows are compared as text.
            var rows = JArray.Parse(open.Content.ReadAsStringAsync().Result).ToString();
            Assert.Contains("9501", rows);
            Assert.Contains("9502", rows);
            // 9503, with status 'C', is left out.
            Assert.DoesNotContain("9503", rows);

            // This list holds only orders that a line of an open pick order is based on.
            var pr = Send(HttpMethod.Put, "api/ManufacturingOrders/GetOpenMorPickOrderList?pageSize=100", body).Content.ReadAsStringAsync().Result;
            var picking = JArray.Parse(pr).ToString();
            Assert.Contains("9502", picking);
            // No pick order line is based on 9501, and the pick order's own number 9501 does not
            // appear in these rows either.
            Assert.DoesNotContain("9501", picking);
        }
    }
}

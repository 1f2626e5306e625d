/*
 * Tests that a pick order built from a manufacturing order's materials is posted over HTTP as a
 * goods issue of what was picked. Each test seeds items, warehouses, batches and the manufacturing
 * and pick order tables with SQL, inserts the OUTB row for CT_PF_OMOR, and removes that row again
 * in a finally block so other tests start without it. Picked walks the pick order view: it scans
 * the order and each item and saves every step through the process workflow, and Post sends the
 * result. PostPickOrder instead creates the pick order through addnewmor and posts a hand-built
 * document. The asserts read the goods issue lines and the batch, bin and warehouse stock left
 * afterwards.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A49: a pick order made from a manufacturing order's materials, posted as a goods issue through the add-on stand-in.</summary>
    [Collection("003")] // marks the manufacturing add-on installed (OUTB), as PickReceiptTests' posting does
    public class PickOrderPostingTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the database is ensured before each one.
        /// </summary>
        public PickOrderPostingTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Writes one header property as a Name/Value JSON object, sending the value through the
        /// JSON serializer: P("Quantity", 3) gives {"Name":"Quantity","Value":3}, and strings come
        /// out quoted.
        /// </summary>
        private static string P(string name, object value) => "{\"Name\":\"" + name + "\",\"Value\":" + Newtonsoft.Json.JsonConvert.SerializeObject(value) + "}";

        /// <summary>
        /// Blocks on the send and returns the response, whose status and body the caller reads
        /// afterwards.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string url, string json, string token)
        {
            using (var client = ServiceHost.Client(token))
                return client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") }).Result;
        }

        [Fact]
        public void A49_PickOrderMadeFromAManufacturingOrderIsPostedAsAGoodsIssueOfThePickedBatch()
        {
            // Deletes before inserting so the fixed keys (manufacturing order 9531, batch 9649,
            // item GI-PP-B, warehouse GIPP) can be seeded again on a rerun. The order's single
            // material line plans 4 of the batch item from GIPP, which holds 5, all of them in
            // batch GI-PP-L1.
            TestDatabase.Execute(@"DELETE FROM ""@CT_PF_POR1"" WHERE ""U_BaseEntry"" = 9531; DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" = 9531; DELETE FROM ""@CT_PF_MOR1"" WHERE ""DocEntry"" = 9531;
                DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'GI-PP-B'; DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'GIPP'; DELETE FROM ""OITW"" WHERE ""WhsCode"" = 'GIPP';
                DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'GI-PP-B'; DELETE FROM ""OBTQ"" WHERE ""ItemCode"" = 'GI-PP-B';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GIPP', 'Production');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI-PP-B', 'Batch material', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GI-PP-B', 'GIPP', 5);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (9649, 'GI-PP-B', 1, 'GI-PP-L1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('GI-PP-B', 1, 'GIPP', 9649, 5);
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"", ""U_Warehouse"") VALUES (9531, 9531, 'RL', 'GI-PP-B', 1, 'GIPP');
                INSERT INTO ""@CT_PF_MOR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"") VALUES (9531, 1, 0, 'GI-PP-B', 'GIPP', 4);");

            // A new pick order with the order's material to pick.
            TestDatabase.Execute(@"INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR') ON CONFLICT DO NOTHING");
            // The OUTB row is removed even when the posting asserts fail, so it does not carry
            // over into other tests.
            try { PostPickOrder(ServiceHost.Register()); }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
        }

        /// A49 from the view: a pick order opened by its number, a plain item and a batch picked through their pick-item steps, is posted as the goods issue of exactly what was picked.
        [Fact]
        public void A49_APickOrderFromTheViewIssuesWhatWasPicked()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('R2FW', 'Production');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('R2F-SUGAR', 'Sugar', 'N'), ('R2F-FLOUR', 'Flour', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('R2F-SUGAR', 'R2FW', 10), ('R2F-FLOUR', 'R2FW', 12);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (962001, 'R2F-FLOUR', 1, 'FL-R2');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('R2F-FLOUR', 1, 'R2FW', 962001, 12);
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"", ""U_Warehouse"") VALUES (9601, 9601, 'RL', 'R2F-SUGAR', 1, 'R2FW');
                INSERT INTO ""@CT_PF_MOR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"") VALUES (9601, 1, 0, 'R2F-SUGAR', 'R2FW', 5), (9601, 2, 1, 'R2F-FLOUR', 'R2FW', 5);
                INSERT INTO ""@CT_PF_OPOR"" (""DocEntry"", ""DocNum"") VALUES (9620, 9620);
                INSERT INTO ""@CT_PF_POR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_BaseEntry"", ""U_BaseLineNo"", ""U_ItemCode"", ""U_PlannedQty"", ""U_SrcWhsCode"")
                VALUES (9620, 1, 96201, 9601, 0, 'R2F-SUGAR', 5, 'R2FW'), (9620, 2, 96202, 9601, 1, 'R2F-FLOUR', 5, 'R2FW');
                INSERT INTO ""ONNM"" (""ObjectCode"", ""DfltSeries"") VALUES ('60', 1), ('30', 1) ON CONFLICT DO NOTHING;
                INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR') ON CONFLICT DO NOTHING");
            try
            {
                // Picks 4 sugar with no batch and 3 flour from FL-R2, each less than the 5
                // planned.
                var posted = Post(Picked(9620, ("R2F-SUGAR", 4, null), ("R2F-FLOUR", 3, "FL-R2")));
                Assert.True(posted.StatusCode == HttpStatusCode.Created, posted.Content.ReadAsStringAsync().Result);
                // Casting to float8 prints whole quantities without decimals, and ORDER BY fixes
                // the order of the two items in the aggregated text.
                Assert.Equal("R2F-FLOUR 3;R2F-SUGAR 4", TestDatabase.Scalar(@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""Quantity"" AS float8), ';' ORDER BY ""ItemCode"") FROM ""IGE1"" WHERE ""ItemCode"" LIKE 'R2F-%'"));
                // The batch rows written for FL-R2 total the 3 picked.
                Assert.Equal(3m, TestDatabase.Scalar(@"SELECT SUM(""Quantity"") FROM ""IBT1"" WHERE ""BatchNum"" = 'FL-R2'"));
                // 12 in the batch minus 3 issued leaves 9.
                Assert.Equal(9m, TestDatabase.Scalar(@"SELECT ""Quantity"" FROM ""OBTQ"" WHERE ""MdAbsEntry"" = 962001"));
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
        }

        /// A49: two items picked with the same batch number each keep their own picked quantity, and the goods issue takes each from its own batch.
        [Fact]
        public void A49_TwoItemsWithTheSameBatchNumberAreIssuedEachWithItsOwnQuantity()
        {
            // Flour and salt each have a batch numbered P2B-SAME, but under different AbsEntry
            // values (975001 and 975002), each holding 10, so the issue has to find a batch by
            // item and number together.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('P2BW', 'Production');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('P2B-FLOUR', 'Flour', 'Y'), ('P2B-SALT', 'Salt', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('P2B-FLOUR', 'P2BW', 10), ('P2B-SALT', 'P2BW', 10);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (975001, 'P2B-FLOUR', 1, 'P2B-SAME'), (975002, 'P2B-SALT', 1, 'P2B-SAME');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('P2B-FLOUR', 1, 'P2BW', 975001, 10), ('P2B-SALT', 1, 'P2BW', 975002, 10);
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"", ""U_Warehouse"") VALUES (9751, 9751, 'RL', 'P2B-FLOUR', 1, 'P2BW');
                INSERT INTO ""@CT_PF_MOR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"") VALUES (9751, 1, 0, 'P2B-FLOUR', 'P2BW', 5), (9751, 2, 1, 'P2B-SALT', 'P2BW', 5);
                INSERT INTO ""@CT_PF_OPOR"" (""DocEntry"", ""DocNum"") VALUES (9752, 9752);
                INSERT INTO ""@CT_PF_POR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_BaseEntry"", ""U_BaseLineNo"", ""U_ItemCode"", ""U_PlannedQty"", ""U_SrcWhsCode"")
                VALUES (9752, 1, 97521, 9751, 0, 'P2B-FLOUR', 5, 'P2BW'), (9752, 2, 97522, 9751, 1, 'P2B-SALT', 5, 'P2BW');
                INSERT INTO ""ONNM"" (""ObjectCode"", ""DfltSeries"") VALUES ('60', 1), ('30', 1) ON CONFLICT DO NOTHING;
                INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR') ON CONFLICT DO NOTHING");
            try
            {
                // Flour takes 3 and salt 2, both under the same batch number.
                var posted = Post(Picked(9752, ("P2B-FLOUR", 3, "P2B-SAME"), ("P2B-SALT", 2, "P2B-SAME")));
                Assert.True(posted.StatusCode == HttpStatusCode.Created, posted.Content.ReadAsStringAsync().Result);
                Assert.Equal("P2B-FLOUR 3;P2B-SALT 2", TestDatabase.Scalar(@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""Quantity"" AS float8), ';' ORDER BY ""ItemCode"") FROM ""IGE1"" WHERE ""ItemCode"" LIKE 'P2B-%'"));
                // Each batch loses only its own item's quantity: 10 - 3 = 7 for 975001 and 10 - 2
                // = 8 for 975002.
                Assert.Equal("975001 7;975002 8", TestDatabase.Scalar(@"SELECT STRING_AGG(""MdAbsEntry"" || ' ' || CAST(""Quantity"" AS float8), ';' ORDER BY ""MdAbsEntry"") FROM ""OBTQ"" WHERE ""ItemCode"" LIKE 'P2B-%'"));
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
        }

        /// A49 with bins: the same chain in a warehouse with bins (each item in one bin, which its step gives); while the stock the user picked
        /// is taken from its bin by someone else, the ERP refuses the issue and the client gets its error; with the stock back, the post issues the
        /// picked quantities from their bins (the interim save's bin rows taken as they are, not added again).
        [Fact]
        public void A49_APickOrderWithBinsIssuesFromTheBinsAndAnErpRefusalIsAnError()
        {
            // The warehouse has bins: sugar lies entirely in bin 944101 (12) and flour in 944102
            // (20), with the flour also held per batch and bin in OBBQ. Pick order 9442 plans 5 of
            // each against manufacturing order 9441.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('P44W', 'Production bins', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (944101, 'P44W-S', 'P44W'), (944102, 'P44W-F', 'P44W');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('P44-SUGAR', 'Sugar', 'N'), ('P44-FLOUR', 'Flour', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('P44-SUGAR', 'P44W', 12), ('P44-FLOUR', 'P44W', 20);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('P44-SUGAR', 944101, 'P44W', 12), ('P44-FLOUR', 944102, 'P44W', 20);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (944103, 'P44-FLOUR', 1, 'FL-P44');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('P44-FLOUR', 1, 'P44W', 944103, 20);
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('P44-FLOUR', 944103, 944102, 'P44W', 20);
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"", ""U_Warehouse"") VALUES (9441, 9441, 'RL', 'P44-SUGAR', 1, 'P44W');
                INSERT INTO ""@CT_PF_MOR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"") VALUES (9441, 1, 0, 'P44-SUGAR', 'P44W', 5), (9441, 2, 1, 'P44-FLOUR', 'P44W', 5);
                INSERT INTO ""@CT_PF_OPOR"" (""DocEntry"", ""DocNum"") VALUES (9442, 9442);
                INSERT INTO ""@CT_PF_POR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_BaseEntry"", ""U_BaseLineNo"", ""U_ItemCode"", ""U_PlannedQty"", ""U_SrcWhsCode"")
                VALUES (9442, 1, 94421, 9441, 0, 'P44-SUGAR', 5, 'P44W'), (9442, 2, 94422, 9441, 1, 'P44-FLOUR', 5, 'P44W');
                INSERT INTO ""ONNM"" (""ObjectCode"", ""DfltSeries"") VALUES ('60', 1), ('30', 1) ON CONFLICT DO NOTHING;
                INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR') ON CONFLICT DO NOTHING");
            try
            {
                // The document is built once and posted twice, so both posts carry the same picks
                // and the same bin rows from the interim save.
                var doc = Picked(9442, ("P44-SUGAR", 4, null), ("P44-FLOUR", 3, "FL-P44"));
                // Cuts the sugar bin to 2 after 4 were picked, while the warehouse total stays 12,
                // so only the bin quantity stands in the way of the issue.
                TestDatabase.Execute(@"UPDATE ""OIBQ"" SET ""OnHandQty"" = 2 WHERE ""ItemCode"" = 'P44-SUGAR'");
                var refused = Post(doc);
                // The refusal reaches the client as a 500 that carries the message, and no goods
                // issue line is written for either item.
                Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
                Assert.Contains("negative inventory", refused.Content.ReadAsStringAsync().Result);
                Assert.Equal(0L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""IGE1"" WHERE ""ItemCode"" LIKE 'P44-%'"));

                // With the bin back at 12, the same document is posted again.
                TestDatabase.Execute(@"UPDATE ""OIBQ"" SET ""OnHandQty"" = 12 WHERE ""ItemCode"" = 'P44-SUGAR'");
                var posted = Post(doc);
                Assert.True(posted.StatusCode == HttpStatusCode.Created, posted.Content.ReadAsStringAsync().Result);
                Assert.Equal("P44-FLOUR 3;P44-SUGAR 4", TestDatabase.Scalar(@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""Quantity"" AS float8), ';' ORDER BY ""ItemCode"") FROM ""IGE1"" WHERE ""ItemCode"" LIKE 'P44-%'"));
                // Warehouse totals: 20 - 3 = 17 flour and 12 - 4 = 8 sugar, each picked quantity
                // taken once.
                Assert.Equal("P44-FLOUR 17;P44-SUGAR 8", TestDatabase.Scalar(@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""OnHand"" AS float8), ';' ORDER BY ""ItemCode"") FROM ""OITW"" WHERE ""WhsCode"" = 'P44W'"));
                // The same deductions per bin: bin 944101 holds 8 sugar and bin 944102 holds 17
                // flour.
                Assert.Equal("944101 P44-SUGAR 8;944102 P44-FLOUR 17", TestDatabase.Scalar(@"SELECT STRING_AGG(""BinAbs"" || ' ' || ""ItemCode"" || ' ' || CAST(""OnHandQty"" AS float8), ';' ORDER BY ""BinAbs"") FROM ""OIBQ"" WHERE ""WhsCode"" = 'P44W'"));
                // The batch-and-bin row for FL-P44 drops from 20 to 17.
                Assert.Equal(17m, TestDatabase.Scalar(@"SELECT ""OnHandQty"" FROM ""OBBQ"" WHERE ""SnBMDAbs"" = 944103"));
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
        }

        /// The pick order opened from its view by its number, each item scanned and its step given the typed quantity (and batch), saved by the
        /// process workflow: the document it returns.
        private static string Picked(int pickOrder, params (string Code, int Qty, string Batch)[] picks)
        {
            // Registers a fresh token and keeps one client for the whole walk through the view.
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                // Returns the raw answer text whatever the status code, so a failing step shows up
                // through its body in Parsed.
                string Send(string route, string body) => client.PutAsync(route, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // Turns an answer that is not JSON into a test failure that shows the text,
                // instead of a bare parse exception.
                JObject Parsed(string answer) { try { return JObject.Parse(answer); } catch { throw new Xunit.Sdk.XunitException(answer); } }
                // Opens the pick order view's workflow and starts from the document bound to it.
                var doc = Parsed(client.GetAsync("api/workflows/PickOrderFromPickOrder?subMenuName=PFPickOrderSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                // Scanning the pick order number gives back the document with that order loaded,
                // which becomes the new state.
                doc = Parsed(Send("api/PickOrder/ScannerPickOrder", "{\"ScannerData\":{\"RawData\":\"" + pickOrder + "\"},\"BusinessItem\":" + doc + "}"));
                foreach (var (code, qty, batch) in picks)
                {
                    // Scanning an item code gives that item's pick step under DataBinding.Object;
                    // without it, the test fails with the raw answer.
                    var answer = Send("api/pickorders/scanner2", "{\"ScannerData\":{\"RawData\":\"" + code + "\"},\"BusinessItem\":" + doc + "}");
                    var item = Parsed(answer)["DataBinding"]?["Object"] ?? throw new Xunit.Sdk.XunitException(answer);
                    // Overwrites the step's Quantity with the typed amount, and its DistNumber
                    // only when a batch is given; First throws if the header lacks the property.
                    item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = qty;
                    if (batch != null) item["Header"].First(p => (string)p["Name"] == "DistNumber")["Value"] = batch;
                    // Sends the current document together with the filled step, and the returned
                    // document, now holding the pick, replaces doc for the next item.
                    doc = Parsed(Send("api/pickorders/processworkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
                }
                // The final document is returned as JSON text, ready to post as is.
                return doc.ToString();
            }
        }

        /// <summary>
        /// Posts under a newly registered token, not the one Picked used.
        /// </summary>
        private static HttpResponseMessage Post(string doc)
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.PostAsync("api/PickOrders", new StringContent(doc, Encoding.UTF8, "application/json")).Result;
        }

        private static void PostPickOrder(string token)
        {
            // Asks addnewmor to make a pick order from manufacturing order 9531 with an empty
            // DocEntry and the pick order transaction type; the answer's header carries the new
            // order's number as PickOrderDocEntry.
            var made = JObject.Parse(Send(HttpMethod.Put, "api/pickorders/addnewmor?morDocEntry=9531", "{\"WorkflowID\":\"gi-po-post\",\"Header\":[" + P("DocEntry", "") + "," +
                P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PickOrder) + "]}", token).Content.ReadAsStringAsync().Result);
            string pickOrder = (string)made["Header"].First(p => (string)p["Name"] == "PickOrderDocEntry")["Value"];
            // The manufacturing order has a single material line, so each scalar on this tail
            // reads that pick order line.
            string line = $@"FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = {pickOrder}";
            // The line plans the 4 of the material line, not the 1 planned for the order's
            // product.
            Assert.Equal(4m, TestDatabase.Scalar(@"SELECT ""U_PlannedQty"" " + line));
            // Kept as Scalar returns it and serialized as is into the posted LineNum.
            var lineNum = TestDatabase.Scalar(@"SELECT ""U_LineNum"" " + line);

            // Builds the post body for a given issue series: the pick order number, JESeries 1 and
            // remarks in the header, and one item line of 3 GI-PP-B from GIPP tied to the pick
            // order line and to manufacturing order 9531, with one batch sub-line of 3 from
            // GI-PP-L1. DoNotCreateGoodsIssue false asks for a goods issue.
            string Post(string series) => "{\"Header\":[" + P("DocEntry", pickOrder) + "," + P("Series", series) + "," + P("JESeries", "1") + "," + P("Remarks", "Line 2") + "," +
                P("DoNotCreateGoodsIssue", false) + "," + P("CompleteProductionIssue", false) + "],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[" +
                P("Itemcode", "GI-PP-B") + "," + P("WhsCode", "GIPP") + "," + P("Quantity", 3) + "," + P("LineNum", lineNum) + "," + P("MorDocEntry", 9531) + "," + P("MorDocNum", 9531) + "," +
                P("Substitutes", false) + "," + P("SubstituteSourceWMSLineNum", -1) + "],\"SubLines\":[{\"Properties\":[" + P("DistNumber", "GI-PP-L1") + "," + P("Quantity", 3) + "]}]}]}]}";

            // No issue series: the code's own refusal, nothing picked.
            Assert.Contains("User does not have set Issue series.", Send(HttpMethod.Post, "api/PickOrders", Post("0"), token).Content.ReadAsStringAsync().Result);
            // The refused post leaves the line's picked quantity at 0.
            Assert.Equal(0m, TestDatabase.Scalar(@"SELECT ""U_PickedQty"" " + line));

            // The picked batch is issued: a goods issue line for the pick order line, the batch's stock taken, the line booked as issued.
            var posted = Send(HttpMethod.Post, "api/PickOrders", Post("1"), token);
            // With series 1 the post answers 201 Created and names the production issue in its
            // body.
            Assert.Equal(HttpStatusCode.Created, posted.StatusCode);
            Assert.Contains("Production issue", posted.Content.ReadAsStringAsync().Result);
            // The newest goods issue, found by the highest OIGE DocEntry, has a line of 3 tied
            // back to the pick order line through U_PickOrderLineNum.
            Assert.Equal(3m, TestDatabase.Scalar($@"SELECT ""Quantity"" FROM ""IGE1"" WHERE ""ItemCode"" = 'GI-PP-B' AND ""U_PickOrderLineNum"" = {lineNum} AND ""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""OIGE"")"));
            // The batch drops from 5 to 2.
            Assert.Equal(2m, TestDatabase.Scalar(@"SELECT ""Quantity"" FROM ""OBTQ"" WHERE ""ItemCode"" = 'GI-PP-B'"));
            // The pick order line records the 3 as issued.
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""U_IssuedQty"" " + line));
            // The post adds no POR2 rows to this pick order.
            Assert.Equal(0L, TestDatabase.Scalar($@"SELECT COUNT(*) FROM ""@CT_PF_POR2"" WHERE ""DocEntry"" = {pickOrder}"));
        }
    }
}

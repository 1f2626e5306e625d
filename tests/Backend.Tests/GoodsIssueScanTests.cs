/*
 * Checks the goods issue routes over HTTP. It covers the pick-item scan that reads a GS1 code into
 * quantity, batch and bin, the scanner route that turns scanned items into issue lines, and
 * posting with a check point and a dimension query set for goods issues. Each test first deletes
 * and then seeds its own warehouse, items and stock so it can run again on the same database. The
 * JSON bodies are built by hand with P and sent through ServiceHost clients, and the checks read
 * the answer's header or the IGE1 and OBTQ rows that posting leaves. The posting test removes its
 * settings in finally.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A36's scan step (PUT api/goodsissue/pickitemscan), in once GoodsIssueController.ProcessItemWorkflow/.EditNone/.ScanSteps/.BatchSerialScan/.AddNewSubLine compile.</summary>
    public class GoodsIssueScanTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the database is ensured before every
        /// test's seed statements.
        /// </summary>
        public GoodsIssueScanTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// P writes one header property; the value goes through the JSON serializer, so strings are
        /// quoted and numbers stay numeric, e.g. P("Series", 60) gives
        /// {"Name":"Series","Value":60}.
        /// </summary>
        private static string P(string name, object value) => "{\"Name\":\"" + name + "\",\"Value\":" + Newtonsoft.Json.JsonConvert.SerializeObject(value) + "}";

        private static HttpResponseMessage Send(HttpMethod method, string url, string json)
        {
            // Each Send registers a new token and disposes its client after the request, so every
            // call is its own session.
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") }).Result;
        }

        /// <summary>
        /// The pick-item scan of a GS1 code for GI-B2 in GI2 takes quantity 5 and batch GI-L2 from
        /// the code and bin 9611 from the only bin holding that batch, and refuses an unknown batch
        /// by name. A storage unit inside another is then offered by its content.
        /// </summary>
        [Fact]
        public void A36_PickItemScanTakesQuantityBatchAndItsOnlyBinFromAGs1Code()
        {
            // The deletes come first so the inserts do not clash with rows an earlier run left;
            // batch 9611 sits in bin 9611 of GI2 with 7 on hand.
            TestDatabase.Execute(@"DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'GI2'; DELETE FROM ""OBIN"" WHERE ""AbsEntry"" = 9611; DELETE FROM ""OBBQ"" WHERE ""BinAbs"" = 9611;
                DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'GI-B2'; DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'GI-B2';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('GI2', 'Goods issue bins', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (9611, 'GI2-A1', 'GI2');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI-B2', 'Batch item in bins', 'Y');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (9611, 'GI-B2', 1, 'GI-L2');
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('GI-B2', 9611, 9611, 'GI2', 7);");
            // The raw code is ]C1, then AI 30 with 5, a GS1 group separator, then AI 10 with the
            // batch; under GS1 rules AI 30 is a count and AI 10 a batch, which is why 5 and the
            // batch come back. The item header carries only ItemCode and WhsCode.
            string Scan(string batch) => "{\"BusinessItem\":{\"Header\":[" + P("ItemCode", "GI-B2") + "," + P("WhsCode", "GI2") + "]},\"ScannerData\":{\"RawData\":" +
                Newtonsoft.Json.JsonConvert.SerializeObject("]C1305\u001d10" + batch) + "}}";

            var scanned = Send(HttpMethod.Put, "api/goodsissue/pickitemscan", Scan("GI-L2"));
            Assert.Equal(HttpStatusCode.OK, scanned.StatusCode);
            var header = JObject.Parse(scanned.Content.ReadAsStringAsync().Result)["Header"];
            JToken V(string name) => header.First(p => (string)p["Name"] == name)["Value"];
            // The quantity is the 5 from the code, not the 7 on hand in the bin.
            Assert.Equal(5, V("Quantity").Value<double>());
            Assert.Equal("GI-L2", V("DistNumber").Value<string>());
            // No bin was sent, so 9611 can only come from GI-L2's OBBQ row.
            Assert.Equal(9611, V("BinAbsEntry").Value<int>());

            // NO-SUCH has no OBTN row, and the message names the batch, the warehouse and the
            // item.
            var unknown = Send(HttpMethod.Put, "api/goodsissue/pickitemscan", Scan("NO-SUCH"));
            Assert.Contains("There is no such batch 'NO-SUCH' on warehouse 'GI2' for item 'GI-B2'", unknown.Content.ReadAsStringAsync().Result);

            // Unit GI-SU1 is open in GI2 with parent GI-SU0 and two plain item rows: 2 of GI-SU-A
            // and 1 of GI-SU-B.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'GI-SU1'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'GI-SU1';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"", ""U_Parent"") VALUES ('GI-SU1', 9612, 'GI-SU1', 'O', 'GI2', 'GI-SU0');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES
                    ('GI-SU1', 1, 'GI-SU-A', 2, 'IT', 'N', ''), ('GI-SU1', 2, 'GI-SU-B', 1, 'IT', 'N', '');");
            // A unit inside another is not taken whole: the partial-content view past its first two steps offers its rows.
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                // The scanner route gets the unit code with a document whose WorkflowID is gi-su
                // and whose WhsCode is GI2.
                var offered = JObject.Parse(client.PutAsync("api/goodsissue/scanner?scannerValue=GI-SU1", new StringContent("{\"WorkflowID\":\"gi-su\",\"Header\":[" + P("WhsCode", "GI2") + "]}",
                    System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                // Single requires that exactly one step comes back, named
                // addlicenseplatePartialContent.
                Assert.Equal("addlicenseplatePartialContent", (string)offered["Steps"].Single()["Name"]);
                // Each offered row reads as ItemCode|Quantity, giving GI-SU-A|2 and GI-SU-B|1 in
                // the unit's line order.
                Assert.Equal(new[] { "GI-SU-A|2", "GI-SU-B|1" }, offered.SelectToken("DataBinding.Object.Childs[0].Properties").Select(l => (string)l["Properties"].First(p => (string)p["Name"] == "ItemCode")["Value"] + "|" + (double)l["Properties"].First(p => (string)p["Name"] == "Quantity")["Value"]).ToArray());
            }
        }

        /// <summary>
        /// A plain item scanned without a quantity opens its step and becomes a line of 4. A GS1
        /// code with item, quantity 2 and batch is taken as a line straight away. The posted issue
        /// holds both lines and takes 2 from the batch's 3.
        /// </summary>
        [Fact]
        public void A36_ScannedItemsNotYetOnTheIssueBecomeItsLinesAndAreIssuedWithABatchScannedWithItsQuantity()
        {
            // GI-SB1's CodeBars 09990000096015 is the GTIN the scanned code below carries; it has
            // 3 of batch GI-L3 in GI3, and GI-S1 has 10 on hand.
            TestDatabase.Execute(@"DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'GI3'; DELETE FROM ""OITM"" WHERE ""ItemCode"" IN ('GI-S1', 'GI-SB1'); DELETE FROM ""OITW"" WHERE ""WhsCode"" = 'GI3';
                DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'GI-SB1'; DELETE FROM ""OBTQ"" WHERE ""ItemCode"" = 'GI-SB1';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GI3', 'Goods issue scans');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"", ""CodeBars"") VALUES ('GI-S1', 'Plain item', 'N', NULL), ('GI-SB1', 'Batch item', 'Y', '09990000096015');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GI-S1', 'GI3', 10), ('GI-SB1', 'GI3', 3);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (9631, 'GI-SB1', 1, 'GI-L3');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('GI-SB1', 1, 'GI3', 9631, 3);");
            // The document carries WhsCode GI3, the GoodsIssue transaction type and Series 60,
            // with one empty child collection for the lines.
            string doc = "{\"Header\":[" + P("WhsCode", "GI3") + "," + P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.GoodsIssue) + "," + P("Series", 60) + "],\"Childs\":[{\"Properties\":[]}]}";
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                JObject Put(string url, string body) => JObject.Parse(client.PutAsync(url, new StringContent(body, System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                string V(JToken props, string name) => (string)props.First(p => (string)p["Name"] == name)["Value"];
                // The plain item, scanned without a quantity, opens its issue-item step; the quantity entered there makes its line.
                var step = (JObject)Put("api/goodsissue/scanner?scannerValue=GI-S1", doc)["DataBinding"]["Object"];
                // WMSLineNum 0 is the number the plain item's line will take as the first line.
                Assert.Equal("GI-S1|0", V(step["Header"], "ItemCode") + "|" + V(step["Header"], "WMSLineNum"));
                step["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 4;
                // doc is replaced by the processworkflow answer, which now holds the GI-S1 line,
                // so the next scan sees it.
                doc = Put("api/goodsissue/processworkflow", "{\"BusinessItems\":[" + doc + "," + step + "]}").ToString();
                // The batch item's GS1 code brings its batch and quantity: it is taken as a line at once.
                var scanned = Put("api/goodsissue/scanner?scannerValue=" + System.Uri.EscapeDataString("]C10109990000096015302\u001d10GI-L3"), doc);
                // This scanner answer is the document itself with both lines, not a DataBinding
                // step.
                Assert.Equal(new[] { "GI-S1|4", "GI-SB1|2" }, scanned["Childs"][0]["Properties"].Select(l => V(l["Properties"], "ItemCode") + "|" + V(l["Properties"], "Quantity")));
                Assert.Equal(HttpStatusCode.Created, client.PostAsync("api/goodsissue", new StringContent(scanned.ToString(), System.Text.Encoding.UTF8, "application/json")).Result.StatusCode);
            }
            // Quantity prints with six decimals in the aggregate, hence 4.000000; only the newest
            // issue in GI3 is read, the one with the highest DocEntry.
            Assert.Equal("GI-S1|4.000000,GI-SB1|2.000000", TestDatabase.Scalar(@"SELECT string_agg(""ItemCode"" || '|' || ""Quantity"", ',' ORDER BY ""ItemCode"") FROM ""IGE1"" WHERE ""WhsCode"" = 'GI3' AND ""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""IGE1"" WHERE ""WhsCode"" = 'GI3')"));
            // GI-L3 had 3; 3 - 2 = 1 remains.
            Assert.Equal(1m, TestDatabase.Scalar(@"SELECT ""Quantity"" FROM ""OBTQ"" WHERE ""ItemCode"" = 'GI-SB1'"));
        }

        [Fact]
        public void A36_PostingAGoodsIssueRunsTheCheckPointAndDimensionsSetForGoodsIssues()
        {
            // ON CONFLICT ... DO UPDATE writes the settings whatever values a previous run left
            // under the same codes.
            TestDatabase.Execute(@"DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'GI5'; DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'GI-S5'; DELETE FROM ""OITW"" WHERE ""WhsCode"" = 'GI5'; DELETE FROM ""IGE1"" WHERE ""WhsCode"" = 'GI5';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GI5', 'Goods issue checks');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI-S5', 'Plain item', 'N');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GI-S5', 'GI5', 10);
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('ManagerCheckPointValidationEnabled', 'A36', 'true'), ('ManagerEnableDimensionsSQL', 'A36', 'true'),
                    ('CheckPoint_GoodsIssue_BeforeDocumentCompletion_Use', 'A36', 'true'), ('CheckPoint_GoodsIssue_BeforeDocumentCompletion_Compare', 'A36', 'OK'),
                    ('CheckPoint_GoodsIssue_BeforeDocumentCompletion_SQL', 'A36', 'SELECT CASE WHEN ''@Remarks'' = ''Closed'' THEN ''NO'' ELSE ''OK'' END, ''Goods issues are closed'''),
                    ('Dimensions_GoodsIssue_Dimension1', 'A36', 'SELECT ''GI5-D1''')
                    ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = EXCLUDED.""U_Value"";");
            // Remarks Closed is in the header from the start, so the issue built from this
            // document carries it to the first post.
            string doc = "{\"Header\":[" + P("WhsCode", "GI5") + "," + P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.GoodsIssue) + "," + P("Series", 60) + "," + P("Remarks", "Closed") + "],\"Childs\":[{\"Properties\":[]}]}";
            try
            {
                using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
                {
                    JObject Put(string url, string body) => JObject.Parse(client.PutAsync(url, new StringContent(body, System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                    HttpResponseMessage Post(JObject issue) => client.PostAsync("api/goodsissue", new StringContent(issue.ToString(), System.Text.Encoding.UTF8, "application/json")).Result;
                    // The scanner answer's step gets Quantity 4 and is taken with the document
                    // through processworkflow before posting.
                    var step = (JObject)Put("api/goodsissue/scanner?scannerValue=GI-S5", doc)["DataBinding"]["Object"];
                    step["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 4;
                    var issue = Put("api/goodsissue/processworkflow", "{\"BusinessItems\":[" + doc + "," + step + "]}");
                    // The goods issue's own check refuses it while its remarks say it is closed.
                    var refused = Post(issue);
                    // The reason phrase and the body are joined, so the message is found in either
                    // one.
                    Assert.Contains("Goods issues are closed", refused.ReasonPhrase + refused.Content.ReadAsStringAsync().Result);
                    // No IGE1 row in GI5 shows the refused post wrote nothing.
                    Assert.Equal(0L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""IGE1"" WHERE ""WhsCode"" = 'GI5'"));
                    // Only the remarks change between the refused post and the accepted one.
                    issue["Header"].First(p => (string)p["Name"] == "Remarks")["Value"] = "Open";
                    Assert.Equal(HttpStatusCode.Created, Post(issue).StatusCode);
                }
                // OcrCode holds GI5-D1, the value the Dimension1 query selects.
                Assert.Equal("GI-S5|4.000000|GI5-D1", TestDatabase.Scalar(@"SELECT string_agg(""ItemCode"" || '|' || ""Quantity"" || '|' || ""OcrCode"", ',') FROM ""IGE1"" WHERE ""WhsCode"" = 'GI5'"));
            }
            finally
            {
                // Only rows named A36 are deleted: the GoodsIssue check point and dimension codes
                // and ManagerEnableDimensionsSQL.
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Name"" = 'A36' AND (""Code"" LIKE 'CheckPoint_GoodsIssue_%' OR ""Code"" LIKE 'Dimensions_GoodsIssue_%' OR ""Code"" = 'ManagerEnableDimensionsSQL');");
            }
        }
    }
}

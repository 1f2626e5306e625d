/*
 * Exercises the goods receipt, goods receipt PO, customer return and supplier return endpoints of
 * the service end to end, over HTTP against a seeded database. Each test seeds its own rows with
 * TestDatabase.Execute, then drives the routes with JSON business items built as strings or
 * JObjects. Most flows chain calls: a workflow view or a document loaded from a base document is
 * sent to a scanner route, the returned item step is edited, and ProcessWorkflow folds it back
 * into the document. That document is then posted or drafted, and SQL read through
 * TestDatabase.Scalar checks the stored lines, stock and open quantities. The last test calls
 * SerializationTool directly, with no HTTP.
 */
using CylaLia.Base.Serialization;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Goods receipt against a purchase order (A18) and into storage units (A19).</summary>
    public class GoodsReceiptTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so this constructor runs
        /// TestDatabase.EnsureCreated before each one. A test never finds the database missing,
        /// whichever test runs first.
        /// </summary>
        public GoodsReceiptTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Registers a fresh session for every call and disposes the client once the response
        /// arrives, so successive calls share no session state. The default body is an empty
        /// business item (no header properties, no child collections). This suits routes that only
        /// need the query string or the route segment. The call blocks on Result and returns the
        /// raw response, leaving the status check to the caller.
        /// </summary>
        private static HttpResponseMessage Put(string route, string body = "{\"Header\":[],\"Childs\":[]}")
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.PutAsync(route, new StringContent(body, Encoding.UTF8, "application/json")).Result;
        }

        /// A token whose session has the terminal's barcode decoder, as the login sets it.
        private static string TokenWithDecoder()
        {
            // ServiceHost.RegisterWithScanner is what makes scanner routes usable. The scan tests
            // pass this token to ServiceHost.Client, and one client is often reused for several
            // calls so that every call runs in the same session.
            var token = ServiceHost.RegisterWithScanner();
            return token;
        }

        /// <summary>
        /// Reads the body once and asserts success, passing the body as the failure message, so a
        /// failing route shows the server's text rather than a bare false. It then returns the
        /// Properties array of the first child collection, which holds the document's lines.
        /// </summary>
        private static JArray Lines(HttpResponseMessage response)
        {
            // The body is read before the assertion because the assertion message needs it, and
            // the content stream is read only once here.
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, text);
            // Only the first child collection is taken. The casts and indexers throw if the
            // response has no Childs or an empty one, so a changed response shape fails loudly
            // here.
            return (JArray)JObject.Parse(text)["Childs"][0]["Properties"];
        }

        /// <summary>
        /// Looks up a line's property by Name and returns its Value as a string. First throws if
        /// the name is absent, so a missing property fails the test instead of comparing against
        /// null. Numeric values come back as their JSON text, which is why callers compare against
        /// "5" or parse with double.Parse.
        /// </summary>
        private static string Value(JToken line, string name) => (string)line["Properties"].First(p => (string)p["Name"] == name)["Value"];

        /// Two items, a warehouse and a vendor; a document of the given kind (POR for orders) with one open and one closed line.
        private static void Document(string kind, int docEntry)
        {
            TestDatabase.Execute($@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GR{docEntry}A', 'Item A'), ('GR{docEntry}B', 'Item B') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GR01', 'Receipt') ON CONFLICT DO NOTHING;
                INSERT INTO ""O{kind}"" (""DocEntry"", ""DocNum"", ""CardCode"", ""DocDueDate"") VALUES ({docEntry}, {docEntry}, 'V100', CURRENT_DATE);
                INSERT INTO ""{kind}1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Dscription"", ""Quantity"", ""OpenQty"", ""InvQty"", ""OpenInvQty"", ""WhsCode"")
                VALUES ({docEntry}, 0, 'GR{docEntry}A', 'Item A', 5, 5, 5, 5, 'GR01'), ({docEntry}, 1, 'GR{docEntry}B', 'Item B', 3, 0, 3, 0, 'GR01');");
        }

        [Fact]
        public void A18_OrderLinesWithOpenQuantityAreListedForTheReceipt()
        {
            // Seeds items GR9801A and GR9801B and order 9801 in warehouse GR01.
            Document("POR", 9801);
            var lines = Lines(Put("api/GoodsReceiptPO/GetDetailsDocFromPO?ordersIds=9801;abc"));
            Assert.Equal("GR9801A", Value(lines.Single(), "ItemCode"));
            // WMSOpenQty comes back as text, so it is parsed to double before being compared with
            // the order line's OpenQty of 5.
            Assert.Equal(5, double.Parse(Value(lines.Single(), "WMSOpenQty")));
        }

        [Fact]
        public void A18_AnOrderWithNoOpenLineLoadsWithoutLines()
        {
            Document("POR", 9802);
            // Only OpenQty is zeroed here; OpenInvQty stays 5. The listing therefore decides on
            // OpenQty alone.
            TestDatabase.Execute(@"UPDATE ""POR1"" SET ""OpenQty"" = 0 WHERE ""DocEntry"" = 9802;");
            Assert.Empty(Lines(Put("api/GoodsReceiptPO/GetDetailsDocFromPO?ordersIds=9802")));
        }

        /// <summary>
        /// An ordersIds value of -1 selects no order. The server answers 500 with the plain message
        /// as the whole body, compared exactly, so the message text and the status code are both
        /// part of the contract.
        /// </summary>
        [Fact]
        public void A18_WithoutAnOrderTheCodeAsksForOne()
        {
            var response = Put("api/GoodsReceiptPO/GetDetailsDocFromPO?ordersIds=-1");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("Must select at least one order", response.Content.ReadAsStringAsync().Result);
        }

        /// A18 posting: the received lines of two order lines make a goods receipt PO on the order; the stock comes in and the order line is served.
        [Fact]
        public void A18_TheReceiptIsPostedOnTheOrder()
        {
            Document("POR", 9821);
            TestDatabase.Execute(@"UPDATE ""POR1"" SET ""OpenQty"" = 3, ""OpenInvQty"" = 3 WHERE ""DocEntry"" = 9821 AND ""LineNum"" = 1;");
            // Builds one received line. The line's Quantity is repeated as the quantity of its
            // single sub-line. BaseDocEntry and BaseDocLineNum tie the line to the order line, and
            // WMSLineNum is the order line number plus one. For example, Line(1, "GR9821B", 2)
            // gives a line based on 9821/1 with WMSLineNum 2 and quantity 2.
            string Line(int lineNum, string item, int qty) => "{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"" + item + "\"},{\"Name\":\"WhsCode\",\"Value\":\"GR01\"},{\"Name\":\"UoM\",\"Value\":\"\"},"
                + "{\"Name\":\"BaseDocEntry\",\"Value\":9821},{\"Name\":\"BaseDocLineNum\",\"Value\":" + lineNum + "},{\"Name\":\"WMSLineNum\",\"Value\":" + (lineNum + 1) + "},{\"Name\":\"Quantity\",\"Value\":" + qty + "}],"
                + "\"SubLines\":[{\"Properties\":[{\"Name\":\"Quantity\",\"Value\":" + qty + "}]}]}";
            // Posts the whole receipt with the given series and returns the response text whatever
            // the status. The test can then match both the refusal and the success message.
            string Post(string series)
            {
                // The header names vendor V100, BaseDocumentType 22 and Remarks GR9821. The query
                // below finds the document by its Comments, 'Based On Purchase Order 9821 GR9821',
                // so the service prefixes the remarks with the base order's number.
                var body = "{\"Header\":[{\"Name\":\"UseDrafts\",\"Value\":false},{\"Name\":\"Series\",\"Value\":\"" + series + "\"},{\"Name\":\"CardCode\",\"Value\":\"V100\"},"
                    + "{\"Name\":\"TaxDate\",\"Value\":\"2026-12-13T00:00:00\"},{\"Name\":\"BaseDocumentType\",\"Value\":22},{\"Name\":\"Remarks\",\"Value\":\"GR9821\"}],"
                    + "\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" + Line(0, "GR9821A", 4) + "," + Line(1, "GR9821B", 2) + "]}]}";
                // Each post gets its own registered session. The refused post therefore leaves no
                // state behind for the posting one.
                using (var client = ServiceHost.Client(ServiceHost.Register()))
                    return client.PostAsync("api/GoodsReceiptPO", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }
            // An empty series is refused before anything is stored. This is why the following
            // query expects exactly the lines of one receipt.
            Assert.Contains("You must select Document Series", Post(""));
            // With series "1" the receipt is created, and the message carries the new document
            // number, matched by the digit pattern.
            Assert.Matches("Goods Receipt PO [0-9]+ successfully created", Post("1"));
            // string_agg, ordered by LineNum, joins item, integer quantity and base entry/line of
            // the stored PDN1 lines that carry BaseType 22. Each stored line must keep its own
            // order line: 4 of A from 9821/0 and 2 of B from 9821/1.
            Assert.Equal("GR9821A 4 9821/0;GR9821B 2 9821/1", TestDatabase.Scalar(@"SELECT string_agg(l.""ItemCode"" || ' ' || l.""Quantity""::int || ' ' || l.""BaseEntry"" || '/' || l.""BaseLine"", ';' ORDER BY l.""LineNum"")
                FROM ""PDN1"" l JOIN ""OPDN"" d ON d.""DocEntry"" = l.""DocEntry"" WHERE d.""Comments"" = 'Based On Purchase Order 9821 GR9821' AND l.""BaseType"" = 22"));
            // Stock comes in: GR9821A had no stock row in GR01 before this test, so OnHand equals
            // the received 4.
            Assert.Equal(4m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'GR9821A' AND ""WhsCode"" = 'GR01'")));
            // The order line is served by the receipt: OpenQty 5 minus the received 4 leaves 1.
            Assert.Equal(1m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT ""OpenQty"" FROM ""POR1"" WHERE ""DocEntry"" = 9821 AND ""LineNum"" = 0")));
        }

        /// A19 posting: a stored storage unit received on the order takes the received content and is registered on the new receipt.
        [Fact]
        public void A19_AStorageUnitReceivedOnTheOrderIsSaved()
        {
            Document("POR", 9831);
            // Stores unit GR-SU31 with status 'O' in GR01, holding 1 of GR9831A. DocEntry is taken
            // as the table's highest value plus one (or 1 when the table is empty), so the new row
            // does not collide with units stored by other tests.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"")
                VALUES ('GR-SU31', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), 'GR-SU31', '', 'O', 'GR01', 0, '');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"") VALUES ('GR-SU31', 0, 'GR9831A', 1, 'IT', 'N', '', 0);");
            // The line builder fixes the item, warehouse, item type 'IT' and base 9831/0 with
            // WMSLineNum 1, and takes the quantity and raw sub-line JSON as arguments. The same
            // shape serves the document line and the unit's line.
            string Line(int qty, string subLines) => "{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"GR9831A\"},{\"Name\":\"WhsCode\",\"Value\":\"GR01\"},{\"Name\":\"UoM\",\"Value\":\"\"},"
                + "{\"Name\":\"ItemType\",\"Value\":\"IT\"},{\"Name\":\"BaseDocEntry\",\"Value\":9831},{\"Name\":\"BaseDocLineNum\",\"Value\":0},{\"Name\":\"WMSLineNum\",\"Value\":1},"
                + "{\"Name\":\"Quantity\",\"Value\":" + qty + "}],\"SubLines\":[" + subLines + "]}";
            // The document's own line carries quantity 0 and no sub-lines. The received 3 sit only
            // on the LicensePlates entry for GR-SU31, which is sent with InDB false even though
            // the unit exists in the database.
            var body = "{\"Header\":[{\"Name\":\"UseDrafts\",\"Value\":false},{\"Name\":\"Series\",\"Value\":\"1\"},{\"Name\":\"CardCode\",\"Value\":\"V100\"},"
                + "{\"Name\":\"TaxDate\",\"Value\":\"2026-12-13T00:00:00\"},{\"Name\":\"BaseDocumentType\",\"Value\":22},{\"Name\":\"Remarks\",\"Value\":\"GR9831\"}],"
                + "\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" + Line(0, "") + "]}],\"LicensePlates\":[{\"Header\":[{\"Name\":\"SUCode\",\"Value\":\"GR-SU31\"},"
                + "{\"Name\":\"WhsCode\",\"Value\":\"GR01\"},{\"Name\":\"InDB\",\"Value\":false}],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" + Line(3, "{\"Properties\":[{\"Name\":\"Quantity\",\"Value\":3}]}") + "]}]}]}";
            // The post must succeed with the receipt message. The document number is then looked
            // up by the remarks suffix rather than parsed from the message.
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                Assert.Matches("Goods Receipt PO [0-9]+ successfully created", client.PostAsync("api/GoodsReceiptPO", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            // LIKE '%GR9831' finds the receipt whatever prefix the service puts before the
            // remarks.
            var docEntry = TestDatabase.Scalar(@"SELECT ""DocEntry"" FROM ""OPDN"" WHERE ""Comments"" LIKE '%GR9831'");
            // The stored quantity on base order 9831 is 3. This is the unit's content, since the
            // plain line was sent with 0.
            Assert.Equal(3m, System.Convert.ToDecimal(TestDatabase.Scalar($@"SELECT SUM(""Quantity"") FROM ""PDN1"" WHERE ""DocEntry"" = {docEntry} AND ""BaseEntry"" = 9831")));
            // The unit's content becomes exactly the received 3, not 1 plus 3. The stored line of
            // 1 is replaced rather than added to.
            Assert.Equal("GR9831A 3", TestDatabase.Scalar(@"SELECT string_agg(""U_ItemCode"" || ' ' || ""U_Quantity""::int, ';') FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'GR-SU31'"));
            // One registration row must link the new receipt (target type 20, this docEntry) to
            // unit GR-SU31 through the header table and its lines.
            Assert.Equal(1L, System.Convert.ToInt64(TestDatabase.Scalar($@"SELECT COUNT(*) FROM ""@CT_WMS_OIRG"" o JOIN ""@CT_WMS_IRG1"" l ON l.""Code"" = o.""Code""
                WHERE o.""U_TrgDocEnt"" = {docEntry} AND o.""U_TrgDocType"" = 20 AND l.""U_LplCode"" = 'GR-SU31'")));
        }

        /// A18 scan: a scanned order number loads the order's open lines; a scanned code that is neither an item nor a unit is refused.
        [Fact]
        public void A18_AScannedOrderIsLoadedAndAnUnknownCodeRefused()
        {
            // Seeds order 9811, whose only open line is GR9811A.
            Document("POR", 9811);
            // The decoder token is created once and shared by both scans through the local Scan
            // function.
            var token = TokenWithDecoder();
            // Sends the raw scanned text with a business item whose header holds only the
            // transaction, goods receipt PO. The enum is cast to int because the JSON is built by
            // hand.
            HttpResponseMessage Scan(string route, string raw)
            {
                using (var client = ServiceHost.Client(token))
                    return client.PutAsync(route, new StringContent("{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":"
                        + (int)CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO + "}]}}", Encoding.UTF8, "application/json")).Result;
            }
            // The order-number route reads "9811" as the order, and its single open line comes
            // back. The closed line GR9811B is left out, as in the listing test.
            Assert.Equal("GR9811A", Value(Lines(Scan("api/GoodsReceiptPO/Scanner/ScannerPurchaseOrder", "9811")).Single(), "ItemCode"));
            // The general scanner route refuses a code that matches nothing. The body is compared
            // with the JSON string literal, quotes included, so this route serializes the message
            // as JSON.
            Assert.Equal("\"Invalid barcode\"", Scan("api/GoodsReceiptPO/Scanner", "GR-NOSUCH").Content.ReadAsStringAsync().Result);
        }

        /// A18 without an order: the new receipt the workflow gives takes a scanned item's step with its quantity (the view gives BaseDocumentType 0, which the step casts to int); A19's wizard opens on it.
        [Fact]
        public void A18_ANewReceiptTakesAScannedItem()
        {
            // A plain item and warehouse GR01, with no order. The receipt is built from the
            // workflow view alone.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GR-NEW1', 'Plain') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GR01', 'Receipt') ON CONFLICT DO NOTHING;");
            // One client and one session serve the whole chain: view, scan, ProcessWorkflow and
            // the storage unit wizard.
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                // Returns the body text whatever the status. Each step's answer is parsed by the
                // caller, so a failed step shows up as a parse or lookup error.
                string Send(string route, string body) => client.PutAsync(route, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // The NewGRPO workflow returns a view whose DataBinding.Object is the empty
                // receipt. The warehouse is then added to its header because the view does not
                // name one.
                var doc = JObject.Parse(client.GetAsync("api/workflows/NewGRPO?subMenuName=GoodsReceiptPOSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "WhsCode", Value = "GR01" }));
                // The scan returns the item step as DataBinding.Object. Its header holds a
                // Quantity property, which the test fills in.
                var item = JObject.Parse(Send("api/GoodsReceiptPO/Scanner", "{\"ScannerData\":{\"RawData\":\"GR-NEW1\"},\"BusinessItem\":" + doc + "}"))["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 2;
                // ProcessWorkflow takes the document and the filled step as a pair and returns the
                // updated document itself, not wrapped in DataBinding. That is why the result is
                // read directly as doc.
                doc = JObject.Parse(Send("api/GoodsReceiptPO/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
                // Exactly one line is expected, with item GR-NEW1 and quantity 2; Single fails if
                // the step added more than one line.
                Assert.Equal(new[] { "GR-NEW1", "2" }, new[] { "ItemCode", "Quantity" }.Select(n => Value(doc["Childs"][0]["Properties"].Single(), n)).ToArray());
                // A19: the storage unit wizard opens on the receipt's lines of its warehouse.
                Assert.Equal("SUWIZARD", (string)JObject.Parse(Send("api/su/newsu?selectedOption=1", doc.ToString()))["Uid"]);
            }
        }

        /// A18/A19 on a loaded order: the item GetDetailsDocFromPO returns for the view's receipt is sent on as each route returns it (its lines carry UoM, Quantity,
        /// OpenQuantity, the order line and DisplayQty; its header the vendor): a scanned item's step with its quantity, the receipt posted on the order line; the SU wizard's routes.
        [Fact]
        public void A18_A19_AnOrderLoadedOnTheViewsReceiptGoesIntoUnitsAndIsPosted()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('RCP-PEN', 'Pen'), ('RCP-INK', 'Ink');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RCW1', 'Receipt') ON CONFLICT DO NOTHING;
                INSERT INTO ""OPOR"" (""DocEntry"", ""DocNum"", ""CardCode"", ""DocDueDate"") VALUES (4410, 74410, 'S-ACME', CURRENT_DATE);
                INSERT INTO ""POR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Dscription"", ""Quantity"", ""OpenQty"", ""InvQty"", ""OpenInvQty"", ""WhsCode"")
                VALUES (4410, 0, 'RCP-PEN', 'Pen', 12, 12, 12, 12, 'RCW1'), (4410, 1, 'RCP-INK', 'Ink', 7, 7, 7, 7, 'RCW1');
                INSERT INTO ""NNM1"" (""Series"", ""ObjectCode"", ""SeriesName"") VALUES (2001, '20', 'GRPO');");
            // All calls run in one decoder session, and each route is fed the document or item the
            // previous route returned.
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                // Takes any object and sends its ToString, so JObject and JToken bodies are
                // serialized as their JSON text.
                string Send(string route, object body) => client.PutAsync(route, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // The view comes from the NewGRPO workflow. GetDetailsDocFromPO then loads order
                // 4410 into that view's receipt.
                var view = JObject.Parse(client.GetAsync("api/workflows/NewGRPO?subMenuName=GoodsReceiptPOSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                var doc = JObject.Parse(Send("api/GoodsReceiptPO/GetDetailsDocFromPO?ordersIds=4410", view));
                // A19 on the loaded order, in the warehouse the user picks: a new unit; the wizard on the order's lines, one unit of 4 RCP-PEN, finished onto the receipt.
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "WhsCode", Value = "RCW1" }));
                // AddNewItemSU with item and warehouse in the query string returns the document
                // with exactly one entry in LicensePlates. Only that count is checked; the
                // returned document is not kept.
                Assert.Single(JObject.Parse(Send("api/GoodsReceiptPO/AddNewItemSU?itemCode=RCP-PEN&whsCode=RCW1", doc))["LicensePlates"]);
                // selectedOption=1 opens the wizard on the receipt's lines. Its first child
                // collection lists the order's lines, from which the test keeps only RCP-PEN.
                var wizard = JObject.Parse(Send("api/su/newsu?selectedOption=1", doc))["DataBinding"]["Object"];
                var picked = wizard["Childs"][0]["Properties"].Single(l => Value(l, "ItemCode") == "RCP-PEN");
                picked["Properties"].First(p => (string)p["Name"] == "Quantity")["Value"] = 4;
                // Replacing the wizard's lines with the single picked line, and setting SUCount to
                // 1, asks for one unit of 4 RCP-PEN.
                wizard["Childs"][0]["Properties"] = new JArray(picked);
                wizard["Header"].First(p => (string)p["Name"] == "SUCount")["Value"] = 1;
                // Execute returns the created units under LicensePlates. The first unit's SUCode
                // is read after FromGRPOFinish.
                var units = JObject.Parse(Send("api/su/SUWizard/Execute", wizard));
                // FromGRPOFinish takes the receipt and the wizard result as a pair. The finished
                // document is only checked here; the later posting is built from doc, so the
                // receipt posted below carries the INK line.
                var finished = JObject.Parse(Send("api/su/SUWizard/FromGRPOFinish", "{\"BusinessItems\":[" + doc + "," + units + "]}"));
                var unit = (string)units["LicensePlates"][0]["Header"].First(p => (string)p["Name"] == "SUCode")["Value"];
                // On the finished receipt the unit appears as a line of its own, whose ItemCode is
                // the unit code and whose UoM is "STU".
                Assert.Contains(finished["Childs"][0]["Properties"], l => Value(l, "ItemCode") == unit && Value(l, "UoM") == "STU");
                // The unit is stored with its content: joining the unit header to its lines by
                // Code gives exactly 4 RCP-PEN.
                Assert.Equal("RCP-PEN 4", TestDatabase.Scalar($@"SELECT string_agg(T1.""U_ItemCode"" || ' ' || T1.""U_Quantity""::int, ';') FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""U_Code"" = '{unit}'"));

                // A18 on the same order: RCP-INK scanned, its step given 5, posted with the series the user picks (Save, not as a draft).
                var item = JObject.Parse(Send("api/GoodsReceiptPO/Scanner", "{\"ScannerData\":{\"RawData\":\"RCP-INK\"},\"BusinessItem\":" + doc + "}"))["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 5;
                var taken = JObject.Parse(Send("api/GoodsReceiptPO/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
                // The series is set after ProcessWorkflow, on the document it returned, so the
                // step does not overwrite it.
                taken["Header"].First(p => (string)p["Name"] == "Series")["Value"] = 2001;
                var posted = client.PostAsync("api/GoodsReceiptPO", new StringContent(taken.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                Assert.Matches("Goods Receipt PO [0-9]+ successfully created", posted);
                // The stored line joins vendor, item, quantity, base entry/line and base type. It
                // must read S-ACME, RCP-INK, 5 from 4410/1 with base type 22, found through the
                // chosen series 2001.
                Assert.Equal("S-ACME RCP-INK 5 4410/1 22", TestDatabase.Scalar(@"SELECT d.""CardCode"" || ' ' || l.""ItemCode"" || ' ' || l.""Quantity""::int || ' ' || l.""BaseEntry"" || '/' || l.""BaseLine"" || ' ' || l.""BaseType""
                    FROM ""PDN1"" l JOIN ""OPDN"" d ON d.""DocEntry"" = l.""DocEntry"" WHERE d.""Series"" = 2001"));
                Assert.Equal(2m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT ""OpenQty"" FROM ""POR1"" WHERE ""DocEntry"" = 4410 AND ""LineNum"" = 1")));
            }
        }

        /// A19 on a loaded order, each route fed the item the previous one returned: the wizard's three units of 10 BOLT, then a new unit
        /// opened on the receipt (AddNewItemSU) and 20 NUT scanned into it, its area closed; the receipt posts both on the order and the new unit
        /// is stored with its NUT.
        [Fact]
        public void A19_TheWizardsUnitsAndANewUnitFilledOnTheReceiptArePosted()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A44-BOLT', 'Bolt'), ('A44-NUT', 'Nut');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A44W', 'Receipt');
                INSERT INTO ""OPOR"" (""DocEntry"", ""DocNum"", ""CardCode"", ""DocDueDate"") VALUES (4451, 4451, 'S-A44', CURRENT_DATE);
                INSERT INTO ""POR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Dscription"", ""Quantity"", ""OpenQty"", ""InvQty"", ""OpenInvQty"", ""WhsCode"")
                VALUES (4451, 0, 'A44-BOLT', 'Bolt', 40, 40, 40, 40, 'A44W'), (4451, 1, 'A44-NUT', 'Nut', 25, 25, 25, 25, 'A44W');
                INSERT INTO ""NNM1"" (""Series"", ""ObjectCode"", ""SeriesName"") VALUES (4452, '20', 'GRPO A44');");
            // One decoder session carries the whole chain, and each step's result replaces doc, so
            // every route sees the previous route's changes.
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                // Parses every answer. A body that is not JSON, such as an error message, is
                // rethrown as a test failure naming the route and quoting the body, so the failing
                // step is identified.
                JObject Send(string route, object body)
                {
                    var answer = client.PutAsync(route, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                    try { return JObject.Parse(answer); } catch { throw new Xunit.Sdk.XunitException(route + ": " + answer); }
                }
                // Returns the header property entry itself rather than its value, so callers can
                // assign its Value in place.
                JToken Prop(JToken item, string name) => item["Header"].First(p => (string)p["Name"] == name);
                // This chain starts from the PurchaseOrderGRPO workflow view instead of NewGRPO.
                var view = JObject.Parse(client.GetAsync("api/workflows/PurchaseOrderGRPO?subMenuName=GoodsReceiptPOSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                var doc = Send("api/GoodsReceiptPO/GetDetailsDocFromPO?ordersIds=4451", view);
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "WhsCode", Value = "A44W" }));
                // The wizard opens on the loaded receipt once the header names warehouse A44W.
                var wizard = Send("api/su/newsu?selectedOption=1", doc)["DataBinding"]["Object"];
                var bolt = wizard["Childs"][0]["Properties"].Single(l => Value(l, "ItemCode") == "A44-BOLT");
                bolt["Properties"].First(p => (string)p["Name"] == "Quantity")["Value"] = 10;
                wizard["Childs"][0]["Properties"] = new JArray(bolt);
                // One BOLT line of 10 with SUCount 3 yields three units of 10 each, 30 BOLT in
                // all, the figure the PDN1 check expects.
                Prop(wizard, "SUCount")["Value"] = 3;
                // Execute's result is passed straight into FromGRPOFinish together with the
                // receipt. The finished receipt becomes doc, so the three units stay on it for the
                // rest of the chain.
                doc = Send("api/su/SUWizard/FromGRPOFinish", "{\"BusinessItems\":[" + doc + "," + Send("api/su/SUWizard/Execute", wizard) + "]}");

                // Adds a fresh unit for NUT in A44W. The new unit is the last LicensePlates entry,
                // which is why Last is read for its code.
                doc = Send("api/GoodsReceiptPO/AddNewItemSU?itemCode=A44-NUT&whsCode=A44W", doc);
                var unit = (string)doc["LicensePlates"].Last["Header"].First(p => (string)p["Name"] == "SUCode")["Value"];
                // Scanning NUT on the receipt that holds the open unit gives the item step. The 20
                // set below must end up inside that unit.
                var item = Send("api/GoodsReceiptPO/Scanner", "{\"ScannerData\":{\"RawData\":\"A44-NUT\"},\"BusinessItem\":" + doc + "}")["DataBinding"]["Object"];
                Prop(item, "Quantity")["Value"] = 20;
                doc = Send("api/GoodsReceiptPO/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}");
                // CloseArea is sent the whole document after the NUT is taken. The posting below
                // works on what it returns.
                doc = Send("api/GoodsReceiptPO/CloseArea", doc);
                Prop(doc, "Series")["Value"] = 4452;
                var response = client.PostAsync("api/GoodsReceiptPO", new StringContent(doc.ToString(), Encoding.UTF8, "application/json")).Result;
                // A successful post answers 201 Created, and the body carries the created message
                // with the document number.
                Assert.Equal(HttpStatusCode.Created, response.StatusCode);
                Assert.Matches("Goods Receipt PO [0-9]+ successfully created", response.Content.ReadAsStringAsync().Result);
                // The wizard's three units and the later one each take their own SSCC, each with a valid check digit.
                var ssccs = ((string)TestDatabase.Scalar(@"SELECT string_agg(""U_SSCC"", ';') FROM ""@CT_WMS_OSTU"" WHERE ""U_WhsCode"" = 'A44W'")).Split(';');
                // A code counts only if it has 18 characters and its last digit equals
                // SSCCTools.CheckDigit of the first 17; s[17] - '0' turns that digit character
                // into its number. Distinct makes duplicates count once, so 4 means four different
                // valid codes.
                Assert.Equal(4, ssccs.Distinct().Count(s => s.Length == 18 && CylaLia.Base.Tools.SSCC.SSCCTools.CheckDigit(s.Substring(0, 17)) == s[17] - '0'));
                // Ordered by item code, the stored lines must be 30 BOLT from 4451/0 (the three
                // units of 10) and 20 NUT from 4451/1.
                Assert.Equal("A44-BOLT 30 4451/0;A44-NUT 20 4451/1", TestDatabase.Scalar(@"SELECT string_agg(l.""ItemCode"" || ' ' || l.""Quantity""::int || ' ' || l.""BaseEntry"" || '/' || l.""BaseLine"", ';' ORDER BY l.""ItemCode"")
                    FROM ""PDN1"" l JOIN ""OPDN"" d ON d.""DocEntry"" = l.""DocEntry"" WHERE d.""Series"" = 4452 AND l.""BaseType"" = 22"));
                // The NUT unit is looked up by the code read before posting. It must hold exactly
                // 20 A44-NUT.
                Assert.Equal("A44-NUT 20", TestDatabase.Scalar($@"SELECT string_agg(T1.""U_ItemCode"" || ' ' || T1.""U_Quantity""::int, ';') FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""U_Code"" = '{unit}'"));
            }
        }

        /// A19: the SU wizard opened on a receipt with a default bin keeps that bin, so its units go into it.
        [Fact]
        public void A19_TheWizardOnAReceiptWithADefaultBinPutsItsUnitsIntoThatBin()
        {
            // Warehouse A19B has BinActivat 'Y' and bin 9191 coded A19B-R1. Order 9190 has one
            // open line of 6 in that warehouse.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A19-DB', 'Default bin item') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A19B', 'Bins', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (9191, 'A19B-R1', 'A19B') ON CONFLICT DO NOTHING;
                INSERT INTO ""OPOR"" (""DocEntry"", ""DocNum"", ""CardCode"", ""DocDueDate"") VALUES (9190, 9190, 'S-A19', CURRENT_DATE);
                INSERT INTO ""POR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Dscription"", ""Quantity"", ""OpenQty"", ""InvQty"", ""OpenInvQty"", ""WhsCode"")
                VALUES (9190, 0, 'A19-DB', 'Default bin item', 6, 6, 6, 6, 'A19B');");
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                // This Send parses every answer directly, without the wrapper of the previous
                // test, so a non-JSON answer fails with the parser's own exception.
                JObject Send(string route, object body) => JObject.Parse(client.PutAsync(route, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                JToken Prop(JToken item, string name) => item["Header"].First(p => (string)p["Name"] == name);
                var view = JObject.Parse(client.GetAsync("api/workflows/PurchaseOrderGRPO?subMenuName=GoodsReceiptPOSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                var doc = Send("api/GoodsReceiptPO/GetDetailsDocFromPO?ordersIds=9190", view);
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "WhsCode", Value = "A19B" }));
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "DefaultBinCode", Value = "A19B-R1" }));
                // The wizard is opened through CreateNewSUINSUWitchCreatorSU with the transaction
                // type and option named in the query string. The receipt's DefaultBinCode is what
                // should reach the units.
                var wizard = Send("api/su/CreateNewSUINSUWitchCreatorSU?transactionType=itWMS_TR_GRPO&selectedOption=1", doc)["DataBinding"]["Object"];
                Prop(wizard, "SUCount")["Value"] = 1;
                var units = Send("api/su/SUWizard/Execute", wizard);
                // The single created unit must carry BinCode A19B-R1, taken over from the
                // receipt's DefaultBinCode header.
                Assert.Equal("A19B-R1", (string)Prop(units["LicensePlates"].Single(), "BinCode")["Value"]);
            }
        }

        /// <summary>
        /// Checks when automatic storage units are enabled, with the skip-details setting turned
        /// on.
        /// </summary>
        [Fact]
        public void A19_AutomaticStorageUnitsNeedTheSettingAWarehouseAndABinWhereBinsAreManaged()
        {
            // GR02 does not manage bins, while GR03 does. The setting row is upserted to 'Y' so
            // the check starts from the same value however the table was left before.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('GR02', 'No bins', 'N'), ('GR03', 'Bins', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('GRPOSkipStorageUnitDetails', 'GRPOSkipStorageUnitDetails', 'Y') ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'Y';");
            // checkautosu reads the warehouse and bin from the body's UserFields and answers with
            // an AutoSUEnabled header property, cast to bool here.
            bool AutoSU(string userFields) =>
                (bool)JObject.Parse(Put("api/GoodsReceiptPO/checkautosu", "{\"Header\":[],\"UserFields\":[" + userFields + "]}").Content.ReadAsStringAsync().Result)["Header"].First(p => (string)p["Name"] == "AutoSUEnabled")["Value"];
            // The four cases: a warehouse without bins is enough; a bin-managed warehouse alone is
            // not; the same warehouse with a bin entry (5) is enabled; and no user fields at all
            // is disabled.
            Assert.True(AutoSU("{\"Name\":\"CTSPWhsCode\",\"Value\":\"GR02\"}"));
            Assert.False(AutoSU("{\"Name\":\"CTSPWhsCode\",\"Value\":\"GR03\"}"));
            Assert.True(AutoSU("{\"Name\":\"CTSPWhsCode\",\"Value\":\"GR03\"},{\"Name\":\"CTSPBinAbsEntry\",\"Value\":5}"));
            Assert.False(AutoSU(""));
        }

        /// A20 scan: an item scanned that is on several lines of the receipt asks which line to take.
        [Fact]
        public void A20_AnItemOnSeveralLinesAsksForTheLine()
        {
            // Only the item is seeded. The two lines differ by warehouse (GRN1, GRN2) and
            // WMSLineNum (1, 2).
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GRN-S2', 'Plain') ON CONFLICT DO NOTHING;");
            string Line(int n) => "{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"GRN-S2\"},{\"Name\":\"WhsCode\",\"Value\":\"GRN" + n + "\"},{\"Name\":\"WMSLineNum\",\"Value\":" + n + "}]}";
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                // The scan goes to the goods receipt route (no base document). The document in the
                // request already holds both lines of GRN-S2.
                var text = client.PutAsync("api/GoodsReceipt/Scanner", new StringContent("{\"ScannerData\":{\"RawData\":\"GRN-S2\"},\"BusinessItem\":{\"Header\":[],\"Childs\":[{\"Id\":\"Items\",\"Properties\":["
                    + Line(1) + "," + Line(2) + "]}]}}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // The answer carries an Options header property whose value lists one entry per
                // candidate line.
                var options = JObject.Parse(text)["Header"].First(p => (string)p["Name"] == "Options")["Value"];
                Assert.Equal(new[] { "1", "2" }, options.Select(o => (string)o["Header"][0]["Value"]).ToArray());
            }
        }

        /// A20: a received batch goes onto its line as a sub-line; a second scan of it adds to that sub-line.
        [Fact]
        public void A20_ReceivedBatchesAreAddedToTheLineOfTheReceiptWithoutBaseDocument()
        {
            // GRN-B is batch-managed (ManBtchNum 'Y') and GRN1 is the receiving warehouse.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GRN-B', 'Batch item', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GRN1', 'In') ON CONFLICT DO NOTHING;");
            // A batch item step: type "BN", no bins, catch weight 0, and the given quantity and
            // batch number, all for WMSLineNum 0.
            string Item(string batch, double qty) => "{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"GRN-B\"},{\"Name\":\"WhsCode\",\"Value\":\"GRN1\"},{\"Name\":\"WMSLineNum\",\"Value\":0},"
                + "{\"Name\":\"Type\",\"Value\":\"BN\"},{\"Name\":\"BinEnabled\",\"Value\":false},{\"Name\":\"QuantityCatchWeight\",\"Value\":0},{\"Name\":\"Quantity\",\"Value\":" + qty + "},{\"Name\":\"DistNumber\",\"Value\":\"" + batch + "\"}]}";
            // A goods receipt with warehouse GRN1 and an empty Items collection, so the first step
            // must create the line.
            string doc = "{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":" + (int)CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt + "},{\"Name\":\"WhsCode\",\"Value\":\"GRN1\"}],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[]}]}";
            // The first step receives 3 of batch GRN-B1. Its answer is the updated document, kept
            // as raw text and sent back as the first business item of the next step.
            var first = Put("api/GoodsReceipt/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + Item("GRN-B1", 3) + "]}");
            var placeholder = first.Content.ReadAsStringAsync().Result;
            Assert.True(first.IsSuccessStatusCode, placeholder);
            // The second step receives 2 more of the same batch on the document returned above.
            var line = Lines(Put("api/GoodsReceipt/ProcessWorkflow", "{\"BusinessItems\":[" + placeholder + "," + Item("GRN-B1", 2) + "]}")).Single();
            // The two receipts of the same batch merge: the line holds 3 + 2 = 5.
            Assert.Equal(5, double.Parse(Value(line, "Quantity")));
            // There is still exactly one sub-line, also at 5, so the repeated batch is added to
            // its sub-line rather than opening a second one.
            Assert.Equal("5", Value(line["SubLines"].Single(), "Quantity"));
        }

        /// A20: the item step a scanned item opens, filled with its quantity only, is taken onto the receipt (the view gives QuantityCatchWeight 0).
        [Fact]
        public void A20_AScannedItemsStepIsTakenWithItsQuantity()
        {
            // A plain item and warehouse GRN1. The header-only document comes from
            // ServiceHost.Header.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GRN-I1', 'Plain') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GRN1', 'In') ON CONFLICT DO NOTHING;");
            // ServiceHost.Header builds the document text from (name, value) pairs, here the goods
            // receipt transaction and warehouse GRN1.
            var doc = ServiceHost.Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt), ("WhsCode", "GRN1"));
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                // The scan returns the item step as DataBinding.Object. Only its Quantity is
                // filled in before it is taken.
                var item = JObject.Parse(client.PutAsync("api/GoodsReceipt/Scanner", new StringContent("{\"ScannerData\":{\"RawData\":\"GRN-I1\"},\"BusinessItem\":" + doc + "}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 3;
                // The header-only document and the step go to ProcessWorkflow as a pair. Lines
                // asserts success and returns the single resulting line.
                var line = Lines(client.PutAsync("api/GoodsReceipt/ProcessWorkflow", new StringContent("{\"BusinessItems\":[" + doc + "," + item + "]}", Encoding.UTF8, "application/json")).Result).Single();
                Assert.Equal(new[] { "GRN-I1", "3" }, new[] { Value(line, "ItemCode"), Value(line, "Quantity") });
            }
        }

        /// A20: a receipt without base document takes scanned batches only with a batch number and a quantity.
        [Fact]
        public void A20_AReceivedItemNeedsABatchNumberAndAQuantity()
        {
            // The same batch item and warehouse as the batch merge test, both seeded with ON
            // CONFLICT DO NOTHING so either test may run first.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GRN-B', 'Batch item', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GRN1', 'In') ON CONFLICT DO NOTHING;");
            // The document holds one GRN-B line at quantity 0 for WMSLineNum 0. The step names the
            // batch and quantity, and the answer text is returned whatever the status.
            string Receive(string batch, double qty) => Put("api/GoodsReceipt/ProcessWorkflow", "{\"BusinessItems\":[{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":" + (int)CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt
                + "}],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"GRN-B\"},{\"Name\":\"WhsCode\",\"Value\":\"GRN1\"},{\"Name\":\"WMSLineNum\",\"Value\":0},{\"Name\":\"Quantity\",\"Value\":0}]}]}]},"
                + "{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"GRN-B\"},{\"Name\":\"WhsCode\",\"Value\":\"GRN1\"},{\"Name\":\"WMSLineNum\",\"Value\":0},{\"Name\":\"Type\",\"Value\":\"BN\"},"
                + "{\"Name\":\"BinEnabled\",\"Value\":false},{\"Name\":\"Quantity\",\"Value\":" + qty + "},{\"Name\":\"DistNumber\",\"Value\":\"" + batch + "\"}]}]}").Content.ReadAsStringAsync().Result;
            // The empty batch is refused with the DistNumber message; the quantity 1 is valid, so
            // only the batch fails.
            Assert.Contains("DistNumber cannot be empty", Receive("", 1));
            // A valid batch with quantity 0 is refused with the quantity message, so only the
            // quantity fails.
            Assert.Contains("Quantity must be greater than zero", Receive("GRN-B1", 0));
        }

        /// A20 posting: the receipt without base document is added with its lines and the stock comes in; an unknown item is refused.
        [Fact]
        public void A20_TheReceiptIsPostedAndTheStockComesIn()
        {
            // Two plain items in GRN1. There are no ON CONFLICT clauses, so these item codes
            // belong to this test alone.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GRN20A', 'Plain A'), ('GRN20B', 'Plain B');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GRN1', 'In') ON CONFLICT DO NOTHING;");
            // Each line carries its quantity twice, on the line and on its single sub-line. There
            // are no base document fields, as the receipt has none.
            string Line(string item, int qty) => "{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"" + item + "\"},{\"Name\":\"WhsCode\",\"Value\":\"GRN1\"},{\"Name\":\"UoM\",\"Value\":\"\"},"
                + "{\"Name\":\"Quantity\",\"Value\":" + qty + "}],\"SubLines\":[{\"Properties\":[{\"Name\":\"Quantity\",\"Value\":" + qty + "}]}]}";
            // Posts a receipt with series "1" and remarks GRN20 to api/GoodsReceipt, and returns
            // the response text whatever the status.
            string Post(params string[] lines)
            {
                var body = "{\"Header\":[{\"Name\":\"UseDrafts\",\"Value\":false},{\"Name\":\"Series\",\"Value\":\"1\"},{\"Name\":\"Remarks\",\"Value\":\"GRN20\"}],"
                    + "\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" + string.Join(",", lines) + "]}]}";
                using (var client = ServiceHost.Client(ServiceHost.Register()))
                    return client.PostAsync("api/GoodsReceipt", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }
            // GRN20X was never seeded, and posting it is refused with the inactive-item message
            // naming it.
            Assert.Contains("Item GRN20X is inactive", Post(Line("GRN20X", 1)));
            // The valid receipt holds two lines. The refused post stored nothing, so the check
            // below sees this receipt alone.
            Assert.Matches("Goods Receipt [0-9]+ successfully created", Post(Line("GRN20A", 3), Line("GRN20B", 2)));
            // The receipt is found by Comments 'GRN20', the remarks sent with no prefix. Its
            // lines, ordered by item code, must be 3 GRN20A and 2 GRN20B.
            Assert.Equal("GRN20A 3;GRN20B 2", TestDatabase.Scalar(@"SELECT STRING_AGG(l.""ItemCode"" || ' ' || CAST(l.""Quantity"" AS int), ';' ORDER BY l.""ItemCode"") FROM ""IGN1"" l JOIN ""OIGN"" d ON d.""DocEntry"" = l.""DocEntry"" WHERE d.""Comments"" = 'GRN20'"));
            // GRN20A had no stock in GRN1 before, so OnHand equals the received 3.
            Assert.Equal(3m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'GRN20A' AND ""WhsCode"" = 'GRN1'")));
        }

        /// A20 from the view: a new receipt without base document, a plain item and a batch scanned and taken through their item steps, is posted with the returned document (the view gives UseDrafts false).
        [Fact]
        public void A20_ANewReceiptFromTheViewIsPostedWithItsScannedItems()
        {
            // Soap is a plain item (ManBtchNum 'N') and oil a batch item ('Y'), both received into
            // R2W1.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('R2G-SOAP', 'Soap', 'N'), ('R2G-OIL', 'Oil', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('R2W1', 'In') ON CONFLICT DO NOTHING;");
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                string Send(string route, string body) => client.PutAsync(route, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // The NewGoodsReceipt workflow view gives the empty receipt, and the test adds the
                // warehouse to its header.
                var doc = JObject.Parse(client.GetAsync("api/workflows/NewGoodsReceipt?subMenuName=GoodsReceiptSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "WhsCode", Value = "R2W1" }));
                // Each tuple is an item code, a quantity and a batch number, with null for the
                // plain item. 2.5 checks that fractional quantities survive the whole chain.
                foreach (var (code, qty, batch) in new[] { ("R2G-SOAP", 3.0, null), ("R2G-OIL", 2.5, "OIL-R2A") })
                {
                    // Each scan is sent the document returned by the previous step, so the oil
                    // step sees the soap line already on it.
                    var answer = Send("api/GoodsReceipt/Scanner", "{\"ScannerData\":{\"RawData\":\"" + code + "\"},\"BusinessItem\":" + doc + "}");
                    var item = JObject.Parse(answer)["DataBinding"]["Object"];
                    item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = qty;
                    // Only the batch item's step gets a DistNumber. The plain item's step is sent
                    // without one.
                    if (batch != null) item["Header"].First(p => (string)p["Name"] == "DistNumber")["Value"] = batch;
                    var next = Send("api/GoodsReceipt/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}");
                    // The answer of ProcessWorkflow is the whole updated document, which replaces
                    // doc for the next scan and for the posting.
                    doc = JObject.Parse(next);
                }
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "Remarks", Value = "R2G" }));
                var posted = client.PostAsync("api/GoodsReceipt", new StringContent(doc.ToString(), Encoding.UTF8, "application/json")).Result;
                // A created receipt answers 201; the body is passed as the message so a refusal
                // shows its reason.
                Assert.True(posted.StatusCode == HttpStatusCode.Created, posted.Content.ReadAsStringAsync().Result);
            }
            // Quantities are cast to float8 so 2.5 keeps its fraction. Ordered by item code, the
            // lines read 2.5 R2G-OIL and 3 R2G-SOAP.
            Assert.Equal("R2G-OIL 2.5;R2G-SOAP 3", TestDatabase.Scalar(@"SELECT STRING_AGG(l.""ItemCode"" || ' ' || CAST(l.""Quantity"" AS float8), ';' ORDER BY l.""ItemCode"") FROM ""IGN1"" l JOIN ""OIGN"" d ON d.""DocEntry"" = l.""DocEntry"" WHERE d.""Comments"" = 'R2G'"));
            // The batch OIL-R2A is stored for R2G-OIL with the received 2.5.
            Assert.Equal(2.5m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT SUM(""Quantity"") FROM ""IBT1"" WHERE ""BatchNum"" = 'OIL-R2A' AND ""ItemCode"" = 'R2G-OIL'")));
        }
        /// A37: a delivery's lines for the customer return; a serial the customer already returned is not offered again.
        [Fact]
        public void A37_DeliveryLinesOfferWhatTheCustomerStillHolds()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"") VALUES ('RT9851A', 'Plain', 'N'), ('RT9851S', 'Serial', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9851, 9851, 'C-RT');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""WhsCode"") VALUES (9851, 0, 'RT9851A', 4, 4, 'RT01'), (9851, 1, 'RT9851S', 2, 2, 'RT01');
                INSERT INTO ""ORDN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9851, 9851, 'C-RT');
                INSERT INTO ""SRI1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""ItemCode"", ""IntrSerial"", ""Quantity"") VALUES
                (15, 9851, 1, 'RT9851S', 'RT-S1', 1), (15, 9851, 1, 'RT9851S', 'RT-S2', 1), (16, 9851, 0, 'RT9851S', 'RT-S1', 1);");
            // The route takes the delivery's DocEntry as a path segment. The default empty body is
            // enough to load its lines.
            var lines = Lines(Put("api/Return/GetDeliveryItemListLine/9851"));
            // The plain line still offers its 4. The serial line offers 1, the 2 delivered minus
            // the RT-S1 already returned.
            Assert.Equal(new[] { "4", "1" }, lines.Select(l => Value(l, "OpenQuantity")).ToArray());
            // lines[1] is the serial line, and its only sub-line is RT-S2, the serial the customer
            // still holds.
            Assert.Equal("RT-S2", Value(lines[1]["SubLines"].Single(), "DistNumber"));
        }

        /// A37: the customer return posted on the delivery's lines: a return document and the stock back in the warehouse; a series is required.
        [Fact]
        public void A37_TheReturnIsPostedAndTheStockComesBack()
        {
            // Delivery 9871 for customer C-RT71 has one line of 4 RT9871A, open for 4, in RT01.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('RT9871A', 'Plain');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9871, 9871, 'C-RT71');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""OpenQty"", ""WhsCode"") VALUES (9871, 0, 'RT9871A', 4, 4, 4, 'RT01');");
            // The loaded delivery document is kept as a JObject so the quantities can be edited in
            // place before posting.
            var doc = JObject.Parse(Put("api/Return/GetDeliveryItemListLine/9871").Content.ReadAsStringAsync().Result);
            var line = doc["Childs"][0]["Properties"][0];
            // The line and its first sub-line each carry a Quantity property, and both are set to
            // 2 so they agree.
            foreach (var quantity in new[] { line["Properties"], line["SubLines"][0]["Properties"] })
                quantity.First(p => (string)p["Name"] == "Quantity")["Value"] = 2;
            string Post(string series)
            {
                // Each post works on a deep copy. Without it, the first call's UseDrafts and
                // Series entries would stay on doc and the second call would send two of each.
                var body = (JObject)doc.DeepClone();
                ((JArray)body["Header"]).Add(JObject.FromObject(new { Name = "UseDrafts", Value = false }));
                ((JArray)body["Header"]).Add(JObject.FromObject(new { Name = "Series", Value = series }));
                using (var client = ServiceHost.Client(ServiceHost.Register()))
                    return client.PostAsync("api/Return", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }
            // An empty series is refused with the same series message the goods receipt PO gives.
            Assert.Contains("You must select Document Series", Post(""));
            // The post with series "1" creates the return, and the message carries its number.
            Assert.Matches("Return [0-9]+ successfully created", Post("1"));
            // Only one return exists for C-RT71, so the refused post created none.
            Assert.Equal(1L, System.Convert.ToInt64(TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""ORDN"" WHERE ""CardCode"" = 'C-RT71'")));
            // The returned 2 come back into RT01. RT9871A had no stock row there before, so OnHand
            // is 2.
            Assert.Equal(2m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'RT9871A' AND ""WhsCode"" = 'RT01'")));
        }

        /// A37 from the view: the delivery's lines, a plain item and a batch scanned and taken through their steps, are posted as a return with the returned document (the view gives UseDrafts false).
        [Fact]
        public void A37_AReturnFromTheViewIsPostedOnTheDeliverysLines()
        {
            // Seeds batch BU-R2 of R2R-BULB with 1 in stock in R2RW. Delivery 9901 has 4 lamps and
            // 5 bulbs, and the delivery line's batch record (type 15) names BU-R2 with 5.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('R2R-LAMP', 'Lamp', 'N'), ('R2R-BULB', 'Bulb', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('R2RW', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (990101, 'R2R-BULB', 1, 'BU-R2');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('R2R-BULB', 1, 'R2RW', 990101, 1);
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9901, 9901, 'C-R2');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"") VALUES (9901, 0, 'R2R-LAMP', 4, 4, 4, 4, 'R2RW'), (9901, 1, 'R2R-BULB', 5, 5, 5, 5, 'R2RW');
                INSERT INTO ""IBT1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""ItemCode"", ""WhsCode"", ""BatchNum"", ""Quantity"") VALUES (15, 9901, 1, 'R2R-BULB', 'R2RW', 'BU-R2', 5);");
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                string Send(string route, string body) => client.PutAsync(route, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // Sends the scanned code both as RawData and as ScannerValue, followed by the
                // caller's body fragment, which is either a BusinessItem or a PlaceHolder.
                string Scan(string route, string code, string body) => Send(route, "{\"ScannerData\":{\"RawData\":\"" + code + "\",\"ScannerValue\":\"" + code + "\"}," + body + "}");
                // The ReturnFromDelivery workflow view is the document that
                // GetDeliveryItemListLine fills with delivery 9901's lines.
                var view = JObject.Parse(client.GetAsync("api/workflows/ReturnFromDelivery?subMenuName=ReturnDeliverySubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                var doc = JObject.Parse(Send("api/Return/GetDeliveryItemListLine/9901", view.ToString()));
                // The lamp needs only its quantity, 2. The bulb also needs batch BU-R2, scanned in
                // a second step, and its quantity, 3.
                foreach (var (code, qty, batch) in new[] { ("R2R-LAMP", 2, null), ("R2R-BULB", 3, "BU-R2") })
                {
                    var answer = Scan("api/Return/Scanner", code, "\"BusinessItem\":" + doc);
                    var item = JObject.Parse(answer)["DataBinding"]["Object"];
                    // For the batch item, the item step and the document go as a pair inside
                    // PlaceHolder to Scanner/BatchInfo. Its answer is itself the item, not wrapped
                    // in DataBinding, and replaces the step. answer is updated too, so the
                    // assertion message shows the latest reply.
                    if (batch != null) item = JObject.Parse(answer = Scan("api/Return/Scanner/BatchInfo", batch, "\"PlaceHolder\":{\"BusinessItems\":[" + doc + "," + item + "]}"));
                    // A reply without a Header, such as an error text parsed as JSON, fails here
                    // with the reply as the message.
                    Assert.True(item["Header"] != null, answer);
                    item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = qty;
                    // The document returned by ProcessWorkflow replaces doc, so the bulb scan and
                    // the postings see the lamp line.
                    doc = JObject.Parse(answer = Send("api/Return/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
                    Assert.True(doc["Childs"] != null, answer);
                }
                // A52: saved as a draft of a return (16) first, which leaves the delivery's lines open.
                var draft = client.PostAsync("api/drafts/16", new StringContent(doc.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // The draft must be created from the same document that is then posted as the
                // return.
                Assert.Contains("Draft Document successfully created", draft);
                // The return is posted after the draft, from the same doc, and must answer 201
                // Created.
                var posted = client.PostAsync("api/Return", new StringContent(doc.ToString(), Encoding.UTF8, "application/json")).Result;
                Assert.True(posted.StatusCode == HttpStatusCode.Created, posted.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal("R2R-BULB 3 9901 1;R2R-LAMP 2 9901 0", TestDatabase.Scalar(@"SELECT STRING_AGG(l.""ItemCode"" || ' ' || CAST(l.""Quantity"" AS float8) || ' ' || l.""BaseEntry"" || ' ' || l.""BaseLine"", ';' ORDER BY l.""ItemCode"") FROM ""RDN1"" l JOIN ""ORDN"" d ON d.""DocEntry"" = l.""DocEntry"" WHERE d.""CardCode"" = 'C-R2'"));
            // The returned 3 of BU-R2 come back into R2RW on top of the 1 seeded there, giving 4.
            Assert.Equal(4m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT ""Quantity"" FROM ""OBTQ"" WHERE ""MdAbsEntry"" = 990101 AND ""WhsCode"" = 'R2RW'")));
        }

        /// A37: a scanned item of a delivery line (no batches) opens its return item, which takes its quantity onto the line, as does an item a new return takes without a delivery (from its view, saved as a draft); an unknown code is refused.
        [Fact]
        public void A37_AScannedItemOpensItsReturnItem()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('RT9891A', 'Plain A'), ('RT9891B', 'Plain B');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9891, 9891, 'C-RT91');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""OpenQty"", ""WhsCode"") VALUES (9891, 0, 'RT9891A', 4, 4, 4, 'RT01'), (9891, 1, 'RT9891B', 3, 3, 3, 'RT01');");
            // A header document with the return transaction and warehouse RT01, sent as the body
            // that GetDeliveryItemListLine fills.
            string header = ServiceHost.Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.Return), ("WhsCode", "RT01"));
            // The loaded delivery is kept as raw text, so the same lines can be sent to several
            // scans and steps.
            var delivery = Put("api/Return/GetDeliveryItemListLine/9891", header).Content.ReadAsStringAsync().Result;
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                string Scan(string code, string doc) => client.PutAsync("api/Return/Scanner", new StringContent("{\"ScannerData\":{\"RawData\":\"" + code + "\",\"ScannerValue\":\"" + code + "\"},\"BusinessItem\":" + doc + "}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // Parses a scan answer and returns its step's ItemCode, Type and OpenQuantity as
                // strings for one array comparison.
                string[] Taken(string answer) => new[] { "ItemCode", "Type", "OpenQuantity" }.Select(n => (string)JObject.Parse(answer)["DataBinding"]["Object"]["Header"].First(p => (string)p["Name"] == n)["Value"]).ToArray();
                var scanned = Scan("RT9891B", delivery);
                Assert.Equal(new[] { "RT9891B", "None", "3" }, Taken(scanned));
                // The item step, filled with its quantity, is taken onto the delivery's line (the view gives StockQuantity 0).
                var item = JObject.Parse(scanned)["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 2;
                // The delivery and the filled step go to ProcessWorkflow, and the RT9891B line
                // must hold 2 afterwards. The other line is left as it was.
                var taken = Lines(client.PutAsync("api/Return/ProcessWorkflow", new StringContent("{\"BusinessItems\":[" + delivery + "," + item + "]}", Encoding.UTF8, "application/json")).Result);
                Assert.Equal("2", Value(taken.Single(l => Value(l, "ItemCode") == "RT9891B"), "Quantity"));
                // A52: a new return from its view (customer and warehouse chosen), the item taken with 1, saved as a draft of a return (16).
                var view = JObject.Parse(client.GetAsync("api/workflows/NewReturnFromDelivery?subMenuName=ReturnDeliverySubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                // The new return's view gets the warehouse and the customer before scanning, since
                // no delivery supplies them.
                foreach (var (name, value) in new[] { ("WhsCode", "RT01"), ("CardCode", "C-RT91") }) ((JArray)view["Header"]).Add(JObject.FromObject(new { Name = name, Value = value }));
                scanned = Scan("RT9891A", view.ToString());
                // Without a delivery the scanned item opens with nothing open, so OpenQuantity is
                // "0" while the type is still "None".
                Assert.Equal(new[] { "RT9891A", "None", "0" }, Taken(scanned));
                item = JObject.Parse(scanned)["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 1;
                // The answer is kept as raw text and posted unchanged as the draft body.
                var doc = client.PutAsync("api/Return/ProcessWorkflow", new StringContent("{\"BusinessItems\":[" + view + "," + item + "]}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                Assert.Contains("Draft Document successfully created", client.PostAsync("api/drafts/16", new StringContent(doc, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                // Scanning a code unknown to the delivery is refused. Contains is used here, as
                // the message is not compared with its exact JSON form.
                Assert.Contains("Invalid barcode", Scan("RT-NONE", delivery));
            }
        }

        /// A37 with the serialization add-on: a delivered serial, which holds no stock any more, scanned with its item is taken onto the delivery's line.
        [Fact]
        public void A37_ADeliveredSerialScannedWithItsItemIsTakenOntoTheDeliverysLine()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"", ""CodeBars"") VALUES ('RT9931S', 'Serial', 'Y', '09931000000017');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (993101, 'RT9931S', 1, 'RT31-S1');
                INSERT INTO ""OSRQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('RT9931S', 1, 'RT01', 993101, 0);
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9931, 9931, 'C-RT31');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""OpenQty"", ""WhsCode"") VALUES (9931, 0, 'RT9931S', 1, 1, 1, 'RT01');
                INSERT INTO ""SRI1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""ItemCode"", ""IntrSerial"", ""Quantity"") VALUES (15, 9931, 0, 'RT9931S', 'RT31-S1', 1);");
            // The delivery is loaded with a plain registered session before the add-on row below
            // is inserted.
            var delivery = Put("api/Return/GetDeliveryItemListLine/9931", ServiceHost.Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.Return), ("WhsCode", "RT01"))).Content.ReadAsStringAsync().Result;
            // The add-on is marked installed (OUTB) for this test's own new session only.
            TestDatabase.Execute(@"INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_SR_OSDO') ON CONFLICT DO NOTHING");
            try
            {
                // The token is created after the OUTB row exists, so the session it stands for
                // sees the add-on as installed.
                var token = TokenWithDecoder();
                // The scan runs inside ServiceHost.WithSerializationAddOn for this token, with the
                // client created within the callback.
                ServiceHost.WithSerializationAddOn(token, () =>
                {
                    using (var client = ServiceHost.Client(token))
                    {
                        // The scanned text joins a prefix, the item's seeded bar code and the
                        // serial RT31-S1, so one scan names both the item and the serial.
                        const string code = "]C10109931000000017" + "21RT31-S1";
                        var scanned = client.PutAsync("api/Return/Scanner", new StringContent("{\"ScannerData\":{\"RawData\":\"" + code + "\",\"ScannerValue\":\"" + code + "\"},\"BusinessItem\":" + delivery + "}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                        // The combined code must not be refused. A refusal body is checked first
                        // so that a failure is reported as the message rather than as a later
                        // parse error.
                        Assert.DoesNotContain("Invalid barcode", scanned);
                        // The scan answer is the updated delivery document. Its single line now
                        // holds 1, the delivered serial taken onto it.
                        Assert.Equal("1", Value(JObject.Parse(scanned)["Childs"][0]["Properties"].Single(), "Quantity"));
                    }
                });
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_SR_OSDO'"); }
        }

        /// A37: serials or batches taken together in one step onto a delivery's line: serials count one each against its open quantity, batches each add the quantity.
        [Fact]
        public void A37_SerialsOrBatchesTakenTogetherEachCountOnTheLine()
        {
            // The serial delivery 9911 has one line of 1 with serial RT11-S1. The batch delivery
            // 9921 has one line of 4, delivered as batches RT21-B1 and RT21-B2 with 2 each.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"", ""ManBtchNum"") VALUES ('RT9911S', 'Serial', 'Y', 'N'), ('RT9921B', 'Batch', 'N', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9911, 9911, 'C-RT11'), (9921, 9921, 'C-RT21');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""OpenQty"", ""WhsCode"") VALUES (9911, 0, 'RT9911S', 1, 1, 1, 'RT01'), (9921, 0, 'RT9921B', 4, 4, 4, 'RT01');
                INSERT INTO ""SRI1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""ItemCode"", ""IntrSerial"", ""Quantity"") VALUES (15, 9911, 0, 'RT9911S', 'RT11-S1', 1);
                INSERT INTO ""IBT1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""LogInstanc"", ""ItemCode"", ""WhsCode"", ""BatchNum"", ""Quantity"") VALUES
                (15, 9921, 0, 0, 'RT9921B', 'RT01', 'RT21-B1', 2), (15, 9921, 0, 1, 'RT9921B', 'RT01', 'RT21-B2', 2);");
            // The serial or batch step sends the codes chosen on the line's item, separated by ';'.
            string Take(string delivery, string itemCode, string type, string codes, int stockQuantity) => Put("api/Return/ProcessWorkflow", "{\"BusinessItems\":[" + delivery + ",{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"" + itemCode + "\"},"
                + "{\"Name\":\"WhsCode\",\"Value\":\"RT01\"},{\"Name\":\"WMSLineNum\",\"Value\":0},{\"Name\":\"Type\",\"Value\":\"" + type + "\"},{\"Name\":\"DistNumber\",\"Value\":\"" + codes + "\"},"
                + "{\"Name\":\"Quantity\",\"Value\":1},{\"Name\":\"StockQuantity\",\"Value\":" + stockQuantity + "},{\"Name\":\"BinEnabled\",\"Value\":false},{\"Name\":\"BinAbsEntry\",\"Value\":0}]}]}").Content.ReadAsStringAsync().Result;
            // Reads the Quantity of the single line on a ProcessWorkflow answer. Single fails if
            // the step added another line.
            string Quantity(string document) => Value(JObject.Parse(document)["Childs"][0]["Properties"].Single(), "Quantity");
            var serials = Put("api/Return/GetDeliveryItemListLine/9911").Content.ReadAsStringAsync().Result;
            // Two serials on a line open for 1 are refused with the pick limit, because each
            // serial counts one.
            Assert.Contains("Cannot pick more than 1", Take(serials, "RT9911S", "SN", "RT11-S1;RT11-S2", 1));
            // A single serial is accepted and puts 1 on the line.
            Assert.Equal("1", Quantity(Take(serials, "RT9911S", "SN", "RT11-S1", 1)));
            var batches = Put("api/Return/GetDeliveryItemListLine/9921").Content.ReadAsStringAsync().Result;
            // Two batches with step quantity 1 each add 1, so the line holds 1 + 1 = 2.
            Assert.Equal("2", Quantity(Take(batches, "RT9921B", "BN", "RT21-B1;RT21-B2", 2)));
        }

        /// A37: a returned batch quantity may not exceed what the customer holds; a quantity must be given.
        [Fact]
        public void A37_AReturnedBatchQuantityIsCheckedAgainstTheStock()
        {
            // The document is empty, and the batch step carries StockQuantity 2, so the checks
            // below work from the stock given in the step itself.
            string Return(double qty) => Put("api/Return/ProcessWorkflow", "{\"BusinessItems\":[{\"Header\":[],\"Childs\":[]},{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"RT9851A\"},"
                + "{\"Name\":\"WhsCode\",\"Value\":\"RT01\"},{\"Name\":\"WMSLineNum\",\"Value\":0},{\"Name\":\"Type\",\"Value\":\"BN\"},{\"Name\":\"DistNumber\",\"Value\":\"RB1\"},"
                + "{\"Name\":\"Quantity\",\"Value\":" + qty + "},{\"Name\":\"StockQuantity\",\"Value\":2},{\"Name\":\"BinEnabled\",\"Value\":false}]}]}").Content.ReadAsStringAsync().Result;
            // 5 against a stock of 2 is refused with the stock message.
            Assert.Contains("Not enough stock quantity", Return(5));
            // 0 is refused with the quantity message, even though it is within the stock.
            Assert.Contains("Quantity must be greater than zero", Return(0));
        }

        /// A38: a goods receipt's lines for the return to the supplier, only what is still open; a receipt with nothing open is refused.
        [Fact]
        public void A38_ReceiptLinesStillOpenAreOfferedForTheReturnToTheSupplier()
        {
            // Receipt 9861 has RP9861A open for 6 and RP9861B with nothing open. Receipt 9862 has
            // only a closed line.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('RP9861A', 'Open'), ('RP9861B', 'Returned');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""OPDN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9861, 9861, 'V-RP'), (9862, 9862, 'V-RP');
                INSERT INTO ""PDN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""InvQty"", ""WhsCode"") VALUES
                (9861, 0, 'RP9861A', 6, 6, 6, 'RT01'), (9861, 1, 'RP9861B', 2, 0, 2, 'RT01'), (9862, 0, 'RP9861B', 2, 0, 2, 'RT01');");
            // Receipt 9861 offers only its open line, RP9861A with its open 6; the closed RP9861B
            // line is left out.
            var lines = Lines(Put("api/ReturnPO/GetGRPOItemListLine/9861"));
            Assert.Equal("RP9861A", Value(lines.Single(), "ItemCode"));
            Assert.Equal(6, double.Parse(Value(lines.Single(), "OpenQuantity")));
            // A receipt with every line closed is refused with this plain body, compared exactly.
            Assert.Equal("List is empty. Items are not available", Put("api/ReturnPO/GetGRPOItemListLine/9862").Content.ReadAsStringAsync().Result);

            // A scanned item of a receipt line opens its return item, which takes its first quantity (api/ReturnPO/DoAddNone) and then the quantity given.
            var doc = Put("api/ReturnPO/GetGRPOItemListLine/9861", ServiceHost.Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.ReturnPO))).Content.ReadAsStringAsync().Result;
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                string Send(string route, string body) => client.PutAsync(route, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                var item = JObject.Parse(Send("api/ReturnPO/Scanner", "{\"ScannerData\":{\"RawData\":\"RP9861A\",\"ScannerValue\":\"RP9861A\"},\"BusinessItem\":" + doc + "}"))["DataBinding"]["Object"];
                // DoAddNone is sent only the scanned item step. It answers with the item whose
                // header holds the line's open 6 and EditNoneQty False.
                var taken = JObject.Parse(Send("api/ReturnPO/DoAddNone", item.ToString()));
                // The three header values are compared as strings, so the boolean comes back as
                // "False".
                Assert.Equal(new[] { "RP9861A", "6", "False" }, new[] { "ItemCode", "OpenQuantity", "EditNoneQty" }.Select(n => (string)taken["Header"].First(p => (string)p["Name"] == n)["Value"]).ToArray());
                // Filled with its quantity, it is taken onto the receipt's line (the view gives StockQuantity and QuantityCatchWeight 0).
                taken["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 2;
                // The document and the edited step go to ProcessWorkflow, and the single line then
                // holds the 2 given.
                Assert.Equal("2", Value(Lines(client.PutAsync("api/ReturnPO/ProcessWorkflow", new StringContent("{\"BusinessItems\":[" + doc + "," + taken + "]}", Encoding.UTF8, "application/json")).Result).Single(), "Quantity"));
            }

            // A batch line: what is still open is what its received batches hold in the warehouse.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('RP9863B', 'Batch', 'Y');
                INSERT INTO ""OPDN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9863, 9863, 'V-RP');
                INSERT INTO ""PDN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""InvQty"", ""WhsCode"") VALUES (9863, 0, 'RP9863B', 5, 5, 5, 'RT01');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (98631, 'RP9863B', 1, 'RP9863-L1'), (98632, 'RP9863B', 2, 'RP9863-L2');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('RP9863B', 1, 'RT01', 98631, 3), ('RP9863B', 2, 'RT01', 98632, 2);
                INSERT INTO ""OITL"" (""LogEntry"", ""ItemCode"", ""DocEntry"", ""DocLine"", ""DocType"") VALUES (98631, 'RP9863B', 9863, 0, 20);
                INSERT INTO ""ITL1"" (""LogEntry"", ""ItemCode"", ""SysNumber"", ""MdAbsEntry"", ""Quantity"") VALUES (98631, 'RP9863B', 1, 98631, 3), (98631, 'RP9863B', 2, 98632, 2);");
            var batchLine = Lines(Put("api/ReturnPO/GetGRPOItemListLine/9863")).Single();
            // The line's open quantity is 3 + 2 = 5, the stock its two received batches hold.
            Assert.Equal(5, double.Parse(Value(batchLine, "OpenQuantity")));
            // One sub-line per received batch. The batch numbers are sorted so the comparison does
            // not depend on the order of the answer.
            Assert.Equal(new[] { "RP9863-L1", "RP9863-L2" }, batchLine["SubLines"].Select(b => (string)b["Properties"].First(p => (string)p["Name"] == "DistNumber")["Value"]).OrderBy(d => d).ToArray());
        }

        /// A38: the unit list of a return request's two goods receipts (its query set up as a custom query) is paged over the rows of both:
        /// each page holds its share of them and the pagination header counts them all.
        [Fact]
        public void A38_TheUnitListOfARequestsReceiptsIsPagedOverBoth()
        {
            // Two receipts of two lines each, 9951 and 9952. Request 9953 has one line based on
            // each receipt (base type 20).
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('RP9951A', 'A'), ('RP9951B', 'B'), ('RP9952A', 'C'), ('RP9952B', 'D');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""OPDN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9951, 9951, 'V-RQ'), (9952, 9952, 'V-RQ');
                INSERT INTO ""PDN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""InvQty"", ""WhsCode"") VALUES
                (9951, 0, 'RP9951A', 1, 1, 1, 'RT01'), (9951, 1, 'RP9951B', 1, 1, 1, 'RT01'), (9952, 0, 'RP9952A', 1, 1, 1, 'RT01'), (9952, 1, 'RP9952B', 1, 1, 1, 'RT01');
                INSERT INTO ""OPRR"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9953, 9953, 'V-RQ');
                INSERT INTO ""PRR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""InvQty"", ""OpenInvQty"", ""WhsCode"", ""BaseType"", ""BaseEntry"", ""BaseLine"") VALUES
                (9953, 0, 'RP9951A', 1, 1, 1, 1, 'RT01', 20, 9951, 0), (9953, 1, 'RP9952A', 1, 1, 1, 1, 'RT01', 20, 9952, 0);
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('ManagerCustomQueryEnabled', 'A38', 'true'), ('CustomQuery_Return_GetSUForIssueDoc_Use', 'A38', 'true'),
                    ('CustomQuery_Return_GetSUForIssueDoc_SQL', 'A38', 'SELECT ""ItemCode"" FROM ""PDN1"" WHERE ""DocEntry"" = @BaseDocEntry')
                ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = EXCLUDED.""U_Value"";");
            try
            {
                // The request's lines are loaded into a document with the supplier return
                // transaction. ShowListBaseDocRequest is then set so the unit list covers the
                // request's base receipts.
                var doc = JObject.Parse(Put("api/ReturnPO/GetRequestItemListLine/9953", ServiceHost.Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.ReturnPO))).Content.ReadAsStringAsync().Result);
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "ShowListBaseDocRequest", Value = true }));
                // Pages count from 0, and each page holds at most 3 rows.
                HttpResponseMessage Page(int page) => Put("api/ReturnPO/GetSUListForBaseDoc?page=" + page + "&pageSize=3", doc.ToString());
                var first = Page(0);
                var firstRows = JArray.Parse(first.Content.ReadAsStringAsync().Result);
                // Page 0 is full with 3 rows, while the X-Pagination header's TotalCount counts
                // all 4 rows of both receipts (2 + 2).
                Assert.Equal(new[] { 3, 4 }, new[] { firstRows.Count, (int)JObject.Parse(first.Headers.GetValues("X-Pagination").Single())["TotalCount"] });
                var items = firstRows.Concat(JArray.Parse(Page(1).Content.ReadAsStringAsync().Result)).Select(r => (string)r["Header"].First(p => (string)p["Name"] == "ItemCode")["Value"]);
                // Pages 0 and 1 together yield every item of both receipts once, sorted here so
                // that page order does not matter.
                Assert.Equal(new[] { "RP9951A", "RP9951B", "RP9952A", "RP9952B" }, items.OrderBy(i => i));
            }
            finally
            {
                // The custom query rows are deleted even when an assertion fails, so later tests
                // do not list units through this query.
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" LIKE 'CustomQuery_Return_GetSUForIssueDoc_%'");
            }
        }

        /// A38: the return to the supplier posted on the goods receipt's lines: a purchase return document and the stock leaves the warehouse.
        [Fact]
        public void A38_TheReturnToTheSupplierIsPostedAndTheStockLeaves()
        {
            // RP9881A starts with 6 in stock in RT01, matching receipt 9881's line of 6, all open.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('RP9881A', 'Plain');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RT01', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('RP9881A', 'RT01', 6);
                INSERT INTO ""OPDN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (9881, 9881, 'V-RP81');
                INSERT INTO ""PDN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""InvQty"", ""WhsCode"") VALUES (9881, 0, 'RP9881A', 6, 6, 6, 'RT01');");
            // The receipt's lines are loaded with the default empty body. The line and its first
            // sub-line are then both set to 4.
            var doc = JObject.Parse(Put("api/ReturnPO/GetGRPOItemListLine/9881").Content.ReadAsStringAsync().Result);
            var line = doc["Childs"][0]["Properties"][0];
            foreach (var quantity in new[] { line["Properties"], line["SubLines"][0]["Properties"] })
                quantity.First(p => (string)p["Name"] == "Quantity")["Value"] = 4;
            ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "UseDrafts", Value = false }));
            ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "Series", Value = "1" }));
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var response = client.PostAsync("api/ReturnPO", new StringContent(doc.ToString(), Encoding.UTF8, "application/json")).Result;
                Assert.True(response.IsSuccessStatusCode, response.Content.ReadAsStringAsync().Result);
            }
            // One purchase return exists for V-RP81.
            Assert.Equal(1L, System.Convert.ToInt64(TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""ORPD"" WHERE ""CardCode"" = 'V-RP81'")));
            // Stock leaves the warehouse: 6 on hand minus the 4 returned leaves 2.
            Assert.Equal(2m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'RP9881A' AND ""WhsCode"" = 'RT01'")));
        }

        /// A38 on the view's return: a receipt's batch line sent on as each route returns it (its batch sub-lines in the shape of the plain line's sub-line):
        /// the scanned item's step, a batch scanned into it with the quantity typed, taken onto the line and posted; a serial line's item opens the same way.
        [Fact]
        public void A38_AReceiptsBatchLineIsScannedAndReturned()
        {
            // Receipt 7710 (DocNum 87710, vendor V-PIPE) has a plain VALVE line, a SEAL batch line
            // received as SL-501 (4) and SL-502 (2), and a PUMP serial line received as PM-901.
            // Series 2101 for object '21' is also made the default series, replacing any earlier
            // default.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"", ""ManSerNum"") VALUES ('RPS-VALVE', 'Valve', 'N', 'N'), ('RPS-SEAL', 'Seal', 'Y', 'N'), ('RPS-PUMP', 'Pump', 'N', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RPW7', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('RPS-VALVE', 'RPW7', 10), ('RPS-SEAL', 'RPW7', 6), ('RPS-PUMP', 'RPW7', 1);
                INSERT INTO ""OPDN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (7710, 87710, 'V-PIPE');
                INSERT INTO ""PDN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""InvQty"", ""OpenInvQty"", ""WhsCode"") VALUES
                (7710, 0, 'RPS-VALVE', 10, 10, 10, 10, 'RPW7'), (7710, 1, 'RPS-SEAL', 6, 6, 6, 6, 'RPW7'), (7710, 2, 'RPS-PUMP', 1, 1, 1, 1, 'RPW7');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (77101, 'RPS-SEAL', 1, 'SL-501'), (77102, 'RPS-SEAL', 2, 'SL-502');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('RPS-SEAL', 1, 'RPW7', 77101, 4), ('RPS-SEAL', 2, 'RPW7', 77102, 2);
                INSERT INTO ""IBT1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""LogInstanc"", ""ItemCode"", ""WhsCode"", ""BatchNum"", ""Quantity"") VALUES
                (20, 7710, 1, 0, 'RPS-SEAL', 'RPW7', 'SL-501', 4), (20, 7710, 1, 1, 'RPS-SEAL', 'RPW7', 'SL-502', 2);
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (77103, 'RPS-PUMP', 1, 'PM-901');
                INSERT INTO ""OSRQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('RPS-PUMP', 1, 'RPW7', 77103, 1);
                INSERT INTO ""OITL"" (""LogEntry"", ""ItemCode"", ""DocEntry"", ""DocLine"", ""DocType"") VALUES (77101, 'RPS-SEAL', 7710, 1, 20), (77103, 'RPS-PUMP', 7710, 2, 20);
                INSERT INTO ""ITL1"" (""LogEntry"", ""ItemCode"", ""SysNumber"", ""MdAbsEntry"", ""Quantity"") VALUES (77101, 'RPS-SEAL', 1, 77101, 4), (77101, 'RPS-SEAL', 2, 77102, 2), (77103, 'RPS-PUMP', 1, 77103, 1);
                INSERT INTO ""NNM1"" (""Series"", ""ObjectCode"", ""SeriesName"") VALUES (2101, '21', 'RETPO');
                DELETE FROM ""ONNM"" WHERE ""ObjectCode"" = '21'; INSERT INTO ""ONNM"" (""ObjectCode"", ""DfltSeries"") VALUES ('21', 2101);");
            // One decoder session serves every scan, step and the posting.
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                string Send(string route, object body) => client.PutAsync(route, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                string Scan(string route, string code, object body) => Send(route, "{\"ScannerData\":{\"RawData\":\"" + code + "\",\"ScannerValue\":\"" + code + "\"}," + body + "}");
                // The ReturnFromPO workflow view is filled with receipt 7710's lines by
                // GetGRPOItemListLine.
                var view = JObject.Parse(client.GetAsync("api/workflows/ReturnFromPO?subMenuName=ReturnPOSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                var doc = JObject.Parse(Send("api/ReturnPO/GetGRPOItemListLine/7710", view));
                // Scanning the serial item opens its step, and its one child line already names
                // PM-901, the only serial the receipt line holds.
                var serial = JObject.Parse(Scan("api/ReturnPO/Scanner", "RPS-PUMP", "\"BusinessItem\":" + doc))["DataBinding"]["Object"];
                Assert.Equal("PM-901", Value(serial["Childs"][0]["Properties"].Single(), "DistNumber"));
                // Scanning the batch item opens its step. Scanner/BatchInfo is then sent the
                // document and step as a pair, with SL-501 as the scanned code.
                var item = JObject.Parse(Scan("api/ReturnPO/Scanner", "RPS-SEAL", "\"BusinessItem\":" + doc))["DataBinding"]["Object"];
                item = JObject.Parse(Scan("api/ReturnPO/Scanner/BatchInfo", "SL-501", "\"PlaceHolder\":{\"BusinessItems\":[" + doc + "," + item + "]}"));
                // The BatchInfo answer is itself the item. Its Quantity is set to 3 of the 4
                // SL-501 holds.
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 3;
                var taken = JObject.Parse(Send("api/ReturnPO/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
                // The document is posted without setting Series, so the return takes the default
                // 2101 configured above. The check below looks it up by that series.
                var posted = client.PostAsync("api/ReturnPO", new StringContent(taken.ToString(), Encoding.UTF8, "application/json")).Result;
                Assert.True(posted.IsSuccessStatusCode, posted.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal("V-PIPE RPS-SEAL 3 7710/1 20", TestDatabase.Scalar(@"SELECT d.""CardCode"" || ' ' || l.""ItemCode"" || ' ' || l.""Quantity""::int || ' ' || l.""BaseEntry"" || '/' || l.""BaseLine"" || ' ' || l.""BaseType""
                FROM ""RPD1"" l JOIN ""ORPD"" d ON d.""DocEntry"" = l.""DocEntry"" WHERE d.""Series"" = 2101"));
            // Batch SL-501 keeps 4 - 3 = 1 in RPW7 after the return.
            Assert.Equal(1m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT ""Quantity"" FROM ""OBTQ"" WHERE ""MdAbsEntry"" = 77101 AND ""WhsCode"" = 'RPW7'")));
        }

        /// A38: two batches taken together in one step each add the quantity to the receipt's line, which is posted with both.
        [Fact]
        public void A38_BatchesTakenTogetherEachAddToTheLine()
        {
            // Receipt 7720 received 6 RPT-CAP as batches CP-1 and CP-2 with 3 each. Both are still
            // in stock in RPW8, and the item's OnHand is 6.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('RPT-CAP', 'Cap', 'Y');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('RPW8', 'Returns') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('RPT-CAP', 'RPW8', 6);
                INSERT INTO ""OPDN"" (""DocEntry"", ""DocNum"", ""CardCode"") VALUES (7720, 87720, 'V-CAP');
                INSERT INTO ""PDN1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""InvQty"", ""OpenInvQty"", ""WhsCode"") VALUES (7720, 0, 'RPT-CAP', 6, 6, 6, 6, 'RPW8');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (77201, 'RPT-CAP', 1, 'CP-1'), (77202, 'RPT-CAP', 2, 'CP-2');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('RPT-CAP', 1, 'RPW8', 77201, 3), ('RPT-CAP', 2, 'RPW8', 77202, 3);
                INSERT INTO ""IBT1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""LogInstanc"", ""ItemCode"", ""WhsCode"", ""BatchNum"", ""Quantity"") VALUES
                (20, 7720, 0, 0, 'RPT-CAP', 'RPW8', 'CP-1', 3), (20, 7720, 0, 1, 'RPT-CAP', 'RPW8', 'CP-2', 3);
                INSERT INTO ""OITL"" (""LogEntry"", ""ItemCode"", ""DocEntry"", ""DocLine"", ""DocType"") VALUES (77201, 'RPT-CAP', 7720, 0, 20);
                INSERT INTO ""ITL1"" (""LogEntry"", ""ItemCode"", ""SysNumber"", ""MdAbsEntry"", ""Quantity"") VALUES (77201, 'RPT-CAP', 1, 77201, 3), (77201, 'RPT-CAP', 2, 77202, 3);");
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                string Send(string route, object body) => client.PutAsync(route, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                string Scan(string route, string code, object body) => Send(route, "{\"ScannerData\":{\"RawData\":\"" + code + "\",\"ScannerValue\":\"" + code + "\"}," + body + "}");
                var view = JObject.Parse(client.GetAsync("api/workflows/ReturnFromPO?subMenuName=ReturnPOSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                var doc = JObject.Parse(Send("api/ReturnPO/GetGRPOItemListLine/7720", view));
                var item = JObject.Parse(Scan("api/ReturnPO/Scanner", "RPT-CAP", "\"BusinessItem\":" + doc))["DataBinding"]["Object"];
                // BatchInfo is called with CP-1, and then the DistNumber is overwritten with both
                // batches joined by ';'. The step quantity of 1 applies to each batch.
                item = JObject.Parse(Scan("api/ReturnPO/Scanner/BatchInfo", "CP-1", "\"PlaceHolder\":{\"BusinessItems\":[" + doc + "," + item + "]}"));
                item["Header"].First(p => (string)p["Name"] == "DistNumber")["Value"] = "CP-1;CP-2";
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 1;
                var taken = JObject.Parse(Send("api/ReturnPO/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
                Assert.Equal("2", Value(taken["Childs"][0]["Properties"].Single(), "Quantity"));
                var posted = client.PostAsync("api/ReturnPO", new StringContent(taken.ToString(), Encoding.UTF8, "application/json")).Result;
                Assert.True(posted.IsSuccessStatusCode, posted.Content.ReadAsStringAsync().Result);
            }
            // Both batches lose 1 each, so the item's batches in RPW8 total 6 - 2 = 4.
            Assert.Equal(4m, System.Convert.ToDecimal(TestDatabase.Scalar(@"SELECT SUM(""Quantity"") FROM ""OBTQ"" WHERE ""ItemCode"" = 'RPT-CAP' AND ""WhsCode"" = 'RPW8'")));
        }

        /// A38 batch scan: a scanned batch in stock is offered with its stock quantity; a batch without stock is refused.
        [Fact]
        public void A38_AScannedBatchIsOfferedWithItsStock()
        {
            // RP98B-4 has 4 in RT01. RP98B-0 exists as a batch but has no quantity row anywhere.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('RP98B', 'Batch', 'Y');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (98901, 'RP98B', 1, 'RP98B-4'), (98902, 'RP98B', 2, 'RP98B-0');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('RP98B', 1, 'RT01', 98901, 4);");
            // Each scan uses a fresh decoder session. The placeholder pairs an empty document with
            // an item step for RP98B in RT01, with no bins, no base document and an empty Batches
            // collection.
            string Scan(string batch)
            {
                using (var client = ServiceHost.Client(TokenWithDecoder()))
                    return client.PutAsync("api/ReturnPO/Scanner/BatchInfo", new StringContent("{\"ScannerData\":{\"RawData\":\"" + batch + "\",\"ScannerValue\":\"" + batch + "\"},\"PlaceHolder\":{\"BusinessItems\":[{\"Header\":[]},"
                        + "{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"RP98B\"},{\"Name\":\"WhsCode\",\"Value\":\"RT01\"},{\"Name\":\"BinEnabled\",\"Value\":false},{\"Name\":\"FromBaseDoc\",\"Value\":false}],"
                        + "\"Childs\":[{\"Id\":\"Batches\",\"Properties\":[]}]}]}}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }
            var line = JObject.Parse(Scan("RP98B-4"));
            // The batch in stock comes back with its number and its stock quantity, 4, both read
            // as strings.
            Assert.Equal(new[] { "RP98B-4", "4" }, new[] { "DistNumber", "StockQuantity" }.Select(n => (string)line["Header"].First(p => (string)p["Name"] == n)["Value"]).ToArray());
            // The batch without stock is refused with this exact body. Unlike the delivery
            // scanner, the message is not a quoted JSON string here.
            Assert.Equal("Not enough stock quantity", Scan("RP98B-0"));
        }

        /// A38 store item: a batch item asked for with a bin code as its bin filter is offered in that bin only.
        [Fact]
        public void A38_AStoreItemFilteredByABinCodeIsOfferedInThatBin()
        {
            // Warehouse RP54 manages bins A1 (95401) and A2 (95402). Batch RP54-L1 holds 5 there,
            // 3 in A1 and 2 in A2. The item's earlier batch and bin rows are deleted first, so the
            // counts are exactly these on every run.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('RP54', 'Returns 54', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('RP54-B', 'Batch 54', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('RP54-B', 'RP54', 5) ON CONFLICT DO NOTHING;
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (95401, 'RP54-A1', 'RP54'), (95402, 'RP54-A2', 'RP54') ON CONFLICT DO NOTHING;
                DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'RP54-B'; DELETE FROM ""OBTQ"" WHERE ""ItemCode"" = 'RP54-B'; DELETE FROM ""OBBQ"" WHERE ""ItemCode"" = 'RP54-B';
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (95401, 'RP54-B', 1, 'RP54-L1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('RP54-B', 1, 'RP54', 95401, 5);
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('RP54-B', 95401, 95401, 'RP54', 3), ('RP54-B', 95401, 95402, 'RP54', 2);");
            // The STORE route takes item, warehouse and a third segment in the path. It filters by
            // bin code A1 and leaves the batch filter empty, and the container header gives
            // warehouse, vendor reference and branch 0.
            var answer = Put("STORE/ReturnPO/ValidateItem/RP54-B/RP54/T54?binCodeFilter=RP54-A1&distNumberFilter=",
                "{\"Container\":" + ServiceHost.Header(("WhsCode", "RP54"), ("VendorRef", "V54"), ("BPLID", 0)) + "}");
            var text = answer.Content.ReadAsStringAsync().Result;
            Assert.True(answer.StatusCode == HttpStatusCode.OK, text);
            var subLines = JObject.Parse(text)["Object"]["Container"]["SubLines"];
            // Pairing batch and location and keeping the distinct pairs shows that only A1 is
            // offered. The 2 in A2 are filtered out.
            Assert.Equal(new[] { "RP54-L1|RP54-A1" }, subLines.Select(l => Value(l, "DistNumber") + "|" + Value(l, "Location")).Distinct().ToArray());
        }

        /// Serials selected in the serialization workflow go to the batch line once; the selection must match the quantity.
        [Fact]
        public void SelectedSerialsAreCopiedOnceAndMustMatchTheQuantity()
        {
            // A batch item B1 for quantity 2, with serialization enabled and its data selected.
            var item = new BusinessItem();
            item["DistNumber"] = "B1"; item["Quantity"] = 2d; item["SerializationEnabled"] = true; item["SerializationDataSelected"] = true;
            // Only one serial, S1, is selected, while the quantity is 2.
            var serials = new SubBusinessItem { Id = "Serials" };
            serials.Properties.Add(new SubBusinessItemContainer { ["SN"] = "S1" });
            item.Childs.Add(serials);
            var line = new SubBusinessItemContainer();
            // Full-selection verification throws because one serial is selected against a quantity
            // of 2.
            Assert.Throws<System.Exception>(() => SerializationTool.VerifySerializationDataFullSelection(item, line, true));
            // On a line that holds nothing yet, verification passes, so the copy may go ahead.
            Assert.True(SerializationTool.VerifySerializationData(line, item));
            SerializationTool.CopySerializationData(line, item);
            // After the copy the line has exactly one serial-number entry, whose DistNumber is the
            // item's batch B1.
            Assert.Equal("B1", (string)line.SerialNumbers.Single()["DistNumber"]);
            // Verifying the same item against the filled line now throws, so the serialization
            // data cannot be copied onto the line a second time.
            Assert.Throws<System.Exception>(() => SerializationTool.VerifySerializationData(line, item));
        }
    }
}

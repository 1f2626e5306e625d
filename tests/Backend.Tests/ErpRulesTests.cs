/*
 * Drives the service's ERP routes end to end over HTTP against a test database. Each test seeds
 * rows with raw SQL through TestDatabase and calls routes with a client from ServiceHost. It then
 * reads the ERP tables back to check what the service wrote. The receipt tests share one posting
 * helper that fails with the response body unless the route answers 201. The hand-held test chains
 * scanner and workflow calls, each feeding the document the previous call returned into the next.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>What the company database and the ERP give the jobs: its formats and addresses (A1, A54), and a receipt from production (A48).</summary>
    public class ErpRulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test method, so the schema check runs before every
        /// test; the rows a test needs are seeded inside the test itself.
        /// </summary>
        public ErpRulesTests() => TestDatabase.EnsureCreated();

        /// A1's settings carry the company's formats; A54's ship-to list gives the partner's ship-to addresses only.
        [Fact]
        public void CompanyFormatsAndAPartnersShipToAddressesAreAnswered()
        {
            // ERP-C1 gets three ship-to rows and one bill-to row, and ERP-C2 gets one ship-to row,
            // so the later assertion shows both filters at once: by partner and by address type.
            TestDatabase.Execute(@"INSERT INTO ""CRD1"" (""CardCode"", ""Address"", ""AdresType"") VALUES ('ERP-C1', 'Dock 2', 'S'), ('ERP-C1', 'Dock 1', 'S'), ('ERP-C1', 'Office', 'B'), ('ERP-C2', 'Other', 'S')");
            using (var client = Client(Register()))
            {
                // The three settings are joined with '|' so one assertion checks them all and a
                // failure shows the whole string.
                var settings = JObject.Parse(client.GetStringAsync("Api/GetWMSSettings").Result);
                Assert.Equal("2|dd.MM.yyyy|HH:mm", (string)settings["QuantityPrecision"] + "|" + (string)settings["DateFormat"] + "|" + (string)settings["TimeFormat"]);

                // The partner code is the last path segment, and the answer is an array of rows.
                var shipTo = JArray.Parse(client.GetStringAsync("api/SAPLineAdditionalFields/ERP-C1").Result);
                // Assert.Equal compares sequences in order, so the answer must list Dock 1 before
                // Dock 2, the reverse of insertion order; the bill-to Office and ERP-C2's Other
                // must not appear.
                Assert.Equal(new[] { "Dock 1", "Dock 2" }, Column(shipTo, "ShipToCode"));
            }
        }

        /// A48's posting route: the receipt is created (201).
        private static void PostProductionReceipt(string body)
        {
            // Each posting registers a new token and disposes its client afterwards.
            using (var client = Client(Register()))
            {
                var r = client.PostAsync("api/SAPProductionReceipt", new StringContent(body, Encoding.UTF8, "application/json")).Result;
                // The response body is the failure message, so a refused posting reports the
                // service's error text and not only its status.
                Assert.True(r.StatusCode == HttpStatusCode.Created, r.Content.ReadAsStringAsync().Result);
            }
        }

        /// A48's posting: the receipt line of a production order gets the order's item, its batch and stock, and the order's completed quantity grows.
        [Fact]
        public void AProductionReceiptTakesTheOrdersItemAndCompletesTheOrder()
        {
            // ON CONFLICT DO NOTHING lets the warehouse row already exist from another test. The
            // order starts with 1 completed of 10 planned.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('ERP-W', 'Production') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('ERP-FG', 'Finished good', 'Y');
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""CmpltQty"", ""Status"", ""Warehouse"") VALUES (94901, 94901, 'ERP-FG', 10, 1, 'R', 'ERP-W');");
            // Header DocEntry names the production order the receipt is based on. The Items child
            // holds one line for the finished good, with one batch sub line of the same quantity,
            // 4.
            string body = "{\"Header\":[{\"Name\":\"DocEntry\",\"Value\":94901},{\"Name\":\"Series\",\"Value\":-1},{\"Name\":\"Remarks\",\"Value\":\"ERP48\"},{\"Name\":\"Ref2\",\"Value\":\"\"}],"
                + "\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"ERP-FG\"},{\"Name\":\"UoM\",\"Value\":\"\"},{\"Name\":\"Quantity\",\"Value\":4},"
                + "{\"Name\":\"WhsCode\",\"Value\":\"ERP-W\"}],\"SubLines\":[{\"Properties\":[{\"Name\":\"LineId\",\"Value\":0},{\"Name\":\"DistNumber\",\"Value\":\"ERP-LOT\"},{\"Name\":\"Quantity\",\"Value\":4}]}]}]}]}";
            PostProductionReceipt(body);
            // IGN1 lines based on the order are found by BaseType 202 and BaseEntry, and their
            // batch rows in IBT1 are joined on the same document with BaseType 59. The four fields
            // are concatenated so one comparison checks item, warehouse, integer quantity and
            // batch.
            Assert.Equal("ERP-FG|ERP-W|4|ERP-LOT", TestDatabase.Scalar(@"SELECT L.""ItemCode"" || '|' || L.""WhsCode"" || '|' || CAST(L.""Quantity"" AS int) || '|' || B.""BatchNum""
                FROM ""IGN1"" L JOIN ""IBT1"" B ON B.""DocEntry"" = L.""DocEntry"" AND B.""BaseType"" = 59 WHERE L.""BaseType"" = 202 AND L.""BaseEntry"" = 94901"));
            // No stock was seeded for this item and warehouse, so an on-hand of 4 is the receipt
            // alone.
            Assert.Equal(4m, TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'ERP-FG' AND ""WhsCode"" = 'ERP-W'"));
            // The 1 completed before plus the 4 received gives 5.
            Assert.Equal(5m, TestDatabase.Scalar(@"SELECT ""CmpltQty"" FROM ""OWOR"" WHERE ""DocEntry"" = 94901"));
        }

        /// A48's posting of a plain item: a line without batch or serial sub lines is received with its own quantity.
        [Fact]
        public void AProductionReceiptOfAPlainItemTakesTheLinesQuantity()
        {
            // Same setup as the batch case, but the item has no batch flag and the order starts at
            // 0 completed.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('ERP-W', 'Production') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('ERP-PL', 'Plain good');
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""CmpltQty"", ""Status"", ""Warehouse"") VALUES (94902, 94902, 'ERP-PL', 10, 0, 'R', 'ERP-W');");
            // SubLines is an empty array, so the received quantity 3 can only come from the line
            // itself.
            string body = "{\"Header\":[{\"Name\":\"DocEntry\",\"Value\":94902},{\"Name\":\"Series\",\"Value\":-1},{\"Name\":\"Remarks\",\"Value\":\"\"},{\"Name\":\"Ref2\",\"Value\":\"\"}],"
                + "\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"ERP-PL\"},{\"Name\":\"UoM\",\"Value\":\"\"},{\"Name\":\"Quantity\",\"Value\":3},"
                + "{\"Name\":\"WhsCode\",\"Value\":\"ERP-W\"}],\"SubLines\":[]}]}]}";
            PostProductionReceipt(body);
            // 0 completed + 3 received = 3.
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""CmpltQty"" FROM ""OWOR"" WHERE ""DocEntry"" = 94902"));
        }

        /// A48 as the hand-held client runs it: the scanned order's line opens its item step, a scanned batch and a typed bin fill it, the step puts it on the line and the document is posted.
        [Fact]
        public void A48_AScannedOrdersBatchIsReceivedIntoABin()
        {
            // The warehouse has bins activated and two bins. The item carries a barcode, batch
            // management and an inventory unit. The order is deleted before it is inserted, so
            // each run starts it at 0 completed.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('PRW9', 'Production receipts', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (8911, 'PRW9-IN1', 'PRW9'), (8912, 'PRW9-IN2', 'PRW9') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""CodeBars"", ""ManBtchNum"", ""InvntryUom"") VALUES ('PRC-CHAIR', 'Chair', '04000000089016', 'Y', 'pcs') ON CONFLICT DO NOTHING;
                DELETE FROM ""OWOR"" WHERE ""DocEntry"" = 8901;
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""CmpltQty"", ""Status"", ""Warehouse"") VALUES (8901, 8901, 'PRC-CHAIR', 6, 0, 'R', 'PRW9');");
            // The scanner routes below all run under this token from RegisterWithScanner, not a
            // plain Register.
            string token = ServiceHost.RegisterWithScanner();
            using (var client = Client(token))
            {
                // Every step goes through the same client and token.
                string Send(HttpMethod method, string route, string body) => ServiceHost.Sent(client, method, route, body);
                // Wraps a business item with the raw scan; SerializeObject quotes and escapes the
                // raw text, so control characters in it stay valid JSON.
                string Scan(JToken item, string raw) => "{\"BusinessItem\":" + item + ",\"ScannerData\":{\"RawData\":" + Newtonsoft.Json.JsonConvert.SerializeObject(raw) + "}}";
                // The workflow's bound object is the empty receipt document that the first scan
                // fills.
                var view = JObject.Parse(client.GetStringAsync("api/workflows/SAPProductionReceipt").Result)["DataBinding"]["Object"];
                // Scanning the order number returns the receipt document with the order's line on
                // it.
                var doc = JObject.Parse(Send(HttpMethod.Put, "api/SAPProductionReceipt/Scanner/ProductionOrder", Scan(view, "8901")));
                // Single() also asserts that the order produced exactly one line.
                var line = doc["Childs"][0]["Properties"].Single()["Properties"];
                // The line's WMSLineNum selects the line whose item step opens; the whole document
                // is the request body.
                var item = JObject.Parse(Send(HttpMethod.Put, "api/SAPProductionReceipt/Workflow/SAPProductionReceiptItem?wmsLineNum=" + line.First(p => (string)p["Name"] == "WMSLineNum")["Value"], doc.ToString()))["DataBinding"]["Object"];
                // The storage-info scan gets both the document and the item step in its
                // placeholder and returns the item filled from the scanned data. The final
                // assertion expects batch CH-B2 and quantity 3 from this scan.
                item = JObject.Parse(Send(HttpMethod.Put, "api/SAPProductionReceipt/Scanner/StorageInfo", "{\"PlaceHolder\":{\"BusinessItems\":[" + doc + "," + item + "]},\"ScannerData\":{\"RawData\":"
                    + Newtonsoft.Json.JsonConvert.SerializeObject("]C1010400000008901617281130303\u001d10CH-B2") + "}}"));
                // The bin is typed, not scanned, so the test writes it straight into the item's
                // header.
                item["Header"].First(p => (string)p["Name"] == "BinCode")["Value"] = "PRW9-IN1";
                // ProcessWorkflow puts the item step onto its line and returns the updated
                // document, which is then posted as it is.
                doc = JObject.Parse(Send(HttpMethod.Put, "api/SAPProductionReceipt/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
                Send(HttpMethod.Post, "api/SAPProductionReceipt", doc.ToString());
            }
            // Joins the receipt line to its batch row, the batch's master row for the same item,
            // and that batch's bin quantity row. The result therefore shows bin 8911, which is
            // PRW9-IN1 as typed above. The quantity 3 comes from the scan, not from the order's
            // planned 6.
            Assert.Equal("PRC-CHAIR|PRW9|3|CH-B2|8911", TestDatabase.Scalar(@"SELECT L.""ItemCode"" || '|' || L.""WhsCode"" || '|' || CAST(L.""Quantity"" AS int) || '|' || B.""BatchNum"" || '|' || Q.""BinAbs""
                FROM ""IGN1"" L JOIN ""IBT1"" B ON B.""DocEntry"" = L.""DocEntry"" AND B.""BaseType"" = 59 JOIN ""OBTN"" N ON N.""DistNumber"" = B.""BatchNum"" AND N.""ItemCode"" = L.""ItemCode""
                JOIN ""OBBQ"" Q ON Q.""SnBMDAbs"" = N.""AbsEntry"" WHERE L.""BaseType"" = 202 AND L.""BaseEntry"" = 8901"));
            // 0 completed + 3 received.
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""CmpltQty"" FROM ""OWOR"" WHERE ""DocEntry"" = 8901"));
        }
    }
}

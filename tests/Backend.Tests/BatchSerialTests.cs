/*
 * Tests batch and serial information and serial selection over HTTP, against rows seeded in each
 * test. The first two tests share one lazily registered token. They send business items with the
 * Put and Header helpers and use Column to read one named value from each returned row. The first
 * covers batch lists per bin or warehouse, locations, details, numbers shared by items, and
 * scanning; the second covers accepting an edited serial and listing a bin's serials. The third
 * drives an inventory transfer from scan to posting with typed placeholders, then checks the
 * serials and warehouses written to the database.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A14 batch and serial info; A16 serial selection and accept.</summary>
    public class BatchSerialTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        [Fact]
        public void BatchInfoListsBatchesOfItemInBinTheirLocationsAndNumbersSharedByItems()
        {
            var client = ServiceHost.Client(Token.Value);
            // Warehouse A14W has bins 914001 and 914002; A14V has no bins. Batch A14-L1 exists for
            // A14-B and A14-C, and serial A14-L1 for A14-S, so three items share one number.
            // A14-B's L1 has 7 in A14W (4 in bin 914001, 3 in 914002) and 2 in A14V; its L2 has 3,
            // all in 914002.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A14W', 'A14', 'Y'), ('A14V', 'A14 V', 'N');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (914001, 'A14W-01', 'A14W'), (914002, 'A14W-02', 'A14W');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A14-B', 'A14 batch item', 'Y'), ('A14-C', 'A14 other', 'Y');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"") VALUES ('A14-S', 'A14 serial item', 'Y');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"", ""InDate"") VALUES (914101, 'A14-B', 1, 'A14-L1', '2026-01-02'), (914102, 'A14-B', 2, 'A14-L2', '2026-01-02'), (914103, 'A14-C', 1, 'A14-L1', '2026-01-02');
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (914201, 'A14-S', 1, 'A14-L1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('A14-B', 1, 'A14W', 914101, 7), ('A14-B', 2, 'A14W', 914102, 3), ('A14-B', 1, 'A14V', 914101, 2);
                INSERT INTO ""OBBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A14-B', 914101, 914001, 'A14W', 4), ('A14-B', 914101, 914002, 'A14W', 3), ('A14-B', 914102, 914002, 'A14W', 3);");

            // With a bin given, only bin 914001 counts. L1 is listed with its 4 there, and L2 is
            // absent because its 3 lie in 914002.
            var inBin = Put(client, "api/BatchSerialInfo/GetBatchList", Header(("TransactionWMS", 0), ("ItemCode", "A14-B"), ("WhsCode", "A14W"), ("BinAbsEntry", 914001)));
            Assert.Equal(new[] { "A14-L1" }, Column(inBin, "DistNumber"));
            // Quantities come back as decimal strings, so they are parsed and rounded to whole
            // numbers before comparing.
            Assert.Equal(new[] { "4" }, Column(inBin, "Quantity").Select(q => decimal.Parse(q).ToString("0")).ToArray());
            // Without a bin the warehouse stock of A14V is listed, and only L1 has any there (2).
            var noBins = Put(client, "api/BatchSerialInfo/GetBatchList", Header(("TransactionWMS", 0), ("ItemCode", "A14-B"), ("WhsCode", "A14V")));
            Assert.Equal(new[] { "A14-L1" }, Column(noBins, "DistNumber"));

            // Batch entry 914101 gives A14V with an empty BinCode, since that warehouse has no
            // bins, and one A14W row for each bin holding it.
            var locations = Put(client, "api/BatchSerialInfo/GetBatchSerialLocationsWithQty", Header(("TransactionWMS", 0), ("Type", "BN"), ("AbsEntry", 914101)));
            // Each row is itself an array; wrapping it in a JArray lets Column read its first
            // value.
            Assert.Equal(new[] { "A14V/", "A14W/A14W-01", "A14W/A14W-02" }, locations.Select(r => Column(new JArray(r), "WhsCode")[0] + "/" + Column(new JArray(r), "BinCode")[0]).ToArray());

            // Details: the number's fields, each non-empty one a row, then its quantities per warehouse.
            string Details(string type, int abs) => string.Join("|", Column(Put(client, "api/BatchSerialInfo/GetBatchSerialListDetails", Header(("TransactionWMS", 0), ("Type", type), ("AbsEntry", abs))), "Field1"));
            // Admission date is InDate in day.month.year form. The quantities are the OBTQ rows, 2
            // in A14V and 7 in A14W, shown with two decimals.
            Assert.Equal("A14-B|A14-L1|Admission date: 02.01.2026|Status: 0|Quantities|A14V: 2.00|A14W: 7.00", Details("BN", 914101));
            Assert.Equal("A14-S|A14-L1|Status: 0", Details("SN", 914201));
            // Entry 914199 has no number, so no rows come back and the joined string is empty.
            Assert.Equal("", Details("BN", 914199));

            // A search by DistNumber alone finds the number under all three items: as a batch (BN)
            // for A14-B and A14-C, and as a serial (SN) for A14-S. Sorting makes the check
            // independent of row order.
            var shared = Put(client, "api/BatchSerialInfo/GetBatchAndSerialList?pageSize=50", Header(("TransactionWMS", 0), ("DistNumber", "A14-L1")));
            Assert.Equal(new[] { "A14-B/BN", "A14-C/BN", "A14-S/SN" }, shared.Select(r => Column(new JArray(r), "ItemCode")[0] + "/" + Column(new JArray(r), "Type")[0]).OrderBy(x => x).ToArray());

            // A scanned number several items share asks which one; an unknown one is refused.
            var token = client.DefaultRequestHeaders.GetValues("token").First();
            // The scanner route is used after a bar code scanner is registered for this
            // connection. The token is read back from the client's default headers to find the
            // connection.
            CylaLia.WebAPI.Tools.IdentityTools.Manager.RegisterBarCodeScanner(new HttpRequestMessage(), CylaLia.Connection.ConnectionManager.Manager.GetConnection(token), token);
            JToken Scan(string raw) => Put(client, "api/BatchesSerialsInfo/Scanner", "{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":" + Header(("TransactionWMS", 0)) + "}");
            // A14-L1 belongs to three items, so the answer's Header has ShowMultiBatch set to
            // true.
            Assert.Contains(Scan("A14-L1")["Header"], h => (string)h["Name"] == "ShowMultiBatch" && (bool)h["Value"]);
            Assert.Contains("Not valid batch/serial", Scan("A14-NONE").ToString());
            // A number only one item has is that item's batch.
            Assert.Equal("914102|A14-B", string.Join("|", new[] { "AbsEntry", "ItemCode" }.Select(n => (string)Scan("A14-L2")["Header"].First(h => (string)h["Name"] == n)["Value"])));
        }
    
        [Fact]
        public void SerialsOfBinAreListedAndAnEditedSerialIsAcceptedUnlessItRepeatsOne()
        {
            var client = ServiceHost.Client(Token.Value);
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"") VALUES ('A16-I', 'A16 item', 'Y');
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (916001, 'A16-I', 1, 'A16-OLD');");
            string Body(string edit) => Header(("EmptySerialEdit", edit), ("Position", 1), ("Quantity", 2)).TrimEnd('}') +
                ",\"Childs\":[{\"Id\":\"BinData\",\"Properties\":[{\"Properties\":[{\"Name\":\"LineId\",\"Value\":1},{\"Name\":\"DistNumber\",\"Value\":\"A16-SN1\"}]},{\"Properties\":[{\"Name\":\"LineId\",\"Value\":2},{\"Name\":\"DistNumber\",\"Value\":\"\"}]}]}]}";
            var accepted = Put(client, "api/SerialNumbers/AcceptEditSerials", Body("A16-SN2"));
            // Position 1 selects the second BinData line, at index 1 (the empty one), which now
            // holds A16-SN2.
            Assert.Equal("A16-SN2", (string)accepted["Childs"][0]["Properties"][1]["Properties"].First(p => (string)p["Name"] == "DistNumber")["Value"]);
            // Refused when the edit repeats a serial already on another line of the same body.
            Assert.Contains("This serial number entry already exists", Put(client, "api/SerialNumbers/AcceptEditSerials", Body("A16-SN1")).ToString());
            // Refused as well when the edit matches a serial already stored for the item in OSRN.
            Assert.Contains("This serial number entry already exists", Put(client, "api/SerialNumbers/AcceptEditSerials", Body("A16-OLD")).ToString());

            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A16W', 'A16', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (916101, 'A16W-01', 'A16W'), (916102, 'A16W-02', 'A16W');
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (916002, 'A16-I', 2, 'A16-S2'), (916003, 'A16-I', 3, 'A16-S3');
                INSERT INTO ""OSRQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('A16-I', 2, 'A16W', 916002, 1), ('A16-I', 3, 'A16W', 916003, 1);
                INSERT INTO ""OSBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A16-I', 916002, 916101, 'A16W', 1), ('A16-I', 916003, 916102, 'A16W', 1);");
            // The body carries two business items: the transaction first, then the item with its
            // warehouse, bin and BinEnabled. With bin 916102, only A16-S3, which is held there, is
            // expected; A16-S2 sits in bin 916101.
            var serials = Put(client, "api/SerialNumbers/GetSerialListForWhsAndItem", "{\"BusinessItems\":[" + Header(("TransactionWMS", 0)) + "," + Header(("ItemCode", "A16-I"), ("WhsCode", "A16W"), ("BinAbsEntry", 916102), ("BinEnabled", true)) + "]}");
            Assert.Equal(new[] { "A16-S3" }, Column(serials, "DistNumber"));

            var selected = Put(client, "api/serialnumbers/accept", "{\"BusinessItems\":[" + Header(("ItemCode", "A16-I")) + "," + Header(("ItemCode", "A16-X")) + "]}");
            // The returned header is the first business item's, with ItemCode A16-I.
            Assert.Equal("A16-I", (string)selected["Header"][0]["Value"]);
        }

        [Fact]
        public void ASerialPickedFromTheTransfersSerialListIsPostedWithTheTransfer()
        {
            // Two serial items with all their serials in SR1: SCAN-X5 has three and SCAN-Y2 has
            // one. The OUOM insert adds pcs only if no row has that code yet.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('SR1', 'SR1'), ('SR2', 'SR2');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"", ""ManSerNum"") VALUES ('SCAN-X5', 'X5 serial item', 'pcs', 'Y'), ('SCAN-Y2', 'Y2 serial item', 'pcs', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('SCAN-X5', 'SR1', 3), ('SCAN-X5', 'SR2', 0), ('SCAN-Y2', 'SR1', 1), ('SCAN-Y2', 'SR2', 0);
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (936501, 'SCAN-X5', 1, 'X5-0001'), (936502, 'SCAN-X5', 2, 'X5-0002'), (936503, 'SCAN-X5', 3, 'X5-0003'),
                    (936504, 'SCAN-Y2', 1, 'Y2-0001');
                INSERT INTO ""OSRQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('SCAN-X5', 1, 'SR1', 936501, 1), ('SCAN-X5', 2, 'SR1', 936502, 1), ('SCAN-X5', 3, 'SR1', 936503, 1),
                    ('SCAN-Y2', 1, 'SR1', 936504, 1);
                INSERT INTO ""OUOM"" (""UomEntry"", ""UomCode"", ""UomName"") SELECT 936001, 'pcs', 'pcs' WHERE NOT EXISTS (SELECT 1 FROM ""OUOM"" WHERE ""UomCode"" = 'pcs') ON CONFLICT DO NOTHING;");
            // This test logs in with the transfer tests' helper instead of the class token and
            // reuses their NewTransfer and Item helpers.
            var client = ServiceHost.Client(InventoryTransferTests.Login());
            // Asserts a success status, with the body as the message, and returns the response so
            // calls can be chained.
            HttpResponseMessage Ok(HttpResponseMessage r) { Assert.True(r.IsSuccessStatusCode, r.Content.ReadAsStringAsync().Result); return r; }
            var doc = InventoryTransferJobTests.NewTransfer(client, "SR1");
            // Scanning the item code against the document opens the item step; Item reads the
            // business item from the answer.
            var item = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/inventorytransfer/scanner?scannerValue=SCAN-X5", doc).Result));
            // The item step's serial list; the user picks X5-0002 and accepts it.
            var places = new BusinessItemPlaceholder();
            places.BusinessItems.AddRange(new[] { doc, item });
            var serials = Ok(client.PutAsJsonAsync("api/SerialNumbers/GetSerialListForWhsAndItem", places).Result).Content.ReadAsAsync<SimpleBusinessItem[]>().Result;
            // All three X5 serials in SR1 are offered.
            Assert.Equal(new[] { "X5-0001", "X5-0002", "X5-0003" }, serials.Select(b => (string)b.Header.GetValue<string>("DistNumber")).OrderBy(b => b).ToArray());
            item["DistNumber"] = "X5-0002";
            places = new BusinessItemPlaceholder();
            places.BusinessItems.AddRange(new[] { item, doc });
            item = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/serialnumbers/accept", places).Result));
            var scan = new ScannerPlaceholder { PlaceHolder = new BusinessItemPlaceholder() };
            scan.PlaceHolder.BusinessItems.AddRange(new[] { doc, item });
            // processworkflow with the document and the accepted item returns the updated
            // document, which the next scan then starts from.
            doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/inventoryTransfers/scan/processworkflow", scan).Result));
            // SCAN-Y2's serial Y2-0001 typed in the item step and accepted.
            item = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/inventorytransfer/scanner?scannerValue=SCAN-Y2", doc).Result));
            item["DistNumber"] = "Y2-0001";
            places = new BusinessItemPlaceholder();
            places.BusinessItems.AddRange(new[] { item, doc });
            item = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/serialnumbers/accept", places).Result));
            scan = new ScannerPlaceholder { PlaceHolder = new BusinessItemPlaceholder() };
            scan.PlaceHolder.BusinessItems.AddRange(new[] { doc, item });
            doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/inventoryTransfers/scan/processworkflow", scan).Result));
            // ToWhsCode is set once both lines are on the document, and DoPutAway then moves it to
            // put-away.
            doc["ToWhsCode"] = "SR2";
            doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/InventoryTransfers/DoPutAway", doc).Result));
            // Childs[1] holds the document lines. The local function reads doc when it is called,
            // so it sees the document the latest call returned.
            int LineNum(string code) => doc.Childs[1].Properties.Single(l => l["ItemCode"] == code)["WMSLineNum"];
            // X5 is put away in one call that passes X5-0002 as both distNumber and serialNumber,
            // with quantity 1.
            doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync($"api/Inventorytransfers/Workflow/PutAwayItem?itemCode=SCAN-X5&wmsLineNum={LineNum("SCAN-X5")}&toWhsCode=SR2"
                + "&quantity=1&openQty=0&scanQuantity=1&distNumber=X5-0002&serialNumber=X5-0002", doc).Result));
            // SCAN-Y2 put away through its put-away step: its serial scanned, the warehouse validated, processPutAway.
            var put = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync($"api/Inventorytransfers/Workflow/PutAwayItem?itemCode=SCAN-Y2&wmsLineNum={LineNum("SCAN-Y2")}&toWhsCode=SR2&quantity=1&openQty=0", doc).Result));
            put["DistNumber"] = "Y2-0001";
            places = new BusinessItemPlaceholder();
            places.BusinessItems.AddRange(new[] { doc, put });
            // validatePutAway with type=whs checks the target warehouse, and its answer replaces
            // the put-away item before processPutAway.
            places.BusinessItems[1] = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/InventoryTransfers/validatePutAway?itemCode=SCAN-Y2&type=whs", places).Result));
            doc = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/InventoryTransfers/processPutAway?itemCode=SCAN-Y2", places).Result));
            // Completed "1" on Y2's line shows its put-away is done.
            Assert.Equal("1", (string)doc.Childs[1].Properties.Single(l => l["ItemCode"] == "SCAN-Y2")["Completed"]);
            // Posting the document answers 201 Created.
            Assert.Equal(System.Net.HttpStatusCode.Created, Ok(client.PostAsJsonAsync("API/InventoryTransfers", doc).Result).StatusCode);
            // The serial rows of the posted transfer (BaseType 67) hold only the two picked
            // serials, sorted and joined with ";". X5-0001 and X5-0003 are not among them.
            Assert.Equal("X5-0002;Y2-0001", TestDatabase.Scalar(@"SELECT STRING_AGG(""IntrSerial"", ';' ORDER BY ""IntrSerial"") FROM ""SRI1"" WHERE ""ItemCode"" LIKE 'SCAN-%' AND ""BaseType"" = 67"));
            // Both moved serials now have a positive quantity only in SR2: two rows, both SR2, and
            // none in SR1.
            Assert.Equal("SR2;SR2", TestDatabase.Scalar(@"SELECT STRING_AGG(""WhsCode"", ';') FROM ""OSRQ"" WHERE ""MdAbsEntry"" IN (936502, 936504) AND ""Quantity"" > 0"));
        }
    }
}

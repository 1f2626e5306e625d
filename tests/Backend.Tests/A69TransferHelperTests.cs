/*
 * Tests the stock transfer read routes end to end against the test database: each test seeds rows
 * with SQL, calls the service over HTTP and checks the JSON it gets back. Transfer() deletes and
 * re-inserts one fixed transfer before each test, so the tests do not depend on their order or on
 * earlier runs. Get asserts a 200 answer and parses the body, and Value picks a named entry out of
 * the Name/Value property arrays the response uses. The last test writes its transfer through the
 * posting route instead of SQL and reads it back.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Job A69: the transfer helper routes of InventoryTransfersController.TransferByNumber read a stock transfer with its bin allocations
    /// (GET api/InventoryTransfers/{id}?docEntry=... or ?docNum=...; api/InventoryTransfers itself is A22's POST route).
    /// A71 (DraftsController.UdoDrafts) stays out of the build, so it has no test.</summary>
    public class A69TransferHelperTests
    {
        /// A stock transfer (DocEntry 69001) of two lines from A69-W to A69-X: line 0 allocated to bin A69-B1, line 1 without bins.
        private static void Transfer()
        {
            TestDatabase.Execute(@"DELETE FROM ""OWTR"" WHERE ""DocEntry"" = 69001; DELETE FROM ""WTR1"" WHERE ""DocEntry"" = 69001;
                DELETE FROM ""OBTL"" WHERE ""BaseType"" = 67 AND ""DocEntry"" = 69001; DELETE FROM ""OBIN"" WHERE ""AbsEntry"" IN (69001, 69002);
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (69001, 'A69-B1', 'A69-W'), (69002, 'A69-B2', 'A69-W');
                INSERT INTO ""OWTR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""Filler"", ""ToWhsCode"") VALUES (69001, 69001, 67, 'A69-W', 'A69-X');
                INSERT INTO ""WTR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""FromWhsCod"", ""WhsCode"") VALUES
                    (69001, 0, 67, 'A69-I1', 5, 'A69-W', 'A69-X'), (69001, 1, 67, 'A69-I2', 3, 'A69-W', 'A69-X');
                INSERT INTO ""OBTL"" (""BaseType"", ""DocEntry"", ""LineNum"", ""LogInstanc"", ""ItemCode"", ""WhsCode"", ""BinAbs"", ""Quantity"", ""ActionType"")
                    VALUES (67, 69001, 0, 0, 'A69-I1', 'A69-W', 69001, 5, 2);");
        }

        private static JToken Get(string route)
        {
            // Each call opens its own client and disposes it, so no state is carried between
            // requests.
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var r = client.GetAsync(route).Result;
                var body = r.Content.ReadAsStringAsync().Result;
                // Passing the body as the message makes a failed status show the server's error
                // text.
                Assert.True(r.StatusCode == HttpStatusCode.OK, body);
                return JToken.Parse(body);
            }
        }

        /// <summary>
        /// First throws when no property has that name, so a missing property fails the test
        /// instead of yielding null.
        /// </summary>
        private static JToken Value(JToken properties, string name) => properties.First(p => (string)p["Name"] == name)["Value"];

        [Fact]
        public void TheTransferReadByDocEntryHasItsLinesInTheAskedOrderWithTheirBinAllocations()
        {
            Transfer();
            var transfer = Get("api/InventoryTransfers/1?docEntry=69001&orderBy=LineNum%20desc");
            Assert.Equal(1, (int)Value(transfer["Header"], "U_WMS_Status"));
            var lines = transfer["Childs"][0]["Properties"];
            Assert.Equal(new[] { "A69-I2", "A69-I1" }, lines.Select(l => (string)Value(l["Properties"], "ItemCode")));
            Assert.All(lines, l => Assert.Equal(1, (int)Value(l["Properties"], "WMSStatus")));
            var allocation = Value(lines[1]["Properties"], "BinAllocations").Single();
            Assert.Equal((69001, "A69-B1", 5d), ((int)Value(allocation["Properties"], "BinAbsEntry"), (string)Value(allocation["Properties"], "BinCode"), (double)Value(allocation["Properties"], "Quantity")));
            Assert.Empty(Value(lines[0]["Properties"], "BinAllocations"));
        }

        [Fact]
        public void TheTransferReadByDocNumForBinsAllocatesTheLinesWithoutABinThereAndDropsTheOtherBins()
        {
            Transfer();
            // DocEntry stays 69001 while DocNum changes, so a match on 69101 shows the lookup goes
            // by document number.
            TestDatabase.Execute(@"UPDATE ""OWTR"" SET ""DocNum"" = 69101 WHERE ""DocEntry"" = 69001");
            var lines = Get("api/InventoryTransfers/1?docNum=69101&bins=A69-Wx69002")["Childs"][0]["Properties"];
            // Line 1 had no bin: it is allocated to the requested bin; line 0's own bin A69-B1 was not requested and is dropped.
            Assert.Equal(69002, (int)lines[1]["SubLines"].Single()["Properties"].First(p => (string)p["Name"] == "BinAbsEntry")["Value"]);
            // Each line's bin allocations are its own, not those of every line.
            Assert.Equal(69002, (int)Value(Value(lines[1]["Properties"], "BinAllocations").Single()["Properties"], "BinAbsEntry"));
            Assert.Empty(lines[0]["SubLines"]);
        }

        [Fact]
        public void AnITRNumberReadsTheTransferOfTheWarehouseItIsConfiguredForAndAnUnknownOneIsNotFound()
        {
            Transfer();
            // Both tables are emptied first so only this configuration row, which maps ITR-69 to
            // warehouse A69-W and type 67, can match.
            TestDatabase.Execute(@"DELETE FROM ""OIGT""; DELETE FROM ""@CT_PF_CFG1"";
                INSERT INTO ""OIGT"" (""DocEntry"", ""FromWhsCod"") VALUES (69001, 'A69-W');
                INSERT INTO ""@CT_PF_CFG1"" (""U_CT_WHSC"", ""U_CT_DOCTP"", ""U_CT_DOCNUM"") VALUES ('A69-W', 67, 'ITR-69');");
            Assert.Equal(new[] { "A69-I1", "A69-I2" }, Get("api/InventoryTransfers/1?docNum=ITR-69")["Childs"][0]["Properties"].Select(l => (string)Value(l["Properties"], "ItemCode")));
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var r = client.GetAsync("api/InventoryTransfers/1?docNum=ITR-404").Result;
                // The status name and the body are joined into one string, so the code and the
                // not-found message are checked in a single comparison.
                Assert.Equal("InternalServerError Object not found: Inventory transfer with docnum=ITR-404", r.StatusCode + " " + r.Content.ReadAsStringAsync().Result);
            }
        }

        /// A transfer posted through A26's route reads back with its lines of its object type (67).
        [Fact]
        public void APostedTransferReadsBackWithItsObjectTypeOnItsLines()
        {
            // The seeded quantity of 4 matches the quantity of the single line posted below.
            InventoryTransferTests.Stock("A69-I3", "A69-P", "A69-Q", 4);
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                Assert.Equal(HttpStatusCode.OK, client.PostAsync("Documents/InventoryTransfer/CreateInventoryTransfer", new StringContent(@"{""Interactive"":false,""Warehouse"":""A69-Q"",""Lines"":[{""ItemCode"":""A69-I3"",
                    ""Warehouse"":""A69-P"",""Uom"":""pcs"",""ManagedBy"":""Bin"",""Uoms"":[{""UomCode"":""pcs""}],""Details"":[{""ItemCode"":""A69-I3"",""Warehouse"":""A69-P"",""Uom"":""pcs"",""FromUoM"":""pcs"",""Quantity"":4,""DistNumber"":""""}]}]}",
                    Encoding.UTF8, "application/json")).Result.StatusCode);
            // The highest DocEntry among A69-I3 lines is taken as the transfer just posted, since
            // earlier runs may have left others for the same item; Single then requires that
            // transfer to have exactly one line.
            var line = Get("api/InventoryTransfers/1?docEntry=" + TestDatabase.Scalar(@"SELECT MAX(""DocEntry"") FROM ""WTR1"" WHERE ""ItemCode"" = 'A69-I3'"))["Childs"][0]["Properties"].Single();
            Assert.Equal(67, (int)Value(line["Properties"], "ObjType"));
        }
    }
}

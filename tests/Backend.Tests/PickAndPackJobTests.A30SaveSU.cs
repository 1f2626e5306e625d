/*
 * Tests the pick-and-pack service's storage-unit steps over HTTP against the test database. The
 * steps covered are saving a unit onto a pick list, the cancel choice offered for a new outgoing
 * unit, the transaction a new unit is made for, and a unit scanned on a pick list and packed with
 * its picks. Each test seeds rows with TestDatabase.Execute and then calls the routes in order.
 * The JSON each route answers becomes part of the next request. The tables the service wrote are
 * read back at the end.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A30_SaveSURecordsTheNewUnitOnThePickListAndRefusesOneWithoutCode()
        {
            // The number PickList returns is used as the pick list's entry in every route below,
            // and also as the sales order's DocEntry and DocNum, so all seeded rows point at one
            // number.
            int abs = PickAndPackTests.PickList("PPJ-I30", "PPJW30");
            // Seeds an order line of 5 of the item in PPJW30 and a PKL2 row with RelQtty 5 on bin
            // 0 for the same entry. These are the rows savesu and the later scan work from.
            TestDatabase.Execute($@"INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES ({abs}, {abs}, 17, 'PPJ-C30');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"") VALUES ({abs}, 0, 17, 'PPJ-I30', 5, 5, 5, 'PPJW30');
                INSERT INTO ""PKL2"" (""AbsEntry"", ""PickEntry"", ""Pkl2LinNum"", ""ItemCode"", ""BinAbs"", ""RelQtty"") VALUES ({abs}, 0, 0, 'PPJ-I30', 0, 5)");
            // Save sends the pick list header (base order, type 17, pick entry) followed by the
            // unit's header as two BusinessItems. It returns the raw answer text, so both the
            // saved code and an error message can be checked with Contains.
            string Save(string suCode) => Send("api/pickandpack/savesu?printerName=", "{\"BusinessItems\":[" + Header(("BaseDocEntry", abs), ("BaseDocumentType", 17), ("PickAbsEntry", abs))
                + "," + Header(("SUCode", suCode), ("SSCC", ""), ("CardCode", "PPJ-C30"), ("NetWgt", 0), ("GrossWgt", 0)) + "]}").Content.ReadAsStringAsync().Result;

            Assert.Contains("PPJ-S30", Save("PPJ-S30"));
            // The unit's row in @CT_WMS_OSUA records the pick list number in U_TrnEntry.
            Assert.Equal(abs, TestDatabase.Scalar(@"SELECT ""U_TrnEntry"" FROM ""@CT_WMS_OSUA"" WHERE ""U_SUCode"" = 'PPJ-S30'"));
            var list = Send($"api/pickandpack/picklists/details/{abs}", Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PickAndPack)));
            Assert.Contains("\"PPJ-S30\"", list.Content.ReadAsStringAsync().Result);
            // The unit itself is stored in @CT_WMS_OSTU with the customer code sent in its header.
            Assert.Equal("PPJ-C30", TestDatabase.Scalar(@"SELECT ""U_CardCode"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'PPJ-S30'"));
            var doc = JObject.Parse(list.Content.ReadAsStringAsync().Result);
            // Drops any existing EnableAreaCode property and appends one holding the unit code, so
            // the header never carries two. The updatepicklist call below then books the scanned
            // line into that unit.
            doc["Header"] = JArray.FromObject(doc["Header"].Where(p => (string)p["Name"] != "EnableAreaCode").Append(JObject.FromObject(new { Name = "EnableAreaCode", Value = "PPJ-S30" })));
            // The scanned line takes 2 of the 10 in stock, with no earlier quantity, no batch and
            // bins turned off.
            var line = JObject.Parse(Header(("ItemCode", "PPJ-I30"), ("WhsCode", "PPJW30"), ("WMSLineNum", 0), ("Type", "None"), ("Quantity", 2d), ("PreviousQuantity", 0d), ("DistNumber", ""), ("BinEnabled", false), ("BinAbsEntry", -1), ("StockQuantity", 10d)));
            var scan = Send("api/pickandpack/updatepicklist", new JObject { ["BusinessItems"] = new JArray(doc, line) }.ToString());
            Assert.True(scan.IsSuccessStatusCode, scan.Content.ReadAsStringAsync().Result);
            // Only the 2 scanned land on the unit's row for the item, not the 5 on the order.
            Assert.Equal(2m, TestDatabase.Scalar(@"SELECT ""U_Quantity"" FROM ""@CT_WMS_OSUA"" WHERE ""U_SUCode"" = 'PPJ-S30' AND ""U_ItemCode"" = 'PPJ-I30'"));
            // The pick list with its saved unit is posted as the scan answered it.
            using (var client = Client(Register()))
            {
                var posted = client.PostAsync("api/PickAndPack", new System.Net.Http.StringContent("{\"BusinessItems\":[" + scan.Content.ReadAsStringAsync().Result + "]}", System.Text.Encoding.UTF8, "application/json")).Result;
                // The post must answer 201 Created; otherwise the answer text is shown as the
                // failure message.
                Assert.True(System.Net.HttpStatusCode.Created == posted.StatusCode, posted.Content.ReadAsStringAsync().Result);
            }
            // PKL1 now records the 2 scanned as picked.
            Assert.Equal(2m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));
            // An empty unit code is refused with a message in the answer.
            Assert.Contains("Storage unit code is missing", Save(""));
        }

        [Fact]
        public void A30_CancelOfferedForTheUnitChoiceIsAnsweredWithoutAnError()
        {
            // The same header is sent twice: first with no choice, then answering the choice.
            string list = Header(("CardCode", "PPJ-C31"), ("WhsCode", "PPJW31"), ("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PickAndPack));
            Assert.Contains("Cancel", Send("api/PickAndPack/newoutsu", list).Content.ReadAsStringAsync().Result);
            // With selectedOption -1 the test only requires a success status.
            var cancelled = Send("api/PickAndPack/newoutsu?selectedOption=-1", list);
            Assert.True(cancelled.IsSuccessStatusCode, cancelled.Content?.ReadAsStringAsync().Result);
        }

        [Fact]
        public void A30_ANewUnitOfADeliveryIsMadeForTheDeliveryDocument()
        {
            // Made asks newoutsu with option 0 for a unit under the given transaction. It reads
            // the Transaction value from the header of the unit it gets back.
            string Made(CylaLia.Tools.Documents.TransactionWMS transaction) => (string)JObject.Parse(Send("api/PickAndPack/newoutsu?selectedOption=0",
                Header(("CardCode", "PPJ-C32"), ("WhsCode", "PPJW32"), ("TransactionWMS", (int)transaction), ("Transaction", transaction.ToString()))).Content.ReadAsStringAsync().Result)
                .SelectToken("DataBinding.Object.Header[?(@.Name=='Transaction')].Value");
            // A delivery's unit gets the document type 15, while an inventory transfer's unit gets
            // the unit table's name.
            Assert.Equal("15", Made(CylaLia.Tools.Documents.TransactionWMS.Delivery));
            Assert.Equal("CT_WMS_OSTU", Made(CylaLia.Tools.Documents.TransactionWMS.InventoryTransfer));
        }

        [Fact]
        public void A30_ANewUnitScannedOnThePickListIsPackedWithThePicksAsReturned()
        {
            // Seeds pick list 93011 for P30-BOLT and batch P30-LOT in W30B. One scanner session is
            // kept for every step that follows.
            BatchPickList(93011, "P30-BOLT", "P30-LOT", "W30B");
            var client = Client(RegisterWithScanner());
            string list = Sent(client, HttpMethod.Put, "api/PickAndPAck/ScanPickList", Scan("93011", Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PickAndPack))));
            // newsu answers the blank unit under DataBinding.Object. Its code and weights are then
            // filled in by header name before savesu.
            var unit = JObject.Parse(Sent(client, HttpMethod.Put, "api/PickAndPack/newsu", list)).SelectToken("DataBinding.Object");
            foreach (var (name, value) in new (string, object)[] { ("SUCode", "P30-SU1"), ("NetWgt", 2.5), ("GrossWgt", 3.0) })
                unit.SelectToken("Header[?(@.Name=='" + name + "')]")["Value"] = JToken.FromObject(value);
            // savesu takes the list and the filled unit as two BusinessItems, in that order.
            Sent(client, HttpMethod.Put, "api/pickandpack/savesu?printerName=", "{\"BusinessItems\":[" + list + "," + unit.ToString(Newtonsoft.Json.Formatting.None) + "]}");

            // The list with its new unit; scanning the unit opens the packing area on it.
            list = Sent(client, HttpMethod.Put, "api/pickandpack/picklists/details/93011", Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PickAndPack)));
            list = Sent(client, HttpMethod.Put, "api/pickandpack/scanner", Scan("P30-SU1", list));
            list = PickPlainAndBatch(client, list, "P30-BOLT", "P30-LOT");
            // The unit holds 5 of the bolt and 7 of batch P30-LOT-A1, all in W30B. Lines are
            // joined in LineId order, and a batch is shown only where U_DistNumber is not empty.
            Assert.Equal("W30B: P30-BOLT 5,P30-LOT P30-LOT-A1 7", TestDatabase.Scalar(@"SELECT MIN(T0.""U_WhsCode"") || ': ' || string_agg(T1.""U_ItemCode"" || COALESCE(' ' || NULLIF(T1.""U_DistNumber"", ''), '') || ' ' || T1.""U_Quantity""::int, ',' ORDER BY T1.""LineId"")
                FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""U_Code"" = 'P30-SU1'"));
            // Picked joins the list's PKL1 PickQtty values as integers, in PickEntry order.
            string Picked() => (string)TestDatabase.Scalar(@"SELECT string_agg(""PickQtty""::int::text, ',' ORDER BY ""PickEntry"") FROM ""PKL1"" WHERE ""AbsEntry"" = 93011");
            Sent(client, HttpMethod.Post, "api/PickAndPack", "{\"BusinessItems\":[" + list + "]}");
            Assert.Equal("5,7", Picked());

            // Reopened, each line reads what is picked (what went into the unit once) and the unit holds each line's content; posted as reopened, the list keeps it.
            list = Sent(client, HttpMethod.Put, "api/pickandpack/picklists/details/93011", Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PickAndPack)));
            var reopened = JObject.Parse(list);
            // DisplayQty values are sorted as text, so the order the rows are answered in does not
            // matter.
            Assert.Equal(new[] { "1", "5/12", "7/7" }, reopened.SelectTokens("Childs[0].Properties[*].Properties[?(@.Name=='DisplayQty')].Value").Select(v => (string)v).OrderBy(v => v));
            // The first license plate's content rows carry 5 and 7, in the order they are
            // answered.
            Assert.Equal(new[] { 5d, 7d }, reopened.SelectTokens("LicensePlates[0].Childs[0].Properties[*].Properties[?(@.Name=='Quantity')].Value").Select(v => (double)v));
            Sent(client, HttpMethod.Post, "api/PickAndPack", "{\"BusinessItems\":[" + list + "]}");
            // Posting the reopened list a second time leaves 5 and 7, not doubled amounts.
            Assert.Equal("5,7", Picked());
        }
    }
}

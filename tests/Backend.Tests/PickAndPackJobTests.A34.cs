/*
 * Tests dispatch control of deliveries. A scanned delivery number lists the delivery's lines. A
 * storage unit checked against it is stored with its package number. The delivery can be checked
 * by unit and then by item. Each batch of a line is listed with its own bin, and a batch item is
 * checked by its batch. Each test seeds a delivery in ODLN and DLN1 and feeds each answer into the
 * next route. The check records the posts write in @CT_WMS_OVDA are then read back.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Tools.Documents;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A34_AScannedDeliveryListsItsLinesAndAUnitCheckedForItIsRecordedWithItsPackageNumber()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PPD-I1', 'Item PPD-I1') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PPDW1', 'W PPDW1') ON CONFLICT DO NOTHING;
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES (93401, 93401, 15, 'O', 'PPD-C1');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""WhsCode"") VALUES (93401, 0, 15, 'PPD-I1', 6, 'PPDW1');");
            // Scan puts the raw value in both RawData and ScannerValue, around a header carrying
            // the dispatch-control transaction.
            string Scan(string raw) => "{\"ScannerData\":{\"RawData\":\"" + raw + "\",\"ScannerValue\":\"" + raw + "\"},\"BusinessItem\":" + Header(("TransactionWMS", (int)TransactionWMS.DispatchControl)) + "}";

            var scan = Send("api/dispatchcontrol/ScannerDelivery", Scan("93401"));
            string text = scan.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == scan.StatusCode, text);
            // The delivery's first line is the first row of its first child; it is reused in the
            // posts below.
            var line = JObject.Parse(text).SelectToken("Childs[0].Properties[0]");
            Assert.Contains("PPD-I1", line.ToString());
            // A number with no delivery row is answered with a message, not a list.
            Assert.Contains("Delivery not found", Send("api/dispatchcontrol/ScannerDelivery", Scan("93499")).Content.ReadAsStringAsync().Result);

            // SavedUnit stores a unit holding the 6 items in PPDW1; its SUCode is the unit every
            // post refers to.
            string suCode = SavedUnit(TestDatabase.OpenConnection(), "PPDW1", "PPD-I1", 6d)["SUCode"];
            // Post builds a header of delivery, unit code and any package values, then splices in
            // the scanned line as the Items child by trimming the header's closing brace.
            string Post(params (string, object)[] package) => Header(new[] { ("DocEntry", (object)"93401"), ("SUCode", suCode) }.Concat(package).ToArray()).TrimEnd('}') +
                ",\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" + line.ToString(Newtonsoft.Json.Formatting.None) + "]}]}";

            var posted = Send("api/dispatchcontrol/PostSU", Post(("PackageNumber1", "PPD-PK1")));
            Assert.True(HttpStatusCode.OK == posted.StatusCode, posted.Content.ReadAsStringAsync().Result);
            // One unit post writes two @CT_WMS_OVDA rows for the delivery.
            Assert.Equal(2L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""@CT_WMS_OVDA"" WHERE ""U_DocBaseEntry"" = '93401'"));
            Assert.Equal("PPD-PK1", TestDatabase.Scalar($@"SELECT ""U_BPPackageNo"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{suCode}'"));
            // The same unit posted with a different package number is refused with a message.
            var other = Send("api/dispatchcontrol/PostSU", Post(("PackageNumber1", "PPD-PK2")));
            Assert.Contains("This SU has already assigned different Package Number", other.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void A34_TheScannedDeliveryIsCheckedByUnitAndByItemAsReturned()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('DC-CHAIR', 'Chair'), ('DC-TABLE', 'Table') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('WDC', 'W WDC') ON CONFLICT DO NOTHING;
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES (93402, 93402, 15, 'O', 'DC-C1');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""WhsCode"") VALUES (93402, 0, 15, 'DC-CHAIR', 4, 'WDC'), (93402, 1, 15, 'DC-TABLE', 1, 'WDC');");
            // Delivery 93402 has 4 chairs and 1 table; the saved unit holds the 4 chairs.
            string suCode = SavedUnit(TestDatabase.OpenConnection(), "WDC", "DC-CHAIR", 4d)["SUCode"];
            // A register coded 93402 for this delivery places the unit on the chair item, so
            // checking the unit covers that line.
            TestDatabase.Execute($@"INSERT INTO ""@CT_WMS_OIRG"" (""Code"", ""U_TrgDocEnt"", ""U_TrgDocType"", ""U_Status"") VALUES ('93402', 93402, 15, 'O');
                INSERT INTO ""@CT_WMS_IRG1"" (""Code"", ""LineId"", ""U_LplCode"", ""U_ItemCode"") VALUES ('93402', 1, '{suCode}', 'DC-CHAIR');");
            // Answer requires status 200 and returns the text for the next request.
            string Answer(HttpResponseMessage res)
            {
                string text = res.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == res.StatusCode, text);
                return text;
            }
            string Scan(string raw, string item) => "{\"ScannerData\":{\"RawData\":\"" + raw + "\",\"ScannerValue\":\"" + raw + "\"},\"BusinessItem\":" + item + "}";
            // Checks joins each record's U_Type and U_Header flag, sorted, for this delivery.
            string Checks() => (string)TestDatabase.Scalar(@"SELECT string_agg(""U_Type"" || ' ' || ""U_Header"", ',' ORDER BY ""U_Type"", ""U_Header"") FROM ""@CT_WMS_OVDA"" WHERE ""U_DocBaseEntry"" = '93402'");

            // Delivery, unit scan and unit post each take the previous answer as their
            // BusinessItem.
            string delivery = Answer(Send("api/dispatchcontrol/ScannerDelivery", Scan("93402", Header(("TransactionWMS", (int)TransactionWMS.DispatchControl)))));
            string unit = Answer(Send("api/dispatchcontrol/scanner", Scan(suCode, delivery)));
            string checkedUnit = Answer(Send("api/dispatchcontrol/PostSU", unit));
            // The unit post alone leaves one SU record with header N.
            Assert.Equal("SU N", Checks());

            // Scanning the table's item code on the checked delivery answers its check step;
            // CheckQuantity 1 matches the line.
            var table = JObject.Parse(Answer(Send("api/dispatchcontrol/scanner", Scan("DC-TABLE", checkedUnit)))).SelectToken("DataBinding.Object");
            table.SelectToken("Header[?(@.Name=='CheckQuantity')]")["Value"] = 1;
            // Post takes the unit-checked delivery and the item step as two BusinessItems, in that
            // order.
            Answer(Send("api/dispatchcontrol/Post", "{\"BusinessItems\":[" + checkedUnit + "," + table.ToString(Newtonsoft.Json.Formatting.None) + "]}"));
            // The unit took the chair line, so checking the table completes the delivery.
            Assert.Equal("Line N,Line Y,N N,SU N", Checks());
        }
        /// A34: a delivery line of two batches, each taken from its own bin, lists each batch with its own bin only.
        [Fact]
        public void A34_EachBatchOfAScannedDeliveryLineKeepsOnlyItsOwnBin()
        {
            // One delivery line of 5 nuts in two batches: 2 of DCN-01 and 3 of DCN-02. Through
            // SnBLine, OBTL puts log instance 0 in bin 93461 and instance 1 in bin 93462.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('DC-NUT', 'Nut', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('WDCB', 'W WDCB', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (93461, 'WDCB-A', 'WDCB'), (93462, 'WDCB-B', 'WDCB');
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES (93404, 93404, 15, 'O', 'DC-C1');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""WhsCode"") VALUES (93404, 0, 15, 'DC-NUT', 5, 'WDCB');
                INSERT INTO ""IBT1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""LogInstanc"", ""ItemCode"", ""WhsCode"", ""BatchNum"", ""Quantity"")
                    VALUES (15, 93404, 0, 0, 'DC-NUT', 'WDCB', 'DCN-01', 2), (15, 93404, 0, 1, 'DC-NUT', 'WDCB', 'DCN-02', 3);
                INSERT INTO ""OBTL"" (""BaseType"", ""DocEntry"", ""LineNum"", ""LogInstanc"", ""ItemCode"", ""WhsCode"", ""BinAbs"", ""Quantity"", ""SnBLine"")
                    VALUES (15, 93404, 0, 0, 'DC-NUT', 'WDCB', 93461, 2, 0), (15, 93404, 0, 1, 'DC-NUT', 'WDCB', 93462, 3, 1);");
            var scan = Send("api/dispatchcontrol/ScannerDelivery", "{\"ScannerData\":{\"RawData\":\"93404\",\"ScannerValue\":\"93404\"},\"BusinessItem\":" + Header(("TransactionWMS", (int)TransactionWMS.DispatchControl)) + "}");
            string text = scan.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == scan.StatusCode, text);
            // The scanned line carries both its batch rows and its bin rows.
            var line = JObject.Parse(text).SelectToken("Childs[0].Properties[0]");
            // P reads a named property's value from one sub row.
            string P(JToken row, string name) => (string)row["Properties"].First(p => (string)p["Name"] == name)["Value"];
            // Batches come in LineId order with their own quantities.
            Assert.Equal("0 DCN-01 2,1 DCN-02 3", string.Join(",", line["SubLines"].Select(s => P(s, "LineId") + " " + P(s, "DistNumber") + " " + P(s, "Quantity"))));
            // Each bin row matches its batch row by LineId and quantity; the other batch's bin
            // does not appear on it.
            Assert.Equal("0 93461 2,1 93462 3", string.Join(",", line["BinAllocations"].Select(b => P(b, "LineId") + " " + P(b, "BinAbsEntry") + " " + P(b, "Quantity"))));
        }

            [Fact]
        public void A34_ABatchItemOfTheScannedDeliveryIsCheckedByItsBatchAsReturned()
        {
            // One batch, DCB-01, with 3 in WDC, is both in stock and on the delivery line through
            // IBT1.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('DC-BOLT', 'Bolt', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('WDC', 'W WDC') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (93403, 'DC-BOLT', 1, 'DCB-01');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('DC-BOLT', 1, 'WDC', 93403, 3);
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES (93403, 93403, 15, 'O', 'DC-C1');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""WhsCode"") VALUES (93403, 0, 15, 'DC-BOLT', 3, 'WDC');
                INSERT INTO ""IBT1"" (""BaseType"", ""DocEntry"", ""LineNum"", ""LogInstanc"", ""ItemCode"", ""WhsCode"", ""BatchNum"", ""Quantity"") VALUES (15, 93403, 0, 0, 'DC-BOLT', 'WDC', 'DCB-01', 3);");
            // A token whose session has the terminal's barcode decoder, as the login sets it.
            var token = ServiceHost.RegisterWithScanner();
            // One client is kept so every call uses the same session.
            var client = ServiceHost.Client(token);
            // Answer puts the JSON, requires status 200 and returns the text.
            string Answer(string route, string json)
            {
                var res = client.PutAsync(route, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
                string text = res.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == res.StatusCode, text);
                return text;
            }
            string Scan(string raw, string item) => "{\"ScannerData\":{\"RawData\":\"" + raw + "\",\"ScannerValue\":\"" + raw + "\"},\"BusinessItem\":" + item + "}";

            string delivery = Answer("api/dispatchcontrol/ScannerDelivery", Scan("93403", Header(("TransactionWMS", (int)TransactionWMS.DispatchControl))));
            // Scanning the item code answers the batch step under DataBinding.Object.
            string step = JObject.Parse(Answer("api/dispatchcontrol/scanner", Scan("DC-BOLT", delivery))).SelectToken("DataBinding.Object").ToString(Newtonsoft.Json.Formatting.None);
            // The batch step's list of the line's batches, then the batch scanned on it.
            string batches = Answer("api/dispatchcontrol/refreshItemData", "{\"BusinessItems\":[" + delivery + "," + step + "]}");
            // A batch the line does not hold is refused, not answered with a server error.
            var other = JObject.Parse(batches);
            ((JArray)other["Header"]).Add(JObject.FromObject(new { Name = "DistNumber", Value = "DCB-99" }));
            // Sent directly, with no status check, since a refusal is expected.
            var refused = client.PutAsync("api/dispatchcontrol/setquantity", new StringContent(other.ToString(), System.Text.Encoding.UTF8, "application/json")).Result;
            Assert.Contains("Batch not found", refused.Content.ReadAsStringAsync().Result);
            // Scanning the real batch on the list answers its step, where all 3 are then checked.
            var bolt = JObject.Parse(Answer("api/dispatchcontrol/ScannerBatchList", Scan("DCB-01", batches)));
            bolt.SelectToken("Header[?(@.Name=='CheckQuantity')]")["Value"] = 3;
            // Post takes the delivery and the checked batch step as two BusinessItems.
            Answer("api/dispatchcontrol/Post", "{\"BusinessItems\":[" + delivery + "," + bolt.ToString(Newtonsoft.Json.Formatting.None) + "]}");
            // The batch's record, its line done and, with no line left, the delivery's.
            Assert.Equal("B N DCB-01,Line N DCB-01,Line Y DCB-01", (string)TestDatabase.Scalar(@"SELECT string_agg(""U_Type"" || ' ' || ""U_Header"" || ' ' || ""U_DistNumber"", ',' ORDER BY ""U_Type"", ""U_Header"") FROM ""@CT_WMS_OVDA"" WHERE ""U_DocBaseEntry"" = '93403'"));
        }
    }
}

/*
 * Drives the web API end to end against a seeded test database. Each test inserts its own rows
 * under fixed keys, deleting earlier copies first so reruns start alike, then calls the SU
 * pick-and-pack, pick-order and goods-issue endpoints through a client holding a registered token.
 * It checks both the JSON answers and the rows left behind. The pick-and-pack tests chain their
 * calls: the document returned by basedocumentdetails goes back with each scan, and a later scan
 * or save receives the document an earlier call returned, so call order matters.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A61 SU pick and pack document details, A62 SU pick and pack posting, A63 goods issue content and bin actions.</summary>
    public class A61A63SUPickAndPackGoodsIssueTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one; the rows each
        /// test needs are seeded inside the test itself.
        /// </summary>
        public A61A63SUPickAndPackGoodsIssueTests() => TestDatabase.EnsureCreated();

        /// <summary>
        /// Blocks on Result, so each call finishes before the next step reads its status and body.
        /// </summary>
        private static HttpResponseMessage Put(HttpClient client, string url, string json) =>
            client.PutAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;

        /// A token whose session has the terminal's barcode decoder, as the login sets it.
        private static string TokenWithDecoder()
        {
            // The tests that post scans use this token; the others use a plain Register token.
            var token = ServiceHost.RegisterWithScanner();
            return token;
        }

        /// <summary>
        /// With header false the name is looked up in line["Properties"]; with header true the
        /// token itself is taken as the Name/Value array, as a Header is. First throws when the
        /// name is absent, which fails the test. The value is read as a string, so numbers compare
        /// as their text, e.g. 5 becomes "5".
        /// </summary>
        private static string Prop(JToken line, string name, bool header = false) => (string)(header ? line : line["Properties"]).First(p => (string)p["Name"] == name)["Value"];

        [Fact]
        public void A61_ASalesOrdersOpenLinesBecomeTheDeliverysLinesAndAScannedItemOpensItsLine()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('SG61', 'SG61') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('SG61-A', 'Item A', 'pcs'), ('SG61-B', 'Item B', 'pcs'), ('SG61-X', 'Item X', 'pcs') ON CONFLICT DO NOTHING;
                DELETE FROM ""ORDR"" WHERE ""DocEntry"" = 96101; DELETE FROM ""RDR1"" WHERE ""DocEntry"" = 96101;
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (96101, 96101, 17, 'SG61-C');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES
                    (96101, 0, 'SG61-A', 5, 5, 'SG61', 'SG61-C'), (96101, 1, 'SG61-B', 3, 0, 'SG61', 'SG61-C'), (96101, 2, 'SG61-B', 4, 2, 'SG61', 'SG61-C');");
            // WorkflowID is the biUid the scan calls pass back; DocEntry and the ordersIds query
            // name the same order.
            var doc = new BusinessItem { WorkflowID = "SG61-WF" };
            doc["TransactionWMS"] = (int)TransactionWMS.SUPicking; doc["WhsCode"] = "SG61"; doc["DocEntry"] = 96101; doc["BaseDocType"] = "SUPickAndPack";
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                // ordersIds is split on semicolons; the trailing x is not a number, and the call
                // must still answer OK with the one real order.
                var answer = Put(client, "api/supickandpack/basedocumentdetails/1?ordersIds=96101;x", JsonConvert.SerializeObject(doc));
                string text = answer.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == answer.StatusCode, text);
                // The fully delivered line stays out; the open ones come with their open quantity, nothing picked yet.
                var lines = JObject.Parse(text).SelectToken("Childs[0].Properties").ToList();
                Assert.Equal(new[] { "SG61-A|5|0|0", "SG61-B|2|2|1" }, lines.Select(l => Prop(l, "ItemCode") + "|" + Prop(l, "OpenQuantity") + "|" + Prop(l, "BaseDocLineNum") + "|" + Prop(l, "WMSLineNum")).ToArray());
                Assert.All(lines, l => Assert.Equal("0", Prop(l, "Completed")));

                // The same unchanged document goes with all three scans below, so each scan is
                // judged against the document as first shown, not against the previous scan's
                // answer.
                var shown = JObject.Parse(text);
                var scan = Put(client, "api/supickandpack/scanner/docdetails?biUid=SG61-WF", "{\"ScannerData\":{\"RawData\":\"SG61-A\"},\"BusinessItem\":" + shown + "}");
                string scanned = scan.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == scan.StatusCode, scanned);
                // A scanned item of the document opens its line's item step.
                var step = JObject.Parse(scanned).SelectToken("DataBinding.Object");
                Assert.Equal("SG61-A|5", Prop(step["Header"], "ItemCode", true) + "|" + Prop(step["Header"], "OpenQuantity", true));
                // An item not on the orders gets a line of its own, the next one, and opens its item step.
                var extra = Put(client, "api/supickandpack/scanner/docdetails?biUid=SG61-WF", "{\"ScannerData\":{\"RawData\":\"SG61-X\"},\"BusinessItem\":" + shown + "}");
                string added = extra.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == extra.StatusCode, added);
                var newLine = JObject.Parse(added).SelectToken("DataBinding.Object.Header");
                Assert.Equal("SG61-X|0|2", Prop(newLine, "ItemCode", true) + "|" + Prop(newLine, "OpenQuantity", true) + "|" + Prop(newLine, "WMSLineNum", true));

                // A scanned open unit of the document's warehouse offers its content (the shipped partial-content view past its first two steps).
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'SG61-SU'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'SG61-SU';
                    INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"") VALUES ('SG61-SU', 96101, 'SG61-SU', 'O', 'SG61');
                    INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES
                        ('SG61-SU', 1, 'SG61-A', 2, 'IT', 'N', ''), ('SG61-SU', 2, 'SG61-B', 1, 'IT', 'N', '');");
                // The unit is open (U_Status 'O') and in SG61, the document's warehouse. It holds
                // 2 of A and 1 of B with ManageType N and an empty DistNumber. Each offered
                // content line comes with SelectedQty equal to what the unit holds.
                var suScan = Put(client, "api/supickandpack/scanner/docdetails?biUid=SG61-WF", "{\"ScannerData\":{\"RawData\":\"SG61-SU\"},\"BusinessItem\":" + shown + "}");
                var offered = JObject.Parse(suScan.Content.ReadAsStringAsync().Result);
                Assert.Equal("addlicenseplatePartialContent", (string)offered["Steps"].Single()["Name"]);
                Assert.Equal(new[] { "SG61-A|2", "SG61-B|1" }, offered.SelectToken("DataBinding.Object.Childs[0].Properties").Select(l => Prop(l, "ItemCode") + "|" + Prop(l, "SelectedQty")).ToArray());
            }
        }

        [Fact]
        public void A61_ASerialInStockInAWarehouseWithoutBinsIsTakenOntoItsOrderLine()
        {
            // SG53 has bins off (BinActivat N) and SG53-S is serial-managed. Its one serial
            // SG53-SN1 (OSRN) has 1 in stock in SG53 through OSRQ, and order 96153 asks for 1.
            // Child rows are deleted before their parents.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('SG53', 'SG53', 'N') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"", ""CodeBars"") VALUES ('SG53-S', 'Serial item', 'Y', '09990000961531') ON CONFLICT DO NOTHING;
                DELETE FROM ""OSRQ"" WHERE ""MdAbsEntry"" = 961531; DELETE FROM ""OSRN"" WHERE ""AbsEntry"" = 961531; DELETE FROM ""RDR1"" WHERE ""DocEntry"" = 96153; DELETE FROM ""ORDR"" WHERE ""DocEntry"" = 96153;
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (961531, 'SG53-S', 1, 'SG53-SN1');
                INSERT INTO ""OSRQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('SG53-S', 1, 'SG53', 961531, 1);
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (96153, 96153, 17, 'SG53-C');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES (96153, 0, 'SG53-S', 1, 1, 'SG53', 'SG53-C');");
            var doc = new BusinessItem { WorkflowID = "SG53-WF" };
            doc["TransactionWMS"] = (int)TransactionWMS.SUPicking; doc["WhsCode"] = "SG53"; doc["DocEntry"] = 96153; doc["BaseDocType"] = "SUPickAndPack";
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                var shown = Put(client, "api/supickandpack/basedocumentdetails/1?ordersIds=96153;x", JsonConvert.SerializeObject(doc)).Content.ReadAsStringAsync().Result;
                // RawData is serialized as a JSON string so the non-printing character inside it
                // is escaped; the string contains the CodeBars value set on SG53-S and the
                // serial's DistNumber.
                var scan = Put(client, "api/supickandpack/scanner/docdetails?biUid=SG53-WF", "{\"ScannerData\":{\"RawData\":" + JsonConvert.SerializeObject("]C10109990000961531\u001d21SG53-SN1") + "},\"BusinessItem\":" + shown + "}");
                string scanned = scan.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == scan.StatusCode, scanned);
                // The scanned serial (item barcode and serial) is taken onto the order's line.
                Assert.Equal("SG53-SN1", Prop(JObject.Parse(scanned).SelectToken("Childs[0].Properties[0].SubLines[0]"), "DistNumber"));
            }
        }

        [Fact]
        public void A61_ASerialTheSerializationAddOnPlacesInAUnitTakesItFromTheUnit()
        {
            // The token is made first because WithSerializationAddOn takes it as well as the
            // client.
            var token = TokenWithDecoder();
            // The add-on serializes SK61-S (batches in SAP); its master data places serials SK61-SN1 and SK61-SN2, of the batch SK61-SN1, in unit SK61-SU, which holds 3 of it.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('SK61', 'SK61') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"", ""U_CTSRSerialization"") VALUES ('SK61-S', 'Serialized item', 'Y', 'Y') ON CONFLICT DO NOTHING;
                DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'SK61-S'; DELETE FROM ""@CT_SR_OSMD"" WHERE ""Code"" IN ('SK61-SN1', 'SK61-SN2');
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (961611, 'SK61-S', 1, 'SK61-SN1'), (961612, 'SK61-S', 2, 'SK61-SN9');
                INSERT INTO ""@CT_SR_OSMD"" (""Code"", ""U_SSCC"", ""U_ItemCode"", ""U_DistNumber"", ""U_WhsCode"", ""U_LStatus"") VALUES ('SK61-SN1', 'SK61-SU', 'SK61-S', 'SK61-SN1', 'SK61', 5), ('SK61-SN2', 'SK61-SU', 'SK61-S', 'SK61-SN1', 'SK61', 5);
                DELETE FROM ""ORDR"" WHERE ""DocEntry"" = 96161; DELETE FROM ""RDR1"" WHERE ""DocEntry"" = 96161;
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (96161, 96161, 17, 'SK61-C');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES (96161, 0, 'SK61-S', 2, 2, 'SK61', 'SK61-C');
                DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'SK61-SU'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'SK61-SU';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"") VALUES ('SK61-SU', 96169, 'SK61-SU', 'O', 'SK61');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES ('SK61-SU', 1, 'SK61-S', 3, 'IT', 'B', 'SK61-SN1');");
            // Unit SK61-SU records DocEntry 96169, not the order's 96161. OBTN also has SK61-SN9,
            // which no @CT_SR_OSMD row names; the 204 check below uses it. TransactionWMS here is
            // SUPickAndPack, where the other A61 tests use SUPicking.
            var doc = new BusinessItem { WorkflowID = "SK61-WF" };
            doc["TransactionWMS"] = (int)TransactionWMS.SUPickAndPack; doc["WhsCode"] = "SK61"; doc["DocEntry"] = 96161; doc["BaseDocType"] = "SUPickAndPack";
            using (var client = ServiceHost.Client(token))
                ServiceHost.WithSerializationAddOn(token, () =>
                {
                    // Here ordersIds names only the real order.
                    var shown = Put(client, "api/supickandpack/basedocumentdetails/1?ordersIds=96161", JsonConvert.SerializeObject(doc)).Content.ReadAsStringAsync().Result;
                    // SK61-SN1 is found through its @CT_SR_OSMD row, which places it in unit
                    // SK61-SU with batch SK61-SN1.
                    var scan = Put(client, "api/supickandpack/scanner/docdetails?biUid=SK61-WF", "{\"ScannerData\":{\"RawData\":\"]C121SK61-SN1\"},\"BusinessItem\":" + shown + "}");
                    string scanned = scan.Content.ReadAsStringAsync().Result;
                    Assert.True(HttpStatusCode.OK == scan.StatusCode, scanned);
                    // The unit's line of the serial's item is taken with one piece selected (SelectedQty 1, the rest stays in the unit) onto the order's line,
                    // from the unit and with the serial's batch.
                    var taken = JObject.Parse(scanned);
                    var line = taken.SelectToken("Childs[0].Properties").Single();
                    // Traced: the order line takes Quantity 1 with one sub-line of 1 from SK61-SU
                    // carrying batch SK61-SN1, the batch the serial's master data names.
                    Assert.Equal("SK61-S|1|SK61-SU|1|SK61-SN1", Prop(line, "ItemCode") + "|" + Prop(line, "Quantity") + "|" + string.Join(";", line["SubLines"].Select(l => Prop(l, "SUCode") + "|" + Prop(l, "Quantity") + "|" + Prop(l, "DistNumber"))));
                    // The unit is listed once, with SUAction 3 (the value the SH61 test checks
                    // after a partial take) and SelectedQty 1 of its 3.
                    var unit = taken.SelectToken("LicensePlates").Single();
                    Assert.Equal("SK61-SU|3|SK61-S|1", Prop(unit["Header"], "SUCode", true) + "|" + Prop(unit["Header"], "SUAction", true) + "|"
                        + string.Join(";", unit.SelectToken("Childs[0].Properties").Select(l => Prop(l, "ItemCode") + "|" + Prop(l, "SelectedQty"))));
                    // A serial of the item that no master data knows finds no unit and no item, as before (204).
                    Assert.Equal(HttpStatusCode.NoContent, Put(client, "api/supickandpack/scanner/docdetails?biUid=SK61-WF", "{\"ScannerData\":{\"RawData\":\"]C121SK61-SN9\"},\"BusinessItem\":" + shown + "}").StatusCode);
                    // The second serial of the unit, scanned on the returned document (the batch serialization answer), is taken in addition to the first:
                    // the order's line holds 2 from the unit, and after the save the unit keeps 1 of its 3.
                    var second = Put(client, "api/supickandpack/scanner/docdetails?biUid=SK61-WF&serialType=BatchSerial", "{\"ScannerData\":{\"RawData\":\"]C121SK61-SN2\"},\"BusinessItem\":" + scanned + "}");
                    string both = second.Content.ReadAsStringAsync().Result;
                    Assert.True(HttpStatusCode.OK == second.StatusCode, second.StatusCode + " " + both);
                    line = JObject.Parse(both).SelectToken("Childs[0].Properties").Single();
                    // Two sub-lines of 1 each, both from SK61-SU with batch SK61-SN1, sum to the
                    // line's Quantity 2.
                    Assert.Equal("SK61-S|2|SK61-SU|1|SK61-SN1;SK61-SU|1|SK61-SN1", Prop(line, "ItemCode") + "|" + Prop(line, "Quantity") + "|" + string.Join(";", line["SubLines"].Select(l => Prop(l, "SUCode") + "|" + Prop(l, "Quantity") + "|" + Prop(l, "DistNumber"))));
                    // The save is sent the document returned by the second scan, with an empty
                    // printerName.
                    var saved = Put(client, "api/supickandpack/save?printerName=", both);
                    Assert.True(HttpStatusCode.OK == saved.StatusCode, saved.StatusCode + " " + saved.Content.ReadAsStringAsync().Result);
                    // The 3 held minus the 2 taken leaves 1; SUM keeps the check independent of
                    // how many content rows carry the batch.
                    Assert.Equal(1m, TestDatabase.Scalar(@"SELECT SUM(""U_Quantity"") FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'SK61-SU' AND ""U_DistNumber"" = 'SK61-SN1'"));
                });
        }

        [Fact]
        public void A61_AnItemScannedAfterAUnitsContentWasTakenOntoTheDocumentOpensItsLine()
        {
            // Order 96111 has only SH61-A, 5 open. Unit SH61-SU holds 2 of A and 1 of C, which is
            // on no order line.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('SH61', 'SH61') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('SH61-A', 'Item A', 'pcs'), ('SH61-C', 'Item C', 'pcs') ON CONFLICT DO NOTHING;
                DELETE FROM ""ORDR"" WHERE ""DocEntry"" = 96111; DELETE FROM ""RDR1"" WHERE ""DocEntry"" = 96111;
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (96111, 96111, 17, 'SH61-K');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES (96111, 0, 'SH61-A', 5, 5, 'SH61', 'SH61-K');
                DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'SH61-SU'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'SH61-SU';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"") VALUES ('SH61-SU', 96119, 'SH61-SU', 'O', 'SH61');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES ('SH61-SU', 1, 'SH61-A', 2, 'IT', 'N', ''), ('SH61-SU', 2, 'SH61-C', 1, 'IT', 'N', '');");
            var doc = new BusinessItem { WorkflowID = "SH61-WF" };
            doc["TransactionWMS"] = (int)TransactionWMS.SUPicking; doc["WhsCode"] = "SH61"; doc["DocEntry"] = 96111; doc["BaseDocType"] = "SUPickAndPack";
            using (var client = ServiceHost.Client(TokenWithDecoder()))
            {
                // Send fails the test on any status other than OK, with status and body in the
                // message, so the local helpers below can return bodies directly.
                string Send(string url, string json) { var r = Put(client, url, json); string t = r.Content.ReadAsStringAsync().Result; Assert.True(HttpStatusCode.OK == r.StatusCode, r.StatusCode + " " + t); return t; }
                // The raw code is spliced into the JSON without escaping, so it only suits codes
                // with no quotes or backslashes.
                string Scan(string raw, string shown) => Send("api/supickandpack/scanner/docdetails?biUid=SH61-WF", "{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":" + shown + "}");
                // Returns the opened step's ItemCode and WMSLineNum, e.g. SH61-C|2.
                string Step(string raw, string shown) { var h = JObject.Parse(Scan(raw, shown)).SelectToken("DataBinding.Object.Header"); return Prop(h, "ItemCode", true) + "|" + Prop(h, "WMSLineNum", true); }
                // open keeps the document as first shown. shown is replaced once the unit's
                // content is taken, while the partial save below starts again from open.
                string shown = Send("api/supickandpack/basedocumentdetails/1?ordersIds=96111", JsonConvert.SerializeObject(doc)), open = shown;
                // The scanned unit's offered content is taken whole onto the document (its line follows the order's).
                var su = JObject.Parse(Scan("SH61-SU", shown)).SelectToken("DataBinding.Object");
                // savepartialsu receives the document and the unit's step together in
                // BusinessItems, in that order, and returns the updated document.
                shown = Send("api/supickandpack/savepartialsu", "{\"BusinessItems\":[" + shown + "," + su + "]}");
                // An item of the order still opens its line, and one not on the document gets a line of its own after the unit's.
                Assert.Equal("SH61-A|0", Step("SH61-A", shown));
                // SH61-C is on the document only inside the unit, so its scan opens a new line
                // after the unit's line.
                Assert.Equal("SH61-C|2", Step("SH61-C", shown));
                // The user lowers A's selected quantity in the unit's step to 1: only that part goes onto the order's line, C gets a line not from
                // the order (nothing ordered), the unit is kept as partly taken, and C's scan opens its line.
                su.SelectToken("Childs[0].Properties[0].Properties").First(p => (string)p["Name"] == "SelectedQty")["Value"] = 1;
                // This sends open, not the document that already holds the whole unit, so the
                // lowered quantity is taken from the first state.
                var partial = JObject.Parse(Send("api/supickandpack/savepartialsu", "{\"BusinessItems\":[" + open + "," + su + "]}"));
                // Traced: A takes 1 of 5 ordered, shown as 1/5; C takes its 1 with nothing
                // ordered, shown as 1/0.
                Assert.Equal(new[] { "SH61-A|1|1/5", "SH61-C|1|1/0" }, partial.SelectToken("Childs[0].Properties").Select(l => Prop(l, "ItemCode") + "|" + Prop(l, "Quantity") + "|" + Prop(l, "DisplayQty")).ToArray());
                Assert.Equal("3", Prop(partial.SelectToken("LicensePlates[0].Header"), "SUAction", true));
                Assert.Equal("SH61-C|1", Step("SH61-C", partial.ToString()));
                // The document is saved (A62) and reopened from its view item: what was taken comes back from its register, and C's scan opens its line.
                Assert.Contains("successfully saved", Send("api/supickandpack/save?printerName=", partial.ToString()));
                // The reopen sends the original doc object, so what was taken must come back from
                // what the save stored, not from the request body.
                Assert.Equal("SH61-C|1", Step("SH61-C", Send("api/supickandpack/basedocumentdetails/1?ordersIds=96111", JsonConvert.SerializeObject(doc))));
            }
        }

        [Fact]
        public void A62_ABatchPickedFromAUnitIsCheckedOnItsPickOrderLine()
        {
            // Pick order 962 has one line (LineId 1) planning 5 of batch item SG62-B from SG62.
            // Its POR2 rows are deleted so the picked batches read below are this test's alone.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('SG62', 'SG62') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('SG62-B', 'Batch item', 'Y') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OPOR"" WHERE ""DocEntry"" = 962; DELETE FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = 962; DELETE FROM ""@CT_PF_POR2"" WHERE ""DocEntry"" = 962;
                INSERT INTO ""@CT_PF_OPOR"" (""DocEntry"", ""DocNum"", ""U_Status"") VALUES (962, 962, 'O');
                INSERT INTO ""@CT_PF_POR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_PlannedQty"", ""U_SrcWhsCode"") VALUES (962, 1, 1, 'SG62-B', 5, 'SG62');");
            var conn = TestDatabase.OpenConnection();
            // A new unit in SG62 gets a content line of 3 SG62-B with a batch sub-line of 3
            // SG62-L1, and is stored through SUManager so the endpoint can find it by its code.
            var su = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn, true, "CT_WMS_OSTU", "", "", "SG62");
            var content = new SubBusinessItemContainer();
            content["ItemCode"] = "SG62-B"; content["Quantity"] = 3d; content["WhsCode"] = "SG62"; content["ManageType"] = "B";
            var batch = new SubBusinessItemContainer();
            batch["ItemCode"] = "SG62-B"; batch["DistNumber"] = "SG62-L1"; batch["Quantity"] = 3d; batch["ManageType"] = "B";
            content.SubLines.Add(batch);
            su.Childs[0].Properties.Add(content);
            new CylaLia.Base.SU.SUManager(conn).SaveSU(su);
            // The code is generated with the unit and read after SaveSU; every request URL below
            // uses it.
            string suCode = su["SUCode"];
            // The WMS service posts in a session of its own on the company, on the server the configuration gives it.
            var company = new CylaLia.Configuration.CompanyConfig { ServerName = TestDatabase.Server, DatabaseName = TestDatabase.Name };
            // The company is added to the shared configuration for this test only; the finally
            // block removes it even when an assertion fails.
            CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Companies.Add(company);
            try
            {
                using (var client = ServiceHost.Client(ServiceHost.Register()))
                {
                    // Each call picks the given quantity of batch SG62-L1 from the unit against
                    // the same lineId, with an empty body.
                    HttpResponseMessage Submit(double qty) => client.PostAsync($"api/SUPickAndPack?suCode={suCode}&lineId=962001&itemCode=SG62-B&batchNumber=SG62-L1&quantity={qty}", new StringContent("")).Result;
                    var answer = Submit(2);
                    string text = answer.Content.ReadAsStringAsync().Result;
                    Assert.True(HttpStatusCode.OK == answer.StatusCode, text);
                    // The answer's LineId is the pick order line's LineId 1.
                    Assert.Equal("1", (string)JObject.Parse(text)["LineId"]);
                    // Picking 2 sets the line's PickedQty to 2 and writes one POR2 row for batch
                    // SG62-L1 with quantity 2, joined to the line through U_ReqItmLn. The
                    // concatenated text shows the numbers with six decimals.
                    Assert.Equal("2.000000|SG62-L1|2.000000", TestDatabase.Scalar(@"SELECT L.""U_PickedQty"" || '|' || P.""U_BnDistNumber"" || '|' || P.""U_Quantity""
                        FROM ""@CT_PF_POR1"" L JOIN ""@CT_PF_POR2"" P ON P.""DocEntry"" = L.""DocEntry"" AND P.""U_ReqItmLn"" = L.""LineId"" WHERE L.""DocEntry"" = 962"));

                    // More than the line plans is refused, and nothing more is picked.
                    var refused = Submit(4);
                    // 2 already picked plus 4 makes 6, above the 5 planned, so the call answers
                    // 403.
                    Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
                    Assert.Contains("more than planned", refused.Content.ReadAsStringAsync().Result);
                    Assert.Equal(2m, TestDatabase.Scalar(@"SELECT ""U_PickedQty"" FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = 962"));

                    // A batch on no line of the pick order is refused before anything is posted.
                    var unknown = client.PostAsync($"api/SUPickAndPack?suCode={suCode}&lineId=962001&itemCode=SG62-B&batchNumber=SG62-L2&quantity=1", new StringContent("")).Result;
                    // SG62-L2 is in no unit and on no line, so the call answers 404 and PickedQty
                    // stays 2.
                    Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
                    Assert.Equal(2m, TestDatabase.Scalar(@"SELECT ""U_PickedQty"" FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = 962"));
                }
            }
            finally
            {
                CylaLia.ConfigurationWMS.WMSConfiguration.Manager.Companies.Remove(company);
            }
        }

        [Fact]
        public void A63_AGoodsIssueIsPostedAndItsContentIsReadBackByItsLines()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('SG63', 'SG63') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('SG63-A', 'Item A'), ('SG63-B', 'Item B') ON CONFLICT DO NOTHING;
                DELETE FROM ""OITW"" WHERE ""WhsCode"" = 'SG63';
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('SG63-A', 'SG63', 10);
                DELETE FROM ""OIGE"" WHERE ""DocEntry"" = 96301; DELETE FROM ""IGE1"" WHERE ""DocEntry"" = 96301; DELETE FROM ""OINC"" WHERE ""DocEntry"" = 96301;
                INSERT INTO ""OIGE"" (""DocEntry"", ""DocNum"", ""ObjType"") VALUES (96301, 96301, 60);
                INSERT INTO ""IGE1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Dscription"", ""WhsCode"", ""Quantity"", ""OpenQty"") VALUES
                    (96301, 0, 'SG63-A', 'Item A', 'SG63', 4, 3), (96301, 1, 'SG63-B', 'Item B', 'SG63', 2, 0);");
            var doc = new BusinessItem();
            // The posted issue is found afterwards by Comments equal to this Remarks text, taking
            // MAX DocEntry because earlier runs leave issues with the same text.
            doc["Series"] = 0; doc["Remarks"] = "SG63 issue";
            var line = new SubBusinessItemContainer();
            line["ItemCode"] = "SG63-A"; line["WhsCode"] = "SG63"; line["Quantity"] = 4d; line["UoM"] = "";
            var sub = new SubBusinessItemContainer();
            sub["Quantity"] = 4d;
            line.SubLines.Add(sub);
            // The lines go in a child with Id Items; the one line has a single sub-line of 4 with
            // no batch or bin.
            doc.Childs.Add(new SubBusinessItem { Id = "Items", Properties = { line } });
            var token = ServiceHost.Register();
            using (var client = ServiceHost.Client(token))
            {
                var posted = client.PostAsync("api/GoodsIssue", new StringContent(JsonConvert.SerializeObject(doc), Encoding.UTF8, "application/json")).Result;
                // A successful post answers 201 Created.
                Assert.True(HttpStatusCode.Created == posted.StatusCode, posted.Content.ReadAsStringAsync().Result);
                Assert.Equal("SG63-A|4.000000", TestDatabase.Scalar(@"SELECT L.""ItemCode"" || '|' || L.""InvQty"" FROM ""IGE1"" L WHERE L.""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""OIGE"" WHERE ""Comments"" = 'SG63 issue')"));
                // 10 on hand minus the 4 issued leaves 6; the OITW row is reseeded on every run,
                // so this holds on reruns.
                Assert.Equal(6m, TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'SG63-A' AND ""WhsCode"" = 'SG63'"));

                // A goods issue's content: a line with nothing open is neither highlighted nor selectable.
                var request = new BusinessItem { WMSInstance = token };
                request["DocEntry"] = 96301;
                var content = client.PostAsync("GoodsIssue/GetContent", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).Result;
                string text = content.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == content.StatusCode, text);
                var lines = JObject.Parse(text).SelectToken("Childs[0].Properties").ToList();
                Assert.Equal(new[] { "SG63-A|3/4|", "SG63-B|0/2|False" }, lines.Select(l => Prop(l, "ItemCode") + "|" + Prop(l, "DisplayQty") + "|" + (l["Properties"].Any(p => (string)p["Name"] == "Selectable") ? Prop(l, "Selectable") : "")).ToArray());
            }
        }

        [Fact]
        public void A63_ABinActionMovesTheMarkedLinesIntoTheBinOfItsOwnWarehouseOnly()
        {
            // Two warehouses with bins: SG63W has SG63W-A and SG63W-T, SG63X has SG63X-A. All 5 of
            // SG63-C lie in SG63W-A.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('SG63W', 'SG63W', 'Y'), ('SG63X', 'SG63X', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (96311, 'SG63W-A', 'SG63W'), (96312, 'SG63W-T', 'SG63W'), (96313, 'SG63X-A', 'SG63X') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('SG63-C', 'Item C') ON CONFLICT DO NOTHING;
                DELETE FROM ""OITW"" WHERE ""ItemCode"" = 'SG63-C'; DELETE FROM ""OIBQ"" WHERE ""ItemCode"" = 'SG63-C';
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('SG63-C', 'SG63W', 5);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('SG63-C', 96311, 'SG63W', 5);");
            var token = ServiceHost.Register();
            // Builds a line of SG63-C in SG63W with the given WMS line number and quantity.
            SubBusinessItemContainer Line(int n, double qty)
            {
                var line = new SubBusinessItemContainer();
                line["WMSLineNum"] = n; line["ItemCode"] = "SG63-C"; line["WhsCode"] = "SG63W"; line["Quantity"] = qty;
                return line;
            }
            var marked = Line(0, 2);
            marked["Marked"] = true;
            var from = new SubBusinessItemContainer();
            from["BinAbsEntry"] = 96311; from["Quantity"] = 2d;
            // Only the marked line has a bin allocation, 2 from SG63W-A; Line(1, 3) is unmarked
            // and has none.
            marked.BinAllocations.Add(from);
            var content = new BusinessItem { WMSInstance = token };
            content.Childs.Add(new SubBusinessItem { Id = "Items", Properties = { marked, Line(1, 3) } });
            string Action(int bin)
            {
                // The target bin is set on the one shared content object, so each call overwrites
                // the previous bin before serializing.
                content["BinAbsEntry"] = bin;
                return JsonConvert.SerializeObject(new { Release = false, IsPartial = true, Content = content });
            }
            // Returns the bin's OnHandQty as the database gives it; the checks below compare it
            // with decimal values.
            object BinQty(int bin) => TestDatabase.Scalar($@"SELECT ""OnHandQty"" FROM ""OIBQ"" WHERE ""ItemCode"" = 'SG63-C' AND ""BinAbs"" = {bin}");
            using (var client = ServiceHost.Client(token))
            {
                JObject Do(int bin) => JObject.Parse(client.PostAsync("GoodsIssue/DoAction", new StringContent(Action(bin), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

                // A bin of another warehouse is refused and nothing moves.
                var refused = Do(96313);
                // Bin 96313 belongs to SG63X, not to the lines' SG63W, so Result is false.
                Assert.False((bool)refused["Result"]);
                Assert.Equal(5m, BinQty(96311));
                // Only the marked line's quantity moves, from its bin into the action's bin.
                Assert.True((bool)Do(96312)["Result"]);
                // The marked 2 leave SG63W-A, leaving 3. The unmarked line's 3 does not move, so
                // SG63W-T ends up with exactly 2.
                Assert.Equal(3m, BinQty(96311));
                Assert.Equal(2m, BinQty(96312));
            }
        }
    }
}

/*
 * Exercises the SU pick and pack routes against the PostgreSQL test database. Each test seeds rows
 * with raw SQL, builds storage units and documents as BusinessItem objects serialized with
 * Json.NET or as hand-written JSON, sends them to api/supickandpack routes, and checks the reply
 * text and the tables written: the register (@CT_WMS_OIRG and @CT_WMS_IRG1), the unit's lines in
 * @CT_WMS_STU1, and IBT1. SavedUnit builds units directly through LicensePlateManager and
 * SUManager. OrderAndUnitShown walks an order and its unit through two routes on one client, and
 * the document's WorkflowID from the first reply becomes the second call's parentUid. Every test
 * passes its own number n, so the codes and entries it seeds are its own.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        /// A new storage unit in warehouse PPSW{n} holding qty of item PPS-I{n}, saved.
        private static LicensePlate SavedUnit(int n, double qty)
        {
            // ON CONFLICT DO NOTHING lets the item and warehouse rows be inserted again when tests
            // rerun against a database that already holds them. Only the unit itself is new on
            // each call.
            TestDatabase.Execute($@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PPS-I{n}', 'Item PPS-I{n}') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PPSW{n}', 'W PPSW{n}') ON CONFLICT DO NOTHING;");
            // For example, n = 1 and qty = 4 give a unit in PPSW1 holding 4 of PPS-I1.
            return SavedUnit(TestDatabase.OpenConnection(), "PPSW" + n, "PPS-I" + n, qty);
        }

        /// A new storage unit in the warehouse holding qty of the item, saved.
        private static LicensePlate SavedUnit(CylaLia.Connection.WMSConnection conn, string whsCode, string itemCode, double qty)
        {
            // The new plate's first child collects its content lines. The caller reads the
            // generated code from su["SUCode"].
            var su = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn, true, "CT_WMS_OSTU", "", "", whsCode);
            var content = new SubBusinessItemContainer();
            // The line carries item, quantity and warehouse under the property names the routes
            // read back. Quantity is a double here, so callers pass whole numbers as doubles.
            content["ItemCode"] = itemCode; content["Quantity"] = qty; content["WhsCode"] = whsCode;
            su.Childs[0].Properties.Add(content);
            // SaveSU stores the unit, so later lookups by its SUCode find it. The same in-memory
            // object is returned.
            new CylaLia.Base.SU.SUManager(conn).SaveSU(su);
            return su;
        }

        /// <summary>
        /// The scan must come back OK, with the unit's content as the document's first line and
        /// SelectedQty equal to the stored quantity of 4. So nothing needs to be picked by hand.
        /// </summary>
        [Fact]
        public void A32_AScannedUnitComesWithItsWholeContentSelectedToPick()
        {
            var su = SavedUnit(1, 4);
            string suCode = su["SUCode"];
            // The string from Header is a JSON object. Its closing brace is trimmed so WorkflowID
            // and an empty Items child can be appended before the object is closed again.
            string doc = Header(("TransactionWMS", (int)TransactionWMS.SUPicking)).TrimEnd('}') + ",\"WorkflowID\":\"PPS-WF1\",\"Childs\":[{\"Id\":\"Items\",\"Properties\":[]}]}";
            // The same document goes into BusinessItem and, as the only entry, into
            // PlaceHolder.BusinessItems. RawData and ScannerValue both carry the scanned unit
            // code.
            string Scan(string raw) => "{\"ScannerData\":{\"RawData\":\"" + raw + "\",\"ScannerValue\":\"" + raw + "\"},\"BusinessItem\":" + doc + ",\"PlaceHolder\":{\"BusinessItems\":[" + doc + "]}}";

            var scan = Send("api/supickandpack/scanaddsu", Scan(suCode));
            string text = scan.Content.ReadAsStringAsync().Result;
            // The reply body is the assertion message, so a failing status shows the server's own
            // text.
            Assert.True(HttpStatusCode.OK == scan.StatusCode, text);
            // The first property container of the first child is the line the scan added.
            var line = JObject.Parse(text).SelectToken("Childs[0].Properties[0]");
            // Properties are Name/Value pairs. First throws when a name is absent, which fails the
            // test as well.
            string Prop(string name) => (string)line["Properties"].First(p => (string)p["Name"] == name)["Value"];
            Assert.Equal("PPS-I1", Prop("ItemCode"));
            Assert.Equal("4", Prop("SelectedQty"));
        }

        /// <summary>
        /// Saving is refused while the document's only line has quantity 0. With quantity 2 and the
        /// stored unit attached, the save succeeds, and the register for entry 93201 names the
        /// unit.
        /// </summary>
        [Fact]
        public void A32_SavingAPickedUnitRegistersItAsLeavingForTheDocument()
        {
            var su = SavedUnit(2, 2);
            var conn = TestDatabase.OpenConnection();
            var doc = new BusinessItem();
            // DocEntry 93201 is the entry the register is looked up by after the save.
            doc["TransactionWMS"] = (int)TransactionWMS.SUPicking; doc["DocEntry"] = 93201; doc["DocType"] = 1;
            var line = new SubBusinessItemContainer();
            // A quantity of 0 makes the first save an empty document.
            line["ItemCode"] = "PPS-I2"; line["Quantity"] = 0d; line["WhsCode"] = "PPSW2";
            doc.Childs.Add(new SubBusinessItem { Id = "Items", Properties = { line } });
            // Save serializes doc on each call, so the quantity and unit added after this line
            // travel in the second request.
            string Save() => Send("api/supickandpack/save?printerName=", JsonConvert.SerializeObject(doc)).Content.ReadAsStringAsync().Result;

            Assert.Contains("Cannot save empty document", Save());
            line["Quantity"] = 2d;
            // The unit attached is the one GetSU reads back from the database, not the object
            // SavedUnit returned.
            doc.LicensePlates.Add(new CylaLia.Base.SU.SUManager(conn).GetSU((string)su["SUCode"]));
            Assert.Contains("SU Pick And Pack successfully saved", Save());
            // GetIRCode yields the register code for entry 93201, whose lines are then queried.
            string ir = new CylaLia.Base.SU.IRManager(conn).GetIRCode(93201, -4);
            // MAX collapses the register lines to one value. With one unit line, that value is the
            // unit's code.
            Assert.Equal((string)su["SUCode"], (string)TestDatabase.Scalar($@"SELECT MAX(""U_LplCode"") FROM ""@CT_WMS_IRG1"" WHERE ""Code"" = '{ir}'"));
        }

        /// <summary>
        /// The unit lives in PPSW11 but its content comes from PPSW11S. Saving must move the stock
        /// batch by batch, not as one undivided quantity.
        /// </summary>
        [Fact]
        public void A32_AUnitsLineFromAnotherWarehouseIsMovedWithEachOfItsBatches()
        {
            // The seeded item is batch-managed (ManBtchNum 'Y'). It has 5 on hand in PPSW11S and 0
            // in PPSW11, split over two batches of 2 and 3 in PPSW11S.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PPSW11', 'W PPSW11'), ('PPSW11S', 'W PPSW11S') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('PPS-I11', 'Item PPS-I11', 'Y') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('PPS-I11', 'PPSW11S', 5), ('PPS-I11', 'PPSW11', 0) ON CONFLICT DO NOTHING;
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (932111, 'PPS-I11', 1, 'PPS-I11-1'), (932112, 'PPS-I11', 2, 'PPS-I11-2') ON CONFLICT DO NOTHING;
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('PPS-I11', 1, 'PPSW11S', 932111, 2), ('PPS-I11', 2, 'PPSW11S', 932112, 3);");
            var conn = TestDatabase.OpenConnection();
            // A new unit in PPSW11 packed with 5 of PPS-I11 taken from PPSW11S: 2 of batch PPS-I11-1 and 3 of PPS-I11-2.
            var su = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn, true, "CT_WMS_OSTU", "", "", "PPSW11");
            var content = new SubBusinessItemContainer();
            // The content line names the source warehouse PPSW11S with ManageType "B". Its batch
            // sublines below add up to its quantity: 2 + 3 = 5.
            content["ItemCode"] = "PPS-I11"; content["Quantity"] = 5d; content["WhsCode"] = "PPSW11S"; content["ManageType"] = "B";
            foreach (var (batch, qty) in new[] { ("PPS-I11-1", 2d), ("PPS-I11-2", 3d) })
            {
                var sub = new SubBusinessItemContainer();
                sub["ItemCode"] = "PPS-I11"; sub["DistNumber"] = batch; sub["Quantity"] = qty; sub["ManageType"] = "B";
                content.SubLines.Add(sub);
            }
            su.Childs[0].Properties.Add(content);
            // Unlike SavedUnit's units, this one isn't saved through SUManager first. It reaches
            // the server only inside the document, carrying the Save flag.
            su["Save"] = true;
            var doc = new BusinessItem();
            doc["TransactionWMS"] = (int)TransactionWMS.SUPicking; doc["DocEntry"] = 93211; doc["DocType"] = 1;
            var line = new SubBusinessItemContainer();
            // The document asks for 5 of the item in the unit's warehouse PPSW11.
            line["ItemCode"] = "PPS-I11"; line["Quantity"] = 5d; line["WhsCode"] = "PPSW11";
            doc.Childs.Add(new SubBusinessItem { Id = "Items", Properties = { line } });
            doc.LicensePlates.Add(su);

            Assert.Contains("SU Pick And Pack successfully saved", Send("api/supickandpack/save?printerName=", JsonConvert.SerializeObject(doc)).Content.ReadAsStringAsync().Result);
            // Rows of IBT1 with BaseType 67 for the item are joined as "batch quantity", ordered
            // by batch and cast to int. One row per batch gives "PPS-I11-1 2;PPS-I11-2 3".
            Assert.Equal("PPS-I11-1 2;PPS-I11-2 3", TestDatabase.Scalar(@"SELECT STRING_AGG(""BatchNum"" || ' ' || CAST(""Quantity"" AS int), ';' ORDER BY ""BatchNum"") FROM ""IBT1"" WHERE ""ItemCode"" = 'PPS-I11' AND ""BaseType"" = 67"));
        }

        /// Order 9320{n} (PPS-L{n} 6, PPS-B{n} 10) opened in SU pick and pack, and its unit PPS-PAL{n} (2 lamps, 5 bulbs; with batches,
        /// the bulbs as batches PPS-B{n}-1 of 3 and PPS-B{n}-2 of 2) shown to take from.
        private static (JObject Doc, JObject Unit) OrderAndUnitShown(HttpClient client, int n, bool batches = false, TransactionWMS transaction = TransactionWMS.SUPicking)
        {
            // The order has lamps 6 and bulbs 10, all open. Its unit holds a lamp line of 2 plus
            // either one bulb line of 5 or two batch lines of 3 and 2, so the bulb total is 5
            // either way.
            TestDatabase.Execute($@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PPSW{n}', 'W PPSW{n}') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PPS-L{n}', 'Lamp'), ('PPS-B{n}', 'Bulb') ON CONFLICT DO NOTHING;
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (9320{n}, 9320{n}, 17, 'PPS-C');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES
                    (9320{n}, 0, 'PPS-L{n}', 6, 6, 'PPSW{n}', 'PPS-C'), (9320{n}, 1, 'PPS-B{n}', 10, 10, 'PPSW{n}', 'PPS-C');
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"") VALUES ('PPS-PAL{n}', 9320{n}, 'PPS-PAL{n}', 'O', 'PPSW{n}');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES
                    ('PPS-PAL{n}', 1, 'PPS-L{n}', 2, 'IT', 'N', NULL), " + (batches ? $"('PPS-PAL{n}', 2, 'PPS-B{n}', 3, 'IT', 'B', 'PPS-B{n}-1'), ('PPS-PAL{n}', 3, 'PPS-B{n}', 2, 'IT', 'B', 'PPS-B{n}-2');"
                    : $"('PPS-PAL{n}', 2, 'PPS-B{n}', 5, 'IT', 'N', NULL);"));
            // DocEntry is 93200 + n, which matches the seeded 9320{n} only for n from 0 to 9. For
            // example, n = 4 gives 93204. The BaseDocType and WorkflowID fields are appended after
            // the trimmed brace.
            string order = Header(("TransactionWMS", (int)transaction), ("WhsCode", "PPSW" + n), ("DocEntry", 93200 + n), ("BaseDocType", "SUPickAndPack")).TrimEnd('}') + ",\"WorkflowID\":\"PPS-WF" + n + "\"}";
            // The order is opened by its seeded entry, and the reply is the document the later
            // calls build on.
            var doc = JObject.Parse(Sent(client, HttpMethod.Put, $"api/supickandpack/basedocumentdetails/1?ordersIds=9320{n}", order));
            // The document's WorkflowID from the previous reply is passed as parentUid, and the
            // whole document is the body, so the unit is shown within that document.
            var unit = JObject.Parse(Sent(client, HttpMethod.Put, $"api/supickandpack/sudetails?suCode=PPS-PAL{n}&biUid=sudetails&parentUid={doc["WorkflowID"]}&suAction=3", doc.ToString()));
            return (doc, unit);
        }

        /// The order's register lines (unit|item|quantity).
        private static object OrderRegister(int docEntry) => TestDatabase.Scalar($@"SELECT string_agg(L.""U_LplCode"" || '|' || L.""U_ItemCode"" || '|' || L.""U_Quantity"", ';' ORDER BY L.""U_ItemCode"")
            FROM ""@CT_WMS_IRG1"" L JOIN ""@CT_WMS_OIRG"" H ON H.""Code"" = L.""Code"" WHERE H.""U_TrgDocEnt"" = {docEntry}");

        /// <summary>
        /// After savecontent and save, the register holds one line for the whole unit: its code, an
        /// empty item code and quantity 1.
        /// </summary>
        [Fact]
        public void A32_AUnitSavedOnTheOrderIsRegisteredForIt()
        {
            // One client carries every call in this test, including the two inside
            // OrderAndUnitShown.
            using (var client = Client(RegisterWithScanner()))
            {
                var (doc, unit) = OrderAndUnitShown(client, 4);
                // The reply is the document with the unit's content added, and it is what the scan
                // and the save send on.
                string saved = Sent(client, HttpMethod.Put, $"api/supickandpack/savecontent?parentUid={doc["WorkflowID"]}&biUid={unit["WorkflowID"]}", unit.ToString());
                // An item of the order scanned on the document as returned (the unit's STU line after the order's) opens its line.
                var step = JObject.Parse(Sent(client, HttpMethod.Put, $"api/supickandpack/scanner/docdetails?biUid={doc["WorkflowID"]}", "{\"ScannerData\":{\"RawData\":\"PPS-B4\"},\"BusinessItem\":" + saved + "}"));
                // The scanned item's code appears in the header of the step the scan opens.
                Assert.Equal("PPS-B4", (string)step.SelectToken("DataBinding.Object.Header").First(p => (string)p["Name"] == "ItemCode")["Value"]);
                Assert.Contains("SU Pick And Pack successfully saved", Sent(client, HttpMethod.Put, "api/supickandpack/save?printerName=", saved));
                // In PostgreSQL a NULL item code would drop the whole concatenated row from
                // string_agg. So "||" means an empty item code, and 1.000000 counts the unit once.
                Assert.Equal("PPS-PAL4||1.000000", OrderRegister(93204));
            }
        }

        /// <summary>
        /// Only 3 of the unit's 5 bulbs are taken. The register gets item lines rather than the
        /// unit, and the unit keeps the rest.
        /// </summary>
        [Fact]
        public void A32_APartOfAUnitTakenForTheOrderIsRegisteredAndTheUnitKeepsTheRest()
        {
            using (var client = Client(RegisterWithScanner()))
            {
                // The lamp line keeps the SelectedQty of 2 it was shown with, so both lamps are
                // taken along with the 3 bulbs.
                var (doc, unit) = OrderAndUnitShown(client, 5);
                // The user takes 3 of the unit's 5 bulbs.
                unit.SelectToken("Childs[0].Properties[1].Properties").First(p => (string)p["Name"] == "SelectedQty")["Value"] = 3;
                // savepartialsu receives the document and the edited unit together, and its reply
                // is what gets saved.
                string taken = Sent(client, HttpMethod.Put, "api/supickandpack/savepartialsu", "{\"BusinessItems\":[" + doc + "," + unit + "]}");
                Assert.Contains("SU Pick And Pack successfully saved", Sent(client, HttpMethod.Put, "api/supickandpack/save?printerName=", taken));
                // Ordered by item code, bulbs come before lamps. The empty first field shows these
                // lines name no unit code.
                Assert.Equal("|PPS-B5|3.000000;|PPS-L5|2.000000", OrderRegister(93205));
            }
        }

        /// <summary>
        /// Both transaction kinds are run, each with its own n, so their seeded orders and units
        /// differ.
        /// </summary>
        [Theory]
        [InlineData(8, TransactionWMS.SUPickAndPack)]
        [InlineData(9, TransactionWMS.SUPicking)]
        public void A32_TwoTakesFromOneUnitAreRegisteredTogetherAndTheUnitKeepsTheRest(int n, TransactionWMS transaction)
        {
            using (var client = Client(RegisterWithScanner()))
            {
                // The transaction passed becomes the TransactionWMS of the order's header.
                var (doc, unit) = OrderAndUnitShown(client, n, transaction: transaction);
                // Qty returns the SelectedQty token itself, so assigning its Value edits the unit
                // JSON in place.
                JToken Qty(JToken line) => line["Properties"].First(p => (string)p["Name"] == "SelectedQty");
                // The user takes 1 of the unit's 2 lamps, then opens the unit again on the document as returned: 1 lamp and 5 bulbs are free.
                Qty(unit["Childs"][0]["Properties"][0])["Value"] = 1; Qty(unit["Childs"][0]["Properties"][1])["Value"] = 0;
                // The first take returns the document as it stands after taking 1 lamp.
                var taken = JObject.Parse(Sent(client, HttpMethod.Put, "api/supickandpack/savepartialsu", "{\"BusinessItems\":[" + doc + "," + unit + "]}"));
                // The unit is reopened under the returned document's WorkflowID. Its selectable
                // quantities then reflect the first take.
                unit = JObject.Parse(Sent(client, HttpMethod.Put, $"api/supickandpack/sudetails?suCode=PPS-PAL{n}&biUid=sudetails&parentUid={taken["WorkflowID"]}&suAction=3", taken.ToString()));
                var lines = unit["Childs"][0]["Properties"];
                // After the first take, 2 - 1 = 1 lamp and all 5 bulbs remain.
                Assert.Equal("1|5", string.Join("|", lines.Select(l => (string)Qty(l)["Value"])));
                // The user takes 1 lamp and 2 bulbs more.
                Qty(lines[1])["Value"] = 2;
                // The second take pairs the document from the first take with the reopened unit.
                string saved = Sent(client, HttpMethod.Put, "api/supickandpack/savepartialsu", "{\"BusinessItems\":[" + taken + "," + unit + "]}");
                Assert.Contains("SU Pick And Pack successfully saved", Sent(client, HttpMethod.Put, "api/supickandpack/save?printerName=", saved));
                // The unit keeps only bulbs: 5 - 2 = 3. The lamps, 2 - 1 - 1 = 0, leave no line.
                Assert.Equal($"PPS-B{n}|3.000000", TestDatabase.Scalar($@"SELECT string_agg(""U_ItemCode"" || '|' || ""U_Quantity"", ';') FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'PPS-PAL{n}'"));
                // The register holds each take's lines: 2 lamps and 2 bulbs in all.
                Assert.Equal($"PPS-B{n}|2.000000;PPS-L{n}|2.000000", TestDatabase.Scalar($@"SELECT string_agg(""I"" || '|' || ""Q"", ';' ORDER BY ""I"") FROM (SELECT L.""U_ItemCode"" AS ""I"", SUM(L.""U_Quantity"") AS ""Q""
                    FROM ""@CT_WMS_IRG1"" L JOIN ""@CT_WMS_OIRG"" H ON H.""Code"" = L.""Code"" WHERE H.""U_TrgDocEnt"" = {93200 + n} GROUP BY L.""U_ItemCode"") T"));
            }
        }

        /// <summary>
        /// With every line left selected whole, savepartialsu ends with the same register result as
        /// saving the whole unit.
        /// </summary>
        [Fact]
        public void A32_AUnitTakenWholeOnItsPartialScreenIsRegisteredForTheOrder()
        {
            using (var client = Client(RegisterWithScanner()))
            {
                var (doc, unit) = OrderAndUnitShown(client, 6);
                // The user keeps every line of the unit selected whole, so the whole unit is taken.
                string taken = Sent(client, HttpMethod.Put, "api/supickandpack/savepartialsu", "{\"BusinessItems\":[" + doc + "," + unit + "]}");
                // This save goes by POST, where other tests send the same route by PUT.
                Assert.Contains("SU Pick And Pack successfully saved", Sent(client, HttpMethod.Post, "api/supickandpack/save?printerName=", taken));
                // A single line for the unit, with quantity 1, replaces the item lines.
                Assert.Equal("PPS-PAL6||1.000000", OrderRegister(93206));
            }
        }

        /// <summary>
        /// With batches, the unit shows one line per batch, each preselected with its own quantity.
        /// Taking part of one batch leaves only that batch's rest in the unit.
        /// </summary>
        [Fact]
        public void A32_EachBatchOfAUnitIsOfferedWithItsQuantityAndTakenOnItsOwn()
        {
            using (var client = Client(RegisterWithScanner()))
            {
                var (doc, unit) = OrderAndUnitShown(client, 7, batches: true);
                // Lines are in the unit's STU1 order: the lamp first, then batches PPS-B7-1 and
                // PPS-B7-2.
                var lines = unit.SelectToken("Childs[0].Properties");
                string Prop(JToken line, string name) => (string)line["Properties"].First(p => (string)p["Name"] == name)["Value"];
                // The lamp has no batch, and casting its Value to string gives null, which joins
                // as empty, hence "|2". Each line's SelectedQty starts at its full quantity: 2, 3
                // and 2.
                Assert.Equal("|2;PPS-B7-1|3;PPS-B7-2|2", string.Join(";", lines.Select(l => Prop(l, "DistNumber") + "|" + Prop(l, "SelectedQty"))));
                // The user takes 1 of batch PPS-B7-1's 3 bulbs.
                lines[1]["Properties"].First(p => (string)p["Name"] == "SelectedQty")["Value"] = 1;
                // The change sets batch PPS-B7-1's SelectedQty from 3 to 1. Batch PPS-B7-2 and the
                // lamps stay whole.
                string taken = Sent(client, HttpMethod.Put, "api/supickandpack/savepartialsu", "{\"BusinessItems\":[" + doc + "," + unit + "]}");
                Assert.Contains("SU Pick And Pack successfully saved", Sent(client, HttpMethod.Post, "api/supickandpack/save?printerName=", taken));
                // COALESCE keeps the lamp's NULL batch from dropping its row. Lines are ordered by
                // item and then batch: 1 of B7-1, 2 of B7-2, 2 lamps.
                Assert.Equal("PPS-B7|PPS-B7-1|1.000000;PPS-B7|PPS-B7-2|2.000000;PPS-L7||2.000000", TestDatabase.Scalar(@"SELECT string_agg(L.""U_ItemCode"" || '|' || COALESCE(L.""U_DistNumber"", '') || '|' || L.""U_Quantity"", ';' ORDER BY L.""U_ItemCode"", L.""U_DistNumber"")
                    FROM ""@CT_WMS_IRG1"" L JOIN ""@CT_WMS_OIRG"" H ON H.""Code"" = L.""Code"" WHERE H.""U_TrgDocEnt"" = 93207"));
                // Batch PPS-B7-1 keeps 3 - 1 = 2. The fully taken batch and the lamps leave no
                // STU1 line.
                Assert.Equal("PPS-B7-1|2.000000", TestDatabase.Scalar(@"SELECT string_agg(""U_DistNumber"" || '|' || ""U_Quantity"", ';') FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'PPS-PAL7'"));
            }
        }

        /// <summary>
        /// validatesu checks the unit's lines against OITW stock in the unit's warehouse. Lines of
        /// the same item are summed first.
        /// </summary>
        [Fact]
        public void A32_AUnitIsValidatedAgainstTheStockOnHand()
        {
            // 3 of PPS-I3 are on hand in PPSW3.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PPS-I3', 'Item PPS-I3') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PPSW3', 'W PPSW3') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('PPS-I3', 'PPSW3', 3);");
            var content = new BusinessItem();
            content["WhsCode"] = "PPSW3";
            var line = new SubBusinessItemContainer();
            line["ItemCode"] = "PPS-I3"; line["Quantity"] = 2d; line["ManageType"] = "N";
            content.Childs.Add(new SubBusinessItem { Id = "Items", Properties = { line } });
            // The header item goes first in BusinessItems and the content second, each with an
            // Items child.
            var header = new BusinessItem();
            header.Childs.Add(new SubBusinessItem { Id = "Items" });
            // Validate serializes header and content on each call, so edits to the lines between
            // calls are sent.
            HttpResponseMessage Validate() => Send("api/supickandpack/validatesu", JsonConvert.SerializeObject(new { BusinessItems = new[] { header, content } }));

            // 2 of the 3 on hand fit, and the route answers 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, Validate().StatusCode);
            line["Quantity"] = 5d;
            // The message reports the shortfall: 5 asked - 3 on hand = 2.
            Assert.Contains("Not enough stock quantity for Item PPS-I3 in quantity 2", Validate().Content.ReadAsStringAsync().Result);
            // Two positions of 2 each fit the 3 on hand alone, but not together.
            line["Quantity"] = 2d;
            var second = new SubBusinessItemContainer();
            second["ItemCode"] = "PPS-I3"; second["Quantity"] = 2d; second["ManageType"] = "N";
            content.Childs[0].Properties.Add(second);
            // Two lines of 2 give 4 against 3 on hand, so the shortfall reported is 1.
            Assert.Contains("Not enough stock quantity for Item PPS-I3 in quantity 1", Validate().Content.ReadAsStringAsync().Result);
        }
    }
}

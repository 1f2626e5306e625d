/*
 * Tests storage-unit jobs through the service's HTTP routes. Units are written as header rows in
 * @CT_WMS_OSTU and line rows in @CT_WMS_STU1 with raw SQL. Requests carry BusinessItem models
 * built in code or read from workflow views, and results are checked in the response or in the
 * database. Unit, Line and NewUnit build seeded rows and in-memory units; SUInfo and
 * EditedInSUInfo drive the SU info view. Single-call tests use Put, which registers through
 * ServiceHost on every call; chained tests keep one client and feed each response into the next
 * request.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using OpenNETCF.IoC;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Jobs A39-A42, A44 (storage units) through the service's pipeline, on units put into the test company.</summary>
    public class StorageUnitJobTests
    {
        /// A storage unit row with one item line (qty of SUJ-I1).
        private static void Unit(string code, string status, string whsCode, double qty) => TestDatabase.Execute($@"
            DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" IN (SELECT ""Code"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{code}' OR ""U_Parent"" = '{code}');
            DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{code}' OR ""U_Parent"" = '{code}';
            DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'SUJ-I1';
            INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('SUJ-I1', 'SU job item', 'pcs');
            INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                VALUES ('{code}', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), '{code}', '', '{status}', '{whsCode}', 0, '', now(), 1200);
            INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"")
                VALUES ('{code}', 0, 'SUJ-I1', {qty}, 'IT', 'N', '', 0);");

        /// <summary>
        /// Builds a line of SUJ-I1 with type IT and the given quantity. It has no WMSLineNum, so
        /// callers set one where a route needs it.
        /// </summary>
        private static SubBusinessItemContainer Line(double qty)
        {
            var l = new SubBusinessItemContainer();
            l["ItemCode"] = "SUJ-I1";
            l["Quantity"] = qty;
            l["ItemType"] = "IT";
            return l;
        }

        /// A unit SUCode in warehouse SUJW (SSCC "SSCC-J" and the code's digits) holding a line of qty.
        private static LicensePlate NewUnit(string code, double qty)
        {
            // Builds the in-memory unit only; nothing is written to the database here.
            var su = new LicensePlate();
            su["SUCode"] = code;
            su["WhsCode"] = "SUJW";
            // The SSCC is "SSCC-J" followed by the code from index 3, so "SUJ39" gives "SSCC-J39".
            // A code shorter than three characters would make Substring throw.
            su["SSCC"] = "SSCC-J" + code.Substring(3);
            // The unit has one child list holding its single line.
            su.Childs.Add(new SubBusinessItem());
            su.Childs[0].Properties.Add(Line(qty));
            return su;
        }

        /// <summary>
        /// Calls ServiceHost.Register on every request and sends the body as JSON. It blocks on
        /// Result.
        /// </summary>
        private static HttpResponseMessage Put(string url, object body) => ServiceHost.Client(ServiceHost.Register()).PutAsJsonAsync(url, body).Result;

        /// <summary>
        /// Unlike the other file's Text, this returns only the body, without the status.
        /// </summary>
        private static string Text(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

        [Fact]
        public void A39_NewSUFirstOffersTheOptionsOfANewUnit()
        {
            // With an empty item, newsu answers with a question of options, whose text includes
            // "New SU".
            var r = Put("api/su/newsu", new BusinessItem());
            Assert.Contains("selectedOption", Text(r));
            Assert.Contains("New SU", Text(r));
            // the Cancel it offers closes the choice with an empty workflow
            var cancel = JObject.Parse(Text(r))["Header"].First(p => (string)p["Name"] == "Options")["Value"].Single(o => o["Header"].Any(p => (string)p["Value"] == "Cancel"));
            var cancelled = Put("api/su/newsu?selectedOption=" + (string)cancel["Header"][0]["Value"], new BusinessItem());
            // Answering Cancel gives OK, with nothing else to check.
            Assert.Equal(HttpStatusCode.OK, cancelled.StatusCode);
        }

        [Fact] // A39: the creator's check of unfilled units; its No stops the operation
        public void A39_TheCreatorsNoToUnfilledUnitsStopsTheOperation()
        {
            // The unit line sits in the second child, Childs[1]. Completed 0 marks it as unfilled,
            // which makes the creator ask its question.
            var item = new BusinessItem();
            item.Childs.Add(new SubBusinessItem());
            item.Childs.Add(new SubBusinessItem());
            var unit = new SubBusinessItemContainer();
            unit["Completed"] = 0;
            item.Childs[1].Properties.Add(unit);
            var r = Put("api/su/validatesucreator", item);
            // Takes the No option the same way Cancel is taken above, by its value, sending its
            // first header value as selectedOption.
            var no = JObject.Parse(Text(r))["Header"].First(p => (string)p["Name"] == "Options")["Value"].Single(o => o["Header"].Any(p => (string)p["Value"] == "No"));
            var answered = Put("api/su/validatesucreator?selectedOption=" + (string)no["Header"][0]["Value"], item);
            // BadRequest is how the stop shows.
            Assert.Equal(HttpStatusCode.BadRequest, answered.StatusCode);
        }

        [Fact] // A39: the creator view from the SU menu's item; two items added to the new unit (WAS) as the SU info's add-item steps do, and the unit stored
        public void A39_TheCreatorViewStoresTheUnitWithItsItems()
        {
            // Recreates AS-BRICK and AS-MORTAR with 500 and 10 on hand in WAS, so quantities of
            // 240 and 4 both fit.
            TestDatabase.Execute(@"DELETE FROM ""OITM"" WHERE ""ItemCode"" IN ('AS-BRICK', 'AS-MORTAR'); DELETE FROM ""OITW"" WHERE ""ItemCode"" IN ('AS-BRICK', 'AS-MORTAR');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('AS-BRICK', 'Brick', 'pcs'), ('AS-MORTAR', 'Mortar', 'bag');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('AS-BRICK', 'WAS', 500), ('AS-MORTAR', 'WAS', 10);");
            var client = ServiceHost.Client(ServiceHost.Register());
            // Object asserts success, with the body as the message, before converting. With
            // workflow true it takes DataBinding.Object; with false it takes the body itself, for
            // routes that answer with a plain item.
            BusinessItem Object(HttpResponseMessage r, bool workflow = true)
            {
                Assert.True(r.IsSuccessStatusCode, Text(r));
                var json = Newtonsoft.Json.Linq.JObject.Parse(Text(r));
                return (workflow ? json["DataBinding"]["Object"] : json).ToObject<BusinessItem>();
            }
            // The item of the SU submenu view is the body for the creator calls.
            var item = Object(client.GetAsync("api/workflows/SUSubMenu?subMenuName=SUSubMenu").Result);
            // Only success is checked here; the body of this answer is not used.
            var standalone = client.PutAsJsonAsync("api/su/newsu?selectedOption=0&creatorType=standalone", item).Result;
            Assert.True(standalone.IsSuccessStatusCode, Text(standalone));
            // The item of the creator workflow becomes the unit being built; its warehouse is then
            // set to WAS.
            var su = Object(client.PutAsJsonAsync("api/su/workflow/sucreator", item).Result);
            su["WhsCode"] = "WAS";
            foreach (var (code, qty) in new[] { ("AS-BRICK", 240d), ("AS-MORTAR", 4d) })
            {
                // The add-item step is asked for from the current su on each pass, because su is
                // replaced by the additem answer at the end of the pass.
                var step = Object(client.PutAsJsonAsync("api/su/workflow/suinfoadditem", su).Result);
                step["ItemCode"] = code;
                // setadditemdata receives the unit and the step in that order, with the item code
                // also in the query.
                var add = Object(client.PutAsJsonAsync("api/su/suinfo/setadditemdata?itemCode=" + code, new BusinessItemPlaceholder { BusinessItems = { su, step } }).Result, false);
                add["Quantity"] = qty;
                // additem takes the unit's BinAbs in the query. Its answer is the updated unit,
                // which the next pass starts from.
                su = Object(client.PutAsJsonAsync("api/su/suinfo/additem?binAbs=" + su.GetValue<int>("BinAbs"), new BusinessItemPlaceholder { BusinessItems = { su, add } }).Result, false);
            }
            // Finishing the new unit returns Created.
            Assert.Equal(HttpStatusCode.Created, client.PostAsJsonAsync("api/su/NewSU/Finish", su).Result.StatusCode);
            // The stored lines of the unit are aggregated in item-code order: "AS-BRICK
            // 240,AS-MORTAR 4".
            Assert.Equal("AS-BRICK 240,AS-MORTAR 4", TestDatabase.Scalar($@"SELECT string_agg(T1.""U_ItemCode"" || ' ' || CAST(T1.""U_Quantity"" AS integer), ',' ORDER BY T1.""U_ItemCode"")
                FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""U_Code"" = '{su["SUCode"]}' AND T0.""U_WhsCode"" = 'WAS'"));
        }

        [Fact]
        public void A39_AssemblySaveStoresTheUnitAndMarksItCompleted()
        {
            // Seeding SUJ39X also recreates item SUJ-I1, which the new unit's line uses.
            Unit("SUJ39X", "O", "SUJW", 1);
            // Removes any unit SUJ39 so the save creates it.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'SUJ39'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'SUJ39';");
            // NewUnit gives SSCC "SSCC-J39" and one line of 5.
            var su = NewUnit("SUJ39", 5);
            var doc = new BusinessItem();
            doc["TransactionWMS"] = (int)TransactionWMS.SUAssembly;
            // The SUList child has one line whose ItemCode is the unit code and whose ItemName is
            // empty; the save fills that line.
            doc.Childs.Add(new SubBusinessItem { Id = "SUList" });
            doc.Childs[0].Properties.Add(new SubBusinessItemContainer());
            doc.Childs[0].Properties[0]["ItemCode"] = "SUJ39";
            doc.Childs[0].Properties[0]["ItemName"] = "";
            doc.LicensePlates.Add(su);
            // The body holds the document first and the unit second.
            var r = Put("api/su/assembly/save", new BusinessItemPlaceholder { BusinessItems = { doc, su } }).Content.ReadAsAsync<BusinessItem>().Result;
            // The line comes back with Completed 1 and ItemName equal to the unit's SSCC,
            // "SSCC-J39".
            Assert.Equal(new object[] { 1, "SSCC-J39" }, new object[] { r.Childs[0].Properties[0].GetValue<int>("Completed"), r.Childs[0].Properties[0].GetValue<string>("ItemName") });
            // The numeric column is compared as a decimal, hence 5m.
            Assert.Equal(5m, TestDatabase.Scalar(@"SELECT T1.""U_Quantity"" FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""U_Code"" = 'SUJ39' AND T1.""U_ItemCode"" = 'SUJ-I1'"));
        }

        [Fact] // A19: the units the SU wizard built for a receipt are saved and become the receipt's "STU" lines
        public void A19_WizardFromReceiptSavesItsUnitsAndPutsThemOnTheReceipt()
        {
            // As above, seeding SUJ19X recreates item SUJ-I1 for the unit's line.
            Unit("SUJ19X", "O", "SUJW", 1);
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'SUJ19'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'SUJ19';");
            var su = NewUnit("SUJ19", 4);
            su["SSCC"] = ""; // a unit without SSCC gets one
            // The unit holds 4 of a receipt line that has 6 open, in pcs.
            su.Childs[0].Properties[0]["OpenQuantity"] = 6d;
            su.Childs[0].Properties[0]["UoM"] = "pcs";
            var doc = new BusinessItem();
            doc["TransactionWMS"] = (int)TransactionWMS.GoodsReceiptPO;
            doc["DocEntry"] = 9190; // the purchase order the scan chose
            var wizard = new BusinessItem();
            wizard.LicensePlates.Add(su);
            // FromGRPOFinish takes the receipt document first and the wizard holding the unit
            // second.
            var r = Put("api/su/SUWizard/FromGRPOFinish", new BusinessItemPlaceholder { BusinessItems = { doc, wizard } });
            var lines = r.Content.ReadAsAsync<BusinessItem>().Result.Childs[0].Properties;
            // The receipt gains a line whose ItemCode is the unit code and whose UoM is STU.
            Assert.Contains(lines, l => l.GetValue<string>("ItemCode") == "SUJ19" && l.GetValue<string>("UoM") == "STU");
            // The unit is stored with its 4 of SUJ-I1.
            Assert.Equal(4m, TestDatabase.Scalar(@"SELECT T1.""U_Quantity"" FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""U_Code"" = 'SUJ19' AND T1.""U_ItemCode"" = 'SUJ-I1'"));
            // The cleared SSCC is replaced by a stored value of 18 digits, the length of an SSCC.
            Assert.Matches("^[0-9]{18}$", (string)TestDatabase.Scalar(@"SELECT ""U_SSCC"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'SUJ19'"));
        }

        [Fact] // A19: a unit of the SU wizard gets the SSCC of a scanned GS1 SSCC barcode (AI 00)
        public void A19_WizardScanOfAnSSCCBarcodeSetsTheUnitsSSCC()
        {
            // NewUnit gives "SSCC-J19S", which is cleared on the next line so that only the scan
            // can set it.
            var su = NewUnit("SUJ19S", 1);
            su["SSCC"] = "";
            var wizard = new BusinessItem();
            wizard["ExistSSCC"] = "";
            wizard.Childs.Add(new SubBusinessItem());
            wizard.Childs.Add(new SubBusinessItem());
            wizard.Childs[1].Properties.Add(new SubBusinessItemContainer());
            wizard.Childs[1].Properties[0]["SUCode"] = "SUJ19S";
            // The wizard line for SUJ19S is at WMSLineNum 0, and the transfer item's WMSLineNum 0
            // points to it.
            wizard.Childs[1].Properties[0]["WMSLineNum"] = 0;
            wizard.Childs[1].Properties[0]["SSCC"] = "";
            wizard.LicensePlates.Add(su);
            var transfer = new BusinessItem();
            transfer["WMSLineNum"] = 0;
            // The raw data is a GS1 string: application identifier (00) followed by 18 digits.
            var r = Put("api/su/SUWizard/ScanSetSSCCForSU", new ScannerPlaceholder { ScannerData = new ScannerData { RawData = "(00)190000000000000017".ToCharArray() }, PlaceHolder = new BusinessItemPlaceholder { BusinessItems = { wizard, transfer } } });
            Assert.True(r.IsSuccessStatusCode, Text(r));
            var answer = r.Content.ReadAsAsync<BusinessItem>().Result;
            // Both the wizard line and the unit's license plate get the 18 digits without the
            // "(00)" prefix.
            Assert.Equal("190000000000000017", answer.Childs[1].Properties[0].GetValue<string>("SSCC"));
            Assert.Equal("190000000000000017", answer.LicensePlates.Single().GetValue<string>("SSCC"));
        }

        [Fact] // A19: a new unit asked for on the receipt comes back as the receipt's new-SU step
        public void A19_AddNewItemSUAnswersTheNewUnitStep()
        {
            var doc = new BusinessItem();
            doc["TransactionWMS"] = (int)TransactionWMS.GoodsReceiptPO;
            doc["CardCode"] = "SUJ-C19";
            doc["WhsCode"] = "SUJW";
            // Asks for a new unit for item SUJ-I1 in SUJW on a receipt with a customer code set.
            var r = Put("api/GoodsReceiptPO/AddNewItemSU?itemCode=SUJ-I1&whsCode=SUJW", doc);
            Assert.True(r.StatusCode == HttpStatusCode.OK, Text(r));
            var answer = r.Content.ReadAsAsync<BusinessItem>().Result;
            var su = answer.LicensePlates.Single();
            // The new unit is in SUJW and UseArea is true.
            Assert.Equal(new object[] { "SUJW", true }, new object[] { su.GetValue<string>("WhsCode"), answer.GetValue<bool>("UseArea") });
            // The receipt gains a line whose ItemCode is the new unit's SUCode and whose UoM is
            // STU.
            Assert.Contains(answer.Childs[0].Properties, l => l.GetValue<string>("ItemCode") == su.GetValue<string>("SUCode") && l.GetValue<string>("UoM") == "STU");
        }

        [Fact]
        public void A39_NewSUFinishSavesABaseSUAndLeavesOtherDocumentsUnsaved()
        {
            // Clears SUJ39N so the finish below creates it.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'SUJ39N'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'SUJ39N';");
            var bi = new BusinessItem();
            bi["DocumentType"] = "Delivery";
            var client = ServiceHost.Client(ServiceHost.Register());
            // With DocumentType Delivery the finish answers NoContent.
            Assert.Equal(HttpStatusCode.NoContent, client.PostAsJsonAsync("api/su/NewSU/Finish", bi).Result.StatusCode);
            // The same item turned into a BaseSU, with code, warehouse, SSCC and a line of 2, is
            // saved.
            bi["DocumentType"] = "BaseSU";
            bi["SUCode"] = "SUJ39N";
            bi["WhsCode"] = "SUJW";
            bi["SSCC"] = "SSCC-J39N";
            bi.Childs.Add(new SubBusinessItem());
            bi.Childs[0].Properties.Add(Line(2));
            var r = client.PostAsJsonAsync("api/su/NewSU/Finish", bi).Result;
            // A saved base unit returns Created, and its body includes the SSCC.
            Assert.Equal(HttpStatusCode.Created, r.StatusCode);
            Assert.Contains("SSCC-J39N", Text(r));
            Assert.Equal(2m, TestDatabase.Scalar(@"SELECT T1.""U_Quantity"" FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""U_Code"" = 'SUJ39N'"));
        }

        [Fact]
        public void A39_WizardOffersFewerUnitsWhenTheStockIsShort()
        {
            // Seeding SUJ39W also recreates SUJ-I1; OITW then sets 10 on hand for it in SUJWZ.
            Unit("SUJ39W", "O", "SUJWZ", 1);
            TestDatabase.Execute(@"DELETE FROM ""OITW"" WHERE ""ItemCode"" = 'SUJ-I1' AND ""WhsCode"" = 'SUJWZ';
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('SUJ-I1', 'SUJWZ', 10);");
            var head = new BusinessItem();
            head["TransactionWMS"] = (int)TransactionWMS.SUAssembly;
            var row = new BusinessItem();
            row["WhsCode"] = "SUJWZ";
            row["ItemCode"] = "SUJ-I1";
            row["Quantity"] = 4d;
            row["ManageType"] = "N";
            // 3 units of 4 each need 12, which is more than the 10 on hand. 10 / 4 gives 2 whole
            // units, hence the "Create 2 SUs" offer.
            row["SUCount"] = 3;
            var r = Put("api/su/assembly/wizard/addnewitem", new BusinessItemPlaceholder { BusinessItems = { head, row } });
            Assert.Contains("Not enough stock. It is possible to create less SUs", Text(r));
            Assert.Contains("Create 2 SUs", Text(r));
            // suOption=0 takes the first option. The answer has SUCount 2, and each unit line
            // keeps Quantity 4.
            var done = Put("api/su/assembly/wizard/addnewitem?suOption=0", new BusinessItemPlaceholder { BusinessItems = { head, row } }).Content.ReadAsAsync<BusinessItem>().Result;
            Assert.Equal(new object[] { 2, 4d }, new object[] { done.GetValue<int>("SUCount"), done.Childs[0].Properties[0].GetValue<double>("Quantity") });
        }

        [Fact]
        public void A40_EditingAQuantityInSUInfoIsCheckedAgainstTheStock()
        {
            // Unit SUJ40 holds 6 of SUJ-I1.
            Unit("SUJ40", "O", "SUJW", 6);
            // The unit is loaded through SUManager on its own connection, not through the service.
            var info = new CylaLia.Base.SU.SUManager(TestDatabase.OpenConnection()).GetSU("SUJ40");
            // StockQuantity 8 is the cap the edit is checked against, so 9 is refused with "Cannot
            // pick more than 8".
            info["StockQuantity"] = 8d;
            // Copies the WMSLineNum of the SUJ-I1 line onto the item, so the edit targets that
            // line.
            info["WMSLineNum"] = info.Childs[0].Properties.Single(l => l["ItemCode"] == "SUJ-I1")["WMSLineNum"];
            info["Quantity"] = 9d;
            Assert.Contains("Cannot pick more than 8", Text(Put("api/su/suinfo/saveeditqty", info)));
            info["Quantity"] = 4d;
            var line = Put("api/su/suinfo/saveeditqty", info).Content.ReadAsAsync<BusinessItem>().Result.Childs[0].Properties.Single();
            // Quantity becomes 4, OriginalQty keeps the 6 from the database, and the first
            // sub-line also shows 4.
            Assert.Equal(new[] { 4d, 6d, 4d }, new[] { line.GetValue<double>("Quantity"), line.GetValue<double>("OriginalQty"), line.SubLines[0].GetValue<double>("Quantity") });
        }

        /// Units in warehouse WSI (stock SI-PEN 20, SI-INK 10), each with its item lines; the SUInfo view's item and a client on a new token.
        private static (System.Net.Http.HttpClient Client, BusinessItem View) SUInfo(params (string Code, string Item, int Qty)[] rows)
        {
            // Clears every SI-SU-% unit and the WSI stock, then recreates SI-PEN and SI-INK with
            // 20 and 10 on hand. It writes one OSTU row per distinct code and one STU1 line per
            // row, with LineId equal to the row's index across all rows. For example, (SI-SU-5
            // PEN), (SI-SU-4 PEN), (SI-SU-4 INK) get LineIds 0, 1, 2.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" LIKE 'SI-SU-%'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" LIKE 'SI-SU-%';
                DELETE FROM ""OITM"" WHERE ""ItemCode"" IN ('SI-PEN', 'SI-INK'); DELETE FROM ""OITW"" WHERE ""WhsCode"" = 'WSI';
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('SI-PEN', 'Pen', 'pcs'), ('SI-INK', 'Ink', 'pcs');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('SI-PEN', 'WSI', 20), ('SI-INK', 'WSI', 10);" + string.Concat(rows.Select(r => r.Code).Distinct().Select(c => $@"
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                    VALUES ('{c}', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), '{c}', '', 'O', 'WSI', 0, '', now(), 1200);"))
                + string.Concat(rows.Select((r, i) => $@"INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"")
                    VALUES ('{r.Code}', {i}, '{r.Item}', {r.Qty}, 'IT', 'N', '', 0);")));
            // Each call registers a new token; it returns that client and the item of the SUInfo
            // view.
            var client = ServiceHost.Client(ServiceHost.Register());
            return (client, Newtonsoft.Json.Linq.JObject.Parse(Text(client.GetAsync("api/workflows/SUInfo").Result))["DataBinding"]["Object"].ToObject<BusinessItem>());
        }

        /// <summary>
        /// Gives "status parent:item qty,..." in LineId order. An empty parent gives "O :". With
        /// the LEFT JOIN, a unit with no lines still yields one row whose NULL aggregate COALESCE
        /// turns into an empty list.
        /// </summary>
        private static string Contents(string code) => (string)TestDatabase.Scalar($@"SELECT T0.""U_Status"" || ' ' || T0.""U_Parent"" || ':' || COALESCE(string_agg(T1.""U_ItemCode"" || ' ' || CAST(T1.""U_Quantity"" AS integer), ',' ORDER BY T1.""LineId""), '')
            FROM ""@CT_WMS_OSTU"" T0 LEFT JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code"" WHERE T0.""Code"" = '{code}' GROUP BY T0.""U_Status"", T0.""U_Parent""");

        /// A unit of SI-PEN 6 and SI-INK 3 opened in SU info, its lines edited to 4 and 5 as the details' edit steps do.
        private static (HttpClient, BusinessItem) EditedInSUInfo(string code)
        {
            // The unit starts with SI-PEN 6 and SI-INK 3.
            var (client, view) = SUInfo((code, "SI-PEN", 6), (code, "SI-INK", 3));
            view["SUCode"] = code;
            // The sudetails workflow returns the unit as SU info shows it.
            var su = Newtonsoft.Json.Linq.JObject.Parse(Text(client.PutAsJsonAsync("api/su/workflow/sudetails", view).Result))["DataBinding"]["Object"].ToObject<BusinessItem>();
            foreach (var (itemCode, qty) in new[] { ("SI-PEN", 4d), ("SI-INK", 5d) })
            {
                // Opens the edit step of the line holding itemCode, through its WMSLineNum. The
                // answer to saveeditqty replaces su, so the second edit starts from the first
                // edit's result.
                var edit = client.PutAsJsonAsync($"api/su/workflow/sudetails?wmsLineNum={su.Childs[0].Properties.First(l => l["ItemCode"] == itemCode)["WMSLineNum"]}", su).Result.Content.ReadAsAsync<BusinessItem>().Result;
                // PEN goes from 6 to 4 and INK from 3 to 5, so the total of 9 stays the same and 2
                // moves between the lines.
                edit["Quantity"] = qty;
                su = client.PutAsJsonAsync("api/su/suinfo/saveeditqty", edit).Result.Content.ReadAsAsync<BusinessItem>().Result;
            }
            return (client, su);
        }

        [Fact] // A40: both lines of a unit edited in SU info (quantity moved from one to the other) and saved
        public void A40_AUnitEditedInSUInfoStaysOpenWithItsNewQuantities()
        {
            var (client, su) = EditedInSUInfo("SI-SU-1");
            // Saves with an empty printer name and ignoreQuestion=true.
            Assert.Equal(HttpStatusCode.OK, client.PostAsJsonAsync("api/su/suinfo/savesu?printerName=&ignoreQuestion=true", su).Result.StatusCode);
            // The unit stays open, with no parent, at the new quantities.
            Assert.Equal("O :SI-PEN 4,SI-INK 5", Contents("SI-SU-1"));
            // The unit's @CT_WMS_IRG1 rows, sorted by quantity, are -2 for PEN and +2 for INK.
            Assert.Equal("-2,2", TestDatabase.Scalar(@"SELECT string_agg(CAST(T1.""U_Quantity"" AS integer)::text, ',' ORDER BY T1.""U_Quantity"") FROM ""@CT_WMS_IRG1"" T1 WHERE T1.""U_LplCode"" = 'SI-SU-1'"));
        }

        [Fact] // A40: the same edit saved while the unit's edit check point refuses it: the unit keeps its quantities and the register stays empty
        public void A40_AUnitEditedInSUInfoWhoseSaveIsRefusedStaysAsItWas()
        {
            // Switches on check-point validation and the OSTU edit check, whose SQL returns NO for
            // SI-SU-6 and OK otherwise, with the message "Unit @SUCode is locked". The compare
            // value OK is what passes. The upsert overwrites any earlier values.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('ManagerCheckPointValidationEnabled', 'A40', 'true'),
                ('CheckPoint_OSTU_Edit_Use', 'A40', 'true'), ('CheckPoint_OSTU_Edit_Compare', 'A40', 'OK'),
                ('CheckPoint_OSTU_Edit_SQL', 'A40', 'SELECT CASE WHEN ''@SUCode'' = ''SI-SU-6'' THEN ''NO'' ELSE ''OK'' END, ''Unit @SUCode is locked''')
                ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = EXCLUDED.""U_Value""");
            // The finally removes the CheckPoint_OSTU_Edit_ rows even when an assertion fails; the
            // ManagerCheckPointValidationEnabled row is left in place.
            try
            {
                var (client, su) = EditedInSUInfo("SI-SU-6");
                var refused = client.PostAsJsonAsync("api/su/suinfo/savesu?printerName=&ignoreQuestion=true", su).Result;
                // The message is searched in the reason phrase and the body together.
                Assert.Contains("Unit SI-SU-6 is locked", refused.ReasonPhrase + Text(refused));
                // The refused save leaves the seeded 6 and 3 in place.
                Assert.Equal("O :SI-PEN 6,SI-INK 3", Contents("SI-SU-6"));
                // COUNT returns bigint, hence 0L.
                Assert.Equal(0L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""@CT_WMS_IRG1"" WHERE ""U_LplCode"" = 'SI-SU-6'"));
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" LIKE 'CheckPoint_OSTU_Edit_%'"); }
        }

        [Fact] // A40: a whole unit added in SU info into another (its details, addsu) and saved stands once, as the other's sub-unit
        public void A40_AUnitAddedWholeIntoAnotherStandsOnceAsItsSubUnit()
        {
            // SI-SU-2 holds SI-PEN 6 and SI-SU-3 holds SI-INK 2.
            var (client, view) = SUInfo(("SI-SU-2", "SI-PEN", 6), ("SI-SU-3", "SI-INK", 2));
            view["SUCode"] = "SI-SU-2";
            var su = Newtonsoft.Json.Linq.JObject.Parse(Text(client.PutAsJsonAsync("api/su/workflow/sudetails", view).Result))["DataBinding"]["Object"].ToObject<BusinessItem>();
            // Loads SI-SU-3's details under biUid SI-SU-3-info, the key that addsu is given next.
            Assert.True(client.PutAsJsonAsync("api/supickandpack/sudetails?suCode=SI-SU-3&biUid=SI-SU-3-info", su).Result.IsSuccessStatusCode);
            // With entireSU=true the whole of SI-SU-3 is added into SI-SU-2.
            su = client.PutAsJsonAsync("api/su/suinfo/addsu?biUid=SI-SU-3-info&entireSU=true", su).Result.Content.ReadAsAsync<BusinessItem>().Result;
            Assert.Equal(HttpStatusCode.OK, client.PostAsJsonAsync("api/su/suinfo/savesu?printerName=&ignoreQuestion=true", su).Result.StatusCode);
            // SI-SU-2 gains an SU line SI-SU-3 of 1, and only once.
            Assert.Equal("O :SI-PEN 6,SI-SU-3 1", Contents("SI-SU-2"));
            // SI-SU-3 stays open with its SI-INK 2, now with parent SI-SU-2.
            Assert.Equal("O SI-SU-2:SI-INK 2", Contents("SI-SU-3"));
        }

        [Fact] // A40: part of a unit added in SU info into another (its details, 2 typed in its first line's edit step, addsu) and saved
        public void A40_APartOfAUnitAddedIntoAnotherMovesTheTypedQuantityOnce()
        {
            // SI-SU-5 holds PEN 6 (LineId 0); SI-SU-4 holds PEN 5 (1) and INK 4 (2).
            var (client, view) = SUInfo(("SI-SU-5", "SI-PEN", 6), ("SI-SU-4", "SI-PEN", 5), ("SI-SU-4", "SI-INK", 4));
            view["SUCode"] = "SI-SU-5";
            var su = Newtonsoft.Json.Linq.JObject.Parse(Text(client.PutAsJsonAsync("api/su/workflow/sudetails", view).Result))["DataBinding"]["Object"].ToObject<BusinessItem>();
            // Ok asserts success, with the body as the message, and returns the item.
            BusinessItem Ok(HttpResponseMessage r) { Assert.True(r.IsSuccessStatusCode, Text(r)); return r.Content.ReadAsAsync<BusinessItem>().Result; }
            var other = Ok(client.PutAsJsonAsync("api/supickandpack/sudetails?suCode=SI-SU-4&biUid=SI-SU-4-info", su).Result);
            // Opens the edit step of SI-SU-4's line at WMSLineNum 0; the body holds su first and
            // SI-SU-4's details second.
            var edit = Ok(client.PutAsJsonAsync("api/supickandpack/partialsu/seteditqty?biUID=SI-SU-4-info&wmsLineNum=0", new BusinessItemPlaceholder { BusinessItems = { su, other } }).Result);
            // Saves 2 as the quantity taken from that line.
            Ok(client.PutAsJsonAsync("api/supickandpack/partialsu/saveeditqty?biUID=SI-SU-4-info&qty=2", new BusinessItemPlaceholder { BusinessItems = { su, edit } }).Result);
            // Without entireSU, only the selected part of SI-SU-4 is added.
            su = Ok(client.PutAsJsonAsync("api/su/suinfo/addsu?biUid=SI-SU-4-info", su).Result);
            Ok(client.PostAsJsonAsync("api/su/suinfo/savesu?printerName=&ignoreQuestion=true", su).Result);
            // 2 of SI-PEN typed, SI-INK as the details preselect it (whole): both moved once, SI-SU-4 stays open where it is with the rest
            Assert.Equal("O :SI-PEN 6,SI-PEN 2,SI-INK 4", Contents("SI-SU-5"));
            // SI-SU-4 keeps 5 - 2 = 3 of SI-PEN, and its SI-INK has moved out entirely.
            Assert.Equal("O :SI-PEN 3", Contents("SI-SU-4"));
            // The register holds -4 and -2 on SI-SU-4 and +4 and +2 on SI-SU-5, ordered by unit
            // and then item: one row per move.
            Assert.Equal("SI-SU-4 SI-INK -4,SI-SU-4 SI-PEN -2,SI-SU-5 SI-INK 4,SI-SU-5 SI-PEN 2", TestDatabase.Scalar(@"SELECT string_agg(""U_LplCode"" || ' ' || ""U_ItemCode"" || ' ' || CAST(""U_Quantity"" AS integer), ','
                ORDER BY ""U_LplCode"", ""U_ItemCode"") FROM ""@CT_WMS_IRG1"" WHERE ""U_LplCode"" IN ('SI-SU-4', 'SI-SU-5')"));
        }

        [Fact] // A40: a unit holding one item in two rows (as a part added into it leaves it): its details give each row its own line
        public void A40_TheDetailsOfAUnitGiveEachRowOfAnItemItsOwnLine()
        {
            // One unit holds SI-PEN twice, 6 and 2, with LineIds 0 and 1.
            var (client, view) = SUInfo(("SI-SU-6", "SI-PEN", 6), ("SI-SU-6", "SI-PEN", 2));
            view["SUCode"] = "SI-SU-6";
            var su = Newtonsoft.Json.Linq.JObject.Parse(Text(client.PutAsJsonAsync("api/su/workflow/sudetails", view).Result))["DataBinding"]["Object"].ToObject<BusinessItem>();
            var details = client.PutAsJsonAsync("api/supickandpack/sudetails?suCode=SI-SU-6&biUid=SI-SU-6-info", su).Result;
            Assert.True(details.IsSuccessStatusCode, Text(details));
            var rows = details.Content.ReadAsAsync<BusinessItem>().Result.Childs[0].Properties;
            // The two rows stay apart as WMSLineNum 0 and 1 instead of being merged.
            Assert.Equal(new[] { 0, 1 }, rows.Select(l => l.GetValue<int>("WMSLineNum")));
            // Every line has exactly one SelectedQty property.
            Assert.All(rows, l => Assert.Single(l.Properties, p => p.Name == "SelectedQty"));
        }

        [Fact]
        public void A40_AddSUPutsTheSelectedPartOfTheUnitOnTheDocument()
        {
            // Unit SUJ40A holds 6 of SUJ-I1.
            Unit("SUJ40A", "O", "SUJW", 6);
            var token = ServiceHost.Register();
            var conn = ConnectionManager.Manager.GetConnection(token);
            var info = new BusinessItem();
            info["SUCode"] = "SUJ40A";
            info.Childs.Add(new SubBusinessItem());
            info.Childs[0].Properties.Add(Line(6));
            info.Childs[0].Properties[0]["WMSLineNum"] = 0;
            info.Childs[0].Properties[0]["SelectedQty"] = 0d;
            // The session manager is looked up in RootWorkItem by the connection's server and
            // database name, and a session is created for the token. The details are stored under
            // the key "SUJ40A-info", which addsu is given as its biUid.
            var session = RootWorkItem.Items.Get<SessionManager>("SessionManager_" + conn.ServerName + "_" + conn.DatabaseName).CreateSession(token);
            session.Set("SUJ40A-info", info);
            var doc = new BusinessItem();
            doc["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
            doc.Childs.Add(new SubBusinessItem());
            doc.Childs[0].Properties.Add(Line(1));
            // The document already has one line at WMSLineNum 3.
            doc.Childs[0].Properties[0]["WMSLineNum"] = 3;
            using (var client = ServiceHost.Client(token))
            {
                // With SelectedQty 0, nothing is selected, and addsu refuses.
                Assert.Contains("There must be at least one item with quantity greater than 0.", Text(client.PutAsJsonAsync("api/su/suinfo/addsu?biUid=SUJ40A-info", doc).Result));
                // Sets SelectedQty on info, the object given to session.Set.
                info.Childs[0].Properties[0]["SelectedQty"] = 2d;
                var result = client.PutAsJsonAsync("api/su/suinfo/addsu?biUid=SUJ40A-info", doc).Result.Content.ReadAsAsync<BusinessItem>().Result;
                var added = result.Childs[0].Properties.Last();
                // The added line holds 2, has WMSLineNum 4 (after the document's 3) and LineId -2,
                // and takes FromWhsCode SUJW from the unit.
                Assert.Equal(new object[] { 2d, 4, -2, "SUJW" }, new object[] { added.GetValue<double>("Quantity"), added.GetValue<int>("WMSLineNum"), added.GetValue<int>("LineId"), added.GetValue<string>("FromWhsCode") });
                // Only 2 of 6 were taken, so the unit's plate has EntireSU false.
                Assert.False(result.LicensePlates.Single(lp => lp.GetValue<string>("SUCode") == "SUJ40A").GetValue<bool>("EntireSU"));
            }
        }

        [Fact]
        public void A40_MoveIntoSubSUNestsTheUnitUnderItsParentOnTheDocument()
        {
            var doc = new BusinessItem();
            doc.Childs.Add(new SubBusinessItem());
            // Plate adds a plate to doc and a matching line whose ItemCode and ItemName are the
            // code, in call order: SUJ40P, SUJ40X, then SUJ40C.
            LicensePlate Plate(string code)
            {
                var lp = new LicensePlate();
                lp["Code"] = lp["SUCode"] = code;
                lp.Childs.Add(new SubBusinessItem());
                doc.LicensePlates.Add(lp);
                var line = new SubBusinessItemContainer();
                line["ItemCode"] = line["ItemName"] = code;
                doc.Childs[0].Properties.Add(line);
                return lp;
            }
            Plate("SUJ40P");
            Plate("SUJ40X");
            var child = Plate("SUJ40C");
            child["DocumentType"] = "SU";
            // The Parent value carries a trailing space as given.
            child["Parent"] = "SUJ40P ";
            var r = Put("api/su/moveintosubsu", new BusinessItemPlaceholder { BusinessItems = { doc, child } }).Content.ReadAsAsync<BusinessItem>().Result;
            // SUJ40C leaves the top level, so only SUJ40P and SUJ40X remain there.
            Assert.Equal(new[] { "SUJ40P", "SUJ40X" }, r.LicensePlates.Select(lp => (string)lp["SUCode"]));
            // SUJ40C is nested as the single plate under SUJ40P.
            Assert.Equal("SUJ40C", (string)r.LicensePlates[0].LicensePlates.Single()["Code"]);
            // The parent gains one line of type SU.
            Assert.Equal("SU", (string)r.LicensePlates[0].Childs[0].Properties.Single()["ItemType"]);
            // The child's line moves right after its parent's line, with ItemCode indented by two
            // spaces.
            Assert.Equal(new[] { "SUJ40P", "  SUJ40C", "SUJ40X" }, r.Childs[0].Properties.Select(l => (string)l["ItemCode"]));
        }

        [Fact]
        public void A41_DisassemblyListsTheContentAndMovesThePickedPartToANewUnit()
        {
            // Unit SUJ41 holds 10 in SUJW41.
            Unit("SUJ41", "O", "SUJW41", 10);
            // With decodeBarcode=false the scanner value is taken as the unit code.
            var bi = Put("api/su/disassembly/details?scannerValue=SUJ41&decodeBarcode=false", new BusinessItem()).Content.ReadAsAsync<BusinessItem>().Result;
            Assert.Equal(10d, bi.Childs[0].Properties.Single().GetValue<double>("Quantity"));
            // An unknown code answers "SU was not found".
            Assert.Contains("SU was not found", Text(Put("api/su/disassembly/details?scannerValue=SUJ-NONE&decodeBarcode=false", new BusinessItem())));

            // 6 stay in the source line, and a target line of 4 is to go to a new unit.
            bi.Childs[0].Properties.Single()["Quantity"] = 6d;
            bi.Childs.Single(c => c.Id == "Target").Properties.Add(Line(4));
            bi["NewSU"] = true;
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                // The disassembly is stored and returns Created.
                Assert.Equal(HttpStatusCode.Created, client.PostAsJsonAsync("api/su/sudisassembly", bi).Result.StatusCode);
                bi.Childs.Single(c => c.Id == "Target").Properties.Clear();
                // With no target line, the service asks the user to pick an item.
                Assert.Contains("Please pick any item", Text(client.PostAsJsonAsync("api/su/sudisassembly", bi).Result));
            }
            // The source unit's line keeps 6.
            Assert.Equal(6m, TestDatabase.Scalar(@"SELECT ""U_Quantity"" FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'SUJ41'"));
            // The newest unit in SUJW41 other than SUJ41, by DocEntry, holds the 4.
            Assert.Equal(4m, TestDatabase.Scalar(@"SELECT T1.""U_Quantity"" FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code""
                WHERE T0.""U_WhsCode"" = 'SUJW41' AND T0.""U_Code"" <> 'SUJ41' ORDER BY T0.""DocEntry"" DESC LIMIT 1"));
        }

        [Fact]
        public void A42_AnExistingUnitIsAddedToTheDocumentOfItsWarehouseOnly()
        {
            // Unit SUJ42 holds 3 in SUJW.
            Unit("SUJ42", "O", "SUJW", 3);
            var doc = new BusinessItem();
            doc["WhsCode"] = "SUJW";
            doc["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
            // The unit and the document are in the same warehouse, so the answer carries SUJ42 as
            // its single plate.
            var r = Put("api/su/selectExistingSU?code=SUJ42", doc);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal("SUJ42", (string)r.Content.ReadAsAsync<BusinessItem>().Result.LicensePlates.Single()["SUCode"]);

            doc["WhsCode"] = "OTHER";
            r = Put("api/su/selectExistingSU?code=SUJ42", doc);
            // For a document in another warehouse the answer is 500, with the mismatch message
            // naming that warehouse.
            Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
            Assert.Contains("Selected storage unit warehouse do not match selected warehouse: OTHER", Text(r));

            // Unit SUJ42C is closed ('C') in the same warehouse.
            Unit("SUJ42C", "C", "SUJW", 3);
            doc["WhsCode"] = "SUJW";
            // Scan sends the document in a ScannerPlaceholder with no ScannerData; the code is
            // given only in the query.
            string Scan(string code) => Text(Put("api/existingsu/scannersulist?scannerValue=" + code, new ScannerPlaceholder { BusinessItem = doc }));
            Assert.Contains("SU is closed", Scan("SUJ42C"));
            Assert.Contains("Incorrect SU Code or SSCC", Scan("SUJ42-NONE"));
            // A known open unit answers with a SUScan step.
            Assert.Contains("\"SUScan\"", Scan("SUJ42"));
        }

        /// A42 from the transfer: Existing SU, the scanned unit's line selected whole (SelectedQty 5), AddSU takes the unit and the details action puts it on the transfer;
        /// put away and posted, the unit's content is moved to the target and the unit stands there.
        [Fact]
        public void A42_AnExistingUnitSelectedWholeIsAddedToTheTransfer()
        {
            // InventoryTransferTests.Stock sets up EX-ROPE stock for WEX and WEX2 with 5.
            InventoryTransferTests.Stock("EX-ROPE", "WEX", "WEX2", 5);
            // EX-SU-1 holds 5 pcs of EX-ROPE; EX-SU-2 is empty. Both subqueries read MAX before
            // this single INSERT adds rows, so +1 and +2 give the two units different DocEntry
            // values.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                VALUES ('EX-SU-1', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), 'EX-SU-1', '', 'O', 'WEX', 0, '', now(), 1200),
                ('EX-SU-2', (SELECT COALESCE(MAX(""DocEntry""), 0) + 2 FROM ""@CT_WMS_OSTU""), 'EX-SU-2', '', 'O', 'WEX', 0, '', now(), 1200);
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"", ""U_UoM"") VALUES ('EX-SU-1', 0, 'EX-ROPE', 5, 'IT', 'N', '', 0, 'pcs');");
            // The client uses the login token of InventoryTransferTests.
            using (var client = ServiceHost.Client(InventoryTransferTests.Login()))
            {
                // Send returns the response body, whatever its status.
                string Send(string route, string body) => client.PutAsync(route, new StringContent(body, System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                // The item of the new-transfer view gets a WhsCode header of WEX.
                var doc = JObject.Parse(client.GetAsync("api/workflows/NewInventoryTransfer?subMenuName=InventoryTransferSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "WhsCode", Value = "WEX" }));
                // Without an option, newoutsu asks a question that offers "Existing SU".
                Assert.Contains("Existing SU", Send("api/Inventorytransfers/newoutsu", doc.ToString()));
                // selectedOption=1 answers with the existing-SU workflow.
                var su = JObject.Parse(Send("api/Inventorytransfers/newoutsu?selectedOption=1", doc.ToString()))["DataBinding"]["Object"];
                su = JObject.Parse(Send("api/existingsu/scannersulist?scannerValue=EX-SU-1", "{\"ScannerData\":{\"RawData\":\"EX-SU-1\"},\"BusinessItem\":" + su + "}"));
                // Selects the whole EX-ROPE line of EX-SU-1, through its WMSLineNum.
                su = JObject.Parse(Send($"api/su/ExistingSUSelectAllInLine?WMSLineNum={su.ToObject<BusinessItem>().Childs[0].Properties.First(l => l["ItemCode"] == "EX-ROPE")["WMSLineNum"]}&MasterSuCode=EX-SU-1", su.ToString()));
                // SelectedQty is 5, the whole line.
                Assert.Equal(5d, (double)su["Childs"][0]["Properties"][0]["Properties"].First(p => (string)p["Name"] == "SelectedQty")["Value"]);
                var added = Send("api/su/ExistingSUSetSUAction?action=AddSU", su.ToString());
                // The details action puts the unit on the transfer as the second line of the first
                // child.
                var transfer = JObject.Parse(Send("api/su/ExistingSUDetailsAction?action=AddSU", added));
                Assert.Equal("EX-SU-1", (string)transfer["Childs"][0]["Properties"][1]["Properties"].First(p => (string)p["Name"] == "ItemCode")["Value"]);
                // Put away to WEX2: the unit's put-away step asks only the warehouse (given); validated, it completes the line, and the transfer is posted.
                HttpResponseMessage Ok(HttpResponseMessage r) { Assert.True(r.IsSuccessStatusCode, Text(r)); return r; }
                // The put-away target is WEX2.
                var it = transfer.ToObject<BusinessItem>();
                it["ToWhsCode"] = "WEX2";
                // InventoryTransferJobTests.Item reads each answer as a BusinessItem once Ok has
                // checked it.
                it = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/InventoryTransfers/DoPutAway", it).Result));
                var line = it.Childs[1].Properties.Single();
                var items = new BusinessItemPlaceholder();
                // The put-away step for the unit's line is built from that line's values; openQty
                // comes from PutQuantity.
                items.BusinessItems.AddRange(new[] { it, InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync($"api/Inventorytransfers/Workflow/PutAwayItem?itemCode={line["ItemCode"]}"
                    + $"&wmsLineNum={line["WMSLineNum"]}&toWhsCode=WEX2&quantity={line["Quantity"]}&openQty={line["PutQuantity"]}", it).Result)) });
                // Validation with type whs replaces the step in slot 1 of items.
                items.BusinessItems[1] = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/InventoryTransfers/validatePutAway?itemCode=EX-SU-1&type=whs", items).Result));
                // processPutAway returns the transfer, which is then posted.
                it = InventoryTransferJobTests.Item(Ok(client.PutAsJsonAsync("api/InventoryTransfers/processPutAway?itemCode=EX-SU-1", items).Result));
                // Posting the transfer returns Created.
                Assert.Equal(HttpStatusCode.Created, Ok(client.PostAsJsonAsync("API/InventoryTransfers", it).Result).StatusCode);
            }
            // The posted transfer line moves 5 of EX-ROPE from WEX to WEX2.
            Assert.Equal("EX-ROPE 5 WEX WEX2", TestDatabase.Scalar(@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""Quantity"" AS int) || ' ' || ""FromWhsCod"" || ' ' || ""WhsCode"", ';') FROM ""WTR1"" WHERE ""ItemCode"" = 'EX-ROPE'"));
            // WEX2 now has 5 on hand.
            Assert.Equal(5m, TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'EX-ROPE' AND ""WhsCode"" = 'WEX2'"));
            // The unit stands open in WEX2.
            Assert.Equal("WEX2 O", TestDatabase.Scalar(@"SELECT ""U_WhsCode"" || ' ' || ""U_Status"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'EX-SU-1'"));
        }

        [Fact]
        public void A44_SULocationsListShowsTheOpenUnitsOfTheWarehouse()
        {
            // From the StockCounting view's item with the warehouse picked; a listed unit left out by suCodes.
            Unit("LO-SU-1", "O", "WLO", 1);
            // LO-SU-2 is open in WLO as well.
            Unit("LO-SU-2", "O", "WLO", 1);
            // LO-SU-3 is closed, so it is not listed.
            Unit("LO-SU-3", "C", "WLO", 1);
            var client = ServiceHost.Client(ServiceHost.Register());
            // The item of the StockCounting view, given warehouse WLO, is the body for the list.
            var view = Newtonsoft.Json.Linq.JObject.Parse(Text(client.GetAsync("api/workflows/StockCounting").Result))["DataBinding"]["Object"].ToObject<BusinessItem>();
            view["WhsCode"] = "WLO";
            // Codes returns the SUCode of each listed item in answer order.
            string[] Codes(string route) => client.PutAsJsonAsync(route, view).Result.Content.ReadAsAsync<SimpleBusinessItem[]>().Result.Select(l => (string)l["SUCode"]).ToArray();
            // Only the open units, LO-SU-1 and LO-SU-2, are listed.
            Assert.Equal(new[] { "LO-SU-1", "LO-SU-2" }, Codes("api/su/GetSULocationsList?pageSize=50"));
            // LO-SU-1 given in suCodes is left out.
            Assert.Equal(new[] { "LO-SU-2" }, Codes("api/su/GetSULocationsList?pageSize=50&suCodes=LO-SU-1"));
        }

        [Fact]
        public void A44_LicencePlateListGivesTheOpenUnitsOfTheWarehouseNotAlreadyTaken()
        {
            // SUJ45A and SUJ45B are open in SUJLP.
            Unit("SUJ45A", "O", "SUJLP", 1);
            Unit("SUJ45B", "O", "SUJLP", 1);
            // SUJ45C is closed in SUJLP.
            Unit("SUJ45C", "C", "SUJLP", 1);
            // Asks for open units of SUJLP with SUJ45B given in suCodes.
            var r = Put("api/licenseplates?status=O&suCodes=SUJ45B&whsCode=SUJLP&pageSize=50", new BusinessItem());
            var codes = r.Content.ReadAsAsync<SimpleBusinessItem[]>().Result.Select(l => (string)l["Code"]);
            // SUJ45B is left out by suCodes and SUJ45C by its status, so only SUJ45A remains.
            Assert.Equal(new[] { "SUJ45A" }, codes);
        }
    }
}

/*
 * Drives inventory-transfer and transfer-request flows end to end. Most tests seed rows with SQL
 * through TestDatabase, open an HTTP client on a token from ServiceHost, walk the routes a
 * terminal would use (views, scans, added items, drafts, posting), then read the tables back.
 * Stock and Login are shared with InventoryTransferPostTests. InventoryTransferJobTests supplies
 * row setup, document building and posting checks for the draft and request cases. The semaphore
 * and existing-SU tests call managers and services directly on a database connection instead of
 * over HTTP.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using OpenNETCF.IoC;
using CylaLia.WMS.API.Services.SU;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Tools.Translations;
using CylaLia.Base.SU;
using CylaLia.Base.CustomConfig;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Inventory-transfer jobs through the service's pipeline and the rules they rest on (the base-document semaphore).</summary>
    public class InventoryTransferTests
    {
        /// Item <paramref name="item"/> with <paramref name="qty"/> on hand in warehouse FROM of the pair (from, to), neither bin-enabled.
        internal static void Stock(string item, string from, string to, double qty) => TestDatabase.Execute($@"
            DELETE FROM ""OITM"" WHERE ""ItemCode"" = '{item}';
            DELETE FROM ""OITW"" WHERE ""ItemCode"" = '{item}';
            DELETE FROM ""OWHS"" WHERE ""WhsCode"" IN ('{from}', '{to}');
            INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('{item}', 'IT test item', 'pcs');
            INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('{from}', '{from}'), ('{to}', '{to}');
            INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('{item}', '{from}', {qty}), ('{item}', '{to}', 0);");

        /// A registered token whose session holds the terminal's barcode decoder, as the login sets it.
        internal static string Login()
        {
            // Callers pass the token straight to ServiceHost.Client; tests that use
            // ServiceHost.Register instead get a session without the decoder.
            var token = ServiceHost.RegisterWithScanner();
            return token;
        }

        [Fact]
        public void ABaseDocumentIsWorkedOnByOneTerminalUntilItIsFreed()
        {
            WMSConnection conn = TestDatabase.OpenConnection();
            // Upserts the row that switches the semaphore on, so the test does not depend on what
            // an earlier run left; the finally block deletes it again.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('ManagerSemaphorEnable', 'ManagerSemaphorEnable', 'Y')
                ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'Y';");
            try
            {
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, "10.0.0.1", "ann", "1250000001", 990031);
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, "10.0.0.1", "ann", "1250000001", 990031);
                // Another terminal and user on the same document is refused, and the exception
                // message names the holder ann.
                Assert.Contains("ann", Assert.ThrowsAny<System.Exception>(() => SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, "10.0.0.2", "bob", "1250000001", 990031)).Message);
                // Releasing ann's hold by terminal and user frees the document, so bob's next pass
                // succeeds.
                SemaphorTools.Manager.DecelerateSemaphorForUserAndDevId(conn, "10.0.0.1", "ann");
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, "10.0.0.2", "bob", "1250000001", 990031);
            }
            finally
            {
                // Releases bob even when an assertion failed, so a later run does not find
                // document 990031 held.
                SemaphorTools.Manager.DecelerateSemaphorForUserAndDevId(conn, "10.0.0.2", "bob");
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'ManagerSemaphorEnable';");
            }
        }

        [Fact]
        public void A25_ATransferSavedAsDraftIsInTheDraftList()
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var doc = new BusinessItem();
                doc["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
                doc["BaseDocEntry"] = 42025;
                doc["WhsCode"] = "ITD-A";
                // SaveDraft is a PUT and answers Created with a sentence; the word in it ending in
                // .json is taken as the draft's file name.
                var saved = client.PutAsJsonAsync("api/inventorytransfer/SaveDraft", doc).Result;
                Assert.Equal(HttpStatusCode.Created, saved.StatusCode);
                string message = saved.Content.ReadAsStringAsync().Result;
                Assert.Contains("successfully created", message);
                string file = message.Split(' ').First(w => w.EndsWith(".json"));
                // pageSize 1000 keeps the new draft on page 0; the entry is matched by
                // FullFilePath ending with the file word from the message.
                var list = client.PutAsJsonAsync("api/inventorytransfer/GetDraftsList?page=0&pageSize=1000", doc).Result;
                Assert.Contains(list.Content.ReadAsAsync<SimpleBusinessItem[]>().Result, d => ((string)d.Header.GetValue<string>("FullFilePath")).EndsWith(file));
            }
        }

        /// The draft list shows the user who saved the draft (the last part of its name), not its base entry.
        [Fact]
        public void A25_TheDraftListShowsTheUserWhoSavedTheDraft()
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var doc = new BusinessItem();
                doc["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
                doc["BaseDocEntry"] = 42026;
                doc["WhsCode"] = "ITD-A";
                string file = client.PutAsJsonAsync("api/inventorytransfer/SaveDraft", doc).Result.Content.ReadAsStringAsync().Result.Split(' ').First(w => w.EndsWith(".json"));
                var draft = client.PutAsJsonAsync("api/inventorytransfer/GetDraftsList?page=0&pageSize=1000", doc).Result.Content.ReadAsAsync<SimpleBusinessItem[]>().Result
                    .Single(d => ((string)d.Header.GetValue<string>("FullFilePath")).EndsWith(file));
                // Field2 of the list entry holds TestDatabase.User, the user who saved the draft,
                // and not BaseDocEntry 42026.
                Assert.Equal(TestDatabase.User, draft.Header.GetValue<string>("Field2"));
            }
        }

        [Fact]
        public void A25_TheViewsTransferSavedAsDraftAndLoadedIsPosted()
        {
            // Seeds the TD rows based on 936300 that ScannedAndPutAway builds from and
            // AssertPosted checks.
            InventoryTransferJobTests.TransferRows("TD", 936300);
            using (var client = ServiceHost.Client(Login()))
            {
                // The saved draft is the fully scanned and put-away transfer, not a bare header.
                var saved = client.PutAsJsonAsync("api/inventorytransfer/SaveDraft", InventoryTransferJobTests.ScannedAndPutAway(client, "TD", 936300)).Result;
                Assert.Equal(HttpStatusCode.Created, saved.StatusCode);
                string file = saved.Content.ReadAsStringAsync().Result.Split(' ').First(w => w.EndsWith(".json"));
                // The draft picked from the list is loaded onto the view's new transfer.
                var doc = InventoryTransferJobTests.NewTransfer(client, "");
                doc["WMSDraftFullFilePath"] = client.PutAsJsonAsync("api/inventorytransfer/GetDraftsList?page=0&pageSize=1000", doc).Result.Content.ReadAsAsync<SimpleBusinessItem[]>().Result
                    .Select(d => (string)d.Header.GetValue<string>("FullFilePath")).Single(f => f.EndsWith(file));
                // LoadDraft fills the document from the file named by WMSDraftFullFilePath; Item
                // parses the reply, and that BusinessItem is posted without changes.
                var loaded = client.PutAsJsonAsync("api/inventorytransfer/LoadDraft", doc).Result;
                Assert.Equal(HttpStatusCode.OK, loaded.StatusCode);
                var posted = client.PostAsJsonAsync("API/InventoryTransfers", InventoryTransferJobTests.Item(loaded)).Result;
                Assert.True(HttpStatusCode.Created == posted.StatusCode, posted.Content.ReadAsStringAsync().Result);
            }
            // Checks in the tables that the transfer built from the loaded draft was saved.
            InventoryTransferJobTests.AssertPosted("TD", 936300);
        }

        [Fact]
        public void A24_TransferTakesTheOpenLinesOfARequestOrPickList()
        {
            var token = ServiceHost.Register();
            Stock("ITQ-I1", "ITQ-A", "ITQ-B", 8);
            TestDatabase.Execute(@"DELETE FROM ""WTQ1"" WHERE ""DocEntry"" = 990024; DELETE FROM ""OWTQ"" WHERE ""DocEntry"" = 990024;
                INSERT INTO ""OWTQ"" (""DocEntry"", ""DocNum"", ""ObjType"", ""Filler"", ""ToWhsCode"") VALUES (990024, 990024, 1250000001, 'ITQ-A', 'ITQ-B');
                INSERT INTO ""WTQ1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""FromWhsCod"", ""WhsCode"", ""unitMsr"")
                    VALUES (990024, 0, 'ITQ-I1', 3, 3, 3, 'ITQ-A', 'ITQ-B', 'pcs'), (990024, 1, 'ITQ-I1', 2, 0, 0, 'ITQ-A', 'ITQ-B', 'pcs');
                DELETE FROM ""PKL1"" WHERE ""AbsEntry"" = 990024; DELETE FROM ""OPKL"" WHERE ""AbsEntry"" = 990024;
                INSERT INTO ""OPKL"" (""AbsEntry"", ""Name"") VALUES (990024, 'ITQ');
                INSERT INTO ""PKL1"" (""AbsEntry"", ""PickEntry"", ""OrderEntry"", ""OrderLine"", ""BaseObject"", ""RelQtty"", ""PickQtty"")
                    VALUES (990024, 0, 990024, 0, 1250000001, 1, 2), (990024, 1, 990024, 1, 1250000001, 0, 2);");
            using (var client = ServiceHost.Client(token))
            {
                var doc = new BusinessItem();
                doc["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
                var r = client.PutAsJsonAsync("api/inventorytransfers/GetDetailsDocFromRequest/990024?ignoreQuestion=false", doc).Result;
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                var bi = r.Content.ReadAsAsync<BusinessItem>().Result;
                // The header warehouses come from the request's Filler and ToWhsCode columns.
                Assert.Equal("ITQ-A", (string)bi["WhsCode"]);
                Assert.Equal("ITQ-B", (string)bi["ToWhsCode"]);
                Assert.Single(bi.Childs.Single(c => c.Id == "Items").Properties);
                // Entry 0 finds no request and answers NoContent rather than an error.
                Assert.Equal(HttpStatusCode.NoContent, client.PutAsJsonAsync("api/inventorytransfers/GetDetailsDocFromRequest/0", doc).Result.StatusCode);
                var line = client.PutAsJsonAsync("api/inventorytransfers/GetDetailsDocFromPickList/990024", doc).Result.Content.ReadAsAsync<BusinessItem>().Result.Childs.Single().Properties.Single();
                // The single pick-list line has OpenQuantity 1, the first row's RelQtty and not
                // its PickQtty 2; the row with RelQtty 0 is left out.
                Assert.Equal(("ITQ-A", "ITQ-B", 1d), ((string)line["WhsCode"], (string)line["ToWhsCode"], (double)line["OpenQuantity"]));
            }
        }

        /// A request whose storage unit is already on an open pick list (register -5): Cancel of the question loads nothing, Yes loads the unit.
        [Fact]
        public void A24_TheRequestsUnitPickListIsLoadedOnYesAndNothingOnCancel()
        {
            Stock("ITU-I1", "ITU-A", "ITU-B", 8);
            // A new storage unit in ITU-A holding 3 ITU-I1 is created and saved; its SUCode links
            // it to the register line inserted below.
            var su = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(TestDatabase.OpenConnection(), true, "CT_WMS_OSTU", "", "", "ITU-A");
            var content = new SubBusinessItemContainer();
            content["ItemCode"] = "ITU-I1"; content["Quantity"] = 3d; content["WhsCode"] = "ITU-A";
            su.Childs[0].Properties.Add(content);
            new SUManager(TestDatabase.OpenConnection()).SaveSU(su);
            // Request 990025 for 3 ITU-I1, plus an open register of type -5 on it whose line names
            // the unit's code.
            TestDatabase.Execute(@"INSERT INTO ""OWTQ"" (""DocEntry"", ""DocNum"", ""ObjType"", ""Filler"", ""ToWhsCode"") VALUES (990025, 990025, 1250000001, 'ITU-A', 'ITU-B');
                INSERT INTO ""WTQ1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""FromWhsCod"", ""WhsCode"", ""unitMsr"")
                    VALUES (990025, 0, 'ITU-I1', 3, 3, 3, 'ITU-A', 'ITU-B', 'pcs');
                INSERT INTO ""@CT_WMS_OIRG"" (""Code"", ""U_TrgDocEnt"", ""U_TrgDocType"", ""U_Status"") VALUES ('990025', 990025, -5, 'O');
                INSERT INTO ""@CT_WMS_IRG1"" (""Code"", ""LineId"", ""U_LplCode"", ""U_ItemCode"") VALUES ('990025', 1, '" + (string)su["SUCode"] + "', 'ITU-I1');");
            using (var client = ServiceHost.Client(Login()))
            {
                var view = InventoryTransferJobTests.Item(client.GetAsync("api/workflows/FromTransferRequest?subMenuName=InventoryTransferSubMenu").Result);
                // Without ignoreQuestion the service answers with a question document instead of
                // the transfer.
                string question = client.PutAsJsonAsync("api/inventorytransfers/GetDetailsDocFromRequest/990025", view).Result.Content.ReadAsStringAsync().Result;
                Assert.Contains("SU Pick List exists", question);
                // Finds, in the header property Options, the option whose header has the value
                // Cancel; the value of that option's first header property is sent back as
                // ignoreQuestion.
                var cancel = Newtonsoft.Json.Linq.JObject.Parse(question)["Header"].First(p => (string)p["Name"] == "Options")["Value"].Single(o => o["Header"].Any(p => (string)p["Value"] == "Cancel"));
                // Answering with the Cancel option loads nothing, so the reply is NoContent.
                Assert.Equal(HttpStatusCode.NoContent, client.PutAsJsonAsync("api/inventorytransfers/GetDetailsDocFromRequest/990025?ignoreQuestion=" + (string)cancel["Header"][0]["Value"], view).Result.StatusCode);
                var doc = InventoryTransferJobTests.Item(client.PutAsJsonAsync("api/inventorytransfers/GetDetailsDocFromRequest/990025?ignoreQuestion=true", view).Result);
                // Answering true loads the request with the unit as its only license plate.
                Assert.Equal((string)su["SUCode"], (string)doc.LicensePlates.Single()["SUCode"]);
            }
        }

        [Fact]
        public void A24_TheRequestViewListsTheOpenRequestsTheTransferDraftsAndTheTransferSeries()
        {
            // Requests 9601 and 9602 are open and 9603 closed; drafts 9601 (ObjType 67) and 9602
            // (ObjType 59); series 9601 for object 67 named RQ-67. The USR3 row is only added if
            // it is missing.
            TestDatabase.Execute(@"DELETE FROM ""OWTQ"" WHERE ""DocEntry"" IN (9601, 9602, 9603); DELETE FROM ""ODRF"" WHERE ""DocEntry"" IN (9601, 9602); DELETE FROM ""NNM1"" WHERE ""Series"" = 9601;
                INSERT INTO ""OWTQ"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""Filler"", ""ToWhsCode"") VALUES (9601, 9601, 1250000001, 'O', 'RQA', 'RQB'), (9602, 9602, 1250000001, 'O', 'RQA', 'RQB'), (9603, 9603, 1250000001, 'C', 'RQA', 'RQB');
                INSERT INTO ""ODRF"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""Filler"") VALUES (9601, 9601, 67, 'O', 'RQA'), (9602, 9602, 59, 'O', 'RQA');
                INSERT INTO ""USR3"" (""UserLink"", ""PermId"", ""Permission"") VALUES (1, '218', '1') ON CONFLICT DO NOTHING;
                INSERT INTO ""NNM1"" (""Series"", ""ObjectCode"", ""SeriesName"", ""GroupCode"", ""Locked"") VALUES (9601, '67', 'RQ-67', 1, 'N');");
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                // The view's DataBinding Object, as JSON text, is the body of every list call
                // below.
                string view = Newtonsoft.Json.Linq.JObject.Parse(client.GetAsync("api/workflows/FromTransferRequest?subMenuName=InventoryTransferSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"].ToString();
                // Local helper: PUTs the view to a list route with pageSize 1000 and returns the
                // values of one column.
                string[] List(string route, string name) => ServiceHost.Column(ServiceHost.Put(client, route + "?pageSize=1000", view), name);
                // Only entries starting with 960 are compared, so rows left by other tests do not
                // matter; the closed 9603 is not listed.
                Assert.Equal(new[] { "9601", "9602" }, List("api/Inventorytransfers/ListTransferRequests", "DocEntry").Where(e => e.StartsWith("960")).ToArray());
                // Only the ObjType 67 draft 9601 is listed; 9602 is left out.
                Assert.Equal(new[] { "9601" }, List("api/Drafts/GetDraftList", "DocEntry").Where(e => e.StartsWith("960")).ToArray());
                Assert.Contains("RQ-67", List("api/documentseries/GetDocumentSeries", "SeriesName"));
            }
        }

        [Fact]
        public void A24_TheViewsTransferFromARequestPostsTheTakenLinesAgainstTheRequest()
        {
            // Requests b of p-HAMMER 4 and p-NAILS (12: all of it is taken, 20: the rest stays open) from pA to pB.
            foreach (var (p, b, nails) in new[] { ("QR", 936700, 12), ("QP", 937000, 20) })
            {
                // Seeds the p-HAMMER and p-NAILS items and the pA and pB warehouses for this
                // prefix and base entry.
                InventoryTransferJobTests.TransferRows(p, b);
                TestDatabase.Execute($@"INSERT INTO ""OWTQ"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""Filler"", ""ToWhsCode"") VALUES ({b}, {b}, 1250000001, 'O', '{p}A', '{p}B');
                    INSERT INTO ""WTQ1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""FromWhsCod"", ""WhsCode"", ""unitMsr"")
                        VALUES ({b}, 0, '{p}-HAMMER', 4, 4, 4, '{p}A', '{p}B', 'pcs'), ({b}, 1, '{p}-NAILS', {nails}, {nails}, {nails}, '{p}A', '{p}B', 'box');");
                using (var client = ServiceHost.Client(Login()))
                {
                    var view = InventoryTransferJobTests.Item(client.GetAsync("api/workflows/FromTransferRequest?subMenuName=InventoryTransferSubMenu").Result);
                    // The view is serialized back to JSON for ServiceHost.Put, and the new request
                    // must appear in the request list.
                    Assert.Contains(b.ToString(), ServiceHost.Column(ServiceHost.Put(client, "api/Inventorytransfers/ListTransferRequests?pageSize=1000", Newtonsoft.Json.JsonConvert.SerializeObject(view)), "DocEntry"));
                    var doc = InventoryTransferJobTests.Item(client.PutAsJsonAsync($"api/inventorytransfers/GetDetailsDocFromRequest/{b}?ignoreQuestion=false", view).Result);
                    // ScannedAndPutAway adds the scans and put-away to the document loaded from
                    // the request before it is posted.
                    var r = client.PostAsJsonAsync("API/InventoryTransfers", InventoryTransferJobTests.ScannedAndPutAway(client, p, b, doc)).Result;
                    Assert.True(HttpStatusCode.Created == r.StatusCode, r.Content.ReadAsStringAsync().Result);
                }
                InventoryTransferJobTests.AssertPosted(p, b);
                Assert.Equal($"1250000001 {b} 0;1250000001 {b} 1", TestDatabase.Scalar($@"SELECT STRING_AGG(""BaseType"" || ' ' || ""BaseEntry"" || ' ' || ""BaseLine"", ';' ORDER BY ""BaseLine"")
                    FROM ""WTR1"" WHERE ""ItemCode"" LIKE '{p}-%'"));
                // MAX(DocStatus) gives the header status once over the joined lines. With 12 nails
                // everything is taken: header and both lines C with 0 open. With 20 the header and
                // nails line stay O with 8 open (20 less the 12 taken); the hammer line closes in
                // both cases.
                Assert.Equal(nails == 12 ? "C C 0 C 0" : "O C 0 O 8", TestDatabase.Scalar($@"SELECT MAX(T0.""DocStatus"") || ' ' || STRING_AGG(T1.""LineStatus"" || ' ' || CAST(T1.""OpenQty"" AS int), ' ' ORDER BY T1.""LineNum"")
                    FROM ""OWTQ"" T0 JOIN ""WTQ1"" T1 ON T1.""DocEntry"" = T0.""DocEntry"" WHERE T0.""DocEntry"" = {b}"));
            }
        }

        [Fact]
        public void A21_ARequestIsBuiltLineByLineAndWrittenToOWTQ()
        {
            var token = Login();
            Stock("ITR-I2", "ITR-C", "ITR-D", 4);
            Stock("ITR-I3", "ITR-C", "ITR-D", 4);
            // Makes 990021 the default series for object code 1250000001, so the Series of the
            // posted request can be checked against it.
            TestDatabase.Execute(@"DELETE FROM ""ONNM"" WHERE ""ObjectCode"" = '1250000001'; INSERT INTO ""ONNM"" (""ObjectCode"", ""DfltSeries"") VALUES ('1250000001', 990021);");
            using (var client = ServiceHost.Client(token))
            {
                // The request starts from the header the shipped view gives (its MorDocEntry -1: no order; its Series the request's default, a number).
                var doc = Newtonsoft.Json.Linq.JObject.Parse(client.GetAsync("api/workflows/NewTransferRequest?subMenuName=TransferRequestSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"].ToObject<BusinessItem>();
                doc["WhsCode"] = "ITR-C"; // the warehouse picked on the form
                // ITR-I2 is added twice, yet the assertion below expects one ITR-I2 line. Each
                // AddNewItem returns the whole updated document, which replaces doc.
                foreach (var item in new[] { "ITR-I2", "ITR-I2", "ITR-I3" })
                    doc = Newtonsoft.Json.JsonConvert.DeserializeObject<BusinessItem>(client.PutAsJsonAsync("api/InventoryTransferRequest/AddNewItem?itemCode=" + item + "&uom=pcs", doc).Result.Content.ReadAsStringAsync().Result);
                var lines = doc.Childs[0].Properties;
                Assert.Equal(new[] { "ITR-I2|ITR-C", "ITR-I3|ITR-C" }, lines.Select(l => (string)l["ItemCode"] + "|" + (string)l["WhsCode"]).ToArray());
                // An unknown code on the request scanner route is answered with the text Invalid
                // barCode; the body is a hand-built ScannerData plus a header-only BusinessItem.
                var scan = client.PutAsync("api/InventoryTransferRequest/Scanner", new StringContent("{\"ScannerData\":{\"RawData\":\"ITR-NONE\",\"ScannerValue\":\"ITR-NONE\"},\"BusinessItem\":"
                    + ServiceHost.Header(("TransactionWMS", (int)TransactionWMS.InventoryTransferRequest)) + "}", System.Text.Encoding.UTF8, "application/json")).Result;
                Assert.Equal("Invalid barCode", scan.Content.ReadAsStringAsync().Result);
                for (int i = 0; i < 2; i++) { lines[i]["ToWhsCode"] = "ITR-D"; lines[i]["Quantity"] = 3d - i; lines[i]["UoM"] = "pcs"; }
                var posted = client.PostAsJsonAsync("api/InventoryTransferRequest", doc).Result;
                Assert.True(HttpStatusCode.Created == posted.StatusCode, posted.Content.ReadAsStringAsync().Result);
                // The same document posted again with an unknown item is refused with that
                // message, and the WTQ1 count below shows no line was written.
                lines[0]["ItemCode"] = "ITR-UNKNOWN";
                Assert.Contains("Item ITR-UNKNOWN not found", client.PostAsJsonAsync("api/InventoryTransferRequest", doc).Result.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal(0L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""WTQ1"" WHERE ""ItemCode"" = 'ITR-UNKNOWN'"));
            // The newest request holding ITR-I3 has both lines from ITR-C to ITR-D, in line order,
            // with 3 and 2.
            Assert.Equal("ITR-I2 3.000000, ITR-I3 2.000000", TestDatabase.Scalar(@"SELECT STRING_AGG(""ItemCode"" || ' ' || ""Quantity"", ', ' ORDER BY ""LineNum"") FROM ""WTQ1""
                WHERE ""FromWhsCod"" = 'ITR-C' AND ""WhsCode"" = 'ITR-D' AND ""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""WTQ1"" WHERE ""ItemCode"" = 'ITR-I3')"));
            Assert.Equal(990021, TestDatabase.Scalar(@"SELECT ""Series"" FROM ""OWTQ"" WHERE ""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""WTQ1"" WHERE ""ItemCode"" = 'ITR-I3')"));
        }

        [Fact]
        public void A21_ALineInAnotherUnitThanTheItemsIsRequestedInItsInventoryQuantity()
        {
            var token = Login();
            Stock("ITR-U1", "ITR-E", "ITR-F", 48);
            // Adds a box unit only if none exists and gives ITR-U1 a unit group in which 1 box
            // equals 12 base units.
            TestDatabase.Execute(@"INSERT INTO ""OUOM"" (""UomEntry"", ""UomCode"", ""UomName"") SELECT 936002, 'box', 'box' WHERE NOT EXISTS (SELECT 1 FROM ""OUOM"" WHERE ""UomCode"" = 'box') ON CONFLICT DO NOTHING;
                DELETE FROM ""UGP1"" WHERE ""UgpEntry"" = 990041; INSERT INTO ""UGP1"" (""UgpEntry"", ""UomEntry"", ""AltQty"", ""BaseQty"") SELECT 990041, ""UomEntry"", 1, 12 FROM ""OUOM"" WHERE ""UomCode"" = 'box';
                UPDATE ""OITM"" SET ""UgpEntry"" = 990041 WHERE ""ItemCode"" = 'ITR-U1';");
            using (var client = ServiceHost.Client(token))
            {
                var doc = Newtonsoft.Json.Linq.JObject.Parse(client.GetAsync("api/workflows/NewTransferRequest?subMenuName=TransferRequestSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"].ToObject<BusinessItem>();
                doc["WhsCode"] = "ITR-E";
                doc = Newtonsoft.Json.JsonConvert.DeserializeObject<BusinessItem>(client.PutAsJsonAsync("api/InventoryTransferRequest/AddNewItem?itemCode=ITR-U1&uom=box", doc).Result.Content.ReadAsStringAsync().Result);
                var line = doc.Childs[0].Properties[0];
                line["ToWhsCode"] = "ITR-F"; line["Quantity"] = 2d; line["UoM"] = "box"; // 2 boxes of 12 pcs
                var posted = client.PostAsJsonAsync("api/InventoryTransferRequest", doc).Result;
                Assert.True(HttpStatusCode.Created == posted.StatusCode, posted.Content.ReadAsStringAsync().Result);
            }
            // Quantity keeps the 2 boxes entered, while InvQty holds 2 × 12 / 1 = 24 in the
            // inventory unit.
            Assert.Equal("2 24", TestDatabase.Scalar(@"SELECT CAST(""Quantity"" AS int) || ' ' || CAST(""InvQty"" AS int) FROM ""WTQ1""
                WHERE ""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""WTQ1"" WHERE ""ItemCode"" = 'ITR-U1') AND ""ItemCode"" = 'ITR-U1'"));
        }

        [Fact]
        public void A21_ARequestFromAManufacturingOrderTakesTheOrdersLinesWithAndWithoutTheAddOn()
        {
            Stock("MR-LEG", "MRS", "MRP", 30);
            Stock("MR-TOP", "MRS", "MRP", 30);
            Stock("MR-BOLT", "MRS", "MRP", 30);
            // Order 8101 is in OWOR/WOR1 (LEG 20, TOP 5) and in the add-on tables. Add-on order
            // 8102 (BOLT 16, TOP 2) has status RL, and 8103 has PL.
            TestDatabase.Execute(@"DELETE FROM ""OWOR"" WHERE ""DocEntry"" = 8101; DELETE FROM ""WOR1"" WHERE ""DocEntry"" = 8101;
                DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" IN (8101, 8102, 8103); DELETE FROM ""@CT_PF_MOR1"" WHERE ""DocEntry"" IN (8101, 8102);
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""Status"", ""ItemCode"", ""PlannedQty"") VALUES (8101, 8101, 'R', 'MR-TABLE', 5);
                INSERT INTO ""WOR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""PlannedQty"", ""wareHouse"") VALUES (8101, 0, 'MR-LEG', 20, 'MRP'), (8101, 1, 'MR-TOP', 5, 'MRP');
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"") VALUES (8101, 8101, 'RL', 'MR-TABLE', 5), (8102, 8102, 'RL', 'MR-TABLE', 2), (8103, 8103, 'PL', 'MR-TABLE', 1);
                INSERT INTO ""@CT_PF_MOR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"") VALUES (8101, 1, 0, 'MR-LEG', 'MRP', 20), (8101, 2, 1, 'MR-TOP', 'MRP', 5),
                    (8102, 1, 0, 'MR-BOLT', 'MRP', 16), (8102, 2, 1, 'MR-TOP', 'MRP', 2);");
            // Posts a request from the lines (ItemCode Quantity ToWhsCode) of the order the screen's list lists, then scans order rescan (its answer returned).
            string RequestFromOrder(string order, string rescan, params string[] lines)
            {
                string again;
                // again is declared outside the using block, so the client is disposed before the
                // table check and only the rescan answer is kept.
                using (var client = ServiceHost.Client(Login()))
                {
                    // Sends a raw scanner payload: the code as both RawData and ScannerValue, and
                    // item, already JSON text, as the BusinessItem.
                    string Scan(string route, string code, string item) => client.PutAsync(route, new StringContent("{\"ScannerData\":{\"RawData\":\"" + code + "\",\"ScannerValue\":\"" + code + "\"},\"BusinessItem\":"
                        + item + "}", System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                    var view = Newtonsoft.Json.Linq.JObject.Parse(client.GetAsync("api/workflows/TransferRequestFromMor?subMenuName=TransferRequestSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                    // The order must appear in the screen's production-order list before it is
                    // scanned.
                    Assert.Contains(order, ServiceHost.Column(ServiceHost.Put(client, "api/InventoryTransferRequest/GetProductionOrderList?pageSize=1000", view.ToString()), "DocEntry"));
                    var doc = Scan("api/InventoryTransferRequest/ScannerMor", order, view.ToString());
                    // Reads the Value of the line property with the given Name from the returned
                    // JSON.
                    string V(Newtonsoft.Json.Linq.JToken line, string name) => (string)line["Properties"].First(p => (string)p["Name"] == name)["Value"];
                    // Each expected line reads "ItemCode Quantity ToWhsCode", in document order.
                    Assert.Equal(lines, Newtonsoft.Json.Linq.JObject.Parse(doc)["Childs"][0]["Properties"].Select(l => V(l, "ItemCode") + " " + V(l, "Quantity") + " " + V(l, "ToWhsCode")).ToArray());
                    // Scanning MRS sets the document's from-warehouse; the saved lines checked
                    // below carry it as FromWhsCod.
                    doc = Scan("api/InventoryTransferRequest/ScannerWhsCode?id=FromWhsDoc", "MRS", doc); // the warehouse scanned on the form
                    var posted = client.PostAsync("api/InventoryTransferRequest", new StringContent(doc, System.Text.Encoding.UTF8, "application/json")).Result;
                    Assert.True(HttpStatusCode.Created == posted.StatusCode, posted.Content.ReadAsStringAsync().Result);
                    // Rescans after the post and returns the service's answer, which the caller
                    // checks.
                    again = Scan("api/InventoryTransferRequest/ScannerMor", rescan, view.ToString());
                }
                // Each posted line must read as the expected line followed by " MRS", with the
                // quantity cast to int.
                Assert.Equal(string.Join(", ", lines.Select(l => l + " MRS")), TestDatabase.Scalar(@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""Quantity"" AS int) || ' ' || ""WhsCode"" || ' ' || ""FromWhsCod"", ', ' ORDER BY ""LineNum"")
                    FROM ""WTQ1"" WHERE ""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""WTQ1"" WHERE ""ItemCode"" = 'MR-TOP')"));
                return again;
            }
            // Here the add-on is not registered in OUTB, so the lines come from WOR1; the rescan
            // answer is not checked.
            RequestFromOrder("8101", "8101", "MR-LEG 20 MRP", "MR-TOP 5 MRP");
            // With the manufacturing add-on its order's lines; the request's lines name them (U_DocEntry, U_LineNum), so the order has none left to request.
            TestDatabase.Execute(@"INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR') ON CONFLICT DO NOTHING; UPDATE ""WOR1"" SET ""ItemCode"" = 'MR-NONE' WHERE ""DocEntry"" = 8101");
            // Registering CT_PF_OMOR in OUTB switches to the add-on. Renaming WOR1's item to
            // MR-NONE means the expected lines can only come from the add-on's MOR1 rows.
            try
            {
                // Order 8101 is requested again from the add-on's lines, and the rescan of 8101
                // that follows is refused.
                Assert.Contains("Manufacturing order has already created requests", RequestFromOrder("8101", "8101", "MR-LEG 20 MRP", "MR-TOP 5 MRP"));
                // An order of the add-on's only, as its list gives it; then one not released (PL) is refused.
                Assert.Equal("Manufacturing Order was not found", RequestFromOrder("8102", "8103", "MR-BOLT 16 MRP", "MR-TOP 2 MRP"));
                // The request from 8102 stores, for each line, the order entry and the order line
                // in U_DocEntry and U_LineNum.
                Assert.Equal("8102 0, 8102 1", TestDatabase.Scalar(@"SELECT STRING_AGG(""U_DocEntry"" || ' ' || ""U_LineNum"", ', ' ORDER BY ""LineNum"") FROM ""WTQ1""
                    WHERE ""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""WTQ1"" WHERE ""ItemCode"" = 'MR-TOP')"));
            }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
        }

        [Fact]
        public void ExistingSUAddedToATransferBringsItsSelectedLinesAndRefusesNoneSelected()
        {
            // Only a session is registered; the rest of the test calls the SU service on a
            // connection, not over HTTP.
            ServiceHost.Register();
            Stock("ITX-I1", "ITX-A", "ITX-B", 5);
            WMSConnection conn = TestDatabase.OpenConnection();
            var unit = LicensePlateManager.GetNewLicensePlate(conn, true, "CT_WMS_OSTU", "", "", "ITX-A");
            var stocked = new SubBusinessItemContainer();
            stocked["ItemCode"] = "ITX-I1"; stocked["Quantity"] = 5d;
            unit.Childs[0].Properties.Add(stocked);
            new SUManager(conn).SaveSU(unit);
            // The unit is read back by its SUCode, and that copy is the one offered to both
            // transactions.
            var su = new SUManager(conn).GetSU((string)unit["SUCode"]);
            // The transaction service comes from the RootWorkItem service container.
            var service = RootWorkItem.Services.Get<ISUTransactionService>();
            var reader = CustomConfigurationManager.GetReader(conn);
            var parent = new BusinessItem();
            parent["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;

            // SelectedQty 0 on the only line means nothing is chosen, so Complete answers with the
            // refusal text.
            su.Childs[0].Properties[0]["SelectedQty"] = 0d;
            var none = new AddOrDeleteExistingSUTransaction(TransactionWMS.Add, parent) { LicensePlates = { su } };
            // RegisterTransaction runs first, and its result is what Complete works on, together
            // with the connection, translator and configuration reader.
            Assert.Equal("Must select at least one item", service.Complete(service.RegisterTransaction(none), conn, Translator.Manager, reader).Content.ReadAsStringAsync().Result);

            // Selecting 3 of the 5 units makes the same kind of transaction succeed.
            su.Childs[0].Properties[0]["SelectedQty"] = 3d;
            var add = new AddOrDeleteExistingSUTransaction(TransactionWMS.Add, parent) { LicensePlates = { su } };
            var r = service.Complete(service.RegisterTransaction(add), conn, Translator.Manager, reader);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            var doc = r.Content.ReadAsAsync<BusinessItem>().Result;
            Assert.Equal((string)su["SUCode"], (string)doc.LicensePlates.Single()["SUCode"]);
            // The unit itself appears as a document line whose ItemCode is the SUCode and whose
            // UoM is STU.
            Assert.Contains(doc.Childs[0].Properties, l => (string)l["ItemCode"] == (string)su["SUCode"] && (string)l["UoM"] == "STU");
        }
    }
}

/*
 * Tests of the draft endpoints of a running service: each test seeds rows straight into the test
 * database, then calls HTTP routes and checks either the JSON returned or rows read back with SQL.
 * Most tests share one lazily registered connection token, while the two that scan items register
 * their own scanner connection. Seed rows use fixed keys and card or item codes, and the
 * assertions filter on those codes so that rows from other tests in the same database do not
 * change the results. Every seed runs before the requests that depend on it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A52 drafts.</summary>
    public class DraftTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        [Fact]
        public void DraftListShowsOpenDraftsOfTheTransactionsObjectType()
        {
            // Three drafts for one card code differ only in status or object type, so getting back
            // only 952001 shows that both the closed draft and the draft of another object type
            // are left out.
            TestDatabase.Execute(@"INSERT INTO ""ODRF"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES
                (952001, 952001, 15, 'O', 'A52-C'), (952002, 952002, 15, 'C', 'A52-C'), (952003, 952003, 13, 'O', 'A52-C')");
            var rows = Put(Client(Token.Value), "api/Drafts/GetDraftList?pageSize=1000", Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PurchaseDeliveryNote)));
            // Zip pairs DocEntry and CardCode by row position, and rows of other card codes become
            // null and are dropped.
            var entries = Column(rows, "DocEntry").Zip(Column(rows, "CardCode"), (e, c) => c == "A52-C" ? e : null).Where(e => e != null);
            Assert.Equal(new[] { "952001" }, entries);
        }

        [Fact]
        public void DraftListOfTheReceiptViewsShowsTheirDocumentsDrafts()
        {
            // The DELETE runs first so that a rerun on the same database does not insert duplicate
            // keys.
            TestDatabase.Execute(@"DELETE FROM ""ODRF"" WHERE ""DocEntry"" IN (952011, 952012);
                INSERT INTO ""ODRF"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES (952011, 952011, 20, 'O', 'A52-R'), (952012, 952012, 59, 'O', 'A52-R')");
            var client = Client(Token.Value);
            // The filter sent to the draft list is the object that the workflow view itself binds,
            // not a hand-built header, so each view's own settings choose which drafts are listed.
            string[] Drafts(string view, string subMenu)
            {
                var item = Newtonsoft.Json.Linq.JObject.Parse(client.GetAsync("api/workflows/" + view + "?subMenuName=" + subMenu).Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
                var rows = Put(client, "api/Drafts/GetDraftList?pageSize=1000", item.ToString());
                return Column(rows, "DocEntry").Zip(Column(rows, "CardCode"), (e, c) => c == "A52-R" ? e : null).Where(e => e != null).ToArray();
            }
            // The DraftGRPO view is expected to list the object type 20 draft and not the type 59
            // one.
            Assert.Equal(new[] { "952011" }, Drafts("DraftGRPO", "GoodsReceiptPOSubMenu"));
            // The GoodsReceiptFromDraft view is expected to list the reverse: only the type 59
            // draft.
            Assert.Equal(new[] { "952012" }, Drafts("GoodsReceiptFromDraft", "GoodsReceiptSubMenu"));
        }

        [Fact]
        public void DraftOfAGoodsReceiptIsSavedWithItsLinesAndAnInactiveItemIsRefused()
        {
            var client = Client(Token.Value);
            // A52-OFF is the only item with frozenFor 'Y', and the first save below uses it to
            // check that an inactive item is refused.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A52W', 'A52');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""frozenFor"") VALUES ('A52-I1', 'A52 one', 'N'), ('A52-I2', 'A52 two', 'N'), ('A52-OFF', 'A52 off', 'Y')");
            // Builds one line as JSON, with a sub-line that carries the same quantity. DocLineNum
            // and WMSLineNum are written, both with the same value, only when docLine is 0 or
            // more, so the default of -1 leaves them out.
            string Line(string item, int qty, int docLine = -1) => "{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"" + item + "\"},{\"Name\":\"UoM\",\"Value\":\"\"},{\"Name\":\"Quantity\",\"Value\":" + qty + (docLine < 0 ? "" : "},{\"Name\":\"DocLineNum\",\"Value\":" + docLine + "},{\"Name\":\"WMSLineNum\",\"Value\":" + docLine)
                + "},{\"Name\":\"WhsCode\",\"Value\":\"A52W\"}],\"SubLines\":[{\"Properties\":[{\"Name\":\"Quantity\",\"Value\":" + qty + "}]}]}";
            // The header JSON has its closing brace trimmed so that Childs can be appended. An
            // empty DraftDocEntry saves a new draft, and passing a DocEntry saves over that draft,
            // as the second save does. The response text is returned even on error so that
            // messages can be matched.
            string Save(string draft, params string[] lines) => client.PostAsync("api/drafts/59", new StringContent(Header(("UseDrafts", true), ("DraftDocEntry", draft), ("Series", -1), ("Remarks", "A52-D"), ("TransactionWMS", 0)).TrimEnd('}')
                + ",\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" + string.Join(",", lines) + "]}]}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("Item A52-OFF is inactive", Save("", Line("A52-OFF", 1)));
            Assert.Contains("Draft Document successfully created", Save("", Line("A52-I1", 2), Line("A52-I2", 3)));
            // Because the refused save stored nothing, exactly two lines are expected. The
            // quantity is cast to int so that, for example, 2.0 reads as "2". The query runs on
            // the service's own connection for this token.
            Assert.Equal("59 A52-I1 2 A52W;59 A52-I2 3 A52W", CylaLia.Connection.ConnectionManager.Manager.GetConnection(Token.Value).ExecuteScalar<string>(@"SELECT STRING_AGG(D.""ObjType"" || ' ' || L.""ItemCode"" || ' '
                || CAST(CAST(L.""Quantity"" AS int) AS varchar) || ' ' || L.""WhsCode"", ';' ORDER BY L.""ItemCode"") FROM ""ODRF"" D JOIN ""DRF1"" L ON L.""DocEntry"" = D.""DocEntry"" WHERE L.""ItemCode"" LIKE 'A52-%'"));
            // Reopened, the draft gives back its lines with their quantities.
            var docEntry = TestDatabase.Scalar(@"SELECT MAX(""DocEntry"") FROM ""DRF1"" WHERE ""ItemCode"" = 'A52-I2'");
            // Opening is a PUT to the draft's key, with the workflow named in the body.
            var reopened = client.PutAsync("api/drafts/" + docEntry, new StringContent(Header(("TransactionWMS", 0)).TrimEnd('}') + ",\"WorkflowID\":\"GoodsReceipt\"}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            // Each returned line is reduced to "ItemCode Quantity", in the order the lines come
            // back.
            Assert.Equal("A52-I1 2;A52-I2 3", string.Join(";", Newtonsoft.Json.Linq.JObject.Parse(reopened)["Childs"][0]["Properties"].Select(l => string.Join(" ",
                new[] { "ItemCode", "Quantity" }.Select(n => (string)l["Properties"].First(p => (string)p["Name"] == n)["Value"])))));
            // Saved again with 40 of A52-I1 (its unit holds 2) and 5 of A52-I2, each line's quantity follows the inventory quantity the save sets.
            TestDatabase.Execute($@"UPDATE ""DRF1"" SET ""NumPerMsr"" = 2 WHERE ""DocEntry"" = {docEntry} AND ""ItemCode"" = 'A52-I1'");
            // DocLineNum 0 and 1 make these lines refer to the draft's existing lines.
            Assert.Contains("Draft Document successfully created", Save(docEntry.ToString(), Line("A52-I1", 40, 0), Line("A52-I2", 5, 1)));
            // Worked numbers: A52-I1 sent as 40 with NumPerMsr 2 is expected as InvQty 40 and
            // Quantity 40 / 2 = 20, while A52-I2 keeps 5 for both.
            Assert.Equal("A52-I1 20 40;A52-I2 5 5", TestDatabase.Scalar($@"SELECT STRING_AGG(""ItemCode"" || ' ' || CAST(""Quantity"" AS int) || ' ' || CAST(""InvQty"" AS int), ';' ORDER BY ""LineNum"")
                FROM ""DRF1"" WHERE ""DocEntry"" = {docEntry}"));
        }

        /// From the DraftGRPO view: an item scanned onto the receipt is saved as a new draft, which the draft list shows and which opens by its key.
        [Fact]
        public void ADraftOfAReceiptSavedFromTheViewIsListedAndOpens()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('D52G', 'A52');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('D52-G1', 'D52 received')");
            // This test uses its own scanner-registered token instead of the shared one.
            var token = ServiceHost.RegisterWithScanner();
            var client = Client(token);
            string Send(HttpMethod method, string route, string body) => ServiceHost.Sent(client, method, route, body);
            // The warehouse is added to the view's header before scanning, so the scanned line is
            // tied to D52G.
            var view = JObject.Parse(client.GetAsync("api/workflows/DraftGRPO?subMenuName=GoodsReceiptPOSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
            ((JArray)view["Header"]).Add(JObject.FromObject(new { Name = "WhsCode", Value = "D52G" }));
            var item = JObject.Parse(Send(HttpMethod.Put, "api/GoodsReceiptPO/Scanner", "{\"ScannerData\":{\"RawData\":\"D52-G1\"},\"BusinessItem\":" + view + "}"))["DataBinding"]["Object"];
            // The scanned item's header quantity is set to 4 before the workflow is processed, and
            // that 4 is what the saved draft line and the receipt line are checked against.
            item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 4;
            // The view and the scanned item are processed together, and the resulting document is
            // posted as a type 20 draft.
            var doc = Send(HttpMethod.Put, "api/GoodsReceiptPO/ProcessWorkflow", "{\"BusinessItems\":[" + view + "," + item + "]}");
            Assert.Contains("Draft Document successfully created", Send(HttpMethod.Post, "api/drafts/20", doc));
            // The newest DocEntry holding this item is taken as the draft just saved.
            var docEntry = TestDatabase.Scalar(@"SELECT MAX(""DocEntry"") FROM ""DRF1"" WHERE ""ItemCode"" = 'D52-G1'").ToString();
            Assert.Contains(docEntry, Column(JArray.Parse(Send(HttpMethod.Put, "api/Drafts/GetDraftList?pageSize=1000", view.ToString())), "DocEntry"));
            // Opens a draft by key with the view as the body and reduces each line to "ItemCode
            // Quantity".
            string Lines(string id) => string.Join(";", JObject.Parse(Send(HttpMethod.Put, "api/drafts/" + id, view.ToString()))["Childs"][0]["Properties"].Select(l => string.Join(" ",
                new[] { "ItemCode", "Quantity" }.Select(n => (string)l["Properties"].First(p => (string)p["Name"] == n)["Value"]))));
            Assert.Equal("D52-G1 4", Lines(docEntry));
            // An unknown draft opens as the ERP's empty document: one line without an item.
            Assert.Equal(" 0", Lines("952999"));
            // The draft picked from the list (DraftDocEntry) and opened, posted as it came back, becomes the receipt and is closed.
            ((JArray)view["Header"]).Add(JObject.FromObject(new { Name = "DraftDocEntry", Value = docEntry }));
            // The inner PUT reopens the draft, and its response body is posted unchanged as the
            // goods receipt.
            Assert.Matches("Goods Receipt PO [0-9]+ successfully created", Send(HttpMethod.Post, "api/GoodsReceiptPO", Send(HttpMethod.Put, "api/drafts/" + docEntry, view.ToString())));
            // "C 4" means the draft's status is closed and the receipt line holds the scanned 4.
            Assert.Equal("C 4", TestDatabase.Scalar($@"SELECT D.""DocStatus"" || ' ' || CAST(L.""Quantity"" AS int) FROM ""ODRF"" D, ""PDN1"" L WHERE D.""DocEntry"" = {docEntry} AND L.""ItemCode"" = 'D52-G1'"));
        }

        /// An AP reserve invoice draft opened with nested units on its register (A52UB and A52UD in A52UA, A52UC in A52UB, each unit naming
        /// its parent): each unit comes back as a line indented by its depth, in descending order of its path from the root, so A52UC follows A52UD.
        [Fact]
        public void ADraftOfAReserveInvoiceListsItsNestedUnitsByTheirPathsFromTheRoot()
        {
            // Builds SQL for one unit: a header whose DocEntry is the table's highest plus one (1
            // on an empty table), one content line of R52-U, and a register line under 952021
            // whose LineId counts that register's existing lines plus one. An empty parent marks a
            // root.
            string Unit(string code, string parent) => $@"INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"")
                VALUES ('{code}', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), '{code}', 'O', 'A52V', 0, '{parent}');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES ('{code}', 1, 'R52-U', 1, 'IT', 'N', '');
                INSERT INTO ""@CT_WMS_IRG1"" (""Code"", ""LineId"", ""U_LplCode"", ""U_ItemCode"", ""U_Quantity"", ""U_WhsCode"", ""U_BinAbs"") VALUES ('952021', (SELECT COUNT(*) + 1 FROM ""@CT_WMS_IRG1"" WHERE ""Code"" = '952021'), '{code}', 'R52-U', 1, 'A52V', 0);";
            // The register row targets draft 952021. The units are appended parent first, so each
            // parent row exists before its children.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A52V', 'A52');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('R52-I', 'A52 reserved'), ('R52-U', 'A52 packed');
                INSERT INTO ""ODRF"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES (952021, 952021, 18, 'O', 'A52-V');
                INSERT INTO ""DRF1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""InvQty"", ""NumPerMsr"", ""WhsCode"", ""U_NoItmQtyDrf"") VALUES (952021, 0, 'R52-I', 4, 4, 1, 'A52V', 4);
                INSERT INTO ""@CT_WMS_OIRG"" (""Code"", ""U_TrgDocEnt"", ""U_TrgDocType"", ""U_Status"") VALUES ('952021', 952021, 112, 'O');"
                + Unit("A52UA", "") + Unit("A52UB", "A52UA") + Unit("A52UC", "A52UB") + Unit("A52UD", "A52UA"));
            // The draft is opened under the AP_Reserve_Invoice transaction within the
            // GoodsReceiptPO workflow.
            var draft = JObject.Parse(ServiceHost.Sent(Client(Token.Value), HttpMethod.Put, "api/drafts/952021",
                Header(("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.AP_Reserve_Invoice)).TrimEnd('}') + ",\"WorkflowID\":\"GoodsReceiptPO\"}"));
            // Paths traced: A52UA, A52UA/A52UB, A52UA/A52UB/A52UC and A52UA/A52UD. Sorted in
            // descending order they give D, C, B, A, and each code is indented two spaces per
            // level below the root, so C, at depth 2, gets four.
            Assert.Equal("  A52UD;    A52UC;  A52UB;A52UA", string.Join(";", draft["Childs"][0]["Properties"].Select(l => l["Properties"])
                .Where(p => (string)p.First(n => (string)n["Name"] == "ItemType")["Value"] == "SU").Select(p => (string)p.First(n => (string)n["Name"] == "ItemCode")["Value"])));
        }

        /// From the NewGoodsReceipt view: two items scanned onto the receipt are saved as a draft of a goods receipt (59) with both lines.
        [Fact]
        public void ADraftOfAGoodsReceiptSavedFromTheViewHasBothLines()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('D59W', 'A52');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('D59-STRAP', 'D59 strap'), ('D59-FOIL', 'D59 foil')");
            var client = Client(ServiceHost.RegisterWithScanner());
            string Send(HttpMethod method, string route, string body) => ServiceHost.Sent(client, method, route, body);
            var doc = JObject.Parse(client.GetAsync("api/workflows/NewGoodsReceipt?subMenuName=GoodsReceiptSubMenu").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
            ((JArray)doc["Header"]).Add(JObject.FromObject(new { Name = "WhsCode", Value = "D59W" }));
            // The items are scanned one at a time, and each scan's quantity is set before it is
            // processed.
            foreach (var (code, qty) in new[] { ("D59-STRAP", 4), ("D59-FOIL", 1) })
            {
                var item = JObject.Parse(Send(HttpMethod.Put, "api/GoodsReceipt/Scanner", "{\"ScannerData\":{\"RawData\":\"" + code + "\"},\"BusinessItem\":" + doc + "}"))["DataBinding"]["Object"];
                item["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = qty;
                // Each response replaces doc, so the second scan is processed against a document
                // that already holds the first line.
                doc = JObject.Parse(Send(HttpMethod.Put, "api/GoodsReceipt/ProcessWorkflow", "{\"BusinessItems\":[" + doc + "," + item + "]}"));
            }
            Assert.Contains("Draft Document successfully created", Send(HttpMethod.Post, "api/drafts/59", doc.ToString()));
            // Ordering by item code puts FOIL before STRAP whatever the scan order.
            Assert.Equal("59 D59-FOIL 1;59 D59-STRAP 4", TestDatabase.Scalar(@"SELECT STRING_AGG(D.""ObjType"" || ' ' || L.""ItemCode"" || ' ' || CAST(L.""Quantity"" AS int), ';' ORDER BY L.""ItemCode"")
                FROM ""ODRF"" D JOIN ""DRF1"" L ON L.""DocEntry"" = D.""DocEntry"" WHERE L.""ItemCode"" LIKE 'D59-%'"));
        }
    }
}

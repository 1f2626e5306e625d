/*
 * Tests the stock-counting WMS routes of the backend over HTTP. Each test seeds rows with raw SQL
 * through TestDatabase, calls the service with a client from ServiceHost, and checks either the
 * rows the service stored or the JSON it returned. The first three tests share one lazily
 * registered Token; the last registers its own token with a scanner. Within a test the calls
 * depend on order: a counting row must exist before units or lines go on it, and each save is sent
 * twice so the second can be seen refused.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A46 WMS stock counting of storage units: a scanned unit counted with its content, the counting saved to the ERP.</summary>
    public class StockCountingWMSTests
    {
        /// <summary>
        /// Lazy makes ServiceHost.Register run at most once for this class, on the first read of
        /// Value, so every test that reads Token uses the same session.
        /// </summary>
        private static readonly Lazy<string> Token = new Lazy<string>(Register);

        /// <summary>
        /// Joins the status code with a space and the body when Content is non-null, for example
        /// "Created Save successfull". Assertions compare against this whole string, so both parts
        /// matter. It blocks on Result.
        /// </summary>
        private static string Text(HttpResponseMessage response) => response.StatusCode + (response.Content == null ? "" : " " + response.Content.ReadAsStringAsync().Result);

        [Fact]
        public void ScannedStorageUnitIsCountedWithItsContentOnceOnOpenCountingsAndTheCountingIsSavedToTheErpOnce()
        {
            // Reading Value here registers the shared token if no earlier test in this class has
            // done so.
            var token = Token.Value;
            // Seeds two countings with status 'I' and a bin-activated warehouse A46W with bin
            // 946101. Unit A46-SU1 holds 4 of plain item A46-I, 2 of batch item A46-B (lot A46-L1)
            // and sub-unit A46-SU2, which holds 1 more A46-I. The upsert switches
            // StockCountingAutoAddSUContent to true whether or not the row already exists.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OSCH"" (""Code"", ""Name"", ""U_Status"") VALUES ('946001', 'A46-C1', 'I'), ('946002', 'A46-C2', 'I');
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A46W', 'A46', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (946101, 'A46W-01', 'A46W');
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""U_Code"", ""U_WhsCode"") VALUES ('A46-SU1', 'A46-SU1', 'A46W'), ('A46-SU2', 'A46-SU2', 'A46W');
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"") VALUES
                    ('A46-SU1', 1, 'A46-I', 4, 'IT', 'N', NULL), ('A46-SU1', 2, 'A46-B', 2, 'IT', 'B', 'A46-L1'), ('A46-SU1', 3, 'A46-SU2', 1, 'SU', NULL, NULL), ('A46-SU2', 1, 'A46-I', 1, 'IT', 'N', NULL);
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('StockCountingAutoAddSUContent', 'A46', 'true') ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'true'");
            // Runs after the configuration upsert and before the first add, on the connection the
            // shared token uses.
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(CylaLia.Connection.ConnectionManager.Manager.GetConnection(token));
            // Add scans A46-SU1 onto the counting whose Code is given, in warehouse A46W and bin
            // 946101, and returns the response as Text formats it.
            string Add(string code) => Text(Client(token).PutAsync("api/stockcountingwms/addSUfromScanner", new StringContent("{\"ScannerData\":{\"RawData\":\"A46-SU1\"},\"BusinessItem\":"
                + Header(("Code", code), ("SUCodeOrSSCC", "A46-SU1"), ("WhsCode", "A46W"), ("BinAbsEntry", 946101)) + "}", Encoding.UTF8, "application/json")).Result);
            // "Created" means the unit went onto counting 946001.
            Assert.Equal("Created", Add("946001"));
            // Flattens each counting line to type, item, batch, unit, master unit, whole-number
            // quantity and bin, joined by ';' in LineId order.
            var lines = CylaLia.Connection.ConnectionManager.Manager.GetConnection(token).ExecuteScalar<string>(@"SELECT STRING_AGG(""U_ItemType"" || ' ' || ""U_ItemCode"" || ' ' || ""U_DistNumber"" || ' '
                || ""U_SUCode"" || ' ' || ""U_MasterSU"" || ' ' || CAST(CAST(""U_Quantity"" AS int) AS varchar) || ' ' || ""U_BinAbs"", ';' ORDER BY ""LineId"") FROM ""@CT_WMS_SCH1"" WHERE ""U_Code"" = '946001'");
            // One scan gives five lines. The first is the unit itself with quantity 0, followed by
            // its two item lines. Then comes sub-unit A46-SU2 with master A46-SU1, followed by
            // A46-SU2's own item. All five sit in bin 946101, so the content is added down through
            // the sub-unit.
            Assert.Equal("SU A46-SU1  A46-SU1  0 946101;IT A46-I  A46-SU1  4 946101;IT A46-B A46-L1 A46-SU1  2 946101;SU A46-SU2  A46-SU2 A46-SU1 0 946101;IT A46-I  A46-SU2  1 946101", lines);
            // The counting's details open with the header the StockCounting view gives (its TransactionWMS): the counted items.
            var view = Newtonsoft.Json.Linq.JObject.Parse(Client(token).GetAsync("api/workflows/StockCounting").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"].ToString();
            // The details list only the item lines, not the two SU lines: A46-I (4), A46-B and
            // A46-I (1). Put and Column come from ServiceHost through the static using.
            Assert.Equal(new[] { "A46-I", "A46-B", "A46-I" }, Column(Put(Client(token), "api/stockcountingwms/details/946001", view), "ItemCode"));
            // Adding the same unit to the same counting a second time is refused.
            Assert.Contains("This SU already exists on the list", Add("946001"));
            // Adding it to the other open counting, 946002, is refused as well, because it is
            // already on 946001.
            Assert.Contains("This SU already exists in another open stock counting", Add("946002"));

            // Save posts counting 946001 with ignoreQuestion=true. The body holds only a
            // TransactionWMS header of 0.
            string Save() => Text(Client(token).PostAsync("api/stockcountingwms/savetosap?code=946001&ignoreQuestion=true", new StringContent(Header(("TransactionWMS", 0)), Encoding.UTF8, "application/json")).Result);
            // The expected text keeps the spelling the service answers with.
            Assert.Equal("Created Save successfull", Save());
            // Finds the posted count document by Remarks equal to the counting's name A46-C1.
            // A46-B counts 2, with lot A46-L1 of 2. A46-I counts 5: the 4 from A46-SU1 and the 1
            // from A46-SU2 end on one line. Its trailing spaces come from the COALESCE'd empty
            // batch fields.
            Assert.Equal("A46-B 2 A46-L1 2;A46-I 5  ", CylaLia.Connection.ConnectionManager.Manager.GetConnection(token).ExecuteScalar<string>(@"SELECT STRING_AGG(L.""ItemCode"" || ' ' || CAST(CAST(L.""CountQty"" AS int) AS varchar)
                || ' ' || COALESCE(B.""DistNumber"", '') || ' ' || COALESCE(CAST(CAST(B.""Quantity"" AS int) AS varchar), ''), ';' ORDER BY L.""ItemCode"") FROM ""OINC"" D JOIN ""INC1"" L ON L.""DocEntry"" = D.""DocEntry""
                LEFT JOIN ""INC3"" B ON B.""DocEntry"" = L.""DocEntry"" AND B.""LineNum"" = L.""LineNum"" WHERE D.""Remarks"" = 'A46-C1' AND L.""BinEntry"" = 946101"));
            // Once the counting has been posted, the second save is refused.
            Assert.Contains("This Stock Counting is closed in SAP", Save());
        }

        /// The counting's details read page by page: the next page the first page's X-Pagination gives is fetched by GET, as its route allows, without a body.
        [Fact]
        public void TheNextPageOfTheCountingsDetailsIsGivenToAGet()
        {
            var token = Token.Value;
            // Counting 946301 gets two item lines written straight into SCH1, with no units, so
            // each page of size 1 holds one line.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OSCH"" (""Code"", ""Name"", ""U_Status"") VALUES ('946301', 'A46-C3', 'I');
                INSERT INTO ""@CT_WMS_SCH1"" (""Code"", ""U_Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_WhsCode"") VALUES ('A46-P-1', '946301', 1, 'A46-P1', 3, 'IT', 'A46W'), ('A46-P-2', '946301', 2, 'A46-P2', 4, 'IT', 'A46W')");
            var client = Client(token);
            // The DataBinding.Object of the StockCounting workflow is the header body the details
            // route takes.
            var view = JObject.Parse(client.GetAsync("api/workflows/StockCounting").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"].ToString();
            // With pageSize=1 the first page holds only A46-P1.
            var first = client.PutAsync("api/stockcountingwms/details/946301?pageSize=1", new StringContent(view, Encoding.UTF8, "application/json")).Result;
            Assert.Equal(new[] { "A46-P1" }, Column(JArray.Parse(first.Content.ReadAsStringAsync().Result), "ItemCode"));
            // X-Pagination holds JSON; its NextPage object carries the page and pageSize for the
            // next call.
            var next = JObject.Parse(first.Headers.GetValues("X-Pagination").Single())["NextPage"];
            // The next page is asked for by GET with no body, with the query built from the
            // NextPage values.
            var second = client.GetAsync("api/stockcountingwms/details/946301?page=" + next["page"] + "&pageSize=" + next["pageSize"]).Result;
            // On failure the message shows the status and the body.
            Assert.True(second.IsSuccessStatusCode, Text(second));
            Assert.Equal(new[] { "A46-P2" }, Column(JArray.Parse(second.Content.ReadAsStringAsync().Result), "ItemCode"));
        }

        /// A counted unit's details opened and read page by page: the next page the first page's X-Pagination gives holds the rest of its content.
        [Fact]
        public void TheNextPageOfACountedUnitsDetailsHoldsTheRestOfItsContent()
        {
            var token = Token.Value;
            // Counting 946401 holds unit A46-SU4 as an SU line of quantity 0, plus two item lines
            // inside it. That gives the unit's details two items to page over.
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OSCH"" (""Code"", ""Name"", ""U_Status"") VALUES ('946401', 'A46-C4', 'I');
                INSERT INTO ""@CT_WMS_SCH1"" (""Code"", ""U_Code"", ""LineId"", ""U_ItemCode"", ""U_SUCode"", ""U_Quantity"", ""U_ItemType"", ""U_WhsCode"") VALUES
                    ('A46-S-0', '946401', 1, '', 'A46-SU4', 0, 'SU', 'A46W'), ('A46-S-1', '946401', 2, 'A46-S1', 'A46-SU4', 3, 'IT', 'A46W'), ('A46-S-2', '946401', 3, 'A46-S2', 'A46-SU4', 4, 'IT', 'A46W')");
            var client = Client(token);
            // showsudetails takes the counting Code, the SUCode and TransactionWMS 9 with
            // binAbs=0. The DataBinding.Object of its workflow is the unit body that sudetails
            // takes.
            var su = Put(client, "api/stockcountingwms/showsudetails?whsCode=A46W&binAbs=0", Header(("Code", "946401"), ("SUCode", "A46-SU4"), ("TransactionWMS", 9)))["DataBinding"]["Object"].ToString();
            // Unlike the counting's details, sudetails is sent as PUT with the unit body on every
            // page.
            var first = client.PutAsync("api/stockcountingwms/sudetails/946401?pageSize=1", new StringContent(su, Encoding.UTF8, "application/json")).Result;
            // The SU line is not listed, so the first page holds only A46-S1.
            Assert.Equal(new[] { "A46-S1" }, Column(JArray.Parse(first.Content.ReadAsStringAsync().Result), "ItemCode"));
            var next = JObject.Parse(first.Headers.GetValues("X-Pagination").Single())["NextPage"];
            // The second page is asked for with the same unit body and NextPage's page and
            // pageSize; it holds A46-S2.
            var second = client.PutAsync("api/stockcountingwms/sudetails/946401?page=" + next["page"] + "&pageSize=" + next["pageSize"], new StringContent(su, Encoding.UTF8, "application/json")).Result;
            Assert.Equal(new[] { "A46-S2" }, Column(JArray.Parse(second.Content.ReadAsStringAsync().Result), "ItemCode"));
        }

        /// From the (WMS) StockCounting view: a new counting added and listed, opened, a bin and an item scanned, 10 counted on the item's step and saved to the ERP.
        [Fact]
        public void AnItemScannedInABinFromTheViewIsCountedAndSavedToTheErp()
        {
            // Seeds warehouse A46K with bin 946201 and item A46-PLAIN. No counting row is seeded,
            // because this test creates one through the view.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A46K', 'A46', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (946201, 'A46K-01', 'A46K');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A46-PLAIN', 'A46 plain')");
            // Uses its own token registered with a scanner, not the shared Token.
            var token = ServiceHost.RegisterWithScanner();
            var conn = CylaLia.Connection.ConnectionManager.Manager.GetConnection(token);
            var client = Client(token);
            // Send returns the response text from ServiceHost.Sent.
            string Send(HttpMethod method, string route, string body) => ServiceHost.Sent(client, method, route, body);
            // Scan wraps the current screen item together with the raw scanner value, both in the
            // query and in ScannerData.
            string Scan(string raw, JToken item) => Send(HttpMethod.Put, "api/stockcountingwms/scanner?scannerValue=" + raw, "{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":" + item + "}");
            var view = (JObject)JObject.Parse(client.GetAsync("api/workflows/StockCounting").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"];
            // Creates a counting named A46-VIEW.
            Send(HttpMethod.Post, "api/stockcountingwms/addheader?headerName=A46-VIEW", view.ToString());
            // The service assigns the new counting's Code, so the list is read with a large page
            // size and searched by the Name header.
            var counting = JArray.Parse(Send(HttpMethod.Put, "api/stockcountingwms/list?pageSize=1000", view.ToString())).First(r => (string)r["Header"].First(p => (string)p["Name"] == "Name")["Value"] == "A46-VIEW");
            var code = (string)counting["Header"].First(p => (string)p["Name"] == "Code")["Value"];
            // Writing the Code into the view's header makes the later calls act on that counting.
            view["Header"].First(p => (string)p["Name"] == "Code")["Value"] = code;
            // The screen item returned here is the body that later scans, the details call and the
            // save all carry.
            var screen = JObject.Parse(Send(HttpMethod.Put, "api/stockcountingwms/setwhsonenterdocument", view.ToString()));
            // A new counting has no details.
            Assert.Empty(JArray.Parse(Send(HttpMethod.Put, "api/stockcountingwms/details/" + code, screen.ToString())));
            // The bin is scanned first; the returned screen carries that bin into the item scan.
            screen = JObject.Parse(Scan("A46K-01", screen));
            // The item scan returns a workflow step whose Quantity header is set to 10.
            var step = (JObject)JObject.Parse(Scan("A46-PLAIN", screen))["DataBinding"]["Object"];
            step["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 10;
            // setqtynon takes the screen and the step together in BusinessItems, screen first.
            Send(HttpMethod.Put, "api/stockcountingwms/" + code + "/setqtynon", "{\"BusinessItems\":[" + screen + "," + step + "]}");
            // One SCH1 line results: A46-PLAIN with 10 in bin 946201.
            Assert.Equal("A46-PLAIN 10 946201", conn.ExecuteScalar<string>($@"SELECT ""U_ItemCode"" || ' ' || CAST(CAST(""U_Quantity"" AS int) AS varchar) || ' ' || ""U_BinAbs"" FROM ""@CT_WMS_SCH1"" WHERE ""U_Code"" = '{code}'"));
            // Here the save is sent by PUT with the screen as body.
            Send(HttpMethod.Put, "api/stockcountingwms/savetosap?code=" + code + "&ignoreQuestion=true", screen.ToString());
            // Finds the count document by Remarks equal to the counting name A46-VIEW; its
            // A46-PLAIN line in bin 946201 counts 10.
            Assert.Equal(10.0, Convert.ToDouble(TestDatabase.Scalar(@"SELECT L.""CountQty"" FROM ""OINC"" D JOIN ""INC1"" L ON L.""DocEntry"" = D.""DocEntry"" WHERE D.""Remarks"" = 'A46-VIEW' AND L.""ItemCode"" = 'A46-PLAIN' AND L.""BinEntry"" = 946201")));
        }
    }
}

/*
 * Drives the stock counting routes through the in-memory service pipeline from ServiceHost. Each
 * test seeds ERP tables (OWHS, OITM, OINC, INC1) with SQL and then checks both the HTTP answers
 * and the rows the routes wrote. Most tests share the single registered Token. The two scanning
 * tests register their own token with RegisterWithScanner, because the scan routes read the
 * session's decoder. The tests that fetch the StockCounting workflow view turn on
 * StockCountingUseOldStockCounting for that request only, so the view is the ERP counting view.
 * They delete the setting right after and clear the connection's cached configuration reader each
 * time, so the change takes effect.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>A45 inventory counting (ERP): list, adding an item; A46 WMS stock counting headers.</summary>
    public class StockCountingTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        /// <summary>
        /// The seed makes one open ('O') and one closed ('C') counting, and only the open one may
        /// be listed.
        /// </summary>
        [Fact]
        public void CountingListShowsOpenCountingsOnly()
        {
            TestDatabase.Execute(@"INSERT INTO ""OINC"" (""DocEntry"", ""DocNum"", ""Remarks"", ""Status"") VALUES (945001, 945001, 'A45 open', 'O'), (945002, 945002, 'A45 closed', 'C');
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('StockCountingUseOldStockCounting', 'A45', 'true') ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'true'");
            var conn = CylaLia.Connection.ConnectionManager.Manager.GetConnection(Token.Value);
            // Drops the connection's cached configuration reader so the new setting is read on the
            // next request.
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(conn);
            // The list is asked with the header the (ERP) StockCounting view gives.
            var view = Newtonsoft.Json.Linq.JObject.Parse(Client(Token.Value).GetAsync("api/workflows/StockCounting").Result.Content.ReadAsStringAsync().Result)["DataBinding"]["Object"].ToString();
            // Removed right after the view is fetched so the setting doesn't stay on for other
            // tests; the reader is cleared again so that takes effect too.
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'StockCountingUseOldStockCounting'");
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(conn);
            // The view's DataBinding.Object is sent as the PUT body to the list route.
            var rows = Put(Client(Token.Value), "api/stockcounting/list?pageSize=1000", view);
            // Only A45 rows are kept, since the database may hold countings from other tests.
            var remarks = Column(rows, "Remarks").Where(r => r != null && r.StartsWith("A45")).ToArray();
            Assert.Equal(new[] { "A45 open" }, remarks);
        }

        /// From the (ERP) StockCounting view: list, details, an item's bar code scanned, its warehouse scanned, the line opened and 11 counted on it.
        [Fact]
        public void AScannedItemOpenedFromTheViewIsCountedOnItsLine()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A45K', 'A45');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""CodeBars"") VALUES ('A45-PEAR', 'A45 pear', '4500945000011'), ('A45-APPLE', 'A45 apple', '4500945000028');
                INSERT INTO ""OINC"" (""DocEntry"", ""DocNum"", ""Remarks"", ""Status"") VALUES (945101, 945101, 'Counting 945101', 'O');
                INSERT INTO ""INC1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""ItemDesc"", ""WhsCode"", ""InvUoM"") VALUES (945101, 0, 'A45-APPLE', 'A45 apple', 'A45K', 'Y'), (945101, 1, 'A45-PEAR', 'A45 pear', 'A45K', 'Y');
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('StockCountingUseOldStockCounting', 'A45', 'true') ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'true'");
            // The scan routes below need the session's bar-code decoder, which RegisterWithScanner
            // sets.
            var token = ServiceHost.RegisterWithScanner();
            var conn = CylaLia.Connection.ConnectionManager.Manager.GetConnection(token);
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(conn);
            var client = Client(token);
            // Send fails the test on any non-success answer; Step takes DataBinding.Object, the
            // business item that the next route expects as its body.
            string Send(HttpMethod method, string route, string body) => ServiceHost.Sent(client, method, route, body);
            JObject Step(string text) => (JObject)JObject.Parse(text)["DataBinding"]["Object"];
            var view = Step(client.GetAsync("api/workflows/StockCounting").Result.Content.ReadAsStringAsync().Result);
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'StockCountingUseOldStockCounting'");
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(conn);
            // The counting is picked from the list by its Remarks.
            var counting = JArray.Parse(Send(HttpMethod.Put, "api/stockcounting/list?pageSize=1000", view.ToString())).First(r => (string)r["Header"].First(p => (string)p["Name"] == "Remarks")["Value"] == "Counting 945101");
            ((JArray)view["Header"]).Add(counting["Header"].First(p => (string)p["Name"] == "DocEntry"));
            // The view now carries the counting's DocEntry, and the details come back in line
            // order, apple then pear.
            Assert.Equal(new[] { "A45-APPLE", "A45-PEAR" }, Column(JArray.Parse(Send(HttpMethod.Put, "api/stockcounting/details/945101", view.ToString())), "ItemCode"));
            // Scanning the pear's bar code on the view returns the next step's business item.
            var step = Step(Send(HttpMethod.Put, "api/stockcounting/scanner", "{\"ScannerData\":{\"RawData\":\"4500945000011\"},\"BusinessItem\":" + view + "}"));
            // Scanning the warehouse code on that step returns the business item that opens the
            // line.
            var item = JObject.Parse(Send(HttpMethod.Put, "api/stockcounting/scanwhsaction", "{\"ScannerData\":{\"RawData\":\"A45K\"},\"BusinessItem\":" + step + "}"));
            // Opens the pear's line on counting 945101 in warehouse A45K.
            step = Step(Send(HttpMethod.Post, "api/stockcounting?docEntry=945101&itemCode=A45-PEAR&whsCode=A45K", item.ToString()));
            step["Header"].First(p => (string)p["Name"] == "Quantity")["Value"] = 11;
            Send(HttpMethod.Put, "api/stockcounting/945101/1/setqty", step.ToString());
            Assert.Equal(11.0, Convert.ToDouble(TestDatabase.Scalar(@"SELECT ""CountQty"" FROM ""INC1"" WHERE ""DocEntry"" = 945101 AND ""LineNum"" = 1")));
        }

        [Fact]
        public void WmsCountingHeaderIsAddedOnceUnderItsNameAndListed()
        {
            var client = Client(Token.Value);
            // Each add posts a header with TransactionWMS 0 under the name given in the query
            // string.
            HttpResponseMessage Add(string name) => client.PostAsync("api/stockcountingwms/addheader?headerName=" + name, new StringContent(Header(("TransactionWMS", 0)), Encoding.UTF8, "application/json")).Result;
            // The first add is Created; the same name again and an empty name are both refused
            // with a message.
            Assert.Equal(HttpStatusCode.Created, Add("A46-COUNT").StatusCode);
            Assert.Contains("Stock counting with that name already exists", Add("A46-COUNT").Content.ReadAsStringAsync().Result);
            Assert.Contains("Stock counting name cannot be empty", Add("").Content.ReadAsStringAsync().Result);
            // The listing shows the name once, so the refused duplicate was not stored.
            var names = Column(Put(client, "api/stockcountingwms/list?pageSize=1000", Header(("TransactionWMS", 0))), "Name");
            Assert.Single(names, n => n == "A46-COUNT");
        }

        [Fact]
        public void AddingAnItemToACountingAddsItsLineAndCountsTheQuantity()
        {
            // The counting has only a line for A45-J, so A45-I must be added as a new line.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A45W', 'A45');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A45-I', 'A45 item'), ('A45-J', 'A45 other');
                INSERT INTO ""OINC"" (""DocEntry"", ""DocNum"", ""Status"") VALUES (945010, 945010, 'O');
                INSERT INTO ""INC1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""WhsCode"") VALUES (945010, 0, 'A45-J', 'A45W');");
            // Header builds {"Header":[...]}; Substring(1) drops its opening brace so the header
            // follows WorkflowID in one object, e.g.
            // {"WorkflowID":"StockCounting","Header":[...]}.
            var response = Client(Token.Value).PostAsync("api/stockcounting?docEntry=945010&itemCode=A45-I&whsCode=A45W", new StringContent("{\"WorkflowID\":\"StockCounting\"," + Header(("ItemCode", "A45-I"), ("DocEntry", 945010),
                ("Quantity", 2.0), ("InvUoM", "Y"), ("DistNumber", "")).Substring(1), Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The new line for A45-I carries the posted quantity 2 as its count.
            Assert.Equal(2.0, Convert.ToDouble(TestDatabase.Scalar(@"SELECT ""CountQty"" FROM ""INC1"" WHERE ""DocEntry"" = 945010 AND ""ItemCode"" = 'A45-I'")));
        }

        /// A batch item's line opened with a quantity but no batch goes to its details step (batch entry) and counts nothing yet.
        [Fact]
        public void ABatchItemAddedWithoutItsBatchOpensItsDetailsAndCountsNothing()
        {
            // ManBtchNum 'Y' marks A45-B as batch managed.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A45B', 'A45');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"", ""InvntryUom"") VALUES ('A45-B', 'A45 batch item', 'Y', 'pcs');
                INSERT INTO ""OINC"" (""DocEntry"", ""DocNum"", ""Status"") VALUES (945030, 945030, 'O');
                INSERT INTO ""INC1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""ItemDesc"", ""WhsCode"", ""InvUoM"") VALUES (945030, 0, 'A45-B', 'A45 batch item', 'A45B', 'Y');");
            // DistNumber is empty, so the quantity arrives without a batch.
            var response = Client(Token.Value).PostAsync("api/stockcounting?docEntry=945030&itemCode=A45-B&whsCode=A45B", new StringContent("{\"WorkflowID\":\"StockCounting\"," + Header(("ItemCode", "A45-B"), ("DocEntry", 945030),
                ("Quantity", 2.0), ("InvUoM", "Y"), ("DistNumber", "")).Substring(1), Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The answer names the ShowBatchEntry step, and no INC3 row is written for the
            // counting.
            Assert.Contains("\"ShowBatchEntry\"", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(0L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""INC3"" WHERE ""DocEntry"" = 945030"));
        }

        [Fact]
        public void ScanningAnItemCountsItOnItsLineAndAnUnknownCodeChangesNothing()
        {
            // A45-S has a bar code, but counting 945020 holds only a line for A45-J.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('A45V', 'A45');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""CodeBars"") VALUES ('A45-S', 'A45 scanned', '09450000000019');
                INSERT INTO ""OINC"" (""DocEntry"", ""DocNum"", ""Status"") VALUES (945020, 945020, 'O');
                INSERT INTO ""INC1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""WhsCode"") VALUES (945020, 0, 'A45-J', 'A45V');");
            // Its own token, because the scan route reads the session's decoder.
            var token = ServiceHost.RegisterWithScanner();
            // Each scan sends the raw code with a business item for counting 945020 in the given
            // warehouse.
            string Scan(string raw, string whs) => Client(token).PutAsync("api/stockcounting/scanner", new StringContent("{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":{\"WorkflowID\":\"StockCounting\","
                + Header(("DocEntry", 945020), ("WhsCode", whs), ("InvUoM", "Y"), ("DistNumber", "")).Substring(1) + "}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            // The scanned code carries A45-S's bar code after (01) and 2 after (30); the answer is
            // a ScanAction and the next line expects 2 counted on A45-S's line.
            Assert.Contains("\"ScanAction\"", Scan("(01)09450000000019(30)2", "A45V"));
            Assert.Equal(2.0, Convert.ToDouble(TestDatabase.Scalar(@"SELECT ""CountQty"" FROM ""INC1"" WHERE ""DocEntry"" = 945020 AND ""ItemCode"" = 'A45-S'")));
            // A code that is no item, unit or warehouse is taken for an unknown unit: the item comes back untouched.
            Assert.DoesNotContain("\"ItemCode\"", Scan("A45-NOTHING", ""));
        }
    }
}

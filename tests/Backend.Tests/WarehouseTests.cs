/*
 * Checks the warehouse, bin and item-location endpoints over HTTP against rows each test writes
 * itself. Codes carry an A10 or A12 prefix so their values can be picked out of lists that also
 * hold other tests' rows. All tests share one registered token. Put sends a JSON body, returns the
 * answer parsed as an array and hands back the X-Pagination header if one came. The item-location
 * test runs a chain: item scan, details object, location scan, redirect, location step.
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
    /// <summary>A10 warehouse and bin lists; A12 item stock by location.</summary>
    public class WarehouseTests
    {
        /// One registered connection for the class: the test company allows few connections.
        private static readonly Lazy<string> Token = new Lazy<string>(ServiceHost.Register);

        private static JArray Put(HttpClient client, string route, string json, out string pagination)
        {
            var response = client.PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            // pagination is null when the header is missing; if the header appears more than once,
            // only its first value is kept.
            pagination = response.Headers.TryGetValues("X-Pagination", out var values) ? values.First() : null;
            // A body that is not a JSON array throws here, so a refusal text fails the test at
            // parse time.
            return JArray.Parse(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void WarehouseListsAllOrThoseHoldingTheItemAndBinsOfAWarehouse()
        {
            var client = ServiceHost.Client(Token.Value);
            // A10A is active with two bins, A10B is active without bins but holds 5 of A10-I1, and
            // A10C is inactive.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"", ""Inactive"") VALUES ('A10A', 'A10 A', 'Y', 'N'), ('A10B', 'A10 B', 'N', 'N'), ('A10C', 'A10 C', 'N', 'Y');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A10-I1', 'A10 item');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A10-I1', 'A10B', 5);
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (910001, 'A10A-01', 'A10A'), (910002, 'A10A-02', 'A10A');");
            var all = Put(client, "api/Warehouses?pageSize=1000", "{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0}]}", out var pagination);
            Assert.Contains("A10A", Column(all, "WhsCode"));
            Assert.DoesNotContain("A10C", Column(all, "WhsCode"));
            Assert.NotNull(pagination);

            var forItem = Put(client, "api/Warehouses/Item", "{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0},{\"Name\":\"ItemCode\",\"Value\":\"A10-I1\"}]}", out _);
            // A10B is the only warehouse with an OITW row for A10-I1.
            Assert.Equal(new[] { "A10B" }, Column(forItem, "WhsCode"));
            var unknownItem = Put(client, "api/Warehouses/Item?pageSize=1000", "{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0},{\"Name\":\"ItemCode\",\"Value\":\"A10-NONE\"}]}", out _);
            // An unknown item code drops the item filter: every warehouse holding any item.
            Assert.Contains("A10B", Column(unknownItem, "WhsCode"));

            var bins = Put(client, "api/warehouses/GetBinLocationListForWarehouse", "{\"BusinessItems\":[{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0},{\"Name\":\"WhsCode\",\"Value\":\"A10A\"}]}]}", out _);
            Assert.Equal(new[] { "A10A-01", "A10A-02" }, Column(bins, "BinCode"));
        }
    
        [Fact]
        public void WarehouseOrBinScanTakesABinWithItsWarehouseOrAWarehouseAndRefusesAnUnknownCode()
        {
            var token = Token.Value;
            // A barcode scanner is registered on the token's connection before the scan route is
            // called.
            CylaLia.WebAPI.Tools.IdentityTools.Manager.RegisterBarCodeScanner(new HttpRequestMessage(), CylaLia.Connection.ConnectionManager.Manager.GetConnection(token), token);
            var client = ServiceHost.Client(token);
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A10D', 'A10 D', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (910201, 'A10D-01', 'A10D');");
            HttpResponseMessage Scan(string raw) => client.PutAsync("api/warehouses/scan/whsorbinscan", new StringContent("{\"ScannerData\":{\"RawData\":\"" + raw + "\"},\"BusinessItem\":{\"Header\":[]}}", Encoding.UTF8, "application/json")).Result;
            // The answer is one object, wrapped in an array so Column can read its WhsDisplay.
            string Display(string raw) => Column(new JArray(JObject.Parse(Scan(raw).Content.ReadAsStringAsync().Result)), "WhsDisplay")[0];
            // A bin code yields warehouse code, name and bin, as 'A10D: A10 D - A10D-01'; a
            // warehouse code alone drops the bin part.
            Assert.Equal("A10D: A10 D - A10D-01", Display("A10D-01"));
            Assert.Equal("A10D: A10 D", Display("A10D"));
            // An unknown code is answered with this plain text, not an object.
            Assert.Equal("Incorrect WhsCode", Scan("A10-NONE").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void StockCountingBinListRunsTheCompanysOwnQuery()
        {
            var client = ServiceHost.Client(Token.Value);
            // The three configuration rows enable custom queries, turn on the plain-SQL one and
            // give its text with '@WhsCode' quoted inside it. The upsert lets the rows be written
            // again over existing codes.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A10S', 'A10 S', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (910101, 'A10S-01', 'A10S');
                INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('ManagerCustomQueryEnabled', 'A10', 'true'), ('CustomQuery_None_PlainSql_Use', 'A10', 'true'),
                    ('CustomQuery_None_PlainSql_SQL', 'A10', 'SELECT ""BinCode"" FROM ""OBIN"" WHERE ""WhsCode"" = ''@WhsCode''')
                ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = EXCLUDED.""U_Value"";");
            var connection = CylaLia.Connection.ConnectionManager.Manager.GetConnection(Token.Value);
            // The connection's configuration reader is dropped before the call and again in
            // finally, around the rows being added and deleted.
            CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            try
            {
                var bins = Put(client, "api/warehouses/GetBinLocationListForWarehouseSC", "{\"BusinessItems\":[{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0},{\"Name\":\"WhsCode\",\"Value\":\"A10S\"}]}]}", out _);
                Assert.Equal(new[] { "A10S-01" }, Column(bins, "BinCode"));
            }
            finally
            {
                // Only the CustomQuery rows are deleted; ManagerCustomQueryEnabled stays in the
                // table.
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" LIKE 'CustomQuery_None_PlainSql_%'");
                CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connection);
            }
        }

        [Fact]
        public void ItemInfoListsStockByWarehouseAndBinAndRefusesAnUnknownItem()
        {
            var client = ServiceHost.Client(Token.Value);
            // A12A has bins holding 3 and 2 of A12-I (5 in all), and A12B has no bins and holds 2.
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A12A', 'A12 A', 'Y'), ('A12B', 'A12 B', 'N');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (912001, 'A12A-01', 'A12A'), (912002, 'A12A-02', 'A12A');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('A12-I', 'A12 item');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A12-I', 'A12A', 5), ('A12-I', 'A12B', 2);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A12-I', 912001, 'A12A', 3), ('A12-I', 912002, 'A12A', 2);");
            var rows = Put(client, "api/whsinfo/GetItemInfoLocationsListWithQty", "{\"Header\":[{\"Name\":\"TransactionWMS\",\"Value\":0},{\"Name\":\"ItemCode\",\"Value\":\"A12-I\"}]}", out _);
            Assert.Equal(new[] { "A12A/A12A-01/3", "A12A/A12A-02/2", "A12B//2" },
                rows.Select(r => Column(new JArray(r), "WhsCode")[0] + "/" + Column(new JArray(r), "BinCode")[0] + "/" + decimal.Parse(Column(new JArray(r), "OnHand")[0]).ToString("0")).ToArray());

            var scan = client.PutAsync("api/whsinfo/scan/item", new StringContent("{\"ScannerData\":{\"RawData\":\"A12-NONE\"},\"BusinessItem\":{\"Header\":[]}}", Encoding.UTF8, "application/json")).Result;
            Assert.False(scan.IsSuccessStatusCode);
            // The refusal text may come in the reason phrase or in the body, so both are searched.
            Assert.Contains("Invalid Item Code", scan.ReasonPhrase + scan.Content.ReadAsStringAsync().Result);

            // A batch and a serial item's location step: the batches or serials view with the item and warehouse.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"", ""ManSerNum"") VALUES ('A12-B', 'A12 batch', 'Y', 'N'), ('A12-S', 'A12 serial', 'N', 'Y');");
            // Returns the step's Name, then the bound object's ItemCode and WhsCode, all joined by
            // bars.
            string Step(string item) { var w = JObject.Parse(client.GetStringAsync("api/warehouses/Workflow/route?itemCode=" + item + "&whsCode=A12B").Result);
                return (string)w["Name"] + "|" + string.Join("|", Column(new JArray(w["DataBinding"]["Object"]), "ItemCode").Concat(Column(new JArray(w["DataBinding"]["Object"]), "WhsCode"))); }
            // A batch item routes to the batches view and a serial item to the serials view, each
            // with the warehouse given.
            Assert.Equal("WarehouseInfoBatches|A12-B|A12B", Step("A12-B"));
            Assert.Equal("WarehouseInfoSerials|A12-S|A12B", Step("A12-S"));

            // The item's details step, then a bin or a warehouse scanned on it: redirected to the location step, which shows item, warehouse and bin.
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('A12-BB', 'A12 bolt', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('A12-BB', 'A12A', 4), ('A12-BB', 'A12B', 1);
                INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A12-BB', 912001, 'A12A', 4);");
            // The details object from A12-BB's scan is kept as JSON text and sent as the
            // BusinessItem of each location scan.
            var details = JObject.Parse(client.PutAsync("api/whsinfo/scan/item", new StringContent("{\"ScannerData\":{\"RawData\":\"A12-BB\"},\"BusinessItem\":{\"Header\":[]}}", Encoding.UTF8, "application/json")).Result
                .Content.ReadAsStringAsync().Result)["DataBinding"]["Object"].ToString();
            HttpResponseMessage LocationScan(string code) => client.PutAsync("api/whsinfo/itemdetails/scan/binorwhs", new StringContent("{\"ScannerData\":{\"RawData\":\"" + code + "\"},\"BusinessItem\":" + details + "}", Encoding.UTF8, "application/json")).Result;
            string Location(string code)
            {
                var redirect = LocationScan(code);
                // A known location answers 302, and the location step is then fetched with GET
                // from the redirect's Location.
                Assert.Equal(System.Net.HttpStatusCode.Redirect, redirect.StatusCode);
                var step = new JArray(JObject.Parse(client.GetStringAsync(redirect.Headers.Location).Result)["DataBinding"]["Object"]);
                // Each wanted name is read from the one bound object, and BinAbsEntry is 0 when no
                // bin was named.
                return string.Join("|", new[] { "ItemCode", "WhsCode", "BinAbsEntry" }.Select(n => Column(step, n)[0]));
            }
            // Bin A12A-01 gives its AbsEntry 912001, and warehouse A12B, which has no bins, gives
            // 0.
            Assert.Equal("A12-BB|A12A|912001", Location("A12A-01"));
            Assert.Equal("A12-BB|A12B|0", Location("A12B"));
            // A warehouse with bins that the details' list holds (in its bin) is taken as the warehouse.
            Assert.Contains("A12A", Column(Put(client, "api/whsinfo/GetItemInfoLocationsListWithQty", details, out _), "WhsCode"));
            // A12A scanned as a code resolves to the warehouse, not to one of its bins, so
            // BinAbsEntry is 0.
            Assert.Equal("A12-BB|A12A|0", Location("A12A"));
            // A location the item's list does not hold is refused, not redirected.
            var unknown = LocationScan("A12-LOST");
            // As for the unknown item above, both the reason phrase and the body are searched.
            Assert.Contains("Invalid Location Code", unknown.ReasonPhrase + unknown.Content.ReadAsStringAsync().Result);
        }
    }
}

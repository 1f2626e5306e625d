using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    /// <summary>What the company database and the ERP give the jobs: its formats and addresses (A1, A54), and a receipt from production (A48).</summary>
    public class ErpRulesTests
    {
        public ErpRulesTests() => TestDatabase.EnsureCreated();

        /// A1's settings carry the company's formats; A54's ship-to list gives the partner's ship-to addresses only.
        [Fact]
        public void CompanyFormatsAndAPartnersShipToAddressesAreAnswered()
        {
            TestDatabase.Execute(@"INSERT INTO ""CRD1"" (""CardCode"", ""Address"", ""AdresType"") VALUES ('ERP-C1', 'Dock 2', 'S'), ('ERP-C1', 'Dock 1', 'S'), ('ERP-C1', 'Office', 'B'), ('ERP-C2', 'Other', 'S')");
            using (var client = Client(Register()))
            {
                var settings = JObject.Parse(client.GetStringAsync("Api/GetWMSSettings").Result);
                Assert.Equal("2|dd.MM.yyyy|HH:mm", (string)settings["QuantityPrecision"] + "|" + (string)settings["DateFormat"] + "|" + (string)settings["TimeFormat"]);

                var shipTo = JArray.Parse(client.GetStringAsync("api/SAPLineAdditionalFields/ERP-C1").Result);
                Assert.Equal(new[] { "Dock 1", "Dock 2" }, Column(shipTo, "ShipToCode"));
            }
        }

        /// A48's posting: the receipt line of a production order gets the order's item, its batch and stock, and the order's completed quantity grows.
        [Fact]
        public void AProductionReceiptTakesTheOrdersItemAndCompletesTheOrder()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('ERP-W', 'Production') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('ERP-FG', 'Finished good', 'Y');
                INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""PlannedQty"", ""CmpltQty"", ""Status"", ""Warehouse"") VALUES (94901, 94901, 'ERP-FG', 10, 1, 'R', 'ERP-W');");
            string body = "{\"Header\":[{\"Name\":\"DocEntry\",\"Value\":94901},{\"Name\":\"Series\",\"Value\":-1},{\"Name\":\"Remarks\",\"Value\":\"ERP48\"},{\"Name\":\"Ref2\",\"Value\":\"\"}],"
                + "\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[{\"Name\":\"ItemCode\",\"Value\":\"ERP-FG\"},{\"Name\":\"UoM\",\"Value\":\"\"},{\"Name\":\"Quantity\",\"Value\":4},"
                + "{\"Name\":\"WhsCode\",\"Value\":\"ERP-W\"}],\"SubLines\":[{\"Properties\":[{\"Name\":\"LineId\",\"Value\":0},{\"Name\":\"DistNumber\",\"Value\":\"ERP-LOT\"},{\"Name\":\"Quantity\",\"Value\":4}]}]}]}]}";
            using (var client = Client(Register()))
            {
                var r = client.PostAsync("api/SAPProductionReceipt", new StringContent(body, Encoding.UTF8, "application/json")).Result;
                Assert.True(r.StatusCode == HttpStatusCode.Created, r.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal("ERP-FG|ERP-W|4|ERP-LOT", TestDatabase.Scalar(@"SELECT L.""ItemCode"" || '|' || L.""WhsCode"" || '|' || CAST(L.""Quantity"" AS int) || '|' || B.""BatchNum""
                FROM ""IGN1"" L JOIN ""IBT1"" B ON B.""DocEntry"" = L.""DocEntry"" AND B.""BaseType"" = 59 WHERE L.""BaseType"" = 202 AND L.""BaseEntry"" = 94901"));
            Assert.Equal(4m, TestDatabase.Scalar(@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = 'ERP-FG' AND ""WhsCode"" = 'ERP-W'"));
            Assert.Equal(5m, TestDatabase.Scalar(@"SELECT ""CmpltQty"" FROM ""OWOR"" WHERE ""DocEntry"" = 94901"));
        }
    }
}

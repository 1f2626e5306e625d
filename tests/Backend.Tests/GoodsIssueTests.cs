using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Goods issue, production orders and receipts, the manufacturing add-on's orders (A36, A47-A51), through the service's routes.</summary>
    public class GoodsIssueTests
    {
        public GoodsIssueTests() => TestDatabase.EnsureCreated();

        private static HttpResponseMessage Send(HttpMethod method, string url, string json)
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json") }).Result;
        }

        [Fact]
        public void A51_OpenManufacturingOrdersAndThoseWithAnOpenPickOrderAreListed()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('GI-MOR-P', 'Product') ON CONFLICT DO NOTHING;
                DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" BETWEEN 9501 AND 9503; DELETE FROM ""@CT_PF_OPOR"" WHERE ""DocEntry"" = 9501; DELETE FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = 9501;
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"") VALUES
                    (9501, 9501, 'RL', 'GI-MOR-P', 10), (9502, 9502, 'ST', 'GI-MOR-P', 5), (9503, 9503, 'C', 'GI-MOR-P', 5);
                INSERT INTO ""@CT_PF_OPOR"" (""DocEntry"", ""DocNum"", ""U_Status"") VALUES (9501, 9501, 'O');
                INSERT INTO ""@CT_PF_POR1"" (""DocEntry"", ""LineId"", ""U_BaseEntry"", ""U_ItemCode"") VALUES (9501, 1, 9502, 'GI-MOR-P');");
            string body = @"{""Header"":[{""Name"":""TransactionWMS"",""Value"":" + (int)CylaLia.Tools.Documents.TransactionWMS.PickOrder + "}]}";

            var open = Send(HttpMethod.Put, "api/ManufacturingOrders/GetOpenMorList?pageSize=100", body);
            Assert.Equal(HttpStatusCode.OK, open.StatusCode);
            var rows = JArray.Parse(open.Content.ReadAsStringAsync().Result).ToString();
            Assert.Contains("9501", rows);
            Assert.Contains("9502", rows);
            Assert.DoesNotContain("9503", rows);

            var pr = Send(HttpMethod.Put, "api/ManufacturingOrders/GetOpenMorPickOrderList?pageSize=100", body).Content.ReadAsStringAsync().Result;
            var picking = JArray.Parse(pr).ToString();
            Assert.Contains("9502", picking);
            Assert.DoesNotContain("9501", picking);
        }
    }
}

using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A33_ASalesOrderWithoutRegisterIsReadForPackagingWithItsLinesBarcoded()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PSO-I1', 'Item PSO-I1') ON CONFLICT DO NOTHING;
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"", ""ShipToCode"") VALUES (970001, 970001, 17, 'PSO-C1', 'PSO-SHIP');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""OpenQty"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES (970001, 0, 17, 'PSO-I1', 5, 5, 5, 'PSOW1', 'PSO-C1');");
            var res = Send("api/packaging/salesorder/970001", Header(("TransactionWMS", 0)).TrimEnd('}') + ",\"WorkflowID\":\"PSO-WF1\",\"Childs\":[]}");
            string text = res.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == res.StatusCode, text);
            Assert.Equal(new[] { "PSO-C1" }, Column(new JArray(JObject.Parse(text)), "CardCode"));
            Assert.Equal(new[] { "" }, Column(new JArray(JObject.Parse(text)), "IRCode"));
        }
    }
}

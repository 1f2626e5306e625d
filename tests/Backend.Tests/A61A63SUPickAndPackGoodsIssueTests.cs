using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A61 SU pick and pack document details, A62 SU pick and pack posting, A63 goods issue content and bin actions.</summary>
    public class A61A63SUPickAndPackGoodsIssueTests
    {
        public A61A63SUPickAndPackGoodsIssueTests() => TestDatabase.EnsureCreated();

        private static HttpResponseMessage Put(HttpClient client, string url, string json) =>
            client.PutAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;

        private static string Prop(JToken line, string name) => (string)line["Properties"].First(p => (string)p["Name"] == name)["Value"];

        [Fact]
        public void A61_ASalesOrdersOpenLinesBecomeTheDeliverysLines()
        {
            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('SG61', 'SG61') ON CONFLICT DO NOTHING;
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('SG61-A', 'Item A', 'pcs'), ('SG61-B', 'Item B', 'pcs') ON CONFLICT DO NOTHING;
                DELETE FROM ""ORDR"" WHERE ""DocEntry"" = 96101; DELETE FROM ""RDR1"" WHERE ""DocEntry"" = 96101;
                INSERT INTO ""ORDR"" (""DocEntry"", ""DocNum"", ""ObjType"", ""CardCode"") VALUES (96101, 96101, 17, 'SG61-C');
                INSERT INTO ""RDR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""Quantity"", ""OpenInvQty"", ""WhsCode"", ""BaseCard"") VALUES
                    (96101, 0, 'SG61-A', 5, 5, 'SG61', 'SG61-C'), (96101, 1, 'SG61-B', 3, 0, 'SG61', 'SG61-C'), (96101, 2, 'SG61-B', 4, 2, 'SG61', 'SG61-C');");
            var doc = new BusinessItem { WorkflowID = "SG61-WF" };
            doc["TransactionWMS"] = (int)TransactionWMS.SUPicking; doc["WhsCode"] = "SG61"; doc["DocEntry"] = 96101; doc["BaseDocType"] = "SUPickAndPack";
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var answer = Put(client, "api/supickandpack/basedocumentdetails/1?ordersIds=96101;x", JsonConvert.SerializeObject(doc));
                string text = answer.Content.ReadAsStringAsync().Result;
                Assert.True(HttpStatusCode.OK == answer.StatusCode, text);
                // The fully delivered line stays out; the open ones come with their open quantity, nothing picked yet.
                var lines = JObject.Parse(text).SelectToken("Childs[0].Properties").ToList();
                Assert.Equal(new[] { "SG61-A|5|0|0", "SG61-B|2|2|1" }, lines.Select(l => Prop(l, "ItemCode") + "|" + Prop(l, "OpenQuantity") + "|" + Prop(l, "BaseDocLineNum") + "|" + Prop(l, "WMSLineNum")).ToArray());
                Assert.All(lines, l => Assert.Equal("0", Prop(l, "Completed")));
            }
        }
    }
}

using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A49: a pick order made from a manufacturing order's materials, posted as a goods issue through the add-on stand-in.</summary>
    [Collection("003")] // marks the manufacturing add-on installed (OUTB), as PickReceiptTests' posting does
    public class PickOrderPostingTests
    {
        public PickOrderPostingTests() => TestDatabase.EnsureCreated();

        private static string P(string name, object value) => "{\"Name\":\"" + name + "\",\"Value\":" + Newtonsoft.Json.JsonConvert.SerializeObject(value) + "}";

        private static HttpResponseMessage Send(HttpMethod method, string url, string json, string token)
        {
            using (var client = ServiceHost.Client(token))
                return client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") }).Result;
        }

        [Fact]
        public void A49_PickOrderMadeFromAManufacturingOrderIsPostedAsAGoodsIssueOfThePickedBatch()
        {
            TestDatabase.Execute(@"DELETE FROM ""@CT_PF_POR1"" WHERE ""U_BaseEntry"" = 9531; DELETE FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" = 9531; DELETE FROM ""@CT_PF_MOR1"" WHERE ""DocEntry"" = 9531;
                DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'GI-PP-B'; DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'GIPP'; DELETE FROM ""OITW"" WHERE ""WhsCode"" = 'GIPP';
                DELETE FROM ""OBTN"" WHERE ""ItemCode"" = 'GI-PP-B'; DELETE FROM ""OBTQ"" WHERE ""ItemCode"" = 'GI-PP-B';
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('GIPP', 'Production');
                INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManBtchNum"") VALUES ('GI-PP-B', 'Batch material', 'Y');
                INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('GI-PP-B', 'GIPP', 5);
                INSERT INTO ""OBTN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (9649, 'GI-PP-B', 1, 'GI-PP-L1');
                INSERT INTO ""OBTQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('GI-PP-B', 1, 'GIPP', 9649, 5);
                INSERT INTO ""@CT_PF_OMOR"" (""DocEntry"", ""DocNum"", ""U_Status"", ""U_ItemCode"", ""U_PlannedQty"", ""U_Warehouse"") VALUES (9531, 9531, 'RL', 'GI-PP-B', 1, 'GIPP');
                INSERT INTO ""@CT_PF_MOR1"" (""DocEntry"", ""LineId"", ""U_LineNum"", ""U_ItemCode"", ""U_WhsCode"", ""U_PlannedQty"") VALUES (9531, 1, 0, 'GI-PP-B', 'GIPP', 4);");

            // A new pick order with the order's material to pick.
            TestDatabase.Execute(@"INSERT INTO ""OUTB"" (""TableName"") VALUES ('CT_PF_OMOR') ON CONFLICT DO NOTHING");
            try { PostPickOrder(ServiceHost.Register()); }
            finally { TestDatabase.Execute(@"DELETE FROM ""OUTB"" WHERE ""TableName"" = 'CT_PF_OMOR'"); }
        }

        private static void PostPickOrder(string token)
        {
            var made = JObject.Parse(Send(HttpMethod.Put, "api/pickorders/addnewmor?morDocEntry=9531", "{\"WorkflowID\":\"gi-po-post\",\"Header\":[" + P("DocEntry", "") + "," +
                P("TransactionWMS", (int)CylaLia.Tools.Documents.TransactionWMS.PickOrder) + "]}", token).Content.ReadAsStringAsync().Result);
            string pickOrder = (string)made["Header"].First(p => (string)p["Name"] == "PickOrderDocEntry")["Value"];
            string line = $@"FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = {pickOrder}";
            Assert.Equal(4m, TestDatabase.Scalar(@"SELECT ""U_PlannedQty"" " + line));
            var lineNum = TestDatabase.Scalar(@"SELECT ""U_LineNum"" " + line);

            string Post(string series) => "{\"Header\":[" + P("DocEntry", pickOrder) + "," + P("Series", series) + "," + P("JESeries", "1") + "," + P("Remarks", "Line 2") + "," +
                P("DoNotCreateGoodsIssue", false) + "," + P("CompleteProductionIssue", false) + "],\"Childs\":[{\"Id\":\"Items\",\"Properties\":[{\"Properties\":[" +
                P("Itemcode", "GI-PP-B") + "," + P("WhsCode", "GIPP") + "," + P("Quantity", 3) + "," + P("LineNum", lineNum) + "," + P("MorDocEntry", 9531) + "," + P("MorDocNum", 9531) + "," +
                P("Substitutes", false) + "," + P("SubstituteSourceWMSLineNum", -1) + "],\"SubLines\":[{\"Properties\":[" + P("DistNumber", "GI-PP-L1") + "," + P("Quantity", 3) + "]}]}]}]}";

            // No issue series: the code's own refusal, nothing picked.
            Assert.Contains("User does not have set Issue series.", Send(HttpMethod.Post, "api/PickOrders", Post("0"), token).Content.ReadAsStringAsync().Result);
            Assert.Equal(0m, TestDatabase.Scalar(@"SELECT ""U_PickedQty"" " + line));

            // The picked batch is issued: a goods issue line for the pick order line, the batch's stock taken, the line booked as issued.
            var posted = Send(HttpMethod.Post, "api/PickOrders", Post("1"), token);
            Assert.Equal(HttpStatusCode.Created, posted.StatusCode);
            Assert.Contains("Production issue", posted.Content.ReadAsStringAsync().Result);
            Assert.Equal(3m, TestDatabase.Scalar($@"SELECT ""Quantity"" FROM ""IGE1"" WHERE ""ItemCode"" = 'GI-PP-B' AND ""U_PickOrderLineNum"" = {lineNum} AND ""DocEntry"" = (SELECT MAX(""DocEntry"") FROM ""OIGE"")"));
            Assert.Equal(2m, TestDatabase.Scalar(@"SELECT ""Quantity"" FROM ""OBTQ"" WHERE ""ItemCode"" = 'GI-PP-B'"));
            Assert.Equal(3m, TestDatabase.Scalar(@"SELECT ""U_IssuedQty"" " + line));
            Assert.Equal(0L, TestDatabase.Scalar($@"SELECT COUNT(*) FROM ""@CT_PF_POR2"" WHERE ""DocEntry"" = {pickOrder}"));
        }
    }
}

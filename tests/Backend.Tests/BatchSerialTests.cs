using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A16 serial selection and accept.</summary>
    public class BatchSerialTests
    {
        private static JToken Put(HttpClient client, string route, string json) =>
            JToken.Parse(client.PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        private static string Header(params (string Name, object Value)[] values) =>
            "{\"Header\":[" + string.Join(",", values.Select(v => "{\"Name\":\"" + v.Name + "\",\"Value\":" + JToken.FromObject(v.Value).ToString(Newtonsoft.Json.Formatting.None) + "}")) + "]}";

        private static string[] Column(JToken rows, string name) =>
            rows.Select(r => (string)r["Header"].First(p => (string)p["Name"] == name)["Value"]).ToArray();

        [Fact]
        public void SerialsOfBinAreListedAndAnEditedSerialIsAcceptedUnlessItRepeatsOne()
        {
            var client = ServiceHost.Client(ServiceHost.Register());
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""ManSerNum"") VALUES ('A16-I', 'A16 item', 'Y');
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (916001, 'A16-I', 1, 'A16-OLD');");
            string Body(string edit) => Header(("EmptySerialEdit", edit), ("Position", 1), ("Quantity", 2)).TrimEnd('}') +
                ",\"Childs\":[{\"Id\":\"BinData\",\"Properties\":[{\"Properties\":[{\"Name\":\"LineId\",\"Value\":1},{\"Name\":\"DistNumber\",\"Value\":\"A16-SN1\"}]},{\"Properties\":[{\"Name\":\"LineId\",\"Value\":2},{\"Name\":\"DistNumber\",\"Value\":\"\"}]}]}]}";
            var accepted = Put(client, "api/SerialNumbers/AcceptEditSerials", Body("A16-SN2"));
            Assert.Equal("A16-SN2", (string)accepted["Childs"][0]["Properties"][1]["Properties"].First(p => (string)p["Name"] == "DistNumber")["Value"]);
            Assert.Contains("This serial number entry already exists", Put(client, "api/SerialNumbers/AcceptEditSerials", Body("A16-SN1")).ToString());
            Assert.Contains("This serial number entry already exists", Put(client, "api/SerialNumbers/AcceptEditSerials", Body("A16-OLD")).ToString());

            TestDatabase.Execute(@"INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('A16W', 'A16', 'Y');
                INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (916101, 'A16W-01', 'A16W'), (916102, 'A16W-02', 'A16W');
                INSERT INTO ""OSRN"" (""AbsEntry"", ""ItemCode"", ""SysNumber"", ""DistNumber"") VALUES (916002, 'A16-I', 2, 'A16-S2'), (916003, 'A16-I', 3, 'A16-S3');
                INSERT INTO ""OSRQ"" (""ItemCode"", ""SysNumber"", ""WhsCode"", ""MdAbsEntry"", ""Quantity"") VALUES ('A16-I', 2, 'A16W', 916002, 1), ('A16-I', 3, 'A16W', 916003, 1);
                INSERT INTO ""OSBQ"" (""ItemCode"", ""SnBMDAbs"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('A16-I', 916002, 916101, 'A16W', 1), ('A16-I', 916003, 916102, 'A16W', 1);");
            var serials = Put(client, "api/SerialNumbers/GetSerialListForWhsAndItem", "{\"BusinessItems\":[" + Header(("TransactionWMS", 0)) + "," + Header(("ItemCode", "A16-I"), ("WhsCode", "A16W"), ("BinAbsEntry", 916102), ("BinEnabled", true)) + "]}");
            Assert.Equal(new[] { "A16-S3" }, Column(serials, "DistNumber"));

            var selected = Put(client, "api/serialnumbers/accept", "{\"BusinessItems\":[" + Header(("ItemCode", "A16-I")) + "," + Header(("ItemCode", "A16-X")) + "]}");
            Assert.Equal("A16-I", (string)selected["Header"][0]["Value"]);
        }
    }
}

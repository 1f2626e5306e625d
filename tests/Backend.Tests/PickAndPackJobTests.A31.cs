using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A31_APackCreatedForAPickListIsReadBackClosedAndTakenOff()
        {
            int abs = PickAndPackTests.PickList("PPJ-I31", "PPJW31");
            var create = Call(HttpMethod.Post, "api/PickAndPack/Packs", $"{{\"PickListAbsEntry\":{abs},\"PackTypeAbsEntry\":3,\"WarehouseCode\":\"PPJW31\"}}");
            string created = create.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == create.StatusCode, created);
            var packs = JArray.Parse(Call(HttpMethod.Get, $"api/PickAndPack/Packs/{abs}").Content.ReadAsStringAsync().Result);
            Assert.Equal(ServiceHost.Column(new JArray(JObject.Parse(created)), "PackAbsEntry"), ServiceHost.Column(packs, "PackAbsEntry"));
            Assert.Equal(new[] { "PPJW31" }, ServiceHost.Column(packs, "WhsCode"));
            Assert.Equal(1L, TestDatabase.Scalar($@"SELECT COUNT(*) FROM ""@CT_WMS_OSUA"" WHERE ""U_TrnEntry"" = {abs} AND ""U_ActionType"" = 'NewSU'"));
            string pack = $"\"PickListAbsEntry\":{abs},\"PackAbsEntry\":{ServiceHost.Column(packs, "PackAbsEntry")[0]}";
            var closed = Call(HttpMethod.Put, "api/PickAndPack/Packs/Status", "{" + pack + ",\"Open\":false}");
            Assert.Equal(new[] { "C" }, ServiceHost.Column(new JArray(JObject.Parse(closed.Content.ReadAsStringAsync().Result)), "Status"));
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Delete, "api/PickAndPack", "{" + pack + "}").StatusCode);
            Assert.Empty(JArray.Parse(Call(HttpMethod.Get, $"api/PickAndPack/Packs/{abs}").Content.ReadAsStringAsync().Result));

            var unknown = Call(HttpMethod.Get, $"api/PickAndPack/Packs/{abs + 500000}");
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Equal("NoContent", unknown.Content.ReadAsStringAsync().Result);
            Assert.Equal("PackNotFound", Call(HttpMethod.Get, $"api/PickAndPack?pickAndPackDetailsOperation=loadByPack&pickListAbsEntry={abs}&packAbsEntry=999999").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void A31_AScanPicksUpToTheReleasedQuantityAndAnSSCCNeedsItsCheckDigit()
        {
            int abs = PickAndPackTests.PickList("PPJ-I32", "PPJW32");
            string Scan(double qty) => Call(HttpMethod.Post, "api/PickAndPack/Requests", $"{{\"Barcode\":\"PPJ-I32\",\"DocumentType\":0,\"PickListAbsEntry\":{abs},\"PickEntry\":0,\"Quantity\":{qty}}}").Content.ReadAsStringAsync().Result;
            Scan(2);
            Assert.Equal(2m, TestDatabase.Scalar($@"SELECT ""PickQtty"" FROM ""PKL1"" WHERE ""AbsEntry"" = {abs}"));
            Assert.Equal("QuantityTooLarge", Scan(4));
            Assert.Equal("DocumentType", Call(HttpMethod.Post, "api/PickAndPack/Requests", "{\"Barcode\":\"PPJ-I32\"}").Content.ReadAsStringAsync().Result);

            JObject Decode(string code) => JObject.Parse(Call(HttpMethod.Get, "api/PickAndPack?barcode=" + code).Content.ReadAsStringAsync().Result);
            Assert.Equal("123456789012345675", (string)Decode("(00)123456789012345675")["DecodedValues"]["SSCC"]);
            Assert.Equal(1, (int)Decode("(00)123456789012345678")["Errors"]["Errors"][0]["BarcodeDecodingError"]);
        }

        private static HttpResponseMessage Call(HttpMethod method, string url, string body = null)
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json") }).Result;
        }
    }
}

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
            HttpResponseMessage Call(HttpMethod method, string url, string body = null)
            {
                using (var client = ServiceHost.Client(ServiceHost.Register()))
                    return client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json") }).Result;
            }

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
    }
}

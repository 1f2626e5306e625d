using System.Linq;
using System.Net;
using CylaLia.Tools.Documents;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.ServiceHost;

namespace Backend.Tests
{
    public partial class PickAndPackJobTests
    {
        [Fact]
        public void A32_AScannedUnitComesWithItsWholeContentSelectedToPick()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PPS-I1', 'Item PPS-I1') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PPSW1', 'W PPSW1') ON CONFLICT DO NOTHING;");
            var conn = TestDatabase.OpenConnection();
            var su = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn, true, "CT_WMS_OSTU", "", "", "PPSW1");
            var content = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
            content["ItemCode"] = "PPS-I1"; content["Quantity"] = 4d; content["WhsCode"] = "PPSW1";
            su.Childs[0].Properties.Add(content);
            new CylaLia.Base.SU.SUManager(conn).SaveSU(su);
            string suCode = su["SUCode"];
            string doc = Header(("TransactionWMS", (int)TransactionWMS.SUPicking)).TrimEnd('}') + ",\"WorkflowID\":\"PPS-WF1\",\"Childs\":[{\"Id\":\"Items\",\"Properties\":[]}]}";
            string Scan(string raw) => "{\"ScannerData\":{\"RawData\":\"" + raw + "\",\"ScannerValue\":\"" + raw + "\"},\"BusinessItem\":" + doc + ",\"PlaceHolder\":{\"BusinessItems\":[" + doc + "]}}";

            var scan = Send("api/supickandpack/scanaddsu", Scan(suCode));
            string text = scan.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == scan.StatusCode, text);
            var line = JObject.Parse(text).SelectToken("Childs[0].Properties[0]");
            string Prop(string name) => (string)line["Properties"].First(p => (string)p["Name"] == name)["Value"];
            Assert.Equal("PPS-I1", Prop("ItemCode"));
            Assert.Equal("4", Prop("SelectedQty"));
        }
    }
}

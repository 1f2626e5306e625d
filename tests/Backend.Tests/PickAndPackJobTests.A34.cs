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
        public void A34_AScannedDeliveryListsItsLinesAndAUnitCheckedForItIsRecordedWithItsPackageNumber()
        {
            TestDatabase.Execute(@"INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"") VALUES ('PPD-I1', 'Item PPD-I1') ON CONFLICT DO NOTHING;
                INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"") VALUES ('PPDW1', 'W PPDW1') ON CONFLICT DO NOTHING;
                INSERT INTO ""ODLN"" (""DocEntry"", ""DocNum"", ""ObjType"", ""DocStatus"", ""CardCode"") VALUES (93401, 93401, 15, 'O', 'PPD-C1');
                INSERT INTO ""DLN1"" (""DocEntry"", ""LineNum"", ""ObjType"", ""ItemCode"", ""Quantity"", ""WhsCode"") VALUES (93401, 0, 15, 'PPD-I1', 6, 'PPDW1');");
            string Scan(string raw) => "{\"ScannerData\":{\"RawData\":\"" + raw + "\",\"ScannerValue\":\"" + raw + "\"},\"BusinessItem\":" + Header(("TransactionWMS", (int)TransactionWMS.DispatchControl)) + "}";

            var scan = Send("api/dispatchcontrol/ScannerDelivery", Scan("93401"));
            string text = scan.Content.ReadAsStringAsync().Result;
            Assert.True(HttpStatusCode.OK == scan.StatusCode, text);
            var line = JObject.Parse(text).SelectToken("Childs[0].Properties[0]");
            Assert.Contains("PPD-I1", line.ToString());
            Assert.Contains("Delivery not found", Send("api/dispatchcontrol/ScannerDelivery", Scan("93499")).Content.ReadAsStringAsync().Result);

            var conn = TestDatabase.OpenConnection();
            var su = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn, true, "CT_WMS_OSTU", "", "", "PPDW1");
            var content = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
            content["ItemCode"] = "PPD-I1"; content["Quantity"] = 6d; content["WhsCode"] = "PPDW1";
            su.Childs[0].Properties.Add(content);
            new CylaLia.Base.SU.SUManager(conn).SaveSU(su);
            string suCode = su["SUCode"];
            string Post(params (string, object)[] package) => Header(new[] { ("DocEntry", (object)"93401"), ("SUCode", suCode) }.Concat(package).ToArray()).TrimEnd('}') +
                ",\"Childs\":[{\"Id\":\"Items\",\"Properties\":[" + line.ToString(Newtonsoft.Json.Formatting.None) + "]}]}";

            var posted = Send("api/dispatchcontrol/PostSU", Post(("PackageNumber1", "PPD-PK1")));
            Assert.True(HttpStatusCode.OK == posted.StatusCode, posted.Content.ReadAsStringAsync().Result);
            Assert.Equal(2L, TestDatabase.Scalar(@"SELECT COUNT(*) FROM ""@CT_WMS_OVDA"" WHERE ""U_DocBaseEntry"" = '93401'"));
            Assert.Equal("PPD-PK1", TestDatabase.Scalar($@"SELECT ""U_BPPackageNo"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{suCode}'"));
            var other = Send("api/dispatchcontrol/PostSU", Post(("PackageNumber1", "PPD-PK2")));
            Assert.Contains("This SU has already assigned different Package Number", other.Content.ReadAsStringAsync().Result);
        }
    }
}

using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Jobs A39, A42, A44 (storage units) through the service's pipeline, on units put into the test company (A40/A41: StorageUnitTests).</summary>
    public class StorageUnitJobTests
    {
        /// A storage unit row with one item line (qty of SUJ-I1).
        private static void Unit(string code, string status, string whsCode, double qty) => TestDatabase.Execute($@"
            DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" IN (SELECT ""Code"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{code}' OR ""U_Parent"" = '{code}');
            DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{code}' OR ""U_Parent"" = '{code}';
            DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'SUJ-I1';
            INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('SUJ-I1', 'SU job item', 'pcs');
            INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                VALUES ('{code}', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), '{code}', '', '{status}', '{whsCode}', 0, '', now(), 1200);
            INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"")
                VALUES ('{code}', 0, 'SUJ-I1', {qty}, 'IT', 'N', '', 0);");

        private static HttpResponseMessage Put(string url, object body) => ServiceHost.Client(ServiceHost.Register()).PutAsJsonAsync(url, body).Result;

        private static string Text(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

        [Fact]
        public void A39_NewSUFirstOffersTheOptionsOfANewUnit()
        {
            var r = Put("api/su/newsu", new BusinessItem());
            Assert.Contains("selectedOption", Text(r));
            Assert.Contains("New SU", Text(r));
        }

        [Fact]
        public void A42_AnExistingUnitIsAddedToTheDocumentOfItsWarehouseOnly()
        {
            Unit("SUJ42", "O", "SUJW", 3);
            var doc = new BusinessItem();
            doc["WhsCode"] = "SUJW";
            doc["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
            var r = Put("api/su/selectExistingSU?code=SUJ42", doc);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal("SUJ42", (string)r.Content.ReadAsAsync<BusinessItem>().Result.LicensePlates.Single()["SUCode"]);

            doc["WhsCode"] = "OTHER";
            r = Put("api/su/selectExistingSU?code=SUJ42", doc);
            Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
            Assert.Contains("Selected storage unit warehouse do not match selected warehouse: OTHER", Text(r));
        }

        [Fact]
        public void A44_SULocationsListShowsTheOpenUnitsOfTheWarehouse()
        {
            Unit("SUJ44", "O", "SUJW", 1);
            Unit("SUJ44C", "C", "SUJW", 1);
            var filter = new BusinessItem();
            filter["WhsCode"] = "SUJW";
            filter["SpecificMORQuery"] = "";
            filter["ExcludeSUCodes"] = "";
            var codes = Put("api/su/GetSULocationsList?pageSize=100&suCodes=SUJ41", filter).Content.ReadAsAsync<SimpleBusinessItem[]>().Result.Select(l => (string)l["SUCode"]).ToList();
            Assert.Contains("SUJ44", codes);
            Assert.DoesNotContain("SUJ44C", codes);
        }
    }
}

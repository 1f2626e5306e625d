using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Services.SU;
using OpenNETCF.IoC;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Jobs A22-A28 (A21 is in InventoryTransferTests) (inventory transfers, requests, put-away, quick SU transfer) through the service's pipeline.</summary>
    public class InventoryTransferJobTests
    {
        private static decimal OnHand(string item, string whs) => (decimal)TestDatabase.Scalar($@"SELECT ""OnHand"" FROM ""OITW"" WHERE ""ItemCode"" = '{item}' AND ""WhsCode"" = '{whs}'");

        private static SubBusinessItemContainer Line(string item, string from, string to, double qty)
        {
            var l = new SubBusinessItemContainer();
            l["ItemCode"] = item; l["WhsCode"] = from; l["ToWhsCode"] = to; l["Quantity"] = qty; l["UoM"] = "pcs";
            return l;
        }

        private static string Text(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

        [Fact]
        public void A22_AddNewItemPutsALineOnTheTransferAndRefusesAnEmptyCode()
        {
            InventoryTransferTests.Stock("ITS-I1", "ITS-A", "ITS-B", 5);
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var doc = new BusinessItem();
                doc["WhsCode"] = "ITS-A"; doc["EnableArea"] = false;
                doc["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
                var r = client.PutAsJsonAsync("api/inventorytransfer/AddNewItem?itemCode=ITS-I1&whsCode=ITS-A&uom=pcs", doc).Result;
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                Assert.Equal("ITS-I1", (string)r.Content.ReadAsAsync<BusinessItem>().Result.Childs[0].Properties.Single()["ItemCode"]);
                Assert.Contains("Invalid Item Code", Text(client.PutAsJsonAsync("api/inventorytransfer/AddNewItem?itemCode=&whsCode=ITS-A&uom=pcs", doc).Result));
            }
        }

        [Fact]
        public void A28_QuickTransferMovesTheWholeUnitAndItsStock()
        {
            InventoryTransferTests.Stock("ITU-I1", "ITU-A", "ITU-B", 6);
            TestDatabase.Execute(@"
                DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'ITU28'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'ITU28';
                INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                    VALUES ('ITU28', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), 'ITU28', '', 'O', 'ITU-A', 0, '', now(), 1200);
                INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"")
                    VALUES ('ITU28', 0, 'ITU-I1', 6, 'IT', 'N', '', 0);");
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var doc = new BusinessItem();  // the header of the quick transfer screen
                doc["SUSelectByScanOnly"] = false; doc["SUScan"] = false; doc["WhsCode"] = ""; doc["BinAbs"] = 0; doc["BinCode"] = "";
                Assert.Contains("SU does not exists", Text(client.PutAsJsonAsync("api/suquicktransfer/selectexistingsu?code=ITU-NONE", doc).Result));
                doc = client.PutAsJsonAsync("api/suquicktransfer/selectexistingsu?code=ITU28", doc).Result.Content.ReadAsAsync<BusinessItem>().Result;
                Assert.Equal("ITU-A", (string)doc["WhsCode"]);
                Assert.Contains("Destination warehouse must be different from source",
                    Text(client.PutAsJsonAsync("api/suquicktransfer/selectwhs?ToWhsCode=ITU-A", doc).Result));
                doc = client.PutAsJsonAsync("api/suquicktransfer/selectwhs?ToWhsCode=ITU-B", doc).Result.Content.ReadAsAsync<BusinessItem>().Result;
                Assert.Equal(HttpStatusCode.Created, client.PostAsJsonAsync("api/suquicktransfer", doc).Result.StatusCode);
            }
            Assert.Equal(6m, TestDatabase.Scalar(@"SELECT T1.""Quantity"" FROM ""OWTR"" T0 JOIN ""WTR1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
                WHERE T1.""ItemCode"" = 'ITU-I1' ORDER BY T0.""DocEntry"" DESC LIMIT 1"));
            Assert.Equal(0m, OnHand("ITU-I1", "ITU-A"));
            Assert.Equal(6m, OnHand("ITU-I1", "ITU-B"));
            Assert.Equal("ITU-B", TestDatabase.Scalar(@"SELECT ""U_WhsCode"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = 'ITU28'"));
        }

    }
}

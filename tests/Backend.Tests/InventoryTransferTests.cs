using System.Linq;
using System.Net;
using System.Net.Http;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Inventory-transfer jobs through the service's pipeline and the rules they rest on (the base-document semaphore).</summary>
    public class InventoryTransferTests
    {
        [Fact]
        public void ABaseDocumentIsWorkedOnByOneTerminalUntilItIsFreed()
        {
            WMSConnection conn = TestDatabase.OpenConnection();
            TestDatabase.Execute(@"INSERT INTO ""@CT_WMS_OCCT"" (""Code"", ""Name"", ""U_Value"") VALUES ('ManagerSemaphorEnable', 'ManagerSemaphorEnable', 'Y')
                ON CONFLICT (""Code"") DO UPDATE SET ""U_Value"" = 'Y';");
            try
            {
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, "10.0.0.1", "ann", "1250000001", 990031);
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, "10.0.0.1", "ann", "1250000001", 990031);
                Assert.Contains("ann", Assert.ThrowsAny<System.Exception>(() => SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, "10.0.0.2", "bob", "1250000001", 990031)).Message);
                SemaphorTools.Manager.DecelerateSemaphorForUserAndDevId(conn, "10.0.0.1", "ann");
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(conn, "10.0.0.2", "bob", "1250000001", 990031);
            }
            finally
            {
                SemaphorTools.Manager.DecelerateSemaphorForUserAndDevId(conn, "10.0.0.2", "bob");
                TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OCCT"" WHERE ""Code"" = 'ManagerSemaphorEnable';");
            }
        }

        [Fact]
        public void A25_ATransferSavedAsDraftIsInTheDraftList()
        {
            using (var client = ServiceHost.Client(ServiceHost.Register()))
            {
                var doc = new BusinessItem();
                doc["TransactionWMS"] = (int)TransactionWMS.InventoryTransfer;
                doc["BaseDocEntry"] = 42025;
                doc["WhsCode"] = "ITD-A";
                var saved = client.PutAsJsonAsync("api/inventorytransfer/SaveDraft", doc).Result;
                Assert.Equal(HttpStatusCode.Created, saved.StatusCode);
                string message = saved.Content.ReadAsStringAsync().Result;
                Assert.Contains("successfully created", message);
                string file = message.Split(' ').First(w => w.EndsWith(".json"));
                var list = client.PutAsJsonAsync("api/inventorytransfer/GetDraftsList?page=0&pageSize=1000", doc).Result;
                Assert.Contains(list.Content.ReadAsAsync<SimpleBusinessItem[]>().Result, d => ((string)d.Header.GetValue<string>("FullFilePath")).EndsWith(file));
            }
        }
    }
}

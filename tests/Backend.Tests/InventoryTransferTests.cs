using CylaLia.Base.Tools;
using CylaLia.Connection;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Rules the inventory-transfer jobs rest on (the base-document semaphore).</summary>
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
    }
}

using System.Linq;
using CylaLia.Base.SU;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Storage units: saving, moving and closing them with their inventory register, and the checks scans rest on.</summary>
    public class StorageUnitTests
    {
        private static SubBusinessItemContainer Line(string itemCode, double qty)
        {
            var l = new SubBusinessItemContainer();
            l["ItemCode"] = itemCode;
            l["Quantity"] = qty;
            return l;
        }

        [Fact]
        public void SavingMovingAndClosingAUnitWritesItsContentAndRegister()
        {
            var conn = TestDatabase.OpenConnection();
            var manager = new SUManager(conn);
            var su = LicensePlateManager.GetNewLicensePlate(conn, true, "CT_WMS_OSTU", "", "", "SUW1");
            su.Childs[0].Properties.Add(Line("SU-I1", 5));
            su.Childs[0].Properties.Add(Line("SU-I2", 2));
            string code = su["SUCode"];
            Assert.Equal(18, ((string)su["SSCC"]).Length);
            var ir = manager.SaveSU(su);
            Assert.Equal(new[] { 5d, 2d }, ir.Select(l => l.GetValue<double>("SULineQty")));

            var stored = manager.GetSU(code);
            stored.Childs[0].Properties[0].SubLines[0]["Quantity"] = 3d;
            ir = manager.SaveSU(stored);
            Assert.Equal(-2d, ir.Single().GetValue<double>("SULineQty"));
            string irCode = new IRManager(conn).SaveInventoryRegister(ir, 77, 67);
            Assert.Equal(new[] { code }, new IRManager(conn).GetSUCodesFromIR(irCode));

            Assert.Equal(3d, manager.TransferSU(stored, "SUW2", 0, "").Single(l => l.GetValue<string>("ItemCode") == "SU-I1").GetValue<double>("SULineQty"));
            Assert.Equal("SUW2", (string)manager.GetSU(code)["WhsCode"]);
            Assert.True(LicensePlateManager.IsSUAvailbleForOperation(conn, code));

            ir = manager.CloseSU(stored);
            Assert.Equal(-5d, ir.Sum(l => l.GetValue<double>("SULineQty")));
            Assert.True(LicensePlateManager.SUExists(conn, code));
            Assert.False(LicensePlateManager.SUExists(conn, code, false, true));
            Assert.False(LicensePlateManager.IsSUAvailbleForOperation(conn, code));
            Assert.Equal("SU is closed", LicensePlateManager.BlockSUActionByStatus(conn, code));
            Assert.Empty(manager.GetSU(code).Childs[0].Properties);
        }

        [Fact]
        public void DeletingTheSUContentsOfADocumentLineCancelsItsOpenActionsOnly()
        {
            TestDatabase.Execute(@"DELETE FROM ""@CT_WMS_OSUA"" WHERE ""Code"" IN (-990101, -990102, -990103);
                INSERT INTO ""@CT_WMS_OSUA"" (""Code"", ""U_BaseEntry"", ""U_BaseLine"", ""U_Status"") VALUES (-990101, 9901, 1, 'O'), (-990102, 9901, 1, 'D'), (-990103, 9901, 2, 'O');");
            new SUTools { Connection = TestDatabase.OpenConnection() }.DeleteSUContents(9901, 1, true);
            Assert.Equal("O,D,C", TestDatabase.Scalar(@"SELECT string_agg(""U_Status"", ',' ORDER BY ""Code"") FROM ""@CT_WMS_OSUA"" WHERE ""U_BaseEntry"" = 9901"));
        }
    }
}

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Controllers;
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

        /// A controller of the service on a connection registered under a new token, as the login does (until the in-memory host compiles).
        private static T Controller<T>() where T : ApiController, new()
        {
            var token = Guid.NewGuid().ToString("N");
            ConnectionManager.Manager.Register(token, TestDatabase.OpenConnection(), TestDatabase.User);
            var c = new T { Request = new HttpRequestMessage(), Configuration = new HttpConfiguration() };
            c.Request.Headers.Add("token", token);
            return c;
        }

        [Fact]
        public void A41_DisassemblyListsTheContentAndMovesThePickedPartToANewUnit()
        {
            var conn = TestDatabase.OpenConnection();
            TestDatabase.Execute(@"DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'SUT-I1'; INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('SUT-I1', 'SU item', 'pcs');");
            var su = LicensePlateManager.GetNewLicensePlate(conn, false, "", "", "", "SUTW");
            su.Childs[0].Properties.Add(Line("SUT-I1", 10));
            new SUManager(conn).SaveSU(su);
            string code = su["SUCode"];

            var controller = Controller<StorageUnitsController>();
            var details = controller.SUDissasemblyDetails(new BusinessItem(), code, "", false);
            var bi = (BusinessItem)((ObjectContent)details.Content).Value;
            Assert.Equal(10d, bi.Childs[0].Properties.Single().GetValue<double>("Quantity"));
            Assert.Contains("SU was not found", controller.SUDissasemblyDetails(new BusinessItem(), "SUT-NONE", "", false).Content.ReadAsStringAsync().Result);

            bi.Childs[0].Properties.Single()["Quantity"] = 6d;
            bi.Childs.Single(c => c.Id == "Target").Properties.Add(Line("SUT-I1", 4));
            bi["NewSU"] = true;
            var saved = Controller<StorageUnitsController>().SaveSUdisassembly(bi);
            Assert.True(saved.StatusCode == HttpStatusCode.Created, saved.Content.ReadAsStringAsync().Result);
            Assert.Equal(6d, new SUManager(conn).GetSU(code).Childs[0].Properties.Single().GetValue<double>("Quantity"));
            Assert.Equal(4m, TestDatabase.Scalar($@"SELECT T1.""U_Quantity"" FROM ""@CT_WMS_OSTU"" T0 JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code""
                WHERE T0.""U_WhsCode"" = 'SUTW' AND T0.""U_Code"" <> '{code}' ORDER BY T0.""DocEntry"" DESC LIMIT 1"));
        }

        [Fact]
        public void A40_EditingAQuantityInSUInfoIsCheckedAgainstTheStock()
        {
            var conn = TestDatabase.OpenConnection();
            var su = LicensePlateManager.GetNewLicensePlate(conn, false, "", "", "", "SUTW");
            su.Childs[0].Properties.Add(Line("SUT-I2", 6));
            new SUManager(conn).SaveSU(su);
            var info = new SUManager(conn).GetSU((string)su["SUCode"]);
            info["StockQuantity"] = 8d;
            info["WMSLineNum"] = 1;
            info["Quantity"] = 9d;
            Assert.Contains("Cannot pick more than 8", Controller<StorageUnitsController>().SaveSuInfoQtyEdit(info).Content.ReadAsStringAsync().Result);
            info["Quantity"] = 4d;
            var edited = (BusinessItem)((ObjectContent)Controller<StorageUnitsController>().SaveSuInfoQtyEdit(info).Content).Value;
            var line = edited.Childs[0].Properties.Single();
            Assert.Equal(new[] { 4d, 6d, 4d }, new[] { line.GetValue<double>("Quantity"), line.GetValue<double>("OriginalQty"), line.SubLines[0].GetValue<double>("Quantity") });
            new SUManager(conn).SaveSU(edited);
            Assert.Equal(4d, new SUManager(conn).GetSU((string)su["SUCode"]).Childs[0].Properties.Single().GetValue<double>("Quantity"));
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
    }
}

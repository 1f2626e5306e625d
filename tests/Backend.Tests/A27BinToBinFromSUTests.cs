/*
 * Two tests cover the bin-to-bin move of storage units selected in @CT_WMS_OWSP, which is done by
 * a GET route that takes the target bin. Setup first deletes, then reinserts, one unit holding 5
 * in bin 927001, with a selection row whose AbsEntry is the unit's DocEntry and whose quantity is
 * the test's parameter. The tests then check the transfer lines, the bin stock in OIBQ and the
 * unit's recorded bin.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A27: the storage units selected in @CT_WMS_OWSP moved bin to bin by GET inventoryTransfers/BinToBinFromSU/{toBin}.</summary>
    public class A27BinToBinFromSUTests
    {
        /// Unit IT27SU holding 5 of IT27-I in bin 927001 of IT27W, selected for a move as a row of the given quantity.
        private static void Setup(double selectedQty) => TestDatabase.Execute($@"
            DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'IT27-I'; DELETE FROM ""OITW"" WHERE ""ItemCode"" = 'IT27-I'; DELETE FROM ""OIBQ"" WHERE ""ItemCode"" = 'IT27-I';
            DELETE FROM ""OWHS"" WHERE ""WhsCode"" = 'IT27W'; DELETE FROM ""OBIN"" WHERE ""AbsEntry"" IN (927001, 927002);
            DELETE FROM ""@CT_WMS_STU1"" WHERE ""Code"" = 'IT27SU'; DELETE FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'IT27SU'; DELETE FROM ""@CT_WMS_OWSP"" WHERE ""Code"" LIKE 'IT27%';
            INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntryUom"") VALUES ('IT27-I', 'A27 item', 'pcs');
            INSERT INTO ""OWHS"" (""WhsCode"", ""WhsName"", ""BinActivat"") VALUES ('IT27W', 'IT27W', 'Y');
            INSERT INTO ""OBIN"" (""AbsEntry"", ""BinCode"", ""WhsCode"") VALUES (927001, 'IT27W-01', 'IT27W'), (927002, 'IT27W-02', 'IT27W');
            INSERT INTO ""OITW"" (""ItemCode"", ""WhsCode"", ""OnHand"") VALUES ('IT27-I', 'IT27W', 5);
            INSERT INTO ""OIBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""OnHandQty"") VALUES ('IT27-I', 927001, 'IT27W', 5);
            INSERT INTO ""@CT_WMS_OSTU"" (""Code"", ""DocEntry"", ""U_Code"", ""U_SSCC"", ""U_Status"", ""U_WhsCode"", ""U_BinAbs"", ""U_BinCode"", ""U_Parent"", ""CreateDate"", ""CreateTime"")
                VALUES ('IT27SU', (SELECT COALESCE(MAX(""DocEntry""), 0) + 1 FROM ""@CT_WMS_OSTU""), 'IT27SU', '', 'O', 'IT27W', 927001, 'IT27W-01', '', now(), 1200);
            INSERT INTO ""@CT_WMS_STU1"" (""Code"", ""LineId"", ""U_ItemCode"", ""U_Quantity"", ""U_ItemType"", ""U_ManageType"", ""U_DistNumber"", ""U_SnOrBtnAbs"")
                VALUES ('IT27SU', 0, 'IT27-I', 5, 'IT', 'N', '', 0);
            INSERT INTO ""@CT_WMS_OWSP"" (""Code"", ""Object"", ""U_CT_WMS_AbsEntry"", ""U_CT_WMS_BatchNumber"", ""U_CT_WMS_SystemSerialNumber"", ""U_CT_WMS_Qty"",
                ""U_CT_WMS_DecimalPlaces"", ""U_CT_WMS_FromBinAbsEntry"", ""U_CT_WMS_WhsCode"", ""U_CT_WMS_BinAbsEntry"", ""U_CT_WMS_UomCode"", ""U_CT_WMS_Selected"")
                VALUES ('IT27-1', 'IT27-I', (SELECT ""DocEntry"" FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'IT27SU'), '', 0, {selectedQty}, 2, 927001, 'IT27W', 927001, 'pcs', 'S');");

        /// <summary>
        /// Returns the raw scalar: the decimal on hand, or null when the item has no row for that
        /// bin.
        /// </summary>
        private static object BinQty(int bin) => TestDatabase.Scalar($@"SELECT ""OnHandQty"" FROM ""OIBQ"" WHERE ""ItemCode"" = 'IT27-I' AND ""BinAbs"" = {bin}");

        private static HttpResponseMessage Move(string toBin)
        {
            // Each move uses its own registered client, disposed once the answer is in.
            using (var client = ServiceHost.Client(ServiceHost.Register()))
                return client.GetAsync("inventoryTransfers/BinToBinFromSU/" + toBin).Result;
        }

        [Fact]
        public void A27_SelectedUnitMovesToTheTargetBinWithAStockTransfer()
        {
            Setup(5);
            Assert.Equal(HttpStatusCode.OK, Move("927002").StatusCode);
            // The newest transfer line of the item must carry the full 5 selected.
            Assert.Equal(5m, TestDatabase.Scalar(@"SELECT T1.""Quantity"" FROM ""OWTR"" T0 JOIN ""WTR1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
                WHERE T1.""ItemCode"" = 'IT27-I' ORDER BY T0.""DocEntry"" DESC LIMIT 1"));
            // The source bin row is expected to stay with 0 rather than disappear, since the
            // assertion wants 0m and not null.
            Assert.Equal(0m, BinQty(927001));
            Assert.Equal(5m, BinQty(927002));
            // The unit record follows the stock into the target bin.
            Assert.Equal(927002, TestDatabase.Scalar(@"SELECT ""U_BinAbs"" FROM ""@CT_WMS_OSTU"" WHERE ""Code"" = 'IT27SU'"));
        }

        [Fact]
        public void A27_NoTargetBinZeroQuantityOrUnknownBinIsRefusedAndNothingMoves()
        {
            Setup(0);
            // Here both the bin ("0") and the quantity (0) are missing, and the bin check answers
            // first, with status 500.
            var none = Move("0");
            Assert.Equal(HttpStatusCode.InternalServerError, none.StatusCode);
            Assert.Contains("Destination Bin not selected", none.Content.ReadAsStringAsync().Result);
            // With a real bin but the selection still at 0, the quantity check refuses with status
            // 400.
            var zero = Move("927002");
            Assert.Equal(HttpStatusCode.BadRequest, zero.StatusCode);
            Assert.Contains("selected objects quantity have to be more than 0", zero.Content.ReadAsStringAsync().Result);
            // With the quantity now 5, only the unknown bin 927999 is left to cause the next
            // refusal.
            TestDatabase.Execute(@"UPDATE ""@CT_WMS_OWSP"" SET ""U_CT_WMS_Qty"" = 5 WHERE ""Code"" = 'IT27-1'");
            Assert.Equal(HttpStatusCode.BadRequest, Move("927999").StatusCode);
            // None of the three refusals moved stock: the source bin still holds all 5.
            Assert.Equal(5m, BinQty(927001));
        }
    }
}

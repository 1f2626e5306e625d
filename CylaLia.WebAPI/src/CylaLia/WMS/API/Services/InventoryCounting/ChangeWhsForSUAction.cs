using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Moves a storage unit of the counting, with the units inside it and all their counted content, to another warehouse and bin.
    public class ChangeWhsForSUAction : StockCountingAction
    {
        private readonly string suCode, whsCode, binAbs;

        public ChangeWhsForSUAction(string suCode, string whsCode, string binAbs)
        {
            this.suCode = suCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
        }

        public override void Apply(WMSConnection conn, string code)
        {
            foreach (var unit in UnitsWithin(conn, code, suCode))
                conn.ExecuteNonquery("UPDATE \"@CT_WMS_SCH1\" SET \"U_WhsCode\" = @p0, \"U_BinAbs\" = @p1 WHERE \"U_Code\" = @p2 AND \"U_SUCode\" = @p3", WMSConnection.Args(whsCode, Bin(binAbs), code, unit));
        }
    }
}

using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Takes a storage unit, the units inside it and all their counted content off the counting.
    public class RemoveSUAction : StockCountingAction
    {
        private readonly string suCode, whsCode, binAbs;

        public RemoveSUAction(string suCode, string whsCode, string binAbs)
        {
            this.suCode = suCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
        }

        public override void Apply(WMSConnection conn, string code)
        {
            foreach (var unit in UnitsWithin(conn, code, suCode))
                conn.ExecuteNonquery("DELETE FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_SUCode\" = @p1", WMSConnection.Args(code, unit));
        }
    }
}

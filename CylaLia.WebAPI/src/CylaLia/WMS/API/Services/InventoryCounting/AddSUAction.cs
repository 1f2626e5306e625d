using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Puts a storage unit (inside its master unit, if any) on the counting at a warehouse and bin; autoFill: its content is counted when saving.
    public class AddSUAction : StockCountingAction
    {
        private readonly string suCode, whsCode, binAbs, masterSUCode;
        private readonly bool autoFill;

        public AddSUAction(string suCode, string whsCode, string binAbs, string masterSUCode, bool autoFill)
        {
            this.suCode = suCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
            this.masterSUCode = masterSUCode;
            this.autoFill = autoFill;
        }

        public override void Apply(WMSConnection conn, string code) => AddToLine(conn, code, "SU", suCode, null, whsCode, binAbs, null, suCode, masterSUCode, 0, autoFill);
    }
}

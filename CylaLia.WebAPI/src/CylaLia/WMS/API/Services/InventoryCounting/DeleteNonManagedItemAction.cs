using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Takes the count of an item without batches or serials at a warehouse and bin (in a storage unit or loose) off the counting.
    public class DeleteNonManagedItemAction : StockCountingAction
    {
        private readonly string itemCode, whsCode, binAbs, suCode;

        public DeleteNonManagedItemAction(string itemCode, string whsCode, string binAbs, string suCode = null)
        {
            this.itemCode = itemCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
            this.suCode = suCode;
        }

        public override void Apply(WMSConnection conn, string code) => DeleteLines(conn, code, itemCode, whsCode, binAbs, "", suCode);
    }
}

using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Takes the count of a batch of an item at a warehouse and bin (in a storage unit or loose) off the counting.
    public class DeleteBatchManagedItemAction : StockCountingAction
    {
        private readonly string itemCode, whsCode, binAbs, distNumber, suCode;

        public DeleteBatchManagedItemAction(string itemCode, string whsCode, string binAbs, string distNumber, string suCode = null)
        {
            this.itemCode = itemCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
            this.distNumber = distNumber;
            this.suCode = suCode;
        }

        public override void Apply(WMSConnection conn, string code) => DeleteLines(conn, code, itemCode, whsCode, binAbs, distNumber, suCode);
    }
}

using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Adds a counted quantity of a batch of an item at a warehouse and bin, in a storage unit or loose.
    public class AddBatchManagedItemAction : StockCountingAction
    {
        private readonly string itemCode, whsCode, binAbs, distNumber, suCode;
        private readonly decimal quantity;

        public AddBatchManagedItemAction(string itemCode, string whsCode, string binAbs, string distNumber, string suCode, decimal quantity, string code, string token, bool isHana)
        {
            this.itemCode = itemCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
            this.distNumber = distNumber;
            this.suCode = suCode;
            this.quantity = quantity;
        }

        public override void Apply(WMSConnection conn, string code) => AddToLine(conn, code, "IT", itemCode, "B", whsCode, binAbs, distNumber, suCode, null, quantity);
    }
}

using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Adds a counted quantity (negative takes off) of an item without batches or serials at a warehouse and bin, in a storage unit or loose.
    public class AddNonManagedItemAction : StockCountingAction
    {
        private readonly string itemCode, whsCode, binAbs, suCode;
        private readonly decimal quantity;

        public AddNonManagedItemAction(string itemCode, string whsCode, string binAbs, string suCode, decimal quantity, string code, string token, bool isHana)
        {
            this.itemCode = itemCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
            this.suCode = suCode;
            this.quantity = quantity;
        }

        public override void Apply(WMSConnection conn, string code) => AddToLine(conn, code, "IT", itemCode, "N", whsCode, binAbs, null, suCode, null, quantity);
    }
}

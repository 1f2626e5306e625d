using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Counts a serial number of an item at a warehouse and bin, in a storage unit or loose.
    public class AddSerialManagedItemAction : StockCountingAction
    {
        private readonly string itemCode, whsCode, binAbs, serialNumber, suCode;
        private readonly decimal quantity;

        public AddSerialManagedItemAction(string itemCode, string whsCode, string binAbs, string serialNumber, string mnfSerial, string suCode, decimal quantity, string code, string token, bool isHana)
        {
            this.itemCode = itemCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
            this.serialNumber = serialNumber;
            this.suCode = suCode;
            this.quantity = quantity;
        }

        public override void Apply(WMSConnection conn, string code) => AddToLine(conn, code, "IT", itemCode, "S", whsCode, binAbs, serialNumber, suCode, null, quantity);
    }
}

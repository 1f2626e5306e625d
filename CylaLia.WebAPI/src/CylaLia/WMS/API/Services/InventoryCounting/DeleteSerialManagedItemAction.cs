using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// Takes the count of a serial number of an item at a warehouse and bin (in a storage unit or loose) off the counting.
    public class DeleteSerialManagedItemAction : StockCountingAction
    {
        private readonly string itemCode, whsCode, binAbs, serialNumber, suCode;

        public DeleteSerialManagedItemAction(string itemCode, string whsCode, string binAbs, string serialNumber, string suCode = null)
        {
            this.itemCode = itemCode;
            this.whsCode = whsCode;
            this.binAbs = binAbs;
            this.serialNumber = serialNumber;
            this.suCode = suCode;
        }

        public override void Apply(WMSConnection conn, string code) => DeleteLines(conn, code, itemCode, whsCode, binAbs, serialNumber, suCode);
    }
}

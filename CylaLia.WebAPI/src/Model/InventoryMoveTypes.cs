namespace CylaLia.WebAPI.Model
{
    /// The kind of stock movement a WMS transfer generates.
    public enum InventoryMoveTypes
    {
        InventoryTransfer
    }
}

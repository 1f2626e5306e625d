namespace CylaLia.WebAPI.DataModel.InventoryTransfer.Interfaces
{
    /// The data layer of posted inventory transfers.
    public interface IL
    {
        CylaLia.Core.InventoryTransfer GetInventoryTransfer();
    }
}

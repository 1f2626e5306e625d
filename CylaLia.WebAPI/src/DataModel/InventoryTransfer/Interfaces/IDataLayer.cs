namespace CylaLia.WebAPI.DataModel.InventoryTransfer.Interfaces
{
    /// The data layer of posted inventory transfers.
    public interface IDataLayer
    {
        CylaLia.Core.InventoryTransfer GetInventoryTransfer();
    }
}

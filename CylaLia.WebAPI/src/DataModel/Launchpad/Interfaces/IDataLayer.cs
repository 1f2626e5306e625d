namespace CylaLia.WebAPI.DataModel.Launchpad.Interfaces
{
    /// The data layer of documents of a non-SAP (launchpad) session.
    public interface IDataLayer
    {
        CylaLia.Core.InventoryTransfer GetInventoryTransfer();
    }
}

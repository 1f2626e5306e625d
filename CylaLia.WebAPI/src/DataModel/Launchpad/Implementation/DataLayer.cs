using CylaLia.Core.DI;

namespace CylaLia.WebAPI.DataModel.Launchpad.Implementation
{
    /// The launchpad's view of posted transfers: every transfer here is an ERP stock transfer, read as the transfer data layer reads it.
    public class DataLayer : Interfaces.IDataLayer
    {
        public CylaLia.Core.InventoryTransfer GetInventoryTransfer() =>
            IoC.Instance.Resolve<DataModel.InventoryTransfer.Interfaces.IDataLayer>().GetInventoryTransfer();
    }
}

using CylaLia.Core.DI;

namespace CylaLia.WebAPI.DataModel.Launchpad.Implementation.L
{
    /// The launchpad's view of posted transfers: every transfer here is an ERP stock transfer, read as the transfer data layer reads it.
    public class L : Interfaces.IL
    {
        public CylaLia.Core.InventoryTransfer GetInventoryTransfer() =>
            IoC.Instance.Resolve<DataModel.InventoryTransfer.Interfaces.IL>().GetInventoryTransfer();
    }
}

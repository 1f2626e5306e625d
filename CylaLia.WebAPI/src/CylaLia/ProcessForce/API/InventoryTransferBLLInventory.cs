using CylaLia.Base.Session;
using CylaLia.Connection;

namespace CylaLia.ProcessForce.API
{
    /// The stock check of the transaction path (a transfer posted at once).
    public class InventoryTransferBLLInventory : InventoryTransferBLLValidator
    {
        public InventoryTransferBLLInventory(WMSConnection company, string suCode, ApiConfiguration configuration) : base(company, suCode, configuration) { }
    }
}

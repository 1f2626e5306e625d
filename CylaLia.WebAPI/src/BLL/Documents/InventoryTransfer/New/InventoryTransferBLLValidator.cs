using CylaLia.Base.Session;
using CylaLia.Connection;

namespace CylaLia.WebAPI.BLL.Documents.InventoryTransfer.New
{
    /// The stock check of the cancellation routes (the same check as the document API's).
    public class InventoryTransferBLLValidator : CylaLia.ProcessForce.API.InventoryTransferBLLValidator
    {
        public InventoryTransferBLLValidator(WMSConnection company, string suCode, ApiConfiguration configuration) : base(company, suCode, configuration) { }
    }
}

using CylaLia.Base.ProductionIssue;

namespace CylaLia.Base.InventoryTransfer
{
    /// Inventory transfers (WTR1) made for a pick order line, out of its warehouse.
    public class InventoryTransferBuilder : MorLineBuilder<InventoryTransferBuilder>
    {
        public InventoryTransferBuilder() : base("WTR1", "FromWhsCod") { }
    }
}

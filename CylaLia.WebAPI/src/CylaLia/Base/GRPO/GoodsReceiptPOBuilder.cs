using CylaLia.Base.ProductionIssue;

namespace CylaLia.Base.GRPO
{
    /// Goods receipts PO (PDN1) made for a pick order line.
    public class GoodsReceiptPOBuilder : MorLineBuilder<GoodsReceiptPOBuilder>
    {
        public GoodsReceiptPOBuilder() : base("PDN1") { }
    }
}

using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// The bins of a pick receipt's received lines (@CT_PF_PRE3).
    public class PickReceiptBinAllocations : UdoLines<IPickReceiptBinAllocations>, IPickReceiptBinAllocations
    {
        public PickReceiptBinAllocations(UdoBean owner, int current = 0) : base(owner, "CT_PF_PRE3", current) { }

        protected override IPickReceiptBinAllocations At(int index) => new PickReceiptBinAllocations(Owner, index);

        public int U_BinAbsEntry { get => Int(); set => Set(value); }
        /// <summary>
        /// Reads 0 when the field is empty.
        /// </summary>
        public int U_SnAndBnLine { get => Int(); set => Set(value); }
        public double U_Quantity { get => Number(); set => Set(value); }
    }
}

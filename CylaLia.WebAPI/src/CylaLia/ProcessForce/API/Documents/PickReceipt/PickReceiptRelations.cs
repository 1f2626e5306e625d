using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// Which received line of a pick receipt is for which of its item lines (@CT_PF_PRE4).
    public class PickReceiptRelations : UdoLines<IPickReceiptRelations>, IPickReceiptRelations
    {
        public PickReceiptRelations(UdoBean owner, int current = 0) : base(owner, "CT_PF_PRE4", current) { }

        protected override IPickReceiptRelations At(int index) => new PickReceiptRelations(Owner, index);

        public int U_ReqItemLineNo { get => Int(); set => Set(value); }
        public int U_PickItemLineNo { get => Int(); set => Set(value); }
    }
}

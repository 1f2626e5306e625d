using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickOrder
{
    /// The bins of a pick order's picked lines (@CT_PF_POR3).
    public class PickOrderBinAllocations : UdoLines<IPickOrderBinAllocations>, IPickOrderBinAllocations
    {
        public PickOrderBinAllocations(UdoBean owner, int current = 0) : base(owner, "CT_PF_POR3", current) { }

        protected override IPickOrderBinAllocations At(int index) => new PickOrderBinAllocations(Owner, index);

        public int U_BinAbsEntry { get => Int(); set => Set(value); }
        public int U_SnAndBnLine { get => Int(); set => Set(value); }
        public double U_Quantity { get => Number(); set => Set(value); }

        /// <summary>
        /// Removes the line at that position from the child collection, as RemoveAt does; the
        /// cursor's index is left unchanged.
        /// </summary>
        public void Remove(int index) => RemoveAt(index);
    }
}

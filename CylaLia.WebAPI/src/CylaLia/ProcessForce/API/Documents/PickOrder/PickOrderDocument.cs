using CylaLia.Connection;
using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickOrder
{
    /// A pick order of the add-on (@CT_PF_OPOR) and its lines.
    public class PickOrderDocument : UdoBean, IPickOrder
    {
        private PickOrderRequiredItems required;
        private PickOrderPickedItems picked;
        private PickOrderBinAllocations bins;

        public PickOrderDocument(WMSConnection conn) : base(conn, "CT_PF_OPOR") { }

        public string U_Remarks { get => Get(); set => Set(value); }
        public PickOrderRequiredItems RequiredItems => required ?? (required = new PickOrderRequiredItems(this));
        public PickOrderPickedItems PickedItems => picked ?? (picked = new PickOrderPickedItems(this));
        public PickOrderBinAllocations BinAllocations => bins ?? (bins = new PickOrderBinAllocations(this));

        /// The stand-in issues nothing by itself when a pick order is saved (that is the goods-issue action), so it has none to name.
        public System.Collections.Generic.IEnumerable<DocumentReference> GetCreatedDocumentReferences() => new DocumentReference[0];

        protected override void Loaded()
        {
            required = null;
            picked = null;
            bins = null;
        }
    }
}

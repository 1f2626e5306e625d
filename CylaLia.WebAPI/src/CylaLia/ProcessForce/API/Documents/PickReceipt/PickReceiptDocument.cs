using CylaLia.Connection;
using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// A pick receipt of the add-on (@CT_PF_OPRE) and its lines.
    public class PickReceiptDocument : UdoBean, IPickReceipt
    {
        private PickReceiptRequiredItems required;
        private PickReceiptPickedItems picked;
        private PickReceiptBinAllocations bins;
        private PickReceiptRelations relations;

        public PickReceiptDocument(WMSConnection conn) : base(conn, "CT_PF_OPRE") { }

        public PickReceiptRequiredItems RequiredItems => required ?? (required = new PickReceiptRequiredItems(this));
        public PickReceiptPickedItems PickedItems => picked ?? (picked = new PickReceiptPickedItems(this));
        public PickReceiptBinAllocations BinAllocations => bins ?? (bins = new PickReceiptBinAllocations(this));
        public PickReceiptRelations Relations => relations ?? (relations = new PickReceiptRelations(this));

        /// The stand-in posts no documents of its own when a pick receipt is saved (no automatic receipt), so it has none to name.
        public System.Collections.Generic.IEnumerable<DocumentReference> GetCreatedDocumentReferences() => new DocumentReference[0];

        protected override void Loaded()
        {
            required = null;
            picked = null;
            bins = null;
            relations = null;
        }
    }
}

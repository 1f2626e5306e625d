using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// A pick receipt of the manufacturing add-on (@CT_PF_OPRE): the items to receive (@CT_PF_PRE1), those received (@CT_PF_PRE2),
    /// their bins (@CT_PF_PRE3) and which received line is for which item line (@CT_PF_PRE4).
    public interface IPickReceipt : IUDOBean
    {
        PickReceiptRequiredItems RequiredItems { get; }
        PickReceiptPickedItems PickedItems { get; }
        PickReceiptBinAllocations BinAllocations { get; }
        PickReceiptRelations Relations { get; }
        /// The ERP documents the add-on made when the pick receipt was last saved.
        System.Collections.Generic.IEnumerable<DocumentReference> GetCreatedDocumentReferences();
    }
}

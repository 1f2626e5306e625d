using CylaLia.ProcessForce.API.Documents.PickOrder;

namespace CylaLia.ProcessForce.API
{
    /// A pick order of the manufacturing add-on (@CT_PF_OPOR): the materials to pick (@CT_PF_POR1), those picked with their batch or
    /// serial (@CT_PF_POR2, U_ReqItmLn the material line) and their bins (@CT_PF_POR3, U_SnAndBnLine the picked line).
    public interface IPickOrder : Core.IUDOBean
    {
        string U_Remarks { get; set; }
        PickOrderRequiredItems RequiredItems { get; }
        PickOrderPickedItems PickedItems { get; }
        PickOrderBinAllocations BinAllocations { get; }
        /// The ERP documents the add-on made when the pick order was last saved.
        System.Collections.Generic.IEnumerable<Core.DocumentReference> GetCreatedDocumentReferences();
    }
}

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// Which received line (U_PickItemLineNo) is for which item line (U_ReqItemLineNo).
    public interface IPickReceiptRelations
    {
        int U_ReqItemLineNo { get; set; }
        int U_PickItemLineNo { get; set; }
    }
}

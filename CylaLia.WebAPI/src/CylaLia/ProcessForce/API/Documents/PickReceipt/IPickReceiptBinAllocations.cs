namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// A bin a received line (U_SnAndBnLine, its U_LineNum) went into, and how much.
    public interface IPickReceiptBinAllocations
    {
        int U_BinAbsEntry { get; set; }
        int U_SnAndBnLine { get; set; }
        double U_Quantity { get; set; }
    }
}

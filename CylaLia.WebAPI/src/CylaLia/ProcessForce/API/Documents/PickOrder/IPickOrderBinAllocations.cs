namespace CylaLia.ProcessForce.API.Documents.PickOrder
{
    /// A bin a picked line (U_SnAndBnLine, its U_LineNum) is taken from, and how much.
    public interface IPickOrderBinAllocations
    {
        int U_BinAbsEntry { get; set; }
        int U_SnAndBnLine { get; set; }
        double U_Quantity { get; set; }
    }
}

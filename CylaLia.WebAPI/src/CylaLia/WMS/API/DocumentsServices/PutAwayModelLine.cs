namespace CylaLia.WMS.API.DocumentsServices
{
    /// One pallet content line (LineId) to put away: Quantity (0: all of it) to ToWhsCode/ToBinAbs (empty/0: the model's).
    public class PutAwayModelLine
    {
        public int LineId { get; set; }
        public double Quantity { get; set; }
        public string ToWhsCode { get; set; }
        public int ToBinAbs { get; set; }
    }
}

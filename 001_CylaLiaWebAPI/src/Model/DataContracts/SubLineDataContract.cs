namespace CylaLia.WebAPI.Model.DataContracts
{
    /// A scanned sub-line of a receipt line: item, batch, bin and quantity.
    public class SubLineDataContract
    {
        public int LineId { get; set; }
        public int WMSLineNum { get; set; }
        public string ItemCode { get; set; }
        public string ItemSearchPhrase { get; set; }
        public string BatchNumberCombined { get; set; }
        public string BatchPath { get; set; }
        public string BinCode { get; set; }
        public decimal Quantity { get; set; }
    }
}

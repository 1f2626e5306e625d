using CylaLia.Barcode.Decoder;

namespace CylaLia.WebAPI.Model.DataContracts
{
    /// A production receipt request: the receipt document, its line and the scanned sub-line.
    public class ProductionReceiptDataContract
    {
        public int SAPProductionReceiptDocEntry { get; set; }
        public int LineId { get; set; }
        public string ItemCode { get; set; }
        public bool IsSerialized { get; set; }
        public bool IsScanningMode { get; set; }
        public string Barcode { get; set; }
        public BarcodeTypeEnum DecoderType { get; set; }
        public SubLineDataContract SubLine { get; set; }
    }
}

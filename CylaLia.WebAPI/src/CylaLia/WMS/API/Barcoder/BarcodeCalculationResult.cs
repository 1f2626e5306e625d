using System.Collections.Generic;

namespace CylaLia.WMS.API.Barcoder
{
    /// A test scan through a decoder: the scan after the rules and the identifiers it gave.
    public class BarcodeCalculationResult
    {
        public string Barcode { get; set; }
        public string ProcessedBarcode { get; set; }
        public bool Recognized { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }
}

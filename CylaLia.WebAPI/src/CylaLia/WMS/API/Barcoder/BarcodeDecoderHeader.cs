using System.Collections.Generic;

namespace CylaLia.WMS.API.Barcoder
{
    /// A barcode decoder as the decoder editor saves it (@CT_WMS_OBDC): the decoder type, its framing and the rules applied to a scan first.
    public class BarcodeDecoderHeader
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public string GroupSeparator { get; set; }
        public List<IBarcodeProcessingRule> Rules { get; set; } = new List<IBarcodeProcessingRule>();
    }
}

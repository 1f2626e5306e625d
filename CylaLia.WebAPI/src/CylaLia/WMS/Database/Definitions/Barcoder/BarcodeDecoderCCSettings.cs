using System.Collections.Generic;

namespace CylaLia.WMS.Database.Definitions.Barcoder
{
    /// A company's barcode decoders (@CT_WMS_OBDC) and their assignments (@CT_WMS_BDC1) as exported: one column-to-value map per row.
    public class BarcodeDecoderCCSettings
    {
        public List<Dictionary<string, string>> Decoders { get; set; } = new List<Dictionary<string, string>>();
        public List<Dictionary<string, string>> Assignments { get; set; } = new List<Dictionary<string, string>>();
    }
}

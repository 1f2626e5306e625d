using System.Linq;
using CylaLia.WebAPI.Model;

namespace CylaLia.Barcode.Decoder
{
    /// What a scan names: the code itself, the SSCC and item it gives, and the pick line and document it is for.
    public class DecodedValues
    {
        public DecodedValues(BarcodeValue[] values)
        {
            Values = values ?? new BarcodeValue[0];
        }

        public BarcodeValue[] Values { get; }
        /// The whole scanned code (null for an empty scan).
        public string Code => Get("");
        public string SSCC => Get("00");
        /// The GTIN of a GS1 scan, else the plain code.
        public string ItemCode => Get("01") ?? Get("02") ?? (Values.Length == 1 ? Code : null);
        public string BatchNumber => Get("10");
        public string SerialNumber => Get("21");
        public BusinessItemType? DocumentType { get; set; }
        public int? PickEntry { get; set; }
        public int? PickLineNum { get; set; }
        public int? PickLineId { get; set; }

        private string Get(string identifier) => Values.FirstOrDefault(v => v.Identifier == identifier)?.Value;
    }
}

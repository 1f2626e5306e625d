using System.Collections.Generic;

namespace CylaLia.Barcode.Decoder
{
    /// The values read from one barcode, by the prefix that marked them.
    public class DecodedBarcode
    {
        public Dictionary<PrefixEnum, string> Values { get; } = new Dictionary<PrefixEnum, string>();

        public string GetValue(PrefixEnum prefix) => Values.TryGetValue(prefix, out var v) ? v : null;
    }
}

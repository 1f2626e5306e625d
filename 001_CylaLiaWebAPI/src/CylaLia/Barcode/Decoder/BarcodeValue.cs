namespace CylaLia.Barcode.Decoder
{
    /// One value of a scan: its identifier ("00" SSCC, "01" GTIN, "10" batch ...; "" the whole code) and text.
    public class BarcodeValue
    {
        public BarcodeValue(string identifier, string value)
        {
            Identifier = identifier;
            Value = value;
        }

        public string Identifier { get; }
        public string Value { get; }
    }
}

namespace CylaLia.Barcode.Decoder.Data
{
    /// A decoder of the company database: its kind, name and the prefix/suffix that frame its barcodes.
    public class BarcodeDecoderEntry
    {
        public BarcodeTypeEnum Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
    }
}

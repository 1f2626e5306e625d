namespace CylaLia.WMS.API.Barcoder
{
    /// The decoder that applies to a user in a transaction and form, with the assignment that chose it (none: the service's default).
    public class CurrentDecoderPlaceholder
    {
        public BarcodeDecoderAssignment Assignment { get; set; }
        public BarcodeDecoderHeader Decoder { get; set; }
    }
}

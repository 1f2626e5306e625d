namespace CylaLia.Barcode.Decoder
{
    /// The values a decoder's prefix marks in a barcode.
    public enum PrefixEnum
    {
        TransactionNumber
    }
}

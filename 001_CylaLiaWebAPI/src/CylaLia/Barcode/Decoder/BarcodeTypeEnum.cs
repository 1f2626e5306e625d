namespace CylaLia.Barcode.Decoder
{
    /// The kind of a barcode decoder (the Type of its definition); Code39 kinds are not used for receipts.
    public enum BarcodeTypeEnum
    {
        Code39Full = 3,
        Code39Normal = 4
    }
}

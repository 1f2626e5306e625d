namespace CylaLia.Barcode.Decoder
{
    /// The decoder chosen in the service settings (WMSConfiguration.DecoderType).
    public enum DecoderType
    {
        CylaLia = 0,
        Odette = 1,
        Custom = 2
    }
}

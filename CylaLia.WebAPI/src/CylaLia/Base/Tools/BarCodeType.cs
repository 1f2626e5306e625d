namespace CylaLia.Base.Tools
{
    /// Symbologies ImageHandler draws.
    public enum BarCodeType
    {
        EAN128
    }
}

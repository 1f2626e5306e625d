namespace CylaLia.WMS.API.Barcoder
{
    /// A rule applied to scanned data before it is decoded.
    public interface IBarcodeProcessingRule
    {
        string Process(string data);
    }
}

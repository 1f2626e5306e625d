namespace CylaLia.WMS.API.Attributes.Barcoder
{
    /// Names of scan parts for SupportedScanningSegmentsAttribute.
    public static class ScanningSegments
    {
        public const string DocNumber = "DocNumber";
    }
}

namespace CylaLia.WebAPI.Attributes
{
    /// Scanning segments an action accepts (SupportedScanningSegments).
    public static class Segments
    {
        public const string ItemCode = "ItemCode", SUCode = "SUCode", SSCC = "SSCC", Quality = "Quality";
    }
}

namespace CylaLia.WMS.API.Attributes.Barcoder
{
    /// The scan parts an action can name in SupportedScanningSegments (by nameof).
    public enum SupportedSegments
    {
        ItemCode, WhsCode, BatchNumber, SerialNumber, SUCode, SSCC, PurchaseOrderNo, DocNumber, BinAbs, BinCode, Quantity
    }
}

namespace CylaLia.WMS.API
{
    /// Where the pick receipt screen goes after a scan (setting PFPickReceipAfterScanningReturn).
    public enum PFPickReceiptScanningReturnWorkflowEnum
    {
        Default,
        ToRemarks
    }
}

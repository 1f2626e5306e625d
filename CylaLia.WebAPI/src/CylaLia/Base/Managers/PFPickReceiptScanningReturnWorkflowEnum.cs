namespace CylaLia.Base.Managers
{
    /// Where the pick receipt screen goes after a scan (setting PFPickReceipAfterScanningReturn).
    public enum PFPickReceiptScanningReturnWorkflowEnum
    {
        ReturnToDocDetails,
        ReturnToRemarks,
        ToRemarks = ReturnToRemarks
    }
}

namespace CustomCofiguration.CustomParameters
{
    /// <summary>Keys in @CT_WMS_OCCT that the form names through nameof.</summary>
    public enum ConfigDB
    {
        ManagerSemaphorTransactions,
        SCSpecificMessageAfterAddingBatchSqlQuery,
        ScanningGeneralScanningGeneralCopyFieldBatchToEnum,
        GRPOValidationExpiryDateItemSqlQuery,
        CommonBlockManualChangeQuantitySQL
    }
}

namespace CylaLia.Tools.Documents
{
    /// The variant of a transaction a workflow is for (NA: the transaction's own).
    public enum TransactionWMSType
    {
        NA
    }
}

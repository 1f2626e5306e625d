namespace CylaLia.Tools.Documents.Enums
{
    /// Transactions as workflow folders name them.
    public enum TransactionType { InventoryTransfer }
}

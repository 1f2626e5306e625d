namespace CylaLia.Tools.Documents.Enums
{
    /// The kind of object a custom field workflow's fields belong to.
    public enum CustomFieldItemTypeEnum
    {
        Batch = 0, Serial, SerialNumber, SN, Item, BatchType, BatchProductionReceipt, BatchTransactions, ReceiptTransactionSubline, ReceiptTransactionSublineSerial, SerialProductionReceipt, SerialTransactions
    }
}

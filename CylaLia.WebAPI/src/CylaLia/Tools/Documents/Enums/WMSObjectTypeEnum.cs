namespace CylaLia.Tools.Documents.Enums
{
    /// The ERP object codes of the documents the workflows make.
    public enum WMSObjectTypeEnum
    {
        otDelivery = 15,
        otReturnDelivery = 16,
        otPurchaseInvoice = 18,
        otGoodsReceiptPO = 20,
        otReturnPO = 21,
        otGoodsReceipt = 59,
        otGoodsIssue = 60,
        otInventoryTransfer = 67
    }
}

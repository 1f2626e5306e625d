namespace CylaLia.WebAPI.Model.Helper
{
    /// Which kind of object HelperUDF loads the user-defined fields of.
    public enum TypeHelperUDFEnum
    {
        Dafault, BatchInfo, DeliveryInvoices, DeliverySalesOrders, Draft, DraftBatchSerial, DraftLine, GRPOPurchaseInvoices, GRPOPurchaseOrders, InventoryTransfer,
        InventoryTransferRequest, PFPickOrder, PFPickOrderLine, PFPickReceipt, PFPickReceiptLine, PickAndPackDoc, Return, ReturnPO, StockCountingHeaderNew,
        StockCountingLineNew, StorageUnitInfo
    }
}

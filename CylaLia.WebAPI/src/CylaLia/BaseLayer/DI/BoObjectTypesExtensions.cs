/*
 * Maps an ERP document object type to the WMS transaction that creates such documents, using a
 * single switch with None as the fallback.
 */
using CylaLia.Tools.Documents;

namespace CylaLia.BaseLayer.DI
{
    public static class BoObjectTypesExtensions
    {
        /// The WMS transaction that makes documents of the ERP object type (None for the others).
        public static TransactionWMS ToTransactionWMS(this BoObjectTypes type)
        {
            switch (type)
            {
                case BoObjectTypes.oPurchaseDeliveryNotes: return TransactionWMS.GoodsReceiptPO;
                case BoObjectTypes.oPurchaseInvoices: return TransactionWMS.AP_Reserve_Invoice;
                case BoObjectTypes.oPurchaseReturns: return TransactionWMS.ReturnPO;
                case BoObjectTypes.oDeliveryNotes: return TransactionWMS.Delivery;
                case BoObjectTypes.oReturns: return TransactionWMS.Return;
                case BoObjectTypes.oInvoices: return TransactionWMS.InvoiceAR;
                case BoObjectTypes.oOrders: return TransactionWMS.SalesOrder;
                case BoObjectTypes.oInventoryGenEntry: return TransactionWMS.GoodsReceipt;
                case BoObjectTypes.oInventoryGenExit: return TransactionWMS.GoodsIssue;
                // Both the stock transfer and its draft give InventoryTransfer, so the mapping
                // cannot be reversed to a single object type.
                case BoObjectTypes.oStockTransfer: case BoObjectTypes.oStockTransferDraft: return TransactionWMS.InventoryTransfer;
                case BoObjectTypes.oInventoryTransferRequest: return TransactionWMS.InventoryTransferRequest;
                case BoObjectTypes.oReturnRequest: return TransactionWMS.ReturnRequest;
                // Pick lists map to PickAndPack, not to the PickList transaction.
                case BoObjectTypes.oPickLists: return TransactionWMS.PickAndPack;
                // Every other type gives None, including oPurchaseOrders and the layer's negative
                // types such as BoBatchHandler, while oOrders gives SalesOrder.
                default: return TransactionWMS.None;
            }
        }
    }
}

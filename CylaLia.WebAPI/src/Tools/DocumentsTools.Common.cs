/*
 * Maps a WMS transaction kind to the ERP object type number as a decimal string, and rejects an
 * item when its request turns off adding new items. Both are reached through the shared Common
 * instance that Manager creates on first use. GetSAPObjectType throws NotImplementedException for
 * any transaction kind it does not list.
 */
using System;
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using NLog;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Common
        {
            private Logger _logger = LogManager.GetLogger("WMS");
            public string GetSAPObjectType(TransactionWMS transactionWMS)
            {
                // Several transaction kinds share one result through stacked case labels. For
                // example, StockTransfer and GoodsReceipt both give the number of
                // oInventoryGenEntry as a decimal string.
                switch (transactionWMS)
                {
                    case TransactionWMS.StandardDocument:
                    case TransactionWMS.GoodsReceiptPO:
                        return ((int)BoObjectTypes.oPurchaseDeliveryNotes).ToString();
                    case TransactionWMS.ARInvoiceCorrection:
                        return ((int)BoObjectTypes.oReturns).ToString();
                    case TransactionWMS.ARInvoiceCorrectionCancellation:
                        return ((int)BoObjectTypes.oPurchaseReturns).ToString();
                    
                    case TransactionWMS.DeliveryNotes:
                    case TransactionWMS.InventoryTransfer:
                        return ((int)BoObjectTypes.oStockTransfer).ToString();
                    
                    case TransactionWMS.PurchaseDeliveryNote:
                    case TransactionWMS.PurchaseDeliveryRetCost:
                        return ((int)BoObjectTypes.oDeliveryNotes).ToString();
                    
                    case TransactionWMS.ProductionOrderReceipt:
                    case TransactionWMS.ProductionOrderIssue:
                    case TransactionWMS.ProductionOrderReversal:
                        return ((int)BoObjectTypes.oInventoryGenExit).ToString();
                    
                    case TransactionWMS.TransferDraft:
                    case TransactionWMS.StockTransfer:
                    case TransactionWMS.StandardDocumentCancellation:
                    case TransactionWMS.GoodsReceipt:
                        return ((int)BoObjectTypes.oInventoryGenEntry).ToString();
                    
                    case TransactionWMS.ReceiptFromProduction:
                    case TransactionWMS.ReceiptFromProductionCancellation:
                        return ((int)BoObjectTypes.oInventoryTransferRequest).ToString();

                    // Any TransactionWMS value without a case above ends here, so its caller gets
                    // an exception instead of a code.
                    default:
                        throw new NotImplementedException();
                }
            }

        }

        internal partial class Common
        {
            static Common _manager { get; set; }


            public static Common Manager
            {

                get
                {
                    // Created on the first read of Manager; later reads return the same instance.
                    if (_manager == null) _manager = new Common();
                    return _manager;
                }
            }


            public void CheckEnableAddingNewItem(BusinessItem value)
            {
                // Throws only when the header has a field whose name matches EnableAddItem by
                // EqualsICIC and that field's value is false. With no such field, adding stays
                // allowed.
                if (value.Header.Exists(k => k.Name.EqualsICIC("EnableAddItem")) && !value["EnableAddItem"])
                    throw new Exception("Blocked adding new Item");
            }



        }
    }
}

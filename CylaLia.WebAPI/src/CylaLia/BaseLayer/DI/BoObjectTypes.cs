// The project's layer over the ERP's DI API: BoObjectTypes, the DI API's values and a few of its own.
namespace CylaLia.BaseLayer.DI
{
    public enum BoObjectTypes
    {
        oBusinessPartners = 2, oItems = 4, oUsers = 12, oInvoices = 13, oCreditNotes = 14, oDeliveryNotes = 15,
        oReturns = 16, oOrders = 17, oPurchaseInvoices = 18, oPurchaseCreditNotes = 19, oPurchaseDeliveryNotes = 20,
        oPurchaseReturns = 21, oPurchaseOrders = 22, oQuotations = 23, oInventoryGenEntry = 59, oInventoryGenExit = 60,
        oWarehouses = 64, oStockTransfer = 67, oDrafts = 112, oPickLists = 156, oProductionOrders = 202,
        oAttachments2 = 221, BoRecordset = 300, BoBridge = 305, oStockTransferDraft = 1179, oReturnRequest = 234000031,
        oGoodsReturnRequest = 234000032, oInventoryTransferRequest = 1250000001, BoBatchHandler = -1,
        oGeneralService_LicensePlateLine = -2, oGeneralService_ContainerLine = -3
    }
}
